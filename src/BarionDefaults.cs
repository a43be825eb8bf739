using System.Globalization;

namespace MelveVo.Plugin.Payments.BarionPayment;

/// <summary>
/// Represents plugin constants
/// </summary>
public static class BarionDefaults
{
    #region API paths and URLs

    /// <summary>
    /// API hostname (live)
    /// </summary>
    public static string LiveApiUrl => "https://api.barion.com";
    public static string TestApiUrl => "https://api.test.barion.com";

    /// <summary>
    /// Gateway hostname (redirect URL)
    /// </summary>
    public static string LiveGatewayUrl => "https://secure.barion.com";
    public static string TestGatewayUrl => "https://secure.test.barion.com";

    /// <summary>
    /// Parts of asset locations for tracking pixel script and fallback URLs
    /// </summary>
    public static string PixelScriptUrl => "https://barion-analytics.com/barion-pixel.min.js";
    public static string PixelImageUrl => "https://bp.barion-analytics.com/BarionPixel";

    /// <summary>
    /// API path for processing prepared payments
    /// </summary>
    public static string StartPath => "/v2/Payment/Start";

    /// <summary>
    /// API path for fetching the current state of a payment
    /// </summary>
    public static string PaymentStatePath => "/v2/Payment/State";

    /// <summary>
    /// API path for retrieving the decrypted PaymentId from a PaymentRequestId
    /// </summary>
    public static string GetPaymentStatePath => "/v2/Payment/GetPaymentState";

    /// <summary>
    /// API paths for the v2 management actions
    /// </summary>
    public static string RefundPath => "/v2/Payment/Refund";
    public static string CapturePath => "/v2/Payment/Capture";
    public static string CancelAuthorizationPath => "/v2/Payment/CancelAuthorization";
    public static string FinishReservationPath => "/v2/Payment/FinishReservation";

    /// <summary>
    /// User agent value sent to the API
    /// </summary>
    private static string Version => 1.0m.ToString("0.0", CultureInfo.InvariantCulture);
    public static string UserAgent => $"nopCommerce {Version}";

    /// <summary>
    /// HTTP request timeout in seconds
    /// </summary>
    public static int RequestTimeoutSeconds => 30;

    /// <summary>
    /// Timeout in seconds of the PaymentState request sent from the redirect handler
    /// </summary>
    public static int StateTimeoutSeconds => 10;

    /// <summary>
    /// Base (back-off) delay in seconds after a rate limit (429) or Retry-After 0 response
    /// </summary>
    public static int RateLimitDelaySeconds => 5;

    /// <summary>
    /// Ceiling in seconds for the rate-limit back-off delay
    /// </summary>
    public static int RateLimitMaxDelaySeconds => 10;

    /// <summary>
    /// How long (minutes) after Start without a return the v2 per-order state checking stays active
    /// </summary>
    public static int V2FallbackMinutes => 60;

    #endregion

    #region Payment options

    public static string[] SupportedCurrencies => ["EUR", "HUF", "USD", "GBP", "CHF", "CZK"];
    public static string[] ZeroDecimalCurrencies => ["HUF"];
    public static string[] Locales => ["hu-HU", "hr-HR", "de-DE", "cs-CZ", "it-IT", "ro-RO", "sk-SK", "sl-SI", "en-US", "en-GB", "es-ES", "pl-PL", "fr-FR", "no-NO"];
    public static string DefaultLocale => "hu-HU";
    public static string[] FundingSourceValues => ["BankCard", "Wallet", "BarionWallet", "IbanTransfer", "Holding"];
    public static string FundingSourceAll => "All";
    public static string FundingSourceBankCard => "BankCard";
    public static string FundingSourceBankTransfer => "IbanTransfer";
    public static int PaymentWindowDefaultMinutes => 30;
    public static int PaymentWindowMaxMinutes => 1440 * 7;
    public static int DelayedCaptureDefaultDays => 7;
    public static int DelayedCaptureMaxDays => 21;
    public static int ReservationDefaultDays => 7;
    public static int ReservationMaxDays => 99;
    public static string SessionToken => "Payments.Barion.CustomerToken";

    #endregion

    #region Routes and URLs

    public static string CallbackRoute => "Plugins/MelveVoBarionPayment/CallbackHandler";
    public static string CallbackUrl => $"{{storeUrl}}/{CallbackRoute}";

    public static string RedirectHandlerRoute => "Plugins/MelveVoBarionPayment/RedirectHandler";
    public static string RedirectHandlerUrl => $"{{storeUrl}}/{RedirectHandlerRoute}";

    public static string StartPaymentRoute => "Plugins/MelveVoBarionPayment/StartPayment";
    public static string StartPaymentUrl => $"{{storeUrl}}/{StartPaymentRoute}";

    /// <summary>
    /// Route of the ReturnHandler the customer browser is sent back to
    /// </summary>
    public static string ReturnHandlerRoute => "Plugins/MelveVoBarionPayment/ReturnHandler";
    public static string ReturnHandlerUrl => $"{{storeUrl}}/{ReturnHandlerRoute}";

    /// <summary>
    /// Seconds the frontend polls the PaymentState request when the payment is not finalized yet
    /// </summary>
    public static int PendingRefreshSeconds => 6;

    /// <summary>
    /// Maximum number of frontend polls for a pending result
    /// </summary>
    public static int PendingMaxAttempts => 10;

    /// <summary>
    /// GenerateOrderGuid: a Prepared order older than this is considered stuck; a newer one is reused (minutes)
    /// </summary>
    public static int OrderGuidReuseMinutes => 120;

    /// <summary>
    /// GenerateOrderGuid: a fresh Prepared order under this age is reused without asking Barion (minutes)
    /// </summary>
    public static int OpenPaymentReuseMinMinutes => 5;

    /// <summary>
    /// CreateOrder lock key
    /// </summary>
    public static string CreateOrderLockKey => "BarionCreateOrder";

    /// <summary>
    /// CreateOrder lock maximum lifetime (seconds)
    /// </summary>
    public static int CreateOrderLockSeconds => 60;

    /// <summary>
    /// CreateOrder: number of attempts a losing parallel duplicate makes while waiting for the winner order
    /// </summary>
    public static int CreateOrderWaitRetries => 20;

    /// <summary>
    /// CreateOrder: delay between the winner-order polls (ms)
    /// </summary>
    public static int CreateOrderWaitDelayMs => 500;

    /// <summary>
    /// CreateOrder: wait for the same-order lock (ms)
    /// </summary>
    public static int OrderLockWaitMs => 30000;

    /// <summary>
    /// Callback: wait for the same-order lock (ms)
    /// </summary>
    public static int CallbackLockWaitMs => 3500;

    /// <summary>
    /// HTTP status code of the Barion callback retry response
    /// </summary>
    public static int CallbackRetryStatusCode => 503;

    /// <summary>
    /// Maximum number of PaymentRequestId attempts per order
    /// </summary>
    public static int MaxOrderAttempts => 3;

    /// <summary>
    /// Number of attempts searching for the order by PaymentRequestId: the callback can reach the shop before the redirect
    /// </summary>
    public static int OrderLookupRetries => 6;

    /// <summary>
    /// Delay between order lookup attempts (ms)
    /// </summary>
    public static int OrderLookupDelayMs => 500;

    #endregion

    #region Reconciliation task

    public static string TaskType => typeof(BarionReconciliationTask).FullName + ", " + typeof(BarionReconciliationTask).Assembly.GetName().Name;
    public static string TaskName => "FoxNet Soft Barion Payment reconciliation (by order)";

    /// <summary>
    /// Reconciliation task run interval (seconds)
    /// </summary>
    public static int TaskSeconds => 600;

    /// <summary>
    /// The task does not catch orders younger than this (still inside the asynchronous callback window)
    /// </summary>
    public static int ReconcileMinAgeMinutes => 10;

    /// <summary>
    /// Query window: the last (N) days of the orders (short)
    /// </summary>
    public static int ReconcileMaxAgeDays => 8;

    /// <summary>
    /// Query window: the last (N) days of the orders (long)
    /// </summary>
    public static int ReconcileLongMaxAgeDays => 30;

    /// <summary>
    /// Number of orders handled in a single task run
    /// </summary>
    public static int ReconcileBatchSize => 50;

    /// <summary>
    /// Default double-click guard of the admin refund action (seconds)
    /// </summary>
    public static int RefundDoubleClickSeconds => 60;

    /// <summary>
    /// Unknown-action refund search window: orders older than this (hours) are irrelevant
    /// </summary>
    public static int UnknownRefundMaxAgeHours => 48;

    /// <summary>
    /// Unknown-action refund search window: orders younger than this (minutes) are safe from double refund
    /// </summary>
    public static int UnknownRefundMinAgeMinutes => 5;

    #endregion

    #region Request validation

    public static int PaymentRequestIdMaxLength => 100;
    public static int OrderNumberMaxLength => 100;
    public static int PayerHintMaxLength => 256;
    public static int CardHolderNameMin => 2;
    public static int CardHolderNameMax => 45;
    public static int UrlMaxLength => 2000;
    public static int PhoneMaxLength => 30;
    public static int CommentMaxLength => 640;
    public static int ItemNameMaxLength => 250;
    public static int ItemDescriptionMaxLength => 500;
    public static int ItemUnitMaxLength => 50;
    public static int ItemSkuMaxLength => 100;
    public static int AddressCityMaxLength => 50;
    public static int AddressZipMaxLength => 16;
    public static int AddressStreetMaxLength => 50;
    public static int AddressFullNameMaxLength => 45;
    public static int StampMaxLength => 50;

    /// <summary>
    /// Barion pixel ID format (barion-analytics.com)
    /// </summary>
    public static string PixelIdPattern => @"^BP-[A-Za-z0-9]{10,12}-\d{2}$";

    /// <summary>
    /// Barion phone number format
    /// </summary>
    public static string PhonePattern => @"^(\+\d+\-)?\d+[\d\-/ ]*(x\d+)?$";

    /// <summary>
    /// .NET TimeSpan pattern (days.hh:mm:ss.fffffff)
    /// </summary>
    public static string TimeSpanPattern => @"^(\d+\.)?[012]?\d:[0-5]?\d:[0-5]?\d(\.\d{1,7})?$";

    #endregion

    #region Display

    public static string ErrorAuthenticationFailed => "Authentication failed";
    public static string ErrorModelValidation => "One or more required parameters are invalid";
    public static string ErrorShopIsClosed => "The shop is currently closed";

    #endregion

    #region Views, routes and texts

    public static string MessageViewLocation => "Message";
    public static string PendingViewLocation => "Pending";
    public static string PaymentQueryParameter => "paymentId";
    public static string OrderDetailsRoute => "OrderDetails";
    public static string CheckoutPaymentRoute => "CheckoutPaymentMethod";
    public static string OrderSummaryResourceName => "Plugins.MelveVo.Barion.ItemUnit";
    public static string OrderNumberToken => "{orderNumber}";
    public static string DefaultPaymentComment => "Order #{orderNumber}";
    public static string CommentPrefix => "Order ";
    public static string RequestIdPrefix => "capture-";
    public static string RecipientNameSeparator => " ";
    public static string DefaultCountryIsoCode => "HU";
    public static string TimeSpanFormat => "c";

    public static class Messages
    {
        public static string Incomplete => "The Barion payment is not configured: the POS key and the payee are required.";
        public static string PaymentStartFailed => "No Barion payment was started for this order.";
        public static string OrderBusy => "The order is being processed, please try again later.";
        public static string ApiCallFailed => "Barion API call failed: ";
    }

    public static class Noting
    {
        public static string OrderPaid(string paymentId, decimal? total, string currency)
            => $"Barion payment {paymentId} paid: {(total.HasValue ? Helpers.BarionMoney.Format(total.Value, currency) : "n/a")}.";

        public static string CaptureDebug(int orderId, string paymentId, bool delayed, string answerStatus, string paymentStatus)
            => $"Capture of order #{orderId}: PaymentId={paymentId}, delayed={delayed}, answer={answerStatus}, payment={paymentStatus}";
    }

    /// <summary>
    /// Locale resource names (their texts: <see cref="InstallLocaleResources"/>)
    /// </summary>
    public static class ResourceKey
    {
        private const string Prefix = "Plugins.MelveVo.Barion.";
        public static string ApiModeLive => Prefix + "ApiMode.Live";
        public static string ApiModeTest => Prefix + "ApiMode.Test";
        public static string WarningTestMode => Prefix + "Warning.TestMode";
        public static string ErrorCallbackUrlMustBePublic => Prefix + "Error.CallbackUrlMustBePublic";
        public static string ErrorCallbackUrlBadFormat => Prefix + "Error.CallbackUrlBadFormat";
        public static string ErrorPixelIdEmpty => Prefix + "Error.PixelIdEmpty";
        public static string ErrorPixelIdBadFormat => Prefix + "Error.PixelIdBadFormat";
        public static string ErrorPosKeyBadFormat => Prefix + "Error.PosKeyBadFormat";
        public static string ErrorPayeeBadFormat => Prefix + "Error.PayeeBadFormat";
        public static string ErrorRedirectionMustSkipPaymentInfo => Prefix + "Error.RedirectionMustSkipPaymentInfo";
        public static string ErrorCurrencyIsNotSupported => Prefix + "Error.CurrencyIsNotSupported";
        public static string ErrorReservationPeriodTooLong => Prefix + "Error.ReservationPeriodTooLong";
        public static string ErrorTestCredentialsEmpty => Prefix + "Error.CredentialsEmpty";
        public static string SuccessConfigurationSaved => Prefix + "ConfigurationSaved";
        public static string FundingSourcePrefix => Prefix + "FundingSource.";
        public static string CartEmpty => Prefix + "Warning.CartEmpty";
        public static string ZeroOrder => Prefix + "Warning.ZeroOrder";
        public static string UnsupportedCurrency => Prefix + "Warning.UnsupportedCurrency";
        public static string BelowMinimum => Prefix + "Warning.BelowMinimum";
        public static string NoBillingAddress => Prefix + "Warning.NoBillingAddress";
        public static string NoEmail => Prefix + "Warning.NoEmail";
        public static string NoShipping => Prefix + "Warning.NoShipping";
        public static string QueryNoEmail => Prefix + "Warning.NoEmail";
        public static string PaymentMethodName => Prefix + "PaymentMethodName";
    }

    #endregion
}
