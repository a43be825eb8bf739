/*
 * Turns a cart snapshot into Barion payment items whose totals add up to the amount to charge.
 * Build converts each line and each extra (untracked costs, discounts, shipping, payment fee, gift
 * cards, reward points) at the given rate. It rounds every amount to the currency's precision
 * through BarionMoney. It then closes the gap to the target total with one rounding or adjustment
 * item. BuildSummary instead collapses the order into a single item, and Sum totals any item list.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;

namespace MelveVo.Plugin.Payments.BarionPayment.Helpers;

public static class BarionItemBuilder
{
    public const string RoundingName = "Rounding";
    public const string AdjustmentName = "Other adjustments";
    public const string SummaryUnit = "order";

    private static string I(long value) => value.ToString(CultureInfo.InvariantCulture);

    private static BarionItem NewItem(string name, string description, decimal quantity, string unit,
        decimal unitPrice, decimal itemTotal, string? sku = null)
    {
        // A blank name becomes "Item", a blank description reuses the name, a blank unit becomes
        // "db", and a non-positive quantity becomes 1. Only the SKU can end up null.
        var safeName = BarionTextHelper.Truncate(name, BarionDefaults.ItemNameMaxLength) ?? "Item";

        return new BarionItem
        {
            Name = safeName,
            Description = BarionTextHelper.Truncate(description, BarionDefaults.ItemDescriptionMaxLength) ?? safeName,
            Quantity = quantity <= 0 ? 1m : quantity,
            Unit = BarionTextHelper.Truncate(unit, BarionDefaults.ItemUnitMaxLength) ?? "db",
            UnitPrice = unitPrice,
            ItemTotal = itemTotal,
            SKU = BarionTextHelper.Truncate(sku, BarionDefaults.ItemSkuMaxLength),
        };
    }

    private static BarionItem Adjustment(string name, decimal amount, string unit)
        => NewItem(name, name, 1m, unit, amount, amount);

    public static List<BarionItem> Build(BarionCartSnapshot snapshot, decimal rate, string currency, decimal targetTotal,
        string unitText, out decimal rounding)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // A zero or negative rate is treated as 1, meaning no conversion.
        if (rate <= 0) rate = 1m;

        currency = string.IsNullOrWhiteSpace(currency) ? "HUF" : currency.Trim().ToUpperInvariant();
        unitText = string.IsNullOrWhiteSpace(unitText) ? SummaryUnit : unitText.Trim();

        var tolerance = BarionMoney.Tolerance(currency);
        var items = new List<BarionItem>();
        var snapshotLinesTotal = 0m;

        foreach (var line in snapshot.Items ?? [])
        {
            if (line == null) continue;

            var quantity = line.Quantity < 1 ? 1 : line.Quantity;
            var name = string.IsNullOrWhiteSpace(line.Name) ? "Items #" + I(line.ProductId) : line.Name.Trim();
            var unitPrice = BarionMoney.Round(line.UnitPriceInclTax * rate, currency);
            var total = BarionMoney.Round(line.PriceInclTax * rate, currency);

            // If the rounded unit price times the quantity differs from the rounded line total by
            // more than one tolerance step per piece, the line is sent as one averaged item.
            // Example in a two-decimal currency: 3 pieces at 3.00 against a total of 10.00 differ
            // by 1.00, which is more than 0.03. The result is a single "3× name" item at 10.00.
            if (Math.Abs(unitPrice * quantity - total) > quantity * tolerance)
            {
                var averaged = I(quantity) + "× " + name;
                items.Add(NewItem(averaged, averaged, 1m, unitText, total, total, line.Sku));
            }
            else
            {
                items.Add(NewItem(name, name, quantity, unitText, unitPrice, total, line.Sku));
            }

            // Adds the unconverted store-currency price so the sum can be compared with the
            // snapshot subtotal below.
            snapshotLinesTotal += line.PriceInclTax;
        }

        var untracked = snapshot.SubTotalInclTax - snapshotLinesTotal;

        // Any part of the subtotal that the lines do not cover, if above half a cent, becomes an
        // "Other costs" item.
        if (untracked > 0.005m)
            items.Add(Adjustment("Other costs", BarionMoney.Round(untracked * rate, currency), unitText));

        if (snapshot.SubTotalDiscountInclTax > 0)
            items.Add(Adjustment("Discount", -BarionMoney.Round(snapshot.SubTotalDiscountInclTax * rate, currency), unitText));

        if (snapshot.ShippingInclTax > 0)
            items.Add(Adjustment(string.IsNullOrWhiteSpace(snapshot.ShippingMethod) ? "Shipping costs" : snapshot.ShippingMethod,
                Math.Max(0m, BarionMoney.Round(snapshot.ShippingInclTax * rate, currency)), unitText));

        if (snapshot.PaymentFeeInclTax > 0)
            items.Add(Adjustment("Payment fee", BarionMoney.Round(snapshot.PaymentFeeInclTax * rate, currency), unitText));

        if (snapshot.OrderDiscount > 0)
            items.Add(Adjustment("Os Discount", -BarionMoney.Round(snapshot.OrderDiscount * rate, currency), unitText));

        foreach (var amount in snapshot.GiftCards ?? [])
        {
            if (amount > 0)
                items.Add(Adjustment("Gift card", -BarionMoney.Round(amount * rate, currency), unitText));
        }

        if (snapshot.RewardPointsAmount > 0)
            items.Add(Adjustment("Reward points", -BarionMoney.Round(snapshot.RewardPointsAmount * rate, currency), unitText));

        // The out value is the rounded target minus the items built so far. Every item is already
        // rounded, so adding this difference as an item makes Sum(items) equal the rounded target.
        rounding = BarionMoney.Round(targetTotal, currency) - Sum(items);

        if (rounding != 0m)
        {
            var pieces = items.Sum(i => i.Quantity);
            // A gap of at most one tolerance step per piece is named Rounding; anything larger is
            // named Other adjustments. Pieces are the summed quantities of all items, adjustments
            // included. Example: a gap of -2 over 5 pieces with tolerance 1 gives Rounding.
            var name = Math.Abs(rounding) <= Math.Max(pieces, 1m) * tolerance ? RoundingName : AdjustmentName;
            items.Add(Adjustment(name, rounding, unitText));
        }

        return items;
    }

    /// <param name="name">A tétel neve (pl. "Rendelés #598").</param>
    /// <param name="total">A rendelés végösszege az áruházpénznemben.</param>
    /// <param name="currency">Az áruház pénznem kódja.</param>
    public static List<BarionItem> BuildSummary(string name, decimal total, string currency)
    {
        var amount = BarionMoney.Round(total, currency);

        // Yields a single item with quantity 1 and unit "order", priced at the rounded total.
        return [NewItem(name, name, 1m, SummaryUnit, amount, amount)];
    }

    /// <summary>
    /// A Barion-dokumentáció szerint a tételek összesítése a teljes fizetendő összeget kell
    /// tartalmazza; a különbség a pozitív vagy negatív <see cref="RoundingName"/>-tétel.
    /// </summary>
    public static decimal Sum(IEnumerable<BarionItem> items)
        => items?.Where(i => i != null).Sum(i => i.ItemTotal) ?? 0m;
}
