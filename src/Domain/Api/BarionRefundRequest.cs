/*
 * Shapes the refund call. BarionRefundRequest carries the shop key, the payment and one
 * BarionTransactionToRefund for each transaction that money is returned on. BarionRefundResponse
 * reads back the refunded transactions and any errors.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain.Api
{
    using MelveVo.Plugin.Payments.BarionPayment.Helpers;

    public class BarionRefundRequest
    {
        /// <summary>
        /// Creating the list up front lets callers Add entries without a null check. A request
        /// given no entries serializes an empty array rather than null.
        /// </summary>
        public BarionRefundRequest()
        {
            TransactionsToRefund = new List<BarionTransactionToRefund>();
        }

        [JsonProperty("POSKey")]
        public string POSKey { get; set; }

        [JsonProperty("PaymentId")]
        public string PaymentId { get; set; }

        [JsonProperty("TransactionsToRefund")]
        public List<BarionTransactionToRefund> TransactionsToRefund { get; set; }
    }

    public class BarionTransactionToRefund
    {
        [JsonProperty("TransactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("POSTransactionId")]
        public string POSTransactionId { get; set; }

        /// <summary>
        /// This is a non-nullable decimal, so it is always written and is 0 if never set. Its value
        /// is written by BarionDecimalConverter instead of the default decimal handling.
        /// </summary>
        [JsonProperty("AmountToRefund")]
        [JsonConverter(typeof(BarionDecimalConverter))]
        public decimal AmountToRefund { get; set; }

        [JsonProperty("Comment")]
        public string Comment { get; set; }
    }

    public class BarionRefundResponse
    {
        [JsonProperty("PaymentId")]
        public string PaymentId { get; set; }

        [JsonProperty("RefundedTransactions")]
        public List<BarionRefundedTransaction> RefundedTransactions { get; set; }

        [JsonProperty("Errors")]
        public List<BarionErrorItem> Errors { get; set; }
    }

    public class BarionRefundedTransaction
    {
        [JsonProperty("TransactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("POSTransactionId")]
        public string POSTransactionId { get; set; }

        /// <summary>
        /// Being nullable keeps a missing amount apart from a refunded amount of 0.
        /// </summary>
        [JsonProperty("Total")]
        public decimal? Total { get; set; }

        [JsonProperty("Comment")]
        public string Comment { get; set; }

        [JsonProperty("Status")]
        public string Status { get; set; }
    }
}
