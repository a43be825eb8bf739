// Stand-in of the host library (common services): written from the plug-in's calls.
using System.Globalization;
using LinqToDB.Async;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Helpers;

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }

    /// <summary>Writes the Log table.</summary>
    public class DefaultLogger(IRepository<Log> logRepository) : ILogger
    {
        /// <summary>
        /// Writes every message unconditionally, with no IP address, page URL or referrer. The real
        /// logger can be disabled and can skip messages that match an ignore list.
        /// </summary>
        private async Task InsertAsync(LogLevel level, string message, Exception exception, Customer customer)
        {
            await logRepository.InsertAsync(new Log
            {
                LogLevel = level,
                ShortMessage = message ?? "",
                FullMessage = exception?.ToString() ?? "",
                CustomerId = customer?.Id
            });
        }

        public Task InformationAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync(LogLevel.Information, message, exception, customer);
        public Task WarningAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync(LogLevel.Warning, message, exception, customer);
        public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) => InsertAsync(LogLevel.Error, message, exception, customer);
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Values keyed by entity type name, entity id, key and store; complex values as JSON.</summary>
    public class GenericAttributeService(IRepository<GenericAttribute> repository) : IGenericAttributeService
    {
        private Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId)
        {
            var group = entity.GetType().Name;
            return repository.Table.FirstOrDefaultAsync(a => a.EntityId == entity.Id && a.KeyGroup == group && a.Key == key && a.StoreId == storeId);
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var attribute = await FindAsync(entity, key, storeId);
            return attribute == null || string.IsNullOrEmpty(attribute.Value)
                ? defaultValue
                : (TPropType)ValueConverter.FromStoredString(attribute.Value, typeof(TPropType));
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var text = ValueConverter.ToStoredString(value);
            var attribute = await FindAsync(entity, key, storeId);
            if (string.IsNullOrEmpty(text))
            {
                if (attribute != null)
                    await repository.DeleteAsync(attribute);
            }
            else if (attribute == null)
                await repository.InsertAsync(new GenericAttribute
                {
                    EntityId = entity.Id, KeyGroup = entity.GetType().Name, Key = key, Value = text, StoreId = storeId
                });
            else
            {
                attribute.Value = text;
                await repository.UpdateAsync(attribute);
            }
        }
    }

    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public class AddressService(IRepository<Address> repository) : IAddressService
    {
        public Task<Address> GetAddressByIdAsync(int addressId) => repository.GetByIdAsync(addressId);
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Address> GetCustomerBillingAddressAsync(Customer customer);
        Task<Address> GetCustomerShippingAddressAsync(Customer customer);
    }

    public class CustomerService(IRepository<Customer> customerRepository, IRepository<Address> addressRepository) : ICustomerService
    {
        public Task<Customer> GetCustomerByIdAsync(int customerId) => customerRepository.GetByIdAsync(customerId);
        /// <summary>
        /// A null customer gives a null address here, because the null id reaches GetByIdAsync. The
        /// real service throws ArgumentNullException for a null customer.
        /// </summary>
        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) => addressRepository.GetByIdAsync(customer?.BillingAddressId);
        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) => addressRepository.GetByIdAsync(customer?.ShippingAddressId);
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
        Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency);
    }

    public class CurrencyService(IRepository<Currency> repository, CurrencySettings currencySettings) : ICurrencyService
    {
        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => repository.GetByIdAsync(currencyId);

        public async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
        {
            var code = (currencyCode ?? "").Trim().ToUpperInvariant();
            return code.Length == 0 ? null : await repository.Table.FirstOrDefaultAsync(c => c.CurrencyCode.ToUpper() == code);
        }

        /// <summary>amount × target.Rate / primary.Rate</summary>
        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            ArgumentNullException.ThrowIfNull(targetCurrency);
            var primary = await GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId)
                ?? throw new NopException("Primary store currency cannot be loaded");
            return primary.Id == targetCurrency.Id || primary.Rate == 0 ? amount : amount * targetCurrency.Rate / primary.Rate;
        }
    }

    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
    }

    public class CountryService(IRepository<Country> repository) : ICountryService
    {
        public Task<Country> GetCountryByIdAsync(int countryId) => repository.GetByIdAsync(countryId);
    }

    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
    }

    public class StateProvinceService(IRepository<StateProvince> repository) : IStateProvinceService
    {
        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => repository.GetByIdAsync(stateProvinceId);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService(IRepository<Store> repository) : IStoreService
    {
        public Task<Store> GetStoreByIdAsync(int storeId) => repository.GetByIdAsync(storeId);
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
    }

    public class ProductService(IRepository<Product> repository) : IProductService
    {
        public Task<Product> GetProductByIdAsync(int productId) => repository.GetByIdAsync(productId);
    }

    public interface IPriceCalculationService
    {
        Task<decimal> RoundPriceAsync(decimal value, Currency currency = null);
    }

    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>Rounds to the currency's minor unit: 2 decimals.</summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) =>
            Task.FromResult(Math.Round(value, 2, MidpointRounding.AwayFromZero));
    }

    public interface IPriceFormatter
    {
        Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax);
    }

    /// <summary>Formats an amount of the working currency (culture from its DisplayLocale).</summary>
    public class PriceFormatter(IWorkContext workContext) : IPriceFormatter
    {
        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax)
        {
            var currency = await workContext.GetWorkingCurrencyAsync();
            CultureInfo culture;
            try { culture = string.IsNullOrEmpty(currency?.DisplayLocale) ? CultureInfo.InvariantCulture : new CultureInfo(currency.DisplayLocale); }
            catch (CultureNotFoundException) { culture = CultureInfo.InvariantCulture; }
            // Only the culture's N2 pattern is used. The real formatter applies the currency's
            // custom formatting and takes the tax suffix from localized resources, not a fixed
            // English " incl tax".
            var text = price.ToString("N2", culture);
            if (showCurrency && currency != null)
                text += " " + currency.CurrencyCode;
            return showTax ? text + " incl tax" : text;
        }
    }
}

namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer);
        Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer);
    }

    /// <summary>No tax engine here: prices including and excluding tax are the same, the rate is 0.</summary>
    public class TaxService : ITaxService
    {
        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer) =>
            Task.FromResult((price, 0m));

        public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer) =>
            Task.FromResult((price, 0m));
    }
}

namespace Nop.Services.Shipping
{
    public static class ShippingRateHelper
    {
        /// <summary>What the chosen delivery costs: the pickup fee, else the option's rate; null when none is chosen.</summary>
        public static decimal? RateOf(ShippingOption option, PickupPoint pickupPoint, bool allowPickupInStore) =>
            allowPickupInStore && pickupPoint != null ? pickupPoint.PickupFee : option?.Rate;
    }
}

namespace Nop.Services.Discounts
{
    public static class AppliedDiscounts
    {
        /// <summary>The stand-in stores no discounts: every "applied discounts" list is empty.</summary>
        public static List<Discount> None() => new();
    }
}

namespace Nop.Services.Themes
{
    public interface IThemeContext
    {
        Task<string> GetWorkingThemeNameAsync();
    }

    public class ThemeContext : IThemeContext
    {
        /// <summary>
        /// Always gives the same fixed name. The real theme context reads the working theme from
        /// settings and from the customer's choice.
        /// </summary>
        public Task<string> GetWorkingThemeNameAsync() => Task.FromResult("DefaultClean");
    }
}

namespace Nop.Services.Security
{
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PAYMENT_METHODS = "Configuration.ManagePaymentMethods";
        }
    }
}

namespace Nop.Services.Messages
{
    public enum NotifyType { Success, Warning, Error }

    public class NotifyData
    {
        public NotifyType Type { get; set; }
        public string Message { get; set; }
        public bool Encode { get; set; } = true;
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        /// <summary>For the host's layout: the pending notifications, removed once read.</summary>
        IList<NotifyData> TakeNotifications();
    }

    /// <summary>Keeps notifications in TempData so the next page shows them.</summary>
    public class NotificationService(IHttpContextAccessor httpContextAccessor, ITempDataDictionaryFactory tempDataFactory) : INotificationService
    {
        private const string Key = "NopStandIn.Notifications";

        private ITempDataDictionary TempData => tempDataFactory.GetTempData(httpContextAccessor.HttpContext
            ?? throw new NopException("Notifications need a request"));

        private void Add(NotifyType type, string message, bool encode)
        {
            var list = TempData.Peek(Key) is string json ? JsonConvert.DeserializeObject<List<NotifyData>>(json) : new List<NotifyData>();
            list.Add(new NotifyData { Type = type, Message = message, Encode = encode });
            TempData[Key] = JsonConvert.SerializeObject(list);
        }

        public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);
        public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);
        public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);

        public IList<NotifyData> TakeNotifications() =>
            TempData[Key] is string json ? JsonConvert.DeserializeObject<List<NotifyData>>(json) : new List<NotifyData>();
    }
}
