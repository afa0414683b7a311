// Stands in for nopCommerce's customer domain types (Nop.Core.Domain.Customers).
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Customers;

#region Entities

/// <summary>A customer (registered, guest or system account).</summary>
public partial class Customer : BaseEntity
{
    public Guid CustomerGuid { get; set; }
    public string Username { get; set; }
    public string Email { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string StreetAddress { get; set; }
    public string StreetAddress2 { get; set; }
    public string ZipPostalCode { get; set; }
    public string City { get; set; }
    public int CountryId { get; set; }
    public int StateProvinceId { get; set; }
    public string Phone { get; set; }
    public string AdminComment { get; set; }
    public int VendorId { get; set; }
    public bool Active { get; set; }
    public bool Deleted { get; set; }
    public bool IsSystemAccount { get; set; }
    public bool MustChangePassword { get; set; }
    public int RegisteredInStoreId { get; set; }
    public int? BillingAddressId { get; set; }
    public int? ShippingAddressId { get; set; }
    public int? LanguageId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime LastActivityDateUtc { get; set; }
}

/// <summary>A customer role.</summary>
public partial class CustomerRole : BaseEntity
{
    public string Name { get; set; }
    public bool Active { get; set; }
    public bool IsSystemRole { get; set; }
    public string SystemName { get; set; }
}

/// <summary>Links a customer to a customer role.</summary>
public partial class CustomerCustomerRoleMapping : BaseEntity
{
    public int CustomerId { get; set; }
    public int CustomerRoleId { get; set; }
}

/// <summary>Links a customer to one of its addresses.</summary>
public partial class CustomerAddressMapping : BaseEntity
{
    public int CustomerId { get; set; }
    public int AddressId { get; set; }
}

/// <summary>A password of a customer (the newest is the current one).</summary>
public partial class CustomerPassword : BaseEntity
{
    public int CustomerId { get; set; }
    public string Password { get; set; }
    public int PasswordFormatId { get; set; }
    public string PasswordSalt { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public PasswordFormat PasswordFormat
    {
        get => (PasswordFormat)PasswordFormatId;
        set => PasswordFormatId = (int)value;
    }
}

#endregion

#region Enums

public enum PasswordFormat
{
    Clear = 0,
    Hashed = 1,
    Encrypted = 2
}

#endregion

#region Settings

/// <summary>Customer settings.</summary>
public partial class CustomerSettings : ISettings
{
    public bool UsernamesEnabled { get; set; }
    /// <summary>
    /// In this stub the property starts as Hashed, so a setting that is never loaded reads as
    /// Hashed. nopCommerce's CustomerSettings has no initializer, so an unset value there is Clear,
    /// the enum's zero; it gets Hashed and SHA512 from its install data.
    /// </summary>
    public PasswordFormat DefaultPasswordFormat { get; set; } = PasswordFormat.Hashed;
    public string HashedPasswordFormat { get; set; } = "SHA512";
}

#endregion

#region Defaults

/// <summary>Names of the customer roles and attributes the store knows.</summary>
public static partial class NopCustomerDefaults
{
    public static string AdministratorsRoleName => "Administrators";
    public static string ForumModeratorsRoleName => "ForumModerators";
    public static string RegisteredRoleName => "Registered";
    public static string GuestsRoleName => "Guests";
    public static string VendorsRoleName => "Vendors";

    public static string CustomerAttributesGroup => "Customer";
    public static string AvatarPictureIdAttribute => "AvatarPictureId";
    public static string ForumPostCountAttribute => "ForumPostCount";
    public static string PasswordRecoveryTokenAttribute => "PasswordRecoveryToken";
    public static string PasswordRecoveryTokenDateGeneratedAttribute => "PasswordRecoveryTokenDateGenerated";
}

#endregion
