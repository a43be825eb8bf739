/*
 * Captures or finishes an authorized Barion payment when the host asks for capture, returning
 * errors in the result rather than throwing. The method checks the credentials, resolves the
 * order's payment id and takes a per-order lock. It then reads the current payment state. A
 * payment that is already paid is recorded as it is. An authorized payment gets a finish request
 * for its amount, sent to the capture endpoint for delayed capture or to finish-reservation
 * otherwise. The state is then read again, and the payment is recorded, copied onto the result and
 * noted on the order.
 */
using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

/// <summary>
/// Implements the Barion API v2 integration for nopCommerce. It uses the <c>PaymentId</c> stored on the
/// order transaction, verifies payment states and captures or finishes authorized payments.
/// </summary>
public partial class BarionPaymentManager : IBarionPaymentManager
{
    #region Methods

    /// <summary>
    /// Returns the Barion transaction of an order with its stored PaymentId.
    /// </summary>
    /// <param name="order">nopCommerce order.</param>
    /// <returns>Loaded transaction, Barion PaymentId and shop TransactionId.</returns>
    private async Task<(BarionTransaction transaction, string paymentId, string transactionId)> GetOrderTransactionAsync(Order order)
    {
        // Holds the order's lock while the transaction is read; the handle is released when the
        // method returns.
        using var handle = await BarionOrderLock.LockAsync(order.OrderGuid, BarionDefaults.OrderLockWaitMs);

        // Only the first transaction of the order is considered.
        var transaction = (await _barionTransactionService.GetTransactionsByOrderIdAsync(order.Id)).FirstOrDefault();
        if (transaction != null && !string.IsNullOrWhiteSpace(transaction.PaymentId))
        {
            return (transaction, transaction.PaymentId, transaction.TransactionId);
        }

        // Throws both when there is no transaction and when its PaymentId is blank.
        throw new InvalidOperationException("Barion transaction not found on the order (Payment/Start was not called yet).");
    }

    /// <summary>
    /// Handles paid payment state data by saving it.
    /// </summary>
    /// <param name="transaction">Existing Barion transaction entity, if already loaded.</param>
    /// <param name="data">Barion payment state data.</param>
    private async Task HandlePaidAsync(BarionTransaction transaction, BarionPaymentData data)
    {
        // A missing ShopOrderNumber throws; in CaptureAsync the catch blocks turn this into a
        // result error.
        var order = await _orderService.GetOrderByOrderNumberAsync(data.ShopOrderNumber
            ?? throw new BarionConfigurationException("Barion ShopOrderNumber is missing from GetPaymentState response."));
        // A found order that can no longer be marked paid is left alone, so paying it again does
        // nothing. An order that is not found still goes on to the finish handling.
        if (order != null && !_orderProcessingService.CanMarkOrderAsPaid(order))
            return;

        await HandlePaymentFinishedAsync(transaction, data);
    }

    /// <summary>
    /// Captures or finishes the reservation of an authorized Barion payment.
    /// </summary>
    /// <param name="capturePaymentRequest">Capture request.</param>
    /// <returns>Capture result.</returns>
    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;
        var settings = await LoadSettingsAsync(order.StoreId);
        // Missing credentials stop the capture before any API call.
        if (!HasCredentials(settings))
        {
            result.AddError(BarionDefaults.Messages.Incomplete);
            return result;
        }

        try
        {
            var (transaction, paymentId, initialTransactionId) = await ResolveCompletionContextAsync(order);
            var transactionId = initialTransactionId;
            if (string.IsNullOrWhiteSpace(paymentId))
            {
                result.AddError(BarionDefaults.Messages.PaymentStartFailed);
                return result;
            }

            // The transaction's credentials are used when there is a transaction; otherwise the
            // store's settings are used.
            var credentials = transaction != null ? GetBarionCredentials(settings, transaction) : GetCredentials(settings);
            // The lock waits a bounded time, and if it isn't entered the capture returns
            // OrderBusy. This keeps two workers from handling the same order at once.
            using var orderLock = await BarionOrderLock.LockAsync(order.OrderGuid, BarionDefaults.OrderLockWaitMs);
            if (!orderLock.Entered)
            {
                result.AddError(BarionDefaults.Messages.OrderBusy);
                return result;
            }

            // If the state can't be read, the capture is not attempted.
            var current = await GetPaymentDataAsync(credentials, paymentId, transaction, transactionId);
            if (current == null)
            {
                result.AddError($"Barion GetPaymentState failed for PaymentId {paymentId}.");
                return result;
            }

            // An already paid payment gets no finish call, but it is still recorded, copied onto
            // the result and noted.
            if (current.IsPaid)
            {
                await HandlePaidAsync(transaction, current);
                ApplyPaymentAttributes(current, result, transaction);
                await SaveOrderNoteAsync(order, BarionDefaults.Noting.OrderPaid(paymentId, current.Total, current.Currency), false, false);
                return result;
            }

            // Only an authorized payment can be finished; any other state becomes an error.
            if (!current.IsAuthorized)
            {
                result.AddError($"Barion payment state {DescribeStatus(current)} is not supported for capture.");
                return result;
            }

            // The shop transaction id falls back to the one Barion reports.
            transactionId ??= current.ShopTransactionId;
            if (string.IsNullOrWhiteSpace(transactionId))
            {
                result.AddError($"Barion shop transaction id is missing for PaymentId {paymentId}.");
                return result;
            }

            // Currency and amount come from the transaction first, then from Barion's shop values.
            // With no transaction and no ShopTotal, the amount is computed from the order.
            var currencyCode = transaction?.CurrencyCode ?? current.ShopCurrency ?? current.Currency;
            var amount = transaction?.Amount ?? current.ShopTotal ?? (await GetOrderAmountAsync(order, settings)).Amount;

            var request = new BarionFinishRequest
            {
                POSKey = credentials.PosKey,
                PaymentId = paymentId
            };

            request.Transactions.Add(new BarionTransactionToFinish
            {
                TransactionId = transactionId,
                Total = amount,
                Comment = BarionTextHelper.Truncate(BarionDefaults.CommentPrefix + order.CustomOrderNumber, BarionDefaults.CommentMaxLength)
            });

            // The request id uses the transaction id, or the order id when there is no
            // transaction, so retries of the same capture reuse it.
            var requestId = BarionDefaults.RequestIdPrefix + (transaction?.Id ?? order.Id);
            var delayed = IsDelayedCapture(transaction, current);
            var answer = delayed
                ? await _barionApiClient.CaptureAsync(credentials, request, requestId)
                : await _barionApiClient.FinishReservationAsync(credentials, request, requestId);
            // Only an explicit false stops here; a null flag goes on to the status checks below.
            if (answer.IsSuccessful == false)
            {
                result.AddError($"Barion {(delayed ? "capture" : "finish reservation")} failed with status {answer.Status}.");
                return result;
            }

            var captured = current;
            // Success is either a Succeeded answer or a paid state on the second read.
            var done = BarionStatus.Is(answer.Status, BarionStatus.Succeeded);
            // A BarionException on the second read is only logged, and the pre-capture state
            // stands in for the captured one.
            try
            {
                var stateAfter = await GetPaymentDataAsync(credentials, paymentId, transaction, transactionId);
                if (stateAfter != null)
                {
                    captured = stateAfter;
                    done = done || stateAfter.IsPaid;
                }
            }
            catch (BarionException exc)
            {
                await LogMessageAsync($"Post-capture GetPaymentState failed for order #{order.Id}: {exc.Message}");
            }

            // The error shows the answer's status, or the last known payment status when the
            // answer has none.
            if (!done)
            {
                result.AddError($"Barion {(delayed ? "capture" : "finish reservation")} response was not successful: {answer.Status ?? captured.PaymentStatus}.");
                return result;
            }

            // The payment is recorded with the freshest state that was read.
            await HandlePaidAsync(transaction, captured);
            ApplyPaymentAttributes(captured, result, transaction);
            // The note shows the amount that was sent and whether it was a capture or a finished
            // reservation.
            await SaveOrderNoteAsync(order, BarionDefaults.Noting.OrderPaid(paymentId, amount, currencyCode) + $" ({(delayed ? "captured" : "reservation finished")})", false, false);

            if (_showDebugInfo)
                await LogMessageAsync(BarionDefaults.Noting.CaptureDebug(order.Id, paymentId, delayed, answer.Status, captured.PaymentStatus));

            return result;
        }
        catch (BarionException exc)
        {
            if (_showDebugInfo)
                await LogMessageAsync($"Barion error for order #{order.Id}: status={exc.Status}, code={exc.ErrorCode}, message={exc.Message}");
            result.AddError(BarionDefaults.Messages.ApiCallFailed + exc.Message);
        }
        catch (Exception exc)
        {
            if (_showDebugInfo)
                await LogMessageAsync($"Barion error for order #{order.Id}: {exc.Message}");
            // The inner exception's message is preferred when there is one.
            result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        // Reached only after a caught exception, with its error already on the result.
        return result;
    }

    #endregion
}
