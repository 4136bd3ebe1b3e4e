// Stands in for nopCommerce's store host (Nop.Web): loads the plugins from Plugins/ as nopCommerce
// does, registers the in-memory services, seeds a small demo store, installs the plugins and serves
// a minimal admin area and storefront. Sign-in, the real admin and the database are not rebuilt.
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Directory;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Web;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;
using ILogger = Nop.Services.Logging.ILogger;

var builder = WebApplication.CreateBuilder(args);
// Only the first of the semicolon-separated urls is bound, where ASP.NET Core would listen on each
// of them; its port also goes into both seeded store URLs.
var address = builder.Configuration["urls"]?.Split(';')[0] ?? "http://127.0.0.1:5080";
builder.WebHost.UseUrls(address);

var plugins = PluginDescriptor.LoadAll(Path.Combine(builder.Environment.ContentRootPath, "Plugins"));
var services = builder.Services;
var mvc = services.AddControllersWithViews()
    .AddViewOptions(options => options.HtmlHelperOptions.ClientValidationEnabled = false)
    .AddRazorRuntimeCompilation();
plugins.ForEach(plugin => mvc.AddApplicationPart(plugin.Assembly));

services.AddSingleton(plugins);
services.AddSingleton<NopDataStore>();
services.AddHttpContextAccessor();
services.AddHostedService<ScheduleTaskRunner>();
services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
services.AddScoped<IEventPublisher, EventPublisher>();
services.AddScoped<ISettingService, SettingService>();
services.AddScoped<IGenericAttributeService, GenericAttributeService>();
services.AddScoped<IPdfService, PdfService>();
services.AddScoped<IProductService, ProductService>();
services.AddScoped<ICategoryService, CategoryService>();
services.AddScoped<IManufacturerService, ManufacturerService>();
services.AddScoped<IProductTagService, ProductTagService>();
services.AddScoped<IPictureService, PictureService>();
services.AddScoped<IUrlRecordService, UrlRecordService>();
services.AddScoped<ICurrencyService, CurrencyService>();
services.AddScoped<IStoreService, StoreService>();
services.AddScoped<IStoreMappingService, StoreMappingService>();
services.AddScoped<IScheduleTaskService, ScheduleTaskService>();
services.AddScoped<ILocalizationService, LocalizationService>();
services.AddScoped<ILogger, DefaultLogger>();
services.AddScoped<IPermissionService, PermissionService>();
services.AddScoped<NotificationService>();
services.AddScoped<INotificationService>(sp => sp.GetRequiredService<NotificationService>());
services.AddScoped<IStoreContext, WebStoreContext>();
services.AddScoped<IWorkContext, WebWorkContext>();
services.AddScoped<IWebHelper, WebHelper>();
services.AddScoped(LoadSettings<WidgetSettings>);
services.AddScoped(LoadSettings<StoreInformationSettings>);
services.AddScoped(LoadSettings<CurrencySettings>);

var startups = plugins.SelectMany(p => p.Create<INopStartup>()).OrderBy(s => s.Order).ToList();
startups.ForEach(startup => startup.ConfigureServices(services, builder.Configuration));
foreach (var plugin in plugins)
{
    services.AddScoped(plugin.PluginType);
    // Only event consumers in plugin assemblies are registered here, whereas nopCommerce registers
    // those of every assembly its type finder scans.
    foreach (var type in plugin.Assembly.GetTypes().Where(t => t.IsClass && !t.IsAbstract))
        foreach (var consumer in type.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IConsumer<>)))
            services.AddScoped(consumer, type);
}

var app = builder.Build();
app.UseRouting();
startups.ForEach(startup => startup.Configure(app));
app.MapControllers();
foreach (var routeProvider in plugins.SelectMany(p => p.Create<IRouteProvider>()).OrderByDescending(r => r.Priority))
    routeProvider.RegisterRoutes(app);

using (var scope = app.Services.CreateScope())
{
    await DemoData.SeedAsync(scope.ServiceProvider, new Uri(address).Port);
    // First start: install every plugin, as the admin's Install would.
    foreach (var plugin in plugins)
    {
        await ((IPlugin)scope.ServiceProvider.GetRequiredService(plugin.PluginType)).InstallAsync();
        plugin.Installed = true;
    }
}

app.Run();

// Settings classes are loaded for the current store, as nopCommerce injects them.
static T LoadSettings<T>(IServiceProvider sp) where T : ISettings, new()
{
    var store = sp.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().Result;
    return sp.GetRequiredService<ISettingService>().LoadSettingAsync<T>(store?.Id ?? 0).Result;
}

public partial class Program;
