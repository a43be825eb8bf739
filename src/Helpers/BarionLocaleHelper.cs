/*
 * Maps a store language culture to a Barion locale code, falling back to the default locale.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;

namespace MelveVo.Plugin.Payments.BarionPayment.Helpers;

public static class BarionLocaleHelper
{
    private static readonly Dictionary<string, string> Map = new(StringComparer.OrdinalIgnoreCase)
    {
        ["de"] = "de-DE",
        ["en"] = "en-US",
        ["cs"] = "cs-CZ",
        ["hr"] = "hr-HR",
        ["fr"] = "fr-FR",
        ["hu"] = "hu-HU",
        ["it"] = "it-IT",
        ["pl"] = "pl-PL",
        ["ro"] = "ro-RO",
        ["ru"] = "ru-RU",
        ["sk"] = "sk-SK",
        ["sl"] = "sl-SI",
        ["sq"] = "sq-AL",
        ["sr"] = "sr-Latn-RS",
        ["tr"] = "tr-TR",
        ["vi"] = "vi-VN",
    };

    public static string ToLocale(string? languageCulture)
    {
        var culture = (languageCulture ?? "").Trim();

        if (culture.Length < 2) return BarionDefaults.DefaultLocale;

        // Only the language part before the first '-' or '_' counts, matched case-insensitively.
        // "hu_HU" and "HU-hu" both give "hu-HU". Unknown languages such as "pt-BR", and inputs
        // under two characters, give the default.
        var language = culture.Split(['-', '_'], StringSplitOptions.RemoveEmptyEntries)[0];

        return Map.TryGetValue(language, out var locale) ? locale : BarionDefaults.DefaultLocale;
    }
}
