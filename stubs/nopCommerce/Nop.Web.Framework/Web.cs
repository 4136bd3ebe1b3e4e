// Stands in for nopCommerce: the Nop.Web.Framework types that the plugin calls, and the
// request-bound contexts (store, customer, store location) that the store host registers.
using System.ComponentModel;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.Stores;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }

    /// <summary>The store whose host name the request carries, else the first store.</summary>
    public class WebStoreContext(IHttpContextAccessor httpContextAccessor, IStoreService storeService) : IStoreContext
    {
        public const string StoreScopeCookie = "Nop.storescope";

        public async Task<Store> GetCurrentStoreAsync()
        {
            var stores = await storeService.GetAllStoresAsync();
            var host = httpContextAccessor.HttpContext?.Request.Host.Host;
            return stores.FirstOrDefault(s => (s.Hosts ?? string.Empty).Split(',').Contains(host, StringComparer.OrdinalIgnoreCase))
                ?? stores.FirstOrDefault();
        }

        /// <summary>The store chosen with the admin's store-scope switch; 0 for all stores.</summary>
        public async Task<int> GetActiveStoreScopeConfigurationAsync()
        {
            // The scope comes from a cookie here, with no check on how many stores exist.
            // nopCommerce keeps it as a generic attribute of the current customer and gives 0 when
            // there are fewer than two stores.
            var cookie = httpContextAccessor.HttpContext?.Request.Cookies[StoreScopeCookie];
            return int.TryParse(cookie, out var storeId) && await storeService.GetStoreByIdAsync(storeId) is not null ? storeId : 0;
        }
    }

    /// <summary>The visitor's customer, found by its cookie, or a new guest.</summary>
    public class WebWorkContext(IHttpContextAccessor httpContextAccessor, IRepository<Customer> customers) : IWorkContext
    {
        public const string CustomerCookie = "Nop.customer";
        private Customer _customer;

        public async Task<Customer> GetCurrentCustomerAsync()
        {
            if (_customer is not null)
                return _customer;
            var context = httpContextAccessor.HttpContext;
            if (Guid.TryParse(context?.Request.Cookies[CustomerCookie], out var guid))
                _customer = customers.Table.FirstOrDefault(c => c.CustomerGuid == guid);
            if (_customer is null)
            {
                // This inserts a bare customer row with no customer roles. nopCommerce creates
                // guests through its customer service, which also gives them the Guests role.
                _customer = new Customer { CustomerGuid = Guid.NewGuid() };
                await customers.InsertAsync(_customer);
                if (context is not null && !context.Response.HasStarted)
                    context.Response.Cookies.Append(CustomerCookie, _customer.CustomerGuid.ToString());
            }
            return _customer;
        }
    }

    public class WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext) : IWebHelper
    {
        public string GetStoreLocation()
        {
            var request = httpContextAccessor.HttpContext?.Request;
            var location = request is null
                ? storeContext.GetCurrentStoreAsync().Result?.Url
                : $"{request.Scheme}://{request.Host}{request.PathBase}";
            return (location ?? string.Empty).TrimEnd('/') + "/";
        }
    }
}

namespace Nop.Web.Framework.Controllers
{
    public abstract class BasePluginController : Controller
    {
        /// <summary>
        /// Answers with a plain 403 status, whereas nopCommerce redirects to the admin
        /// access-denied page.
        /// </summary>
        protected virtual IActionResult AccessDeniedView() => StatusCode(403);
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>Sign-in is not rebuilt: every visitor of the admin area is the one admin.</summary>
    public class AuthorizeAdminAttribute : Attribute, IFilterMetadata
    {
    }

    /// <summary>Selects the POST action whose submit button's name is in the form.</summary>
    public class FormValueRequiredAttribute(params string[] submitButtonNames) : ActionMethodSelectorAttribute
    {
        public override bool IsValidForRequest(RouteContext routeContext, ActionDescriptor action)
        {
            var request = routeContext.HttpContext.Request;
            return request.HasFormContentType && submitButtonNames.Any(request.Form.ContainsKey);
        }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework.Infrastructure
{
    public static class PublicWidgetZones
    {
        public const string BodyEndHtmlTagBefore = "body_end_html_tag_before";
    }
}

namespace Nop.Web.Framework.Menu
{
    public class SiteMapNode
    {
        public string SystemName { get; set; }
        public string Title { get; set; }
        public string IconClass { get; set; }
        public string Url { get; set; }
        public bool Visible { get; set; }
        public IList<SiteMapNode> ChildNodes { get; set; } = new List<SiteMapNode>();
    }

    public interface IAdminMenuPlugin : IPlugin
    {
        Task ManageSiteMapAsync(SiteMapNode rootNode);
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel;
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>Names the locale resource that labels a model field.</summary>
    public class NopResourceDisplayNameAttribute(string resourceKey) : DisplayNameAttribute(resourceKey)
    {
        public string ResourceKey { get; } = resourceKey;
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Mvc.Razor
{
    public abstract class NopRazorPage<TModel> : RazorPage<TModel>
    {
        /// <summary>The resource text, unescaped (several hold HTML) and formatted with the arguments.</summary>
        public IHtmlContent T(string resourceKey, params object[] args)
        {
            var text = Context.RequestServices.GetRequiredService<ILocalizationService>().GetResourceAsync(resourceKey).Result;
            return new HtmlString(args.Length == 0 ? text : string.Format(text, args));
        }
    }
}
