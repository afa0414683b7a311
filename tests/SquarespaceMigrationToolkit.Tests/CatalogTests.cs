using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Menus;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Seo;
using Xunit;

namespace SquarespaceMigrationToolkit.Tests;

/// <summary>Issue 6: the catalog import (categories, products, inventory) run from the dashboard against the API stand-in and an uploaded products CSV.</summary>
public class CatalogTests : IDisposable
{
    private const string Settings = "/Admin/SquarespaceMigrationSettings/";

    /// <summary>
    /// Both mug rows share a product id and differ by Color, so they become one product with two
    /// variants. Category Assignments holds slash-separated paths, so Stoneware/Glazed on the mugs
    /// page gives Mugs &gt; Stoneware &gt; Glazed. The raw string's closing quotes set the
    /// indentation stripped from every line.
    /// </summary>
    private const string Csv = """
        Action Product ID,Variant ID,Product Type,Product Page,Link,Product Name,Visible,Category Assignments,SKU,Price,Option Name 1,Option Value 1
        prod-mug,var-mug-blue,PHYSICAL,mugs,stoneware-mug,Stoneware Mug,Yes,Stoneware/Glazed,MUG-BLUE,28.00,Color,Blue
        prod-mug,var-mug-red,PHYSICAL,mugs,stoneware-mug,Stoneware Mug,Yes,Stoneware/Glazed,MUG-RED,28.00,Color,Red
        prod-workshop,var-workshop,SERVICE,gifts,wheel-workshop,Wheel Throwing Workshop,Yes,Classes,WORKSHOP-2H,85.00,,
        """;

    /// <summary>
    /// Maps a data file's path to its text before this test's first edit of it.
    /// </summary>
    private readonly Dictionary<string, string> _originalData = new();

    #region Helpers

    /// <summary>Uploads the products CSV from the settings page, posting the whole settings form as the page does.</summary>
    private static async Task UploadCsvAsync(HttpClient browser)
    {
        // The returned page must show the upload confirmation, or the test stops here.
        Assert.Contains("The file has been uploaded.", await HostFactory.UploadAsync(browser, "UploadProductsCsv", "productsCsvFile", "products.csv", Csv));
    }

    /// <summary>Changes a file of this test's copy of the stand-in's data; <see cref="Dispose"/> puts it back.</summary>
    private void EditData(string file, Func<string, string> change)
    {
        var path = Path.Combine(ApiStandIn.DataFolder, file);
        var text = File.ReadAllText(path);
        // TryAdd keeps only the text from before the first edit, so a file edited twice in one
        // test, as products.json is, is still restored to its untouched form.
        _originalData.TryAdd(path, text);
        File.WriteAllText(path, change(text));
    }

    public void Dispose()
    {
        // xUnit creates a new instance per test and disposes it afterwards, so one test's edits
        // are undone before another test reads the data.
        foreach (var (path, text) in _originalData)
            File.WriteAllText(path, text);

        //uploads lie in the host's folder, shared by the hosts of all tests
        var uploads = Path.Combine(AppContext.BaseDirectory, "plugins", "melvevo.squarespacemigrationtoolkit", "1");
        if (Directory.Exists(uploads))
            foreach (var file in Directory.GetFiles(uploads, "products.csv*"))
                File.Delete(file);
    }

    /// <summary>
    /// Single throws if the step is missing from the status or listed twice.
    /// </summary>
    private static JsonElement Step(JsonElement status, MigrationStepType step) =>
        status.GetProperty("steps").EnumerateArray().Single(item => item.GetProperty("stepTypeId").GetInt32() == (int)step);

    private static (int Succeeded, int Updated, int Skipped, int Failed) Counts(JsonElement status, MigrationStepType step)
    {
        var item = Step(status, step);
        // A step that did not finish fails here on its status instead of on wrong counts.
        Assert.Equal("Completed", item.GetProperty("status").GetString());
        return (item.GetProperty("succeeded").GetInt32(), item.GetProperty("updated").GetInt32(),
            item.GetProperty("skipped").GetInt32(), item.GetProperty("failed").GetInt32());
    }

    /// <summary>
    /// NULL columns come back as DBNull and become empty fields, so a root category reads
    /// Mugs||mugs|1. The invariant culture writes decimals with a dot, as in 1.2 or -0.1.
    /// </summary>
    private static string Row(object[] row) => string.Join("|", row.Select(value => value is DBNull ? "" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));

    private static List<string> Rows(HostFactory host, string sql) => host.Query(sql).Select(Row).ToList();

    #endregion

    [Fact]
    public async Task CategoriesComeFromStorePagesAndCsvPathsNestedWithSlugsMatchedBySlugAndPublishedInTheMenu()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await UploadCsvAsync(browser);
        await host.ConfigureAsync();
        await host.WithScopeAsync(async sp =>
        {
            var menus = sp.GetRequiredService<IRepository<Menu>>();
            // Two main menus: one lists all categories but is unpublished, the other is published
            // without that flag. After the step only the first is expected to be published.
            await menus.InsertAsync(new Menu { Name = "Categories", MenuType = MenuType.Main, DisplayAllCategories = true, Published = false });
            await menus.InsertAsync(new Menu { Name = "Main menu", MenuType = MenuType.Main, Published = true });
            return 0;
        });

        var status = await host.RunStepsAsync(MigrationStepType.Categories);

        // Five new categories: Mugs and Gifts from store pages, and Classes, Stoneware and Glazed
        // from the CSV paths, each nested under its product's page or under the path part before
        // it.
        Assert.Equal((5, 0, 0, 0), Counts(status, MigrationStepType.Categories));
        Assert.Equal(
            ["Mugs||mugs|1", "Gifts||gifts|1", "Classes|Gifts|classes|1", "Stoneware|Mugs|stoneware|1", "Glazed|Stoneware|glazed|1"],
            Rows(host, """
                select c.Name, p.Name, u.Slug, c.Published from Category c left join Category p on p.Id = c.ParentCategoryId
                join UrlRecord u on u.EntityName = 'Category' and u.EntityId = c.Id and u.IsActive = 1 order by c.Id
                """));
        Assert.Equal(["Categories|1", "Main menu|0"], Rows(host, "select Name, Published from Menu order by Id"));

        // A store page whose slug an admin's own category already has is joined to that category.
        var saleId = await host.WithScopeAsync(async sp =>
        {
            var sale = new Category { Name = "Sale", Published = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow };
            await sp.GetRequiredService<ICategoryService>().InsertCategoryAsync(sale);
            await sp.GetRequiredService<IUrlRecordService>().SaveSlugAsync(sale, "sale", 0);
            return sale.Id;
        });
        // The new page is spliced in before the closing bracket, so the file must end its array
        // with a newline followed by ]. Its slug, sale, matches the category just made.
        EditData("store_pages.json", text => text.Replace("\n]", ",\n  { \"id\": \"sp-sale\", \"title\": \"Sale Items\", \"urlSlug\": \"sale\", \"isEnabled\": true }\n]"));

        status = await host.RunStepsAsync(MigrationStepType.Categories);

        // The sale page is joined to the existing category and counted as updated, the five
        // earlier categories are skipped, and no category is created.
        Assert.Equal((0, 1, 5, 0), Counts(status, MigrationStepType.Categories));
        Assert.Equal(["6"], Rows(host, "select count(*) from Category"));
        // The map links the page to the admin's category with CreatedByPlugin 0, marking it as not
        // made by the import.
        Assert.Equal([$"{saleId}|Sale|0"], Rows(host, """
            select m.NopEntityId, c.Name, m.CreatedByPlugin from SquarespaceMigrationMap m join Category c on c.Id = m.NopEntityId
            where m.SourceKey = 'storePage:sp-sale'
            """));
        // The menus keep their state on the second run.
        Assert.Equal(["Categories|1", "Main menu|0"], Rows(host, "select Name, Published from Menu order by Id"));
    }

    [Fact]
    public async Task ProductsBecomeProductsWithVariantsPicturesAndCategoriesAndASecondRunUpdatesOnlyWhatChanged()
    {
        using var host = new HostFactory();
        var browser = host.Browser();
        await UploadCsvAsync(browser);
        //the site's own host serves its content images
        await host.ConfigureAsync(settings => settings.SiteUrl = ApiStandIn.Url);
        EditData("products.json", text => text
            .Replace("<p>A hand-thrown <strong>stoneware</strong> mug.</p>",
                "<p>A hand-thrown <strong>stoneware</strong> mug.</p><img src=\\\"{base}/images/mug.png\\\" alt=\\\"Mug on a shelf\\\" onload=\\\"this.classList.add('loaded')\\\">")
            .Replace("{base}/images/gift-card.png", "{base}/images/no-such-image.png")
            .Replace("\"85.00\" }, \"salePrice\": { \"currency\": \"USD\", \"value\": \"0.00\" }, \"onSale\": false",
                "\"85.00\" }, \"salePrice\": { \"currency\": \"USD\", \"value\": \"70.00\" }, \"onSale\": true"));

        var status = await host.RunStepsAsync(MigrationStepType.Categories, MigrationStepType.Products);

        // All four products are new, including the gift card whose image failed.
        Assert.Equal((4, 0, 0, 0), Counts(status, MigrationStepType.Products));
        // Columns: name, SKU, price, old price, weight, length, width, height, published, ship
        // enabled, gift card, download, inventory method, slug and meta title. The mug's price of
        // 24 is the lowest of its variant prices (24, 28 and 26). The workshop, on sale, gets
        // price 70 with the regular 85 as old price.
        Assert.Equal(
        [
            "Stoneware Mug||24|0|1.2|5|4|4.5|1|1|0|0|2|stoneware-mug|Stoneware Mug | Harbor Pottery",
            "Wheel Throwing Workshop|WORKSHOP-2H|70|85|0|0|0|0|1|0|0|0|1|wheel-workshop|",
            "Gift Card|GIFT-50|50|0|0|0|0|0|1|0|1|0|0|gift-card|",
            "Glaze Recipe Guide||12|0|0|0|0|0|0|0|0|1|0|glaze-guide|"
        ], Rows(host, """
            select p.Name, p.Sku, p.Price, p.OldPrice, p.Weight, p.Length, p.Width, p.Height, p.Published, p.IsShipEnabled,
                p.IsGiftCard, p.IsDownload, p.ManageInventoryMethodId, u.Slug, p.MetaTitle
            from Product p join UrlRecord u on u.EntityName = 'Product' and u.EntityId = p.Id and u.IsActive = 1 order by p.Id
            """));

        // The description's own image is stored as a picture and shown from there.
        var description = (string)host.Query("select FullDescription from Product where Name = 'Stoneware Mug'").Single()[0];
        // The src must now point at a local thumbnail named after the image, and the onload
        // attribute must be gone; the optional space lets the tag end either way.
        Assert.Matches("^<p>A hand-thrown <strong>stoneware</strong> mug.</p><img src=\"[^\"]*/images/thumbs/\\d+_mug[^\"]*\" alt=\"Mug on a shelf\" ?>$", description);

        // The workshop is in Gifts through its page and in Classes through the CSV; the gift card
        // and guide have no CSV rows, so they only get their page's category.
        Assert.Equal(["Stoneware Mug|Glazed", "Stoneware Mug|Mugs", "Wheel Throwing Workshop|Classes", "Wheel Throwing Workshop|Gifts",
            "Gift Card|Gifts", "Glaze Recipe Guide|Gifts"], Rows(host, """
            select p.Name, c.Name from ProductCategory pc join Product p on p.Id = pc.ProductId join Category c on c.Id = pc.CategoryId order by p.Id, c.Name
            """));
        Assert.Equal(["Stoneware Mug|mug", "Stoneware Mug|stoneware", "Wheel Throwing Workshop|workshop", "Glaze Recipe Guide|guide"], Rows(host, """
            select p.Name, t.Name from ProductProductTagMapping m join Product p on p.Id = m.ProductId join ProductTag t on t.Id = m.ProductTagId order by p.Id, t.Name
            """));

        // Variants: one attribute with a value each, and combinations with their own SKU, price, stock and picture.
        Assert.Equal(["Color|Blue|0", "Color|Red|0", "Color|Gray|-0.1"], Rows(host, """
            select a.Name, v.Name, v.WeightAdjustment from ProductAttributeValue v join ProductAttributeMapping m on m.Id = v.ProductAttributeMappingId
            join ProductAttribute a on a.Id = m.ProductAttributeId order by v.DisplayOrder
            """));
        // The gray combination has stock 0 with out-of-stock orders allowed, the form unlimited
        // stock takes in the inventory test. It has no picture, so the left joins give an empty
        // alt text.
        Assert.Equal(["MUG-BLUE|24|12|0|Blue mug", "MUG-RED|28|5|0|Red mug", "MUG-GRAY|26|0|1|"], Rows(host, """
            select c.Sku, c.OverriddenPrice, c.StockQuantity, c.AllowOutOfStockOrders, p.AltAttribute from ProductAttributeCombination c
            left join ProductAttributeCombinationPicture cp on cp.ProductAttributeCombinationId = c.Id left join Picture p on p.Id = cp.PictureId order by c.Id
            """));
        // The mug's pictures in display order: its own image first, then the two variant images.
        Assert.Equal(["Stoneware Mug|Stoneware mug", "Stoneware Mug|Blue mug", "Stoneware Mug|Red mug"], Rows(host, """
            select p.Name, i.AltAttribute from ProductPicture pp join Product p on p.Id = pp.ProductId join Picture i on i.Id = pp.PictureId order by pp.DisplayOrder
            """));
        // The missing image leaves exactly one log row naming the URL and the product, yet the
        // product still counted as imported.
        Assert.Single(host.Query("""
            select Id from SquarespaceMigrationLog where LogLevelId = 20
            and Message like 'Could not download image %/images/no-such-image.png for product Gift Card.%'
            """));

        // A second run updates the product that changed and skips the others.
        EditData("products.json", text => text.Replace("\"name\": \"Stoneware Mug\"", "\"name\": \"Stoneware Mug Large\"")
            .Replace("2025-06-01T10:00:00.000Z", "2025-07-01T10:00:00.000Z"));

        status = await host.RunStepsAsync(MigrationStepType.Products);

        // Only the mug, whose name and modified date changed, is updated; the other three are
        // skipped.
        Assert.Equal((0, 1, 3, 0), Counts(status, MigrationStepType.Products));
        // Product 1 is the mug; its three combinations were updated in place, not added again.
        Assert.Equal(["Stoneware Mug Large|3"], Rows(host, """
            select p.Name, count(*) from Product p join ProductAttributeCombination c on c.ProductId = p.Id where p.Id = 1 group by p.Name
            """));
        // Still four products and four pictures, so no image was stored twice on the second run.
        Assert.Equal(["4|4"], Rows(host, "select (select count(*) from Product), (select count(*) from Picture)"));
    }

    [Fact]
    public async Task InventoryPutsStockOnTheImportedProductsAndCombinationsAndSkipsVariantsNoProductOwns()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync();
        // Products are imported first, without the Categories step, so the inventory step has
        // products and combinations to match.
        Assert.Equal((4, 0, 0, 0), Counts(await host.RunStepsAsync(MigrationStepType.Products), MigrationStepType.Products));
        // Blue drops from 12 to 7, the entry with quantity 5 becomes unlimited, and the entry with
        // quantity 8 drops to 3. A vase entry is added whose variant no imported product owns.
        EditData("inventory.json", text => text
            .Replace("\"MUG-BLUE\", \"descriptor\": \"Stoneware Mug [Blue]\", \"isUnlimited\": false, \"quantity\": 12", "\"MUG-BLUE\", \"descriptor\": \"Stoneware Mug [Blue]\", \"isUnlimited\": false, \"quantity\": 7")
            .Replace("\"isUnlimited\": false, \"quantity\": 5", "\"isUnlimited\": true, \"quantity\": 0")
            .Replace("\"isUnlimited\": false, \"quantity\": 8", "\"isUnlimited\": false, \"quantity\": 3")
            .Replace("\n]", ",\n  { \"variantId\": \"var-retired\", \"sku\": \"VASE-1\", \"descriptor\": \"Vase\", \"isUnlimited\": false, \"quantity\": 4 }\n]"));

        var status = await host.RunStepsAsync(MigrationStepType.Inventory);

        // blue, red and the workshop change; gray is already unlimited, the gift card keeps no stock, the vase was never imported
        Assert.Equal((0, 3, 3, 0), Counts(status, MigrationStepType.Inventory));
        // Red, now unlimited, is stored as stock 0 with out-of-stock orders allowed.
        Assert.Equal(["MUG-BLUE|7|0", "MUG-RED|0|1", "MUG-GRAY|0|1"],
            Rows(host, "select Sku, StockQuantity, AllowOutOfStockOrders from ProductAttributeCombination order by Id"));
        // The workshop has no variants, so its new stock of 3 is kept on the product row itself.
        Assert.Equal(["Wheel Throwing Workshop|1|3"], Rows(host, "select Name, ManageInventoryMethodId, StockQuantity from Product where Sku = 'WORKSHOP-2H'"));
        // The vase leaves one per-entry log row, keyed by its variant's source key.
        Assert.Single(host.Query("select Id from SquarespaceMigrationLog where SourceKey = 'variant:var-retired' and Message like '%product not imported%'"));
        // A separate summary warning counts the unmatched entries, here one.
        Assert.Single(host.Query("""
            select Id from SquarespaceMigrationLog where LogLevelId = 20 and Message like '1 source inventory entries belong to products that were not imported%'
            """));
    }

    [Fact]
    public async Task ProductsFollowTheirStorePageStateSkipHiddenOnesAndJoinAnExistingProductBySku()
    {
        using var host = new HostFactory();
        await host.ConfigureAsync(settings =>
        {
            // Hidden products are left out, and existing products are matched by SKU, so the
            // admin's product below receives the workshop.
            settings.ImportHiddenProducts = false;
            settings.MatchExistingProductsBy = MatchExistingProductsBy.Sku;
        });
        await host.WithScopeAsync(async sp =>
        {
            // The admin's own product, which already carries the workshop's SKU.
            await sp.GetRequiredService<IProductService>().InsertProductAsync(new Product
                { Name = "Pottery class", Sku = "WORKSHOP-2H", Published = true, CreatedOnUtc = DateTime.UtcNow, UpdatedOnUtc = DateTime.UtcNow });
            return 0;
        });
        // The gifts store page is disabled, so its category is expected unpublished, and so is the
        // gift card, which is new.
        EditData("store_pages.json", text => text.Replace("\"urlSlug\": \"gifts\", \"isEnabled\": true", "\"urlSlug\": \"gifts\", \"isEnabled\": false"));
        // the store measures in meters, a keyword with no factor of its own; the mug is measured in meters ("m")
        host.Query("update MeasureDimension set Ratio = 39.3700787 where SystemKeyword = 'inches'");
        await host.WithScopeAsync(async sp =>
        {
            var settingService = sp.GetRequiredService<ISettingService>();
            var measureSettings = await settingService.LoadSettingAsync<MeasureSettings>();
            // Meters becomes the store's base dimension.
            measureSettings.BaseDimensionId = Convert.ToInt32(host.Query("select Id from MeasureDimension where SystemKeyword = 'meters'").Single()[0]);
            await settingService.SaveSettingAsync(measureSettings);
            return 0;
        });
        // The mug's dimension unit becomes m; the next edit adds a compare-at price to the gift
        // card.
        EditData("products.json", text => text.Replace("\"unit\": \"INCH\", \"length\": 5", "\"unit\": \"m\", \"length\": 5"));
        EditData("products.json", text => text.Replace("\"sku\": \"GIFT-50\",", "\"sku\": \"GIFT-50\", \"compareAtPrice\": \"60.00\","));

        var status = await host.RunStepsAsync(MigrationStepType.Categories, MigrationStepType.Products);

        // the mug and the gift card are new, the workshop joins the admin's product, the hidden guide is left out
        Assert.Equal((2, 1, 1, 0), Counts(status, MigrationStepType.Products));
        // Only the two page categories exist because no CSV was uploaded, and Gifts follows its
        // disabled page.
        Assert.Equal(["Mugs|1", "Gifts|0"], Rows(host, "select Name, Published from Category order by Id"));
        // The workshop joined the admin's product (Id 1, CreatedByPlugin 0) and stays published,
        // the gift card was created unpublished, and the hidden guide has no row.
        Assert.Equal(["1|Wheel Throwing Workshop|1|0", "2|Stoneware Mug|1|1", "3|Gift Card|0|1"], Rows(host, """
            select p.Id, p.Name, p.Published, m.CreatedByPlugin from Product p join SquarespaceMigrationMap m on m.NopEntityId = p.Id
            and m.SourceKey like 'product:%' order by p.Id
            """));
        // Sizes are kept as given: with meters as the base, the m unit needs no conversion, and no
        // unit warning is logged.
        Assert.Equal(["5|4|4.5"], Rows(host, "select Length, Width, Height from Product where Name = 'Stoneware Mug'"));
        Assert.Empty(host.Query("select Id from SquarespaceMigrationLog where Message like 'Could not convert a Squarespace dimension unit%'"));
        // a compare-at price is no barcode
        Assert.Equal([""], Rows(host, "select Gtin from Product where Sku = 'GIFT-50'"));
    }
}
