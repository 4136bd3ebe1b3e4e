/*
 * Registers the plugin with nopCommerce and sets up or removes everything it needs. On install it
 * saves default settings, creates the synchronization schedule task if none of that type exists,
 * activates the storefront widget, and adds the admin text resources; uninstall undoes these in
 * the same order and then deletes settings and resources. One view component is placed in a single
 * storefront zone. An admin menu entry is added only for users who hold the plugin-management
 * permission. GetConfigurationPageUrl is shared by the plugin list and that menu entry, so both
 * open the same page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Plugin.Misc.BrariNor.Components;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Menu;

namespace Nop.Plugin.Misc.BrariNor;

/// <summary>
/// BrariNor — lets visitors ask their nopCommerce store questions and get answers about live products in an AI chat widget.
/// </summary>
public class BrariNorPlugin : BasePlugin, IWidgetPlugin, IAdminMenuPlugin
{
    private readonly ILocalizationService _localizationService;
    private readonly ISettingService _settingService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly IPermissionService _permissionService;
    private readonly IWebHelper _webHelper;
    /// <summary>
    /// Shared widget settings. Install and uninstall edit their ActiveWidgetSystemNames list in
    /// place and then save them.
    /// </summary>
    private readonly WidgetSettings _widgetSettings;

    /// <summary>
    /// All dependencies come from the platform's container. The constructor only stores them and
    /// does no work.
    /// </summary>
    public BrariNorPlugin(
        ILocalizationService localizationService,
        ISettingService settingService,
        IScheduleTaskService scheduleTaskService,
        IPermissionService permissionService,
        IWebHelper webHelper,
        WidgetSettings widgetSettings)
    {
        _localizationService = localizationService;
        _settingService = settingService;
        _scheduleTaskService = scheduleTaskService;
        _permissionService = permissionService;
        _webHelper = webHelper;
        _widgetSettings = widgetSettings;
    }

    /// <summary>
    /// Always visible in the widget list.
    /// </summary>
    public bool HideInWidgetList => false;

    /// <inheritdoc />
    public override string GetConfigurationPageUrl()
    {
        return $"{_webHelper.GetStoreLocation()}Admin/BrariNor/Configure";
    }

    /// <summary>
    /// Storefront widget zones.
    /// </summary>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // Nothing is awaited, so the list is wrapped in a completed task. There is one zone only,
        // just before the closing body tag, so the widget script loads after the page content.
        return Task.FromResult<IList<string>>(new List<string>
        {
            PublicWidgetZones.BodyEndHtmlTagBefore
        });
    }

    /// <summary>
    /// View component rendered in each zone.
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        // The same component type is returned for every zone, and widgetZone is not read. Adding
        // zones in GetWidgetZonesAsync needs no change here.
        return typeof(BrariNorWidgetViewComponent);
    }

    /// <inheritdoc />
    public async Task ManageSiteMapAsync(SiteMapNode rootNode)
    {
        // If the current user lacks the permission, the method returns before creating a node, so
        // the menu is left untouched.
        if (!await _permissionService.AuthorizeAsync(BrariNorDefaults.ManagePluginsPermission))
            return;

        // The node reuses GetConfigurationPageUrl, so the menu link always matches the
        // configuration page the plugin list opens.
        var node = new SiteMapNode
        {
            SystemName = BrariNorDefaults.SystemName,
            Title = "BrariNor",
            IconClass = "far fa-comments",
            Url = GetConfigurationPageUrl(),
            Visible = true
        };

        // The node is placed under the "Third party plugins" group, matched by system name without
        // regard to case. If no such child exists, pluginsNode is null and the entry is added
        // directly under the root node instead of being dropped.
        var pluginsNode = rootNode.ChildNodes.FirstOrDefault(n =>
            string.Equals(n.SystemName, "Third party plugins", StringComparison.OrdinalIgnoreCase));

        (pluginsNode?.ChildNodes ?? rootNode.ChildNodes).Add(node);
    }

    /// <inheritdoc />
    public override async Task InstallAsync()
    {
        // Settings.
        await _settingService.SaveSettingAsync(new BrariNorSettings
        {
            ApiBaseUrl = BrariNorDefaults.DefaultApiBaseUrl,
            Enabled = true,
            ProductSyncEnabled = true,
            OrderLookupEnabled = true,
            DisableForUsersNotAcceptingCookieConsent = false,
            LogSyncMessages = false,
            FullSyncNextPage = -1
        });

        // Schedule task (full catalog sync + heartbeat).
        var task = await _scheduleTaskService.GetTaskByTypeAsync(BrariNorDefaults.SyncTask.Type);
        // The task is looked up by type, so reinstalling after a partial uninstall does not create
        // a second task. Its 120-second interval comes from SyncTask.Seconds.
        if (task is null)
        {
            // StopOnError is false, so the scheduler keeps the task enabled after a failed run.
            // LastEnabledUtc is set to now so the task counts as freshly enabled.
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Enabled = true,
                StopOnError = false,
                LastEnabledUtc = DateTime.UtcNow,
                Name = BrariNorDefaults.SyncTask.Name,
                Type = BrariNorDefaults.SyncTask.Type,
                Seconds = BrariNorDefaults.SyncTask.Seconds
            });
        }

        // Activate the storefront widget by default.
        if (!_widgetSettings.ActiveWidgetSystemNames.Contains(BrariNorDefaults.SystemName))
        {
            // The Contains check keeps the system name from being added twice when install runs
            // again.
            _widgetSettings.ActiveWidgetSystemNames.Add(BrariNorDefaults.SystemName);
            // Widget settings are saved only when the list actually changed.
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        // AddOrUpdate overwrites existing values, so reinstalling refreshes the texts. Every key
        // starts with LocalePrefix, which lets uninstall remove them all with one prefix delete.
        await _localizationService.AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
        {
            [$"{BrariNorDefaults.LocalePrefix}.Configuration"] = "BrariNor",
            [$"{BrariNorDefaults.LocalePrefix}.Connection"] = "Connection",
            [$"{BrariNorDefaults.LocalePrefix}.Connection.Steps"] = "1. Sign in at <a href=\"https://brarinor.example/app\" target=\"_blank\">brarinor.example/app</a>. 2. Open your chatbot &rarr; <strong>Skills</strong> &rarr; <strong>NopCommerce product catalog</strong> &rarr; <strong>Generate pair code</strong>. 3. Paste the code below and click <strong>Connect</strong>.",
            [$"{BrariNorDefaults.LocalePrefix}.Connection.Connected"] = "Connected",
            [$"{BrariNorDefaults.LocalePrefix}.Connection.NotConnected"] = "Not connected",
            [$"{BrariNorDefaults.LocalePrefix}.Connection.Connect"] = "Connect",
            [$"{BrariNorDefaults.LocalePrefix}.Connection.Disconnect"] = "Disconnect",
            [$"{BrariNorDefaults.LocalePrefix}.Connection.Disconnect.Confirm"] = "Disconnect this store from BrariNor? The widget will disappear from the storefront until you pair again.",
            [$"{BrariNorDefaults.LocalePrefix}.Connection.PairFailed"] = "Pairing failed ({0}). Generate a fresh code at brarinor.example/app and try again.",
            [$"{BrariNorDefaults.LocalePrefix}.Connection.PairSucceeded"] = "Connected to BrariNor. The widget is now live on your storefront.",
            [$"{BrariNorDefaults.LocalePrefix}.Connection.PairCodeRequired"] = "Paste the pair code first.",
            [$"{BrariNorDefaults.LocalePrefix}.Connection.Disconnected"] = "Disconnected from BrariNor.",
            [$"{BrariNorDefaults.LocalePrefix}.Settings"] = "Settings",
            [$"{BrariNorDefaults.LocalePrefix}.Settings.Saved"] = "Settings saved.",
            [$"{BrariNorDefaults.LocalePrefix}.Status"] = "Status",
            [$"{BrariNorDefaults.LocalePrefix}.Status.PluginVersion"] = "Plugin version",
            [$"{BrariNorDefaults.LocalePrefix}.Status.NopVersion"] = "nopCommerce version",
            [$"{BrariNorDefaults.LocalePrefix}.Status.SyncTask"] = "Sync task",
            [$"{BrariNorDefaults.LocalePrefix}.Status.SyncTask.Disabled"] = "The \"BrariNor synchronization\" schedule task is disabled — enable it under System &rarr; Schedule tasks or products will not sync.",
            [$"{BrariNorDefaults.LocalePrefix}.Status.LastSync"] = "Last product sync",
            [$"{BrariNorDefaults.LocalePrefix}.Status.LastFullSync"] = "Last full sync",
            [$"{BrariNorDefaults.LocalePrefix}.Status.LastHeartbeat"] = "Last heartbeat",
            [$"{BrariNorDefaults.LocalePrefix}.Status.ProductsSynced"] = "Products pushed (lifetime)",
            [$"{BrariNorDefaults.LocalePrefix}.Status.LastError"] = "Last error",
            [$"{BrariNorDefaults.LocalePrefix}.Status.FullSyncInProgress"] = "A full catalog sync is in progress in the background.",
            [$"{BrariNorDefaults.LocalePrefix}.Status.Never"] = "never",
            [$"{BrariNorDefaults.LocalePrefix}.Status.OrderLookupUrl"] = "Order lookup endpoint",
            [$"{BrariNorDefaults.LocalePrefix}.Actions.SyncAll"] = "Sync all products now",
            [$"{BrariNorDefaults.LocalePrefix}.Actions.SyncAll.Confirm"] = "Push the whole catalog to BrariNor? Large catalogs continue in the background.",
            [$"{BrariNorDefaults.LocalePrefix}.Actions.SyncAll.Result"] = "Pushed {0} products{1}.",
            [$"{BrariNorDefaults.LocalePrefix}.Actions.SyncAll.Continuing"] = " — continuing in the background",
            [$"{BrariNorDefaults.LocalePrefix}.Actions.SyncAll.NotConnected"] = "Connect the store first.",
            [$"{BrariNorDefaults.LocalePrefix}.Actions.TestConnection"] = "Test connection",
            [$"{BrariNorDefaults.LocalePrefix}.Actions.TestConnection.Ok"] = "BrariNor reachable — heartbeat accepted.",
            [$"{BrariNorDefaults.LocalePrefix}.Actions.TestConnection.Failed"] = "Heartbeat failed: {0}",
            [$"{BrariNorDefaults.LocalePrefix}.CookieSettingsWarning"] = "\"Disable for users not accepting cookie consent\" is on, but <a href=\"{0}\" target=\"_blank\">DisplayEuCookieLawWarning</a> is off, so the widget is shown to everyone.",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.ApiBaseUrl"] = "BrariNor URL",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.ApiBaseUrl.Hint"] = "Leave the default unless you run a private BrariNor deployment.",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.PairCode"] = "Pair code",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.PairCode.Hint"] = "One-time code from brarinor.example/app (valid 30 minutes).",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.ApiKey"] = "API key",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.ApiKey.Hint"] = "Issued by the pair exchange. Signs every request between the store and BrariNor.",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.ChatbotSlug"] = "Chatbot",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.ChatbotSlug.Hint"] = "The chatbot shown on this store.",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.ConnectedShopName"] = "Connected as",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.Enabled"] = "Enabled",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.Enabled.Hint"] = "Master switch. Off = widget removed from the storefront and nothing is synced.",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.ProductSyncEnabled"] = "Sync catalog",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.ProductSyncEnabled.Hint"] = "Push product changes to BrariNor so the chatbot recommends real products with live prices and stock.",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.OrderLookupEnabled"] = "Order status lookup",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.OrderLookupEnabled.Hint"] = "Let the chatbot answer \"where is my order?\" — the visitor must give the order number AND the e-mail on the order. Only status, dates, item count and tracking are shared; never names, addresses or prices.",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.DisableForUsersNotAcceptingCookieConsent"] = "Disable for users not accepting cookie consent",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.DisableForUsersNotAcceptingCookieConsent.Hint"] = "GDPR: don't load the chat widget until the visitor accepts the EU cookie notice. Requires DisplayEuCookieLawWarning in General settings.",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.LogSyncMessages"] = "Log sync activity",
            [$"{BrariNorDefaults.LocalePrefix}.Fields.LogSyncMessages.Hint"] = "Write an information entry to System &rarr; Log on every sync tick that pushed something. Errors are always logged."
        });

        // The base install runs last, after the settings, the task, the widget activation and the
        // resources are all in place.
        await base.InstallAsync();
    }

    /// <inheritdoc />
    public override async Task UninstallAsync()
    {
        // Remove returns true only when the name was present, so the settings are saved only when
        // something was removed.
        if (_widgetSettings.ActiveWidgetSystemNames.Remove(BrariNorDefaults.SystemName))
            await _settingService.SaveSettingAsync(_widgetSettings);

        // The task is looked up again instead of being assumed. An admin may already have deleted
        // it, which gives null, and then deletion is skipped.
        var task = await _scheduleTaskService.GetTaskByTypeAsync(BrariNorDefaults.SyncTask.Type);
        if (task is not null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        // Removes the stored settings, so a later install starts again from the defaults written
        // in InstallAsync.
        await _settingService.DeleteSettingAsync<BrariNorSettings>();
        // Deletes every resource whose key begins with the prefix. This matches the set of keys
        // that InstallAsync adds.
        await _localizationService.DeleteLocaleResourcesAsync(BrariNorDefaults.LocalePrefix);

        // The base uninstall runs after all of the plugin's own data has been removed.
        await base.UninstallAsync();
    }
}
