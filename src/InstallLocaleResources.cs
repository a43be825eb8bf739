/*
 * Holds the plug-in's English texts, keyed by resource name, together with the name prefixes it
 * owns. The processor's install calls UpdateAsync to write the whole dictionary. Uninstall deletes
 * every resource under each prefix, so a key that starts with none of them would stay in the
 * database. The class is static and has no constructor injection, so UpdateAsync resolves the
 * localization service from the engine at call time. Texts with {0} or {1} are format strings that
 * callers fill in; for example, the manager puts the currency code into CurrencyIsNotSupported.
 */
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.BarionPayment;

/// <summary>
/// The plug-in's locale resources: installed with the plug-in and kept current from its configuration page.
/// </summary>
public static class InstallLocaleResources
{
    /// <summary>
    /// Each access builds a new array, so callers can't change the list for others. Every literal
    /// key in Resources starts with one of these prefixes; the prefix "Nopl.OrderDetails." covers
    /// only the Continue text here.
    /// </summary>
    public static string[] Prefixes => ["Plugins.MelveVo.Barion.", "MelveVo.BarionPayment.", "Admin.MelveVo.Plugin.Payments.BarionPayment.",
        "Plugins.MelveVo.Payments.BarionPayment.", "Plugins.Payments.BarionPayment.", "Barion.Warning.", "MelveVo.Plugin.Payments.Barion.", "Nopl.OrderDetails."];

    /// <summary>
    /// Each access builds a new dictionary. Because the entries are indexer assignments, two
    /// entries whose keys evaluate to the same string don't throw: the later one silently replaces
    /// the earlier. The keys built from BarionDefaults constants are deleted on uninstall only if
    /// their values start with one of the prefixes.
    /// </summary>
    public static Dictionary<string, string> Resources => new()
    {
        ["Plugins.MelveVo.Barion.RedirectionTip"] = "You will be redirected to Barion to pay.",
        ["Plugins.MelveVo.Barion.MissingCredentials"] = "Barion payment is not configured yet.",
        ["Plugins.MelveVo.Barion.PaymentMethodDescription"] = "Pay by bank card or Barion wallet on the Barion site.",
        ["Plugins.MelveVo.Barion.TestModeNotice"] = "Test mode: no real payment is made.",
        ["Plugins.MelveVo.Barion.StartPayment"] = "Pay with Barion",
        ["Plugins.MelveVo.Barion.Pending"] = "Your payment is being processed, this page refreshes itself.",
        ["Plugins.MelveVo.Barion.PendingFinished"] = "The payment is not finished yet; please check your order later.",
        [BarionDefaults.OrderSummaryResourceName] = "pcs",
        [BarionDefaults.ResourceKey.PaymentMethodName] = "Barion payment",
        [BarionDefaults.ResourceKey.ApiModeLive] = "Live",
        [BarionDefaults.ResourceKey.ApiModeTest] = "Test",
        [BarionDefaults.ResourceKey.WarningTestMode] = "Barion runs in test mode: no real payment is made.",
        [BarionDefaults.ResourceKey.ErrorCallbackUrlMustBePublic] = "The callback URL can't be reached from the internet, so Barion can't notify the shop.",
        [BarionDefaults.ResourceKey.ErrorCallbackUrlBadFormat] = "The callback URL should use https.",
        [BarionDefaults.ResourceKey.ErrorPixelIdEmpty] = "The Barion Pixel ID is empty.",
        [BarionDefaults.ResourceKey.ErrorPixelIdBadFormat] = "The Barion Pixel ID is malformed (BP-XXXXXXXXXX-XX).",
        [BarionDefaults.ResourceKey.ErrorPosKeyBadFormat] = "The POS key is malformed: it is a GUID.",
        [BarionDefaults.ResourceKey.ErrorPayeeBadFormat] = "The payee is the e-mail address of the Barion wallet.",
        [BarionDefaults.ResourceKey.ErrorRedirectionMustSkipPaymentInfo] = "Neither the store nor the plug-in skips the payment info step of this redirection payment method: set 'Skip payment info'.",
        [BarionDefaults.ResourceKey.ErrorCurrencyIsNotSupported] = "Barion doesn't support the currency {0}.",
        [BarionDefaults.ResourceKey.ErrorReservationPeriodTooLong] = "The reservation period is longer than the reconciliation window.",
        [BarionDefaults.ResourceKey.ErrorTestCredentialsEmpty] = "The POS key and the payee are required.",
        [BarionDefaults.ResourceKey.SuccessConfigurationSaved] = "The settings have been saved.",
        [BarionDefaults.ResourceKey.FundingSourcePrefix + "BankCard"] = "Bank card",
        [BarionDefaults.ResourceKey.FundingSourcePrefix + "Wallet"] = "Wallet",
        [BarionDefaults.ResourceKey.FundingSourcePrefix + "BarionWallet"] = "Barion wallet",
        [BarionDefaults.ResourceKey.FundingSourcePrefix + "IbanTransfer"] = "Bank transfer",
        [BarionDefaults.ResourceKey.FundingSourcePrefix + "Holding"] = "Holding",
        [BarionDefaults.ResourceKey.CartEmpty] = "Your cart is empty.",
        [BarionDefaults.ResourceKey.ZeroOrder] = "The order total must be more than zero.",
        [BarionDefaults.ResourceKey.UnsupportedCurrency] = "Barion doesn't support the currency {0}.",
        [BarionDefaults.ResourceKey.BelowMinimum] = "The minimum order amount is {0}.",
        [BarionDefaults.ResourceKey.NoBillingAddress] = "Please give a billing address.",
        [BarionDefaults.ResourceKey.NoEmail] = "Please give an e-mail address.",
        [BarionDefaults.ResourceKey.NoShipping] = "Please choose a shipping address and method.",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.TestMode"] = "Test mode",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.PosKey"] = "POS key",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.Payee"] = "Payee (Barion wallet e-mail)",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.PixelId"] = "Barion Pixel ID",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.CallbackUrl"] = "Callback URL",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.CreateOrderMode"] = "Create the order",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.SkipPaymentInfo"] = "Skip payment info",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.RedirectionTip"] = "Redirection tip",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.PaymentType"] = "Payment type",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.DelayedCapturePeriodDays"] = "Delayed capture period (days)",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.ReservationPeriodDays"] = "Reservation period (days)",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.PaymentWindowMinutes"] = "Payment window (minutes)",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.FundingSources"] = "Funding sources",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.GuestCheckOut"] = "Guest checkout",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.Description"] = "Payment description ({orderNumber})",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.SendOrderLines"] = "Send order lines",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.SupportMultiCurrency"] = "Charge in the customer's currency",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.AutoRefundUnusedPayments"] = "Refund payments without an order",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.AdditionalFee"] = "Additional fee",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.AdditionalFeePercentage"] = "Additional fee in percent",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.showDebugInfo"] = "Debug log",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.StoreUrl"] = "Store URL",
        ["Admin.MelveVo.Plugin.Payments.BarionPayment.SerialNumber"] = "Serial number",
        ["MelveVo.BarionPayment.BackToOrder"] = "Back to the order",
        ["MelveVo.BarionPayment.TryAgain"] = "Try again",
        ["MelveVo.BarionPayment.Error.General"] = "The payment failed: {0}",
        ["MelveVo.BarionPayment.Error.NotConfigured"] = "Barion payment is not configured.",
        ["MelveVo.BarionPayment.Error.PluginError"] = "Barion error: {0}",
        ["MelveVo.BarionPayment.Error.Unauthorized"] = "Barion refused the shop's POS key.",
        ["MelveVo.BarionPayment.Message.NoPayment"] = "No payment was made.",
        ["MelveVo.BarionPayment.Message.OrderLocked"] = "Order {0} can't be paid here: its payment status is {1}.",
        ["MelveVo.BarionPayment.Message.OrderPaid"] = "Order {0} has been paid. Thank you!",
        ["MelveVo.BarionPayment.Message.TransactionNotFound"] = "The payment was not found.",
        ["MelveVo.BarionPayment.OrderNote.RefundedByBarion"] = "The order could not be made and the payment was refunded. {0}",
        ["MelveVo.BarionPayment.OrderNote.ExpiredByBarion"] = "The order could not be made. {0}",
        ["MelveVo.Plugin.Payments.Barion.TransactionNotFound"] = "The Barion transaction was not found.",
        ["Nopl.OrderDetails.Continue"] = "Continue",
        ["Plugins.MelveVo.Payments.BarionPayment.AmountMustBePositive"] = "The amount must be more than zero.",
        ["Plugins.MelveVo.Payments.BarionPayment.TransactionAmountTooLarge"] = "The amount is too large.",
        ["Plugins.MelveVo.Payments.BarionPayment.CurrencyIsNotSupported"] = "Barion doesn't support the currency {0}.",
        ["Plugins.Payments.BarionPayment.ConfigurationRequired"] = "Barion payment is not configured.",
        ["Barion.Warning.CartTotalUnavailable"] = "The cart total can't be calculated.",
        ["Barion.Warning.OrderSessionUnavailable"] = "The order could not be placed.",
        ["Barion.Warning.PlaceOrderFailed"] = "The order could not be placed: {0}",
        ["Barion.Warning.CustomerNotFound"] = "Customer {0} was not found.",
    };

    /// <summary>
    /// Can run any number of times: each run adds the missing keys and updates the existing ones.
    /// </summary>
    public static async Task UpdateAsync()
    {
        // Passes the whole dictionary in one call and gives no language id.
        await EngineContext.Current.Resolve<ILocalizationService>().AddOrUpdateLocaleResourceAsync(Resources);
    }
}
