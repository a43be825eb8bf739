/*
 * Carries the Barion Pixel ID to the head-tag pixel view.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.BarionPayment.Models;

public record PixelModel : BaseNopModel
{
    public string PixelId { get; set; }
}
