/*
 * Serves the admin pages for the plugin's migration map records, which link each Squarespace
 * source item to the nopCommerce entity created or matched for it. List builds the filter page.
 * MapList, Export and the delete actions then take a MapSearchModel or ids posted from that page.
 * MapList and Export both run the same SearchAsync filter translation, so the grid and the CSV
 * match for identical filters. Export passes every text field through Escape before joining rows.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Models;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Areas.Admin.Controllers;

public class SquarespaceMigrationMapController : BaseAdminController
{
    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly ILocalizationService _localizationService;
    protected readonly INotificationService _notificationService;
    protected readonly IStoreService _storeService;
    protected readonly MigrationMapService _mapService;

    public SquarespaceMigrationMapController(
        IDateTimeHelper dateTimeHelper,
        ILocalizationService localizationService,
        INotificationService notificationService,
        IStoreService storeService,
        MigrationMapService mapService)
    {
        _dateTimeHelper = dateTimeHelper;
        _localizationService = localizationService;
        _notificationService = notificationService;
        _storeService = storeService;
        _mapService = mapService;
    }

    /// <summary>
    /// Builds the admin edit link shown in the grid, or returns null when the entity name has no
    /// admin page here, so that row gets no link. Child records resolve to their owner's page, for
    /// example an Address opens its Customer.
    /// </summary>
    protected string GetNopEditUrl(MigrationMap map)
    {
        var routeName = map.NopEntityName switch
        {
            "Product" => "Product",
            "Category" => "Category",
            "Manufacturer" => "Manufacturer",
            "Customer" => "Customer",
            "Order" => "Order",
            "Vendor" => "Vendor",
            "Topic" => "Topic",
            "ProductAttributeCombination" => "Product",
            "Address" => "Customer",
            "OrderItem" => "Order",
            _ => null
        };

        if (routeName == null)
        {
            return null;
        }

        // Variants, profile addresses and line items point at the parent entity when one is
        // recorded; a ParentNopEntityId of 0 falls back to the record's own id.
        var entityId = map.EntityType is SquarespaceEntityType.ProductVariant or SquarespaceEntityType.ProfileAddress or SquarespaceEntityType.OrderLineItem
            && map.ParentNopEntityId > 0
            ? map.ParentNopEntityId
            : map.NopEntityId;

        if (map.NopEntityName == "Order")
        {
            return Url.Content($"~/Admin/{routeName}/Edit/{entityId}");
        }

        return Url.Content($"~/Admin/{routeName}/Edit/{entityId}");
    }

    /// <summary>
    /// A filter value of zero or less becomes null, so the "All" option (value "0") sends no filter
    /// value at all.
    /// </summary>
    protected async Task<IPagedList<MigrationMap>> SearchAsync(MapSearchModel searchModel, int pageIndex, int pageSize)
    {
        return await _mapService.SearchAsync(
            storeId: searchModel.StoreId > 0 ? searchModel.StoreId : null,
            entityTypeId: searchModel.EntityTypeId > 0 ? searchModel.EntityTypeId : null,
            runId: searchModel.RunId > 0 ? searchModel.RunId : null,
            searchText: searchModel.SearchText,
            pageIndex: pageIndex,
            pageSize: pageSize);
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> List(int? runId = null)
    {
        // The same localized "All" text heads both dropdowns, each with value "0" to match the
        // SearchAsync check.
        var allText = await _localizationService.GetResourceAsync("Admin.Common.All");

        var model = new MapSearchModel
        {
            RunId = runId > 0 ? runId : null
        };

        model.SetGridPageSize();

        // Product only supplies the enum type; every SquarespaceEntityType value becomes an
        // option, copied into the MVC SelectListItem type the model holds.
        model.AvailableEntityTypes = (await SquarespaceEntityType.Product.ToSelectListAsync(false)).Select(item => new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(item.Text, item.Value)).ToList();
        model.AvailableEntityTypes.Insert(0, new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));

        model.AvailableStores.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(allText, "0"));
        foreach (var store in await _storeService.GetAllStoresAsync())
        {
            model.AvailableStores.Add(new Microsoft.AspNetCore.Mvc.Rendering.SelectListItem(store.Name, store.Id.ToString()));
        }

        return View("~/Plugins/Misc.SquarespaceMigrationToolkit/Areas/Admin/Views/SquarespaceMigrationMap/List.cshtml", model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> MapList(MapSearchModel searchModel)
    {
        // The grid's Page is 1-based while the service takes a 0-based page index, so page 1
        // requests index 0.
        var maps = await SearchAsync(searchModel, searchModel.Page - 1, searchModel.PageSize);
        // Store names are loaded once into a dictionary rather than looked up per row; a map whose
        // store no longer exists gets a null StoreName.
        var stores = (await _storeService.GetAllStoresAsync()).ToDictionary(store => store.Id, store => store.Name);

        var model = await new MapListModel().PrepareToGridAsync(searchModel, maps, () =>
            maps.SelectAwait(async map => new MapModel
            {
                Id = map.Id,
                EntityTypeId = map.EntityTypeId,
                EntityType = await _localizationService.GetLocalizedEnumAsync(map.EntityType),
                SourceKey = map.SourceKey,
                Slug = map.Slug,
                SourcePath = map.SourcePath,
                NopEntityName = map.NopEntityName,
                NopEntityId = map.NopEntityId,
                NopEditUrl = GetNopEditUrl(map),
                CreatedByPlugin = map.CreatedByPlugin,
                StoreName = stores.GetValueOrDefault(map.StoreId),
                RunId = map.RunId,
                UpdatedOn = await _dateTimeHelper.ConvertToUserTimeAsync(map.UpdatedOnUtc, DateTimeKind.Utc)
            }));

        return Json(model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Delete(int id)
    {
        // An unknown id is not an error: the action still reports success, so deleting an already
        // removed row stays quiet.
        var map = await _mapService.GetByIdAsync(id);
        if (map != null)
        {
            await _mapService.DeleteAsync(map);
        }

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> DeleteSelected(System.Collections.Generic.ICollection<int> selectedIds)
    {
        // An empty or missing selection returns 204 without calling the service.
        if (selectedIds == null || !selectedIds.Any())
        {
            return NoContent();
        }

        await _mapService.DeleteAsync(selectedIds.ToArray());

        return Json(new { Result = true });
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_PLUGINS)]
    public async Task<IActionResult> Export(MapSearchModel searchModel)
    {
        // A page size of int.MaxValue puts every matching record into one page, so the export
        // ignores grid paging.
        var maps = await SearchAsync(searchModel, 0, int.MaxValue);
        var sb = new StringBuilder();
        // The header order must match the values array below, column for column.
        sb.AppendLine("Id,StoreId,EntityType,SourceKey,Slug,SourcePath,NopEntityName,NopEntityId,ParentNopEntityId,CreatedByPlugin,RunId,CreatedByRunId,SourceModifiedUtc,UpdatedOnUtc,ExtraJson");

        foreach (var map in maps)
        {
            // Numbers use the invariant culture and dates the round-trip "O" format, so the file
            // reads the same whatever the server culture; a null SourceModifiedUtc leaves an empty
            // field.
            var values = new[]
            {
                map.Id.ToString(CultureInfo.InvariantCulture),
                map.StoreId.ToString(CultureInfo.InvariantCulture),
                Escape(map.EntityType.ToString()),
                Escape(map.SourceKey),
                Escape(map.Slug),
                Escape(map.SourcePath),
                Escape(map.NopEntityName),
                map.NopEntityId.ToString(CultureInfo.InvariantCulture),
                map.ParentNopEntityId.ToString(CultureInfo.InvariantCulture),
                map.CreatedByPlugin ? "true" : "false",
                map.RunId.ToString(CultureInfo.InvariantCulture),
                map.CreatedByRunId.ToString(CultureInfo.InvariantCulture),
                Escape(map.SourceModifiedUtc?.ToString("O", CultureInfo.InvariantCulture)),
                Escape(map.UpdatedOnUtc.ToString("O", CultureInfo.InvariantCulture)),
                Escape(map.ExtraJson)
            };

            sb.AppendLine(string.Join(",", values));
        }

        // The UTF-8 preamble bytes go before the text so spreadsheet programs read non-ASCII slugs
        // and paths as UTF-8.
        return File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray(), "text/csv", "sqsp-migration-maps.csv");
    }

    /// <summary>
    /// Produces one CSV field: null gives an empty unquoted field, anything else is wrapped in
    /// double quotes, so an empty string gives "".
    /// </summary>
    internal static string Escape(string value)
    {
        if (value == null)
        {
            return string.Empty;
        }

        // A leading =, +, -, @, tab or carriage return would make spreadsheet programs treat the
        // cell as a formula, so an apostrophe is put in front: =1+1 is written as "'=1+1".
        if (value.Length > 0 && value[0] is '=' or '+' or '-' or '@' or '\t' or '\r')
        {
            value = "'" + value;
        }

        // Inner quotes are doubled as CSV requires, so a"b becomes "a""b", and embedded commas or
        // line breaks stay inside the field.
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
