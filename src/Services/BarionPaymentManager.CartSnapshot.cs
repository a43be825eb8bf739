/*
 * Builds a snapshot of a shopping cart for the payment flow, holding per-item localized names and
 * tax-adjusted prices, cart subtotals and discounts, shipping totals and method, a pickup flag,
 * the payment handling fee, gift card amounts, reward points and the order total. Every value
 * comes from the store's product, cart, tax, order-total, payment and generic-attribute services;
 * the method only gathers their results. It throws when the cart is empty or when shipping or the
 * order total can't be calculated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager : IBarionPaymentManager
{
    public virtual async Task<BarionCartSnapshot> PrepareCartAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, int languageId)
    {
        // The cart check runs before the argument checks, so an empty cart with a null customer
        // throws NopException rather than ArgumentNullException.
        if (cart == null || !cart.Any())
            throw new NopException("Cart is empty");

        ArgumentNullException.ThrowIfNull(customer, nameof(customer));
        ArgumentNullException.ThrowIfNull(store, nameof(store));

        var order = new BarionCartSnapshot
        {
            IsCart = true,
            Label = "Purchase order",
            LanguageId = languageId
        };

        foreach (var cartItem in cart)
        {
            var product = await _productService.GetProductByIdAsync(cartItem.ProductId);
            // Items whose product is no longer found are skipped, so Items can have fewer entries
            // than the cart, while the subtotals below still cover the whole cart.
            if (product == null)
                continue;

            var (unitPrice, _, _) = await _shoppingCartService.GetUnitPriceAsync(cartItem, true);
            var (subTotal, _, _, _) = await _shoppingCartService.GetSubTotalAsync(cartItem, true);

            // The subtotal is the line total for the whole quantity, so PriceInclTax covers all
            // units while UnitPriceInclTax covers one. Each price goes through the tax service,
            // with true for the price including tax and false for the price without it.
            order.Items.Add(new BarionSnapshotItem
            {
                Reference = cartItem.Id,
                ProductId = product.Id,
                Sku = product.Sku,
                Name = await _localizationService.GetLocalizedAsync(product, p => p.Name, languageId),
                Quantity = cartItem.Quantity,
                UnitPriceInclTax = (await _taxService.GetProductPriceAsync(product, unitPrice, true, customer)).Item1,
                PriceInclTax = (await _taxService.GetProductPriceAsync(product, subTotal, true, customer)).Item1,
                PriceExclTax = (await _taxService.GetProductPriceAsync(product, subTotal, false, customer)).Item1
            });
        }

        var (subTotalDiscountInclTax, subTotalDiscountExclTax, _, subTotalInclTax, subTotalExclTax, _, _, _) =
            await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
        order.SubTotalInclTax = subTotalInclTax;
        order.SubTotalExclTax = subTotalExclTax;
        order.SubTotalDiscountInclTax = subTotalDiscountInclTax;
        order.SubTotalDiscountExclTax = subTotalDiscountExclTax;

        var (shippingInclTax, shippingExclTax, _, _) = await _orderTotalCalculationService.GetShoppingCartShippingTotalsAsync(cart);
        // Both shipping values must be present. If either is null, the snapshot is abandoned
        // rather than sent with missing shipping.
        if (!shippingInclTax.HasValue || !shippingExclTax.HasValue)
            throw new NopException("Shipping total couldn't be calculated");

        order.ShippingInclTax = shippingInclTax.Value;
        order.ShippingExclTax = shippingExclTax.Value;

        // The method name is null when the customer has no stored shipping option for this store.
        order.ShippingMethod = (await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer,
            NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id))?.Name;

        // Because of the short-circuit, the pickup-point attribute is read only when pickup in
        // store is allowed.
        order.PickupInStore = _shippingSettings.AllowPickupInStore &&
            await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer,
                NopCustomerDefaults.SelectedPickupPointAttribute, store.Id) != null;

        // The fee is looked up under this plugin's system name and then taxed both ways.
        var paymentFee = await _paymentService.GetAdditionalHandlingFeeAsync(cart, PluginLog.SystemName);
        order.PaymentFeeInclTax = (await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentFee, true, customer)).Item1;
        order.PaymentFeeExclTax = (await _taxService.GetPaymentMethodAdditionalFeeAsync(paymentFee, false, customer)).Item1;

        var (orderTotal, orderDiscount, _, appliedGiftCards, _, redeemedRewardPointsAmount) =
            await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true);
        if (!orderTotal.HasValue)
            throw new NopException("Order total couldn't be calculated");

        order.OrderDiscount = orderDiscount;
        // A null gift card list counts as empty. Only the usable amounts above zero are kept, not
        // the cards themselves.
        order.GiftCards = (appliedGiftCards ?? new List<AppliedGiftCard>())
            .Select(g => g.AmountCanBeUsed)
            .Where(v => v > decimal.Zero)
            .ToList();
        order.RewardPointsAmount = redeemedRewardPointsAmount;
        order.OrderTotal = orderTotal.Value;

        return order;
    }
}
