/*
 * View model for the Barion payment plugin's admin configuration page in nopCommerce. Most
 * settings sit next to a matching _OverrideForStore flag, which marks whether that value applies
 * to the chosen store scope rather than to all stores. Option lists feed dropdowns and checkboxes,
 * and Locales holds one RedirectionTip per language.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.BarionPayment.Models
{
    /// <summary>
    /// Because this is a record, equality compares property values, but the list and SelectList
    /// properties are compared by reference, so two copies with equal list contents are still
    /// unequal.
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
    {
        #region Ctor

        /// <summary>
        /// The three lists start empty rather than null, so views and model binding can enumerate
        /// them right away; the two SelectList properties are not created here and stay null until
        /// assigned.
        /// </summary>
        public ConfigurationModel()
        {
            Locales = new List<ConfigurationLocalizedModel>();
            AvailableFundingSources = new List<FundingSourceModel>();
            SelectedFundingSources = new List<string>();
        }

        #endregion

        #region Nested classes

        /// <summary>
        /// One option in the funding-source checkbox list. Its Selected flag is a separate property
        /// from SelectedFundingSources on the outer model, so changing one does not update the
        /// other.
        /// </summary>
        public class FundingSourceModel
        {
            public string Value { get; set; }

            public string Name { get; set; }

            public bool Selected { get; set; }
        }

        /// <summary>
        /// One per-language entry in Locales, keyed by LanguageId. It uses the same display
        /// resource as the top-level RedirectionTip, so each language tab shows the same label.
        /// </summary>
        public class ConfigurationLocalizedModel : ILocalizedLocaleModel
        {
            public int LanguageId { get; set; }

            [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.RedirectionTip")]
            public string RedirectionTip { get; set; }
        }

        #endregion

        #region Properties

        /// <summary>
        /// The store scope the page is edited under; the _OverrideForStore flags only have meaning
        /// relative to this scope.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.TestMode")]
        public bool TestMode { get; set; }
        /// <summary>
        /// Each X_OverrideForStore flag pairs with the setting just above it and records whether
        /// that setting is overridden for the current store scope.
        /// </summary>
        public bool TestMode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.PosKey")]
        public string PosKey { get; set; }
        public bool PosKey_OverrideForStore { get; set; }
        /// <summary>
        /// Has no display resource and no override flag, and is a separate string from PosKey, so
        /// setting one leaves the other unchanged.
        /// </summary>
        public string PosKeyMasked { get; set; }   

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.Payee")]
        public string Payee { get; set; }
        public bool Payee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.PixelId")]
        public string PixelId { get; set; }
        public bool PixelId_OverrideForStore { get; set; }

        /// <summary>
        /// ApiMode and ApiModeIsTest carry no display resource or override flag, and neither is
        /// tied to TestMode by any code here.
        /// </summary>
        public string ApiMode { get; set; }
        public bool ApiModeIsTest { get; set; }

        /// <summary>
        /// Unlike most settings, this has no _OverrideForStore flag, and neither do showDebugInfo,
        /// StoreUrl and SerialNumber.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.CallbackUrl")]
        public string CallbackUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.CreateOrderMode")]
        public int CreateOrderModeId { get; set; }
        public bool CreateOrderModeId_OverrideForStore { get; set; }
        public SelectList CreateOrderModeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }
        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.RedirectionTip")]
        public string RedirectionTip { get; set; }
        public bool RedirectionTip_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.PaymentType")]
        public int PaymentTypeId { get; set; }
        public bool PaymentTypeId_OverrideForStore { get; set; }
        public SelectList PaymentTypeValues { get; set; }
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.DelayedCapturePeriodDays")]
        public int DelayedCapturePeriodDays { get; set; }
        public bool DelayedCapturePeriodDays_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.ReservationPeriodDays")]
        public int ReservationPeriodDays { get; set; }
        public bool ReservationPeriodDays_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.PaymentWindowMinutes")]
        public int PaymentWindowMinutes { get; set; }
        public bool PaymentWindowMinutes_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.FundingSources")]
        public IList<string> SelectedFundingSources { get; set; }
        public bool FundingSources_OverrideForStore { get; set; }
        public IList<FundingSourceModel> AvailableFundingSources { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.GuestCheckOut")]
        public bool GuestCheckOut { get; set; }
        public bool GuestCheckOut_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.Description")]
        public string Description { get; set; }
        public bool Description_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.SendOrderLines")]
        public bool SendOrderLines { get; set; }
        public bool SendOrderLines_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.SupportMultiCurrency")]
        public bool SupportMultiCurrency { get; set; }
        public bool SupportMultiCurrency_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.AutoRefundUnusedPayments")]
        public bool AutoRefundUnusedPayments { get; set; }
        public bool AutoRefundUnusedPayments_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.StoreUrl")]
        public string StoreUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.BarionPayment.SerialNumber")]
        public string SerialNumber { get; set; }

        public LicenseStatus LicenseStatus { get; set; }

        /// <summary>
        /// Stored as a string, not a date type, so any formatting happens before the value is set.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

        /// <summary>
        /// Required by ILocalizedModel. The constructor creates it empty, so entries for each
        /// language are added before the view uses them.
        /// </summary>
        public IList<ConfigurationLocalizedModel> Locales { get; set; }
        #endregion
    }
}
