/*
 * Fills a start request from the settings, the transaction, the customer and their addresses, and
 * turns a placed order into a cart snapshot that feeds order lines later. StartAsync does not
 * contact the gateway; its caller completes the request and sends it.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

/// <summary>
/// Barion payment manager
/// </summary>
public partial class BarionPaymentManager : IBarionPaymentManager
{
    #region IBarionPaymentManager

    /// <summary>
    /// Starts the Barion payment
    /// </summary>
    public async Task<BarionStartRequest> StartAsync(
        BarionPaymentSettings settings,
        BarionTransaction transaction,
        TaxDisplayType taxDisplayType,
        string orderNumber,
        Address? billingAddress,
        Address? shippingAddress,
        Customer? customer,
        bool afterPayment,
        Language? language,
        string returnUrl)
    {
        // The payer hint comes from the billing email or the customer email. If neither yields
        // one, it throws with a localized message, so no request is built without a payer email.
        var payerHint = BarionTextHelper.PickEmail(billingAddress?.Email, customer?.Email)
            ?? throw new NopException(await GetResourceAsync(BarionDefaults.ResourceKey.QueryNoEmail));

        var credentials = GetCredentials(settings);

        var paymentType = transaction.PaymentType;
        var request = new BarionStartRequest
        {
            POSKey = credentials.PosKey,
            PaymentType = MapPaymentType(paymentType),
            PaymentWindow = BarionTimeSpanHelper.FromMinutes(BarionTimeSpanHelper.Clamp(settings.PaymentWindowMinutes, 1, BarionDefaults.PaymentWindowMaxMinutes)),
            DelayedCapturePeriod = paymentType == BarionPaymentType.DelayedCapture ? BarionTimeSpanHelper.FromDays(BarionTimeSpanHelper.Clamp(settings.DelayedCapturePeriodDays, 1, BarionDefaults.DelayedCaptureMaxDays)) : null,
            ReservationPeriod = paymentType == BarionPaymentType.Reservation ? BarionTimeSpanHelper.FromDays(BarionTimeSpanHelper.Clamp(settings.ReservationPeriodDays, 1, BarionDefaults.ReservationMaxDays)) : null,
            GuestCheckOut = settings.GuestCheckOut,
            FundingSources = GetFundingSources(settings.FundingSources, paymentType, afterPayment),
            PaymentRequestId = transaction.Stamp,
            PayerHint = payerHint,
            CardHolderNameHint = BarionTextHelper.CardHolderName(billingAddress?.FirstName, billingAddress?.LastName),
            RedirectUrl = BarionTextHelper.Truncate(returnUrl, BarionDefaults.UrlMaxLength),
            OrderNumber = BarionTextHelper.Truncate(orderNumber, BarionDefaults.OrderNumberMaxLength),
            Locale = BarionLocaleHelper.ToLocale(language?.LanguageCulture),
            Currency = transaction.CurrencyCode,
            PayerPhoneNumber = BarionTextHelper.PhoneDigits(billingAddress?.PhoneNumber),
            ShippingAddress = await PrepareShippingAddressAsync(shippingAddress ?? billingAddress),
            BillingAddress = await CreateBillingAddressAsync(billingAddress)
        };

        // A single payee transaction carries the whole amount.
        request.Transactions.Add(new BarionPaymentTransaction
        {
            POSTransactionId = transaction.Stamp,
            Payee = credentials.Payee,
            Total = transaction.Amount,
            Comment = BarionTextHelper.Description(settings.Description, orderNumber)
        });

        var callbackUrl = GetCallbackUrl();

        // A callback URL is set only when it is publicly reachable. A store served from a
        // non-public address starts payments without one.
        if (IsPublicUrl(callbackUrl))
            request.CallbackUrl = callbackUrl;

        return request;
    }

    /// <summary>
    /// Gets the Barion cart snapshot of the order
    /// </summary>
    public async Task<BarionCartSnapshot> GetOrderSnapshotAsync(Order order)
    {
        // IsCart = false marks the snapshot as built from a placed order rather than from a live
        // cart.
        ArgumentNullException.ThrowIfNull(order);

        var snapshot = new BarionCartSnapshot
        {
            IsCart = false,
            Label = $"{BarionTextHelper.DefaultLabel} {order.CustomOrderNumber}",
            SubTotalInclTax = order.OrderSubtotalInclTax,
            SubTotalExclTax = order.OrderSubtotalExclTax,
            SubTotalDiscountInclTax = order.OrderSubTotalDiscountInclTax,
            SubTotalDiscountExclTax = order.OrderSubTotalDiscountExclTax,
            ShippingInclTax = order.OrderShippingInclTax,
            ShippingExclTax = order.OrderShippingExclTax,
            ShippingMethod = order.ShippingMethod,
            PickupInStore = order.PickupInStore,
            PaymentFeeInclTax = order.PaymentMethodAdditionalFeeInclTax,
            PaymentFeeExclTax = order.PaymentMethodAdditionalFeeExclTax,
            OrderDiscount = order.OrderDiscount,
            OrderTotal = order.OrderTotal,
            LanguageId = order.CustomerLanguageId
        };

        var items = await _orderService.GetOrderItemsAsync(order.Id);

        foreach (var item in items)
        {
            // If the product no longer exists, the item is still added, with a null SKU and a null
            // name.
            var product = await _productService.GetProductByIdAsync(item.ProductId);

            snapshot.Items.Add(new BarionSnapshotItem
            {
                Reference = item.Id,
                ProductId = item.ProductId,
                Sku = product?.Sku,
                Name = product is null ? null : await _localizationService.GetLocalizedAsync(product, p => p.Name, order.CustomerLanguageId),
                Quantity = item.Quantity,
                UnitPriceInclTax = item.UnitPriceInclTax,
                PriceInclTax = item.PriceInclTax,
                PriceExclTax = item.PriceExclTax
            });
        }

        // Only gift card uses with a positive value are recorded, one entry per use.
        foreach (var usageHistory in await _giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            if (usageHistory.UsedValue > decimal.Zero)
                snapshot.GiftCards.Add(usageHistory.UsedValue);
        }

        // Redeemed reward points are included only when the history entry still exists and its
        // used amount is positive.
        if (order.RedeemedRewardPointsEntryId.HasValue)
        {
            var rewardPoints = await _rewardPointService.GetRewardPointsHistoryEntryByIdAsync(order.RedeemedRewardPointsEntryId.Value);

            if (rewardPoints is not null && rewardPoints.UsedAmount > decimal.Zero)
                snapshot.RewardPointsAmount = rewardPoints.UsedAmount;
        }

        return snapshot;
    }

    #endregion
}
