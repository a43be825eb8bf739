/*
 * Creates the shop order for a Barion transaction from the customer's current cart. The
 * transaction's OrderGuid becomes the order GUID, so the order can be found again by that GUID.
 * Failures return null, with the reasons added to the caller's warnings list. A session token
 * holding the GUID exists only while the order service runs. Once an order exists, notes record
 * the payment id, any placement errors and any change of cart or total since payment start; a
 * failure while writing them is logged and the order is still returned.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Http.Extensions;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager : IBarionPaymentManager
{
    private async Task<Order?> PlaceOrderAsync(
        Customer customer,
        Store store,
        BarionTransaction transaction,
        IList<string> warnings)
    {
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);
        if (!cart.Any())
        {
            warnings.Add(await GetResourceAsync("Checkout.Cart.IsEmpty"));
            return null;
        }

        // Stores this plug-in as the customer's selected payment method for this store before the
        // order is placed.
        await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, PluginLog.SystemName, store.Id);

        // Only the cart total is used; the other parts of the returned tuple are discarded.
        var (cartTotal, _, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartTotalAsync(cart, null, true);
        if (!cartTotal.HasValue)
        {
            warnings.Add(await GetResourceAsync("Barion.Warning.CartTotalUnavailable"));
            return null;
        }

        var currentFingerprint = await ComputeCartFingerprintAsync(customer, store.Id, cart, cartTotal.Value, transaction.CurrencyCode);
        // The fingerprint is compared with the one stored at payment start. A mismatch leads to an
        // order note further down, not to a refusal.
        var cartChanged = !string.Equals(currentFingerprint, transaction.CartFingerprint, StringComparison.Ordinal);

        var request = new ProcessPaymentRequest
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            PaymentMethodSystemName = PluginLog.SystemName,
            OrderGuid = transaction.OrderGuid
        };

        ISession? paymentSession = null;
        // Reading Session can throw where no session is set up, so any exception here is treated
        // as having no session.
        try { paymentSession = _httpContextAccessor.HttpContext?.Session; }
        catch { paymentSession = null; }  // migrálási/sessionless kontextus

        if (paymentSession is null)
        {
            warnings.Add(await GetResourceAsync("Barion.Warning.OrderSessionUnavailable"));
            await _logger.WarningAsync($"ProcessAsync: session unavailable; order resolved by Guid {GetPaymentReference(transaction)}.");
            return null;
        }

        // The token is set before PlaceOrderAsync and removed in the finally block, so it is gone
        // again after success and after an exception.
        await paymentSession.SetAsync(BarionDefaults.SessionToken, transaction.OrderGuid);
        PlaceOrderResult result;
        try
        {
            try
            {
                result = await _orderProcessingService.PlaceOrderAsync(request);
            }
            catch (Exception ex)
            {
                var format = await GetResourceAsync("Barion.Warning.PlaceOrderFailed");
                // The inner exception's message is used when there is one, else the outer message.
                warnings.Add(string.Format(format, ex.InnerException != null ? ex.InnerException.Message : ex.Message));
                return null;
            }
        }
        finally
        {
            await paymentSession.RemoveAsync(BarionDefaults.SessionToken);
        }

        var placedOrder = result.PlacedOrder;
        // When placement fails without returning an order, an order under the transaction's GUID
        // may still exist, so it is looked up.
        if (placedOrder is null && !result.Success)
            placedOrder = await _orderService.GetOrderByGuidAsync(transaction.OrderGuid);

        // A deleted order counts as no order. Placement errors are added to the warnings after the
        // generic one.
        if (placedOrder is null || placedOrder.Deleted)
        {
            warnings.Add(await GetResourceAsync("Barion.Warning.OrderSessionUnavailable"));
            foreach (var err in result.Errors)
                warnings.Add(err);
            return null;
        }

        // The order already exists at this point, so a failure in the notes or logging is only
        // logged and the order is still returned.
        try
        {
            await _orderProcessingService.SetProcessPaymentRequestAsync(null, false);
            await SaveOrderNoteAsync(placedOrder, "Barion PaymentId: " + transaction.PaymentId + ".", false, false);

            if (!result.Success)
                await SaveOrderNoteAsync(placedOrder, "PlaceOrder returned errors: " + string.Join("; ", result.Errors) + ".", true, false);

            // Total differences below 0.005 are ignored. For example, 100.00 against 100.004 adds
            // no note, while 100.00 against 100.01 does.
            if (cartChanged || Math.Abs(placedOrder.OrderTotal - transaction.OrderTotal) >= 0.005m)
            {
                await SaveOrderNoteAsync(placedOrder,
                    $"Barion: cart or total changed after payment start. Payment {GetPaymentReference(transaction)}, paid amount {BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}, expected order total {transaction.OrderTotal:0.00}, placed order total {placedOrder.OrderTotal:0.00}. Please verify the order.",
                    true, false);
            }

            if (_showDebugInfo)
            {
                await LogMessageAsync($"PlaceOrder: order #{placedOrder.Id} ({placedOrder.CustomOrderNumber}), guid {transaction.OrderGuid}, stamp {transaction.Stamp}, total {placedOrder.OrderTotal}, expected {transaction.OrderTotal}, cartChanged {cartChanged}, customer {customer.Id}, store {store.Id}");
            }
        }
        catch (Exception ex)
        {
            await _logger.ErrorAsync($"PlaceOrder: post-processing failed for order #{placedOrder.Id} ({GetPaymentReference(transaction)}): {ex.Message}", ex);
        }

        return placedOrder;
    }
}
