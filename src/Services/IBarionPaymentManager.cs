/*
 * Declares the payment operations the add-on relies on, from loading per-store settings through
 * charging, callbacks and after-sale actions. Settings loaded for a store feed the credential,
 * currency, warning and quote members. A quote built from the cart is then passed back, together
 * with that same cart, to create the cart payment. Payment results arrive as payment data for a
 * stored transaction, labelled with a source string, and can be fetched in a quick or a full form.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public interface IBarionPaymentManager
{
    Task<BarionPaymentSettings> LoadSettingsAsync(int storeId);

    bool HasCredentials(BarionPaymentSettings settings);

    /// <summary>
    /// Yields the credentials object that TestConnectionAsync accepts, so a connection can be
    /// tested with credentials taken from stored settings.
    /// </summary>
    BarionCredentials GetCredentials(BarionPaymentSettings settings);
    string GetCallbackUrl();
    bool IsPublicUrl(string url);
    Task<string> TestConnectionAsync(BarionCredentials credentials);

    bool IsSupportedCurrency(string currencyCode);

    Task<string> GetChargeCurrencyCodeAsync(BarionPaymentSettings settings);
    /// <summary>
    /// Starts from an order total in the primary currency and returns the amount to charge together
    /// with the currency and exchange rate used; GetOrderAmountAsync returns the same trio but
    /// names the currency as a code.
    /// </summary>
    Task<(decimal Amount, Currency Currency, decimal ExchangeRate)> GetCartChargeAsync(decimal orderTotalPrimary, BarionPaymentSettings settings);
    Task<(decimal Amount, string Currency, decimal ExchangeRate)> GetOrderAmountAsync(Order order, BarionPaymentSettings settings);

    Task<IList<string>> GetCartWarningsAsync(IList<ShoppingCartItem> cart, Nop.Core.Domain.Customers.Customer customer, Store store, BarionPaymentSettings settings);

    Task<BarionCartQuote> BuildCartQuoteAsync(IList<ShoppingCartItem> cart, Nop.Core.Domain.Customers.Customer customer, Store store, BarionPaymentSettings settings);
    Task<BarionTransaction> CreatePaymentForCartAsync(BarionCartQuote quote, IList<ShoppingCartItem> cart, Nop.Core.Domain.Customers.Customer customer, Store store, string returnUrl);

    /// <summary>
    /// ReusedExisting in the returned pair tells callers whether an already paid transaction was
    /// reused instead of starting a new payment.
    /// </summary>
    Task<(BarionTransaction Transaction, bool ReusedExisting)> CreatePaymentForOrderAsync(Order order, Nop.Core.Domain.Customers.Customer customer, string returnUrl);

    Task<BarionConfirmResult> ProcessPaymentResultAsync(BarionTransaction transaction, BarionPaymentData data, string source, bool quick = false);

    Task<BarionPaymentData> GetPaymentDataAsync(BarionTransaction transaction, bool quick = false);

    Task<BarionCallbackResult> ProcessCallbackAsync(string paymentId);
    Task ReconcileAsync();

    Task<Order> GetNopCommerceOrderAsync(Guid orderGuid);
    Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest);
    Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest);
    Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest);

    /// <summary>
    /// Both flags default to false, so an ordinary note needs only the order and its text.
    /// </summary>
    Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false);
}
