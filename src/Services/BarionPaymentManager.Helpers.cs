/*
 * Helpers that complete a Barion start request and book refunds. ApplyOrderLinesAsync fills the
 * first transaction of the request with detailed lines built from a cart snapshot when that is
 * enabled and succeeds, and otherwise with one summary line; it records the chosen mode on the
 * stored transaction. FinalizeRefundAsync mirrors a Barion refund on the store order as a full or
 * partial offline refund, then marks the refund booked. CreateBillingAddressAsync maps a store
 * address into Barion's billing address shape.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core.Domain.Common;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager : IBarionPaymentManager
{
    #region helpers

    private async Task ApplyOrderLinesAsync(BarionStartRequest request, BarionTransaction transaction,
        BarionPaymentSettings settings, BarionCartSnapshot? snapshot, decimal rate)
    {
        var paymentTransaction = request.Transactions.First();
        // Summary is the default and switches to Detailed only after the builder returns at least
        // one item, so any failure below leaves the summary path in place.
        transaction.ItemsMode = BarionItemsMode.Summary;
        if (settings.SendOrderLines && snapshot != null)
        {
            try
            {
                // The transaction's own language is preferred, so the summary text matches the
                // language the payment was started in; 0 falls back to the current one.
                var summaryText = transaction.LanguageId > 0
                    ? await _localizationService.GetResourceAsync(BarionDefaults.OrderSummaryResourceName,
                        transaction.LanguageId, true)
                    : await GetResourceAsync(BarionDefaults.OrderSummaryResourceName);
                var items = BarionItemBuilder.Build(snapshot, rate, transaction.CurrencyCode, transaction.Amount,
                    summaryText, out var rounding);

                // The rounding value is only logged, and only when it exceeds the currency's
                // tolerance.
                if (_showDebugInfo &&
                    Math.Abs(rounding) > BarionMoney.Tolerance(transaction.CurrencyCode))
                {
                    await LogMessageAsync(
                        $"Barion order line rounding for {snapshot.Label}: " +
                        $"expected {BarionMoney.Format(rounding, transaction.CurrencyCode)}, " +
                        $"Barion {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}");
                }

                if (items.Any())
                {
                    paymentTransaction.Items = items;
                    transaction.ItemsMode = BarionItemsMode.Detailed;
                }
            }
            catch (Exception exception)
            {
                // Builder errors are logged and swallowed; ItemsMode is still Summary, so the
                // single-line fallback below runs.
                await _logger.WarningAsync($"Barion order lines fallback for {snapshot.Label}: {exception.Message}", exception);
            }
        }

        if (transaction.ItemsMode == BarionItemsMode.Summary)
        {
            // One line carrying the configured description with the order number, for the full
            // transaction amount.
            paymentTransaction.Items = BarionItemBuilder.BuildSummary(
                BarionTextHelper.Description(settings.Description, request.OrderNumber), transaction.Amount,
                transaction.CurrencyCode);
        }
    }

    private async Task FinalizeRefundAsync(BarionRefund refund)
    {
        // A refund whose order cannot be found returns early and stays unbooked.
        var order = await _orderService.GetOrderByIdAsync(refund.OrderId);
        if (order == null)
            return;

        var refundAmount = BarionMoney.Format(refund.Amount, refund.CurrencyCode);
        var amountPrimary = refund.AmountPrimary;
        // Counts as full when this refund covers the rest of the order total within 0.01 in
        // primary currency: total 100, already refunded 40, refund 60 leaves 0, so it is full.
        var fullyRefunded = Math.Abs(order.OrderTotal - order.RefundedAmount - amountPrimary) < 0.01m;
        if (fullyRefunded && _orderProcessingService.CanRefundOffline(order))
        {
            await _orderProcessingService.RefundOfflineAsync(order);
            await SaveOrderNoteAsync(order,
                $"Barion refund {GetRefundReference(refund)} recorded: {refundAmount}. Offline refund processing for payment.",
                false, false);
        }
        else if (amountPrimary > decimal.Zero
            && _orderProcessingService.CanPartiallyRefundOffline(order, amountPrimary))
        {
            // Partial refunds need a positive primary amount that the store accepts for this
            // order.
            await _orderProcessingService.PartiallyRefundOfflineAsync(order, amountPrimary);
            await SaveOrderNoteAsync(order,
                $"Barion refund {GetRefundReference(refund)} recorded: {refundAmount}. Offline partial refund processing for payment: {amountPrimary:0.##}.",
                false, false);
        }
        else
        {
            await SaveOrderNoteAsync(order,
                $"Barion refund {GetRefundReference(refund)} recorded: {refundAmount}. Automatic nopCommerce refund/cancel processing was skipped; use nopCommerce refund controls to repeat it if needed. Payment refund/order cancel error responses may explain the reason. Payment status: {order.PaymentStatus}.",
                true, false);
            // Returning here skips setting Booked, so a refund the store would not process offline
            // is only noted on the order.
            return;
        }
        // Booked is set and saved only after a full or partial offline refund succeeded.
        refund.Booked = true;
        await _barionTransactionService.UpdateRefundAsync(refund);
    }

    private async Task<BarionBillingAddress?> CreateBillingAddressAsync(Address? address)
    {
        // The country is resolved first; a null address or a country without a two-letter code
        // yields no billing address at all.
        var countryIso = await GetCountryAlpha2Async(address);

        if (address is null || countryIso is null)
            return null;

        // City, zip and street lines are cut to Barion's length limits; Region stays null unless
        // the state has a two-letter abbreviation.
        return new BarionBillingAddress
        {
            Country = countryIso,
            City = BarionTextHelper.Truncate(address.City, BarionDefaults.AddressCityMaxLength),
            Region = await GetStateProvinceAlpha2Async(address),
            Zip = BarionTextHelper.Truncate(address.ZipPostalCode, BarionDefaults.AddressZipMaxLength),
            Street = BarionTextHelper.Truncate(address.Address1, BarionDefaults.AddressStreetMaxLength),
            Street2 = BarionTextHelper.Truncate(address.Address2, BarionDefaults.AddressStreetMaxLength),
        };
    }
    #endregion
}
