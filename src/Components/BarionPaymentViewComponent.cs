/*
 * Builds the payment-info model for the Barion payment method and renders it through the "Pay"
 * view, showing warnings instead of payment controls whenever payment cannot start. InvokeAsync
 * loads the store settings, then checks the license status, the API credentials and the
 * order-creation mode in that order. Each failing check returns the view early with whatever the
 * model holds so far. Only in AfterPayment mode does it validate the cart. Only when there are no
 * warnings does it fill in the start-payment URL, the terms-of-service links and the
 * external-checkout flag.
 */
using Microsoft.AspNetCore.Mvc;

using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Services.Helpers;
using Nop.Services.Logging;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Mvc.Routing;

using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using MelveVo.Plugin.Payments.BarionPayment.Models;
using MelveVo.Plugin.Payments.BarionPayment.Services;

namespace MelveVo.Plugin.Payments.BarionPayment.Components;

/// Renders the payment info, warnings and the start payment controls.
[ViewComponent(Name = "BarionPayment")]
public class BarionPaymentViewComponent : NopViewComponent
{
    #region Private Fields

    private readonly IBarionPaymentManager _barionPaymentManager;
    private readonly IShoppingCartService _shoppingCartService;
    private readonly ILocalizationService _localizationService;
    private readonly INopUrlHelper _nopUrlHelper;
    private readonly IWorkContext _workContext;
    private readonly IStoreContext _storeContext;
    private readonly IWebHelper _webHelper;
    private readonly ILogger _logger;
    private readonly CommonSettings _commonSettings;
    private readonly OrderSettings _orderSettings;
    private readonly TestDataPlugin _testDataPlugin;
    /// <summary>
    /// Copied once from the settings at construction and gates all debug logging for the lifetime
    /// of the component.
    /// </summary>
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;
    
    #endregion

    #region Ctor
    
    public BarionPaymentViewComponent(
        IBarionPaymentManager barionPaymentManager,
        IShoppingCartService shoppingCartService,
        ILocalizationService localizationService,
        INopUrlHelper nopUrlHelper,
        IWorkContext workContext,
        IStoreContext storeContext,
        IWebHelper webHelper,
        ILogger logger,
        CommonSettings commonSettings,
        OrderSettings orderSettings,
        BarionPaymentSettings barionPaymentSettings,
        TestDataPlugin testDataPlugin,
        ZENDATRALogger zendatraLogger)
    {
        _barionPaymentManager = barionPaymentManager;
        _shoppingCartService = shoppingCartService;
        _localizationService = localizationService;
        _nopUrlHelper = nopUrlHelper;
        _workContext = workContext;
        _storeContext = storeContext;
        _webHelper = webHelper;
        _logger = logger;
        _commonSettings = commonSettings;
        _orderSettings = orderSettings;
        _testDataPlugin = testDataPlugin;
        _showDebugInfo = barionPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Prefers the RedirectionTip setting localized for the working language and store, and returns
    /// it unchanged. Otherwise it falls back to the resource string, which is HTML-encoded and
    /// given a trailing newline, or to an empty string if that is blank too.
    /// </summary>
    private async Task<string> GetRedirectionTipAsync(
        BarionPaymentSettings settings, int storeId)
    {
        var language = await _workContext.GetWorkingLanguageAsync();
        var tip = await _localizationService.GetLocalizedSettingAsync(
            settings, 
            s => s.RedirectionTip,
            language.Id,
            storeId);

        if (!string.IsNullOrWhiteSpace(tip))
        {
            return tip;
        }

        tip = await _localizationService.GetResourceAsync("Plugins.MelveVo.Barion.RedirectionTip");
        return string.IsNullOrWhiteSpace(tip)
            ? ""
            : $"{WebUtility.HtmlEncode(tip)}\n";
    }

    /// <summary>
    /// Writes only when debug info is enabled and the custom logger was actually injected.
    /// </summary>
    private async Task LogDebugAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
        {
            await _zendatraLogger.LogMessageAsync(message);
        }
    }
    #endregion

    #region Methods

    public async Task<IViewComponentResult> InvokeAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var settings = await _barionPaymentManager.LoadSettingsAsync(store.Id);
        var model = new PaymentInfoModel
        {
            CreateOrderMode = settings.CreateOrderMode,
            TestMode = settings.TestMode,
            RedirectionTip = await GetRedirectionTipAsync(settings, store.Id)
        };

        var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Pay");
        
        LicenseStatus licenseStatus;
        try
        {
            licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
        }
        catch (Exception exception)
        {
            // Failures of the logger itself are swallowed, so a broken logger cannot stop the view
            // from rendering.
            try
            {
                await _logger.ErrorAsync(exception.Message, exception);
            }
            catch
            {
            }
            // A license status that cannot be read is treated as Registered, so the payment
            // controls stay available.
            licenseStatus = LicenseStatus.Registered;
        }

        // Only Expired and TrialExpired stop here; every other status, including Unregistered,
        // falls through to the credential check.
        switch (licenseStatus)
        {
            case LicenseStatus.Expired:
            case LicenseStatus.TrialExpired:
                model.Warnings.Add(await _testDataPlugin.GetMessageAboutLicenceAsync());
                return await ViewAsync(viewPath, model);
        }
        
        if (!_barionPaymentManager.HasCredentials(settings))
        {
            model.Warnings.Add(await _localizationService.GetResourceAsync("Plugins.MelveVo.Barion.MissingCredentials"));
            return await ViewAsync(viewPath, model);
        }

        // In BeforePayment mode the view gets no start URL, cart warnings or terms fields; only
        // AfterPayment continues past this point.
        if (settings.CreateOrderMode != CreateOrderMode.AfterPayment)
        {
            return await ViewAsync(viewPath, model);
        }

        var customer = await _workContext.GetCurrentCustomerAsync();
        var cart = await _shoppingCartService.GetShoppingCartAsync(customer, ShoppingCartType.ShoppingCart, store.Id);

        var cartWarnings = await _barionPaymentManager.GetCartWarningsAsync(cart, customer, store, settings);
        foreach (var warning in cartWarnings)
        {
            model.Warnings.Add(warning);
        }

        // Earlier warnings have already returned, so any warning here came from the cart check and
        // withholds the start URL.
        if (model.Warnings.Any())
        {
            return await ViewAsync(viewPath, model);
        }

        // Passing the request protocol makes RouteUrl produce an absolute URL rather than a
        // relative path.
        model.StartPaymentUrl = Url.RouteUrl(BarionDefaults.StartPaymentRoute, null, _webHelper.GetCurrentRequestProtocol());
        
        // The terms fields are filled only when the store requires accepting terms on the order
        // confirm page.
        model.TermsOfServiceRequired = _orderSettings.TermsOfServiceOnOrderConfirmPage;
        if (model.TermsOfServiceRequired)
        {
            model.TermsOfServicePopup = _commonSettings.PopupForTermsOfServiceLinks;
            model.TermsOfServiceUrl = await _nopUrlHelper.RouteTopicUrlAsync("termsofservice");
            model.TermsOfServicePopupUrl = Url.RouteUrl("TopicPopup", new { SystemName = "termsofservice" });
        }

        string caller;
        try
        {
            // The cast throws if the controller route value is not a string, and the catch turns
            // that into an empty caller.
            caller = (string)RouteData.Values["controller"] ?? "";
        }
        catch
        {
            caller = "";
        }

        // Any caller other than Checkout, including an empty one, marks the model as rendered from
        // an external checkout plugin.
        if (!caller.Equals("Checkout", StringComparison.InvariantCultureIgnoreCase))
        {
            model.ExternalCheckoutPlugin = true;
        }

        // Checking the flag here as well avoids building the interpolated message when debug
        // output is off.
        if (_showDebugInfo)
        {
            await LogDebugAsync(@$"Caller: {caller}
mode: {settings.CreateOrderMode}
startpay url: {model.StartPaymentUrl}
term of service: {model.TermsOfServiceRequired}
test mode: {model.TestMode}");
        }

        return await ViewAsync(viewPath, model);
    }
    #endregion
}
