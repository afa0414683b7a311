// Stand-in of nopCommerce's base view models (Nop.Web.Framework.Models): model, entity model, grid search and grid list models.
namespace Nop.Web.Framework.Models;

/// <summary>Base of every view model.</summary>
public record BaseNopModel;

/// <summary>Base of a view model that shows one entity.</summary>
public record BaseNopEntityModel : BaseNopModel
{
    /// <summary>Identifier of the entity.</summary>
    public int Id { get; set; }
}

/// <summary>
/// Base of a grid's search model. The grid posts <c>Draw</c>, <c>Start</c> (first row, from 0) and <c>Length</c>
/// (rows a page); <see cref="Page"/> (from 1) and <see cref="PageSize"/> follow from them.
/// </summary>
public record BaseSearchModel : BaseNopModel
{
    /// <summary>Rows a page when nothing else is set.</summary>
    public const int DefaultGridPageSize = 15;

    public BaseSearchModel()
    {
        SetGridPageSize();
    }

    /// <summary>Counter of the grid's request, echoed in the answer.</summary>
    public string Draw { get; set; }

    /// <summary>Index of the first row asked for.</summary>
    public int Start { get; set; }

    /// <summary>Rows asked for.</summary>
    public int Length { get; set; }

    /// <summary>Page asked for, from 1.</summary>
    public int Page => Length > 0 ? Start / Length + 1 : 1;

    /// <summary>Rows a page.</summary>
    public int PageSize => Length > 0 ? Length : DefaultGridPageSize;

    /// <summary>Page sizes the grid offers, comma-separated.</summary>
    public string AvailablePageSizes { get; set; }

    /// <summary>Sets the grid to its first page with the given page size.</summary>
    public void SetGridPageSize(int pageSize = DefaultGridPageSize, string availablePageSizes = null)
    {
        Start = 0;
        Length = pageSize > 0 ? pageSize : DefaultGridPageSize;
        AvailablePageSizes = availablePageSizes ?? string.Join(",", new[] { 10, Length, 50, 100 }.Distinct().Order());
    }
}

/// <summary>Base of a grid's answer: one page of rows and the counts the grid shows.</summary>
public record BasePagedListModel<T> : BaseNopModel where T : BaseNopModel
{
    /// <summary>Rows of the page.</summary>
    public IEnumerable<T> Data { get; set; }

    /// <summary>The request's counter, echoed.</summary>
    public string Draw { get; set; }

    /// <summary>Rows that match the search.</summary>
    public int RecordsFiltered { get; set; }

    /// <summary>Rows in all.</summary>
    public int RecordsTotal { get; set; }
}
