/*
 * Receives the gateway's reply to starting a payment: ids, status, the gateway URL, return links,
 * a success flag, one BarionProcessedTransaction per transaction, and any errors. Newtonsoft.Json
 * fills each property from the key of the same name.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain.Api
{
    public class BarionStartResponse
    {
        [JsonProperty("PaymentId")]
        public string PaymentId { get; set; }

        [JsonProperty("PaymentRequestId")]
        public string PaymentRequestId { get; set; }

        [JsonProperty("Status")]
        public string Status { get; set; }

        [JsonProperty("QRUrl")]
        public string QRUrl { get; set; }

        /// <summary>
        /// This is null when the reply omits the key, so check it before iterating.
        /// </summary>
        [JsonProperty("Transactions")]
        public List<BarionProcessedTransaction> Transactions { get; set; }

        [JsonProperty("GatewayUrl")]
        public string GatewayUrl { get; set; }

        [JsonProperty("RedirectUrl")]
        public string RedirectUrl { get; set; }

        [JsonProperty("CallbackUrl")]
        public string CallbackUrl { get; set; }

        /// <summary>
        /// This is nullable, so a missing flag reads as null, which differs from false. Errors
        /// remains the place to look for what went wrong.
        /// </summary>
        [JsonProperty("IsSuccessful")]
        public bool? IsSuccessful { get; set; }

        [JsonProperty("Errors")]
        public List<BarionErrorItem> Errors { get; set; }
    }

    public class BarionProcessedTransaction
    {
        [JsonProperty("POSTransactionId")]
        public string POSTransactionId { get; set; }

        [JsonProperty("TransactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("Status")]
        public string Status { get; set; }

        [JsonProperty("Currency")]
        public string Currency { get; set; }

        [JsonProperty("TransactionTime")]
        public string TransactionTime { get; set; }
    }
}
