using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Discounts;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

/// <summary>
/// Implements the Barion API v2 integration for nopCommerce. It uses the <c>PaymentId</c> stored on the
/// order transaction, verifies payment states and captures or finishes authorized payments.
/// </summary>
public partial class BarionPaymentManager : IBarionPaymentManager
{
    #region Fields

    private readonly IBarionApiClient _barionApiClient;
    private readonly IBarionTransactionService _transactionService;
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
    private readonly bool _debugLogging;
    private readonly ZENDATRALogger _ZENDATRALogger;

    #endregion

    #region Methods

    /// <summary>
    /// Returns the Barion transaction of an order with its stored PaymentId.
    /// </summary>
    /// <param name="order">nopCommerce order.</param>
    /// <returns>Loaded transaction, Barion PaymentId and shop TransactionId.</returns>
    private async Task<(BarionTransaction transaction, string paymentId, string transactionId)> GetOrCreateTransactionAsync(Order order)
    {
        using var handle = await BarionOrderLock.LockAsync(order.OrderGuid, BarionDefaults.OrderLockWaitMs);

        var transaction = await _transactionService.GetTransactionAsync(order.Id, order.StoreId);
        if (transaction != null && !string.IsNullOrWhiteSpace(transaction.PaymentId))
        {
            var transactionId = string.IsNullOrWhiteSpace(transaction.ShopTransactionId)
                ? transaction.TransactionId
                : transaction.ShopTransactionId;

            return (transaction, transaction.PaymentId, transactionId);
        }

        throw new InvalidOperationException("Barion transaction not found on the order (Payment/Start was not called yet).");
    }

    /// <summary>
    /// Handles paid payment state data by saving it.
    /// </summary>
    /// <param name="transaction">Existing Barion transaction entity, if already loaded.</param>
    /// <param name="data">Barion payment state data.</param>
    private async Task HandlePaidAsync(BarionTransaction transaction, BarionPaymentData data)
    {
        var order = await _orderService.GetOrderByOrderNumberAsync(data.ShopOrderNumber
            ?? throw new BarionConfigurationException("Barion ShopOrderNumber is missing from GetPaymentState response."));
        if (order != null && !_orderProcessingService.CanMarkOrderAsPaid(order))
            return;

        await SaveTransactionStateAsync(transaction, data);
    }

    /// <summary>
    /// Captures or finishes the reservation of an authorized Barion payment.
    /// </summary>
    /// <param name="capturePaymentRequest">Capture request.</param>
    /// <returns>Capture result.</returns>
    public virtual async Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
    {
        var result = new CapturePaymentResult();
        var order = capturePaymentRequest.Order;
        var settings = await LoadSettingsAsync(order.StoreId);
        if (!HasCredentials(settings))
        {
            result.AddError(BarionDefaults.Messages.Incomplete);
            return result;
        }

        try
        {
            var (transaction, paymentId, initialTransactionId) = await GetOrCreateTransactionAsync(order);
            var transactionId = initialTransactionId;
            if (string.IsNullOrWhiteSpace(paymentId))
            {
                result.AddError(BarionDefaults.Messages.PaymentStartFailed);
                return result;
            }

            var credentials = transaction != null ? GetCredentials(settings, transaction) : GetCredentials(settings);
            using var orderLock = await BarionOrderLock.LockAsync(order.OrderGuid, BarionDefaults.OrderLockWaitMs);
            if (!orderLock.Entered)
            {
                result.AddError(BarionDefaults.Messages.OrderBusy);
                return result;
            }

            var current = await FetchValidatedStateAsync(credentials, transaction, paymentId, transactionId);
            if (current == null)
            {
                result.AddError($"Barion GetPaymentState failed for PaymentId {paymentId}.");
                return result;
            }

            if (current.IsPaid)
            {
                await HandlePaidAsync(transaction, current);
                ApplyPaymentAttributes(current, result, transaction);
                await SaveOrderNoteAsync(order, BarionDefaults.Noting.OrderPaid(paymentId, current.Total, current.Currency), false, false);
                return result;
            }

            if (!current.IsAuthorized)
            {
                result.AddError($"Barion payment state {FormatStatus(current)} is not supported for capture.");
                return result;
            }

            transactionId ??= current.ShopTransactionId;
            if (string.IsNullOrWhiteSpace(transactionId))
            {
                result.AddError($"Barion shop transaction id is missing for PaymentId {paymentId}.");
                return result;
            }

            var currencyCode = transaction?.CurrencyCode ?? current.ShopCurrency ?? current.Currency;
            var amount = transaction?.Amount ?? current.ShopTotal ?? (await GetOrderAmountAsync(order, settings)).amount;

            var request = new BarionFinishRequest
            {
                POSKey = credentials.PosKey,
                PaymentId = paymentId
            };

            request.Transactions.Add(new BarionTransactionToFinish
            {
                TransactionId = transactionId,
                Total = amount,
                Comment = BarionTextHelper.Truncate(BarionDefaults.CommentPrefix + order.CustomOrderNumber, BarionDefaults.CommentMaxLength)
            });

            var requestId = BarionDefaults.RequestIdPrefix + (transaction?.Id ?? order.Id);
            var delayed = IsDelayedCapture(transaction, current);
            var answer = delayed
                ? await _barionApiClient.CaptureAsync(credentials, request, requestId)
                : await _barionApiClient.FinishReservationAsync(credentials, request, requestId);
            if (answer.IsSuccessful == false)
            {
                result.AddError($"Barion {(delayed ? "capture" : "finish reservation")} failed with status {answer.Status}.");
                return result;
            }

            var captured = current;
            var done = BarionStatus.Is(answer.Status, BarionStatus.PaymentStatus.Succeeded);
            try
            {
                var stateAfter = await FetchValidatedStateAsync(credentials, transaction, paymentId, transactionId);
                if (stateAfter != null)
                {
                    captured = stateAfter;
                    done = done || stateAfter.IsPaid;
                }
            }
            catch (BarionException exc)
            {
                await LogAsync($"Post-capture GetPaymentState failed for order #{order.Id}: {exc.Message}");
            }

            if (!done)
            {
                result.AddError($"Barion {(delayed ? "capture" : "finish reservation")} response was not successful: {answer.Status ?? captured.PaymentStatus}.");
                return result;
            }

            await HandlePaidAsync(transaction, captured);
            ApplyPaymentAttributes(captured, result, transaction);
            await SaveOrderNoteAsync(order, BarionDefaults.Noting.OrderPaid(paymentId, amount, currencyCode) + $" ({(delayed ? "captured" : "reservation finished")})", false, false);

            if (_debugLogging)
                await LogAsync(BarionDefaults.Noting.CaptureDebug(order.Id, paymentId, delayed, answer.Status, captured.PaymentStatus));

            return result;
        }
        catch (BarionException exc)
        {
            if (_debugLogging)
                await LogAsync($"Barion error for order #{order.Id}: status={exc.Status}, code={exc.ErrorCode}, message={exc.Message}");
            result.AddError(BarionDefaults.Messages.ApiCallFailed + exc.Message);
        }
        catch (Exception exc)
        {
            if (_debugLogging)
                await LogAsync($"Barion error for order #{order.Id}: {exc.Message}");
            result.AddError(exc.InnerException != null ? exc.InnerException.Message : exc.Message);
        }

        return result;
    }

    #endregion
}
