/*
 * Cleans up text for Barion request fields. It trims and truncates, picks a usable email, and
 * normalizes phone numbers, card-holder names, descriptions, GUIDs and idempotency keys. It also
 * masks secrets and checks public URLs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Payments.BarionPayment.Helpers;

public static class BarionTextHelper
{
    public const string DefaultLabel = "Order";

    private static readonly Regex PixelIdRegex = new(
        BarionDefaults.PixelIdPattern,
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static string? Truncate(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;

        value = value.Trim();

        // Trims, cuts to maxLength, then trims again. Blank input returns null, so callers can
        // fall back with ??.
        return value.Length <= maxLength ? value : value[..maxLength].TrimEnd();
    }

    /// <summary>
    /// Returns the first candidate that is non-empty after trimming, no longer than
    /// PayerHintMaxLength and accepted by CommonHelper.IsValidEmail. Returns null if none
    /// qualifies.
    /// </summary>
    public static string? PickEmail(params string?[] candidates)
    {
        foreach (var candidate in candidates ?? [])
        {
            var email = candidate?.Trim();

            if (string.IsNullOrEmpty(email)) continue;
            if (email.Length > BarionDefaults.PayerHintMaxLength) continue;
            if (!CommonHelper.IsValidEmail(email)) continue;

            return email;
        }

        return null;
    }

    public static string? PhoneDigits(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone)) return null;

        // Keeps ASCII digits and strips leading zeros: "+36 (20) 123-4567" gives "36201234567".
        // Returns null when nothing is left or the result exceeds PhoneMaxLength.
        var digits = new string(phone.Where(char.IsAsciiDigit).ToArray()).TrimStart('0');

        return digits.Length == 0 || digits.Length > BarionDefaults.PhoneMaxLength ? null : digits;
    }

    public static string? CardHolderName(string? firstName, string? lastName)
    {
        // Name parts shorter than CardHolderNameMin are dropped before joining. The joined name
        // must fall between the min and max lengths, or null is returned.
        var name = string.Join(" ", new[] { firstName, lastName }
            .Select(p => (p ?? "").Trim())
            .Where(p => p.Length >= BarionDefaults.CardHolderNameMin));

        return name.Length < BarionDefaults.CardHolderNameMin || name.Length > BarionDefaults.CardHolderNameMax
            ? null
            : name;
    }

    /// <summary>
    /// The plugin's <c>Comment</c> setting may contain the <c>{orderNumber}</c> variable.
    /// </summary>
    public static string? Description(string? template, string? orderNumber)
    {
        // A blank template uses the default comment. The order-number token is replaced
        // case-insensitively, and a null number inserts nothing.
        var text = (string.IsNullOrWhiteSpace(template) ? BarionDefaults.DefaultPaymentComment : template)
            .Replace(BarionDefaults.OrderNumberToken, orderNumber ?? "", StringComparison.OrdinalIgnoreCase);

        // If the result is blank, falls back to "Order #" plus the number.
        return Truncate(text, BarionDefaults.CommentMaxLength) ?? Truncate($"Order #{orderNumber}", BarionDefaults.CommentMaxLength);
    }

    public static string ErrorText(string? title, string? description)
    {
        title = title?.Trim();
        description = description?.Trim();

        if (string.IsNullOrEmpty(title)) return description ?? "";
        if (string.IsNullOrEmpty(description)) return title;

        // Avoids repeating the title. Title "Invalid" with "Card declined" gives "Invalid: Card
        // declined", but "Invalid amount" already starts with the title and is returned as is.
        return description.StartsWith(title, StringComparison.OrdinalIgnoreCase) ? description : title + ": " + description;
    }

    public static string? NormalizeGuid(string? value)
        => Guid.TryParse(value?.Trim(), out var guid) ? guid.ToString("D") : null;

    public static string? IdempotencyKey(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;

        key = key.Trim();

        // A GUID key is normalized to D format. Any other text is hashed with MD5 into a GUID, so
        // the same text maps to the same key.
        return Guid.TryParse(key, out var guid) ? guid.ToString("D") : new Guid(MD5.HashData(Encoding.UTF8.GetBytes(key))).ToString("D");
    }

    public static bool SameGuid(string? a, string? b)
    {
        var x = NormalizeGuid(a);
        // Both values must parse as GUIDs, so two unparsable values compare as different.
        return x != null && x == NormalizeGuid(b);
    }

    public static bool IsPixelId(string? value) => !string.IsNullOrWhiteSpace(value) && PixelIdRegex.IsMatch(value.Trim());

    public static string Mask(string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return "";

        secret = secret.Trim();

        // Keeps two characters at each end: "abcdefgh" becomes "ab…gh". Six or fewer characters
        // show only "…".
        return secret.Length <= 6 ? "…" : secret[..2] + "…" + secret[^2..];
    }

    public static bool IsPublicUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return false;

        // Brackets are trimmed so IPv6 hosts compare as bare addresses. Loopback, localhost and
        // unspecified hosts are rejected, as are schemes other than HTTP(S).
        var host = uri.Host.Trim('[', ']');
        return !uri.IsLoopback
            && !string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(host, "0.0.0.0", StringComparison.Ordinal)
            && !string.Equals(host, "::", StringComparison.Ordinal);
    }

    public static string Last4(string? value)
    {
        var pan = new string((value ?? "").Where(char.IsAsciiDigit).ToArray());

        // Keeps digits only, then the last four: "4111 1111 1111 1234" gives "1234". Shorter digit
        // strings come back whole.
        return pan.Length > 4 ? pan[^4..] : pan;
    }
}
