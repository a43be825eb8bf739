// Host example (stand-in of the host program): builds the web app, starts the stand-ins, seeds the store and installs the plug-in.
using System.Reflection;
using MelveVo.Plugin.Payments.BarionPayment;
using Microsoft.Extensions.Configuration.Memory;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Web.Framework.Infrastructure.Extensions;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Web;

public static class Program
{
    public static void Main(string[] args) => HostApp.Build(args).Run();
}

public static class HostApp
{
    public const string AdminEmail = "admin@example.com", ShopperEmail = "shopper@example.com";

    public static readonly Assembly PluginAssembly = typeof(BarionPaymentProcessor).Assembly;

    /// <summary>Lowest-priority settings (appsettings.json, environment and args override them).</summary>
    public static readonly Dictionary<string, string> Defaults = new()
    {
        ["urls"] = "http://127.0.0.1:5000",
        ["Host:StartStandIns"] = "true",
        ["Barion:Url"] = "http://127.0.0.1:5001",
        ["Licence:Url"] = "http://127.0.0.1:5002"
    };

    /// <summary>The app, ready to run; args e.g. --urls, --ConnectionStrings:Nop, --Host:StoreUrl, --Host:StartStandIns, --Barion:Url, --Licence:Url.</summary>
    public static WebApplication Build(string[] args)
    {
        // the application name picks this assembly's controllers and views, also in a test process
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ApplicationName = typeof(HostApp).Assembly.GetName().Name });
        builder.Configuration.Sources.Insert(0, new MemoryConfigurationSource { InitialData = Defaults });
        var config = builder.Configuration;

        builder.Services.AddNopStandIn(config, PluginAssembly);
        builder.Services.AddControllersWithViews().AddApplicationPart(PluginAssembly);
        // a challenge (someone else's order) sends the visitor to the home page, where one signs in
        builder.Services.AddAuthentication("Host").AddCookie("Host", options => options.LoginPath = "/");
        builder.Services.AddScoped<BarionPaymentProcessor>();
        builder.Services.AddScoped<HostHelper>();
        if (config.GetValue<bool>("Host:StartStandIns"))
            builder.Services.AddHostedService<StandIns>();

        var app = builder.Build();
        app.Services.GetRequiredService<PluginRegistry>().AddFromFile(Path.Combine(AppContext.BaseDirectory, "plugin.json"), PluginAssembly);
        EngineContext.Initialize(app.Services);
        var storeUrl = config["Host:StoreUrl"] is { Length: > 0 } url ? url : config["urls"].Split(';')[0];
        InstallAsync(app.Services, storeUrl.TrimEnd('/') + "/").GetAwaiter().GetResult();

        foreach (var provider in PluginAssembly.GetTypes().Where(t => typeof(IRouteProvider).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract)
                     .Select(t => (IRouteProvider)Activator.CreateInstance(t)).OrderByDescending(p => p.Priority))
            provider.RegisterRoutes(app);
        app.MapControllers();
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapDefaultControllerRoute();
        return app;
    }

    /// <summary>First start (no store yet): the host's tables and data, then the plug-in's install. Later starts only migrate.</summary>
    private static async Task InstallAsync(IServiceProvider root, string storeUrl)
    {
        DataSettingsManager.CreateDatabase();
        using (var scope = root.CreateScope())
        {
            if (await scope.ServiceProvider.GetRequiredService<IRepository<Store>>().Table.AnyAsync())
                return;
            await SeedAsync(scope.ServiceProvider, storeUrl);
        }
        using (var scope = root.CreateScope())
        {
            var plugins = scope.ServiceProvider.GetRequiredService<IPluginService>();
            await plugins.InstallPluginAsync(await plugins.GetPluginDescriptorBySystemNameAsync<IPlugin>(PluginLog.SystemName));
        }
    }

    private static async Task SeedAsync(IServiceProvider services, string storeUrl)
    {
        async Task<T> Add<T>(T entity) where T : BaseEntity
        {
            await services.GetRequiredService<IRepository<T>>().InsertAsync(entity);
            return entity;
        }

        var huf = await Add(new Currency { CurrencyCode = "HUF", Rate = 1m, DisplayLocale = "hu-HU", DisplayOrder = 1 });
        await Add(new Currency { CurrencyCode = "EUR", Rate = 0.0025m, DisplayLocale = "de-DE", DisplayOrder = 2 });
        await Add(new Language { Name = "English", LanguageCulture = "en-US", DisplayOrder = 1 });
        await Add(new Language { Name = "Magyar", LanguageCulture = "hu-HU", DisplayOrder = 2 });
        await Add(new Store { Name = "Demo store", Url = storeUrl, PrimaryStoreCurrencyId = huf.Id });
        var hungary = await Add(new Country { TwoLetterIsoCode = "HU" });
        var budapest = await Add(new StateProvince { Abbreviation = "BU" });
        Address Address(string street, string zip) => new()
        {
            FirstName = "Anna", LastName = "Kovács", Email = ShopperEmail, CountryId = hungary.Id, StateProvinceId = budapest.Id,
            City = "Budapest", Address1 = street, ZipPostalCode = zip, PhoneNumber = "+36 1 234 5678"
        };
        var billing = await Add(Address("Fő utca 1.", "1011"));
        var shipping = await Add(Address("Váci út 2.", "1132"));
        // In this stub admin rights come from a flag on the customer. nopCommerce grants them
        // through membership in its Administrators customer role.
        await Add(new Customer { CustomerGuid = Guid.NewGuid(), Email = AdminEmail, IsAdmin = true });
        await Add(new Customer
        {
            CustomerGuid = Guid.NewGuid(), Email = ShopperEmail, BillingAddressId = billing.Id, ShippingAddressId = shipping.Id
        });
        await Add(new Product { Name = "E-book", Price = 1500m, IsShipEnabled = false });
        await Add(new Product { Name = "Coffee mug", Price = 2500m });

        var settings = services.GetRequiredService<ISettingService>();
        await settings.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = huf.Id });
        await settings.SaveSettingAsync(new PaymentSettings { ActivePaymentMethodSystemNames = [PluginLog.SystemName] });

        await services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            ["Checkout.Cart.IsEmpty"] = "Your shopping cart is empty!",
            ["Account.Fields.AcceptTerms.Required"] = "Please accept the terms of service before the next step.",
            ["Checkout.TermsOfService.IAccept"] = "I agree with the terms of service"
        });
    }

    /// <summary>Runs the Barion and licence stand-ins in this process, on Barion:Url and Licence:Url, while the host runs.</summary>
    private sealed class StandIns(IConfiguration config) : IHostedService
    {
        private readonly List<WebApplication> _apps = new();

        private static string Listen(string url) => "--urls=" + new Uri(url).GetLeftPart(UriPartial.Authority);

        public async Task StartAsync(CancellationToken cancellationToken)
        {
            var logging = config.GetSection("Logging").AsEnumerable().Where(p => p.Value != null).Select(p => $"--{p.Key}={p.Value}").ToList();
            var barion = new List<string>(logging) { Listen(config["Barion:Url"]), "--Barion:Url=" + config["Barion:Url"] };
            foreach (var key in new[] { "Barion:PosKey", "Barion:Payee" })
                if (!string.IsNullOrEmpty(config[key]))
                    barion.Add($"--{key}={config[key]}");
            _apps.Add(Barion.BarionStandIn.Build(barion.ToArray()));
            _apps.Add(Licence.LicenceStandIn.Build([.. logging, Listen(config["Licence:Url"])]));
            foreach (var app in _apps)
                await app.StartAsync(cancellationToken);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            foreach (var app in _apps)
            {
                await app.StopAsync(cancellationToken);
                await app.DisposeAsync();
            }
        }
    }
}

/// <summary>What several pages need: the current customer and cart, installed plug-ins, active payment methods and widgets, money.</summary>
public class HostHelper(PluginRegistry registry, IPluginService pluginService, IPaymentPluginManager paymentPluginManager,
    IWorkContext workContext, IStoreContext storeContext, IShoppingCartService cartService, IProductService productService,
    ICurrencyService currencyService, IPriceFormatter priceFormatter, IRepository<OrderNote> notes,
    CurrencySettings currencySettings, IServiceProvider services)
{
    public static readonly ShippingOption[] ShippingOptions =
    [
        new() { Name = "Courier", Description = "Delivered in two days", Rate = 500m, ShippingRateComputationMethodSystemName = "Host.FixedRate" }
    ];

    public Task<Customer> CustomerAsync() => workContext.GetCurrentCustomerAsync();

    public async Task<IList<(PluginDescriptor Descriptor, T Plugin)>> InstalledAsync<T>() where T : class, IPlugin
    {
        var list = new List<(PluginDescriptor, T)>();
        foreach (var known in registry.Descriptors)
            if (await pluginService.GetPluginDescriptorBySystemNameAsync<T>(known.SystemName) is { Installed: true } descriptor)
                list.Add((descriptor, descriptor.Instance<T>(services)));
        return list;
    }

    /// <summary>The library keeps no widget activity: every installed widget plug-in is active.</summary>
    public async Task<IList<IWidgetPlugin>> WidgetsAsync(string zone)
    {
        var list = new List<IWidgetPlugin>();
        foreach (var (_, widget) in await InstalledAsync<IWidgetPlugin>())
            if ((await widget.GetWidgetZonesAsync()).Contains(zone, StringComparer.OrdinalIgnoreCase))
                list.Add(widget);
        return list;
    }

    public async Task<IList<PaymentMethodModel>> PaymentMethodsAsync(IList<ShoppingCartItem> cart)
    {
        var list = new List<PaymentMethodModel>();
        foreach (var (descriptor, method) in await InstalledAsync<IPaymentMethod>())
            if (paymentPluginManager.IsPluginActive(method) && !await method.HidePaymentMethodAsync(cart))
                list.Add(new(descriptor.SystemName, descriptor.FriendlyName, await method.GetPaymentMethodDescriptionAsync(), method));
        return list;
    }

    public async Task<IList<ShoppingCartItem>> CartAsync() =>
        await cartService.GetShoppingCartAsync(await CustomerAsync(), ShoppingCartType.ShoppingCart, (await storeContext.GetCurrentStoreAsync()).Id);

    /// <summary>An amount of the primary currency, shown in the working currency.</summary>
    public async Task<string> MoneyAsync(decimal? amount) => amount == null ? "-"
        : await priceFormatter.FormatPriceAsync(await currencyService.ConvertFromPrimaryStoreCurrencyAsync(amount.Value, await workContext.GetWorkingCurrencyAsync()), true, false);

    public async Task<IList<CartLine>> CartLinesAsync(IList<ShoppingCartItem> cart)
    {
        var lines = new List<CartLine>();
        foreach (var item in cart)
            lines.Add(new(item.Id, (await productService.GetProductByIdAsync(item.ProductId))?.Name, item.Quantity,
                await MoneyAsync((await cartService.GetSubTotalAsync(item, true)).subTotal)));
        return lines;
    }

    public async Task<OrderModel> OrderModelAsync(Order order, bool completed, IPaymentMethod adminMethod = null)
    {
        var primary = (await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId))?.CurrencyCode;
        string Money(decimal amount) => $"{amount:0.00} {primary}";
        var total = Money(order.OrderTotal);
        if (order.CustomerCurrencyCode != primary)
            total += $" ({order.OrderTotal * order.CurrencyRate:0.00} {order.CustomerCurrencyCode})";
        return new(order, total, Money(order.RefundedAmount), await notes.Table.Where(n => n.OrderId == order.Id).OrderBy(n => n.Id).ToListAsync(), completed, adminMethod);
    }
}
