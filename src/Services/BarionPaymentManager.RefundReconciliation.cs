/*
 * Resolves refunds whose gateway answer is unknown by reading the payment from Barion again. Each
 * row in the batch is handled under its order's lock and reloaded there, then matched to a gateway
 * refund. A succeeded match completes the refund through CompleteRefundAsync, and a cancelled one
 * rejects it. An Unknown row that is still unresolved after UnknownRefundMaxAgeHours is rejected
 * as timed out. Rows that cannot be handled now are left as they are.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager : IBarionPaymentManager
{
    public async Task ReconcileUnknownRefundsAsync(DateTime fromUtc, DateTime toUtc)
    {
        // At most ReconcileBatchSize rows created between fromUtc and toUtc are taken per call.
        foreach (var row in await _barionTransactionService.GetUnknownRefundsAsync(fromUtc, toUtc, BarionDefaults.ReconcileBatchSize))
        {
            // Each row has its own try block, so a failure is logged and the loop moves on to the
            // next row.
            try
            {
                var settings = await LoadSettingsAsync(row.StoreId);
                // Rows of stores without credentials, or whose payment id NormalizeGuid turns into
                // null, are skipped unchanged.
                if (!HasCredentials(settings) || BarionTextHelper.NormalizeGuid(row.PaymentId) is null)
                    continue;

                var transaction = row.TransactionId > 0 ? await _barionTransactionService.GetTransactionByIdAsync(row.TransactionId) : null;
                var orderByTransaction = row.OrderId > 0 ? await _orderService.GetOrderByIdAsync(row.OrderId) : null;

                // The order's GUID is preferred, then the transaction's. Rows with neither all
                // share the lock keyed by Guid.Empty.
                using var orderLock = await BarionOrderLock.LockAsync(orderByTransaction?.OrderGuid ?? transaction?.OrderGuid ?? Guid.Empty, BarionDefaults.OrderLockWaitMs);
                if (!orderLock.Entered)
                    continue;

                var locked = await _barionTransactionService.GetRefundByIdAsync(row.Id);
                // The row is reloaded under the lock because another caller may have settled it in
                // the meantime. Only Unknown and Requested rows go on.
                if (locked is null || (locked.Status != BarionRefundStatus.Unknown && locked.Status != BarionRefundStatus.Requested))
                    continue;

                BarionPaymentData paymentData;
                try
                {
                    // Transaction-specific credentials are used when the transaction exists;
                    // otherwise the store's credentials are used.
                    var credentials = transaction is not null ? GetBarionCredentials(settings, transaction) : GetCredentials(settings);
                    var state = await _barionApiClient.GetPaymentStateAsync(credentials, locked.PaymentId, false);
                    paymentData = BarionPaymentData.FromState(state, transaction?.Stamp, locked.ShopTransactionId, "OrderDetails");
                }
                catch (Exception ex)
                {
                    // A failed read leaves the row untouched until a later call.
                    await LogMessageAsync($"Barion refund reconciliation skipped for payment '{locked.PaymentId}', refund #{locked.Id}: {ex.Message}");
                    continue;
                }

                var rows = await _barionTransactionService.GetRefundsByPaymentIdAsync(locked.PaymentId);
                var remote = FindRemoteRefund(paymentData, locked, rows);
                // A matched gateway id is kept on the row, so later lookups in FindRemoteRefund
                // match by that id.
                if (remote is not null && string.IsNullOrWhiteSpace(locked.RefundTransactionId))
                    locked.RefundTransactionId = remote.TransactionId;

                if (remote is not null && BarionStatus.Is(remote.Status, BarionStatus.Succeeded))
                {
                    await CompleteRefundAsync(locked, "Barion refund reconciliation: the RefundPayment response was lost, but Barion already resolved the refund.");
                    continue;
                }

                if (remote is not null && (BarionStatus.IsCancelled(remote.Status) || BarionStatus.Is(remote.Status, BarionStatus.Canceled)))
                {
                    // Booked is read before the update so the note can say that a booking was
                    // removed.
                    var booked = locked.Booked;
                    locked.Status = BarionRefundStatus.Rejected;
                    locked.Message = $"Barion reconciliation: payment settlement status is '{remote.Status}'.";
                    await _barionTransactionService.UpdateRefundAsync(locked);
                    var note = $"Barion refund reconciliation rejected {GetRefundReference(locked)}. Amount {BarionMoney.Format(locked.Amount, locked.CurrencyCode)}, settlement status {remote.Status}, PaymentId '{locked.PaymentId}'.";
                    // Automatic refunds undo the transaction's Refunded status, while manual ones
                    // only get an order note worded by whether they were booked.
                    if (locked.Automatic)
                        await ApplyRefundStatusAsync(locked, transaction, orderByTransaction, false);
                    else if (booked && orderByTransaction is not null)
                        await SaveOrderNoteAsync(orderByTransaction, note + " Refund booking was removed.", true, false);
                    else if (orderByTransaction is not null)
                        await SaveOrderNoteAsync(orderByTransaction, note, false, false);
                    continue;
                }

                // A match that is neither succeeded nor cancelled still saves the gateway id
                // learned above.
                if (remote is not null)
                    await _barionTransactionService.UpdateRefundAsync(locked);

                // Only Unknown rows time out; a Requested row stays as it is, however old.
                if (locked.Status == BarionRefundStatus.Unknown && DateTime.UtcNow - locked.CreatedOnUtc > TimeSpan.FromHours(BarionDefaults.UnknownRefundMaxAgeHours))
                {
                    locked.Status = BarionRefundStatus.Rejected;
                    locked.Message = "Barion reconciliation timed out. Manual verification is required.";
                    await _barionTransactionService.UpdateRefundAsync(locked);
                    var message = $"Barion refund reconciliation timed out for refund #{locked.Id}. Amount {BarionMoney.Format(locked.Amount, locked.CurrencyCode)}, PaymentId '{locked.PaymentId}'. Permission to retry with another idempotency key was left with the affected functional key.";
                    await _logger.WarningAsync($"[BarionPayment] {message}");
                    if (locked.Automatic)
                        await ApplyRefundStatusAsync(locked, transaction, orderByTransaction, false);
                    else if (orderByTransaction is not null)
                        await SaveOrderNoteAsync(orderByTransaction, message, false, false);
                }
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"[BarionPayment] Barion refund reconciliation failure for refund #{row.Id}: {ex.Message}", ex);
            }
        }
    }
}
