// Stand-in of nopCommerce's address service (Nop.Services.Common): addresses in the Address table.
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Common;

/// <summary>Reads and writes addresses.</summary>
public interface IAddressService
{
    Task<Address> GetAddressByIdAsync(int addressId);

    Task InsertAddressAsync(Address address);

    Task UpdateAddressAsync(Address address);

    /// <summary>Deletes an address and its links to customers.</summary>
    Task DeleteAddressAsync(Address address);
}

/// <summary>Address service over the Address table.</summary>
public class AddressService : IAddressService
{
    protected readonly IRepository<Address> _addressRepository;
    protected readonly IRepository<CustomerAddressMapping> _customerAddressMappingRepository;

    public AddressService(IRepository<Address> addressRepository,
        IRepository<CustomerAddressMapping> customerAddressMappingRepository)
    {
        _addressRepository = addressRepository;
        _customerAddressMappingRepository = customerAddressMappingRepository;
    }

    /// <summary>Zero country/state ids mean "none".</summary>
    protected static void NormalizeReferences(Address address)
    {
        if (address.CountryId == 0)
            address.CountryId = null;
        if (address.StateProvinceId == 0)
            address.StateProvinceId = null;
    }

    public virtual async Task<Address> GetAddressByIdAsync(int addressId) => await _addressRepository.GetByIdAsync(addressId);

    public virtual async Task InsertAddressAsync(Address address)
    {
        ArgumentNullException.ThrowIfNull(address);

        if (address.CreatedOnUtc == default)
            address.CreatedOnUtc = DateTime.UtcNow;
        NormalizeReferences(address);

        await _addressRepository.InsertAsync(address);
    }

    public virtual async Task UpdateAddressAsync(Address address)
    {
        ArgumentNullException.ThrowIfNull(address);

        NormalizeReferences(address);

        await _addressRepository.UpdateAsync(address);
    }

    public virtual async Task DeleteAddressAsync(Address address)
    {
        ArgumentNullException.ThrowIfNull(address);

        var addressId = address.Id;
        await _customerAddressMappingRepository.DeleteAsync(mapping => mapping.AddressId == addressId);
        await _addressRepository.DeleteAsync(address);
    }
}
