/*
 * Serves the nopCommerce admin page for this payment plugin: a GET action builds a
 * ConfigurationModel from the settings of the active store scope and a POST action writes the
 * submitted form back. The GET action also shows warnings for risky values, such as a callback URL
 * that is not public or not HTTPS, a malformed pixel id, or a currency the manager does not
 * support. The POST action saves every field, clears the settings caches and then calls the GET
 * action again, so the page re-renders from what was stored. Notifications added during the POST
 * appear on that final render. Three smaller actions clear the plugin log, download it, or ask the
 * licence object to extend the trial, and each redirects back to Configure when it does not return
 * a file.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using MelveVo.Plugin.Payments.BarionPayment.Models;
using MelveVo.Plugin.Payments.BarionPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Payments;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Services.Logging;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace MelveVo.Plugin.Payments.BarionPayment.Controllers
{
    public class BarionPaymentSettingsController : BaseAdminController
    {
        private readonly IBarionPaymentManager barionPaymentManager;
        private readonly ISettingService settingService;
        private readonly IStaticCacheManager staticCacheManager;
        private readonly ILanguageService languageService;
        private readonly ILocalizationService localizationService;
        private readonly INotificationService notificationService;
        private readonly IStoreContext storeContext;
        private readonly ILogger _logger;
        /// <summary>
        /// Global nopCommerce payment settings, read only for
        /// SkipPaymentInfoStepForRedirectionPaymentMethods when deciding whether to warn about the
        /// payment info step.
        /// </summary>
        private readonly PaymentSettings paymentSettings;
        /// <summary>
        /// Copied once from the injected settings when the controller is built, so LogAsync keeps
        /// following the value loaded for this request even after a POST changes it.
        /// </summary>
        private bool _showDebugInfo;
        /// <summary>
        /// Source of licence status, store URL, trial end date, licence messages and accumulated
        /// error strings shown as notifications.
        /// </summary>
        private readonly TestDataPlugin testDataPlugin;
        private readonly ZENDATRALogger zendatraLogger;
        /// <summary>
        /// The injected BarionPaymentSettings is only read for showDebugInfo; every action loads
        /// its own copy through settingService so the active store scope is applied.
        /// </summary>
        public BarionPaymentSettingsController(IBarionPaymentManager barionPaymentManager,ISettingService settingService, IStaticCacheManager staticCacheManager, ILanguageService languageService, ILocalizationService localizationService, 
                INotificationService notificationService, IStoreContext storeContext, ILogger logger, PaymentSettings paymentSettings, BarionPaymentSettings barionPaymentSettings, TestDataPlugin testDataPlugin, ZENDATRALogger zendatraLogger)
        {
            this.barionPaymentManager = barionPaymentManager;
            this.settingService = settingService;
            this.staticCacheManager = staticCacheManager;
            this.languageService = languageService;
            this.localizationService = localizationService;
            this.notificationService = notificationService;
            this.storeContext = storeContext;
            this._logger = logger;
            this.paymentSettings = paymentSettings;
            this.testDataPlugin = testDataPlugin;
            this._showDebugInfo = barionPaymentSettings.showDebugInfo;
            this.zendatraLogger = zendatraLogger;
        }
        /// <summary>
        /// Writes to the plugin log only when debug info was enabled at construction; otherwise the
        /// message is dropped.
        /// </summary>
        private async Task LogAsync(string message)
        {
            if (_showDebugInfo)
                await zendatraLogger.LogMessageAsync(message);
        }
        /// <summary>
        /// Builds a view path from the plugin folder; for example "_Configuration" becomes
        /// PluginLog.Folder + "/_Configuration.cshtml".
        /// </summary>
        private string BuildViewPath(string file)
        {
            return PluginLog.Folder + "/" + file + ".cshtml";
        }
        /// <summary>
        /// Shows the licence message as an error notification only when it is non-empty; a null or
        /// empty message adds nothing.
        /// </summary>
        private async Task RefreshLicenceAsync()
        {
            string message = await testDataPlugin.GetMessageAboutLicenceAsync();
            if (!String.IsNullOrEmpty(message)) Error(message);
            return;
        }
        /// <summary>
        /// Error, Warning and Success queue a notification that appears on the next rendered admin
        /// page; encode defaults to true, so the message is HTML-encoded.
        /// </summary>
        private void Error(string message, bool encode = true)
        {
            notificationService.ErrorNotification(message, encode);
        }
        private void Warning(string message, bool encode = true)
        {
            notificationService.WarningNotification(message, encode);
        }
        private void Success(string message, bool encode = true)
        {
            notificationService.SuccessNotification(message, encode);
        }
        /// <summary>
        /// Resolves a resource key in the current admin language; used for every warning text and
        /// for funding source labels.
        /// </summary>
        private async Task<string> GetLocalizedMsg(string resource)
        {
            return await localizationService.GetResourceAsync(resource);
        }
        /// <summary>
        /// Refreshes the plugin's locale resources on every visit before any localized text is
        /// resolved below.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            //============================================================
            //Set up the localization in the frontend
            await InstallLocaleResources.UpdateAsync();

            //============================================================

            var storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
            // Store scope 0 means the settings shared by all stores; a positive scope returns that
            // store's values where overrides exist.
            var settings = await settingService.LoadSettingAsync<BarionPaymentSettings>(storeScope);

            // The stored comma-separated string is parsed once and reused both as the selected
            // list and for each checkbox's Selected flag.
            var fundingSourceList = BarionPaymentManager.ParseFundingSources(settings.FundingSources);

            // The real POS key is never sent to the view, only a masked form, so the POST receives
            // a key only when the admin types a new one.
            var model = new ConfigurationModel()
            {
                TestMode = settings.TestMode,
                PosKeyMasked = BarionTextHelper.Mask(settings.PosKey),
                Payee = settings.Payee,
                PixelId = settings.PixelId,
                CallbackUrl = barionPaymentManager.GetCallbackUrl(),
                CreateOrderModeId = (int)settings.CreateOrderMode,
                SkipPaymentInfo = settings.SkipPaymentInfo,
                RedirectionTip = settings.RedirectionTip,
                PaymentTypeId = (int)settings.PaymentType,
                DelayedCapturePeriodDays = settings.DelayedCapturePeriodDays,
                ReservationPeriodDays = settings.ReservationPeriodDays,
                PaymentWindowMinutes = settings.PaymentWindowMinutes,
                SelectedFundingSources = fundingSourceList,
                GuestCheckOut = settings.GuestCheckOut,
                Description = settings.Description,
                SendOrderLines = settings.SendOrderLines,
                SupportMultiCurrency = settings.SupportMultiCurrency,
                AutoRefundUnusedPayments = settings.AutoRefundUnusedPayments,
                AdditionalFee = settings.AdditionalFee,
                AdditionalFeePercentage = settings.AdditionalFeePercentage,
                showDebugInfo = settings.showDebugInfo,
                SerialNumber = settings.SerialNumber
            };
            // Dropdown options are built from the current enum values, so the stored choice can be
            // preselected.
            model.CreateOrderModeValues = await settings.CreateOrderMode.ToSelectListAsync();
            model.PaymentTypeValues = await settings.PaymentType.ToSelectListAsync();
            model.ActiveStoreScopeConfiguration = storeScope;

            // Adds one checkbox per known funding source; its label key is the prefix plus the raw
            // value, so a new value in FundingSourceValues needs a matching resource.
            foreach (string fundingSource in BarionDefaults.FundingSourceValues)
            {
                model.AvailableFundingSources.Add(new ConfigurationModel.FundingSourceModel
                {
                    Value = fundingSource,
                    Name = await GetLocalizedMsg(BarionDefaults.ResourceKey.FundingSourcePrefix + fundingSource),
                    Selected = fundingSourceList.Contains(fundingSource)
                });
            }

            // Fills one locale entry per language with that language's RedirectionTip, read from
            // store 0.
            await AddLocalesAsync(
                languageService, 
                model.Locales, 
                async (locale, languageId) =>
                {
                    locale.RedirectionTip = await localizationService.GetLocalizedSettingAsync(settings, s => s.RedirectionTip, languageId, 0, false, false);
                }
            );
//============================================================
            model.ApiModeIsTest = settings.TestMode;
            // The API mode label is set only when credentials exist or test mode is on; with
            // neither, ApiMode keeps the model's default.
            if (barionPaymentManager.HasCredentials(settings) || settings.TestMode)
            {
                model.ApiMode = await GetLocalizedMsg(model.ApiModeIsTest ? BarionDefaults.ResourceKey.ApiModeTest : BarionDefaults.ResourceKey.ApiModeLive);
            }

            // Licence data is fetched on every render, including the one that ends a POST after
            // RefreshRegisterAsync.
            model.LicenseStatus = await testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await this.testDataPlugin.GetStoreUrlAsync();
            model.TrialPeriodEnd = this.testDataPlugin.GetTrialPeriodEnd();
//============================================================
            if (storeScope > 0)
            {
                // Each _OverrideForStore flag is true when a store-specific value exists, which
                // drives the per-store override checkboxes; they are queried only for a positive
                // store scope.
                model.TestMode_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, bool>(settings, settings => settings.TestMode, storeScope);
                model.PosKey_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, string>(settings, settings => settings.PosKey, storeScope);
                model.Payee_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, string>(settings, settings => settings.Payee, storeScope);
                model.PixelId_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, string>(settings, settings => settings.PixelId, storeScope);
                model.CreateOrderModeId_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, CreateOrderMode>(settings, settings => settings.CreateOrderMode, storeScope);
                model.SkipPaymentInfo_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, bool>(settings, settings => settings.SkipPaymentInfo, storeScope);
                model.RedirectionTip_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, string>(settings, settings => settings.RedirectionTip, storeScope);
                model.PaymentTypeId_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, BarionPaymentType>(settings, settings => settings.PaymentType, storeScope);
                model.DelayedCapturePeriodDays_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, int>(settings, settings => settings.DelayedCapturePeriodDays, storeScope);
                model.ReservationPeriodDays_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, int>(settings, settings => settings.ReservationPeriodDays, storeScope);
                model.PaymentWindowMinutes_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, int>(settings, settings => settings.PaymentWindowMinutes, storeScope);
                model.FundingSources_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, string>(settings, settings => settings.FundingSources, storeScope);
                model.GuestCheckOut_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, bool>(settings, settings => settings.GuestCheckOut, storeScope);
                model.Description_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, string>(settings, settings => settings.Description, storeScope);
                model.SendOrderLines_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, bool>(settings, settings => settings.SendOrderLines, storeScope);
                model.SupportMultiCurrency_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, bool>(settings, settings => settings.SupportMultiCurrency, storeScope);
                model.AutoRefundUnusedPayments_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, bool>(settings, settings => settings.AutoRefundUnusedPayments, storeScope);
                model.AdditionalFee_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, decimal>(settings, settings => settings.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await settingService.SettingExistsAsync<BarionPaymentSettings, bool>(settings, settings => settings.AdditionalFeePercentage, storeScope);
            }
            // Errors already collected by the licence object are shown before the validation
            // warnings below.
            if (testDataPlugin.HasErrors())
                    foreach (var message in testDataPlugin.GetErrors()) 
                        Error(message);
//===========  Begin Validations

            await RefreshLicenceAsync();

            //Test mode on, show notification!
            if (settings.TestMode) Warning(await GetLocalizedMsg(BarionDefaults.ResourceKey.WarningTestMode));
            //CallbackUrl must be valid URL, not localhost, and point to nop

            var callbackUrl = model.CallbackUrl ?? "";
            // A null callback URL is checked as an empty string; the HTTPS check runs only when
            // the URL passes the public check, so at most one of the two warnings appears.
            if (!barionPaymentManager.IsPublicUrl(callbackUrl))
                Warning(await GetLocalizedMsg(BarionDefaults.ResourceKey.ErrorCallbackUrlMustBePublic));
            else if (!callbackUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                Warning(await GetLocalizedMsg(BarionDefaults.ResourceKey.ErrorCallbackUrlBadFormat));
            //Check pixel id
            if (string.IsNullOrWhiteSpace(settings.PixelId)) Warning(await GetLocalizedMsg(BarionDefaults.ResourceKey.ErrorPixelIdEmpty));
            else if (!BarionTextHelper.IsPixelId(settings.PixelId))
                Warning(await GetLocalizedMsg(BarionDefaults.ResourceKey.ErrorPixelIdBadFormat));
            //DeliveryInfo should be skipped for Redirection
            if (settings.CreateOrderMode != CreateOrderMode.AfterPayment && !settings.SkipPaymentInfo && !paymentSettings.SkipPaymentInfoStepForRedirectionPaymentMethods)
                Warning(await GetLocalizedMsg(BarionDefaults.ResourceKey.ErrorRedirectionMustSkipPaymentInfo));

            //Currency
            string currencyCode = await barionPaymentManager.GetChargeCurrencyCodeAsync(settings);
            // The resource text is used as a format string with the currency code as its single
            // argument, so the resource must keep a {0} placeholder.
            if (!barionPaymentManager.IsSupportedCurrency(currencyCode))
            {
                string errorMessage = await GetLocalizedMsg(BarionDefaults.ResourceKey.ErrorCurrencyIsNotSupported);
                Warning(String.Format(errorMessage, currencyCode));
            }
            // Warns only for reservation payments whose reservation period exceeds
            // ReconcileLongMaxAgeDays; other payment types skip this check.
            if (settings.PaymentType == BarionPaymentType.Reservation && settings.ReservationPeriodDays > BarionDefaults.ReconcileLongMaxAgeDays)
                Warning(await GetLocalizedMsg(BarionDefaults.ResourceKey.ErrorReservationPeriodTooLong));

            // Renders the plugin's own view file rather than a view found by convention.
            return View(BuildViewPath("_Configuration"),model);
        }
        /// <summary>
        /// Shares the Configure action name with the GET action and runs only when the posted form
        /// contains the "save" button value.
        /// </summary>
        [HttpPost, ActionName("Configure"), FormValueRequired("save"), CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            //https://docs.nopcommerce.com/en/developer/plugins/designing-the-settings-page.html#sales-tax-provider-plugin-settings
            //https://github.com/nopSolutions/nopCommerce/blob/3207fb7f42c68f9d478876702fb4b9118a3849d3/src/Presentation/Nop.Web/Controllers/CheckoutController.cs#L1693
           //https://github.com/nopSolutions/nopCommerce/blob/main/src/Plugins/Nop.Plugin.Tax.FixedOrByCountryStateZip/Controllers/TaxFixedOrByCountryStateZipController.cs#L148
            if (!ModelState.IsValid)
                return await Configure();

            // Loading the stored settings first means any property not assigned below keeps its
            // stored value.
            var storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await settingService.LoadSettingAsync<BarionPaymentSettings>(storeScope);

            /* Save settings */

            settings.TestMode = model.TestMode;

            // Don't let the mask token replace the stored secret:
            if (!string.IsNullOrWhiteSpace(model.PosKey))
                settings.PosKey = model.PosKey.Trim();

            // Null text fields become empty strings and all text is trimmed before it is saved or
            // validated.
            settings.Payee = (model.Payee ?? "").Trim();
            settings.PixelId = (model.PixelId ?? "").Trim();

            // Only validate values that were actually submitted this roundtrip:
            if (!string.IsNullOrWhiteSpace(model.PosKey) && !Guid.TryParse(settings.PosKey, out _))
                Warning(await GetLocalizedMsg(BarionDefaults.ResourceKey.ErrorPosKeyBadFormat));
            // Payee may be empty; when set it must pass IsValidPayerHint, and a failure only
            // warns, the value is still saved.
            if (!string.IsNullOrEmpty(settings.Payee) && !IsValidPayerHint(settings.Payee)) // can be empty, but if set must be a valid email
                Warning(await GetLocalizedMsg(BarionDefaults.ResourceKey.ErrorPayeeBadFormat));
            // As with Payee, a bad pixel id only raises a warning and is saved as entered.
            if (!string.IsNullOrEmpty(settings.PixelId) && !BarionTextHelper.IsPixelId(settings.PixelId)) // can be empty, but if set must be the G-XXX form
                Warning(await GetLocalizedMsg(BarionDefaults.ResourceKey.ErrorPixelIdBadFormat));

            // An id outside the enum keeps the previous mode; for example a posted
            // CreateOrderModeId of 99 that is not defined leaves CreateOrderMode unchanged.
            settings.CreateOrderMode = Enum.IsDefined(typeof(CreateOrderMode), model.CreateOrderModeId) ? (CreateOrderMode)model.CreateOrderModeId : settings.CreateOrderMode;
            settings.SkipPaymentInfo = model.SkipPaymentInfo;
            settings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
            // The same guard keeps the stored payment type when the posted id is not a defined
            // BarionPaymentType.
            settings.PaymentType = Enum.IsDefined(typeof(BarionPaymentType), model.PaymentTypeId) ? (BarionPaymentType)model.PaymentTypeId : settings.PaymentType;
            // Each period is passed to the helper with a lower bound of 1 and its own maximum
            // constant.
            settings.DelayedCapturePeriodDays = BarionTimeSpanHelper.Clamp(model.DelayedCapturePeriodDays, 1, BarionDefaults.DelayedCaptureMaxDays);
            settings.ReservationPeriodDays = BarionTimeSpanHelper.Clamp(model.ReservationPeriodDays, 1, BarionDefaults.ReservationMaxDays);
            settings.PaymentWindowMinutes = BarionTimeSpanHelper.Clamp(model.PaymentWindowMinutes, 1, BarionDefaults.PaymentWindowMaxMinutes);
            // Submitted funding sources are joined, run through the same parser Configure() uses
            // for reading, and joined again, so the stored string has the form that parser reads;
            // a null selection stores an empty string.
            settings.FundingSources = String.Join(",", BarionPaymentManager.ParseFundingSources(String.Join(",", model.SelectedFundingSources ?? new List<string>())));
            settings.GuestCheckOut = model.GuestCheckOut;
            settings.Description = (model.Description ?? "").Trim();
            settings.SendOrderLines = model.SendOrderLines;
            settings.SupportMultiCurrency = model.SupportMultiCurrency;
            settings.AutoRefundUnusedPayments = model.AutoRefundUnusedPayments;
            settings.AdditionalFee = model.AdditionalFee;
            settings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            settings.showDebugInfo = model.showDebugInfo;
            // A null or empty serial number is stored as an empty string, otherwise trimmed.
            settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();
            
            // Debug flag and serial number are always saved for store 0, whatever the active
            // scope, so they apply to all stores.
            await settingService.SaveSettingAsync(settings, s => s.showDebugInfo,0,false);
            await settingService.SaveSettingAsync(settings, s => s.SerialNumber,0,false);
            // With store scope 0 or the override box checked, the value is saved for that scope;
            // with a positive scope and the box unchecked, nopCommerce deletes the store-specific
            // value so the shared one applies again.
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.TestMode, model.TestMode_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.PosKey, model.PosKey_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.Payee, model.Payee_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.PixelId, model.PixelId_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.RedirectionTip, model.RedirectionTip_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.PaymentType, model.PaymentTypeId_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.DelayedCapturePeriodDays, model.DelayedCapturePeriodDays_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ReservationPeriodDays, model.ReservationPeriodDays_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.PaymentWindowMinutes, model.PaymentWindowMinutes_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.FundingSources, model.FundingSources_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.GuestCheckOut, model.GuestCheckOut_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.Description, model.Description_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.SendOrderLines, model.SendOrderLines_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AutoRefundUnusedPayments, model.AutoRefundUnusedPayments_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope,false);
            await settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope,false);

            // Every save above passes clearCache false, so the settings cache is cleared once here
            // after all writes.
            await settingService.ClearCacheAsync();
            //Localization fallback to 0

            if (!(await settingService.SettingExistsAsync(settings, s => s.RedirectionTip)))
                await settingService.SaveSettingAsync(settings, s => s.RedirectionTip, 0,true);

            // Removes the cached dictionary of all settings so reads after this request see the
            // values just saved.
            await staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey); //https://github.com/nopSolutions/nopCommerce/issues/9683#issuecomment-3652607079

            // Saves each language's tip, trimmed, with null stored as an empty string.
            foreach (var localized in model.Locales)
            {
                //Localization fallback to 0
                await localizationService.SaveLocalizedSettingAsync(settings, s => s.RedirectionTip,
                    localized.LanguageId, (localized.RedirectionTip ?? "").Trim());
            }

            //Refresh license status
            await testDataPlugin.RefreshRegisterAsync();

            //Warn if credentials are empty
            if (!barionPaymentManager.HasCredentials(settings))
                Warning(await GetLocalizedMsg(BarionDefaults.ResourceKey.ErrorTestCredentialsEmpty));

            // Logs when debug info was on before this save or is on after it, so the save that
            // turns logging off is still recorded; the POS key is masked in the log line.
            if (_showDebugInfo || model.showDebugInfo) {
                await zendatraLogger.LogMessageAsync($"ConfigureAsync(model) | storeScope:{storeScope} " +
                    $"TestMode:{settings.TestMode} PosKey:'{BarionTextHelper.Mask(settings.PosKey)}' Payee:'{settings.Payee}' PixelId:'{settings.PixelId}' " +
                    $"CreateOrderMode:{settings.CreateOrderMode} PaymentType:{settings.PaymentType} DelayedCapturePeriodDays:{settings.DelayedCapturePeriodDays} " +
                    $"ReservationPeriodDays:{settings.ReservationPeriodDays} PaymentWindowMinutes:{settings.PaymentWindowMinutes} FundingSources:'{settings.FundingSources}' " +
                    $"GuestCheckOut:{settings.GuestCheckOut} Description:'{settings.Description}' SendOrderLines:{settings.SendOrderLines}  SupportMultiCurrency:{settings.SupportMultiCurrency} " +
                    $"AutoRefundUnusedPayments:{settings.AutoRefundUnusedPayments}");
            }

            // The success notification is queued even when format warnings were raised above,
            // since those values were saved anyway.
            Success(await GetLocalizedMsg(BarionDefaults.ResourceKey.SuccessConfigurationSaved));
            // Clearing ModelState makes the view show the stored values rather than the posted
            // form values.
            ModelState.Clear();//To display updated values if we posted the form 
            // Re-runs the GET action, which reloads settings, repeats the validation warnings and
            // renders the page with every queued notification.
            return await Configure();
        }
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public IActionResult ClearLogFile()
        {
            // Clears the log file, then redirects to Configure, where the success notification
            // appears.
            zendatraLogger.ClearLogFile();
            Success("Successfully cleared!");
            return RedirectToAction("Configure");
        }
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {
            // A null result means no log file exists yet; any other result is returned as a
            // plain-text download named after the log file.
            var bytes = await zendatraLogger.ReadAllBytesAsync();

            if (bytes != null)
            {
                return File(bytes, "text/plain", System.IO.Path.GetFileName(zendatraLogger.GetLogFilePath()));
            }

            Warning("No logfile created yet!");
            return RedirectToAction("Configure");
        }
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // On failure the licence object's debug text is logged, only when debug info is
            // enabled, and its collected errors are shown; on success a confirmation is queued.
            var extended = await testDataPlugin.RenewTrialPeriodAsync();
            if (!extended)
            {
                await LogAsync(testDataPlugin.GetDebug());
                if (testDataPlugin.HasErrors())
                    foreach (var message in testDataPlugin.GetErrors())
                        Error(message, true);
            }
            else
            {
                Success("Extend successfull", true);
            }
            return RedirectToAction("Configure");
        }
        /// <summary>
        /// True only for a non-blank value no longer than PayerHintMaxLength that nopCommerce's
        /// email check accepts.
        /// </summary>
        private static bool IsValidPayerHint(string value)
        {
            return !string.IsNullOrWhiteSpace(value)
                && value.Length <= BarionDefaults.PayerHintMaxLength
                && Nop.Core.CommonHelper.IsValidEmail(value);
        }
    }
}
