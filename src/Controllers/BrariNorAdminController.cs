/*
 * Serves the plugin's admin configuration page and handles its form posts. The posts save
 * per-store switches and account-wide options, pair with the remote service by trading a pairing
 * code for an API key, disconnect, start a full product sync and test the connection. Every action
 * first checks the plugin-management permission, then reads the active store scope. It changes
 * settings at that scope or at scope 0, clears the settings cache once, posts a notification and
 * re-renders the same view from a freshly built model. Values saved per store act as overrides
 * that fall back to the scope-0 values when absent.
 */
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Plugin.Misc.BrariNor.Models;
using Nop.Plugin.Misc.BrariNor.Services;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using System.Text.Json;

namespace Nop.Plugin.Misc.BrariNor.Controllers;

/// <summary>
/// The plugin's configuration page, one per store, with save / connect / sync actions.
/// </summary>
[Area(AreaNames.Admin)]
[AuthorizeAdmin]
[AutoValidateAntiforgeryToken]
public class BrariNorAdminController : BasePluginController
{
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly IPermissionService _permissionService;
    private readonly INotificationService _notificationService;
    private readonly ILocalizationService _localizationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IWebHelper _webHelper;
    private readonly StoreInformationSettings _storeInformationSettings;
    private readonly WebhookClient _webhookClient;
    private readonly ProductSyncService _productSyncService;
    private readonly ConnectionResolver _connections;

    public BrariNorAdminController(ISettingService settingService,
        IStoreContext storeContext,
        IStoreService storeService,
        IPermissionService permissionService,
        INotificationService notificationService,
        ILocalizationService localizationService,
        IScheduleTaskService scheduleTaskService,
        IWebHelper webHelper,
        StoreInformationSettings storeInformationSettings,
        WebhookClient webhookClient,
        ProductSyncService productSyncService,
        ConnectionResolver connections)
    {
        _settingService = settingService;
        _storeContext = storeContext;
        _storeService = storeService;
        _permissionService = permissionService;
        _notificationService = notificationService;
        _localizationService = localizationService;
        _scheduleTaskService = scheduleTaskService;
        _webHelper = webHelper;
        _storeInformationSettings = storeInformationSettings;
        _webhookClient = webhookClient;
        _productSyncService = productSyncService;
        _connections = connections;
    }

    /// <summary>
    /// Every action calls this before touching settings; a false result returns the access-denied
    /// view instead.
    /// </summary>
    private Task<bool> AuthorizedAsync()
        => _permissionService.AuthorizeAsync(BrariNorDefaults.ManagePluginsPermission);

    /// <summary>
    /// Looks up a locale resource under BrariNorDefaults.LocalePrefix, so T("Settings.Saved") reads
    /// the resource named by that prefix, a dot and "Settings.Saved".
    /// </summary>
    private Task<string> T(string key) => _localizationService.GetResourceAsync($"{BrariNorDefaults.LocalePrefix}.{key}");

    private static string NormalizeBaseUrl(string url)
    {
        url = (url ?? string.Empty).Trim().TrimEnd('/');
        if (url.Length == 0)
            return BrariNorDefaults.DefaultApiBaseUrl;

        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;

        return url;
    }

    /// <summary>
    /// Produces the display form of the API key. Null or empty gives null. A key longer than 12
    /// characters shows its first 8 and last 4 characters around an ellipsis, so a 20-character key
    /// hides its middle 8. A key of 12 or fewer characters is replaced entirely by four dots.
    /// </summary>
    private static string Mask(string key)
    {
        if (string.IsNullOrEmpty(key))
            return null;

        return key.Length > 12
            ? key.Substring(0, 8) + "…" + key.Substring(key.Length - 4)
            : "••••";
    }

    /// <summary>
    /// Assembles the view model from two settings loads: per-store values come from the active
    /// scope, while the API base, the logging flag and all sync statistics come from scope 0. At
    /// scope 0 the same object serves both roles, avoiding a second load.
    /// </summary>
    private async Task<ConfigurationModel> BuildModelAsync()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<BrariNorSettings>(storeScope);
        var global = storeScope == 0 ? settings : await _settingService.LoadSettingAsync<BrariNorSettings>(0);
        // The scheduled sync task may be absent, in which case SyncTaskEnabled shows false.
        var task = await _scheduleTaskService.GetTaskByTypeAsync(BrariNorDefaults.SyncTask.Type);

        // Connected means both the API key and the chatbot slug are non-blank. A full sync counts
        // as in progress whenever FullSyncNextPage is zero or more, so a negative value marks none
        // running. CookieLawWarningDisabled flags the plugin being set to hide for users without
        // cookie consent while the store shows no EU cookie warning. The order-lookup URL joins
        // the store location to the public route registered in RouteProvider.
        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            ApiBaseUrl = global.ApiBaseUrl,
            ApiKeyMasked = Mask(settings.ApiKey),
            ChatbotSlug = settings.ChatbotSlug,
            ConnectedShopName = settings.ConnectedShopName,
            IsConnected = !string.IsNullOrWhiteSpace(settings.ApiKey) && !string.IsNullOrWhiteSpace(settings.ChatbotSlug),
            Enabled = settings.Enabled,
            ProductSyncEnabled = settings.ProductSyncEnabled,
            OrderLookupEnabled = settings.OrderLookupEnabled,
            DisableForUsersNotAcceptingCookieConsent = settings.DisableForUsersNotAcceptingCookieConsent,
            LogSyncMessages = global.LogSyncMessages,
            PluginVersion = BrariNorDefaults.PluginVersion,
            NopVersion = "4.60.6",
            SyncTaskEnabled = task?.Enabled ?? false,
            LastSyncUtc = global.LastSyncUtc,
            LastFullSyncUtc = global.LastFullSyncUtc,
            LastHeartbeatUtc = global.LastHeartbeatUtc,
            LastErrorUtc = global.LastErrorUtc,
            LastError = global.LastError,
            ProductsSynced = global.ProductsSynced,
            FullSyncInProgress = global.FullSyncNextPage >= 0,
            CookieLawWarningDisabled = settings.DisableForUsersNotAcceptingCookieConsent && !_storeInformationSettings.DisplayEuCookieLawWarning,
            OrderLookupUrl = _webHelper.GetStoreLocation() + "brarinor/api/order-lookup",
        };

        // Override checkboxes only matter at a store scope; each reflects whether that store has
        // its own stored value for the setting rather than inheriting scope 0.
        if (storeScope > 0)
        {
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.Enabled, storeScope);
            model.ProductSyncEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.ProductSyncEnabled, storeScope);
            model.OrderLookupEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, x => x.OrderLookupEnabled, storeScope);
            model.DisableForUsersNotAcceptingCookieConsent_OverrideForStore =
                await _settingService.SettingExistsAsync(settings, x => x.DisableForUsersNotAcceptingCookieConsent, storeScope);
        }

        return model;
    }

    /// <summary>
    /// Every action renders the same Razor file by its plugin path; this overload is chosen
    /// whenever a ConfigurationModel is passed.
    /// </summary>
    private IActionResult View(ConfigurationModel model)
        => View("~/Plugins/Misc.BrariNor/Views/Configure.cshtml", model);

    // ------------------------------------------------------------------ //
    // Configure
    // ------------------------------------------------------------------ //

    public async Task<IActionResult> Configure()
    {
        if (!await AuthorizedAsync())
            return AccessDeniedView();

        return View(await BuildModelAsync());
    }

    /// <summary>
    /// All the POST actions share the Configure action name; FormValueRequired picks one by which
    /// submit button's name is present in the posted form, here "save".
    /// </summary>
    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("save")]
    public async Task<IActionResult> Save(ConfigurationModel model)
    {
        if (!await AuthorizedAsync())
            return AccessDeniedView();

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<BrariNorSettings>(storeScope);

        settings.Enabled = model.Enabled;
        settings.ProductSyncEnabled = model.ProductSyncEnabled;
        settings.OrderLookupEnabled = model.OrderLookupEnabled;
        settings.DisableForUsersNotAcceptingCookieConsent = model.DisableForUsersNotAcceptingCookieConsent;

        // At a store scope an unchecked override flag drops the store's own value so it inherits
        // scope 0; at scope 0 the value is written regardless. Passing false for cache clearing
        // defers to the single ClearCacheAsync call below.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ProductSyncEnabled, model.ProductSyncEnabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.OrderLookupEnabled, model.OrderLookupEnabled_OverrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.DisableForUsersNotAcceptingCookieConsent,
            model.DisableForUsersNotAcceptingCookieConsent_OverrideForStore, storeScope, false);

        // The API base and logging are account-wide.
        var global = await _settingService.LoadSettingAsync<BrariNorSettings>(0);
        // Stored normalised so later requests build endpoint URLs from a base without a trailing
        // slash.
        global.ApiBaseUrl = NormalizeBaseUrl(model.ApiBaseUrl);
        global.LogSyncMessages = model.LogSyncMessages;
        await _settingService.SaveSettingAsync(global, x => x.ApiBaseUrl);
        await _settingService.SaveSettingAsync(global, x => x.LogSyncMessages);

        // Each save above skipped clearing the cache, so this runs before the model is rebuilt
        // from the saved values.
        await _settingService.ClearCacheAsync();
        _notificationService.SuccessNotification(await T("Settings.Saved"));

        return View(await BuildModelAsync());
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("connect")]
    public async Task<IActionResult> Connect(ConfigurationModel model)
    {
        if (!await AuthorizedAsync())
            return AccessDeniedView();

        // A blank or whitespace-only code stops here with an error and no outbound request.
        var code = (model.PairCode ?? string.Empty).Trim();
        if (code.Length == 0)
        {
            _notificationService.ErrorNotification(await T("Connection.PairCodeRequired"));
            return View(await BuildModelAsync());
        }

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        // The chosen store supplies the site URL and name sent with the pairing request; when it
        // is null, the web helper's store location stands in for the URL and the name is sent as
        // null.
        var store = storeScope > 0
            ? await _storeService.GetStoreByIdAsync(storeScope)
            : await _storeContext.GetCurrentStoreAsync();

        var global = await _settingService.LoadSettingAsync<BrariNorSettings>(0);
        // A URL typed in the form wins over the saved base; either is normalised, and the result
        // is saved as the new base only if pairing succeeds.
        var apiBase = NormalizeBaseUrl(string.IsNullOrWhiteSpace(model.ApiBaseUrl) ? global.ApiBaseUrl : model.ApiBaseUrl);

        // Trade the pairing code for a key.
        var result = await _webhookClient.PostAsync(apiBase + BrariNorDefaults.PairEndpoint, new
        {
            pair_code = code,
            site_url = (store?.Url ?? _webHelper.GetStoreLocation()).TrimEnd('/'),
            shop_name = store?.Name,
            nop_version = "4.60.6",
            plugin_version = BrariNorDefaults.PluginVersion,
        });

        // Each value stays null unless the request succeeded and the body carries it; the display
        // name prefers chatbot_name and falls back to shop_name.
        string apiKey = null, chatbotSlug = null, connectedName = null;
        if (result.Ok)
        {
            try
            {
                // A null body is parsed as an empty object, so it yields no fields instead of
                // throwing.
                using var doc = JsonDocument.Parse(result.Body ?? "{}");
                var root = doc.RootElement;
                if (root.TryGetProperty("api_key", out var k)) apiKey = k.GetString();
                if (root.TryGetProperty("chatbot_id", out var c)) chatbotSlug = c.GetString();
                if (root.TryGetProperty("chatbot_name", out var n)) connectedName = n.GetString();
                else if (root.TryGetProperty("shop_name", out var s)) connectedName = s.GetString();
            }
            catch (JsonException)
            {
                // Falls through to the failure message below.
            }
        }

        // Both the key and the slug are required; missing either is a failure even after a
        // successful HTTP call.
        if (string.IsNullOrWhiteSpace(apiKey) || string.IsNullOrWhiteSpace(chatbotSlug))
        {
            // The reason shown is "unexpected response" for a successful call without the fields.
            // It is text like "HTTP 401" when the service answered with a status code, and the
            // client's error text when no status came back.
            var why = result.Ok ? "unexpected response" : (result.StatusCode > 0 ? $"HTTP {result.StatusCode}" : result.Error);
            _notificationService.ErrorNotification(string.Format(await T("Connection.PairFailed"), why));
            return View(await BuildModelAsync());
        }

        // Reloaded at the active scope so only this scope's values change. Pairing also switches
        // the plugin on, and a blank returned name falls back to the store's name.
        var settings = await _settingService.LoadSettingAsync<BrariNorSettings>(storeScope);
        settings.ApiKey = apiKey;
        settings.ChatbotSlug = chatbotSlug;
        settings.ConnectedShopName = string.IsNullOrWhiteSpace(connectedName) ? store?.Name : connectedName;
        settings.Enabled = true;

        // A store scope stores its own copy.
        var overrideForStore = storeScope > 0;
        // At scope 0 these become the shared values; at a store scope the flag is true, so the
        // store keeps its own copy instead of having it deleted.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiKey, overrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ChatbotSlug, overrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ConnectedShopName, overrideForStore, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.Enabled, overrideForStore, storeScope, false);

        global.ApiBaseUrl = apiBase;
        await _settingService.SaveSettingAsync(global, x => x.ApiBaseUrl);
        await _settingService.ClearCacheAsync();

        _notificationService.SuccessNotification(await T("Connection.PairSucceeded"));

        // Push the catalogue straight away rather than waiting for the next sweep.
        if (settings.ProductSyncEnabled)
        {
            // Inline within a time budget; whatever is left continues on the task.
            var firstChunk = await _productSyncService.StartFullSyncAsync(
                BrariNorDefaults.InlineFullSyncBudget, CancellationToken.None);

            // The result text gets the number of products pushed, plus the localized continuing
            // note when the sync did not finish within the inline budget; otherwise an empty
            // string.
            var msg = await T("Actions.SyncAll.Result");
            _notificationService.SuccessNotification(string.Format(msg, firstChunk.Pushed,
                firstChunk.FullSyncPending ? await T("Actions.SyncAll.Continuing") : string.Empty));
        }

        return View(await BuildModelAsync());
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("disconnect")]
    public async Task<IActionResult> Disconnect()
    {
        if (!await AuthorizedAsync())
            return AccessDeniedView();

        // Only the connection fields are cleared; Enabled and the other switches keep their
        // values.
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var settings = await _settingService.LoadSettingAsync<BrariNorSettings>(storeScope);

        settings.ApiKey = null;
        settings.ChatbotSlug = null;
        settings.ConnectedShopName = null;

        // Clear the scope's own copies.
        var keep = storeScope == 0;
        // At scope 0 keep is true and the null values are written as the shared settings. At a
        // store scope keep is false, which deletes the store's own entries so the store falls back
        // to whatever scope 0 holds, whether connected or not.
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ApiKey, keep, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ChatbotSlug, keep, storeScope, false);
        await _settingService.SaveSettingOverridablePerStoreAsync(settings, x => x.ConnectedShopName, keep, storeScope, false);

        await _settingService.ClearCacheAsync();
        _notificationService.SuccessNotification(await T("Connection.Disconnected"));

        return View(await BuildModelAsync());
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("sync")]
    public async Task<IActionResult> SyncAll()
    {
        if (!await AuthorizedAsync())
            return AccessDeniedView();

        // The sync runs inline for up to the plugin's time budget, and the returned report says
        // how much was pushed, failed or left pending.
        var report = await _productSyncService.StartFullSyncAsync(
            BrariNorDefaults.InlineFullSyncBudget, CancellationToken.None);

        // The order of checks matters. An already running full sync is reported first. Then a
        // report with nothing pushed, nothing failed and nothing pending is read as a missing
        // connection, and anything else shows the pushed count.
        if (report.Error == "already_running")
            _notificationService.WarningNotification(await T("Status.FullSyncInProgress"));
        else if (report.Pushed == 0 && report.Failed == 0 && !report.FullSyncPending)
            _notificationService.WarningNotification(await T("Actions.SyncAll.NotConnected"));
        else
        {
            var msg = await T("Actions.SyncAll.Result");
            _notificationService.SuccessNotification(string.Format(msg, report.Pushed,
                report.FullSyncPending ? await T("Actions.SyncAll.Continuing") : string.Empty));
        }

        return View(await BuildModelAsync());
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("test")]
    public async Task<IActionResult> TestConnection()
    {
        if (!await AuthorizedAsync())
            return AccessDeniedView();

        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
        var store = storeScope > 0
            ? await _storeService.GetStoreByIdAsync(storeScope)
            : await _storeContext.GetCurrentStoreAsync();

        // The resolver works out the connection for the chosen store; when it reports no
        // configuration, the test stops without sending any request.
        var connection = await _connections.GetForStoreAsync(store);
        if (!connection.IsConfigured)
        {
            _notificationService.WarningNotification(await T("Actions.SyncAll.NotConnected"));
            return View(await BuildModelAsync());
        }

        // Sends a single heartbeat; on failure its error text is inserted into the localized
        // message.
        var result = await _productSyncService.HeartbeatAsync(connection, CancellationToken.None);
        if (result.Ok)
            _notificationService.SuccessNotification(await T("Actions.TestConnection.Ok"));
        else
            _notificationService.ErrorNotification(string.Format(await T("Actions.TestConnection.Failed"), result.Error));

        return View(await BuildModelAsync());
    }
}
