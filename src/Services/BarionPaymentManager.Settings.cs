/*
 * Loads a store's settings, checks and builds gateway credentials, tests the connection, and works
 * out the amount and currency to charge for a cart or a placed order. Charges stay in the primary
 * currency unless multi-currency is enabled and a different working or customer currency applies.
 * Every amount goes through RoundMoneyAsync after any conversion. The file also builds the stamp
 * and short reference stored on a transaction, maps the payment type to request text, and turns
 * the configured funding sources into the list a start request carries.
 */
using System.Globalization;
using System.Security.Cryptography;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager : IBarionPaymentManager
{
    public virtual async Task<BarionPaymentSettings> LoadSettingsAsync(int storeId)
    {
        return await _settingService.LoadSettingAsync<BarionPaymentSettings>(storeId);
    }

    /// <summary>
    /// Returns true only when the trimmed POS key parses as a GUID and the trimmed payee is
    /// non-empty, no longer than BarionDefaults.PayerHintMaxLength and passes the email check. Null
    /// settings become empty strings, so GUID parsing fails and the result is false.
    /// </summary>
    public virtual bool HasCredentials(BarionPaymentSettings settings)
    {
        string payee = (settings?.Payee ?? "").Trim();

        return Guid.TryParse((settings?.PosKey ?? "").Trim(), out _)
            && payee.Length > 0 && payee.Length <= BarionDefaults.PayerHintMaxLength
            && CommonHelper.IsValidEmail(payee);
    }

    /// <summary>
    /// Never returns null: null settings give an empty key, an empty payee and test mode off, and
    /// both strings are trimmed the same way HasCredentials checks them.
    /// </summary>
    public virtual BarionCredentials GetCredentials(BarionPaymentSettings settings) => new(
        (settings?.PosKey ?? "").Trim(), (settings?.Payee ?? "").Trim(), settings?.TestMode ?? false);

    /// <summary>
    /// After the gateway has assigned a PaymentId, the transaction's own IsTest wins over the
    /// current TestMode setting, so later calls reach the environment where the payment was created
    /// even if the setting has changed since.
    /// </summary>
    private BarionCredentials GetBarionCredentials(BarionPaymentSettings settings, BarionTransaction transaction)
    {
        var credentials = GetCredentials(settings);
        if (transaction == null || string.IsNullOrWhiteSpace(transaction.PaymentId))
        {
            return credentials;
        }

        return credentials with { TestMode = transaction.IsTest };
    }

    public virtual string GetCallbackUrl() => GetStoreLocation() + BarionDefaults.CallbackRoute;

    public virtual bool IsPublicUrl(string url) => BarionTextHelper.IsPublicUrl(url);

    /// <summary>
    /// Asks for the state of a random new GUID, which cannot match a real payment. A null state is
    /// reported as "reachable" and a non-null one as "credentials OK". Unauthorized, transport,
    /// route-not-found and rate-limit errors, and any non-gateway exception, propagate to the
    /// caller. Other gateway errors still prove the host answered and are reported as their error
    /// code, or as "status 400" style text when no code is given.
    /// </summary>
    public virtual async Task<string> TestConnectionAsync(BarionCredentials credentials)
    {
        string host = new Uri(credentials.ApiBaseUrl).Host;
        try
        {
            var state = await _barionApiClient.GetPaymentStateAsync(credentials, Guid.NewGuid().ToString("D"), false);
            return $"{host} · {(state == null ? "reachable" : "credentials OK")}";
        }
        catch (BarionException exception) when (!exception.IsUnauthorized && !exception.IsTransport && !exception.IsRouteNotFound && !exception.IsRateLimited)
        {
            return $"{host} · {(string.IsNullOrWhiteSpace(exception.ErrorCode) ? "status " + exception.Status.ToString(CultureInfo.InvariantCulture) : exception.ErrorCode)}";
        }
    }

    public virtual bool IsSupportedCurrency(string currencyCode) => BarionMoney.IsSupported(currencyCode);

    /// <summary>
    /// The working currency replaces the primary one only when multi-currency is on and a working
    /// currency exists. The code is trimmed and upper-cased, and it is an empty string when no
    /// currency resolves.
    /// </summary>
    public virtual async Task<string> GetChargeCurrencyCodeAsync(BarionPaymentSettings settings)
    {
        var currency = await GetPrimaryCurrencyAsync();
        if (settings?.SupportMultiCurrency == true)
        {
            var working = await _workContext.GetWorkingCurrencyAsync();
            if (working != null)
            {
                currency = working;
            }
        }

        return (currency?.CurrencyCode ?? "").Trim().ToUpperInvariant();
    }

    /// <summary>
    /// With multi-currency off, or when the working currency is the primary one, the total passes
    /// through with rate 1. Otherwise rate = working.Rate / primary.Rate: primary 1 and working
    /// 0.0025 give 0.0025. A primary rate of zero keeps rate 1. The amount comes from the currency
    /// service's conversion rather than rate × total, and is then rounded in the charged currency.
    /// A missing primary currency throws.
    /// </summary>
    public virtual async Task<(decimal Amount, Currency Currency, decimal ExchangeRate)> GetCartChargeAsync(decimal orderTotalPrimary, BarionPaymentSettings settings)
    {
        var primary = await GetPrimaryCurrencyAsync()
            ?? throw new NopException("Primary currency not configured.");

        var currency = primary;
        decimal rate = 1m;
        decimal amount = orderTotalPrimary;
        if (settings?.SupportMultiCurrency == true)
        {
            var working = await _workContext.GetWorkingCurrencyAsync();
            if (working != null && working.Id != primary.Id)
            {
                currency = working;
                rate = primary.Rate > 0 ? working.Rate / primary.Rate : 1m;
                amount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(orderTotalPrimary, working);
            }
        }

        amount = await RoundMoneyAsync(amount, currency, currency.CurrencyCode);

        return (amount, currency, rate);
    }

    /// <summary>
    /// Uses the rate frozen on the order rather than current rates: 10000 × 0.0025 = 25 in the
    /// customer currency. A zero or negative order rate becomes 1. If the store no longer knows the
    /// customer currency code, rounding uses the primary currency object, but the charged code
    /// stays the customer's.
    /// </summary>
    public virtual async Task<(decimal Amount, string Currency, decimal ExchangeRate)> GetOrderAmountAsync(Order order, BarionPaymentSettings settings)
    {
        ArgumentNullException.ThrowIfNull(order);

        var currency = await GetPrimaryCurrencyAsync();
        var primary = currency ?? throw new NopException("Primary currency not configured.");
        currency = primary;
        string currencyCode = primary.CurrencyCode;
        decimal rate = 1m;
        decimal amount = order.OrderTotal;

        if (settings?.SupportMultiCurrency == true
            && !string.IsNullOrWhiteSpace(order.CustomerCurrencyCode)
            && !SameText(order.CustomerCurrencyCode, primary.CurrencyCode))
        {
            currency = await _currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode) ?? primary;
            currencyCode = order.CustomerCurrencyCode;
            rate = order.CurrencyRate > 0 ? order.CurrencyRate : 1m;
            amount = order.OrderTotal * rate;
        }

        currencyCode = (currencyCode ?? "").Trim().ToUpperInvariant();
        amount = await RoundMoneyAsync(amount, currency, currencyCode);

        if (_showDebugInfo)
        {
            await LogMessageAsync($"Rate: OrderId={order.Id}, Primary={order.OrderTotal}, CustomerCurrency={order.CustomerCurrencyCode}, OrderRate={order.CurrencyRate}, MultiCurrency={settings?.SupportMultiCurrency}, Charge={BarionMoney.Format(amount, currencyCode)}, Rate={rate}");
        }

        // A non-null message means the amount or currency is not acceptable. It is thrown so no
        // payment is started for the order.
        string problem = await ValidateTransactionAsync(amount, currencyCode);
        if (problem != null)
        {
            throw new NopException(problem);
        }

        return (amount, currencyCode, rate);
    }

    /// <summary>
    /// A 36-character order GUID, a hyphen and a 36-character random GUID make 73 characters.
    /// Cutting to 41 keeps the full order GUID, the hyphen and the first 4 hex digits of the random
    /// GUID, so stamps for one order differ only in those 4 digits.
    /// </summary>
    private static string NewStamp(Guid orderGuid)
    {
        return (orderGuid.ToString("D") + "-" + Guid.NewGuid().ToString("D")).Substring(0, 41);
    }

    /// <summary>
    /// Takes the first 8 hex digits of the order GUID without hyphens, upper-cased, as the short
    /// order number sent to the gateway.
    /// </summary>
    private static string ReferenceId(Guid orderGuid)
    {
        return orderGuid.ToString("N")[..8].ToUpperInvariant();
    }

    /// <summary>
    /// Any value other than reservation or delayed capture, including undefined enum values, maps
    /// to "Immediate".
    /// </summary>
    private static string MapPaymentType(BarionPaymentType paymentType) => paymentType switch
    {
        BarionPaymentType.Reservation => "Reservation",
        BarionPaymentType.DelayedCapture => "DelayedCapture",
        _ => "Immediate",
    };

    /// <summary>
    /// Delayed capture always gets bank card alone, whatever is configured. For after-payment
    /// flows, bank transfer is removed, and an empty result falls back to every known source except
    /// bank transfer. Otherwise an empty configuration yields the single "all" source.
    /// </summary>
    public static List<string> GetFundingSources(string configured, BarionPaymentType paymentType, bool afterPayment)
    {
        if (paymentType == BarionPaymentType.DelayedCapture)
        {
            return [BarionDefaults.FundingSourceBankCard];
        }

        var sources = ParseFundingSources(configured);

        if (afterPayment)
        {
            if (!sources.Any()) sources = [.. BarionDefaults.FundingSourceValues];
            sources = [.. sources.Where(s => !string.Equals(s, BarionDefaults.FundingSourceBankTransfer, StringComparison.OrdinalIgnoreCase))];
            if (!sources.Any()) sources = [.. BarionDefaults.FundingSourceValues.Where(s => !string.Equals(s, BarionDefaults.FundingSourceBankTransfer, StringComparison.OrdinalIgnoreCase))];
            return sources;
        }

        if (!sources.Any())
        {
            return [BarionDefaults.FundingSourceAll];
        }

        return sources;
    }

    public static List<string> ParseFundingSources(string configured)
    {
        // Keeps only known names, compared case-insensitively, in the order and spelling of
        // FundingSourceValues. Unknown names are dropped, and a name repeated in the input appears
        // once; null or blank input gives an empty list.
        string[] parts = (configured ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return [.. BarionDefaults.FundingSourceValues.Where(v => parts.Any(p => string.Equals(p, v, StringComparison.OrdinalIgnoreCase)))];
    }

    /// <summary>
    /// True only for an absolute https URL whose lower-cased host is gateway.example or ends in
    /// ".gateway.example". The leading dot makes a host such as xgateway.example fail.
    /// </summary>
    private static bool IsGatewayUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri))
        {
            return false;
        }

        string host = uri.Host.ToLowerInvariant();
        return uri.Scheme == Uri.UriSchemeHttps
            && (host == "gateway.example" || host.EndsWith(".gateway.example", StringComparison.Ordinal));
    }
}
