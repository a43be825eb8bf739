/*
 * Carries what the checkout payment-info view needs: the order mode, the test notice, the
 * redirection tip, warnings, the start URL and the terms-of-service options.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.BarionPayment.Models;

/// <summary>
/// The payment info at checkout: tip, test notice, warnings and the start control
/// </summary>
public record PaymentInfoModel : BaseNopModel
{
    public CreateOrderMode CreateOrderMode { get; set; }

    public bool TestMode { get; set; }

    public string RedirectionTip { get; set; }

    /// <summary>
    /// Starts empty rather than null, so the view can always enumerate it.
    /// </summary>
    public IList<string> Warnings { get; set; } = new List<string>();

    public string StartPaymentUrl { get; set; }

    public bool TermsOfServiceRequired { get; set; }

    public bool TermsOfServicePopup { get; set; }

    public string TermsOfServiceUrl { get; set; }

    public string TermsOfServicePopupUrl { get; set; }

    public bool ExternalCheckoutPlugin { get; set; }
}
