// Stand-in of the host library (work, store and request context): written from the plug-in's calls.
using LinqToDB.Async;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Core
{
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task SetCurrentCustomerAsync(Customer customer = null);
        Task<Language> GetWorkingLanguageAsync();
        Task SetWorkingLanguageAsync(Language language);
        Task<Currency> GetWorkingCurrencyAsync();
        Task SetWorkingCurrencyAsync(Currency currency);
    }

    /// <summary>
    /// The current customer comes from the sign-in cookie (its CustomerGuid); a visitor without one gets a new guest
    /// customer and cookie; outside a request it is the built-in "BackgroundTask" customer.
    /// </summary>
    public class WorkContext(IRepository<Customer> customerRepository, IRepository<Language> languageRepository,
        IRepository<Currency> currencyRepository, IHttpContextAccessor httpContextAccessor) : IWorkContext
    {
        public const string CustomerCookieName = "Nop.Customer";
        public const string BackgroundTaskSystemName = "BackgroundTask";

        private Customer _customer;
        private Language _language;
        private Currency _currency;

        /// <summary>Signs the customer in for the following requests (the host's login page calls this).</summary>
        public static void SignIn(HttpContext httpContext, Customer customer) =>
            httpContext.Response.Cookies.Append(CustomerCookieName, customer.CustomerGuid.ToString(),
                new CookieOptions { HttpOnly = true, IsEssential = true, Expires = DateTimeOffset.UtcNow.AddDays(30) });

        public static void SignOut(HttpContext httpContext) => httpContext.Response.Cookies.Delete(CustomerCookieName);

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_customer != null)
                return _customer;

            var httpContext = httpContextAccessor.HttpContext;
            if (httpContext == null)
            {
                _customer = await customerRepository.Table.FirstOrDefaultAsync(c => c.SystemName == BackgroundTaskSystemName);
                if (_customer == null)
                {
                    _customer = new Customer { CustomerGuid = Guid.NewGuid(), SystemName = BackgroundTaskSystemName };
                    await customerRepository.InsertAsync(_customer);
                }
                return _customer;
            }

            if (Guid.TryParse(httpContext.Request.Cookies[CustomerCookieName], out var guid))
                _customer = await customerRepository.Table.FirstOrDefaultAsync(c => c.CustomerGuid == guid && !c.Deleted && c.Active);
            if (_customer == null)
            {
                _customer = new Customer { CustomerGuid = Guid.NewGuid() };
                await customerRepository.InsertAsync(_customer);
                if (!httpContext.Response.HasStarted)
                    SignIn(httpContext, _customer);
            }
            return _customer;
        }

        /// <summary>Switches the customer for the rest of the request (the cookie stays).</summary>
        public Task SetCurrentCustomerAsync(Customer customer = null)
        {
            // A null customer only drops the cached one, so the next GetCurrentCustomerAsync reads
            // the cookie again or makes a new guest; nopCommerce's WorkContext instead creates a
            // guest customer at once and writes its cookie.
            _customer = customer;
            _language = null;
            _currency = null;
            return Task.CompletedTask;
        }

        public async Task<Language> GetWorkingLanguageAsync()
        {
            if (_language != null)
                return _language;
            var customer = await GetCurrentCustomerAsync();
            var id = customer?.LanguageId ?? 0;
            _language = await languageRepository.Table.FirstOrDefaultAsync(l => l.Id == id && l.Published)
                ?? await languageRepository.Table.Where(l => l.Published).OrderBy(l => l.DisplayOrder).ThenBy(l => l.Id).FirstOrDefaultAsync();
            return _language;
        }

        public async Task SetWorkingLanguageAsync(Language language)
        {
            var customer = await GetCurrentCustomerAsync();
            customer.LanguageId = language?.Id;
            await customerRepository.UpdateAsync(customer);
            _language = null;
        }

        public async Task<Currency> GetWorkingCurrencyAsync()
        {
            if (_currency != null)
                return _currency;
            var customer = await GetCurrentCustomerAsync();
            var id = customer?.CurrencyId ?? 0;
            _currency = await currencyRepository.Table.FirstOrDefaultAsync(c => c.Id == id && c.Published)
                ?? await currencyRepository.Table.Where(c => c.Published).OrderBy(c => c.DisplayOrder).ThenBy(c => c.Id).FirstOrDefaultAsync();
            return _currency;
        }

        public async Task SetWorkingCurrencyAsync(Currency currency)
        {
            var customer = await GetCurrentCustomerAsync();
            customer.CurrencyId = currency?.Id;
            await customerRepository.UpdateAsync(customer);
            _currency = null;
        }
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Store CurrentStore { get; }
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>The store whose Url host matches the request's, else the first one.</summary>
    public class StoreContext(IRepository<Store> storeRepository, IRepository<GenericAttribute> attributeRepository,
        IHttpContextAccessor httpContextAccessor, IWorkContext workContext) : IStoreContext
    {
        private Store _store;

        public Store CurrentStore
        {
            get
            {
                if (_store != null)
                    return _store;
                var stores = storeRepository.Table.OrderBy(s => s.DisplayOrder).ThenBy(s => s.Id).ToList();
                var host = httpContextAccessor.HttpContext?.Request.Host.Value;
                // The request host is compared only with the authority of each store's Url;
                // nopCommerce compares it with the store's comma-separated Hosts list.
                _store = stores.FirstOrDefault(s => host != null && Uri.TryCreate(s.Url, UriKind.Absolute, out var uri)
                        && string.Equals(uri.Authority, host, StringComparison.OrdinalIgnoreCase))
                    ?? stores.FirstOrDefault();
                return _store;
            }
        }

        public Task<Store> GetCurrentStoreAsync() => Task.FromResult(CurrentStore);

        /// <summary>The admin's chosen store (generic attribute AdminAreaStoreScopeConfiguration), 0 when none.</summary>
        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            var customer = await workContext.GetCurrentCustomerAsync();
            if (customer == null)
                return 0;
            // This stub skips the store count check and reads the attribute whatever the number of
            // stores; nopCommerce returns 0 whenever fewer than two stores exist.
            var value = (await attributeRepository.Table.FirstOrDefaultAsync(a => a.EntityId == customer.Id && a.KeyGroup == nameof(Customer)
                && a.Key == NopCustomerDefaults.AdminAreaStoreScopeConfigurationAttribute && a.StoreId == 0))?.Value;
            return int.TryParse(value, out var storeId) && await storeRepository.GetByIdAsync(storeId) != null ? storeId : 0;
        }
    }

    public interface IWebHelper
    {
        string GetStoreLocation();
        string GetCurrentRequestProtocol();
        string GetCurrentIpAddress();
    }

    public class WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext) : IWebHelper
    {
        /// <summary>The current store's Url with a trailing '/' (the request's own when there is no store).</summary>
        public string GetStoreLocation()
        {
            // The store Url wins over the request here; nopCommerce builds the location from the
            // request's host and path base and falls back to the store Url only when there is no
            // request.
            var url = storeContext.CurrentStore?.Url;
            if (string.IsNullOrEmpty(url) && httpContextAccessor.HttpContext?.Request is { } request)
                url = $"{request.Scheme}://{request.Host}{request.PathBase}";
            return (url ?? "").TrimEnd('/') + "/";
        }

        public string GetCurrentRequestProtocol() => httpContextAccessor.HttpContext?.Request.Scheme ?? "http";

        public string GetCurrentIpAddress() => httpContextAccessor.HttpContext?.Connection.RemoteIpAddress?.ToString() ?? "";
    }
}
