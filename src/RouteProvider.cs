/*
 * Maps four routes to actions on the BarionPayment controller: Callback, RedirectHandler,
 * StartPayment and ReturnHandler. The callback pattern is used bare, while the other three
 * patterns get the language route pattern in front. Each route is named by its own BarionDefaults
 * constant.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.Infrastructure;

namespace MelveVo.Plugin.Payments.BarionPayment;

/// <summary>
/// Represents plugin route provider
/// </summary>
public class RouteProvider : BaseRouteProvider, IRouteProvider
{
    /// <summary>
    /// Register routes
    /// </summary>
    /// <param name="endpointRouteBuilder">Route builder</param>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The language pattern gets a trailing slash here, so the three interpolated patterns
        // below only need to append their route constant.
        var lang = GetLanguageRoutePattern();
        lang += "/";

        // This route alone gets no language prefix, so its name and its URL pattern are the same
        // string.
        endpointRouteBuilder.MapControllerRoute(BarionDefaults.CallbackRoute, BarionDefaults.CallbackRoute,
            new { controller = "BarionPayment", action = "Callback" });

        endpointRouteBuilder.MapControllerRoute(BarionDefaults.RedirectHandlerRoute, $"{lang}{BarionDefaults.RedirectHandlerRoute}",
            new { controller = "BarionPayment", action = "RedirectHandler" });

        endpointRouteBuilder.MapControllerRoute(BarionDefaults.StartPaymentRoute, $"{lang}{BarionDefaults.StartPaymentRoute}",
            new { controller = "BarionPayment", action = "StartPayment" });

        endpointRouteBuilder.MapControllerRoute(BarionDefaults.ReturnHandlerRoute, $"{lang}{BarionDefaults.ReturnHandlerRoute}",
            new { controller = "BarionPayment", action = "ReturnHandler" });
    }

    /// <summary>
    /// Gets a priority of route provider
    /// </summary>
    public int Priority => -100;
}
