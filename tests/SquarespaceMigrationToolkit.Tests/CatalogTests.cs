using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using Xunit.Abstractions;

namespace SquarespaceMigrationToolkit.Tests;

public class CatalogTests(ITestOutputHelper output)
{
    private const string Csv = """
        Action Product ID,Variant ID,Product Type,Product Page,Link,Product Name,Visible,Category Assignments,Tags Labels,SKU,Price,Option Name 1,Option Value 1
        prod-mug,var-mug-blue,PHYSICAL,mugs,stoneware-mug,Stoneware Mug,Yes,Stoneware/Glazed,mug,MUG-BLUE,28.00,Color,Blue
        prod-mug,var-mug-red,PHYSICAL,mugs,stoneware-mug,Stoneware Mug,Yes,Stoneware/Glazed,mug,MUG-RED,28.00,Color,Red
        prod-workshop,var-workshop,SERVICE,gifts,wheel-workshop,Wheel Throwing Workshop,Yes,Classes,workshop,WORKSHOP-2H,85.00,,
        """;

    private void Dump(HostFactory host, string sql)
    {
        output.WriteLine("== " + sql);
        foreach (var row in host.Query(sql))
            output.WriteLine(string.Join(" | ", row.Select(v => v?.ToString())));
    }

    [Fact]
    public async Task Explore()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await host.WithScopeAsync(async sp =>
        {
            var bytes = Encoding.UTF8.GetBytes(Csv);
            var formFile = new Microsoft.AspNetCore.Http.FormFile(new MemoryStream(bytes), 0, bytes.Length, "productsCsvFile", "products.csv");
            await sp.GetRequiredService<MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads.UploadedFileService>().SaveAsync(1, MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Uploads.UploadKind.ProductsCsv, formFile);
            return 0;
        });
        var products = Path.Combine(ApiStandIn.DataFolder, "products.json");
        var website = Path.Combine(ApiStandIn.DataFolder, "website.json");
        var inventory = Path.Combine(ApiStandIn.DataFolder, "inventory.json");
        var saved = new[] { products, website, inventory }.ToDictionary(f => f, File.ReadAllText);
        try
        {
            File.WriteAllText(website, saved[website].Replace("https://www.harborpottery.example", "{base}"));
            File.WriteAllText(products, saved[products]
                .Replace("<p>A hand-thrown <strong>stoneware</strong> mug.</p>", "<p>A hand-thrown mug.</p><img class=\\\"thumb\\\" src=\\\"{base}/images/mug.png\\\" alt=\\\"Mug on a shelf\\\" onload=\\\"this.classList.add('loaded')\\\">")
                .Replace("{base}/images/gift-card.png", "{base}/images/missing.png"));
            await host.WithScopeAsync(async sp =>
            {
                await sp.GetRequiredService<Nop.Data.IRepository<Nop.Core.Domain.Menus.Menu>>().InsertAsync(new Nop.Core.Domain.Menus.Menu { Name = "Categories", MenuType = Nop.Core.Domain.Menus.MenuType.Main, DisplayAllCategories = true, Published = false });
                await sp.GetRequiredService<Nop.Data.IRepository<Nop.Core.Domain.Menus.Menu>>().InsertAsync(new Nop.Core.Domain.Menus.Menu { Name = "Main", MenuType = Nop.Core.Domain.Menus.MenuType.Main, Published = true });
                return 0;
            });
            await host.ConfigureAsync(s => { s.ImportCsvCategories = true; s.DownloadImages = true; s.ImportVariantImagesAsCombinationPictures = true; s.ImportHiddenProducts = true; s.ImportTags = true; s.ImportServiceProducts = true; s.ImportGiftCardProducts = true; s.ImportDownloadProducts = true; s.OverwriteExisting = true; s.UpdateOnlyChanged = true; });
            var status = await host.RunStepsAsync(MigrationStepType.Categories, MigrationStepType.Products);
            output.WriteLine(status.GetProperty("steps").ToString());
            File.WriteAllText(products, File.ReadAllText(products).Replace("\"Stoneware Mug\"", "\"Stoneware Mug II\"").Replace("2025-06-01T10:00:00.000Z", "2025-07-01T10:00:00.000Z"));
            status = await host.RunStepsAsync(MigrationStepType.Products);
            output.WriteLine(status.GetProperty("steps").ToString());
            File.WriteAllText(inventory, saved[inventory].Replace("\"quantity\": 12", "\"quantity\": 7").Replace("\"quantity\": 8", "\"quantity\": 3").Replace("\"isUnlimited\": false, \"quantity\": 5", "\"isUnlimited\": true, \"quantity\": 0").Replace("\n]", ",\n  { \"variantId\": \"var-ghost\", \"sku\": \"GHOST\", \"descriptor\": \"Ghost\", \"isUnlimited\": false, \"quantity\": 4 }\n]"));
            status = await host.RunStepsAsync(MigrationStepType.Inventory);
            output.WriteLine(status.GetProperty("steps").ToString());
        }
        finally
        {
            foreach (var (file, text) in saved)
                File.WriteAllText(file, text);
        }
        Dump(host, "select * from SquarespaceMigrationLog");
        Dump(host, "select Id, Name, ParentCategoryId, Published, DisplayOrder from Category");
        Dump(host, "select EntityId, EntityName, Slug, IsActive from UrlRecord");
        Dump(host, "select Id, Name, Sku, Price, OldPrice, Weight, Length, Width, Height, Published, IsGiftCard, IsDownload, IsShipEnabled, ManageInventoryMethodId, StockQuantity, ShortDescription, FullDescription, MetaTitle, MetaDescription from Product");
        Dump(host, "select * from ProductCategory");
        Dump(host, "select * from ProductAttributeMapping");
        Dump(host, "select * from ProductAttributeValue");
        Dump(host, "select * from ProductAttributeCombination");
        Dump(host, "select * from ProductAttributeCombinationPicture");
        Dump(host, "select Id, MimeType, SeoFilename, AltAttribute, TitleAttribute, IsNew from Picture");
        Dump(host, "select * from ProductPicture");
        Dump(host, "select * from ProductTag");
        Dump(host, "select * from ProductProductTagMapping");
        Dump(host, "select * from SquarespaceMigrationMap");
        Dump(host, "select * from StockQuantityHistory");
        Dump(host, "select * from Menu");
        Dump(host, "select * from MenuItem");
    }
}
