/*
 * Moves a stored Barion transaction to a final state using a payment read at the gateway. A
 * finished payment becomes Paid, a canceled one becomes Voided, and a refund seen at the gateway
 * but not booked locally is written as a note on the transaction and the order. Both handlers
 * reload the transaction by id before changing it, so they write over the latest stored row rather
 * than the caller's copy. GetPaymentDataAsync turns the gateway's payment state into the
 * BarionPaymentData these methods take.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager : IBarionPaymentManager
{
    public async Task HandlePaymentFinishedAsync(BarionTransaction transaction, BarionPaymentData data)
    {
        if (transaction != null)
        {
            // If the lookup returns null, the passed-in object is used instead, so the update
            // still goes through.
            transaction = await _barionTransactionService.GetTransactionByIdAsync(transaction.Id) ?? transaction;
            transaction.Status = BarionTransactionStatus.Paid;
            transaction.PaidOnUtc = DateTime.UtcNow;
            if (data != null)
            {
                ApplyPaymentData(transaction, data);
            }
            // A paid transaction keeps no leftover note, such as one written by an earlier refund
            // reconciliation.
            transaction.Note = null;
            await _barionTransactionService.UpdateTransactionAsync(transaction);
        }
    }

    public async Task HandlePaymentCanceledAsync(BarionTransaction transaction, BarionPaymentData data)
    {
        if (transaction != null)
        {
            transaction = await _barionTransactionService.GetTransactionByIdAsync(transaction.Id) ?? transaction;
            transaction.Status = BarionTransactionStatus.Voided;
            if (data != null)
            {
                ApplyPaymentData(transaction, data);
            }
            await _barionTransactionService.UpdateTransactionAsync(transaction);
        }
    }

    public async Task ReconcileRefundNoteAsync(BarionTransaction transaction, BarionPaymentData data, Order order)
    {
        // The gateway's refunded total is the sum of its succeeded refunds. If none succeeded but
        // the payment's current total is below the stored amount, the difference counts as
        // refunded: an amount of 10000 with a data total of 7000 gives 3000.
        decimal total = (from r in data.Refunds
                         where BarionStatus.Is(r.Status, BarionStatus.Succeeded)
                         select r).Sum(r => r.Total);
        if (total <= 0m && data.Total.HasValue && transaction.Amount - data.Total.Value > 0m)
        {
            total = transaction.Amount - data.Total.Value;
        }
        if (!(total <= 0m))
        {
            // Rejected rows are left out, so requested, unknown and completed local refunds all
            // count as recorded.
            decimal recorded = (await _barionTransactionService.GetRefundsByPaymentIdAsync(transaction.PaymentId)).Where(r => r.Status != BarionRefundStatus.Rejected).Sum(r => r.Amount);
            decimal missing = total - recorded;
            // Only a gap of at least the currency's tolerance is noted. For example, a total of
            // 3000 with 1000 recorded leaves 2000 missing.
            if (!(missing < BarionMoney.Tolerance(transaction.CurrencyCode)))
            {
                string note = "V\u00e1s\u00e1rl\u00f3i id\u0151 szerinti visszat\u00e9r\u00edt\u00e9s in reconcile: " + BarionMoney.Format(total, transaction.CurrencyCode);
                // The ordinal comparison stops repeated runs with the same total from rewriting
                // the transaction or adding the same order note again.
                if (!string.Equals(transaction.Note, note, StringComparison.Ordinal))
                {
                    transaction.Note = note;
                    await _barionTransactionService.UpdateTransactionAsync(transaction);
                    if (order != null)
                    {
                        await SaveOrderNoteAsync(order, $"Visszat\u00e9r\u00edt\u00e9s: {BarionMoney.Format(missing, transaction.CurrencyCode)}. Barion időpont: {FormatBarionTime(transaction)}", false, false);
                    }
                }
            }
        }
    }

    private async Task<BarionPaymentData> GetPaymentDataAsync(BarionCredentials credentials, string paymentId, BarionTransaction transaction, string transactionId)
    {
        var state = await _barionApiClient.GetPaymentStateAsync(credentials, paymentId, false);
        // The "state" tag, the shop transaction id and the transaction's stamp go to FromState.
        // The stamp is null when there is no transaction.
        return BarionPaymentData.FromState(state, transaction?.Stamp, transactionId, "state");
    }
}
