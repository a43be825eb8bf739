/*
 * Wraps the list of error items a gateway answer carries under Errors.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.BarionPayment.Domain.Api;

public class BarionError
{
    [JsonProperty("Errors")]
    public List<BarionErrorItem> Errors { get; set; }
}
