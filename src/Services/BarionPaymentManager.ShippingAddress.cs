/*
 * Converts a store address into the gateway's shipping-address shape, resolving country and region
 * codes and truncating each text field to the gateway's length limit.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core.Domain.Common;

namespace MelveVo.Plugin.Payments.BarionPayment.Services
{
    /// <summary>
    /// Represents manager for payment by Barion
    /// </summary>
    public partial class BarionPaymentManager : IBarionPaymentManager
    {
        /// <summary>
        /// A null address yields null, so the start request carries no shipping address.
        /// </summary>
        private async Task<BarionShippingAddress> PrepareShippingAddressAsync(Address address)
        {
            if (address == null)
                return null;

            // Trim only removes outer whitespace, so a missing first or last name does not leave
            // leading or trailing spaces.
            var fullName = $"{address.FirstName}{BarionDefaults.RecipientNameSeparator}{address.LastName}".Trim();

            return new BarionShippingAddress
            {
                Country = await GetCountryAlpha2Async(address) ?? BarionDefaults.DefaultCountryIsoCode,
                City = BarionTextHelper.Truncate(address.City, BarionDefaults.AddressCityMaxLength),
                Region = await GetStateProvinceAlpha2Async(address),
                Zip = BarionTextHelper.Truncate(address.ZipPostalCode, BarionDefaults.AddressZipMaxLength),
                Street = BarionTextHelper.Truncate(address.Address1, BarionDefaults.AddressStreetMaxLength),
                Street2 = BarionTextHelper.Truncate(address.Address2, BarionDefaults.AddressStreetMaxLength),
                FullName = BarionTextHelper.Truncate(fullName, BarionDefaults.AddressFullNameMaxLength)
            };
        }
    }
}
