// Stands in for nopCommerce's security domain types (Nop.Core.Domain.Security).
namespace Nop.Core.Domain.Security;

/// <summary>An entity that may be limited to some customer roles.</summary>
public partial interface IAclSupported
{
    bool SubjectToAcl { get; set; }
}

/// <summary>Links an entity (by name and id) to a customer role allowed to see it.</summary>
public partial class AclRecord : BaseEntity
{
    public int EntityId { get; set; }
    public string EntityName { get; set; }
}
