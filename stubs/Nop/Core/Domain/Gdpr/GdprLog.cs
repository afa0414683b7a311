// Stands in for nopCommerce's GDPR domain types (Nop.Core.Domain.Gdpr).
namespace Nop.Core.Domain.Gdpr;

/// <summary>A GDPR request logged for a customer.</summary>
public partial class GdprLog : BaseEntity
{
}
