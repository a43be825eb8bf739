/*
 * Supports placing store orders for Barion payments started before an order exists.
 * ComputeCartFingerprintAsync feeds BarionCartFingerprint with everything that shapes the cart's
 * price: items, checkout attributes, shipping or pickup choice, address ids, coupons, reward point
 * use, the total and the charge currency. An unchanged cart therefore yields the same fingerprint.
 * GetOrCreateOrderAsync returns the order already placed under the transaction's order Guid, or
 * places one for the transaction's customer and store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Common;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager : IBarionPaymentManager
{
    private async Task<string> ComputeCartFingerprintAsync(
        Nop.Core.Domain.Customers.Customer customer,
        int storeId,
        IList<ShoppingCartItem> cart,
        decimal orderTotal,
        string currencyCode)
    {
        var checkoutAttributes = await _genericAttributeService.GetAttributeAsync<string>(
            customer,
            NopCustomerDefaults.CheckoutAttributes,
            storeId);

        var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(
            customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute,
            storeId);

        var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(
            customer,
            NopCustomerDefaults.SelectedPickupPointAttribute,
            storeId);

        // Coupon codes are read without a store id, unlike the other attributes, and both codes
        // are joined by a newline into one value.
        var discountCoupon = await _genericAttributeService.GetAttributeAsync<string>(
            customer,
            NopCustomerDefaults.DiscountCouponCodeAttribute);

        var giftCardCoupons = await _genericAttributeService.GetAttributeAsync<string>(
            customer,
            NopCustomerDefaults.GiftCardCouponCodesAttribute);

        var discountAndGift = $"{discountCoupon}\n{giftCardCoupons}";

        var useRewardPoints = await _genericAttributeService.GetAttributeAsync<bool>(
            customer,
            NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute,
            storeId);

        // A missing shipping option or pickup point contributes an empty string, so having none is
        // itself part of the fingerprint.
        return BarionCartFingerprint.Compute(
            cart.Select((sci) => new BarionCartFingerprint.Item(
                sci.ProductId,
                sci.AttributesXml,
                sci.Quantity,
                sci.CustomerEnteredPrice,
                sci.RentalStartDateUtc,
                sci.RentalEndDateUtc)),
            checkoutAttributes: checkoutAttributes,
            shippingMethod: shippingOption == null
                ? ""
                : $"{shippingOption.Name}\n{shippingOption.ShippingRateComputationMethodSystemName}",
            pickupPoint: pickupPoint == null
                ? ""
                : $"{pickupPoint.Id}\n{pickupPoint.ProviderSystemName}",
            billingAddressId: customer.BillingAddressId,
            shippingAddressId: customer.ShippingAddressId,
            discountAndGift: discountAndGift,
            useRewardPoints: useRewardPoints,
            orderTotal: orderTotal,
            currencyCode: currencyCode);
    }

    private async Task<(Order order, IList<string> warnings, bool cartChanged)> GetOrCreateOrderAsync(BarionTransaction transaction)
    {
        var warnings = new List<string>();

        // Checking the Guid first means a repeated call for the same transaction returns the
        // existing order with no warnings instead of placing a second one.
        var existingOrder = await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);
        if (existingOrder != null)
            return (existingOrder, warnings, false);

        var customer = await _customerService.GetCustomerByIdAsync(transaction.CustomerId);
        // A missing or deleted customer yields a null order and a warning carrying the stored
        // customer id.
        if (customer == null || customer.Deleted)
        {
            warnings.Add(string.Format(await GetResourceAsync("Barion.Warning.CustomerNotFound"), transaction.CustomerId));
            return (null, warnings, false);
        }

        // If the stored store no longer exists, the current store is used.
        var store = await _storeService.GetStoreByIdAsync(transaction.StoreId)
            ?? await _storeContext.GetCurrentStoreAsync();

        var cartChanged = false;
        // The order is placed under the language and currency stored on the transaction, so texts
        // and prices follow those of the payment.
        var order = await ExecuteInCustomerLanguageAsync<Order>(
            customer,
            transaction.LanguageId,
            transaction.CurrencyId,
            async () =>
            {
                return await PlaceOrderAsync(customer, store, transaction, warnings);
            });

        return (order, warnings, cartChanged);
    }
}
