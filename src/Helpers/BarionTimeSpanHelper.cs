/*
 * Builds and checks Barion time spans in dd:hh:mm:ss form.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.BarionPayment.Domain;

namespace MelveVo.Plugin.Payments.BarionPayment.Helpers;

public static class BarionTimeSpanHelper
{
    private static readonly Regex TimeSpanRegex = new(
        BarionDefaults.TimeSpanPattern,
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Values below 1 are raised to 1: FromMinutes(90) gives "00:01:30:00" and FromDays(0) gives
    /// "01:00:00:00".
    /// </summary>
    public static string FromMinutes(int minutes) => Format(TimeSpan.FromMinutes(Math.Max(minutes, 1)));

    public static string FromDays(int days) => Format(TimeSpan.FromDays(Math.Max(days, 1)));

    public static string Format(TimeSpan value)
        => string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}:{3:00}", value.Days, value.Hours, value.Minutes, value.Seconds);

    public static TimeSpan? Parse(string? value)
    {
        // Requires both a pattern match and an exact parse with TimeSpanFormat. Parse trims first,
        // while IsValid tests the value untrimmed.
        if (string.IsNullOrWhiteSpace(value) || !TimeSpanRegex.IsMatch(value.Trim()))
            return null;

        return TimeSpan.TryParseExact(value.Trim(), BarionDefaults.TimeSpanFormat, CultureInfo.InvariantCulture, out var span)
            ? span
            : null;
    }

    public static bool IsValid(string? value) => !string.IsNullOrWhiteSpace(value) && TimeSpanRegex.IsMatch(value);

    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
}
