/*
 * Runs one test on a fresh database. It checks that the migration made both tables and the
 * PaymentId index. It then checks that a transaction inserted through IBarionTransactionService is
 * found both by payment id and by order GUID.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BarionPayment.Tests;

public class TransactionStoreTests
{
    [Fact]
    public async Task The_migration_makes_the_tables_and_a_stored_transaction_is_found_by_payment_id_and_order_guid()
    {
        using var services = new TestServices();

        // The LIKE prefix leaves out the host's tables, and ORDER BY fixes the order for this list
        // comparison.
        Assert.Equal(["ZENDATRA_BarionRefund", "ZENDATRA_BarionTransaction"],
            services.Query("SELECT name FROM sqlite_master WHERE type = 'table' AND name LIKE 'ZENDATRA%' ORDER BY name"));
        Assert.Contains("IX_ZENDATRA_BarionTransaction_PaymentId",
            services.Query("SELECT name FROM sqlite_master WHERE type = 'index'"));

        using var scope = services.Provider.CreateScope();
        var transactionService = scope.ServiceProvider.GetRequiredService<IBarionTransactionService>();
        var orderGuid = Guid.NewGuid();
        // The "D" format gives the hyphenated 36-character form.
        var paymentId = Guid.NewGuid().ToString("D");
        await transactionService.InsertTransactionAsync(new BarionTransaction
        {
            OrderGuid = orderGuid, PaymentId = paymentId, Stamp = "stamp-1", Amount = 1500, CurrencyCode = "HUF",
            Status = BarionTransactionStatus.Created, Mode = CreateOrderMode.BeforePayment
        });

        var byPayment = await transactionService.GetTransactionByPaymentIdAsync(paymentId);
        var byGuid = await transactionService.GetTransactionsByOrderGuidAsync(orderGuid);

        Assert.Equal(orderGuid, byPayment.OrderGuid);
        Assert.Equal(1500, byPayment.Amount);
        Assert.Equal(BarionTransactionStatus.Created, byPayment.Status);
        // Assert.Single fails unless exactly one transaction has this GUID, and its Id must match
        // the one found by payment id.
        Assert.Equal(byPayment.Id, Assert.Single(byGuid).Id);
    }
}
