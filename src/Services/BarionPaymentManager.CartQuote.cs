/*
 * Checks whether a cart can be paid through Barion and prices it for a payment.
 * GetCartWarningsAsync stops at the first of three blocking problems: an empty cart, a
 * non-positive total or an unsupported charge currency. Otherwise it gathers the store's cart and
 * item warnings plus minimum-amount, billing and shipping warnings, and returns them without
 * blanks or duplicates. BuildCartQuoteAsync recomputes the total and converts it to the charge
 * amount and currency through GetCartChargeAsync, then validates it. It also fingerprints the cart
 * and assigns an order Guid, either reused from a recent matching transaction or newly generated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

/// <summary>
/// Payment-side orchestration: validates the cart for Barion payment and quotes the charge
/// amount + currency of a cart.
/// </summary>
public partial class BarionPaymentManager : IBarionPaymentManager
{
    #region Validation

    /// <summary>Validates the cart for Barion payment. Empty result = OK.</summary>
    public virtual async Task<IList<string>> GetCartWarningsAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, BarionPaymentSettings settings)
    {
        var warnings = new List<string>();

        // A null or empty cart ends validation here with only the empty-cart warning, since every
        // later check works on the cart's contents.
        if (cart == null || !cart.Any())
        {
            warnings.Add(await GetResourceAsync(BarionDefaults.ResourceKey.CartEmpty));

            return warnings;
        }

        var orderTotal = (await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart)).shoppingCartTotal;
        // A null total means the store could not compute one, and a zero or negative total leaves
        // nothing to charge; either way the remaining checks are skipped.
        if (orderTotal is null || orderTotal.Value <= 0)
        {
            warnings.Add(await GetResourceAsync(BarionDefaults.ResourceKey.ZeroOrder));

            return warnings;
        }

        //currency support
        var currencyCode = await GetChargeCurrencyCodeAsync(settings);
        // The code checked is the charge currency from the settings, which can differ from the
        // working currency; it is inserted into the localized message.
        if (!IsSupportedCurrency(currencyCode))
        {
            warnings.Add(string.Format(await GetResourceAsync(BarionDefaults.ResourceKey.UnsupportedCurrency), currencyCode));

            return warnings;
        }

        //checkout attributes + per-item warnings
        var attributeXml = await _genericAttributeService.GetAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, store.Id);

        warnings.AddRange(await _shoppingCartService.GetShoppingCartWarningsAsync(cart, attributeXml, true));

        foreach (var sci in cart)
        {
            var product = await _productService.GetProductByIdAsync(sci.ProductId);

            // addRequiredProducts is false so validation never adds items to the cart, while every
            // warning category is turned on for each line.
            warnings.AddRange(await _shoppingCartService.GetShoppingCartItemWarningsAsync(
                customer: customer,
                shoppingCartType: sci.ShoppingCartType,
                product: product,
                storeId: store.Id,
                attributesXml: sci.AttributesXml,
                customerEnteredPrice: sci.CustomerEnteredPrice,
                rentalStartDate: sci.RentalStartDateUtc,
                rentalEndDate: sci.RentalEndDateUtc,
                quantity: sci.Quantity,
                addRequiredProducts: false,
                shoppingCartItemId: sci.Id,
                getStandardWarnings: true,
                getAttributesWarnings: true,
                getGiftCardWarnings: true,
                getRequiredProductWarnings: true,
                getRentalWarnings: true));
        }

        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

        if (!await _orderProcessingService.ValidateMinOrderSubtotalAmountAsync(cart))
        {
            // Minimum amounts are configured in the primary store currency, so they are converted
            // to the working currency before being formatted into the message.
            var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderSubtotalAmount, workingCurrency);

            warnings.Add(string.Format(await GetResourceAsync(BarionDefaults.ResourceKey.BelowMinimum), await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
        }

        // The subtotal and total minimums are checked independently, so both warnings can appear;
        // they share one message resource and differ only in the amount shown.
        if (!await _orderProcessingService.ValidateMinOrderTotalAmountAsync(cart))
        {
            var minOrderSubtotalAmount = await _currencyService.ConvertFromPrimaryStoreCurrencyAsync(_orderSettings.MinOrderTotalAmount, workingCurrency);

            warnings.Add(string.Format(await GetResourceAsync(BarionDefaults.ResourceKey.BelowMinimum), await _priceFormatter.FormatPriceAsync(minOrderSubtotalAmount, true, false)));
        }

        //billing address + customer email
        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        if (billingAddress is null)
        {
            warnings.Add(await GetResourceAsync(BarionDefaults.ResourceKey.NoBillingAddress));
        }
        else if (BarionTextHelper.PickEmail(billingAddress.Email, customer.Email) is null)
        {
            warnings.Add(await GetResourceAsync(BarionDefaults.ResourceKey.NoEmail));
        }

        //shipping (only for carts that require shipping)
        if (await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart))
        {
            var pickupPoint = await _genericAttributeService.GetAttributeAsync<PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, store.Id);
            // A selected pickup point replaces the shipping address and option only when pickup in
            // store is allowed; otherwise both must be present.
            if (!_shippingSettings.AllowPickupInStore || pickupPoint == null)
            {
                var shippingAddress = await _customerService.GetCustomerShippingAddressAsync(customer);
                var shippingOption = await _genericAttributeService.GetAttributeAsync<ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, store.Id);
                if (shippingAddress == null || shippingOption is null)
                {
                    warnings.Add(await GetResourceAsync(BarionDefaults.ResourceKey.NoShipping));
                }
            }
        }

        // Blank or whitespace entries are dropped and identical messages from the different checks
        // collapse to one.
        return warnings.Where(w => !string.IsNullOrWhiteSpace(w)).Distinct().ToList();
    }

    #endregion

    #region Quote

    /// <summary>
    /// Computes (and optionally builds the snapshot of) a cart payment quote: cart total, charge
    /// amount + currency, language/currency ids, locale, the per-cart order Guid and the
    /// cart fingerprint.
    /// </summary>
    public virtual async Task<BarionCartQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Customer customer, Store store, BarionPaymentSettings settings)
    {
        // A null settings argument loads the settings of the given store.
        settings ??= await LoadSettingsAsync(store.Id);

        // Barion is saved as the selected payment method before any check that can throw, so it
        // stays selected even when the quote fails.
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

        var (orderTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart);
        // Same total rule as in GetCartWarningsAsync, but here a null or non-positive total throws
        // instead of producing a warning.
        if (orderTotal is null || orderTotal.Value <= 0)
            throw new NopException(await GetResourceAsync(BarionDefaults.ResourceKey.ZeroOrder));

        var language = await _workContext.GetWorkingLanguageAsync();
        var workingCurrency = await _workContext.GetWorkingCurrencyAsync();

        //keep customer.LanguageId/CurrencyId synced with the working language/currency
        var customerInDb = await _workContext.GetCurrentCustomerAsync();
        // Applies only when the quoted customer is the current one; setting the working language
        // or currency again stores its id on the customer when it differs.
        if (customerInDb is not null && customerInDb.Id == customer.Id)
        {
            if (language is not null && customerInDb.LanguageId != language.Id)
                await _workContext.SetWorkingLanguageAsync(language);

            if (workingCurrency is not null && customerInDb.CurrencyId != workingCurrency.Id)
                await _workContext.SetWorkingCurrencyAsync(workingCurrency);
        }

        var (amount, currency, rate) = await GetCartChargeAsync(orderTotal.Value, settings);

        // Trimming and upper-casing make " huf " and "HUF" validate and fingerprint the same way.
        var currencyCode = (currency.CurrencyCode ?? string.Empty).Trim().ToUpperInvariant();
        var amountError = await ValidateTransactionAsync(amount, currencyCode);
        if (amountError is not null)
            throw new NopException(amountError);

        // LanguageId and CurrencyId fall back to 0 when there is no working language or currency.
        var quote = new BarionCartQuote
        {
            OrderTotal = orderTotal.Value,
            Amount = amount,
            Currency = currency,
            CurrencyCode = currencyCode,
            Rate = rate,
            Fingerprint = await ComputeCartFingerprintAsync(customer, store.Id, cart, orderTotal.Value, currencyCode),
            LanguageId = language?.Id ?? 0,
            CurrencyId = workingCurrency?.Id ?? 0,
            Locale = BarionLocaleHelper.ToLocale(language?.LanguageCulture)
        };

        //the order-lines snapshot
        if (settings.SendOrderLines)
        {
            try
            {
                // A failed snapshot is logged and left null, so the quote still succeeds and the
                // payment later carries a single aggregate order line.
                quote.Snapshot = await PrepareCartAsync(cart, customer, store, quote.LanguageId);
            }
            catch (Exception exception)
            {
                await _logger.WarningAsync($"Barion snapshot build for customer {customer.Id} failed, falling back to an aggregate-only order line: {exception.Message}", exception);
                quote.Snapshot = null;
            }
        }

        //reuse the OrderGuid of a recent transaction of this cart+store unless an order already has it, else a fresh one
        var reuse = await _barionTransactionService.GetReusableAfterPaymentTransactionAsync(
            customer.Id,
            store.Id,
            quote.Fingerprint,
            DateTime.UtcNow.AddMinutes(-BarionDefaults.OrderGuidReuseMinutes));
        // A Guid already used by an order cannot serve a new one, so such a match is dropped and a
        // fresh Guid is generated below.
        if (reuse is not null && await _orderService.GetOrderByGuidAsync(reuse.OrderGuid) is not null)
            reuse = null;

        quote.OrderGuid = reuse?.OrderGuid ?? Guid.NewGuid();
        // Reused lets callers tell a carried-over Guid from a new one.
        quote.Reused = reuse is not null;

        if (_showDebugInfo)
            await LogMessageAsync($"BarionQuote: customer={customer.Id} store={store.Id} total={orderTotal.Value} charge={BarionMoney.Format(quote.Amount, quote.CurrencyCode)} rate={rate} multiCurrency={settings.SupportMultiCurrency} locale={quote.Locale} fingerprint={quote.Fingerprint} orderGuid={quote.OrderGuid} reused={quote.Reused} hasSnapshot={quote.Snapshot != null}");

        return quote;
    }

    #endregion
}
