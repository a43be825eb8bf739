/*
 * Tests the mode where checkout places the order first and then sends the shopper to Barion. Each
 * test starts a fresh host and saves settings through ConfigureAsync. It then uses the Shop
 * helpers to place the order, follow the redirects to the gateway page and pay or cancel there.
 * OrderAsync and TransactionAsync read the store order and the plug-in's transaction record in a
 * scope of their own, and the other test classes reuse them. The tests cover the payment info and
 * pixel, paid and authorized returns, a cancel and a second try, the pending page, another
 * customer's return, and a second currency.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Orders;
using Xunit;

namespace BarionPayment.Tests;

/// <summary>
/// Checkout with the order made before the payment: payment info, pixel, redirect to the gateway and the return.
/// </summary>
public class BeforePaymentTests
{
    /// <summary>
    /// Takes the id as text, as Shop.OrderId answers it; int.Parse throws FormatException on an
    /// empty or non-numeric string.
    /// </summary>
    public static Task<Order> OrderAsync(TestHost host, string orderId)
        => host.WithAsync(services => services.GetRequiredService<IOrderService>().GetOrderByIdAsync(int.Parse(orderId)));

    /// <summary>
    /// Looks the transaction up by the Barion payment id, not by the order.
    /// </summary>
    public static Task<BarionTransaction> TransactionAsync(TestHost host, string paymentId)
        => host.WithAsync(services => services.GetRequiredService<IBarionTransactionService>().GetTransactionByPaymentIdAsync(paymentId));

    [Fact]
    public async Task An_immediate_payment_shows_its_info_and_pixel_and_returns_to_a_paid_order_with_notes()
    {
        await using var host = await TestHost.StartAsync();
        await host.ConfigureAsync(s => { s.TestMode = true; s.PixelId = "BP-0123456789-01"; });
        var shopper = await host.ShopperAsync();

        await shopper.AddToCartAsync(Shop.EBook, Shop.Mug);
        await shopper.GetAsync("/checkout");
        Assert.Contains("You will be redirected to Barion to pay.", shopper.Body);
        Assert.Contains("Test mode: no real payment is made.", shopper.Body);
        // Searches only the part of the page before </head>, so the pixel id must appear in the
        // head and not just somewhere in the body.
        Assert.Contains("BP-0123456789-01", shopper.Body[..shopper.Body.IndexOf("</head>")]);

        // placeorder=1 places the order in this one post; GoToGatewayAsync then follows the
        // redirects up to the gateway page and answers the payment id.
        await shopper.PostAsync("/checkout", ("billingAddressId", "1"), ("shippingOption", "Courier"), ("paymentMethod", "MelveVo.Barion"), ("placeorder", "1"));
        var paymentId = await shopper.GoToGatewayAsync();
        Assert.Equal("4500 HUF", shopper.Text("total"));

        // After paying, the return must land on the completed page. The order there must be Paid,
        // and it must carry the Barion payment id as its authorization transaction id.
        await shopper.AtGatewayAsync(host, paymentId);
        Assert.Contains("/checkout/completed/", shopper.Response.RequestMessage.RequestUri.AbsolutePath);
        var order = await OrderAsync(host, shopper.OrderId());
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal(paymentId, order.AuthorizationTransactionId);
        Assert.Equal(BarionTransactionStatus.Paid, (await TransactionAsync(host, paymentId)).Status);
        // The order details page must show the notes the plug-in wrote, including the one about
        // the created transaction.
        await shopper.GetAsync($"/orderdetails/{order.Id}");
        Assert.Contains("BARION - KARTYAS FIZETES", shopper.Body);
        Assert.Contains("transaction created", shopper.Body);
    }

    [Fact]
    public async Task Without_credentials_the_payment_info_warns_and_without_a_well_formed_pixel_id_the_head_has_no_pixel()
    {
        await using var host = await TestHost.StartAsync();
        // PosKey is blank and the pixel id is not in the form the plug-in accepts. The payment
        // info must warn, and the pixel id must not appear anywhere on the page.
        await host.ConfigureAsync(s => { s.PosKey = ""; s.PixelId = "BP-123"; });
        var shopper = await host.ShopperAsync();
        await shopper.AddToCartAsync(Shop.EBook);

        await shopper.GetAsync("/checkout");

        Assert.Contains("Barion payment is not configured yet.", shopper.Body);
        Assert.DoesNotContain("BP-123", shopper.Body);
    }

    [Fact]
    public async Task A_reservation_or_a_delayed_capture_returns_to_an_authorized_order()
    {
        await using var host = await TestHost.StartAsync();
        // Both deferred payment types run on one host in turn, each with a fresh shopper. Each
        // must end with the order Authorized rather than Paid.
        foreach (var type in new[] { BarionPaymentType.Reservation, BarionPaymentType.DelayedCapture })
        {
            await host.ConfigureAsync(s => s.PaymentType = type);
            var shopper = await host.ShopperAsync();

            await shopper.PlaceOrderAsync(Shop.EBook);
            await shopper.AtGatewayAsync(host, await shopper.GoToGatewayAsync());

            Assert.Equal(PaymentStatus.Authorized, (await OrderAsync(host, shopper.OrderId())).PaymentStatus);
        }
    }

    [Fact]
    public async Task Cancelling_at_the_gateway_shows_the_no_payment_message_and_leaves_the_order_pending_to_pay_again()
    {
        await using var host = await TestHost.StartAsync();
        // An empty change still saves the default PosKey and Payee, which ConfigureAsync always
        // sets.
        await host.ConfigureAsync(_ => { });
        var shopper = await host.ShopperAsync();
        await shopper.PlaceOrderAsync(Shop.EBook);
        var paymentId = await shopper.GoToGatewayAsync();

        // After a cancel the transaction must be Failed, but the order must stay Pending so it can
        // be paid later from its details page, which the message links to.
        await shopper.AtGatewayAsync(host, paymentId, pay: false);

        Assert.Contains("No payment was made.", shopper.Body);
        var transaction = await TransactionAsync(host, paymentId);
        Assert.Equal(BarionTransactionStatus.Failed, transaction.Status);
        var order = await host.WithAsync(services => services.GetRequiredService<IOrderService>().GetOrderByIdAsync(transaction.OrderId));
        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        Assert.Contains($"/orderdetails/{order.Id}", shopper.Body);

        // Starting again through the order's RedirectHandler must create a new Barion payment
        // instead of reusing the failed one.
        await shopper.GetAsync($"/Plugins/MelveVoBarionPayment/RedirectHandler?orderId={order.Id}");
        Assert.NotEqual(paymentId, await shopper.GoToGatewayAsync());
    }

    [Fact]
    public async Task A_payment_still_open_shows_the_pending_page_until_its_limit_and_another_customer_gets_a_message_not_the_order()
    {
        await using var host = await TestHost.StartAsync();
        await host.ConfigureAsync(_ => { });
        var shopper = await host.ShopperAsync();
        await shopper.PlaceOrderAsync(Shop.EBook);
        var paymentId = await shopper.GoToGatewayAsync();
        var transaction = await TransactionAsync(host, paymentId);
        // Builds the return URL by hand from the transaction's order GUID and payment id, so the
        // shop can be visited while the payment is still open.
        var returnUrl = $"/Plugins/MelveVoBarionPayment/ReturnHandler?orderGuid={transaction.OrderGuid}&paymentId={paymentId}";

        // While the payment is open, the return page refreshes itself and carries attempt=1.
        // Called with attempt=10, the page no longer refreshes, so polling stops by then.
        await shopper.GetAsync(returnUrl);
        Assert.Contains("http-equiv=\"refresh\"", shopper.Body);
        Assert.Contains("attempt=1", shopper.Body);
        await shopper.GetAsync(returnUrl + "&attempt=10");
        Assert.DoesNotContain("http-equiv=\"refresh\"", shopper.Body);

        // Pays without following the return, so the order is paid at the gateway but not yet in
        // the shop.
        await shopper.PostAsync($"{host.BarionUrl}/Pay/Pay", ("Id", paymentId));
        // The admin is a different customer. RedirectHandler for this order must redirect them to
        // the site root with a ReturnUrl, and the return URL must answer 200 with a plain paid
        // message while still marking the order Paid.
        var other = await host.AdminAsync();
        await other.GetAsync($"/Plugins/MelveVoBarionPayment/RedirectHandler?orderId={transaction.OrderId}");
        Assert.StartsWith(host.Url + "/?ReturnUrl=", other.Location);
        await other.GetAsync(returnUrl);
        Assert.Equal(200, (int)other.Response.StatusCode);
        Assert.Contains($"Order {transaction.OrderId} has been paid.", other.Body);
        Assert.Equal(PaymentStatus.Paid, (await OrderAsync(host, transaction.OrderId.ToString())).PaymentStatus);
    }

    [Fact]
    public async Task With_multi_currency_an_order_in_euro_is_charged_in_euro_and_a_paid_order_is_locked()
    {
        await using var host = await TestHost.StartAsync();
        // Turns multi-currency on, and the shopper picks currency 2 before ordering. The gateway
        // must then show the total in EUR, and the transaction must record EUR.
        await host.ConfigureAsync(s => s.SupportMultiCurrency = true);
        var shopper = await host.ShopperAsync();
        await shopper.PostAsync("/currency", ("currencyId", "2"));

        await shopper.PlaceOrderAsync(Shop.EBook, Shop.Mug);
        var paymentId = await shopper.GoToGatewayAsync();
        Assert.Equal("11.25 EUR", shopper.Text("total"));
        await shopper.AtGatewayAsync(host, paymentId);
        var order = await OrderAsync(host, shopper.OrderId());
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);
        Assert.Equal("EUR", (await TransactionAsync(host, paymentId)).CurrencyCode);

        // Once the order is paid, RedirectHandler refuses to start another payment and names the
        // status; the apostrophe appears HTML-encoded as &#x27; in the page.
        await shopper.GetAsync($"/Plugins/MelveVoBarionPayment/RedirectHandler?orderId={order.Id}");
        Assert.Contains($"Order {order.Id} can&#x27;t be paid here: its payment status is Paid.", shopper.Body);
    }
}
