/*
 * Renders the Barion Pixel view only into the head HTML tag widget zone. It does so only when the
 * payment plugin is active for the current store and the configured pixel ID passes validation.
 * Every other case, including any exception, yields empty content so the storefront page still
 * renders.
 */
using Microsoft.AspNetCore.Mvc;

using Nop.Core;
using Nop.Services.Logging;
using Nop.Services.Payments;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;

using System;
using System.Threading.Tasks;

using MelveVo.Plugin.Payments.BarionPayment.Helpers;
using MelveVo.Plugin.Payments.BarionPayment.Models;
using MelveVo.Plugin.Payments.BarionPayment.Services;

namespace MelveVo.Plugin.Payments.BarionPayment.Components;

/// Renders the Barion Pixel in the head of storefront pages.
[ViewComponent(Name = "BarionPixel")]
public class BarionPixelViewComponent : NopViewComponent
{
    #region Private Fields

    private readonly IBarionPaymentManager barionPaymentManager;
    private readonly IPaymentPluginManager paymentPluginManager;
    private readonly IStoreContext storeContext;
    private readonly ILogger logger;

    #endregion
    #region Ctor

    /// Ctor.
    public BarionPixelViewComponent(
        IBarionPaymentManager barionPaymentManager,
        IPaymentPluginManager paymentPluginManager,
        IStoreContext storeContext, ILogger logger)
    {
        this.barionPaymentManager = barionPaymentManager;
        this.paymentPluginManager = paymentPluginManager;
        this.storeContext = storeContext;
        this.logger = logger;
    }

    #endregion
    #region Methods

    /// Invoke the widget view component.
    /// Widget zone name.
    /// Widget additional data.
    /// A task that represents the asynchronous operation
    /// The task result contains the view component result
    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // The zone name is compared case-insensitively, and all other zones get empty content.
        if (!string.Equals(widgetZone, PublicWidgetZones.HeadHtmlTag, StringComparison.InvariantCultureIgnoreCase))
        {
            return Content("");
        }

        try
        {
            var store = await storeContext.GetCurrentStoreAsync();
            // The active check is made for the current store only, with no customer given.
            if (!await paymentPluginManager.IsPluginActiveAsync(PluginLog.SystemName, null, store.Id))
            {
                return Content("");
            }

            var settings = await barionPaymentManager.LoadSettingsAsync(store.Id);
            // A missing PixelId stays null through the null-conditional trim, and the validation
            // below rejects it.
            var pixelId = settings.PixelId?.Trim();
            if (!BarionTextHelper.IsPixelId(pixelId))
            {
                return Content("");
            }

            var model = new PixelModel { PixelId = pixelId };
            return await ViewAsync("/Plugins/MelveVo.Barion/Views/Pixel.cshtml", model);
        }
        catch (Exception e)
        {
            // The error is logged and empty content is returned, so a pixel failure never breaks
            // the page head.
            await logger.ErrorAsync("A Barion Pixel komponens hibája: " + e.Message, e);
            return Content("");
        }
    }

    #endregion
}
