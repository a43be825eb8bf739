using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.BarionPayment.Models;

/// <summary>
/// A message page: the warnings and the way back
/// </summary>
public record ErrorMessageModel : BaseNopModel
{
    public IList<string> Warnings { get; set; } = new List<string>();

    public string ReturnUrl { get; set; }

    public string ReturnText { get; set; }
}
