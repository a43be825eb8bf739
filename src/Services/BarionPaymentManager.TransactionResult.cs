/*
 * Copies the gateway's ids and status texts onto an order and saves it: the authorization fields
 * every time, the capture fields only when the payment is paid. The order is reloaded first, so
 * the update starts from the stored row rather than the instance passed in.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using AsyncTask = System.Threading.Tasks.Task;

namespace MelveVo.Plugin.Payments.BarionPayment.Services;

public partial class BarionPaymentManager
{
    #region Methods

    private async AsyncTask ApplyTransactionResultAsync(
    Order order,
    BarionTransaction transaction,
    BarionPaymentData data,
    bool paid)
    {
        // Reloading avoids overwriting changes saved through another order instance since the
        // caller loaded it.
        order = await _orderService.GetOrderByIdAsync(order.Id);

        order.AuthorizationTransactionId = transaction.PaymentId;
        order.AuthorizationTransactionCode = transaction.TransactionId;
        order.AuthorizationTransactionResult =
            BarionTextHelper.Truncate(data.PaymentStatus, 200);

        if (paid)
        {
            order.CaptureTransactionId = transaction.PaymentId;
            // Uses the same precedence and 200-character cap as ApplyPaymentAttributes, so the
            // order and the capture result show the same text.
            order.CaptureTransactionResult =
                BarionTextHelper.Truncate(
                    data.FundingText ?? transaction.FundingText ?? data.PaymentStatus,
                    200);
        }

        await _orderService.UpdateOrderAsync(order);
    }

    #endregion
}
