/*
 * Tests how a payment's state reaches the store when the shopper does not return: through Barion's
 * callback endpoint and through the reconciliation schedule task. PaidAtGatewayAsync places an
 * order and pays it at the gateway, or only opens it there, without coming back. AgeAsync moves a
 * transaction's creation time into the past so that the task's age limits apply to it.
 * RunTaskAsync starts the task the way the admin's Run action does, and OrderAsync reads an order
 * together with its notes. The tests cover repeated callbacks, error answers, refunds made at
 * Barion, the task's handling of young, old, open and authorized payments and of refund records,
 * and a task run after uninstall.
 */
using MelveVo.Plugin.Payments.BarionPayment;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using LinqToDB.Async;
using Nop.Data;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Xunit;

namespace BarionPayment.Tests;

/// <summary>
/// The two ways a payment's state reaches the store without the shopper: Barion's callback and the reconciliation task.
/// </summary>
public class CallbackAndReconcileTests
{
    /// <summary>
    /// Used with paymentId both as a POST form field and as a GET query value.
    /// </summary>
    private const string Callback = "/Plugins/MelveVoBarionPayment/CallbackHandler";

    /// <summary>A paid order whose shopper stayed at the gateway: paid there, never back at the shop.</summary>
    private static async Task<(Browser Shopper, string PaymentId, int OrderId)> PaidAtGatewayAsync(TestHost host, bool pay = true)
    {
        await host.ConfigureAsync(_ => { });
        var shopper = await host.ShopperAsync();
        await shopper.PlaceOrderAsync(Shop.EBook);
        var paymentId = await shopper.GoToGatewayAsync();
        // With pay false the payment stays open at the gateway.
        if (pay)
            await shopper.PostAsync($"{host.BarionUrl}/Pay/Pay", ("Id", paymentId));
        // The order id comes from the transaction, because the shopper never reaches a page that
        // shows it.
        return (shopper, paymentId, (await BeforePaymentTests.TransactionAsync(host, paymentId)).OrderId);
    }

    private static async Task<(Order Order, IList<OrderNote> Notes)> OrderAsync(TestHost host, int orderId) => await host.WithAsync(async services =>
    {
        // The notes query is only built here; it runs inside the same scope, in the ToListAsync
        // below.
        var notes = services.GetRequiredService<IRepository<OrderNote>>().Table.Where(n => n.OrderId == orderId);
        return (await services.GetRequiredService<IOrderService>().GetOrderByIdAsync(orderId), await notes.ToListAsync());
    });

    /// <summary>Moves a transaction back in time, past the window the task leaves to the callback.</summary>
    private static Task AgeAsync(TestHost host, string paymentId, TimeSpan age) => host.WithAsync(async services =>
    {
        var transactions = services.GetRequiredService<IBarionTransactionService>();
        var transaction = await transactions.GetTransactionByPaymentIdAsync(paymentId);
        // Only CreatedOnUtc changes; subtracting the age makes the record look that old to the
        // task.
        transaction.CreatedOnUtc = DateTime.UtcNow - age;
        await transactions.UpdateTransactionAsync(transaction);
    });

    private static async Task RunTaskAsync(TestHost host)
    {
        // Finds the plug-in's task by its type name, then posts to the admin Run action with that
        // task's id.
        var task = await host.WithAsync(services => services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(BarionDefaults.TaskType));
        await (await host.AdminAsync()).PostAsync($"/Admin/ScheduleTasks/{task.Id}/Run");
    }

    [Fact]
    public async Task The_callback_makes_the_paid_order_once_and_answers_bad_or_unknown_payment_ids()
    {
        await using var host = await TestHost.StartAsync();
        var (shopper, paymentId, orderId) = await PaidAtGatewayAsync(host);
        // A browser that is not signed in, calling as Barion's server would.
        var caller = new Browser(host.Url);

        // The first callback must answer OK and make the order Paid. A repeat through GET must
        // also answer OK, and it must add no order note, which the unchanged note count proves.
        await caller.PostAsync(Callback, ("paymentId", paymentId));
        Assert.Equal("OK", caller.Body);
        var (order, notes) = await OrderAsync(host, orderId);
        Assert.Equal(PaymentStatus.Paid, order.PaymentStatus);

        await caller.GetAsync($"{Callback}?paymentId={paymentId}");
        Assert.Equal("OK", caller.Body);
        Assert.Equal(notes.Count, (await OrderAsync(host, orderId)).Notes.Count);

        // A paymentId that is not a GUID gets the invalid text. A well-formed GUID that matches no
        // transaction gets status 503.
        await caller.GetAsync($"{Callback}?paymentId=not-a-payment");
        Assert.Equal("Invalid paymentId", caller.Body);
        await caller.GetAsync($"{Callback}?paymentId={Guid.NewGuid()}");
        Assert.Equal(503, (int)caller.Response.StatusCode);
    }

    [Fact]
    public async Task A_refund_made_at_Barion_shows_up_on_the_order_after_the_callback()
    {
        await using var host = await TestHost.StartAsync();
        var (shopper, paymentId, orderId) = await PaidAtGatewayAsync(host);
        var caller = new Browser(host.Url);
        await caller.PostAsync(Callback, ("paymentId", paymentId));

        // A 500 refund is made directly at the gateway. Two callbacks after it must leave exactly
        // one note starting with that refund text, so a repeated callback records the refund only
        // once.
        await shopper.PostAsync($"{host.BarionUrl}/Pay/Refund", ("Id", paymentId), ("Amount", "500"));
        await caller.PostAsync(Callback, ("paymentId", paymentId));
        await caller.PostAsync(Callback, ("paymentId", paymentId));

        Assert.Single((await OrderAsync(host, orderId)).Notes, n => n.Note.StartsWith("Visszatérítés: 500 HUF"));
    }

    [Fact]
    public async Task The_task_makes_the_order_of_a_paid_payment_whose_shopper_never_came_back_but_leaves_young_ones_to_the_callback()
    {
        await using var host = await TestHost.StartAsync();
        var (_, paymentId, orderId) = await PaidAtGatewayAsync(host);

        // Just after payment the transaction is younger than ReconcileMinAgeMinutes, so the first
        // run must leave the order Pending for the callback.
        await RunTaskAsync(host);
        Assert.Equal(PaymentStatus.Pending, (await OrderAsync(host, orderId)).Order.PaymentStatus);

        // Aged one minute past that limit, the transaction is taken up by the next run, which must
        // make both the order and the transaction Paid.
        await AgeAsync(host, paymentId, TimeSpan.FromMinutes(BarionDefaults.ReconcileMinAgeMinutes + 1));
        await RunTaskAsync(host);
        Assert.Equal(PaymentStatus.Paid, (await OrderAsync(host, orderId)).Order.PaymentStatus);
        Assert.Equal(BarionTransactionStatus.Paid, (await BeforePaymentTests.TransactionAsync(host, paymentId)).Status);
    }

    [Fact]
    public async Task The_task_expires_old_open_payments_and_marks_stale_authorized_ones_expired_with_an_order_note()
    {
        await using var host = await TestHost.StartAsync();
        // One payment is left open, and a reservation is paid at the gateway. Each is aged one day
        // past its own limit: ReconcileMaxAgeDays for the open payment, ReconcileLongMaxAgeDays
        // for the authorized one.
        var (_, openId, _) = await PaidAtGatewayAsync(host, pay: false);
        await host.ConfigureAsync(s => s.PaymentType = BarionPaymentType.Reservation);
        var shopper = await host.ShopperAsync();
        await shopper.PlaceOrderAsync(Shop.EBook);
        var reservedId = await shopper.GoToGatewayAsync();
        await shopper.AtGatewayAsync(host, reservedId);

        await AgeAsync(host, openId, TimeSpan.FromDays(BarionDefaults.ReconcileMaxAgeDays + 1));
        await AgeAsync(host, reservedId, TimeSpan.FromDays(BarionDefaults.ReconcileLongMaxAgeDays + 1));
        await RunTaskAsync(host);

        // Both must end Expired, and the reserved order must get a note saying it was marked
        // Expired.
        Assert.Equal(BarionTransactionStatus.Expired, (await BeforePaymentTests.TransactionAsync(host, openId)).Status);
        var reserved = await BeforePaymentTests.TransactionAsync(host, reservedId);
        Assert.Equal(BarionTransactionStatus.Expired, reserved.Status);
        Assert.Contains((await OrderAsync(host, reserved.OrderId)).Notes, n => n.Note.Contains("marked Expired"));
    }

    [Fact]
    public async Task The_task_resolves_a_refund_whose_answer_was_lost_and_rejects_one_Barion_never_made()
    {
        await using var host = await TestHost.StartAsync();
        var (shopper, paymentId, orderId) = await PaidAtGatewayAsync(host);
        await new Browser(host.Url).PostAsync(Callback, ("paymentId", paymentId));
        // Two real refunds, 500 and 200, are made at the gateway after the callback has already
        // made the order Paid.
        await shopper.PostAsync($"{host.BarionUrl}/Pay/Refund", ("Id", paymentId), ("Amount", "500"));
        await shopper.PostAsync($"{host.BarionUrl}/Pay/Refund", ("Id", paymentId), ("Amount", "200"));
        var transaction = await BeforePaymentTests.TransactionAsync(host, paymentId);
        // Inserts a local refund record directly: status Unknown, or Requested with Automatic set,
        // created the given time ago.
        async Task<BarionRefund> UnknownAsync(decimal amount, TimeSpan age, bool automatic = false) => await host.WithAsync(async services =>
        {
            var refund = new BarionRefund
            {
                TransactionId = transaction.Id, OrderId = orderId, StoreId = 1, PaymentId = paymentId, ShopTransactionId = transaction.TransactionId,
                Amount = amount, AmountPrimary = amount, CurrencyCode = "HUF",
                Status = automatic ? BarionRefundStatus.Requested : BarionRefundStatus.Unknown, Automatic = automatic, CreatedOnUtc = DateTime.UtcNow - age
            };
            await services.GetRequiredService<IBarionTransactionService>().InsertRefundAsync(refund);
            return refund;
        });
        // The 500 record is young and matches a refund Barion made. The 300 record matches none
        // and is aged past UnknownRefundMaxAgeHours. The automatic 200 record matches the second
        // refund.
        var made = await UnknownAsync(500, TimeSpan.FromMinutes(10));
        var lost = await UnknownAsync(300, TimeSpan.FromHours(BarionDefaults.UnknownRefundMaxAgeHours + 1));
        var automatic = await UnknownAsync(200, TimeSpan.FromMinutes(10), automatic: true);

        await RunTaskAsync(host);

        var refunds = await host.WithAsync(services => services.GetRequiredService<IBarionTransactionService>().GetRefundsByPaymentIdAsync(paymentId));
        // The 500 record must end Completed and booked, and the 300 record Rejected with a
        // timed-out note. The automatic record gets a note with its id and the completed 200 HUF.
        // The order must show 500 refunded and be PartiallyRefunded.
        Assert.Equal((BarionRefundStatus.Completed, true), refunds.Where(r => r.Id == made.Id).Select(r => (r.Status, r.Booked)).Single());
        Assert.Equal(BarionRefundStatus.Rejected, refunds.Single(r => r.Id == lost.Id).Status);
        var (order, notes) = await OrderAsync(host, orderId);
        Assert.Equal((PaymentStatus.PartiallyRefunded, 500m), (order.PaymentStatus, order.RefundedAmount));
        Assert.Contains(notes, n => n.Note.Contains("timed out"));
        Assert.Contains(notes, n => n.Note.StartsWith($"Refund #{automatic.Id} ") && n.Note.Contains("completed (200 HUF)"));
    }

    [Fact]
    public async Task The_task_does_nothing_while_the_plug_in_is_not_installed()
    {
        await using var host = await TestHost.StartAsync();
        // Uninstalls through the admin, then runs the task directly through ActivatorUtilities
        // instead of the schedule.
        await (await host.AdminAsync()).PostAsync("/Admin/Plugins/Uninstall", ("systemName", PluginLog.SystemName));

        await host.WithAsync(services => ActivatorUtilities.CreateInstance<BarionReconciliationTask>(services).ExecuteAsync());

        // Reads the log straight from the database; no row whose short message mentions
        // reconciliation may exist.
        using var database = new SqliteQuery();
        Assert.Empty(database.Rows("SELECT ShortMessage FROM Log WHERE ShortMessage LIKE '%reconciliation%'"));
    }
}
