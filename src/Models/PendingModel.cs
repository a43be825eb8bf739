using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.BarionPayment.Models;

/// <summary>
/// The page shown while the payment is not finished yet; it reloads itself until Finished
/// </summary>
public record PendingModel : BaseNopModel
{
    public string RefreshUrl { get; set; }

    public int RefreshSeconds { get; set; }

    public bool Finished { get; set; }

    public string BackUrl { get; set; }

    public string BackText { get; set; }
}
