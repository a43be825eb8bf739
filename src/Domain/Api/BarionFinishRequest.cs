/*
 * Request body that names a payment and lists the transactions to finish, each with its own total.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain.Api;

public class BarionFinishRequest
{
    [JsonProperty("POSKey")]
    public string POSKey { get; set; }

    [JsonProperty("PaymentId")]
    public string PaymentId { get; set; }

    [JsonProperty("Transactions")]
    public List<BarionTransactionToFinish> Transactions { get; set; }

    /// <summary>
    /// Transactions starts empty, so callers can add items without a null check.
    /// </summary>
    public BarionFinishRequest()
    {
        Transactions = new List<BarionTransactionToFinish>();
    }
}
