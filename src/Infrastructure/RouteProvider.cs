/*
 * Maps the admin configuration page and three public endpoints onto controller actions. The admin
 * route fixes the Admin area, while the public routes name only a controller and an action, so
 * their URLs are plain fixed paths.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework.Mvc.Routing;

namespace Nop.Plugin.Misc.BrariNor.Infrastructure;

/// <summary>
/// Plugin routes.
/// </summary>
public class RouteProvider : IRouteProvider
{
    /// <summary>Registers routes.</summary>
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // The configuration page route carries the Admin area value, matching the Area attribute
        // on the admin controller.
        endpointRouteBuilder.MapControllerRoute(
            name: BrariNorDefaults.ConfigurationRouteName,
            pattern: "Admin/BrariNor/Configure",
            defaults: new { controller = "BrariNorAdmin", action = "Configure", area = "Admin" });

        // These three routes are public and carry no admin area; any access check has to happen
        // inside BrariNorApi.
        endpointRouteBuilder.MapControllerRoute(
            name: BrariNorDefaults.OrderLookupRouteName,
            pattern: "brarinor/api/order-lookup",
            defaults: new { controller = "BrariNorApi", action = "OrderLookup" });

        // Fixed path for the status action, with no parameters in the pattern.
        endpointRouteBuilder.MapControllerRoute(
            name: BrariNorDefaults.StatusRouteName,
            pattern: "brarinor/api/status",
            defaults: new { controller = "BrariNorApi", action = "Status" });

        // Fixed path for the orders-since action; any inputs arrive through the query or body
        // rather than the route.
        endpointRouteBuilder.MapControllerRoute(
            name: BrariNorDefaults.OrdersSinceRouteName,
            pattern: "brarinor/api/orders-since",
            defaults: new { controller = "BrariNorApi", action = "OrdersSince" });
    }

    /// <summary>Route priority.</summary>
    public int Priority => 0;
}
