/*
 * Connects the Barion gateway to the host's checkout, its head-tag widget and its plug-in
 * lifecycle. Placing an order leaves it pending, or fails it with the license message when the
 * license has expired. After the order is placed, the shopper is redirected to the plug-in's
 * redirect handler, which starts the actual payment. Capture, refund and void are handed to the
 * payment manager. Install writes the default settings, the locale texts, one scheduled task and a
 * trial start date. Uninstall removes the settings, every resource under the plug-in's prefixes
 * and the task.
 */
using MelveVo.Plugin.Payments.BarionPayment.Components;
using MelveVo.Plugin.Payments.BarionPayment.Domain;
using MelveVo.Plugin.Payments.BarionPayment.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;
using Nop.Core.Domain.ScheduleTasks;

namespace MelveVo.Plugin.Payments.BarionPayment;

/// <summary>
/// The Barion payment method and its pixel widget, as the host loads them
/// </summary>
public class BarionPaymentProcessor : BasePlugin, IPaymentMethod, IWidgetPlugin
{
    /// <summary>
    /// Does the gateway work for capture, refund and void; this class only forwards those calls to
    /// it.
    /// </summary>
    private readonly IBarionPaymentManager _barionPaymentManager;
    private readonly ISettingService _settingService;
    private readonly ILocalizationService _localizationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IOrderTotalCalculationService _orderTotalCalculationService;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IWebHelper _webHelper;
    /// <summary>
    /// Injected settings that the capability properties and the fee calculation read on every call.
    /// </summary>
    private readonly BarionPaymentSettings _barionPaymentSettings;
    /// <summary>
    /// Supplies the license status and its message, which decide whether checkout may place the
    /// order.
    /// </summary>
    private readonly TestDataPlugin _testDataPlugin;

    public BarionPaymentProcessor(IBarionPaymentManager barionPaymentManager, ISettingService settingService,
        ILocalizationService localizationService, IScheduleTaskService scheduleTaskService,
        IOrderTotalCalculationService orderTotalCalculationService, IHttpContextAccessor httpContextAccessor,
        IWebHelper webHelper, BarionPaymentSettings barionPaymentSettings, TestDataPlugin testDataPlugin)
    {
        _barionPaymentManager = barionPaymentManager;
        _settingService = settingService;
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _orderTotalCalculationService = orderTotalCalculationService;
        _httpContextAccessor = httpContextAccessor;
        _webHelper = webHelper;
        _barionPaymentSettings = barionPaymentSettings;
        _testDataPlugin = testDataPlugin;
    }

    #region Payment

    /// <summary>
    /// The order stays pending: it is paid at the gateway after the post-process step
    /// </summary>
    public async Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
    {
        // Pending because no money moves at this step; an error added below marks the result
        // unsuccessful.
        var result = new ProcessPaymentResult { NewPaymentStatus = PaymentStatus.Pending };
        // Only the Expired and TrialExpired statuses block the order; every other status lets it
        // through.
        if (await _testDataPlugin.GetLicenseStatusAsync() is LicenseStatus.Expired or LicenseStatus.TrialExpired)
            result.AddError(await _testDataPlugin.GetMessageAboutLicenceAsync());

        return result;
    }

    /// <summary>
    /// Sends the shopper to the redirect handler of the order, which starts the payment
    /// </summary>
    public Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
    {
        // The redirect URL is the store location, then the handler route, then the order id, so
        // order 42 ends in "?orderId=42". When there is no HttpContext, nothing is redirected and
        // the task still completes.
        _httpContextAccessor.HttpContext?.Response.Redirect(
            $"{_webHelper.GetStoreLocation()}{BarionDefaults.RedirectHandlerRoute}?orderId={postProcessPaymentRequest.Order.Id}");

        return Task.CompletedTask;
    }

    /// <summary>
    /// The method is never hidden, whatever the cart contains.
    /// </summary>
    public Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart) => Task.FromResult(false);

    public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
    {
        // When the percentage flag is off, AdditionalFee is a flat amount and the cart is not
        // read.
        if (!_barionPaymentSettings.AdditionalFeePercentage)
            return _barionPaymentSettings.AdditionalFee;

        // Only the fourth element of the subtotal tuple is used as the base for the percentage.
        var (_, _, _, subTotal, _, _, _, _) = await _orderTotalCalculationService.GetShoppingCartSubTotalsAsync(cart);
        // For example, a subtotal of 12345.67 at a fee of 2 gives 246.9134, which rounds to
        // 246.91. The default rounding is to even, so 0.125 becomes 0.12.
        return Math.Round(subTotal * _barionPaymentSettings.AdditionalFee / 100m, 2);
    }

    public Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        => _barionPaymentManager.CaptureAsync(capturePaymentRequest);

    public Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        => _barionPaymentManager.RefundAsync(refundPaymentRequest);

    public Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        => _barionPaymentManager.VoidAsync(voidPaymentRequest);

    public async Task<string> GetPaymentMethodDescriptionAsync()
        => await _localizationService.GetResourceAsync("Plugins.MelveVo.Barion.PaymentMethodDescription");

    public Type GetPublicViewComponent() => typeof(BarionPaymentViewComponent);

    /// <summary>
    /// The Immediate payment type charges at once, so it offers no capture; every other type does.
    /// </summary>
    public bool SupportCapture => _barionPaymentSettings.PaymentType != BarionPaymentType.Immediate;

    /// <summary>
    /// Void follows the same rule as capture: it is unavailable for Immediate payments.
    /// </summary>
    public bool SupportVoid => _barionPaymentSettings.PaymentType != BarionPaymentType.Immediate;

    /// <summary>
    /// Refunds, including partial ones, are offered for every payment type.
    /// </summary>
    public bool SupportRefund => true;

    public bool SupportPartiallyRefund => true;

    public bool SkipPaymentInfo => _barionPaymentSettings.SkipPaymentInfo;

    /// <summary>
    /// Redirection is what makes the host call PostProcessPaymentAsync after the order is placed.
    /// </summary>
    public PaymentMethodType PaymentMethodType => PaymentMethodType.Redirection;

    #endregion

    #region Widget

    /// <summary>
    /// The pixel widget is registered only for the head-tag zone.
    /// </summary>
    public Task<IList<string>> GetWidgetZonesAsync() => Task.FromResult<IList<string>>([PublicWidgetZones.HeadHtmlTag]);

    /// <summary>
    /// The zone argument is ignored: every zone gets the pixel component.
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone) => typeof(BarionPixelViewComponent);

    public bool HideInWidgetList => false;

    #endregion

    #region Plugin

    public override string GetConfigurationPageUrl() => $"{_webHelper.GetStoreLocation()}Admin/BarionPaymentSettings/Configure";

    public override async Task InstallAsync()
    {
        // The defaults are test mode, immediate payment and order creation before payment, with
        // guest checkout and order lines switched on.
        await _settingService.SaveSettingAsync(new BarionPaymentSettings
        {
            TestMode = true,
            CreateOrderMode = CreateOrderMode.BeforePayment,
            PaymentType = BarionPaymentType.Immediate,
            PaymentWindowMinutes = BarionDefaults.PaymentWindowDefaultMinutes,
            ReservationPeriodDays = BarionDefaults.ReservationDefaultDays,
            DelayedCapturePeriodDays = BarionDefaults.DelayedCaptureDefaultDays,
            FundingSources = BarionDefaults.FundingSourceAll,
            Description = BarionDefaults.DefaultPaymentComment,
            GuestCheckOut = true,
            SendOrderLines = true
        });

        // Writes every text in the resource dictionary; running it again updates the existing
        // keys.
        await InstallLocaleResources.UpdateAsync();

        // The task is inserted only when none of its type exists, so installing again doesn't
        // duplicate it.
        if (await _scheduleTaskService.GetTaskByTypeAsync(BarionDefaults.TaskType) is null)
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = BarionDefaults.TaskName,
                Type = BarionDefaults.TaskType,
                Seconds = BarionDefaults.TaskSeconds,
                Enabled = true
            });

        //the trial counts from the first install: installing again doesn't start it anew
        if (await _settingService.GetSettingByKeyAsync<DateTime?>(TestDataPlugin.TrialStartKey) is null)
            await _settingService.SetSettingAsync(TestDataPlugin.TrialStartKey, DateTime.UtcNow);

        // The base install runs last, after the settings, texts and task have been written.
        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        // Removes the whole settings object of the plug-in.
        await _settingService.DeleteSettingAsync<BarionPaymentSettings>();

        // Deletes every resource whose name starts with one of the prefixes, including texts this
        // class didn't add.
        foreach (var prefix in InstallLocaleResources.Prefixes)
            await _localizationService.DeleteLocaleResourcesAsync(prefix);

        // The task is deleted only if one of its type is found.
        if (await _scheduleTaskService.GetTaskByTypeAsync(BarionDefaults.TaskType) is { } task)
            await _scheduleTaskService.DeleteTaskAsync(task);

        await base.UninstallAsync();
    }

    #endregion
}
