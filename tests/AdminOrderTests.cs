using MelveVo.Plugin.Payments.BarionPayment;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using Xunit;

namespace BarionPayment.Tests;

/// <summary>
/// What the admin does with a Barion order from the host's order page: capture, void, refund.
/// </summary>
public class AdminOrderTests
{
    /// <summary>
    /// The payment type is set before the order is placed, because the order is placed with the
    /// settings in force at that time. With pay false the shopper stops at the gateway, so the
    /// Barion payment is still open. The order id is not returned by the checkout; it is read from
    /// the transaction stored under the payment id.
    /// </summary>
    private static async Task<(Browser Admin, int OrderId, string PaymentId)> PaidOrderAsync(TestHost host, BarionPaymentType type, bool pay = true)
    {
        await host.ConfigureAsync(s => s.PaymentType = type);
        var shopper = await host.ShopperAsync();
        await shopper.PlaceOrderAsync(Shop.EBook, Shop.Mug);
        var paymentId = await shopper.GoToGatewayAsync();
        if (pay)
            await shopper.AtGatewayAsync(host, paymentId);
        return (await host.AdminAsync(), (await BeforePaymentTests.TransactionAsync(host, paymentId)).OrderId, paymentId);
    }

    /// <summary>
    /// FollowAsync follows the action's redirect, so admin.Body afterwards holds the order page
    /// with the notification the tests look for. The status is then read back from the stored
    /// order. Capture, Void and Refund send amount "0", which is simply the default.
    /// </summary>
    private static async Task<PaymentStatus> ActAsync(TestHost host, Browser admin, int orderId, string action, string amount = "0")
    {
        await (await admin.PostAsync($"/Admin/Orders/{orderId}/{action}", ("amount", amount))).FollowAsync();
        return (await BeforePaymentTests.OrderAsync(host, orderId.ToString())).PaymentStatus;
    }

    [Fact]
    public async Task A_reservation_is_captured_to_a_paid_order_and_a_payment_not_authorized_says_why()
    {
        await using var host = await TestHost.StartAsync();
        var (admin, orderId, paymentId) = await PaidOrderAsync(host, BarionPaymentType.Reservation);

        Assert.Equal(PaymentStatus.Paid, await ActAsync(host, admin, orderId, "Capture"));
        Assert.Contains("reservation finished", admin.Body);
        Assert.Equal(BarionTransactionStatus.Paid, (await BeforePaymentTests.TransactionAsync(host, paymentId)).Status);
        await admin.GetAsync($"{host.BarionUrl}/Pay?Id={paymentId}");
        Assert.Equal("Succeeded", admin.Text("status"));

        // This second order is never paid, so its Barion payment is still Prepared. The processor
        // is called directly instead of through the page, so its single error comes back in
        // result.Errors.
        var (_, openOrderId, _) = await PaidOrderAsync(host, BarionPaymentType.Reservation, pay: false);
        var result = await host.WithAsync(async services => await services.GetRequiredService<BarionPaymentProcessor>()
            .CaptureAsync(new CapturePaymentRequest { Order = await BeforePaymentTests.OrderAsync(host, openOrderId.ToString()) }));
        Assert.Equal("Barion payment state Prepared is not supported for capture.", Assert.Single(result.Errors));
    }

    [Fact]
    public async Task A_reservation_is_voided_to_a_voided_order()
    {
        await using var host = await TestHost.StartAsync();
        var (admin, orderId, paymentId) = await PaidOrderAsync(host, BarionPaymentType.Reservation);

        Assert.Equal(PaymentStatus.Voided, await ActAsync(host, admin, orderId, "Void"));
        Assert.Equal(BarionTransactionStatus.Voided, (await BeforePaymentTests.TransactionAsync(host, paymentId)).Status);
        await admin.GetAsync($"{host.BarionUrl}/Pay?Id={paymentId}");
        Assert.Equal("Canceled", admin.Text("status"));
    }

    [Fact]
    public async Task A_paid_order_is_refunded_in_part_then_in_full_but_not_twice_at_once_nor_over_what_is_left()
    {
        await using var host = await TestHost.StartAsync();
        var (admin, orderId, paymentId) = await PaidOrderAsync(host, BarionPaymentType.Immediate);

        // Worked numbers: the first partial refund takes 1000 HUF. The same 1000 again within 60
        // seconds is refused, and so is 3501, since only 3500 HUF is left. In both refused cases
        // the status stays PartiallyRefunded. The full Refund then takes the remaining 3500, which
        // makes the order Refunded. The refunds come back newest first: 3500, then 1000.
        Assert.Equal(PaymentStatus.PartiallyRefunded, await ActAsync(host, admin, orderId, "PartialRefund", "1000"));
        await admin.GetAsync($"{host.BarionUrl}/Pay?Id={paymentId}");
        Assert.Contains("Refunded: 1000 HUF", admin.Body); 

        Assert.Equal(PaymentStatus.PartiallyRefunded, await ActAsync(host, admin, orderId, "PartialRefund", "1000"));
        Assert.Contains("The same refund was asked for less than 60 seconds ago.", admin.Body);
        Assert.Equal(PaymentStatus.PartiallyRefunded, await ActAsync(host, admin, orderId, "PartialRefund", "3501"));
        Assert.Contains("The refund of 3501 HUF is more than what is left of the payment (3500 HUF).", admin.Body);

        Assert.Equal(PaymentStatus.Refunded, await ActAsync(host, admin, orderId, "Refund"));
        await admin.GetAsync($"{host.BarionUrl}/Pay?Id={paymentId}");
        Assert.Contains("Refunded: 3500 HUF", admin.Body);
        var refunds = await host.WithAsync(services => services.GetRequiredService<IBarionTransactionService>().GetRefundsByPaymentIdAsync(paymentId));
        Assert.Equal([3500m, 1000m], refunds.Select(r => r.Amount));
        Assert.All(refunds, r => Assert.Equal(BarionRefundStatus.Completed, r.Status));
        Assert.Equal(BarionTransactionStatus.Refunded, (await BeforePaymentTests.TransactionAsync(host, paymentId)).Status);
    }

    [Fact]
    public async Task A_refund_whose_answer_is_lost_stays_unknown_for_the_reconciliation()
    {
        await using var host = await TestHost.StartAsync();
        var (admin, orderId, paymentId) = await PaidOrderAsync(host, BarionPaymentType.Immediate);
        await host.StopBarionAsync();

        Assert.Equal(PaymentStatus.Paid, await ActAsync(host, admin, orderId, "PartialRefund", "1000"));

        var refund = Assert.Single(await host.WithAsync(services => services.GetRequiredService<IBarionTransactionService>().GetRefundsByPaymentIdAsync(paymentId)));
        Assert.Equal(BarionRefundStatus.Unknown, refund.Status);
        Assert.Contains("Barion API call failed", admin.Body);
    }
}
