using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Payments.BarionPayment.Domain.Api;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using MelveVo.Plugin.Payments.BarionPayment.Services;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain;

/// <summary>
/// The payment described by the gateway, built from its State answer.
/// </summary>
public class BarionPaymentData
{
    public string PaymentId { get; set; }

    public string PaymentRequestId { get; set; }

    /// <summary>
    /// The Barion status string.
    /// </summary>
    public string PaymentStatus { get; set; }

    public string PaymentType { get; set; }

    public string Currency { get; set; }

    public decimal? Total { get; set; }

    /// <summary>
    /// The end of the payment's lifetime (<c>ValidUntil</c>).
    /// </summary>
    public DateTime? ValidUntilUtc { get; set; }

    public DateTime? ReservedUntilUtc { get; set; }

    public DateTime? DelayedCaptureUntilUtc { get; set; }

    public DateTime? CompletedAtUtc { get; set; }

    /// <summary>
    /// How the buyer paid: <c>Balance</c>, <c>BankCard</c>, <c>GiroTransfer</c> or <c>PostAccount</c>.
    /// </summary>
    public string FundingSource { get; set; }

    /// <summary>
    /// A one liner such as <c>BankCard Visa ****1111</c>. <c>null</c> when the State answer carried
    /// no funding information.
    /// </summary>
    public string FundingText { get; set; }

    /// <summary>
    /// Which gateway revision produced this record.
    /// </summary>
    public string Origin { get; set; }

    /// <summary>
    /// The OrderNumber the payment was started with.
    /// </summary>
    public string ShopOrderNumber { get; set; }

    public string ShopTransactionId { get; set; }

    public string ShopTransactionStatus { get; set; }

    public decimal? ShopTotal { get; set; }

    public string ShopCurrency { get; set; }

    /// <summary>
    /// The refund transactions related to the shop transaction.
    /// </summary>
    public IList<BarionRefundData> Refunds { get; set; } = new List<BarionRefundData>();

    public bool IsPaid => BarionStatus.IsPaid(PaymentStatus, ShopTransactionStatus);

    public bool IsAuthorized => BarionStatus.IsAuthorized(PaymentStatus, ShopTransactionStatus);

    public bool IsWaiting => BarionStatus.IsWaiting(PaymentStatus);

    public bool IsStarted => BarionStatus.IsStarted(PaymentStatus, ShopTransactionStatus);

    public bool IsCancelled => BarionStatus.IsCancelled(PaymentStatus);

    public bool IsOpen => BarionStatus.IsOpen(PaymentStatus, ShopTransactionStatus);

    /// <summary>
    /// Until when a reservation has to be captured.
    /// </summary>
    public DateTime? HoldUntilUtc => DelayedCaptureUntilUtc ?? ReservedUntilUtc;

    /// <summary>
    /// The gateway's dates carry their UTC offset
    /// (<c>ValidUntil: "2100-01-01T00:00:00+01:00"</c>).
    /// </summary>
    public static DateTime? ParseDate(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : (DateTimeOffset.TryParse(value.Trim(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out DateTimeOffset date)
                ? date.UtcDateTime
                : null);
    }

    /// <summary>
    /// Describes how the buyer paid: the method first, then the bank card type and the last four
    /// digits of the masked card number, cut to 100 characters.
    /// </summary>
    public static string DescribeFunding(string fundingSource, BarionFundingInformation information)
    {
        string text = (fundingSource ?? "").Trim();
        BarionBankCard bankCard = information?.BankCard;
        List<string> parts = new List<string>();
        if (text.Length > 0)
        {
            parts.Add(text);
        }
        if (bankCard != null)
        {
            if (!string.IsNullOrWhiteSpace(bankCard.BankCardType))
            {
                parts.Add(bankCard.BankCardType.Trim());
            }
            string last = BarionTextHelper.Last4(bankCard.MaskedPan);
            if (!string.IsNullOrEmpty(last))
            {
                parts.Add("****" + last);
            }
        }
        return !parts.Any() ? null : BarionTextHelper.Truncate(string.Join(" ", parts), 100);
    }

    /// <summary>
    /// Builds the payment from the gateway's State answer. <c>null</c> when there is no answer.
    ///
    /// The shop transaction is the non-refund transaction whose POSTransactionId equals the stamp,
    /// else the one with the given transaction id, else the first one listed.
    /// </summary>
    public static BarionPaymentData FromState(BarionPaymentState state, string stamp, string transactionId,
        string origin = "v4")
    {
        if (state == null)
        {
            return null;
        }
        List<BarionTransactionDetail> transactions = (state.Transactions ?? new List<BarionTransactionDetail>())
            .Where(delegate (BarionTransactionDetail t) { return t != null; })
            .ToList();
        List<BarionTransactionDetail> paymentTransactions = transactions.Where(
            delegate (BarionTransactionDetail t) { return !BarionStatus.IsRefundType(t.TransactionType); })
            .ToList();
        BarionTransactionDetail shopTransaction = stamp != null && stamp.Trim().Length > 0
            ? paymentTransactions.FirstOrDefault(delegate (BarionTransactionDetail t)
            {
                return string.Equals(t.POSTransactionId?.Trim(), stamp.Trim(), StringComparison.Ordinal);
            })
            : null;
        if (shopTransaction == null)
        {
            shopTransaction = transactionId != null && transactionId.Trim().Length > 0
                ? paymentTransactions.FirstOrDefault(delegate (BarionTransactionDetail t)
                {
                    return BarionTextHelper.SameGuid(t.TransactionId, transactionId);
                })
                : null;
            if (shopTransaction == null)
            {
                shopTransaction = paymentTransactions.FirstOrDefault();
            }
        }
        BarionPaymentData data = new BarionPaymentData
        {
            PaymentId = BarionTextHelper.NormalizeGuid(state.PaymentId) ?? state.PaymentId?.Trim(),
            PaymentRequestId = state.PaymentRequestId?.Trim(),
            PaymentStatus = state.Status?.Trim(),
            PaymentType = state.PaymentType?.Trim(),
            Currency = state.Currency?.Trim().ToUpperInvariant(),
            Total = state.Total,
            ValidUntilUtc = ParseDate(state.ValidUntil),
            ReservedUntilUtc = ParseDate(state.ReservedUntil),
            DelayedCaptureUntilUtc = ParseDate(state.DelayedCaptureUntil),
            CompletedAtUtc = ParseDate(state.CompletedAt),
            FundingSource = state.FundingSource?.Trim(),
            FundingText = DescribeFunding(state.FundingSource, state.FundingInformation),
            Origin = origin,
            ShopOrderNumber = state.OrderNumber?.Trim(),
            ShopTransactionId = BarionTextHelper.NormalizeGuid(shopTransaction?.TransactionId),
            ShopTransactionStatus = shopTransaction?.Status?.Trim(),
            ShopTotal = shopTransaction?.Total,
            ShopCurrency = (shopTransaction?.Currency ?? state.Currency)?.Trim().ToUpperInvariant()
        };
        if (data.ShopTransactionId != null)
        {
            foreach (BarionTransactionDetail item in from t in transactions
                                                     where BarionStatus.IsRefundType(t.TransactionType) && BarionTextHelper.SameGuid(t.RelatedId, data.ShopTransactionId)
                                                     select t)
            {
                data.Refunds.Add(new BarionRefundData
                {
                    TransactionId = BarionTextHelper.NormalizeGuid(item.TransactionId),
                    Total = Math.Abs(item.Total ?? 0m),
                    Status = item.Status?.Trim(),
                    TransactionType = item.TransactionType?.Trim(),
                    TransactionTimeUtc = ParseDate(item.TransactionTime)
                });
            }
        }
        return data;
    }

    /// <summary>
    /// What a gateway notification carries: the payment id, and the status and order guid when given.
    /// </summary>
    public record Notification(Guid PaymentId, string Status, Guid OrderGuid);

    /// <summary>
    /// Reads a gateway notification from the request query; <paramref name="paymentId"/> wins over the query's.
    /// </summary>
    public static Notification FromQuery(Microsoft.AspNetCore.Http.IQueryCollection query, string paymentId)
    {
        string Read(string key) => query != null && query.TryGetValue(key, out var value) ? value.ToString().Trim() : null;
        Guid.TryParse(string.IsNullOrWhiteSpace(paymentId) ? Read("paymentId") : paymentId.Trim(), out var id);
        Guid.TryParse(Read("orderGuid"), out var orderGuid);
        return new Notification(id, Read("status"), orderGuid);
    }

    /// <summary>
    /// Whether the amount matches what the gateway reports: the shop transaction's total and currency
    /// first, the payment's when those are missing.
    /// </summary>
    public bool AmountMatches(decimal amount, string currencyCode)
    {
        decimal? value = ShopTotal ?? Total;
        if (!value.HasValue)
        {
            return false;
        }
        string currency = !string.IsNullOrWhiteSpace(ShopCurrency) ? ShopCurrency : Currency;
        if (!(string.IsNullOrWhiteSpace(currency) || string.Equals(currency.Trim(), (currencyCode ?? "").Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        return Math.Abs(value.Value - amount) <= BarionMoney.Tolerance(currencyCode);
    }
}
