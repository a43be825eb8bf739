/*
 * One transaction inside a finish request, with its amount and an optional comment.
 */
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain.Api;

public class BarionTransactionToFinish
{
    [JsonProperty("TransactionId")]
    public string TransactionId { get; set; }

    [JsonProperty("Total")]
    [JsonConverter(typeof(BarionDecimalConverter))]
    public decimal Total { get; set; }

    [JsonProperty("Comment")]
    public string Comment { get; set; }
}
