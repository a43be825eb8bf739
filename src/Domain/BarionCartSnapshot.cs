/*
 * Plain holder of a cart's lines, gift card amounts, shipping choice and totals, mostly given both
 * including and excluding tax; it has no behaviour of its own.
 */
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain;

public class BarionCartSnapshot
{
    public bool IsCart { get; set; }
    public string Label { get; set; }
    /// <summary>
    /// Items and GiftCards start as empty lists, so a freshly built snapshot holds no null
    /// collections.
    /// </summary>
    public List<BarionSnapshotItem> Items { get; set; } = new List<BarionSnapshotItem>();
    /// <summary>
    /// Gift cards are kept as bare amounts, one decimal per card.
    /// </summary>
    public List<decimal> GiftCards { get; set; } = new List<decimal>();
    public decimal SubTotalInclTax { get; set; }
    public decimal SubTotalExclTax { get; set; }
    public decimal SubTotalDiscountInclTax { get; set; }
    public decimal SubTotalDiscountExclTax { get; set; }
    public decimal ShippingInclTax { get; set; }
    public decimal ShippingExclTax { get; set; }
    public string ShippingMethod { get; set; }
    public bool PickupInStore { get; set; }
    public decimal PaymentFeeInclTax { get; set; }
    public decimal PaymentFeeExclTax { get; set; }
    public decimal OrderDiscount { get; set; }
    public decimal RewardPointsAmount { get; set; }
    public decimal OrderTotal { get; set; }
    public int LanguageId { get; set; }

    public BarionCartSnapshot()
    {
    }
}
