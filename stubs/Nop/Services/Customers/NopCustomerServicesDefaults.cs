// Stand-in of nopCommerce's customer services defaults (Nop.Services.Customers).
namespace Nop.Services.Customers;

/// <summary>Constants of the customer services.</summary>
public static partial class NopCustomerServicesDefaults
{
    /// <summary>Length of a password salt, in bytes.</summary>
    public static int PasswordSaltKeySize => 5;

    /// <summary>Suffix appended to the username of a deleted customer.</summary>
    public static string CustomerDeletedSuffix => "-DELETED";
}
