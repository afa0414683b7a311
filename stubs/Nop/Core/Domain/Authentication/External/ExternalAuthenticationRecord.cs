// Stands in for nopCommerce's external authentication domain types (Nop.Core.Domain.Authentication.External).
namespace Nop.Core.Domain.Authentication.External;

/// <summary>Links a customer to an account of an external sign-in provider.</summary>
public partial class ExternalAuthenticationRecord : BaseEntity
{
}
