// Stand-in of the host library (service registration): written from the plug-in's calls.
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Data.Migrations;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Services.Themes;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web.Framework.Infrastructure.Extensions
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the stand-in's services, the per-request ISettings of this library and of the given plug-in
        /// assemblies, their IConsumer&lt;T&gt; and INopStartup services, session, the named HttpClient, and a startup
        /// filter that initializes EngineContext and adds the session middleware.
        /// </summary>
        public static IServiceCollection AddNopStandIn(this IServiceCollection services, IConfiguration configuration, params Assembly[] pluginAssemblies)
        {
            var contentRoot = configuration[WebHostDefaults.ContentRootKey] ?? Directory.GetCurrentDirectory();
            // The connection string comes from ConnectionStrings:Nop. Failing that, an earlier
            // setting is kept, or else a SQLite file under App_Data is used. nopCommerce instead
            // takes its data settings from its own settings file.
            if (configuration.GetConnectionString("Nop") is { Length: > 0 } connectionString)
                DataSettingsManager.ConnectionString = connectionString;
            else if (!DataSettingsManager.IsSet)
                DataSettingsManager.ConnectionString = $"Data Source={Path.Combine(contentRoot, "App_Data", "nop.db")}";

            services.AddHttpContextAccessor();
            services.AddMemoryCache();
            services.AddDistributedMemoryCache();
            services.AddSession();

            services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
            services.AddSingleton<ILocker, Locker>();
            services.AddSingleton<INopFileProvider>(new NopFileProvider(contentRoot));
            services.AddSingleton<IMigrationManager, MigrationManager>();
            services.AddSingleton<PluginRegistry>();

            services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
            services.AddScoped<IWorkContext, WorkContext>();
            services.AddScoped<IStoreContext, StoreContext>();
            services.AddScoped<IWebHelper, WebHelper>();
            services.AddScoped<ISettingService, SettingService>();
            services.AddScoped<ILanguageService, LanguageService>();
            services.AddScoped<ILocalizationService, LocalizationService>();
            services.AddScoped<ILogger, DefaultLogger>();
            services.AddScoped<IGenericAttributeService, GenericAttributeService>();
            services.AddScoped<IAddressService, AddressService>();
            services.AddScoped<ICustomerService, CustomerService>();
            services.AddScoped<ICurrencyService, CurrencyService>();
            services.AddScoped<ICountryService, CountryService>();
            services.AddScoped<IStateProvinceService, StateProvinceService>();
            services.AddScoped<IStoreService, StoreService>();
            services.AddScoped<IProductService, ProductService>();
            services.AddScoped<IPriceCalculationService, PriceCalculationService>();
            services.AddScoped<IPriceFormatter, PriceFormatter>();
            services.AddScoped<ITaxService, TaxService>();
            services.AddScoped<IThemeContext, ThemeContext>();
            services.AddScoped<INotificationService, NotificationService>();
            services.AddScoped<IOrderService, OrderService>();
            services.AddScoped<IGiftCardService, GiftCardService>();
            services.AddScoped<IRewardPointService, RewardPointService>();
            services.AddScoped<IShoppingCartService, ShoppingCartService>();
            services.AddScoped<IOrderTotalCalculationService, OrderTotalCalculationService>();
            services.AddScoped<IOrderProcessingService, OrderProcessingService>();
            services.AddScoped<IPluginService, PluginService>();
            services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
            services.AddScoped<IPaymentService, PaymentService>();
            services.AddScoped<IEventPublisher, EventPublisher>();
            services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
            services.AddScoped<INopUrlHelper, NopUrlHelper>();

            var hosts = (configuration["Barion:ApiHosts"] ?? "api.barion.com,api.test.barion.com")
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var target = new Uri(configuration["Barion:Url"] ?? "http://127.0.0.1:5001");
            // The host's named client sends requests as they are addressed. This one rewrites
            // requests for the listed Barion API hosts to the Barion:Url target, keeping path and
            // query.
            services.AddHttpClient(NopHttpDefaults.DefaultHttpClient).AddHttpMessageHandler(() => new HostRedirectHandler(hosts, target));

            var assemblies = new[] { typeof(BaseEntity).Assembly }.Concat(pluginAssemblies).Distinct().ToList();
            var types = assemblies.SelectMany(EntityMapping.LoadableTypes).Where(t => t.IsClass && !t.IsAbstract).ToList();
            // entities are mapped now, before requests run queries in parallel
            foreach (var type in types.Where(t => typeof(BaseEntity).IsAssignableFrom(t)))
                EntityMapping.Schema(type);
            foreach (var type in types.Where(t => typeof(ISettings).IsAssignableFrom(t)))
                services.AddScoped(type, sp => sp.GetRequiredService<ISettingService>().LoadSetting(type, sp.GetRequiredService<IStoreContext>().CurrentStore?.Id ?? 0));
            foreach (var type in types)
            foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(consumer, type);

            var startups = types.Where(t => typeof(INopStartup).IsAssignableFrom(t)).Select(t => (INopStartup)Activator.CreateInstance(t)).OrderBy(s => s.Order).ToList();
            foreach (var startup in startups)
                startup.ConfigureServices(services, configuration);
            services.AddTransient<IStartupFilter>(_ => new NopStartupFilter(startups));
            return services;
        }

        /// <summary>Sends requests for the named hosts to the target (scheme, host and port), keeping path and query.</summary>
        private sealed class HostRedirectHandler(string[] hosts, Uri target) : DelegatingHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (request.RequestUri != null && hosts.Contains(request.RequestUri.Host, StringComparer.OrdinalIgnoreCase))
                    request.RequestUri = new UriBuilder(request.RequestUri) { Scheme = target.Scheme, Host = target.Host, Port = target.Port }.Uri;
                return base.SendAsync(request, cancellationToken);
            }
        }

        private sealed class NopStartupFilter(IList<INopStartup> startups) : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                EngineContext.Initialize(app.ApplicationServices);
                app.UseSession();
                foreach (var startup in startups)
                    startup.Configure(app);
                next(app);
            };
        }
    }
}
