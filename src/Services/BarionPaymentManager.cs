/*
 * Confirms Barion payments against nopCommerce orders, driven both by gateway callbacks and by a
 * periodic reconciliation sweep. A callback or reconcile pass finds the stored transaction and
 * reads the payment state from the Barion API. It then passes that state to
 * ProcessPaymentResultAsync, which serialises work per order GUID, first through BarionOrderLock
 * and then through ILocker, before calling ConfirmPaymentAsync. A worker that cannot take the
 * locks either returns Busy at once (quick mode) or polls for the order another worker is
 * creating. ReconcileAsync also expires old open transactions, marks long-stale ones Expired with
 * an order note, and retries unresolved refunds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager : IBarionPaymentManager
{
    #region Fields

    private readonly IBarionApiClient _barionApiClient;
    private readonly IBarionTransactionService _barionTransactionService;
    private readonly IAddressService _addressService;
    private readonly ICountryService _countryService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly IProductService _productService;
    private readonly IOrderService _orderService;
    private readonly ICurrencyService _currencyService;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IOrderProcessingService _orderProcessingService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IPriceFormatter _priceFormatter;
    private readonly ITaxService _taxService;
    private readonly IGiftCardService _giftCardService;
    private readonly IRewardPointService _rewardPointService;
    private readonly IPaymentService _paymentService;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly ILanguageService _languageService;
    private readonly IStoreService _storeService;
    private readonly ILocker _locker;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly CurrencySettings _currencySettings;
    private readonly OrderSettings _orderSettings;
    private readonly ShippingSettings _shippingSettings;
    private readonly ShoppingCartSettings _shoppingCartSettings;
    /// <summary>
    /// Read once in the constructor, so a changed debug setting only takes effect when a new
    /// manager instance is built.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public BarionPaymentManager(
        IBarionApiClient apiClient,
        IBarionTransactionService transactionService,
        IAddressService addressService,
        ICountryService countryService,
        IStateProvinceService stateProvinceService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        IProductService productService,
        IOrderService orderService,
        ICurrencyService currencyService,
        IShoppingCartService shoppingCartService,
        IOrderTotalCalculationService orderTotalCalculationService,
        IOrderProcessingService orderProcessingService,
        IPriceCalculationService priceCalculationService,
        IPriceFormatter priceFormatter,
        ITaxService taxService,
        IGiftCardService giftCardService,
        IRewardPointService rewardPointService,
        IPaymentService paymentService,
        ISettingService settingService,
        ILocalizationService localizationService,
        ILanguageService languageService,
        IStoreService storeService,
        ILocker locker,
        IHttpContextAccessor httpContextAccessor,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        CurrencySettings currencySettings,
        OrderSettings orderSettings,
        ShippingSettings shippingSettings,
        ShoppingCartSettings shoppingCartSettings,
        BarionPaymentSettings barionPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _barionApiClient = apiClient;
        _barionTransactionService = transactionService;
        _addressService = addressService;
        _countryService = countryService;
        _stateProvinceService = stateProvinceService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _productService = productService;
        _orderService = orderService;
        _currencyService = currencyService;
        _shoppingCartService = shoppingCartService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _orderProcessingService = orderProcessingService;
        _priceCalculationService = priceCalculationService;
        _priceFormatter = priceFormatter;
        _taxService = taxService;
        _giftCardService = giftCardService;
        _rewardPointService = rewardPointService;
        _paymentService = paymentService;
        _settingService = settingService;
        _localizationService = localizationService;
        _languageService = languageService;
        _storeService = storeService;
        _locker = locker;
        _httpContextAccessor = httpContextAccessor;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _currencySettings = currencySettings;
        _orderSettings = orderSettings;
        _shippingSettings = shippingSettings;
        _shoppingCartSettings = shoppingCartSettings;
        _showDebugInfo = barionPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Debug-only logging: with showDebugInfo off, the message is dropped entirely rather than
    /// logged at a lower level.
    /// </summary>
    private async Task LogAsync(string message)
    {
        if (_showDebugInfo)
            await _logger.InformationAsync($"{PluginLog.SystemName}: {message}");
    }

    /// <summary>
    /// A missing or blank translation returns the resource key itself, so callers always get a
    /// non-empty string to display.
    /// </summary>
    private async Task<string> GetResourceAsync(string resource)
    {
        var language = await _workContext.GetWorkingLanguageAsync();
        var value = await _localizationService.GetResourceAsync(resource, language.Id);
        return string.IsNullOrWhiteSpace(value) ? resource : value;
    }

    /// <summary>
    /// Guarantees a trailing slash so relative paths can be appended directly; a location already
    /// ending in "/" is returned unchanged.
    /// </summary>
    private string GetStoreLocation()
    {
        var location = _webHelper.GetStoreLocation();
        if (!location.EndsWith("/"))
            location += "/";
        return location;
    }

    /// <summary>
    /// The store's own primary currency wins only when its id is positive and the currency is
    /// published; otherwise the global CurrencySettings currency is used, which may itself be null
    /// if that id does not resolve.
    /// </summary>
    private async Task<Currency> GetPrimaryCurrencyAsync()
    {
        if (_storeContext.CurrentStore.PrimaryStoreCurrencyId > 0)
        {
            var currency = await _currencyService.GetCurrencyByIdAsync(_storeContext.CurrentStore.PrimaryStoreCurrencyId);
            if (currency is { Published: true })
                return currency;
        }

        return await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
    }

    /// <summary>
    /// Null and whitespace-only values both compare as empty, and case is ignored, so " HUF "
    /// matches "huf" and null matches "".
    /// </summary>
    private static bool SameText(string? left, string? right)
        => string.Equals((left ?? "").Trim(), (right ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    #endregion

    #region Methods

    /// <summary>
    /// Turns a Barion payment state into an order outcome exactly once per order GUID. Concurrent
    /// callers get Busy with whatever order currently exists rather than a second confirmation.
    /// </summary>
    public virtual async Task<BarionConfirmResult> ProcessPaymentResultAsync(
        BarionTransaction transaction,
        BarionPaymentData data,
        string source,
        bool quick = false)
    {
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(data);

        // Quick mode (callbacks) waits CallbackLockWaitMs for the order lock; other callers wait
        // the longer OrderLockWaitMs.
        using (var orderLock = await BarionOrderLock.LockAsync(
            transaction.OrderGuid,
            quick ? BarionDefaults.CallbackLockWaitMs : BarionDefaults.OrderLockWaitMs))
        {
            // Another worker holds this order, so report Busy with the order as currently stored,
            // which can be null if it has not been created yet.
            if (!orderLock.Entered)
            {
                await LogMessageAsync($"{source} skipped: transaction={transaction.Stamp}, order is busy");
                return BarionConfirmResult.Busy(await _orderService.GetOrderByGuidAsync(transaction.OrderGuid));
            }

            // The locked action cannot return a value, so the result and any exception are carried
            // out of the lambda through these captured locals.
            BarionConfirmResult? result = null;
            Exception? error = null;

            // ILocker returns false when the create-order key is already held, in which case the
            // action never runs and result stays null.
            var created = await _locker.PerformActionWithLockAsync(
                string.Format(BarionDefaults.CreateOrderLockKey, transaction.OrderGuid),
                TimeSpan.FromSeconds(BarionDefaults.CreateOrderLockSeconds),
                async () =>
                {
                    try
                    {
                        result = await ConfirmPaymentAsync(transaction.Id, source, data);
                    }
                    catch (Exception ex)
                    {
                        // The exception is caught here instead of escaping inside the locker, so
                        // it can be rethrown after the lock call has returned.
                        error = ex;
                    }
                });

            // Rethrow with the original stack trace preserved instead of wrapping or resetting it.
            if (error is not null)
                ExceptionDispatchInfo.Capture(error).Throw();

            // The action ran; a null result is normalised to Final(null) so callers never receive
            // null.
            if (created)
                return result ?? BarionConfirmResult.Final(null);

            // Callbacks must answer fast, so they report Busy instead of waiting for the other
            // worker.
            if (quick)
                return BarionConfirmResult.Busy(await _orderService.GetOrderByGuidAsync(transaction.OrderGuid));
        }

        // The order lock is released by now; this loop polls for the order the lock holder is
        // creating. For example, 10 retries at 500 ms give up after about 5 s.
        for (var attempt = 0; attempt < BarionDefaults.CreateOrderWaitRetries; attempt++)
        {
            await Task.Delay(BarionDefaults.CreateOrderWaitDelayMs);

            var order = await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);
            if (order is not null)
                return BarionConfirmResult.Busy(order);
        }

        // Integer division: with 10 retries × 500 ms the logged wait is 5000/1000 = 5 seconds.
        await LogMessageAsync(
          $"{source} skipped: transaction={transaction.Stamp}, order was not created by another worker in " +
          $"{BarionDefaults.CreateOrderWaitRetries * BarionDefaults.CreateOrderWaitDelayMs / 1000}s");

        return BarionConfirmResult.Busy(null);
    }

    /// <summary>
    /// Returns null for every non-usable case: no PaymentId yet, no store credentials, no parsable
    /// state, or a state that belongs to a different payment.
    /// </summary>
    public virtual async Task<BarionPaymentData?> GetPaymentDataAsync(
        BarionTransaction transaction,
        bool quick = false)
    {
        ArgumentNullException.ThrowIfNull(transaction);

        if (string.IsNullOrWhiteSpace(transaction.PaymentId))
            return null;

        // Credentials are per store, taken from the store that created the transaction, not from
        // the current request's store.
        var settings = await LoadSettingsAsync(transaction.StoreId);
        if (!HasCredentials(settings))
            return null;

        var paymentState = await _barionApiClient.GetPaymentStateAsync(GetBarionCredentials(settings, transaction), transaction.PaymentId, quick);
        var data = BarionPaymentData.FromState(paymentState, transaction.Stamp, transaction.TransactionId, "lookup");
        if (data is null)
            return null;

        // Rejects a response whose PaymentId differs from the requested one. PaymentRequestId is
        // checked against Stamp ordinally, and only when the response contains one.
        if (!BarionTextHelper.SameGuid(data.PaymentId, transaction.PaymentId) ||
            (!string.IsNullOrWhiteSpace(data.PaymentRequestId) && !string.Equals(data.PaymentRequestId, transaction.Stamp, StringComparison.Ordinal)))
        {
            await _logger.WarningAsync(
                $"Barion lookup ignored: requested PaymentId={transaction.PaymentId}, " +
                $"returned PaymentId={data.PaymentId}, returned PaymentRequestId={data.PaymentRequestId}, expected={transaction.Stamp}");

            return null;
        }

        return data;
    }

    /// <summary>
    /// Empty GUID short-circuits to null. Otherwise the lookup by GUID is retried
    /// OrderLookupRetries times, OrderLookupDelayMs apart, to allow for an order still being
    /// created.
    /// </summary>
    public virtual async Task<Nop.Core.Domain.Orders.Order?> GetNopCommerceOrderAsync(Guid orderGuid)
    {
        if (orderGuid == Guid.Empty)
            return null;

        var order = await _orderService.GetOrderByGuidAsync(orderGuid);

        for (var attempt = 0; order is null && attempt < BarionDefaults.OrderLookupRetries; attempt++)
        {
            await Task.Delay(BarionDefaults.OrderLookupDelayMs);
            order = await _orderService.GetOrderByGuidAsync(orderGuid);
        }

        // The found order is fetched again by Id, so the caller gets the Id-based load rather than
        // the GUID lookup's instance.
        return order is null ? null : await _orderService.GetOrderByIdAsync(order.Id);
    }

    public virtual async Task<BarionCallbackResult> ProcessCallbackAsync(string? paymentId)
    {
        try
        {
            _zendatraLogger.LogCallbackStart("Method - LIGHTWEIGHT MODE");

            // With no HttpContext the query is passed as null, and the explicit paymentId argument
            // is still available to FromQuery.
            var callback = BarionPaymentData.FromQuery(_httpContextAccessor.HttpContext?.Request.Query, paymentId);

            _zendatraLogger.LogCallbackData(callback.PaymentId, callback.Status, callback.OrderGuid);

            if (callback.PaymentId == Guid.Empty)
            {
                _zendatraLogger.LogCallbackError("InvalidPaymentId", callback.PaymentId != Guid.Empty ? callback.OrderGuid.ToString() : "N/A");
                // A missing or empty paymentId is reported as a 404 BarionTemporaryException,
                // which the first catch rethrows without the generic failure log.
                throw new BarionTemporaryException(404, "Invalid Barion paymentId");
            }

            var transaction = await _barionTransactionService.GetTransactionByPaymentIdAsync(callback.PaymentId.ToString());

            if (transaction is null)
            {
                _zendatraLogger.LogCallbackError("TransactionNotFound", callback.OrderGuid.ToString());
                // An unknown paymentId is also a temporary 404, which leaves room for a retried
                // callback to arrive after the transaction is stored.
                throw new BarionTemporaryException(404, "Barion transaction was not found");
            }

            var settings = await LoadSettingsAsync(transaction.StoreId);
            // A refund service is built per callback around this manager, and the notification is
            // handled through it.
            var refundService = new BarionRefundService(this);
            var result = await refundService.ProcessNotificationWithRefundSupportAsync(callback, transaction, HttpMethods.Get, settings!, "(lightweight)");

            // The 204 is only logged here; the HTTP response itself is produced by the caller from
            // the returned result.
            _zendatraLogger.LogCallbackResponse(HttpMethods.Get, (int)HttpStatusCode.NoContent);
            return result;
        }
        catch (BarionTemporaryException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Unexpected failures are logged with the paymentId and then rethrown unchanged to the
            // caller.
            _zendatraLogger.LogCallbackError("LightweightCallbackProcessingFailed", paymentId, ex);
            throw;
        }
    }

    /// <summary>
    /// Batch sweep: confirm finished payments, expire old open ones, flag long-stale ones, then
    /// retry unknown refunds. Each stage is isolated so one failure does not stop the rest.
    /// </summary>
    public virtual async Task ReconcileAsync()
    {
        // One timestamp drives every cutoff and the freshness check below, so all stages of this
        // run agree on the same "now".
        var now = DateTime.UtcNow;
        var settingsByStore = new Dictionary<int, BarionPaymentSettings>();

        // Candidates are between ReconcileMinAgeMinutes and ReconcileMaxAgeDays old (or
        // ReconcileLongMaxAgeDays for the longer window), capped at ReconcileBatchSize per run.
        var transactions = await _barionTransactionService.GetTransactionsToReconcileAsync(
            now.AddDays(-BarionDefaults.ReconcileMaxAgeDays),
            now.AddDays(-BarionDefaults.ReconcileLongMaxAgeDays),
            now.AddMinutes(-BarionDefaults.ReconcileMinAgeMinutes),
            BarionDefaults.ReconcileBatchSize);

        foreach (var transaction in transactions)
        {
            try
            {
                var settings = await LoadReconcileSettingsAsync(transaction.StoreId);
                // Stores without credentials are skipped without saving the transaction.
                if (!HasCredentials(settings)) continue;

                var data = await GetPaymentDataAsync(transaction);
                // Lookup failed or payment still open: the transaction is only saved back, with no
                // confirmation attempted.
                if (data is null || data.IsOpen)
                {
                    await _barionTransactionService.UpdateTransactionAsync(transaction);
                    continue;
                }

                // Not quick, so this path waits for locks and polls instead of returning Busy
                // immediately.
                var result = await ProcessPaymentResultAsync(transaction, data, "reconcile");
                await LogMessageAsync($"reconcile {GetPaymentReference(transaction)}, barion={DescribeStatus(data)}, result={result.State}, orderId={result.Order?.Id}");

                // Reloaded because processing may have saved a newer copy; it is written again
                // only if nothing updated it since this run started, which avoids overwriting that
                // newer state.
                var fresh = await _barionTransactionService.GetTransactionByIdAsync(transaction.Id);
                if (fresh is not null && fresh.UpdatedOnUtc < now)
                    await _barionTransactionService.UpdateTransactionAsync(fresh);
            }
            catch (NoFoundOrderException ex)
            {
                // A missing order is expected here, so it is logged as a plain message rather than
                // an error.
                await LogMessageAsync("reconcile " + ex.Message);
            }
            catch (Exception ex)
            {
                // Per-transaction failures are logged and the loop continues with the next
                // transaction.
                await _logger.ErrorAsync($"reconcile processing failed {GetPaymentReference(transaction)}: " + ex.Message, ex);
            }
        }

        // Open transactions past ReconcileMaxAgeDays are expired in bulk; a log line is written
        // only when at least one was affected.
        var expired = await _barionTransactionService.ExpireTransactionsAsync(now.AddDays(-BarionDefaults.ReconcileMaxAgeDays));
        if (expired > 0) await LogMessageAsync($"reconcile {expired} open transactions expired");

        // Transactions past the long window are handled one by one, so each gets its own note and
        // log entry.
        var stale = await _barionTransactionService.GetStaleTransactionsAsync(
            now.AddDays(-BarionDefaults.ReconcileLongMaxAgeDays), BarionDefaults.ReconcileBatchSize);
        foreach (var transaction in stale)
        {
            try
            {
                // The previous status is kept so the note records the transition, e.g.
                // "Pending->Expired".
                var previous = transaction.Status;
                transaction.Status = BarionTransactionStatus.Expired;
                transaction.Note = $"reconcile {previous}->Expired: last known Barion status={transaction.BarionStatus}, not finalised after {BarionDefaults.ReconcileLongMaxAgeDays} days";
                await _barionTransactionService.UpdateTransactionAsync(transaction);
                var message = $"{GetPaymentReference(transaction)} marked Expired (amount={BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}, last Barion status {transaction.BarionStatus}, not finalised after {BarionDefaults.ReconcileLongMaxAgeDays} days)";
                await _logger.WarningAsync($"reconcile: {message}");
                // The note goes on the order only when one resolves; otherwise the warning log is
                // the only record.
                var order = await ResolveOrderAsync(transaction);
                if (order is not null) await SaveOrderNoteAsync(order, message, false, false);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync($"reconcile expire handling failed {GetPaymentReference(transaction)}: " + ex.Message, ex);
            }
        }

        try
        {
            // Unknown refunds are retried only once they are older than UnknownRefundMinAgeMinutes
            // and still within the long window.
            await ReconcileUnknownRefundsAsync(now.AddDays(-BarionDefaults.ReconcileLongMaxAgeDays), now.AddMinutes(-BarionDefaults.UnknownRefundMinAgeMinutes));
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync("reconcile unknown-refund resolve failed: " + ex.Message, ex);
        }

        // Caches settings per store for this run only, so a batch with many transactions from one
        // store loads its settings once.
        async Task<BarionPaymentSettings> LoadReconcileSettingsAsync(int storeId)
        {
            if (!settingsByStore.TryGetValue(storeId, out var storeSettings))
            {
                storeSettings = await LoadSettingsAsync(storeId);
                settingsByStore[storeId] = storeSettings;
            }

            return storeSettings;
        }
    }

    #endregion
}
