using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Plugin.Misc.BrariNor.Services;

namespace Nop.Plugin.Misc.BrariNor.Infrastructure;

/// <summary>
/// Registers the plugin's services.
/// </summary>
public class NopStartup : INopStartup
{
    /// <summary>Configures services.</summary>
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
    {
        // The typed client gets its timeout here, so every outgoing call from WebhookClient shares
        // BrariNorDefaults.RequestTimeout.
        services.AddHttpClient<WebhookClient>(client => { client.Timeout = BrariNorDefaults.RequestTimeout; });
        services.AddScoped<ConnectionResolver>();
        services.AddScoped<ProductSyncService>();
        services.AddScoped<OrderLookupService>();
        services.AddScoped<OrderAttributionService>();
        // Registered for services that need the current request outside a controller.
        services.AddHttpContextAccessor();
        services.AddScoped<BrariNorSyncTask>();
    }

    /// <summary>Configures the application pipeline.</summary>
    public void Configure(IApplicationBuilder application)
    {
    }

    /// <summary>Order of this startup configuration.</summary>
    public int Order => 3000;
}
