/*
 * Reverses a Barion payment that has no usable order, and checks an amount and currency before a
 * payment is started. A delayed-capture payment has its authorization cancelled. Any other payment
 * has its reservation finished with a total of zero, so none of the amount is kept. On success the
 * transaction is marked Refunded, saved and logged as a warning. Every failure is logged and
 * returns false rather than throwing.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

/// <summary>
/// Provides logic for processing BarionPayment payment operations.
/// </summary>
public partial class BarionPaymentManager : IBarionPaymentManager
{
    /// <summary>
    /// Cancels or refunds an already paid Barion transaction and records the refund in the plugin ledger.
    /// </summary>
    /// <param name="transaction">Barion transaction that should be refunded.</param>
    /// <param name="data">Stored payment data of the transaction.</param>
    /// <param name="reason">Reason that will be passed to Barion.</param>
    /// <returns><c>true</c> when the refund succeeded; otherwise, <c>false</c>.</returns>
    public virtual async Task<bool> RefundUnusedPaymentAsync(BarionTransaction transaction, BarionPaymentData data, string reason)
    {
        // Without a Barion payment id there is nothing to reverse.
        if (string.IsNullOrWhiteSpace(transaction.PaymentId))
            return false;

        var settings = await LoadSettingsAsync(transaction.StoreId);
        // The credentials come from the transaction's own store settings.
        var credentials = GetBarionCredentials(settings, transaction);

        try
        {
            BarionFinishResponse response;
            // A delayed-capture payment has only an authorization, so cancelling that
            // authorization releases the money.
            if (IsDelayedCapture(transaction, data))
            {
                // The request id is "refund-" plus the transaction id, such as "refund-17", so it
                // stays the same on every retry.
                response = await _barionApiClient.CancelAuthorizationAsync(credentials, new BarionCancelAuthorizationRequest
                {
                    POSKey = credentials.PosKey,
                    PaymentId = transaction.PaymentId
                }, "refund-" + transaction.Id);
            }
            else
            {
                // The stored id is preferred; the payment-state data, which may be null, is the
                // fallback.
                var shopTransactionId = transaction.TransactionId ?? data?.ShopTransactionId;
                if (string.IsNullOrWhiteSpace(shopTransactionId))
                    return false;

                var finishRequest = new BarionFinishRequest
                {
                    POSKey = credentials.PosKey,
                    PaymentId = transaction.PaymentId
                };

                // A total of zero finishes the reservation while keeping nothing, and the comment
                // is cut to Barion's maximum length.
                finishRequest.Transactions.Add(new BarionTransactionToFinish
                {
                    TransactionId = shopTransactionId,
                    Total = 0,
                    Comment = BarionTextHelper.Truncate($"Refund requested by nopCommerce administration. Reason: {reason}.", BarionDefaults.CommentMaxLength)
                });

                response = await _barionApiClient.FinishReservationAsync(credentials, finishRequest, "refund-" + transaction.Id);
            }

            // Both request paths use the same acceptance test on the response.
            if (IsFinishAccepted(response))
            {
                transaction.Status = BarionTransactionStatus.Refunded;
                // Barion's status is stored trimmed, and only when it is not blank.
                if (!string.IsNullOrWhiteSpace(response.Status))
                    transaction.BarionStatus = response.Status.Trim();
                // The note is replaced, not appended to.
                transaction.Note = reason + "\nThe sandbox Barion payment was refunded.";

                await _barionTransactionService.UpdateTransactionAsync(transaction);
                await _logger.WarningAsync($"BarionPayment: order #{GetOrderId(transaction)}, amount {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)} was refunded. Reason: {reason}.");
                return true;
            }

            // The response may be null here, so its status is read with a null-conditional
            // operator.
            await _logger.ErrorAsync($"BarionPayment: refund for order #{GetOrderId(transaction)} was not accepted. Reason: {reason}. Status: {response?.Status}.");
            return false;
        }
        catch (Exception exception)
        {
            // Every exception, whether from the API or from saving, ends here as a logged error
            // and a false result.
            await _logger.ErrorAsync($"BarionPayment: refund for order #{GetOrderId(transaction)}, amount {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)} failed. Reason: {reason}. Error: {exception.Message}.", exception);
            return false;
        }
    }

    /// <summary>
    /// Validates whether a transaction can be paid with Barion.
    /// </summary>
    /// <param name="amount">Payment amount.</param>
    /// <param name="currencyCode">Payment currency.</param>
    /// <returns>Validation error message, or <c>null</c> when the transaction is valid.</returns>
    protected virtual async Task<string> ValidateTransactionAsync(decimal amount, string currencyCode)
    {
        // Zero and negative amounts are rejected first.
        if (amount <= 0)
            return await GetResourceAsync("Plugins.MelveVo.Payments.BarionPayment.AmountMustBePositive");

        // Amounts above this fixed upper bound are rejected before the currency check.
        if (amount > 9999999999999999m)
            return await GetResourceAsync("Plugins.MelveVo.Payments.BarionPayment.TransactionAmountTooLarge");

        // The message is a format string with the rejected code inserted at {0}.
        if (!IsSupportedCurrency(currencyCode))
            return string.Format(
                await GetResourceAsync("Plugins.MelveVo.Payments.BarionPayment.CurrencyIsNotSupported"),
                currencyCode);

        // A null result means the payment may go ahead; any other value is the message to show.
        return null;
    }
}
