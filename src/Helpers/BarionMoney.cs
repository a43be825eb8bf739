/*
 * Holds the currency precision rules for Barion amounts. Codes in the zero-decimal set get whole
 * units and every other code gets two decimals. Codes are trimmed and upper-cased before lookup.
 */
using System.Globalization;
using MelveVo.Plugin.Payments.BarionPayment.Domain;

namespace MelveVo.Plugin.Payments.BarionPayment.Helpers;

public static class BarionMoney
{
    private static string Norm(string? currencyCode) => (currencyCode ?? "").Trim().ToUpperInvariant();

    public static int Decimals(string? currencyCode)
        => BarionDefaults.ZeroDecimalCurrencies.Contains(Norm(currencyCode)) ? 0 : 2;

    public static decimal Round(decimal amount, string? currencyCode)
        => decimal.Round(amount, Decimals(currencyCode), MidpointRounding.AwayFromZero);

    /// <summary>
    /// One smallest unit: 1 for zero-decimal codes, otherwise 0.01.
    /// </summary>
    public static decimal Tolerance(string? currencyCode) => Decimals(currencyCode) == 0 ? 1m : 0.01m;

    public static string Format(decimal amount, string? currencyCode)
    {
        var value = Round(amount, currencyCode).ToString(Decimals(currencyCode) == 0 ? "0" : "0.00", CultureInfo.InvariantCulture);
        var code = Norm(currencyCode);
        // A blank code returns only the number, formatted with two decimals.
        return code.Length == 0 ? value : value + " " + code;
    }

    public static bool IsSupported(string? currencyCode)
        => BarionDefaults.SupportedCurrencies.Contains(Norm(currencyCode));
}
