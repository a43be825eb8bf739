/*
 * Matches Barion transactions with store orders in both directions, converts an order total into
 * the transaction's currency, and looks up the country, state and language details used in payment
 * data. ResolveCompletionContextAsync finds the transaction for an order, and ResolveOrderAsync
 * finds the order for a transaction. GetOrderTotalInTransactionCurrencyAsync and
 * GetCustomerCurrencyRateAsync choose an exchange rate in the same order, so a change to one
 * should be mirrored in the other.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.BarionPayment.Services
{
    public partial class BarionPaymentManager : IBarionPaymentManager
    {
        public async Task LogMessageAsync(string message)
        {
            // Messages go to the plug-in's debug log, and only while showDebugInfo is on.
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        public async Task<(BarionTransaction Transaction, string PaymentId, string TransactionId)> ResolveCompletionContextAsync(Order order)
        {
            // Looking up by both order id and order GUID finds transactions whichever key was
            // stored, and the same record may appear twice. Duplicates are harmless because only
            // the first match is used. Records with a blank PaymentId are discarded.
            var transactions = (await _barionTransactionService.GetTransactionsByOrderIdAsync(order.Id))
                .Concat(await _barionTransactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid))
                .Where(t => !string.IsNullOrWhiteSpace(t.PaymentId))
                .ToList();

            // An authorized transaction wins. Otherwise the first transaction created in
            // after-payment mode is taken.
            var transaction = transactions.FirstOrDefault(t => t.Status == BarionTransactionStatus.Authorized)
                ?? transactions.FirstOrDefault(t => t.Mode == CreateOrderMode.AfterPayment);

            if (transaction != null)
                return (transaction, transaction.PaymentId, transaction.TransactionId);

            // When no transaction matches, Transaction is null and both ids come from the order's
            // authorization fields, passed through NormalizeGuid.
            return (null, BarionTextHelper.NormalizeGuid(order.AuthorizationTransactionId), BarionTextHelper.NormalizeGuid(order.AuthorizationTransactionCode));
        }

        public async Task<Order> ResolveOrderAsync(BarionTransaction transaction)
        {
            Order order = null;
            // The id lookup runs only for positive ids. A zero id, or an id with no matching
            // order, falls back to the GUID, and the result can still be null.
            if (transaction.OrderId > 0)
                order = await _orderService.GetOrderByIdAsync(transaction.OrderId);

            if (order == null)
                order = await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);

            return order;
        }

        public async Task<Currency> GetPrimaryStoreCurrencyAsync()
        {
            return await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        }

        private async Task<decimal> GetOrderTotalInTransactionCurrencyAsync(Order order, BarionTransaction transaction)
        {
            var primaryCurrency = await GetPrimaryStoreCurrencyAsync();
            var amount = order.OrderTotal;
            if (!SameText(transaction.CurrencyCode, primaryCurrency?.CurrencyCode))
            {
                // The rate is chosen in this order: the after-payment transaction rate, then the
                // order's rate when the customer paid in this currency, then any positive
                // transaction rate, else 1. Example: a total of 100 with a matching order rate of
                // 390 becomes 39000.
                var rate = transaction.Mode == CreateOrderMode.AfterPayment && transaction.CurrencyRate > 0
                    ? transaction.CurrencyRate
                    : SameText(order.CustomerCurrencyCode, transaction.CurrencyCode) && order.CurrencyRate > 0
                        ? order.CurrencyRate
                        : transaction.CurrencyRate > 0 ? transaction.CurrencyRate : 1M;
                amount *= rate;
            }

            // For a currency code the store does not know, the primary currency is passed on, but
            // the transaction's own code still goes with it.
            var currency = await _currencyService.GetCurrencyByCodeAsync(transaction.CurrencyCode) ?? primaryCurrency;
            return await RoundMoneyAsync(amount, currency, transaction.CurrencyCode);
        }

        public async Task<string> GetCountryAlpha2Async(Address address)
        {
            if (address?.CountryId == null)
            {
                return null;
            }

            var country = await _countryService.GetCountryByIdAsync(address.CountryId.Value);
            // A missing country becomes an empty string, so the length check returns null instead
            // of throwing.
            string code = (country?.TwoLetterIsoCode ?? "").Trim().ToUpperInvariant();
            return code.Length == 2 ? code : null;
        }

        public async Task<string> GetStateProvinceAlpha2Async(Address address)
        {
            if (address?.StateProvinceId == null)
            {
                return null;
            }

            var state = await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value);
            string value = (state?.Abbreviation ?? "").Trim();
            // Only exactly two ASCII letters pass. " ny " gives "NY", while "N1" or "NSW" gives
            // null.
            return (value.Length == 2 && value.All(char.IsAsciiLetter)) ? value.ToUpperInvariant() : null;
        }

        public async Task<Language> GetLanguageAsync(int languageId)
        {
            Language language = null;
            if (languageId > 0)
            {
                language = await _languageService.GetLanguageByIdAsync(languageId);
            }

            // A non-positive id, or an id with no matching language, falls back to the working
            // language.
            return language ?? (await _workContext.GetWorkingLanguageAsync());
        }

        public async Task<decimal> GetCustomerCurrencyRateAsync(Order order, string currencyCode, bool afterPayment, decimal transactionRate)
        {
            var primary = await GetPrimaryStoreCurrencyAsync();
            // The transaction currency matching the primary currency always gives 1, whatever
            // rates are stored. The remaining checks follow the same order as the total
            // conversion.
            if (SameText(currencyCode, primary?.CurrencyCode)) return 1;
            if (afterPayment && transactionRate > 0) return transactionRate;
            if (SameText(order.CustomerCurrencyCode, currencyCode) && order.CurrencyRate > 0) return order.CurrencyRate;
            return transactionRate > 0 ? transactionRate : 1M;
        }
    }
}
