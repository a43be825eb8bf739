/*
 * Holds the gateway's reply when the shop reads back one payment's state: identifiers, status,
 * amounts, timestamps, card funding details, the list of transactions and any errors.
 * Newtonsoft.Json fills it by matching each JsonProperty name to a key in the reply. A key missing
 * from the reply leaves its property null, which is why amounts, the score and the flag use
 * nullable types. Nested data goes from BarionPaymentState into BarionFundingInformation,
 * BarionBankCard and one BarionTransactionDetail per transaction. Timestamps stay as strings, so
 * turning them into dates is left to the caller.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain.Api
{
    public class BarionPaymentState
    {
        [JsonProperty("PaymentId")]
        public string PaymentId { get; set; }

        [JsonProperty("PaymentRequestId")]
        public string PaymentRequestId { get; set; }

        [JsonProperty("OrderNumber")]
        public string OrderNumber { get; set; }

        [JsonProperty("POSId")]
        public string POSId { get; set; }

        [JsonProperty("POSName")]
        public string POSName { get; set; }

        [JsonProperty("POSOwnerEmail")]
        public string POSOwnerEmail { get; set; }

        [JsonProperty("POSOwnerCountry")]
        public string POSOwnerCountry { get; set; }

        /// <summary>
        /// Status is a plain string rather than an enum, so any status value the gateway sends is
        /// accepted without a deserialization error. Callers compare the text themselves.
        /// </summary>
        [JsonProperty("Status")]
        public string Status { get; set; }

        [JsonProperty("PaymentType")]
        public string PaymentType { get; set; }

        [JsonProperty("FundingSource")]
        public string FundingSource { get; set; }

        [JsonProperty("FundingInformation")]
        public BarionFundingInformation FundingInformation { get; set; }

        /// <summary>
        /// This is null when the key is absent and an empty list when the reply sends an empty
        /// array, so callers may have to handle both.
        /// </summary>
        [JsonProperty("AllowedFundingSources")]
        public List<string> AllowedFundingSources { get; set; }

        [JsonProperty("GuestCheckout")]
        public bool? GuestCheckout { get; set; }

        [JsonProperty("CreatedAt")]
        public string CreatedAt { get; set; }

        [JsonProperty("ValidUntil")]
        public string ValidUntil { get; set; }

        [JsonProperty("CompletedAt")]
        public string CompletedAt { get; set; }

        [JsonProperty("ReservedUntil")]
        public string ReservedUntil { get; set; }

        [JsonProperty("DelayedCaptureUntil")]
        public string DelayedCaptureUntil { get; set; }

        /// <summary>
        /// This is null when the reply has no Transactions key, so check it before iterating.
        /// </summary>
        [JsonProperty("Transactions")]
        public List<BarionTransactionDetail> Transactions { get; set; }

        /// <summary>
        /// Being nullable lets a missing Total stay distinct from a real amount of 0.
        /// </summary>
        [JsonProperty("Total")]
        public decimal? Total { get; set; }

        [JsonProperty("Currency")]
        public string Currency { get; set; }

        [JsonProperty("SuggestedLocale")]
        public string SuggestedLocale { get; set; }

        [JsonProperty("FraudRiskScore")]
        public int? FraudRiskScore { get; set; }

        [JsonProperty("CallbackUrl")]
        public string CallbackUrl { get; set; }

        [JsonProperty("RedirectUrl")]
        public string RedirectUrl { get; set; }

        [JsonProperty("PaymentMethod")]
        public string PaymentMethod { get; set; }

        /// <summary>
        /// This type has no success flag of its own. A null or empty Errors list is the only sign
        /// here that the reply reported no problem.
        /// </summary>
        [JsonProperty("Errors")]
        public List<BarionErrorItem> Errors { get; set; }
    }

    public class BarionFundingInformation
    {
        [JsonProperty("BankCard")]
        public BarionBankCard BankCard { get; set; }

        [JsonProperty("AuthorizationCode")]
        public string AuthorizationCode { get; set; }

        [JsonProperty("ProcessResult")]
        public string ProcessResult { get; set; }
    }

    public class BarionBankCard
    {
        [JsonProperty("MaskedPan")]
        public string MaskedPan { get; set; }

        [JsonProperty("BankCardType")]
        public string BankCardType { get; set; }

        [JsonProperty("ValidThruYear")]
        public string ValidThruYear { get; set; }

        [JsonProperty("ValidThruMonth")]
        public string ValidThruMonth { get; set; }
    }

    public class BarionTransactionDetail
    {
        [JsonProperty("TransactionId")]
        public string TransactionId { get; set; }

        [JsonProperty("POSTransactionId")]
        public string POSTransactionId { get; set; }

        [JsonProperty("TransactionTime")]
        public string TransactionTime { get; set; }

        [JsonProperty("Total")]
        public decimal? Total { get; set; }

        [JsonProperty("Currency")]
        public string Currency { get; set; }

        /// <summary>
        /// Payer and Payee are kept as raw JSON tokens, so an object, a string or null all
        /// deserialize without a fixed type. Callers must check the token kind before reading
        /// values from it.
        /// </summary>
        [JsonProperty("Payer")]
        public Newtonsoft.Json.Linq.JToken Payer { get; set; }

        [JsonProperty("Payee")]
        public Newtonsoft.Json.Linq.JToken Payee { get; set; }

        [JsonProperty("Comment")]
        public string Comment { get; set; }

        [JsonProperty("Status")]
        public string Status { get; set; }

        [JsonProperty("TransactionType")]
        public string TransactionType { get; set; }

        /// <summary>
        /// Items is kept as a raw token for the same reason, so reading line details needs JToken
        /// navigation rather than typed properties.
        /// </summary>
        [JsonProperty("Items")]
        public Newtonsoft.Json.Linq.JToken Items { get; set; }

        [JsonProperty("RelatedId")]
        public string RelatedId { get; set; }

        [JsonProperty("POSId")]
        public string POSId { get; set; }

        [JsonProperty("PaymentId")]
        public string PaymentId { get; set; }
    }
}
