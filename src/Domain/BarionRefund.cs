using System;
using Nop.Core;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain;

/// <summary>
/// One refund of a Barion payment, linked to the transaction it was paid from.
/// </summary>
public class BarionRefund : BaseEntity
{
    public int TransactionId { get; set; }

    public int OrderId { get; set; }

    public int StoreId { get; set; }

    public string PaymentId { get; set; }

    /// <summary>
    /// The TransactionId of the payment this refunds.
    /// </summary>
    public string ShopTransactionId { get; set; }

    public string RefundTransactionId { get; set; }

    /// <summary>
    /// What left Barion, in the refunded transaction's own currency.
    /// </summary>
    public decimal Amount { get; set; }

    public string CurrencyCode { get; set; }

    /// <summary>
    /// The same amount in the store's primary currency.
    /// </summary>
    public decimal AmountPrimary { get; set; }

    public bool Automatic { get; set; }

    public bool Booked { get; set; }

    public int StatusId { get; set; }

    /// <summary>
    /// A note for the order: the refund id, or why it stopped short.
    /// </summary>
    public string Message { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public BarionRefundStatus Status { get => (BarionRefundStatus)StatusId; set => StatusId = (int)value; }
}
