using System;
using Nop.Core;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain;

/// <summary>
/// The remembered side of every Barion payment: what was asked for, what Barion answered, and how far
/// its confirmation got.
/// </summary>
public partial class BarionTransaction : BaseEntity
{
    public int StoreId { get; set; }

    public int CustomerId { get; set; }

    public Guid OrderGuid { get; set; }

    /// <summary>
    /// Set once the order exists – while the cart stands the transaction has none.
    /// </summary>
    public int OrderId { get; set; }

    public int ModeId { get; set; }

    /// <summary>
    /// The POSTransactionId (Stamp) sent, the key that ties the gateway's callbacks back here.
    /// </summary>
    public string Stamp { get; set; }

    public string OrderNumber { get; set; }

    public string PaymentId { get; set; }

    /// <summary>
    /// The Barion transaction behind the payment.
    /// </summary>
    public string TransactionId { get; set; }

    public string GatewayUrl { get; set; }

    /// <summary>
    /// What was asked for.
    /// </summary>
    public decimal Amount { get; set; }

    public string CurrencyCode { get; set; }

    public decimal CurrencyRate { get; set; }

    public decimal OrderTotal { get; set; }

    public int PaymentTypeId { get; set; }

    public int StatusId { get; set; }

    /// <summary>
    /// The raw Barion status, the gateway's own words next to the local state.
    /// </summary>
    public string BarionStatus { get; set; }

    public string ShopTransactionStatus { get; set; }

    /// <summary>
    /// How the buyer paid.
    /// </summary>
    public string FundingSource { get; set; }

    public string FundingText { get; set; }

    public int ItemsModeId { get; set; }

    /// <summary>
    /// The cart as it stood.
    /// </summary>
    public string CartFingerprint { get; set; }

    public int LanguageId { get; set; }

    public int CurrencyId { get; set; }

    /// <summary>
    /// How often a shopper came back to the confirmation.
    /// </summary>
    public int OrderAttempts { get; set; }

    public bool IsTest { get; set; }

    /// <summary>
    /// Until when the buyer may pay, from the gateway's own ValidUntil.
    /// </summary>
    public DateTime? ExpiresOnUtc { get; set; }

    /// <summary>
    /// Until when an Authorized payment has to be captured or cancelled.
    /// </summary>
    public DateTime? HoldUntilUtc { get; set; }

    /// <summary>
    /// Why the last answer was shaped the way it was.
    /// </summary>
    public string Note { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public DateTime? PaidOnUtc { get; set; }

    public BarionTransactionStatus Status { get => (BarionTransactionStatus)StatusId; set => StatusId = (int)value; }

    public CreateOrderMode Mode { get => (CreateOrderMode)ModeId; set => ModeId = (int)value; }

    public BarionPaymentType PaymentType { get => (BarionPaymentType)PaymentTypeId; set => PaymentTypeId = (int)value; }

    public BarionItemsMode ItemsMode { get => (BarionItemsMode)ItemsModeId; set => ItemsModeId = (int)value; }
}
