// Stands in for nopCommerce's storefront, admin area, admin catalogue and checkout: only what the
// plugin's jobs start from.
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Seo;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Web.Framework;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;

namespace Nop.Web.Controllers;

public class HostController(
    List<PluginDescriptor> plugins,
    IStoreContext storeContext,
    IWorkContext workContext,
    ISettingService settingService,
    IGenericAttributeService genericAttributeService,
    IEventPublisher eventPublisher,
    IRepository<Product> products,
    IRepository<ScheduleTask> scheduleTasks,
    WidgetSettings widgetSettings,
    StoreInformationSettings storeInformationSettings) : Controller
{
    private IPlugin Resolve(PluginDescriptor plugin) => (IPlugin)HttpContext.RequestServices.GetRequiredService(plugin.PluginType);

    // ---------------------------------------------------------------- storefront

    [HttpGet("/")]
    public async Task<IActionResult> Index()
    {
        var store = await storeContext.GetCurrentStoreAsync();
        var zone = PublicWidgetZones.BodyEndHtmlTagBefore;
        var widgets = new List<Type>();
        foreach (var plugin in plugins.Where(p => p.Installed && widgetSettings.ActiveWidgetSystemNames.Contains(p.SystemName)))
            if (Resolve(plugin) is IWidgetPlugin widget && (await widget.GetWidgetZonesAsync()).Contains(zone))
                widgets.Add(widget.GetWidgetViewComponent(zone));

        ViewBag.Store = store;
        ViewBag.Products = products.Table.Where(p => p.Published && !p.Deleted).Take(10).ToList();
        ViewBag.Widgets = widgets;
        ViewBag.ShowCookieNotice = storeInformationSettings.DisplayEuCookieLawWarning
            && !await genericAttributeService.GetAttributeAsync<bool>(await workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.EuCookieLawAcceptedAttribute, store.Id);
        return View();
    }

    [HttpPost("/eucookielawaccept")]
    public async Task<IActionResult> AcceptCookies()
    {
        var store = await storeContext.GetCurrentStoreAsync();
        await genericAttributeService.SaveAttributeAsync(await workContext.GetCurrentCustomerAsync(), NopCustomerDefaults.EuCookieLawAcceptedAttribute, true, store.Id);
        return Redirect("/");
    }

    /// <summary>Checkout: places an order within this request and publishes OrderPlacedEvent.</summary>
    [HttpPost("/checkout")]
    public async Task<IActionResult> PlaceOrder([FromForm] int productId, [FromForm] string email, [FromForm] string zip, [FromForm] int quantity = 1)
    {
        var product = products.Table.FirstOrDefault(p => p.Id == productId && !p.Deleted);
        if (product is null)
            return NotFound();
        var services = HttpContext.RequestServices;
        var address = new Address { Email = email, ZipPostalCode = zip };
        await services.GetRequiredService<IRepository<Address>>().InsertAsync(address);
        var order = new Order
        {
            StoreId = (await storeContext.GetCurrentStoreAsync()).Id, BillingAddressId = address.Id, ShippingAddressId = address.Id,
            OrderStatus = OrderStatus.Pending, OrderTotal = product.Price * quantity, CustomerCurrencyCode = "EUR", CreatedOnUtc = DateTime.UtcNow
        };
        var orders = services.GetRequiredService<IRepository<Order>>();
        await orders.InsertAsync(order);
        // The order number is just the row id, whereas nopCommerce builds it from the custom order
        // number mask setting.
        order.CustomOrderNumber = order.Id.ToString();
        await orders.UpdateAsync(order);
        await services.GetRequiredService<IRepository<OrderItem>>().InsertAsync(new OrderItem { OrderId = order.Id, ProductId = productId, Quantity = quantity });
        await eventPublisher.PublishAsync(new OrderPlacedEvent(order));
        return Json(new { orderId = order.Id, orderNumber = order.CustomOrderNumber });
    }

    // ---------------------------------------------------------------- admin

    [HttpGet("/Admin")]
    public async Task<IActionResult> Admin()
    {
        var menu = new SiteMapNode { SystemName = "Home", Title = "Home" };
        menu.ChildNodes.Add(new SiteMapNode { SystemName = "Third party plugins", Title = "Plugins", Visible = true });
        foreach (var plugin in plugins.Where(p => p.Installed))
            if (Resolve(plugin) is IAdminMenuPlugin menuPlugin)
                await menuPlugin.ManageSiteMapAsync(menu);

        ViewBag.Menu = menu;
        ViewBag.Plugins = plugins.Select(p => (Descriptor: p, ConfigureUrl: p.Installed ? Resolve(p).GetConfigurationPageUrl() : null)).ToList();
        ViewBag.Tasks = scheduleTasks.Table.ToList();
        ViewBag.DisplayEuCookieLawWarning = (await settingService.LoadSettingAsync<StoreInformationSettings>()).DisplayEuCookieLawWarning;
        return View();
    }

    [HttpPost("/Admin/Plugin/{operation}/{systemName}")]
    public async Task<IActionResult> InstallOrUninstall(string operation, string systemName)
    {
        var plugin = plugins.FirstOrDefault(p => p.SystemName == systemName);
        if (plugin is null || (operation != "Install" && operation != "Uninstall") || plugin.Installed == (operation == "Install"))
            return BadRequest();
        // Install and uninstall take effect within this request. nopCommerce's admin only marks
        // the plugin and applies the change after the application restarts.
        if (operation == "Install")
            await Resolve(plugin).InstallAsync();
        else
            await Resolve(plugin).UninstallAsync();
        plugin.Installed = operation == "Install";
        return Redirect("/Admin");
    }

    [HttpPost("/Admin/ScheduleTask/RunNow/{id:int}")]
    public async Task<IActionResult> RunNow(int id)
    {
        var task = scheduleTasks.Table.FirstOrDefault(t => t.Id == id);
        if (task is null)
            return NotFound();
        await ScheduleTaskRunner.RunAsync(HttpContext.RequestServices, task);
        return Redirect("/Admin");
    }

    [HttpGet("/Admin/ChangeStoreScope/{storeId:int}")]
    public IActionResult ChangeStoreScope(int storeId, string returnUrl)
    {
        // Keeps the scope in the cookie that WebStoreContext reads, not in a customer attribute as
        // nopCommerce does.
        Response.Cookies.Append(WebStoreContext.StoreScopeCookie, storeId.ToString());
        return LocalRedirect(string.IsNullOrEmpty(returnUrl) ? "/Admin" : returnUrl);
    }

    [HttpPost("/Admin/Setting/GeneralCommon")]
    public async Task<IActionResult> GeneralCommon([FromForm] bool displayEuCookieLawWarning)
    {
        var settings = await settingService.LoadSettingAsync<StoreInformationSettings>();
        settings.DisplayEuCookieLawWarning = displayEuCookieLawWarning;
        await settingService.SaveSettingAsync(settings);
        return Redirect("/Admin");
    }

    // ---------------------------------------------------------------- admin catalogue

    [HttpPost("/Admin/Product/Create")]
    public async Task<IActionResult> CreateProduct([FromForm] string name, [FromForm] decimal price)
    {
        var product = new Product { Name = name, Price = price, UpdatedOnUtc = DateTime.UtcNow };
        await products.InsertAsync(product);
        var slug = DemoData.Slug(name ?? "product") + "-" + product.Id;
        await HttpContext.RequestServices.GetRequiredService<IRepository<UrlRecord>>()
            .InsertAsync(new UrlRecord { EntityName = nameof(Product), EntityId = product.Id, Slug = slug });
        return Json(new { id = product.Id });
    }

    [HttpPost("/Admin/Product/Edit/{id:int}")]
    public async Task<IActionResult> EditProduct(int id, [FromForm] string name, [FromForm] decimal? price, [FromForm] bool? published)
    {
        var product = products.Table.FirstOrDefault(p => p.Id == id);
        if (product is null)
            return NotFound();
        product.Name = name ?? product.Name;
        product.Price = price ?? product.Price;
        product.Published = published ?? product.Published;
        product.UpdatedOnUtc = DateTime.UtcNow;
        await products.UpdateAsync(product);
        return Json(new { id });
    }

    [HttpPost("/Admin/Product/Delete/{id:int}")]
    public async Task<IActionResult> DeleteProduct(int id)
    {
        var product = products.Table.FirstOrDefault(p => p.Id == id);
        if (product is null)
            return NotFound();
        product.UpdatedOnUtc = DateTime.UtcNow;
        await products.DeleteAsync(product);
        return Json(new { id });
    }

    [HttpPost("/Admin/Product/{id:int}/Picture")]
    public async Task<IActionResult> AddPicture(int id)
    {
        var picture = new Picture { SeoFilename = $"product-{id}-extra" };
        await HttpContext.RequestServices.GetRequiredService<IRepository<Picture>>().InsertAsync(picture);
        await HttpContext.RequestServices.GetRequiredService<IRepository<ProductPicture>>()
            .InsertAsync(new ProductPicture { ProductId = id, PictureId = picture.Id, DisplayOrder = 1 });
        return Json(new { id, pictureId = picture.Id });
    }

    [HttpPost("/Admin/Product/{id:int}/Category/{categoryId:int}")]
    public async Task<IActionResult> AddCategory(int id, int categoryId)
    {
        await HttpContext.RequestServices.GetRequiredService<IRepository<ProductCategory>>()
            .InsertAsync(new ProductCategory { ProductId = id, CategoryId = categoryId });
        return Json(new { id, categoryId });
    }
}
