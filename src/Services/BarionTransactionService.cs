/*
 * Stores and queries payment transaction and refund records through two repositories. Every insert
 * and update stamps UTC times and trims string fields to fixed lengths before writing, changing
 * the caller's object in place. Lookups by id, stamp, payment id, order guid or order id reject
 * empty or non-positive keys up front, returning null or an empty list without querying. The
 * remaining queries pick work sets: transactions to reconcile, stale ones, ones to expire in bulk,
 * and refunds whose outcome is unresolved. These are ordered and capped by a batch size.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using Nop.Data;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

/// <summary>
/// Service for managing <see cref="BarionTransaction"/> and
/// <see cref="BarionRefund"/> entities.
/// </summary>
public class BarionTransactionService : IBarionTransactionService
{
    private readonly IRepository<BarionTransaction> _transactionRepository;
    private readonly IRepository<BarionRefund> _refundRepository;

    /// <summary>
    /// Initializes a new instance of <see cref="BarionTransactionService"/>.
    /// </summary>
    /// <param name="transactionRepository">
    /// Repository for <see cref="BarionTransaction"/> data.
    /// </param>
    /// <param name="refundRepository">
    /// Repository for <see cref="BarionRefund"/> data.
    /// </param>
    public BarionTransactionService(
        IRepository<BarionTransaction> transactionRepository,
        IRepository<BarionRefund> refundRepository)
    {
        _transactionRepository = transactionRepository;
        _refundRepository = refundRepository;
    }

    /// <summary>
    /// Returns null and strings within the limit unchanged, and otherwise keeps the first maxLength
    /// characters; for example, "ABCDEF" with maxLength 4 becomes "ABCD".
    /// </summary>
    private static string Trunc(string value, int maxLength)
    {
        if (value == null || value.Length <= maxLength)
            return value;
        return value[..maxLength];
    }

    /// <summary>
    /// Overwrites each string property with its truncated value, so an over-long value is cut
    /// silently rather than rejected.
    /// </summary>
    private static void NormalizeTransaction(BarionTransaction transaction)
    {
        transaction.Note = Trunc(transaction.Note, 1000);
        transaction.OrderNumber = Trunc(transaction.OrderNumber, BarionDefaults.OrderNumberMaxLength);
        transaction.PaymentId = Trunc(transaction.PaymentId, 64);
        transaction.TransactionId = Trunc(transaction.TransactionId, 64);
        transaction.GatewayUrl = Trunc(transaction.GatewayUrl, 1000);
        transaction.BarionStatus = Trunc(transaction.BarionStatus, 40);
        transaction.ShopTransactionStatus = Trunc(transaction.ShopTransactionStatus, 40);
        transaction.FundingSource = Trunc(transaction.FundingSource, 40);
        transaction.FundingText = Trunc(transaction.FundingText, 100);
        transaction.CartFingerprint = Trunc(transaction.CartFingerprint, 32);
        // Unlike the other fields, a null currency code is turned into an empty string, and "EURO"
        // would be cut to "EUR".
        transaction.CurrencyCode = Trunc(transaction.CurrencyCode ?? "", 3);
    }

    private static void NormalizeRefund(BarionRefund refund)
    {
        refund.Message = Trunc(refund.Message, 500);
        // PaymentId and ShopTransactionId are coalesced from null to empty, while
        // RefundTransactionId and CurrencyCode may stay null.
        refund.PaymentId = Trunc(refund.PaymentId ?? "", 64);
        refund.ShopTransactionId = Trunc(refund.ShopTransactionId ?? "", 64);
        refund.RefundTransactionId = Trunc(refund.RefundTransactionId, 64);
        refund.CurrencyCode = Trunc(refund.CurrencyCode, 3);
    }

    /// <inheritdoc />
    public virtual async Task InsertTransactionAsync(BarionTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        // One timestamp is shared, so a new row gets equal CreatedOnUtc and UpdatedOnUtc unless
        // the caller already set CreatedOnUtc, which is kept.
        var now = DateTime.UtcNow;
        if (transaction.CreatedOnUtc == default)
            transaction.CreatedOnUtc = now;
        transaction.UpdatedOnUtc = now;

        // Normalization runs after the timestamps are set and before the write, so the stored row
        // and the caller's object hold the same truncated values.
        NormalizeTransaction(transaction);
        await _transactionRepository.InsertAsync(transaction, false);
    }

    /// <inheritdoc />
    public virtual async Task UpdateTransactionAsync(BarionTransaction transaction)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        // Only UpdatedOnUtc is refreshed; CreatedOnUtc is left as loaded.
        transaction.UpdatedOnUtc = DateTime.UtcNow;
        NormalizeTransaction(transaction);
        await _transactionRepository.UpdateAsync(transaction, false);
    }

    /// <inheritdoc />
    public virtual async Task<BarionTransaction> GetTransactionByIdAsync(int id)
    {
        // Ids of zero or below return null without a database round trip.
        if (id <= 0)
            return null;

        return await _transactionRepository.Table
            .FirstOrDefaultAsync(transaction => transaction.Id == id);
    }

    /// <inheritdoc />
    public virtual async Task<BarionTransaction> GetTransactionByStampAsync(string stamp)
    {
        if (string.IsNullOrWhiteSpace(stamp))
            return null;

        // Only the argument is trimmed; it must then equal the stored stamp exactly.
        stamp = stamp.Trim();
        return await _transactionRepository.Table
            .FirstOrDefaultAsync(transaction => transaction.Stamp == stamp);
    }

    /// <inheritdoc />
    public virtual async Task<BarionTransaction> GetTransactionByPaymentIdAsync(string paymentId)
    {
        if (string.IsNullOrWhiteSpace(paymentId))
            return null;

        paymentId = paymentId.Trim();

        // Several rows can share a payment id, so the one with the highest Id is returned.
        return await _transactionRepository.Table
            .Where(transaction => transaction.PaymentId == paymentId)
            .OrderByDescending(transaction => transaction.Id)
            .FirstOrDefaultAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<BarionTransaction>> GetTransactionsByOrderGuidAsync(Guid orderGuid)
    {
        // An empty Guid gives a new empty list, never null.
        if (orderGuid == Guid.Empty)
            return new List<BarionTransaction>();

        // Newest first; Id breaks ties between rows created at the same instant.
        return await _transactionRepository.Table
            .Where(transaction => transaction.OrderGuid == orderGuid)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<BarionTransaction>> GetTransactionsByOrderIdAsync(int orderId)
    {
        if (orderId <= 0)
            return new List<BarionTransaction>();

        return await _transactionRepository.Table
            .Where(transaction => transaction.OrderId == orderId)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<BarionTransaction> GetReusableAfterPaymentTransactionAsync(
        int customerId,
        int storeId,
        string fingerprint,
        DateTime sinceUtc)
    {
        // storeId is not validated, so zero is matched like any other store id.
        if (customerId <= 0 || string.IsNullOrWhiteSpace(fingerprint))
            return null;

        // The enum values are cast to int constants because the query compares the integer ModeId
        // and StatusId columns.
        const int mode = (int)CreateOrderMode.AfterPayment;
        const int created = (int)BarionTransactionStatus.Created;
        const int failed = (int)BarionTransactionStatus.Failed;

        // A transaction is reused if it is a waiting after-payment transaction (no order yet),
        // started recently, belonging to the same customer, store and cart fingerprint and is
        // still in a reusable state - which covers both created and failed transactions.
        return await _transactionRepository.Table
            .Where(transaction =>
                transaction.CustomerId == customerId &&
                transaction.StoreId == storeId &&
                transaction.ModeId == mode &&
                transaction.OrderId == 0 &&
                (transaction.StatusId == created ||
                    transaction.StatusId == failed) &&
                transaction.CartFingerprint == fingerprint &&
                transaction.CreatedOnUtc >= sinceUtc)
            .OrderByDescending(transaction => transaction.CreatedOnUtc)
            .ThenByDescending(transaction => transaction.Id)
            .FirstOrDefaultAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<BarionTransaction>> GetTransactionsToReconcileAsync(
        DateTime createdFromUtc,
        DateTime longFromUtc,
        DateTime toUtc,
        int maxCount)
    {
        // The filter combines three windows, all bounded above by toUtc.
        const int created = (int)BarionTransactionStatus.Created;
        const int pending = (int)BarionTransactionStatus.Pending;
        const int authorized = (int)BarionTransactionStatus.Authorized;
        const int orderFailed = (int)BarionTransactionStatus.OrderFailed;
        // The limit is copied into a local so the query compares against a plain value.
        var maxAttempts = BarionDefaults.MaxOrderAttempts;

        // Created rows qualify only from createdFromUtc onward and need a non-empty payment id.
        // Pending or authorized rows use the separate longFromUtc bound. OrderFailed rows need no
        // payment id but must have OrderAttempts below the maximum; with a maximum of 3, a row at
        // 2 attempts is picked and one at 3 is not. Rows updated longest ago come first. A
        // maxCount of zero or less falls back to ReconcileBatchSize.
        return await _transactionRepository.Table
            .Where(transaction =>
                transaction.CreatedOnUtc <= toUtc &&
                (
                    // Short tier: created transactions that already have a payment id
                    (transaction.CreatedOnUtc >= createdFromUtc &&
                        transaction.StatusId == created &&
                        transaction.PaymentId != null &&
                        transaction.PaymentId != "") ||
                    // Long tier: pending or authorized transactions
                    (transaction.CreatedOnUtc >= longFromUtc &&
                        (transaction.StatusId == pending ||
                            transaction.StatusId == authorized) &&
                        transaction.PaymentId != null &&
                        transaction.PaymentId != "") ||
                    // Short tier: order processing failed and attempts remain
                    (transaction.CreatedOnUtc >= createdFromUtc &&
                        transaction.StatusId == orderFailed &&
                        transaction.OrderAttempts < maxAttempts)))
            .OrderBy(transaction => transaction.UpdatedOnUtc)
            .ThenBy(transaction => transaction.Id)
            .Take(maxCount > 0 ? maxCount : BarionDefaults.ReconcileBatchSize)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<BarionTransaction>> GetStaleTransactionsAsync(
        DateTime createdBeforeUtc,
        int maxCount)
    {
        // Selects pending or authorized rows, whatever their payment id, created strictly before
        // the cutoff.
        const int pending = (int)BarionTransactionStatus.Pending;
        const int authorized = (int)BarionTransactionStatus.Authorized;

        // Oldest first, capped like the reconcile query, with the same fallback for a non-positive
        // maxCount.
        return await _transactionRepository.Table
            .Where(transaction =>
                (transaction.StatusId == pending ||
                    transaction.StatusId == authorized) &&
                transaction.CreatedOnUtc < createdBeforeUtc)
            .OrderBy(transaction => transaction.CreatedOnUtc)
            .ThenBy(transaction => transaction.Id)
            .Take(maxCount > 0 ? maxCount : BarionDefaults.ReconcileBatchSize)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<int> ExpireTransactionsAsync(DateTime createdBeforeUtc)
    {
        // Created and Error rows older than the cutoff become Expired.
        const int created = (int)BarionTransactionStatus.Created;
        const int error = (int)BarionTransactionStatus.Error;

        // Hard cap on how many transactions are processed in a single run
        var transactions = await _transactionRepository.Table
            .Where(transaction =>
                (transaction.StatusId == created || transaction.StatusId == error) &&
                transaction.CreatedOnUtc < createdBeforeUtc)
            .Take(500)
            .ToListAsync();

        // Entities are changed in memory and saved in one batch update; UpdatedOnUtc is read again
        // for each row, so values may differ slightly.
        foreach (var transaction in transactions)
        {
            transaction.Status = BarionTransactionStatus.Expired;
            transaction.UpdatedOnUtc = DateTime.UtcNow;
        }

        // The update is skipped when nothing matched, and the count returned is then zero; it
        // never exceeds 500 per call.
        if (transactions.Any())
            await _transactionRepository.UpdateAsync(transactions, false);

        return transactions.Count;
    }

    /// <inheritdoc />
    public virtual async Task InsertRefundAsync(BarionRefund refund)
    {
        // Mirrors InsertTransactionAsync: a caller-set CreatedOnUtc is kept, UpdatedOnUtc is set
        // to now, and fields are normalized before the insert.
        ArgumentNullException.ThrowIfNull(refund);

        var now = DateTime.UtcNow;
        if (refund.CreatedOnUtc == default)
            refund.CreatedOnUtc = now;
        refund.UpdatedOnUtc = now;

        NormalizeRefund(refund);
        await _refundRepository.InsertAsync(refund, false);
    }

    /// <inheritdoc />
    public virtual async Task UpdateRefundAsync(BarionRefund refund)
    {
        // Refreshes UpdatedOnUtc only and re-applies truncation, including the null-to-empty
        // coalescing of both ids.
        ArgumentNullException.ThrowIfNull(refund);

        refund.UpdatedOnUtc = DateTime.UtcNow;
        NormalizeRefund(refund);
        await _refundRepository.UpdateAsync(refund, false);
    }

    /// <inheritdoc />
    public virtual async Task<BarionRefund> GetRefundByIdAsync(int id)
    {
        // Non-positive ids return null without querying.
        if (id <= 0)
            return null;

        return await _refundRepository.Table
            .FirstOrDefaultAsync(refund => refund.Id == id);
    }

    /// <inheritdoc />
    public virtual async Task<IList<BarionRefund>> GetRefundsByOrderIdAsync(int orderId)
    {
        // Returns an empty list for non-positive order ids; otherwise newest first with Id as
        // tiebreaker.
        if (orderId <= 0)
            return new List<BarionRefund>();

        return await _refundRepository.Table
            .Where(refund => refund.OrderId == orderId)
            .OrderByDescending(refund => refund.CreatedOnUtc)
            .ThenByDescending(refund => refund.Id)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<BarionRefund>> GetRefundsByTransactionIdAsync(int transactionId)
    {
        // Same guard and ordering as the order-id lookup, filtered on the parent transaction's Id.
        if (transactionId <= 0)
            return new List<BarionRefund>();

        return await _refundRepository.Table
            .Where(refund => refund.TransactionId == transactionId)
            .OrderByDescending(refund => refund.CreatedOnUtc)
            .ThenByDescending(refund => refund.Id)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<BarionRefund>> GetRefundsByPaymentIdAsync(string paymentId)
    {
        // The trimmed argument is compared exactly with the stored value; blank input gives an
        // empty list.
        if (string.IsNullOrWhiteSpace(paymentId))
            return new List<BarionRefund>();

        paymentId = paymentId.Trim();

        return await _refundRepository.Table
            .Where(refund => refund.PaymentId == paymentId)
            .OrderByDescending(refund => refund.CreatedOnUtc)
            .ThenByDescending(refund => refund.Id)
            .ToListAsync();
    }

    /// <inheritdoc />
    public virtual async Task<IList<BarionRefund>> GetUnknownRefundsAsync(
        DateTime fromUtc,
        DateTime toUtc,
        int maxCount)
    {
        // Refunds still Unknown or Requested are selected for follow-up.
        const int unknown = (int)BarionRefundStatus.Unknown;
        const int requested = (int)BarionRefundStatus.Requested;

        // Both ends of the creation window are inclusive. Results run oldest first, capped by
        // maxCount or, when that is not positive, by ReconcileBatchSize.
        return await _refundRepository.Table
            .Where(refund =>
                (refund.StatusId == unknown || refund.StatusId == requested) &&
                refund.CreatedOnUtc >= fromUtc &&
                refund.CreatedOnUtc <= toUtc)
            .OrderBy(refund => refund.CreatedOnUtc)
            .ThenBy(refund => refund.Id)
            .Take(maxCount > 0 ? maxCount : BarionDefaults.ReconcileBatchSize)
            .ToListAsync();
    }
}
