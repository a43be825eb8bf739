/*
 * Sends refunds requested in the shop administration to Barion, and handles Barion's
 * notifications. RefundAsync works under a per-order lock: it refuses repeats and too-large
 * amounts, stores a Requested refund row, and calls the gateway with an idempotency key built from
 * that row's id. It then marks the row Completed, Rejected or Unknown according to the outcome.
 * FindRemoteRefund matches a stored refund to one of the gateway's refund transactions. The nested
 * service turns a notification into either success or a request to call again.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

/// <summary>
/// Refunds asked for by the administration, and the gateway's notifications.
/// </summary>
public partial class BarionPaymentManager
{
    public virtual async Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
    {
        var result = new RefundPaymentResult();
        var order = refundPaymentRequest.Order;
        // Settings are per store, so the order's store decides which credentials are used.
        var settings = await LoadSettingsAsync(order.StoreId);
        if (!HasCredentials(settings))
        {
            result.AddError(BarionDefaults.Messages.Incomplete);
            return result;
        }

        var (transaction, paymentId, transactionId) = await ResolveCompletionContextAsync(order);
        // Falls back to a lookup by payment id, and takes the shop transaction id from the
        // transaction when the context gave none.
        transaction ??= await _barionTransactionService.GetTransactionByPaymentIdAsync(paymentId);
        transactionId ??= transaction?.TransactionId;
        if (transaction is null || string.IsNullOrWhiteSpace(paymentId) || string.IsNullOrWhiteSpace(transactionId))
        {
            result.AddError(BarionDefaults.Messages.PaymentStartFailed);
            return result;
        }

        // Waits at most OrderLockWaitMs for the order's lock. Every check and write below runs
        // while holding it, and the lock is released when the method returns.
        using var orderLock = await BarionOrderLock.LockAsync(order.OrderGuid, BarionDefaults.OrderLockWaitMs);
        if (!orderLock.Entered)
        {
            result.AddError(BarionDefaults.Messages.OrderBusy);
            return result;
        }

        var amountPrimary = refundPaymentRequest.AmountToRefund;
        var refunds = (await _barionTransactionService.GetRefundsByPaymentIdAsync(paymentId))
            .Where(r => r.Status != BarionRefundStatus.Rejected).ToList();
        // Guards against a double click: a non-rejected refund of the same primary amount created
        // within RefundDoubleClickSeconds blocks the request.
        if (refunds.Any(r => r.AmountPrimary == amountPrimary && DateTime.UtcNow - r.CreatedOnUtc < TimeSpan.FromSeconds(BarionDefaults.RefundDoubleClickSeconds)))
        {
            result.AddError($"The same refund was asked for less than {BarionDefaults.RefundDoubleClickSeconds} seconds ago.");
            return result;
        }

        var currencyCode = transaction.CurrencyCode;
        // What is left counts every non-rejected refund, so requested and unknown refunds reduce
        // it just as completed ones do.
        var left = transaction.Amount - refunds.Sum(r => r.Amount);
        var rate = await GetCustomerCurrencyRateAsync(order, currencyCode, transaction.Mode == CreateOrderMode.AfterPayment, transaction.CurrencyRate);
        // A partial refund converts the primary-currency amount by the rate and rounds it for the
        // currency; for example, 10 at rate 400 gives 4000. A full refund takes everything that is
        // left.
        var amount = refundPaymentRequest.IsPartialRefund ? BarionMoney.Round(amountPrimary * rate, currencyCode) : left;
        // Zero, negative or larger-than-left amounts are refused before anything is stored.
        if (amount <= 0 || amount > left)
        {
            result.AddError($"The refund of {BarionMoney.Format(amount, currencyCode)} is more than what is left of the payment ({BarionMoney.Format(left, currencyCode)}).");
            return result;
        }

        var refund = new BarionRefund
        {
            TransactionId = transaction.Id,
            OrderId = order.Id,
            StoreId = order.StoreId,
            PaymentId = paymentId,
            ShopTransactionId = transactionId,
            Amount = amount,
            CurrencyCode = currencyCode,
            AmountPrimary = amountPrimary,
            Status = BarionRefundStatus.Requested
        };
        // The row is inserted before the gateway call so that it exists whatever the call's
        // outcome, and its id forms the idempotency key below.
        await _barionTransactionService.InsertRefundAsync(refund);

        var credentials = GetBarionCredentials(settings, transaction);
        var request = new BarionRefundRequest { POSKey = credentials.PosKey, PaymentId = paymentId };
        request.TransactionsToRefund.Add(new BarionTransactionToRefund
        {
            TransactionId = transactionId,
            POSTransactionId = transaction.Stamp,
            AmountToRefund = amount,
            Comment = BarionTextHelper.Truncate(BarionDefaults.CommentPrefix + order.CustomOrderNumber, BarionDefaults.CommentMaxLength)
        });

        try
        {
            // The idempotency key depends only on the refund row's id.
            var response = await _barionApiClient.RefundAsync(credentials, request, "barion-refund-" + refund.Id);
            // Only the first refunded transaction in the answer is used.
            var refunded = response.RefundedTransactions?.FirstOrDefault();
            if (refunded is null)
                throw new BarionException(0, "Barion answered the refund without a refunded transaction.", null, null, null, paymentId, null, false, null);

            refund.RefundTransactionId = BarionTextHelper.NormalizeGuid(refunded.TransactionId);
            refund.Status = BarionRefundStatus.Completed;
            refund.Booked = true;
            refund.Message = $"Refunded by the administration, refund transaction {refund.RefundTransactionId}.";
            await _barionTransactionService.UpdateRefundAsync(refund);

            // The refund counts as full when what remains after it is within the currency's
            // tolerance. For example, with 5000 left, a refund of 4999 and a tolerance of 1, it is
            // full.
            var full = left - amount <= BarionMoney.Tolerance(currencyCode);
            if (full)
            {
                transaction.Status = BarionTransactionStatus.Refunded;
                transaction.Note = refund.Message;
                await _barionTransactionService.UpdateTransactionAsync(transaction);
            }

            await SaveOrderNoteAsync(order, $"Barion refund {GetRefundReference(refund)}: {BarionMoney.Format(amount, currencyCode)} refunded, PaymentId {paymentId}.");
            result.NewPaymentStatus = full ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
        }
        catch (BarionException exception)
        {
            //a lost answer stays Unknown: the reconciliation finds out what happened
            refund.Status = exception.IsTransport ? BarionRefundStatus.Unknown : BarionRefundStatus.Rejected;
            // For both transport and gateway failures, the note is saved with the refund's new
            // status in its text.
            refund.Message = exception.Message;
            await _barionTransactionService.UpdateRefundAsync(refund);
            await SaveOrderNoteAsync(order, $"Barion refund {GetRefundReference(refund)} of {BarionMoney.Format(amount, currencyCode)}: {refund.Status}, {exception.Message}", true);
            result.AddError(BarionDefaults.Messages.ApiCallFailed + exception.Message);
        }

        return result;
    }

    /// <summary>
    /// Builds "#" plus the row id, followed by the gateway's refund transaction id in parentheses
    /// once that id is known, for example "#12".
    /// </summary>
    private static string GetRefundReference(BarionRefund refund)
        => $"#{refund.Id}" + (string.IsNullOrWhiteSpace(refund.RefundTransactionId) ? "" : $" ({refund.RefundTransactionId})");

    /// <summary>
    /// The gateway's refund transaction of a stored refund: by its id when known, else one of the
    /// same amount that no other stored refund has claimed.
    /// </summary>
    private static BarionRefundData FindRemoteRefund(BarionPaymentData data, BarionRefund refund, IList<BarionRefund> rows)
    {
        // With no payment data the list is empty, so the result is null.
        var remote = data?.Refunds ?? new List<BarionRefundData>();
        if (!string.IsNullOrWhiteSpace(refund.RefundTransactionId))
            return remote.FirstOrDefault(r => BarionTextHelper.SameGuid(r.TransactionId, refund.RefundTransactionId));

        // These are ids already set on other rows of the same payment; a gateway refund carrying
        // one of them is not matched again.
        var claimed = rows.Where(r => r.Id != refund.Id).Select(r => r.RefundTransactionId).ToList();
        // Takes the first unclaimed gateway refund whose total is within the currency's tolerance
        // of the stored amount, so two equal refunds are matched in the gateway's order.
        return remote.FirstOrDefault(r => !claimed.Any(c => BarionTextHelper.SameGuid(c, r.TransactionId))
            && Math.Abs(r.Total - refund.Amount) <= BarionMoney.Tolerance(refund.CurrencyCode));
    }

    /// <summary>
    /// Handles a gateway notification: reads the payment, brings the transaction and the order in
    /// line with it (a refund made at the gateway is noted on the order of a paid transaction) and
    /// tells the gateway whether to call again.
    /// </summary>
    private class BarionRefundService(BarionPaymentManager manager)
    {
        public async Task<BarionCallbackResult> ProcessNotificationWithRefundSupportAsync(BarionPaymentData.Notification notification,
            BarionTransaction transaction, string method, BarionPaymentSettings settings, string mode)
        {
            // Without credentials the payment cannot be read, so the gateway is asked to call
            // again.
            if (!manager.HasCredentials(settings))
                return BarionCallbackResult.Retry("the plug-in has no credentials");

            var data = await manager.GetPaymentDataAsync(transaction, true);
            if (data is null)
                return BarionCallbackResult.Retry($"payment {notification.PaymentId} could not be read");

            try
            {
                // The notification's method and mode go into the label handed to
                // ProcessPaymentResultAsync.
                var result = await manager.ProcessPaymentResultAsync(transaction, data, $"callback {method} {mode}", true);

                // A busy order asks for another call. Otherwise, success reports the resulting
                // state and the order id, if there is one.
                return result.IsBusy
                    ? BarionCallbackResult.Retry($"order of {transaction.Stamp} is busy")
                    : BarionCallbackResult.Success($"{result.State}, order #{result.Order?.Id}");
            }
            catch (NoFoundOrderException exception)
            {
                // An order that cannot be found is answered with a retry rather than an error.
                return BarionCallbackResult.Retry(exception.Message);
            }
        }
    }
}
