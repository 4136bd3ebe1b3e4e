using System;

namespace Nop.Plugin.Misc.BrariNor;

/// <summary>
/// Constants shared across the whole plugin (system name, routes, permissions, endpoint paths).
/// </summary>
public static class BrariNorDefaults
{
    /// <summary>
    /// Unique system name.
    /// </summary>
    public const string SystemName = "Misc.BrariNor";

    /// <summary>
    /// Plugin version.
    /// </summary>
    public const string PluginVersion = "2.1.2";

    /// <summary>
    /// Default BrariNor endpoint (overridable for self-hosted / staging installs).
    /// </summary>
    public const string DefaultApiBaseUrl = "https://brarinor.example";

    /// <summary>
    /// Locale resource prefix.
    /// </summary>
    public const string LocalePrefix = "Plugins.Misc.BrariNor";

    /// <summary>
    /// Admin configuration route name.
    /// </summary>
    public const string ConfigurationRouteName = "Plugin.Misc.BrariNor.Configure";

    /// <summary>
    /// Signed order-lookup callback (called by BrariNor).
    /// </summary>
    public const string OrderLookupRouteName = "Plugin.Misc.BrariNor.Api.OrderLookup";

    /// <summary>
    /// Signed status callback — lets BrariNor verify the saved connection is still live.
    /// </summary>
    public const string StatusRouteName = "Plugin.Misc.BrariNor.Api.Status";

    /// <summary>
    /// Signed delta-source endpoint — BrariNor polls orders after this point for attribution syncing.
    /// </summary>
    public const string OrdersSinceRouteName = "Plugin.Misc.BrariNor.Api.OrdersSince";

    /// <summary>
    /// Permission required to manage the plugin.
    /// </summary>
    public const string ManagePluginsPermission = "ManagePlugins";

    /// <summary>
    /// Name of the storefront widget view component.
    /// </summary>
    public const string WidgetViewComponentName = "BrariNorWidget";

    /// <summary>
    /// Named HttpClient used for all calls to BrariNor.
    /// </summary>
    public const string HttpClientName = "BrariNor";

    /// <summary>
    /// Products per sync batch.
    /// </summary>
    public const int SyncBatchSize = 50;

    /// <summary>
    /// Maximum timestamp skew accepted on signed callbacks (seconds).
    /// </summary>
    public const int MaxSignatureSkewSeconds = 300;

    /// <summary>
    /// Rate limit for order lookups, per client IP.
    /// </summary>
    public const int OrderLookupsPerMinute = 30;

    /// <summary>
    /// Timeout for outbound calls to BrariNor.
    /// </summary>
    public static TimeSpan RequestTimeout => TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long the Connect and Sync all buttons stay allowed to run a full catalog
    /// sync inline.
    /// </summary>
    public static TimeSpan InlineFullSyncBudget => TimeSpan.FromSeconds(40);

    /// <summary>
    /// How often the store re-announces its connection state.
    /// </summary>
    public static TimeSpan HeartbeatInterval => TimeSpan.FromHours(1);

    /// <summary>
    /// The plugin's schedule task definition (name, type, and the scheduler interval
    /// it self-registers at install).
    /// </summary>
    public static (string Name, string Type, int Seconds) SyncTask =>
        ("BrariNor synchronization", "Nop.Plugin.Misc.BrariNor.Services.BrariNorSyncTask", 120);

    // Endpoints on BrariNor.
    public const string PairEndpoint = "/api/v1/nopcommerce/pair";
    /// <summary>
    /// Product payloads are sent here in batches of SyncBatchSize, so each request carries at most
    /// 50 products.
    /// </summary>
    public const string ProductsEndpoint = "/api/v1/nopcommerce/products";
    /// <summary>
    /// The heartbeat is re-sent every HeartbeatInterval, so a live connection reports roughly once
    /// an hour.
    /// </summary>
    public const string HeartbeatEndpoint = "/api/v1/nopcommerce/heartbeat";
    /// <summary>
    /// Pending order attributions are flushed to this path once per connection on a sync tick.
    /// </summary>
    public const string OrdersEndpoint = "/api/v1/nopcommerce/orders";

    // Client-side assets.
    public const string WidgetScriptPath = "/widget.js";
}
