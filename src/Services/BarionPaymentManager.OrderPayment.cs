/*
 * Starts a Barion payment for an order that already exists. CreatePaymentForOrderAsync first looks
 * for a transaction tied to the order and returns it when Barion reports that payment succeeded,
 * so the customer is not charged twice. Otherwise it stores a new before-payment transaction,
 * builds the start request with its order lines and sends it. It then copies the payment and
 * transaction ids onto the order, so later lookups can find the payment from the order alone.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Payments.BarionPayment.Services
{
    /// <summary>
    /// Barion payment manager
    /// </summary>
    public partial class BarionPaymentManager : IBarionPaymentManager
    {
        #region Order

        public async Task<(BarionTransaction Transaction, bool ReusedExisting)> CreatePaymentForOrderAsync(Order order, Customer customer, string returnUrl)
        {
            ArgumentNullException.ThrowIfNull(order);

            // Settings come from the order's own store.
            var settings = await LoadSettingsAsync(order.StoreId);

            if (!HasCredentials(settings))
                throw new NopException(await GetResourceAsync("Plugins.Payments.BarionPayment.ConfigurationRequired"));

            // Amount, currency and rate are derived from the order, and the rate is kept for
            // converting order lines.
            var (amount, currencyCode, currencyRate) = await GetOrderAmountAsync(order, settings);

            var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
            // No shipping address is sent for pickup-in-store orders or orders that have none.
            var shippingAddress = (!order.PickupInStore && order.ShippingAddressId.HasValue)
                ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value)
                : null;

            var language = await GetLanguageAsync(order.CustomerLanguageId);
            // When the caller passes no customer, the order's customer is loaded.
            customer ??= await _customerService.GetCustomerByIdAsync(order.CustomerId);

            // Reuse check – ONLY completed order
            var existingTransactions = await _barionTransactionService.GetTransactionsByOrderGuidAsync(order.OrderGuid);
            // Only a transaction already linked to this order id counts; records sharing the Guid
            // with another id are ignored.
            var existing = existingTransactions.FirstOrDefault(t => t.OrderId == order.Id);

            if (existing is not null)
            {
                try
                {
                    var paymentData = await GetPaymentDataAsync(existing, quick: false);
                    // Reuse needs a Succeeded status from Barion; a null result or any other
                    // status falls through to a new payment.
                    if (paymentData is not null && BarionStatus.Is(paymentData.PaymentStatus, BarionStatus.Succeeded))
                    {
                        await LogMessageAsync(
                            $"BarionPayment: order #{order.Id}, PaymentId={existing.PaymentId} already paid -> reusing existing.");

                        return (existing, true);
                    }
                }
                catch (BarionException ex)
                {
                    // A Barion error during the check is logged and does not block creating a
                    // fresh payment.
                    await LogMessageAsync(
                        $"BarionPayment: order #{order.Id}, PaymentId={existing.PaymentId} reuse check failed => creating new. Error={ex.Message}");
                }
            }

            Currency currency = await _currencyService.GetCurrencyByCodeAsync(currencyCode);

            // OrderNumber falls back to the order id in invariant digits when truncating the
            // custom number gives null.
            var transaction = new BarionTransaction
            {
                StoreId = order.StoreId,
                CustomerId = order.CustomerId,
                OrderGuid = order.OrderGuid,
                OrderId = order.Id,
                Mode = CreateOrderMode.BeforePayment,
                Stamp = NewStamp(order.OrderGuid),
                OrderNumber = BarionTextHelper.Truncate(order.CustomOrderNumber, BarionDefaults.OrderNumberMaxLength) ?? order.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Amount = amount,
                CurrencyCode = currencyCode,
                CurrencyRate = currencyRate,
                OrderTotal = order.OrderTotal,
                PaymentType = settings.PaymentType,
                Status = BarionTransactionStatus.Created,
                LanguageId = language?.Id ?? 0,
                CurrencyId = currency?.Id ?? 0,
                IsTest = settings.TestMode
            };

            // Persist first (always)
            await _barionTransactionService.InsertTransactionAsync(transaction);

            // The row is already saved at this point, so a failure below can be recorded on it.
            BarionStartRequest? request = null;

            try
            {
                request = await StartAsync(
                    settings,
                    transaction,
                    Nop.Core.Domain.Tax.TaxDisplayType.IncludingTax,
                    transaction.OrderNumber,
                    billingAddress,
                    shippingAddress,
                    customer,
                    false,
                    language,
                    returnUrl);

                // Optional: order snapshot
                BarionCartSnapshot? snapshot = null;

                if (settings.SendOrderLines)
                {
                    try
                    {
                        // A snapshot failure is only logged; ApplyOrderLinesAsync then falls back
                        // to a single summary line.
                        snapshot = await GetOrderSnapshotAsync(order);
                    }
                    catch (Exception ex)
                    {
                        await _logger.WarningAsync($"BarionPayment: snapshot build failed for order #{order.Id}: {ex.Message}", ex);
                    }
                }

                await ApplyOrderLinesAsync(request, transaction, settings, snapshot, currencyRate);

                // Saves the ItemsMode chosen by ApplyOrderLinesAsync together with the other
                // transaction changes.
                await _barionTransactionService.UpdateTransactionAsync(transaction);
            }
            catch (Exception ex)
            {
                // Any failure while preparing marks the stored transaction as Error with the
                // message, then rethrows to the caller.
                transaction.Status = BarionTransactionStatus.Error;
                transaction.Note = ex.Message;

                await _barionTransactionService.UpdateTransactionAsync(transaction);
                throw;
            }

            if (_showDebugInfo)
            {
                await LogMessageAsync(
                    $"BarionPayment: order #{order.Id}, stamp={transaction.Stamp}, " +
                    $"amount={BarionMoney.Format(amount, currencyCode)}, " +
                    $"paymentType={transaction.PaymentType}, " +
                    $"itemsMode={transaction.ItemsMode}, hasCallback={(request.CallbackUrl != null)}");
            }

            // Sending runs outside the try above, so a failure here does not set the Error status
            // in this method.
            var response = await SendStartRequestAsync(settings, transaction, request);

            // Reloads the order so the update below starts from the stored row.
            order = await _orderService.GetOrderByIdAsync(order.Id);

            // Save the most important identifiers on the order (useful after refresh/restart)
            order.AuthorizationTransactionId = transaction.PaymentId;
            order.AuthorizationTransactionCode = transaction.TransactionId;
            // Barion's status text, cut to 200 characters, or Succeeded when truncation gives
            // null.
            order.AuthorizationTransactionResult = BarionTextHelper.Truncate(response.Status, 200) ?? BarionStatus.Succeeded;
            await _orderService.UpdateOrderAsync(order);

            await SaveOrderNoteAsync(
                order,
                $"BarionPayment: transaction created. " +
                $"PaymentId={transaction.PaymentId}, Amount={BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}, " +
                $"PaymentType={transaction.PaymentType}, OrderNumber={transaction.OrderNumber}, " +
                $"ItemsMode={transaction.ItemsMode}" +
                $"{(transaction.IsTest ? " (TEST)" : "")}",
                false,
                false);

            // false tells the caller a new payment was created, unlike the reuse path.
            return (transaction, false);
        }
        #endregion
    }
}
