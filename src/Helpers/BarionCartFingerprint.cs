/*
 * Reduces the price-relevant contents of a cart to a 32-character uppercase hex MD5 string. The
 * items are sorted by product id and then by attributes, so the order of the cart lines doesn't
 * change the hash. Every value is formatted with the invariant culture, and the total keeps at
 * most four decimals.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.BarionPayment.Helpers;

/// <summary>
/// A short hash of everything that makes up the price of a cart, to tell whether it changed.
/// </summary>
public static class BarionCartFingerprint
{
    public record Item(int ProductId, string AttributesXml, int Quantity, decimal CustomerEnteredPrice,
        DateTime? RentalStartDateUtc, DateTime? RentalEndDateUtc);

    public static string Compute(IEnumerable<Item> items, string checkoutAttributes, string shippingMethod, string pickupPoint,
        int? billingAddressId, int? shippingAddressId, string discountAndGift, bool useRewardPoints, decimal orderTotal, string currencyCode)
    {
        var text = new StringBuilder();
        // OrderBy is stable, so lines with the same product and attributes keep their input order.
        foreach (var item in items.OrderBy(i => i.ProductId).ThenBy(i => i.AttributesXml, StringComparer.Ordinal))
            text.Append(CultureInfo.InvariantCulture, $"{item.ProductId}|{item.AttributesXml}|{item.Quantity}|{item.CustomerEnteredPrice}|{item.RentalStartDateUtc:O}|{item.RentalEndDateUtc:O}\n");
        // The total is written as 12.5 for both 12.50 and 12.5000, and as 12.3457 for 12.34567.
        // The currency is trimmed and uppercased, and a null currency becomes empty.
        text.Append(CultureInfo.InvariantCulture,
            $"{checkoutAttributes}\n{shippingMethod}\n{pickupPoint}\n{billingAddressId}\n{shippingAddressId}\n{discountAndGift}\n{useRewardPoints}\n{orderTotal:0.####}\n{currencyCode?.Trim().ToUpperInvariant()}");

        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }
}
