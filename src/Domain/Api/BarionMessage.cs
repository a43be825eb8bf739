/*
 * Reads a single Message string from a JSON answer.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain.Api;

public class BarionMessage
{
    [JsonProperty("Message")]
    public string Message { get; set; }
}
