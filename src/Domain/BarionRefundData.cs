using System;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain;

/// <summary>
/// One refund transaction as the gateway lists it.
/// </summary>
public class BarionRefundData
{
    public string TransactionId { get; set; }

    public decimal Total { get; set; }

    public string Status { get; set; }

    public string TransactionType { get; set; }

    public DateTime? TransactionTimeUtc { get; set; }
}
