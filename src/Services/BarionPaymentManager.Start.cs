/*
 * Starts payments at the gateway. CreatePaymentForCartAsync either returns an open payment for the
 * same cart or inserts a new transaction row. It then builds the request with StartAsync and
 * ApplyOrderLinesAsync, and SendStartRequestAsync posts it and writes the gateway's ids back. A
 * failure while building or sending marks the row Error with the exception message, saves it and
 * rethrows, so the stored row reflects how the attempt ended. The remaining members write order
 * notes, fill a capture result and format transaction details for messages.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

/// <summary>
/// Starting a payment at the gateway, the cart payment, order notes and the capture result.
/// </summary>
public partial class BarionPaymentManager
{
    /// <summary>
    /// Sends the start request and keeps the gateway's ids on the transaction.
    /// </summary>
    private async Task<BarionStartResponse> SendStartRequestAsync(BarionPaymentSettings settings, BarionTransaction transaction, BarionStartRequest request)
    {
        // The transaction must already exist in storage, because both the success path and the
        // failure path only update it.
        try
        {
            var response = await _barionApiClient.StartPaymentAsync(GetCredentials(settings), request, transaction.Stamp);
            // Stores the normalized GUID form when the id parses as one, otherwise the raw id
            // trimmed.
            transaction.PaymentId = BarionTextHelper.NormalizeGuid(response.PaymentId) ?? response.PaymentId.Trim();
            // Prefers the gateway transaction whose POSTransactionId equals our stamp and falls
            // back to the first one. The id is null when the response lists no transactions.
            transaction.TransactionId = BarionTextHelper.NormalizeGuid((response.Transactions?.FirstOrDefault(t => t.POSTransactionId == transaction.Stamp)
                ?? response.Transactions?.FirstOrDefault())?.TransactionId);
            transaction.GatewayUrl = response.GatewayUrl;
            transaction.BarionStatus = response.Status;
            await _barionTransactionService.UpdateTransactionAsync(transaction);

            return response;
        }
        catch (Exception exception)
        {
            transaction.Status = BarionTransactionStatus.Error;
            transaction.Note = exception.Message;
            await _barionTransactionService.UpdateTransactionAsync(transaction);
            // The exception is rethrown after the Error status is saved, so the caller still sees
            // the failure.
            throw;
        }
    }

    /// <summary>
    /// Starts the payment of a cart whose order is made after the payment.
    /// </summary>
    public virtual async Task<BarionTransaction> CreatePaymentForCartAsync(BarionCartQuote quote, IList<ShoppingCartItem> cart,
        Nop.Core.Domain.Customers.Customer customer, Store store, string returnUrl)
    {
        ArgumentNullException.ThrowIfNull(quote);

        var settings = await LoadSettingsAsync(store.Id);

        //a fresh open payment of the same cart is handed out again instead of a second one
        var open = await _barionTransactionService.GetReusableAfterPaymentTransactionAsync(customer.Id, store.Id, quote.Fingerprint,
            DateTime.UtcNow.AddMinutes(-BarionDefaults.OpenPaymentReuseMinMinutes));
        // Reuse requires that the earlier start fully succeeded: status still Created, the same
        // order GUID, and both a payment id and a gateway URL stored. Anything else leads to a
        // fresh transaction.
        if (open is { Status: BarionTransactionStatus.Created } && open.OrderGuid == quote.OrderGuid
            && !string.IsNullOrWhiteSpace(open.PaymentId) && !string.IsNullOrWhiteSpace(open.GatewayUrl))
            return open;

        var billingAddress = await _customerService.GetCustomerBillingAddressAsync(customer);
        // A shipping address is read only when the cart needs shipping. StartAsync otherwise sends
        // the billing address as the shipping address.
        var shippingAddress = await _shoppingCartService.ShoppingCartRequiresShippingAsync(cart)
            ? await _customerService.GetCustomerShippingAddressAsync(customer)
            : null;
        var language = await GetLanguageAsync(quote.LanguageId);

        // Stamp identifies this single attempt, while OrderNumber is the short reference derived
        // from the order GUID.
        var transaction = new BarionTransaction
        {
            StoreId = store.Id,
            CustomerId = customer.Id,
            OrderGuid = quote.OrderGuid,
            Mode = CreateOrderMode.AfterPayment,
            Stamp = NewStamp(quote.OrderGuid),
            OrderNumber = ReferenceId(quote.OrderGuid),
            Amount = quote.Amount,
            CurrencyCode = quote.CurrencyCode,
            CurrencyRate = quote.Rate,
            OrderTotal = quote.OrderTotal,
            PaymentType = settings.PaymentType,
            Status = BarionTransactionStatus.Created,
            CartFingerprint = quote.Fingerprint,
            LanguageId = quote.LanguageId,
            CurrencyId = quote.CurrencyId,
            IsTest = settings.TestMode
        };
        // The row is inserted before the request is built so both failure paths below have a
        // stored transaction to mark as Error.
        await _barionTransactionService.InsertTransactionAsync(transaction);

        BarionStartRequest request;
        try
        {
            // afterPayment is true here, so bank transfer is left out of the funding sources.
            request = await StartAsync(settings, transaction, TaxDisplayType.IncludingTax, transaction.OrderNumber,
                billingAddress, shippingAddress, customer, true, language, returnUrl);
            await ApplyOrderLinesAsync(request, transaction, settings, quote.Snapshot, quote.Rate);
            // Saves the changes made to the transaction while the request was being built.
            await _barionTransactionService.UpdateTransactionAsync(transaction);
        }
        catch (Exception exception)
        {
            transaction.Status = BarionTransactionStatus.Error;
            transaction.Note = exception.Message;
            await _barionTransactionService.UpdateTransactionAsync(transaction);
            throw;
        }

        // SendStartRequestAsync does its own error recording, so it sits outside the try block
        // above.
        await SendStartRequestAsync(settings, transaction, request);

        if (_showDebugInfo)
            await LogMessageAsync($"BarionPayment: cart payment started, customer={customer.Id}, stamp={transaction.Stamp}, " +
                $"amount={BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}, paymentType={transaction.PaymentType}, itemsMode={transaction.ItemsMode}");

        return transaction;
    }

    /// <summary>
    /// Does nothing for a null order or a blank note. The error flag only adds a warning log entry;
    /// the note itself is stored the same way either way.
    /// </summary>
    public virtual async Task SaveOrderNoteAsync(Order order, string note, bool error = false, bool displayToCustomer = false)
    {
        if (order == null || string.IsNullOrWhiteSpace(note))
            return;

        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = displayToCustomer,
            CreatedOnUtc = DateTime.UtcNow
        });

        if (error)
            await _logger.WarningAsync($"Order #{order.Id}: {note}");
    }

    /// <summary>
    /// Hands the captured payment to the host: paid, with the payment as the capture transaction.
    /// </summary>
    private static void ApplyPaymentAttributes(BarionPaymentData data, CapturePaymentResult result, BarionTransaction transaction)
    {
        result.NewPaymentStatus = PaymentStatus.Paid;
        result.CaptureTransactionId = data.PaymentId ?? transaction?.PaymentId;
        result.CaptureTransactionResult = BarionTextHelper.Truncate(data.FundingText ?? transaction?.FundingText ?? data.PaymentStatus, 200);
    }

    private static string FormatDetails(BarionTransaction transaction)
        => $"PaymentId={transaction.PaymentId}, amount={BarionMoney.Format(transaction.Amount, transaction.CurrencyCode)}, " +
           $"type={transaction.PaymentType}{GetTestModeLabel(transaction)}";

    /// <summary>
    /// Formats the transaction's last update as an invariant-culture date and time followed by a
    /// literal "UTC".
    /// </summary>
    private static string FormatBarionTime(BarionTransaction transaction)
        => transaction.UpdatedOnUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", System.Globalization.CultureInfo.InvariantCulture);

    private static int GetOrderId(BarionTransaction transaction) => transaction.OrderId;
}
