// Stands in for nopCommerce's filter level domain type (Nop.Core.Domain.FilterLevels).
namespace Nop.Core.Domain.FilterLevels;

/// <summary>A value of the filter levels (e.g. make / model / year) used to find products.</summary>
public partial class FilterLevelValue : BaseEntity
{
}
