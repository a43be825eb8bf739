// Stand-in of the host library (web framework): written from the plug-in's calls.
using System.ComponentModel;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Web.Framework.Models;

namespace Nop.Web.Framework
{
    /// <summary>Selects the action only for a POSTed form carrying one of the named submit buttons.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class FormValueRequiredAttribute : ActionMethodSelectorAttribute
    {
        private readonly string[] _submitButtonNames;

        public FormValueRequiredAttribute(params string[] submitButtonNames) => _submitButtonNames = submitButtonNames;

        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return HttpMethods.IsPost(request.Method) && request.HasFormContentType
                && _submitButtonNames.Any(name => request.Form.Keys.Any(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase)));
        }
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;

    public interface ILocalizedLocaleModel
    {
        int LanguageId { get; set; }
    }

    public interface ILocalizedModel<TLocalizedModel>
    {
        IList<TLocalizedModel> Locales { get; set; }
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Display name from a locale resource of the working language.</summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey) => ResourceKey = resourceKey;

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Only a signed-in admin (Customer.IsAdmin) passes; anyone else gets 403.</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = true)]
    public class CheckPermissionAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public CheckPermissionAttribute(string permission) => Permission = permission;

        public string Permission { get; }

        public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
        {
            var customer = await context.HttpContext.RequestServices.GetRequiredService<IWorkContext>().GetCurrentCustomerAsync();
            // Only Customer.IsAdmin decides here, and the permission name only goes into the 403
            // text. nopCommerce instead checks the named permission for the current customer.
            if (customer is not { IsAdmin: true })
                context.Result = new ContentResult { StatusCode = StatusCodes.Status403Forbidden, Content = $"Access denied ({Permission})", ContentType = "text/plain" };
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BaseController : Controller
    {
        protected virtual IActionResult ErrorJson(object error) => Json(new { error });

        /// <summary>One locale model per language (LanguageId set), filled by configure.</summary>
        protected virtual async Task AddLocalesAsync<TLocalizedModelLocal>(ILanguageService languageService, IList<TLocalizedModelLocal> locales,
            Func<TLocalizedModelLocal, int, Task> configure) where TLocalizedModelLocal : ILocalizedLocaleModel, new()
        {
            foreach (var language in await languageService.GetAllLanguagesAsync(true))
            {
                var locale = new TLocalizedModelLocal { LanguageId = language.Id };
                if (configure != null)
                    await configure(locale, locale.LanguageId);
                locales.Add(locale);
            }
        }
    }

    public abstract class BasePaymentController : BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>
    /// This stub sets only the Admin area. nopCommerce's admin base controller also carries its own
    /// admin authorization filters.
    /// </summary>
    [Area("Admin")]
    public abstract class BaseAdminController : Nop.Web.Framework.Controllers.BaseController
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    /// <summary>
    /// Only one level is declared here, with the value 2 it has in nopCommerce. nopCommerce's enum
    /// also has the other warning levels.
    /// </summary>
    public enum SystemWarningLevel { CopyrightRemovalKey = 2 }

    public class SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>Published by the admin's system warnings page; consumers add their warnings.</summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; set; } = new List<SystemWarningModel>();
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
        protected Task<IViewComponentResult> ViewAsync<TModel>(string viewName, TModel model) =>
            Task.FromResult<IViewComponentResult>(View(viewName, model));
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public static string HeadHtmlTag => "head_html_tag";
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }

    public interface INopUrlHelper
    {
        Task<string> RouteTopicUrlAsync(string systemName);
    }

    /// <summary>Topic pages: the host's route named "Topic" with a SystemName value.</summary>
    public class NopUrlHelper(IHttpContextAccessor httpContextAccessor, LinkGenerator linkGenerator) : INopUrlHelper
    {
        public Task<string> RouteTopicUrlAsync(string systemName)
        {
            var values = new RouteValueDictionary { ["SystemName"] = systemName };
            var httpContext = httpContextAccessor.HttpContext;
            return Task.FromResult(httpContext != null
                ? linkGenerator.GetPathByRouteValues(httpContext, "Topic", values)
                : linkGenerator.GetPathByRouteValues("Topic", values));
        }
    }
}

namespace Nop.Web.Infrastructure
{
    public abstract class BaseRouteProvider
    {
        /// <summary>URLs carry no language segment here.</summary>
        protected string GetLanguageRoutePattern() => "";
    }
}
