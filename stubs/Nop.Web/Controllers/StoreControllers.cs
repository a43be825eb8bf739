// Host example (stand-in of the host program): the storefront pages: home and sign-in, cart, checkout, orders, topics.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;
using Nop.Services.Localization;

namespace Nop.Web.Controllers;

public record HomeModel(Customer Customer, IList<Language> Languages, Language Language, IList<Currency> Currencies, Currency Currency);
public record CartLine(int Id, string Product, int Quantity, string Price);
public record CartModel(IList<Product> Products, IList<CartLine> Lines, string SubTotal);
public record PaymentMethodModel(string SystemName, string Name, string Description, IPaymentMethod Method);
public record CheckoutModel(string EmptyCart, IList<CartLine> Lines, IList<Address> Addresses, int? BillingAddressId,
    bool RequiresShipping, string ShippingOption, IList<PaymentMethodModel> Methods, PaymentMethodModel Method,
    string SubTotal, string Shipping, string Fee, string Total);
public record OrderModel(Order Order, string Total, string Refunded, IList<OrderNote> Notes, bool Completed, IPaymentMethod AdminMethod);
public record OrdersModel(IList<Order> Orders, bool Admin);

public class HomeController(HostHelper host, IWorkContext workContext, IRepository<Customer> customers, ILanguageService languageService,
    IRepository<Currency> currencies, INotificationService notifications) : Controller
{
    [HttpGet("/", Name = "Homepage")]
    public async Task<IActionResult> Index() => View("~/Views/Home.cshtml", new HomeModel(await host.CustomerAsync(),
        await languageService.GetAllLanguagesAsync(), await workContext.GetWorkingLanguageAsync(),
        await currencies.Table.Where(c => c.Published).OrderBy(c => c.DisplayOrder).ToListAsync(), await workContext.GetWorkingCurrencyAsync()));

    /// <summary>
    /// This stub signs the customer in by e-mail alone and checks no password. nopCommerce's login
    /// validates the password before it signs the customer in.
    /// </summary>
    [HttpPost("/signin")]
    public async Task<IActionResult> LogIn(string email)
    {
        var customer = await customers.Table.FirstOrDefaultAsync(c => c.Email == email && c.Active && !c.Deleted);
        if (customer == null)
            notifications.ErrorNotification($"No customer has the e-mail {email}.");
        else
            WorkContext.SignIn(HttpContext, customer);
        return RedirectToRoute("Homepage");
    }

    [HttpPost("/signout")]
    public IActionResult LogOut()
    {
        WorkContext.SignOut(HttpContext);
        return RedirectToRoute("Homepage");
    }

    [HttpPost("/language")]
    public async Task<IActionResult> SetLanguage(int languageId)
    {
        if (await languageService.GetLanguageByIdAsync(languageId) is { } language)
            await workContext.SetWorkingLanguageAsync(language);
        return RedirectToRoute("Homepage");
    }

    [HttpPost("/currency")]
    public async Task<IActionResult> SetCurrency(int currencyId)
    {
        if (await currencies.GetByIdAsync(currencyId) is { } currency)
            await workContext.SetWorkingCurrencyAsync(currency);
        return RedirectToRoute("Homepage");
    }

    [HttpGet("/t/{SystemName}", Name = "Topic")]
    [HttpGet("/t-popup/{SystemName}", Name = "TopicPopup")]
    public IActionResult Topic(string systemName) => string.Equals(systemName, "termsofservice", StringComparison.OrdinalIgnoreCase)
        ? Content("Terms of service\n\nThis demo store sells nothing real: its payments go to the Barion stand-in.", "text/plain")
        : NotFound();
}

public class ShoppingCartController(HostHelper host, IStoreContext storeContext, IRepository<Product> products, IRepository<ShoppingCartItem> items,
    IShoppingCartService cartService, IOrderTotalCalculationService totals, INotificationService notifications) : Controller
{
    [HttpGet("/cart", Name = "ShoppingCart")]
    public async Task<IActionResult> Index()
    {
        var cart = await host.CartAsync();
        return View("~/Views/Cart.cshtml", new CartModel(await products.Table.Where(p => p.Published && !p.Deleted).OrderBy(p => p.Id).ToListAsync(),
            await host.CartLinesAsync(cart), await host.MoneyAsync((await totals.GetShoppingCartSubTotalsAsync(cart)).subTotalWithDiscountInclTax)));
    }

    [HttpPost("/cart/add")]
    public async Task<IActionResult> Add(int productId, int quantity = 1)
    {
        var customer = await host.CustomerAsync();
        var store = await storeContext.GetCurrentStoreAsync();
        var line = (await host.CartAsync()).FirstOrDefault(i => i.ProductId == productId);
        var warnings = await cartService.GetShoppingCartItemWarningsAsync(customer, ShoppingCartType.ShoppingCart, await products.GetByIdAsync(productId),
            store.Id, null, 0m, quantity: (line?.Quantity ?? 0) + quantity, shoppingCartItemId: line?.Id ?? 0);
        foreach (var warning in warnings)
            notifications.ErrorNotification(warning);
        if (warnings.Any())
            return RedirectToRoute("ShoppingCart");
        if (line != null)
        {
            line.Quantity += quantity;
            await items.UpdateAsync(line);
        }
        else
            await items.InsertAsync(new ShoppingCartItem
            {
                StoreId = store.Id, CustomerId = customer.Id, ProductId = productId, ShoppingCartType = ShoppingCartType.ShoppingCart,
                Quantity = quantity
            });
        return RedirectToRoute("ShoppingCart");
    }

    [HttpPost("/cart/remove")]
    public async Task<IActionResult> Remove(int itemId)
    {
        if ((await host.CartAsync()).FirstOrDefault(i => i.Id == itemId) is { } line)
            await items.DeleteAsync(line);
        return RedirectToRoute("ShoppingCart");
    }
}

public class CheckoutController(HostHelper host, IStoreContext storeContext, IRepository<Customer> customers, IRepository<Address> addresses,
    IGenericAttributeService attributes, IShoppingCartService cartService, IOrderTotalCalculationService totals, IPaymentService paymentService,
    IPaymentPluginManager paymentPluginManager, IOrderProcessingService orderProcessing, ILocalizationService localization, INotificationService notifications) : Controller
{
    /// <summary>
    /// In this stub a customer's addresses are the addresses that carry the same e-mail, and a
    /// customer without an e-mail has none. nopCommerce links addresses to customers through its
    /// customer-address mapping table.
    /// </summary>
    private async Task<IList<Address>> OwnAddressesAsync(Customer customer) => customer.Email == null
        ? new List<Address>()
        : await addresses.Table.Where(a => a.Email == customer.Email).OrderBy(a => a.Id).ToListAsync();

    [HttpGet("/checkout", Name = "CheckoutPaymentMethod")]
    public async Task<IActionResult> Index()
    {
        var customer = await host.CustomerAsync();
        var storeId = (await storeContext.GetCurrentStoreAsync()).Id;
        var cart = await host.CartAsync();
        var methods = await host.PaymentMethodsAsync(cart);
        var selected = await attributes.GetAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, storeId);
        var method = methods.FirstOrDefault(m => string.Equals(m.SystemName, selected, StringComparison.OrdinalIgnoreCase)) ?? methods.FirstOrDefault();
        var fee = await paymentService.GetAdditionalHandlingFeeAsync(cart, method?.SystemName);
        return View("~/Views/Checkout.cshtml", new CheckoutModel(cart.Any() ? null : await localization.GetResourceAsync("Checkout.Cart.IsEmpty"),
            await host.CartLinesAsync(cart), await OwnAddressesAsync(customer), customer.BillingAddressId, await cartService.ShoppingCartRequiresShippingAsync(cart),
            (await attributes.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, storeId))?.Name,
            methods, method, await host.MoneyAsync((await totals.GetShoppingCartSubTotalsAsync(cart)).subTotalWithDiscountInclTax),
            await host.MoneyAsync((await totals.GetShoppingCartShippingTotalsAsync(cart)).shippingTotalInclTax), await host.MoneyAsync(fee),
            await host.MoneyAsync((await totals.GetShoppingCartTotalAsync(cart, null, false)).shoppingCartTotal + fee)));
    }

    /// <summary>Saves the choices; with "placeorder" places the order, then lets the payment method redirect.</summary>
    [HttpPost("/checkout")]
    public async Task<IActionResult> Index(int? billingAddressId, string shippingOption, string paymentMethod, string placeorder)
    {
        var customer = await host.CustomerAsync();
        var storeId = (await storeContext.GetCurrentStoreAsync()).Id;
        customer.BillingAddressId = (await OwnAddressesAsync(customer)).Any(a => a.Id == billingAddressId) ? billingAddressId : null;
        await customers.UpdateAsync(customer);
        if (shippingOption != null)
            await attributes.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedShippingOptionAttribute,
                HostHelper.ShippingOptions.FirstOrDefault(o => o.Name == shippingOption), storeId);
        if (paymentMethod != null)
            await attributes.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, paymentMethod, storeId);
        if (placeorder == null)
            return RedirectToRoute("CheckoutPaymentMethod");

        var result = await orderProcessing.PlaceOrderAsync(new ProcessPaymentRequest
        {
            StoreId = storeId, CustomerId = customer.Id, OrderGuid = Guid.NewGuid(), PaymentMethodSystemName = paymentMethod
        });
        foreach (var error in result.Errors)
            notifications.ErrorNotification(error);
        if (!result.Success)
            return RedirectToRoute("CheckoutPaymentMethod");

        var order = result.PlacedOrder;
        if (await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName) is { } method)
            await method.PostProcessPaymentAsync(new PostProcessPaymentRequest { Order = order });
        if (Response.StatusCode is >= 300 and < 400 || Response.Headers.Location.Count > 0)
            return new EmptyResult();
        return RedirectToRoute("CheckoutCompleted", new { orderId = order.Id });
    }
}

public class OrderController(HostHelper host, IOrderService orderService, IRepository<Order> orders) : Controller
{
    /// <summary>The customer's own order: its details, or "placed" after checkout.</summary>
    [HttpGet("/orderdetails/{orderId}", Name = "OrderDetails")]
    [HttpGet("/checkout/completed/{orderId}", Name = "CheckoutCompleted")]
    public async Task<IActionResult> Details(int orderId) =>
        await orderService.GetOrderByIdAsync(orderId) is { Deleted: false } order && order.CustomerId == (await host.CustomerAsync()).Id
            ? View("~/Views/Order.cshtml", await host.OrderModelAsync(order, Request.Path.StartsWithSegments("/checkout")))
            : NotFound();

    [HttpGet("/order/history", Name = "OrderHistory")]
    public async Task<IActionResult> History()
    {
        var customerId = (await host.CustomerAsync()).Id;
        return View("~/Views/Orders.cshtml", new OrdersModel(
            await orders.Table.Where(o => o.CustomerId == customerId && !o.Deleted).OrderByDescending(o => o.Id).ToListAsync(), false));
    }
}
