/*
 * Shared helpers for the manager: rounding money, running an action as another customer with their
 * language and currency, recording the payment method in an order's custom values, writing a
 * detailed transaction note, and looking up localized resources.
 */
using System.Net.Http;
using System.Text;
using System.Web;
using FluentMigrator.Runner;
using MelveVo.Plugin.Payments.BarionPayment.Data;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Models;
using Task = System.Threading.Tasks.Task;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager : IBarionPaymentManager
{
    /// <summary>
    /// Store price rounding runs only when the setting is on and a currency object is given.
    /// BarionMoney.Round always runs after it, with an explicit code taking precedence over the
    /// currency's own code.
    /// </summary>
    private async Task<decimal> RoundMoneyAsync(decimal amount, Currency? currency = null, string? currencyCode = null) {
        if (_shoppingCartSettings.RoundPricesDuringCalculation && currency is not null)
            amount = await _priceCalculationService.RoundPriceAsync(amount, currency);

        return BarionMoney.Round(amount, currencyCode ?? currency?.CurrencyCode);
    }

    /// <summary>
    /// Makes the given customer current if they are not already, applies the requested language and
    /// currency, runs the action and restores the original customer in finally. The working
    /// language and currency it sets are not switched back here.
    /// </summary>
    private async Task<T> ExecuteInCustomerLanguageAsync<T>(Customer? customer, int languageId, int currencyId, Func<Task<T>> action) {
        var originalCustomer = await _workContext.GetCurrentCustomerAsync();
        var customerChanged = originalCustomer is null || originalCustomer.Id != customer.Id;

        try {
            if (customerChanged)
                await _workContext.SetCurrentCustomerAsync(customer);

            var currentCustomer = await _workContext.GetCurrentCustomerAsync();

            // Language and currency are applied only if the customer switch actually took effect.
            if (currentCustomer is not null && currentCustomer.Id == customer.Id) {
                // An id of zero or less leaves the language unchanged. A language is applied only
                // if it exists, is published and differs from the customer's own.
                if (languageId > 0) {
                    var language = await _languageService.GetLanguageByIdAsync(languageId);

                    if (language is not null && language.Published && currentCustomer.LanguageId != language.Id)
                        await _workContext.SetWorkingLanguageAsync(language);
                }

                if (currencyId > 0) {
                    var currency = await _currencyService.GetCurrencyByIdAsync(currencyId);

                    if (currency is not null && currency.Published && currentCustomer.CurrencyId != currency.Id)
                        await _workContext.SetWorkingCurrencyAsync(currency);
                }
            }

            return await action();
        }
        finally {
            // Restores only when a switch was made and there was an original customer to go back
            // to.
            if (customerChanged && originalCustomer is not null)
                await _workContext.SetCurrentCustomerAsync(originalCustomer);
        }
    }

    /// <summary>
    /// A blank method name is ignored. The name is stored under the localized payment-method label,
    /// or under the plugin system name when that label is blank.
    /// </summary>
    private async Task MarkOrderMethodAsync(string methodName, Order order) {
        if (string.IsNullOrWhiteSpace(methodName))
            return;

        order = await _orderService.GetOrderByIdAsync(order.Id);

        var customValues = new CustomValues();
        customValues.FillByXml(order.CustomValuesXml, false);

        var customName = await GetResourceAsync(BarionDefaults.ResourceKey.PaymentMethodName);

        if (string.IsNullOrWhiteSpace(customName))
            customName = PluginLog.SystemName;

        // An existing entry under the same label, compared case-insensitively, is left as it is,
        // so the first value written stays and repeated calls do not save the order again.
        if (customValues.Any(x => string.Equals(x.Key, customName, StringComparison.OrdinalIgnoreCase)))
            return;

        customValues[customName] = methodName;
        order.CustomValuesXml = customValues.SerializeToXml();

        await _orderService.UpdateOrderAsync(order);
    }

    /// <summary>
    /// Builds a multi-line note listing the transaction's mode, stamp, gateway ids, short
    /// reference, amount, payment type, status, funding, items mode and the caller-supplied source.
    /// The note is stored as hidden from the customer and is not logged as an error.
    /// </summary>
    private async Task SaveOrderNoteAsync(Order order, BarionTransaction transaction, BarionPaymentData data, string source) {
        var sb = new StringBuilder();

        sb.AppendLine("BARION - KARTYAS FIZETES");
        sb.AppendLine($"Muvelet: {transaction.Mode}");
        sb.AppendLine($"Stamp: {transaction.Stamp}");
        sb.AppendLine($"PaymentId: {transaction.PaymentId}");
        sb.AppendLine($"TransactionId: {transaction.TransactionId}");
        sb.AppendLine($"PosTransactionId: {transaction.OrderNumber}");
        sb.AppendLine($"Ertek: {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}");
        sb.AppendLine($"Fizetesi mod: {transaction.PaymentType}");
        // DescribeStatus adds the shop transaction status when it differs from the payment status.
        sb.AppendLine($"Status: {DescribeStatus(data)}");
        if (!string.IsNullOrWhiteSpace(data.FundingText))
            sb.AppendLine($"Finanszirozas: {data.FundingText}");

        sb.AppendLine($"Tetelek: {transaction.ItemsMode}");
        sb.AppendLine($"Forras: {source}");

        if (transaction.IsTest)
            sb.AppendLine("Tesztkornyezet volt hasznalva.");

        await SaveOrderNoteAsync(order, sb.ToString(), false, false);
    }

    private async Task<string> ResourceAsync(string resource) {
        return await _localizationService.GetResourceAsync(resource);
    }
}
