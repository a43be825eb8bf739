/*
 * Finishes refunds once Barion has completed them, keeping the stored transaction and the order in
 * step. CompleteRefundAsync marks the refund Completed and then acts on its kind. An automatic
 * refund goes to ApplyRefundStatusAsync only the first time it completes. An unbooked refund with
 * an order goes to FinalizeRefundAsync. Otherwise, only an order note is written.
 * ApplyRefundStatusAsync moves the transaction to Refunded when completed is true; when it is
 * false, it undoes a Refunded status and reports an error.
 */
namespace MelveVo.Plugin.Payments.BarionPayment.Services
{
    using MelveVo.Plugin.Payments.BarionPayment.Domain;
    using MelveVo.Plugin.Payments.BarionPayment.Helpers;
    using Nop.Core;
    using Nop.Core.Domain.Orders;
    using System;
    using System.Threading.Tasks;
    public partial class BarionPaymentManager : IBarionPaymentManager
    {
        public async Task ApplyRefundStatusAsync(BarionRefund refund, BarionTransaction transaction, Order order, bool completed)
        {
            var amount = BarionMoney.Format(refund.Amount, refund.CurrencyCode);
            // The transaction is reloaded, so its status is checked and written on the stored row.
            var storedTransaction = transaction != null ? await _barionTransactionService.GetTransactionByIdAsync(transaction.Id) : null;
            if (completed)
            {
                // An already-refunded transaction is not written again, but the log entry and
                // order note are still added.
                if (storedTransaction != null && storedTransaction.Status != BarionTransactionStatus.Refunded)
                {
                    storedTransaction.Status = BarionTransactionStatus.Refunded;
                    storedTransaction.Note = $"Barion refund completed: {GetRefundReference(refund)}.";
                    await _barionTransactionService.UpdateTransactionAsync(storedTransaction);
                }
                await LogMessageAsync($"Refund {GetRefundReference(refund)} completed ({amount}) - paymentId={refund.PaymentId}.");
                if (order != null)
                {
                    await SaveOrderNoteAsync(order, $"Refund {GetRefundReference(refund)} completed ({amount}) - paymentId={refund.PaymentId}.");
                }
            }
            else
            {
                if (storedTransaction != null && storedTransaction.Status == BarionTransactionStatus.Refunded)
                {
                    // Without an order the transaction becomes OrderFailed; with an order it
                    // becomes Revoked.
                    storedTransaction.Status = storedTransaction.OrderId <= 0 ? BarionTransactionStatus.OrderFailed : BarionTransactionStatus.Revoked;
                    if (storedTransaction.Status == BarionTransactionStatus.OrderFailed)
                        storedTransaction.OrderAttempts = Math.Max(storedTransaction.OrderAttempts, BarionDefaults.MaxOrderAttempts);
                    storedTransaction.Note = $"Barion refund cancelled during completion: {GetRefundReference(refund)}.";
                    await _barionTransactionService.UpdateTransactionAsync(storedTransaction);
                }
                var message = $"Barion refund {GetRefundReference(refund)} completed ({amount}) but the order can not be completed (paymentId={refund.PaymentId}).";
                await _logger.ErrorAsync(message);
                if (order != null)
                {
                    await SaveOrderNoteAsync(order, message);
                }
            }
        }
        public virtual async Task CompleteRefundAsync(BarionRefund refund, string how)
        {
            // Read before the status is overwritten, so an automatic refund applies its status
            // only on the first completion.
            var wasCompleted = refund.Status == BarionRefundStatus.Completed;
            refund.Status = BarionRefundStatus.Completed;
            refund.Message = $"Refund received via {how}.";
            await _barionTransactionService.UpdateRefundAsync(refund);
            // Ids of zero or less mean there is no linked transaction or order, and null is passed
            // on.
            BarionTransaction transaction = refund.TransactionId <= 0 ? null : await _barionTransactionService.GetTransactionByIdAsync(refund.TransactionId);
            Order order = refund.OrderId <= 0 ? null : await _orderService.GetOrderByIdAsync(refund.OrderId);
            if (refund.Automatic)
            {
                if (!wasCompleted)
                    await ApplyRefundStatusAsync(refund, transaction, order, true);
            }
            else if (!refund.Booked && refund.OrderId > 0)
                await FinalizeRefundAsync(refund);
            else if (order != null)
                await SaveOrderNoteAsync(order, $"Refund {GetRefundReference(refund)} received ({BarionMoney.Format(refund.Amount, refund.CurrencyCode)}) but the order can not be completed.");
        }
    }
}
