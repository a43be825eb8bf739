/*
 * Holds the Barion payment plugin's configuration as a nopCommerce ISettings object, so each
 * public property is stored and loaded as one setting value.
 */
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.BarionPayment;

public class BarionPaymentSettings : ISettings
{
    public bool TestMode { get; set; }

    public string PosKey { get; set; }

    public string Payee { get; set; }

    public string PixelId { get; set; }

    /// <summary>
    /// CreateOrderMode and PaymentType use enum types from the Domain namespace imported above
    /// rather than plain strings or flags.
    /// </summary>
    public CreateOrderMode CreateOrderMode { get; set; }

    public bool SkipPaymentInfo { get; set; }

    public string RedirectionTip { get; set; }

    public BarionPaymentType PaymentType { get; set; }

    public int DelayedCapturePeriodDays { get; set; }

    public int ReservationPeriodDays { get; set; }

    public int PaymentWindowMinutes { get; set; }

    public string FundingSources { get; set; }

    public bool GuestCheckOut { get; set; }

    public string Description { get; set; }

    public bool SendOrderLines { get; set; }

    public bool SupportMultiCurrency { get; set; }

    public bool AutoRefundUnusedPayments { get; set; }

    public decimal AdditionalFee { get; set; }

    public bool AdditionalFeePercentage { get; set; }

    public bool showDebugInfo {  get; set; }
    public string SerialNumber { get; set; }
}
