/*
 * Declares storage and lookup for payment attempts and their refund records. Transactions are
 * found by id, stamp, payment id or order, and refunds by id, order, transaction or payment id.
 * Each caller can then resolve records from whichever key it holds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public interface IBarionTransactionService
{
    Task InsertTransactionAsync(BarionTransaction transaction);
    Task UpdateTransactionAsync(BarionTransaction transaction);

    Task<BarionTransaction> GetTransactionByIdAsync(int id);
    Task<BarionTransaction> GetTransactionByStampAsync(string stamp);
    Task<BarionTransaction> GetTransactionByPaymentIdAsync(string paymentId);

    Task<IList<BarionTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid);
    Task<IList<BarionTransaction>> GetTransactionsByOrderIdAsync(int orderId);

    Task<BarionTransaction> GetReusableAfterPaymentTransactionAsync(int customerId, int storeId, string fingerprint, DateTime sinceUtc);

    /// <summary>
    /// Takes two lower time bounds and one shared upper bound, and maxCount caps how many
    /// transactions one pass returns.
    /// </summary>
    Task<IList<BarionTransaction>> GetTransactionsToReconcileAsync(DateTime createdFromUtc, DateTime longFromUtc, DateTime toUtc, int maxCount);

    Task<IList<BarionTransaction>> GetStaleTransactionsAsync(DateTime createdBeforeUtc, int maxCount);

    /// <summary>
    /// Returns a count of the transactions affected for the given cutoff.
    /// </summary>
    Task<int> ExpireTransactionsAsync(DateTime createdBeforeUtc);

    Task InsertRefundAsync(BarionRefund refund);
    Task UpdateRefundAsync(BarionRefund refund);

    Task<BarionRefund> GetRefundByIdAsync(int id);
    Task<IList<BarionRefund>> GetRefundsByOrderIdAsync(int orderId);
    Task<IList<BarionRefund>> GetRefundsByTransactionIdAsync(int transactionId);
    Task<IList<BarionRefund>> GetRefundsByPaymentIdAsync(string paymentId);

    Task<IList<BarionRefund>> GetUnknownRefundsAsync(DateTime fromUtc, DateTime toUtc, int maxCount);
}
