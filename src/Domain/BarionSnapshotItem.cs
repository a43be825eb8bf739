/*
 * One snapshot cart line: reference, product id, SKU, name, quantity, tax-inclusive unit and line
 * prices, and the tax-exclusive line price.
 */
namespace MelveVo.Plugin.Payments.BarionPayment.Domain;

public class BarionSnapshotItem
{
    public int Reference { get; set; }
    public int ProductId { get; set; }
    public string Sku { get; set; }
    public string Name { get; set; }
    public int Quantity { get; set; }
    public decimal UnitPriceInclTax { get; set; }
    public decimal PriceInclTax { get; set; }
    public decimal PriceExclTax { get; set; }
}
