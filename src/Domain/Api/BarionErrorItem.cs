/*
 * Maps one entry of a gateway error list onto strings, keeping HappenedAt as raw text.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain.Api;

public class BarionErrorItem
{
    [JsonProperty("ErrorCode")]
    public string ErrorCode { get; set; }

    [JsonProperty("Title")]
    public string Title { get; set; }

    [JsonProperty("Description")]
    public string Description { get; set; }

    [JsonProperty("HappenedAt")]
    public string HappenedAt { get; set; }

    /// <summary>
    /// AuthData stays an untyped JSON token, so whatever shape the answer sends still deserializes.
    /// </summary>
    [JsonProperty("AuthData")]
    public JToken AuthData { get; set; }

    [JsonProperty("EndPoint")]
    public string EndPoint { get; set; }

    [JsonProperty("PaymentId")]
    public string PaymentId { get; set; }
}
