/*
 * Reconciles a stored Barion transaction and its nopCommerce order with the payment state Barion
 * reports, and returns a result describing the outcome. Control first short-circuits on the
 * transaction's stored status. It then handles open, cancelled and amount-mismatch reports before
 * it resolves an existing order or creates one. Guards follow for foreign payment methods, closed
 * orders and payments already made another way, and finally the payment is recorded as waiting,
 * authorized or paid. The transaction entity is mutated and saved through UpdateTransactionAsync
 * before most order-side effects, and the order is reloaded after each group of changes so later
 * checks see its current payment status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager
{
    /// <summary>
    /// Brings a stored Barion transaction and its nopCommerce order in line with the payment state
    /// reported by Barion. The return value drives what the customer is shown.
    /// </summary>
    /// <param name="transactionId">Id of the stored Barion transaction.</param>
    /// <param name="source">Where the call came from.</param>
    /// <param name="data">Payment data reported by Barion.</param>
    public async Task<BarionConfirmResult> ConfirmPaymentAsync(int transactionId, string source, BarionPaymentData data)
    {
        // A missing transaction ends the call at once with a Final result, the resource-style key
        // as its note and no order.
        var transaction = await _barionTransactionService.GetTransactionByIdAsync(transactionId);

        if (transaction is null)
            return BarionConfirmResult.Final("MelveVo.Plugin.Payments.Barion.TransactionNotFound", null);

        // Settings come from the transaction's own store and are used below only for the
        // AutoRefundUnusedPayments flag.
        var settings = await LoadSettingsAsync(transaction.StoreId);

        // Amounts are compared in the transaction's currency.
        decimal tolerance = BarionMoney.Tolerance(transaction.CurrencyCode);

        // The diagnostic line is written only when _showDebugInfo is set, and the shop total
        // prints as "n/a" when Barion reported none.
        if (_showDebugInfo)
            await LogMessageAsync($"[Diag] {source} stamp={transaction.Stamp} status={transaction.Status} mode={transaction.Mode} data={DescribeStatus(data)} origin={data.Origin} paymentId={data.PaymentId} shopTx={data.ShopTransactionId} shopTotal={(data.ShopTotal.HasValue ? BarionMoney.Format(data.ShopTotal.Value, data.ShopCurrency) : "n/a")} funding={data.FundingText} test={transaction.IsTest}");

        // Stored statuses that are already settled return here without saving anything.
        // OrderFailed and Failed may break out and be processed again, and any status not listed
        // (such as Created, Pending or Authorized) falls straight through.
        switch (transaction.Status)
        {
            // A repeat confirmation of a Paid transaction changes nothing on the transaction
            // itself and can only catch up an order that was left Pending.
            case BarionTransactionStatus.Paid:
                {
                    var existingOrder = await ResolveOrderAsync(transaction);

                    // The refund note is reconciled before the mark-paid check and is called even
                    // when existingOrder is null.
                    await ReconcileRefundNoteAsync(transaction, data, existingOrder);

                    // Only for our own payment method, so an order of another payment method is
                    // never flipped to Paid.
                    if (existingOrder is not null
                        && data.IsPaid
                        && existingOrder.PaymentStatus == PaymentStatus.Pending
                        && !existingOrder.Deleted
                        && existingOrder.OrderStatus != OrderStatus.Cancelled
                        && string.Equals(existingOrder.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase)
                        && Math.Abs(await GetOrderTotalInTransactionCurrencyAsync(existingOrder, transaction) - transaction.Amount) <= tolerance
                        && _orderProcessingService.CanMarkOrderAsPaid(existingOrder))
                    {
                        // With a hypothetical tolerance of 0.01 and an amount of 100.00, an order
                        // total of 100.01 passes the guard above, while 100.05 leaves the order
                        // Pending.
                        await _orderProcessingService.MarkOrderAsPaidAsync(existingOrder);
                        await SaveOrderNoteAsync(existingOrder, $"Barion {GetPaymentReference(transaction)}: payment confirmed, order marked as paid.", false, false);
                    }

                    // Paid is returned whether or not the guard above passed, and even with a null
                    // order, because the transaction itself is already Paid.
                    return BarionConfirmResult.Paid(existingOrder);
                }

            // Both statuses are final, and the note stored when they were set is passed back as
            // the explanation.
            case BarionTransactionStatus.Duplicate:
            case BarionTransactionStatus.Refunded:
                {
                    var note = transaction.Note;
                    var order = await ResolveOrderAsync(transaction);

                    return BarionConfirmResult.Final(note, order);
                }

            // A voided authorization is reported as not paid, and the stored state is left
            // untouched.
            case BarionTransactionStatus.Voided:
                {
                    var order = await ResolveOrderAsync(transaction);

                    return BarionConfirmResult.NotPaid(order);
                }

            case BarionTransactionStatus.OrderFailed:
                {
                    // Once the attempt counter reaches the maximum, retries stop and the last
                    // stored note is returned with the refunded flag false. Below the maximum,
                    // order creation is tried again with the new data.
                    if (transaction.OrderAttempts >= BarionDefaults.MaxOrderAttempts)
                        return BarionConfirmResult.Failed(new List<string> { transaction.Note }, false);

                    break;
                }

            case BarionTransactionStatus.Failed:
                {
                    // A further cancel report for an already failed transaction is a no-op. Any
                    // other report breaks out so the payment can still be processed.
                    if (data.IsCancelled)
                    {
                        var cancelledOrder = await ResolveOrderAsync(transaction);

                        return BarionConfirmResult.NotPaid(cancelledOrder);
                    }

                    break;
                }
        }

        // The shop transaction id is only filled in when none is stored, so an existing value is
        // never overwritten.
        if (string.IsNullOrWhiteSpace(transaction.TransactionId) && !string.IsNullOrWhiteSpace(data.ShopTransactionId))
        {
            transaction.TransactionId = data.ShopTransactionId;
            await _barionTransactionService.UpdateTransactionAsync(transaction);
        }

        // An open payment is not finished yet, so nothing is persisted and the order, if any, is
        // reported as not paid.
        if (data.IsOpen)
        {
            var order = await ResolveOrderAsync(transaction);

            return BarionConfirmResult.NotPaid(order);
        }

        if (data.IsCancelled)
        {
            var order = await ResolveOrderAsync(transaction);
            // The status before the change is kept so the note branches below can tell what the
            // transaction was.
            var status = transaction.Status;

            switch (status)
            {
                // Any not-yet-settled state becomes Failed. An authorization becomes Voided
                // instead because money was reserved.
                case BarionTransactionStatus.Created:
                case BarionTransactionStatus.Pending:
                case BarionTransactionStatus.Expired:
                case BarionTransactionStatus.Error:
                case BarionTransactionStatus.OrderFailed:
                    transaction.Status = BarionTransactionStatus.Failed;
                    break;

                case BarionTransactionStatus.Authorized:
                    transaction.Status = BarionTransactionStatus.Voided;
                    break;
            }

            // The change test runs before ApplyPaymentData overwrites BarionStatus, so a repeated
            // callback with the same Barion status writes no second order note.
            var changed = transaction.Status != status || !BarionStatus.Is(transaction.BarionStatus, data.PaymentStatus);

            ApplyPaymentData(transaction, data);

            await _barionTransactionService.UpdateTransactionAsync(transaction);

            if (order is not null && changed)
            {
                if (status == BarionTransactionStatus.Authorized)
                {
                    // The order is reloaded to check its current payment status, and it is voided
                    // offline only if it is still Authorized and the order processing service
                    // allows it.
                    order = await _orderService.GetOrderByIdAsync(order.Id);

                    if (order.PaymentStatus == PaymentStatus.Authorized && _orderProcessingService.CanVoidOffline(order))
                        await _orderProcessingService.VoidOfflineAsync(order);

                    await SaveOrderNoteAsync(order, $"Barion {GetPaymentReference(transaction)}: the authorized payment ended with status {data.PaymentStatus}, the authorization was voided.", false, false);
                }
                else if (status == BarionTransactionStatus.Pending)
                {
                    // Only this note passes true as its first flag, unlike the other notes in this
                    // block.
                    await SaveOrderNoteAsync(order, $"Barion {GetPaymentReference(transaction)}: the payment ended with status {data.PaymentStatus} before it was completed. Please choose another payment or try again.", true, false);
                }
                else
                {
                    await SaveOrderNoteAsync(order, $"Barion {GetPaymentReference(transaction)}: {data.PaymentStatus}.", false, false);
                }
            }
            else if (order is null && status == BarionTransactionStatus.OrderFailed)
            {
                // With no order to annotate, a cancellation after a failed order creation is
                // recorded only in the log.
                await _logger.WarningAsync($"Barion transaction {GetPaymentReference(transaction)} ended with {data.PaymentStatus}, but no nopCommerce order exists for it.");
            }

            return BarionConfirmResult.NotPaid(order);
        }

        // The amount is checked only for started payments. A mismatch sets Error and stops with a
        // Final result, and no order is created or marked.
        if (data.IsStarted && !data.AmountMatches(transaction.Amount, transaction.CurrencyCode))
        {
            // Barion reports an amount that does not match what we asked for.
            transaction.Status = BarionTransactionStatus.Error;
            ApplyPaymentData(transaction, data);
            transaction.Note = $"Amount mismatch: Barion reported {(data.ShopTotal.HasValue ? BarionMoney.Format(data.ShopTotal.Value, data.ShopCurrency) : "n/a")}, expected {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}.";
            await _barionTransactionService.UpdateTransactionAsync(transaction);

            var errorMessage = $"Barion confirm payment error {GetPaymentReference(transaction)}: {transaction.Note}";
            await _logger.ErrorAsync(errorMessage);
            await LogMessageAsync(errorMessage);

            // The order is looked up after the transaction is saved, and the note is added only
            // when an order exists.
            var existingOrder = await ResolveOrderAsync(transaction);

            if (existingOrder is not null)
                await SaveOrderNoteAsync(existingOrder, errorMessage, false, false);

            return BarionConfirmResult.Final(transaction.Note, existingOrder);
        }

        var transactionOrder = await ResolveOrderAsync(transaction);

        // In BeforePayment mode an order must already exist, so a missing one is looked up by its
        // guid and an exception is thrown if it is still not found.
        if (transactionOrder is null && transaction.Mode == CreateOrderMode.BeforePayment)
        {
            transactionOrder = await GetNopCommerceOrderAsync(transaction.OrderGuid);

            if (transactionOrder is null)
                throw new NoFoundOrderException($"Barion {GetPaymentReference(transaction)}: no order found with order guid {transaction.OrderGuid}.");
        }

        if (transactionOrder is null)
        {
            // A payment that already has a refund must not get a new order.
            var refunds = await _barionTransactionService.GetRefundsByTransactionIdAsync(transaction.Id);

            if (refunds.Any(r => r.Status != BarionRefundStatus.Rejected))
            {
                await LogMessageAsync($"[Diag] {source} stamp={transaction.Stamp} order not created, refunds exist: {string.Join(", ", refunds.Select(r => string.Concat(r.Id.ToString(), ":", r.Status.ToString())))}.");

                return BarionConfirmResult.Failed(new List<string> { transaction.Note },
                    refunds.Any(r => r.Status == BarionRefundStatus.Completed || r.Status == BarionRefundStatus.Requested));
            }

            // The third tuple element is discarded, and only the order and the warnings are used.
            var (createdOrder, warnings, _) = await GetOrCreateOrderAsync(transaction);

            if (createdOrder is null)
            {
                // Each failure increments OrderAttempts, and the note holds the non-blank warnings
                // joined with "; ". At the maximum, the OrderFailed case at the top stops further
                // attempts.
                transaction.Status = BarionTransactionStatus.OrderFailed;
                transaction.OrderAttempts++;
                ApplyPaymentData(transaction, data);
                transaction.Note = string.Join("; ", warnings.Where(w => !string.IsNullOrWhiteSpace(w)));
                await _barionTransactionService.UpdateTransactionAsync(transaction);

                var report = new StringBuilder();
                report.AppendLine($"Barion {GetPaymentReference(transaction)}: {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)} was paid, but the order could not be created. Data: {DescribeStatus(data)}, customer: {transaction.CustomerId}, order guid: {transaction.OrderGuid}, store: {transaction.StoreId}, attempt {transaction.OrderAttempts} of {BarionDefaults.MaxOrderAttempts}, source: {source}, {FormatDetails(transaction)}");

                foreach (var warning in warnings)
                    report.AppendLine($" - {warning}");

                var refunded = false;

                // A refund is attempted only when the store setting allows it, and the report
                // records whether it succeeded.
                if (settings.AutoRefundUnusedPayments)
                    refunded = await RefundUnusedPaymentAsync(transaction, data, "Order could not be created.");

                report.AppendLine(refunded ? "The payment was refunded." : "The payment was not refunded.");

                // The first failure, or one that was refunded, logs as an error. For example,
                // attempt 2 without a refund only logs a warning, so repeated callbacks for the
                // same payment do not raise repeated errors.
                if (transaction.OrderAttempts <= 1 || refunded)
                    await _logger.ErrorAsync(string.Concat("Barion order creation failed. ", report.ToString()));
                else
                    await _logger.WarningAsync(report.ToString());

                await LogMessageAsync(report.ToString());

                return BarionConfirmResult.Failed(warnings, refunded);
            }

            transactionOrder = createdOrder;

            // The new order id is saved at once so that later calls find the order through
            // ResolveOrderAsync instead of creating another.
            transaction.OrderId = transactionOrder.Id;
            await _barionTransactionService.UpdateTransactionAsync(transaction);
        }

        // The order is reloaded so the payment-method and payment-status checks below use current
        // values.
        transactionOrder = await _orderService.GetOrderByIdAsync(transactionOrder.Id);

        // An order paid with another payment method is never changed. The transaction is marked
        // Duplicate and returned as final.
        if (!string.Equals(transactionOrder.PaymentMethodSystemName, PluginLog.SystemName, StringComparison.OrdinalIgnoreCase))
        {
            var note = $"Barion {GetPaymentReference(transaction)}: {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)} was paid, but order #{transactionOrder.Id} uses the payment method {transactionOrder.PaymentMethodSystemName}.";

            await _logger.WarningAsync(string.Concat("Barion.ConfirmPayment: ", note));

            transaction.Status = BarionTransactionStatus.Duplicate;
            ApplyPaymentData(transaction, data);
            transaction.Note = note;
            transaction.OrderId = transactionOrder.Id;
            await _barionTransactionService.UpdateTransactionAsync(transaction);
            await SaveOrderNoteAsync(transactionOrder, note, false, false);

            return BarionConfirmResult.Final(note, transactionOrder);
        }

        var transactionsByGuid = await _barionTransactionService.GetTransactionsByOrderGuidAsync(transaction.OrderGuid);
        var transactionsByOrder = await _barionTransactionService.GetTransactionsByOrderIdAsync(transactionOrder.Id);

        // The two lists can contain the same row twice, which does not affect Any. Only other
        // transactions that are Paid or Authorized count.
        var paidByOther = transactionsByGuid.Concat(transactionsByOrder)
            .Any(other => other.Id != transaction.Id
                && (other.Status == BarionTransactionStatus.Paid || other.Status == BarionTransactionStatus.Authorized));

        // Refunded and partially refunded orders count as already paid, so a new payment cannot
        // reopen them.
        var orderAlreadyPaid = transactionOrder.PaymentStatus == PaymentStatus.Paid
            || transactionOrder.PaymentStatus == PaymentStatus.PartiallyRefunded
            || transactionOrder.PaymentStatus == PaymentStatus.Refunded;

        var orderClosed = transactionOrder.Deleted || transactionOrder.OrderStatus == OrderStatus.Cancelled;

        // The payment belongs to this order if the transaction already reached Pending or
        // Authorized, or if its PaymentId matches an id recorded on the order.
        var ownPayment = transaction.Status == BarionTransactionStatus.Pending
            || transaction.Status == BarionTransactionStatus.Authorized
            || BarionTextHelper.SameGuid(transaction.PaymentId, transactionOrder.AuthorizationTransactionId)
            || BarionTextHelper.SameGuid(transaction.PaymentId, transactionOrder.CaptureTransactionId);

        // An open order that is Paid by an unknown means only gets a warning note, and processing
        // continues below. For example, a PartiallyRefunded order under the same conditions goes
        // to the duplicate branch instead.
        if (orderAlreadyPaid && !ownPayment && !paidByOther && !orderClosed && transactionOrder.PaymentStatus == PaymentStatus.Paid)
        {
            await SaveOrderNoteAsync(transactionOrder, $"Barion payment received for an order already marked as paid {GetPaymentReference(transaction)}: {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}, {DescribeStatus(data)}. Please check the payment.", true, false);
        }
        else if (orderClosed || paidByOther || orderAlreadyPaid && !ownPayment)
        {
            // A closed order takes priority in the explanation over an already paid one.
            var note = orderClosed
                ? "The order was cancelled or deleted before the payment was confirmed."
                : "The order has already been paid.";

            transaction.Status = BarionTransactionStatus.Duplicate;
            ApplyPaymentData(transaction, data);
            transaction.OrderId = transactionOrder.Id;
            transaction.Note = note;
            await _barionTransactionService.UpdateTransactionAsync(transaction);

            // Because of the short-circuit, RefundUnusedPaymentAsync is not called at all when
            // automatic refunds are disabled.
            var refunded = settings.AutoRefundUnusedPayments && await RefundUnusedPaymentAsync(transaction, data, note);

            await SaveOrderNoteAsync(transactionOrder, $"Barion duplicate payment {GetPaymentReference(transaction)}: {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}, {DescribeStatus(data)}. {(refunded ? "The payment was refunded." : "The payment was not refunded.")}", true, false);

            // The customer sees Paid when the order is paid anyway, and a final message only when
            // the order was closed and not otherwise paid.
            return orderAlreadyPaid || paidByOther
                ? BarionConfirmResult.Paid(transactionOrder)
                : BarionConfirmResult.Final(note, transactionOrder);
        }

        if (data.IsWaiting)
        {
            // The transaction is saved before the try block, so a failure in the order-side
            // effects is only logged and the Pending state is kept.
            var changed = transaction.Status != BarionTransactionStatus.Pending;

            transaction.Status = BarionTransactionStatus.Pending;
            ApplyPaymentData(transaction, data);
            transaction.OrderId = transactionOrder.Id;
            await _barionTransactionService.UpdateTransactionAsync(transaction);

            try
            {
                // The last argument is false here and in the authorized branch, and true only on
                // the paid path below.
                await ApplyTransactionResultAsync(transactionOrder, transaction, data, false);

                if (changed)
                    await SaveOrderNoteAsync(transactionOrder, $"Barion {GetPaymentReference(transaction)}: the payment is waiting for confirmation. {FormatDetails(transaction)}", false, false);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"Barion pending payment {GetPaymentReference(transaction)}, order #{transactionOrder.Id}: {ex.Message}", ex);
            }

            return BarionConfirmResult.Pending(transactionOrder);
        }

        if (data.IsAuthorized)
        {
            // The change flag limits the payment note and the method marking to the first
            // authorized report.
            var changed = transaction.Status != BarionTransactionStatus.Authorized;

            transaction.Status = BarionTransactionStatus.Authorized;
            ApplyPaymentData(transaction, data);
            transaction.OrderId = transactionOrder.Id;
            await _barionTransactionService.UpdateTransactionAsync(transaction);

            try
            {
                await ApplyTransactionResultAsync(transactionOrder, transaction, data, false);

                if (changed)
                {
                    await SaveOrderNoteAsync(transactionOrder, transaction, data, source);
                    await MarkOrderMethodAsync(data.FundingText, transactionOrder);
                }
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"Barion payment update failed {GetPaymentReference(transaction)}, authorized order #{transactionOrder.Id}: {ex.Message}", ex);
            }

            // The order is reloaded after the side effects so the total and PaymentStatus checks
            // see their results.
            transactionOrder = await _orderService.GetOrderByIdAsync(transactionOrder.Id);

            var orderTotal = await GetOrderTotalInTransactionCurrencyAsync(transactionOrder, transaction);
            var amountMatches = Math.Abs(orderTotal - transaction.Amount) <= tolerance;

            // The condition reads as changed || (amountMatches && Pending), so a repeat report can
            // still mark an order that was left Pending with a matching amount.
            if (changed || amountMatches && transactionOrder.PaymentStatus == PaymentStatus.Pending)
            {
                if (amountMatches)
                {
                    if (_orderProcessingService.CanMarkOrderAsAuthorized(transactionOrder))
                        await _orderProcessingService.MarkAsAuthorizedAsync(transactionOrder);

                    // The hold time is appended only when Barion reported one, formatted in UTC.
                    var holdUntil = transaction.HoldUntilUtc.HasValue
                        ? $" (held until {transaction.HoldUntilUtc.Value:yyyy-MM-dd HH:mm} UTC)"
                        : "";

                    await SaveOrderNoteAsync(transactionOrder, $"Barion {GetPaymentReference(transaction)}: {data.PaymentStatus}, {data.FundingText ?? data.FundingSource ?? "n/a"}{holdUntil}. {FormatDetails(transaction)}", false, false);
                }
                else
                {
                    // The cart hint is shown only in AfterPayment mode, where the order was built
                    // after the payment started.
                    var modeHint = transaction.Mode == CreateOrderMode.AfterPayment
                        ? " The cart may have changed during the payment."
                        : "";

                    await SaveOrderNoteAsync(transactionOrder, $"Barion {GetPaymentReference(transaction)}: authorized {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}, but the order total is {BarionMoney.Format(orderTotal, transaction.CurrencyCode)}.{modeHint} The order was not marked as authorized.", true, false);
                }
            }

            return BarionConfirmResult.Authorized(transactionOrder);
        }

        // Any report that is not open, cancelled, waiting or authorized is treated as a completed
        // payment. The previous status is read first so a capture of an earlier authorization gets
        // its own note.
        var wasAuthorized = transaction.Status == BarionTransactionStatus.Authorized;

        transaction.Status = BarionTransactionStatus.Paid;
        ApplyPaymentData(transaction, data);
        // PaidOnUtc is reset on every pass through here, and any earlier error note is cleared.
        transaction.PaidOnUtc = DateTime.UtcNow;
        transaction.OrderId = transactionOrder.Id;
        transaction.Note = null;
        await _barionTransactionService.UpdateTransactionAsync(transaction);

        try
        {
            await ApplyTransactionResultAsync(transactionOrder, transaction, data, true);

            if (wasAuthorized)
            {
                // The captured amount shows the reported Total when present, otherwise the
                // transaction amount.
                await SaveOrderNoteAsync(transactionOrder, $"Barion {GetPaymentReference(transaction)}: the authorized payment was captured: {(data.Total.HasValue ? BarionMoney.Format(data.Total.Value, data.Currency) : BarionMoney.Format(transaction.Amount, transaction.CurrencyCode))}.", false, false);
            }
            else
            {
                await SaveOrderNoteAsync(transactionOrder, transaction, data, source);
                await MarkOrderMethodAsync(data.FundingText, transactionOrder);
            }
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"Barion payment update failed {GetPaymentReference(transaction)}, paid order #{transactionOrder.Id}: {ex.Message}", ex);
        }

        transactionOrder = await _orderService.GetOrderByIdAsync(transactionOrder.Id);

        var paidTotal = await GetOrderTotalInTransactionCurrencyAsync(transactionOrder, transaction);
        // The reloaded order total is converted to the transaction currency before comparing.
        var difference = Math.Abs(paidTotal - transaction.Amount);

        if (difference <= tolerance)
        {
            // For example, with an amount of 100.00, an order total of 100.01 and a tolerance of
            // at least 0.01, a rounding note is written and the order is marked paid. An exact
            // match writes no note.
            if (difference > decimal.Zero)
                await SaveOrderNoteAsync(transactionOrder, $"Barion {GetPaymentReference(transaction)}: paid {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}, order total {BarionMoney.Format(paidTotal, transaction.CurrencyCode)} (rounding difference).", false, false);

            if (_orderProcessingService.CanMarkOrderAsPaid(transactionOrder))
                await _orderProcessingService.MarkOrderAsPaidAsync(transactionOrder);
        }
        else
        {
            var modeHint = transaction.Mode == CreateOrderMode.AfterPayment
                ? " The cart may have changed during the payment."
                : "";

            // Outside the tolerance the order is left unmarked, and only a note records the
            // difference.
            await SaveOrderNoteAsync(transactionOrder, $"Barion {GetPaymentReference(transaction)}: paid {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}, but the order total is {BarionMoney.Format(paidTotal, transaction.CurrencyCode)}.{modeHint} The order was not marked as paid.", true, false);
        }

        if (_showDebugInfo)
        {
            // A separate reload is used so the log shows the payment status after
            // MarkOrderAsPaidAsync ran.
            var reloadedOrder = await _orderService.GetOrderByIdAsync(transactionOrder.Id);

            await LogMessageAsync(string.Format("[Diag] paid stamp={0} order={1} orderTotal={2} amount={3} paymentStatus={4}",
                transaction.Stamp, transactionOrder.Id, paidTotal, transaction.Amount, reloadedOrder?.PaymentStatus));
        }

        // Paid is returned even when a total mismatch kept the order from being marked, since the
        // transaction itself is Paid.
        return BarionConfirmResult.Paid(transactionOrder);
    }
}
