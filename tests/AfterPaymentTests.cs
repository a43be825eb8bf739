/*
 * Tests checkout in the mode where the order is made only after the payment succeeds. StartAsync
 * switches CreateOrderMode to AfterPayment and applies any extra setting change. Each test then
 * signs a shopper in and drives the checkout over HTTP. StartPaymentAsync posts to the plug-in's
 * StartPayment endpoint and takes the gateway URL from the JSON answer. OrdersAsync reads the
 * whole order table so tests can count orders. The tests cover the cart warnings, refused starts,
 * reuse of an open payment, a single order from several returns at once, a cancel at the gateway,
 * and the refund when no order can be placed.
 */
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using LinqToDB.Async;
using Xunit;

namespace BarionPayment.Tests;

/// <summary>
/// Checkout with the order made after the payment: cart warnings, the start from the cart, the order made on return.
/// </summary>
public class AfterPaymentTests
{
    /// <summary>
    /// The optional change runs after CreateOrderMode is set, inside the same ConfigureAsync call,
    /// so both reach one save and a test can add settings without losing the mode; with null only
    /// the mode is saved.
    /// </summary>
    private static Task<TestHost> StartAsync(Action<MelveVo.Plugin.Payments.BarionPayment.BarionPaymentSettings> change = null) => Task.Run(async () =>
    {
        var host = await TestHost.StartAsync();
        await host.ConfigureAsync(s => { s.CreateOrderMode = CreateOrderMode.AfterPayment; change?.Invoke(s); });
        return host;
    });

    /// <summary>
    /// Answers the captured redirectUrl, or an empty string when the answer has none, such as an
    /// error answer, because a failed Regex match gives an empty group value; the full answer stays
    /// in shopper.Body so callers can check the error text.
    /// </summary>
    private static async Task<string> StartPaymentAsync(Browser shopper, bool termsAccepted = false)
    {
        await shopper.PostAsync("/Plugins/MelveVoBarionPayment/StartPayment", ("termsAccepted", termsAccepted.ToString()));
        return Regex.Match(shopper.Body, "\"redirectUrl\":\"([^\"]+)\"").Groups[1].Value;
    }

    /// <summary>
    /// Reads in a scope of its own and across all customers, so orders placed by any browser are
    /// counted.
    /// </summary>
    private static Task<List<Order>> OrdersAsync(TestHost host)
        => host.WithAsync(services => services.GetRequiredService<IRepository<Order>>().Table.ToListAsync());

    [Fact]
    public async Task The_payment_info_shows_the_cart_warnings_or_the_start_control_which_answers_the_gateway_url()
    {
        await using var host = await StartAsync();
        var shopper = await host.ShopperAsync();

        // With an empty cart the checkout page shows the empty-cart warning.
        await shopper.GetAsync("/checkout");
        Assert.Contains("Your cart is empty.", shopper.Body);

        await shopper.AddToCartAsync(Shop.EBook);
        // Billing address id 0 leaves the cart without a billing address. The warning must then
        // take the place of the start control on the page and also come back as the JSON error
        // from StartPayment.
        await shopper.PostAsync("/checkout", ("billingAddressId", "0"), ("paymentMethod", "MelveVo.Barion"));
        await shopper.GetAsync("/checkout");
        Assert.Contains("Please give a billing address.", shopper.Body);
        Assert.DoesNotContain("id=\"barion-start\"", shopper.Body);
        await shopper.PostAsync("/Plugins/MelveVoBarionPayment/StartPayment", ("termsAccepted", "false"));
        Assert.Contains("\"error\":\"Please give a billing address.\"", shopper.Body);

        // With address 1 but no shipping option chosen, the page shows the zero-total warning
        // instead.
        await shopper.AddToCartAsync(Shop.Mug);
        await shopper.PostAsync("/checkout", ("billingAddressId", "1"), ("paymentMethod", "MelveVo.Barion"));
        await shopper.GetAsync("/checkout");
        Assert.Contains("The order total must be more than zero.", shopper.Body);

        // Choosing the courier clears the warnings, so the start control appears and StartPayment
        // answers a URL on the Barion host.
        await shopper.PostAsync("/checkout", ("billingAddressId", "1"), ("shippingOption", "Courier"), ("paymentMethod", "MelveVo.Barion"));
        await shopper.GetAsync("/checkout");
        Assert.Contains("id=\"barion-start\"", shopper.Body);
        var gateway = await StartPaymentAsync(shopper);
        Assert.StartsWith($"{host.BarionUrl}/Pay?Id=", gateway);
        // The gateway page shows the amount that was sent with the payment: 4500 HUF for this
        // e-book and mug with courier shipping.
        await shopper.GetAsync(gateway);
        Assert.Equal("4500 HUF", shopper.Text("total"));
    }

    [Fact]
    public async Task The_start_is_refused_without_accepted_terms_when_required_and_without_credentials()
    {
        await using var host = await StartAsync();
        // Turns on terms of service on the confirm page, so the start needs termsAccepted to be
        // true.
        await host.WithAsync(services => services.GetRequiredService<ISettingService>().SaveSettingAsync(new OrderSettings { TermsOfServiceOnOrderConfirmPage = true }));
        var shopper = await host.ShopperAsync();
        await shopper.AddToCartAsync(Shop.EBook);

        await shopper.GetAsync("/checkout");
        Assert.Contains("id=\"barion-terms\"", shopper.Body);
        // Sent with termsAccepted false, the start must be refused with the terms message; sent
        // with true, it must answer a non-empty gateway URL.
        await StartPaymentAsync(shopper);
        Assert.Contains("Please accept the terms of service", shopper.Body);
        Assert.NotEmpty(await StartPaymentAsync(shopper, termsAccepted: true));

        // ConfigureAsync first restores the default key and then this change blanks it, so the key
        // counts as missing and the start answers the not-configured error even with the terms
        // accepted.
        await host.ConfigureAsync(s => s.PosKey = "");
        await StartPaymentAsync(shopper, termsAccepted: true);
        Assert.Contains("\"error\":\"Barion payment is not configured.\"", shopper.Body);
    }

    [Fact]
    public async Task The_same_cart_gets_the_same_open_payment_and_a_changed_cart_a_new_one()
    {
        await using var host = await StartAsync();
        var shopper = await host.ShopperAsync();
        await shopper.AddToCartAsync(Shop.EBook);

        // Two starts on an unchanged cart must answer the same URL, so the open payment is reused
        // and no second one is created. A second e-book changes the cart, and the next start must
        // answer a new payment.
        var first = await StartPaymentAsync(shopper);
        Assert.Equal(first, await StartPaymentAsync(shopper));

        await shopper.AddToCartAsync(Shop.EBook);
        Assert.NotEqual(first, await StartPaymentAsync(shopper));
    }

    [Fact]
    public async Task Paying_places_one_paid_order_from_the_cart_and_coming_back_again_or_at_once_makes_no_second()
    {
        await using var host = await StartAsync();
        var shopper = await host.ShopperAsync();
        await shopper.AddToCartAsync(Shop.EBook, Shop.Mug);
        await shopper.PostAsync("/checkout", ("billingAddressId", "1"), ("shippingOption", "Courier"), ("paymentMethod", "MelveVo.Barion"));

        // Opening the gateway page leaves its URL in Response.RequestMessage, which is where the
        // payment id for the pay post is read from.
        await shopper.GetAsync(await StartPaymentAsync(shopper));
        await shopper.PostAsync($"{host.BarionUrl}/Pay/Pay", ("Id", Regex.Match(shopper.Response.RequestMessage.RequestUri.Query, "Id=([^&]+)").Groups[1].Value));
        // Paying answers a redirect back to the shop; Location keeps that return URL without
        // following it.
        var returnUrl = shopper.Location;
        // Two other signed-in browsers send the return at the same moment, then the shopper sends
        // it again, so three returns reach the shop for one payment.
        var browsers = new[] { await host.ShopperAsync(), await host.ShopperAsync() };
        await Task.WhenAll(browsers.Select(b => b.GetAsync(returnUrl)));
        await shopper.GetAsync(returnUrl);
        await shopper.FollowAsync();

        // Assert.Single fails on zero orders or on two, so it proves the three returns together
        // placed exactly one paid order holding both cart lines.
        Assert.Contains("/checkout/completed/", shopper.Response.RequestMessage.RequestUri.AbsolutePath);
        var order = Assert.Single(await OrdersAsync(host));
        Assert.Equal((PaymentStatus.Paid, 4500m), (order.PaymentStatus, order.OrderTotal));
        Assert.Equal(2, (await host.WithAsync(services => services.GetRequiredService<Nop.Services.Orders.IOrderService>().GetOrderItemsAsync(order.Id))).Count);
        // The mug row with quantity 1 must be gone from the cart once the order is placed.
        await shopper.GetAsync("/cart");
        Assert.DoesNotContain("Coffee mug</td><td>1", shopper.Body);
    }

    [Fact]
    public async Task Cancelling_at_the_gateway_makes_no_order()
    {
        await using var host = await StartAsync();
        var shopper = await host.ShopperAsync();
        await shopper.AddToCartAsync(Shop.EBook);

        await shopper.GetAsync(await StartPaymentAsync(shopper));
        // With pay false the gateway's Cancel action is posted, and the redirects back to the shop
        // are followed.
        await shopper.AtGatewayAsync(host, Regex.Match(shopper.Response.RequestMessage.RequestUri.Query, "Id=([^&]+)").Groups[1].Value, pay: false);

        Assert.Contains("No payment was made.", shopper.Body);
        // In this mode nothing is ordered before payment, so after a cancel the order table must
        // stay empty.
        Assert.Empty(await OrdersAsync(host));
    }

    [Fact]
    public async Task When_the_order_cant_be_placed_the_attempt_is_counted_and_the_reservation_is_released_and_the_shopper_told()
    {
        // A reservation with AutoRefundUnusedPayments set: a payment that can't become an order is
        // to be given back.
        await using var host = await StartAsync(s => { s.PaymentType = BarionPaymentType.Reservation; s.AutoRefundUnusedPayments = true; });
        var shopper = await host.ShopperAsync();
        await shopper.AddToCartAsync(Shop.EBook);
        await shopper.GetAsync(await StartPaymentAsync(shopper));
        var paymentId = Regex.Match(shopper.Response.RequestMessage.RequestUri.Query, "Id=([^&]+)").Groups[1].Value;
        // Removes the first cart line, the only one here, after the payment started, so the return
        // finds an empty cart to order from.
        await shopper.GetAsync("/cart");
        await shopper.PostAsync("/cart/remove", ("itemId", Regex.Match(shopper.Body, "name=\"itemId\" value=\"(\\d+)\"").Groups[1].Value));

        await shopper.AtGatewayAsync(host, paymentId);

        Assert.Contains("The order could not be made and the payment was refunded.", shopper.Body);
        Assert.Empty(await OrdersAsync(host));
        // The transaction must end Refunded after exactly one order attempt, and the gateway page
        // must then show the payment as Canceled.
        var transaction = await BeforePaymentTests.TransactionAsync(host, paymentId);
        Assert.Equal((BarionTransactionStatus.Refunded, 1), (transaction.Status, transaction.OrderAttempts));
        await shopper.GetAsync($"{host.BarionUrl}/Pay?Id={paymentId}");
        Assert.Equal("Canceled", shopper.Text("status"));
    }
}
