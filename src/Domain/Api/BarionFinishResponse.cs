using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain.Api;

public class BarionFinishResponse
{
    [JsonProperty("IsSuccessful")]
    public bool? IsSuccessful { get; set; }

    [JsonProperty("PaymentId")]
    public string PaymentId { get; set; }

    [JsonProperty("PaymentRequestId")]
    public string PaymentRequestId { get; set; }

    /// <summary>
    /// The gateway's status word for the payment.
    /// </summary>
    [JsonProperty("Status")]
    public string Status { get; set; }

    [JsonProperty("Transactions")]
    public List<BarionProcessedTransaction> Transactions { get; set; }

    /// <summary>
    /// The errors too, so a refusal comes back with something to say beyond the HTTP status.
    /// </summary>
    [JsonProperty("Errors")]
    public List<BarionErrorItem> Errors { get; set; }
}
