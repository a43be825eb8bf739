/*
 * Newtonsoft JSON body pairing a POS key with the payment id to cancel.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain.Api;

public class BarionCancelAuthorizationRequest
{
    [JsonProperty("POSKey")]
    public string POSKey { get; set; }

    [JsonProperty("PaymentId")]
    public string PaymentId { get; set; }
}
