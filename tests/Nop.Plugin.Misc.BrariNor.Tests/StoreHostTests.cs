/*
 * Checks what the plugin adds to the store host, as seen through the admin pages, the storefront,
 * and the settings and task services. Each test builds its own StoreHost, drives it with a browser
 * client, and reads results back through RunAsync service calls or SettingsAsync. The tests cover
 * install and uninstall, the admin menu link, the configure page with per-store overrides, and
 * disconnecting. They also cover when the widget script is rendered and how catalogue admin
 * actions fill the sync queues.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain;
using Nop.Core.Domain.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;

namespace Nop.Plugin.Misc.BrariNor.Tests;

/// <summary>What starts in the store host: install, admin menu, configure and save, disconnect, widget and catalogue change tracking.</summary>
public class StoreHostTests
{
    /// <summary>
    /// Collects one value per install step. The sync task must exist, be enabled and run every 120
    /// seconds, the widget must be active, and the settings must say Enabled; the last value is the
    /// Saved resource text. After uninstall the resource lookup returns its own key, which is what
    /// the uninstalled tuple expects.
    /// </summary>
    private static Task<(bool Task, bool Widget, bool Settings, string Resource)> InstalledPartsAsync(StoreHost host) => host.RunAsync(async sp =>
    {
        var settings = sp.GetRequiredService<ISettingService>();
        return (await sp.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(BrariNorDefaults.SyncTask.Type) is { Enabled: true, Seconds: 120 },
            (await settings.LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames.Contains(BrariNorDefaults.SystemName),
            (await settings.LoadSettingAsync<BrariNorSettings>()).Enabled,
            await sp.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.Misc.BrariNor.Settings.Saved"));
    });

    [Fact]
    public async Task Install_adds_task_widget_settings_and_resources_and_uninstall_removes_them()
    {
        using var host = new StoreHost();
        var browser = host.Browser();
        Assert.Equal((true, true, true, "Settings saved."), await InstalledPartsAsync(host));

        // Uninstall removes all four parts and the configure link disappears from the admin page;
        // installing again restores them.
        await browser.PostAsync("/Admin/Plugin/Uninstall/Misc.BrariNor", null);
        Assert.Equal((false, false, false, "Plugins.Misc.BrariNor.Settings.Saved"), await InstalledPartsAsync(host));
        Assert.DoesNotContain("Admin/BrariNor/Configure", await browser.GetStringAsync("/Admin"));

        await browser.PostAsync("/Admin/Plugin/Install/Misc.BrariNor", null);
        Assert.Equal((true, true, true, "Settings saved."), await InstalledPartsAsync(host));
    }

    [Fact]
    public async Task Admin_menu_lists_BrariNor_under_third_party_plugins()
    {
        using var host = new StoreHost();

        var admin = await host.Browser().GetStringAsync("/Admin");

        // The BrariNor link must be the first entry in the plugins submenu.
        Assert.Matches("Plugins\\s*<ul>\\s*<li><a href=\"http://127.0.0.1/Admin/BrariNor/Configure\">BrariNor</a>", admin);
    }

    [Fact]
    public async Task Configure_page_shows_status_and_saves_a_store_override()
    {
        using var host = new StoreHost();
        var browser = host.Browser();
        var page = await browser.GetStringAsync("/Admin/BrariNor/Configure");
        // No raw resource key appears in the page, so every label was resolved.
        Assert.DoesNotContain("Plugins.Misc.BrariNor.", page);
        foreach (var text in new[] { "Not connected", "Plugin version</th><td>2.1.2", "Last heartbeat</th><td>never", "http://127.0.0.1/brarinor/api/order-lookup" })
            Assert.Contains(text, page);
        // At all-stores scope no per-store override field is rendered.
        Assert.DoesNotContain("Enabled_OverrideForStore", page);

        // Switches to store 2's scope; of the fields posted next, only Enabled carries an override
        // flag.
        await browser.GetAsync("/Admin/ChangeStoreScope/2");
        // A blank ApiBaseUrl leaves the global default in place.
        page = await StoreHost.PostConfigureAsync(browser, ("save", ""), ("ApiBaseUrl", "  "), ("Enabled", "false"), ("Enabled_OverrideForStore", "true"),
            ("ProductSyncEnabled", "true"), ("OrderLookupEnabled", "false"), ("LogSyncMessages", "true"));

        Assert.Contains("Settings saved.", page);
        Assert.Contains("Enabled_OverrideForStore", page);
        // Store 2 reads its override, while store 1 still reads the global value.
        Assert.False((await host.SettingsAsync(2)).Enabled);
        Assert.True((await host.SettingsAsync(1)).Enabled);
        var global = await host.SettingsAsync();
        // Only the overridden field is stored for the store; the rest stay global.
        Assert.True(global.Enabled && global.OrderLookupEnabled && global.LogSyncMessages);
        Assert.Equal(BrariNorDefaults.DefaultApiBaseUrl, global.ApiBaseUrl);

        // Saving without the override flag removes store 2's stored Enabled value again.
        await StoreHost.PostConfigureAsync(browser, ("save", ""), ("Enabled", "true"));
        Assert.False(await host.RunAsync(async sp => await sp.GetRequiredService<ISettingService>()
            .SettingExistsAsync(new BrariNorSettings(), x => x.Enabled, 2)));
    }

    [Fact]
    public async Task Disconnect_clears_the_connection()
    {
        using var host = new StoreHost();
        await host.PairAsync("key-0");

        var page = await StoreHost.PostConfigureAsync(host.Browser(), ("disconnect", ""));

        Assert.Contains("Disconnected from BrariNor.", page);
        Assert.Contains("Not connected", page);
        Assert.Null((await host.SettingsAsync()).ApiKey);
    }

    [Fact]
    public async Task Widget_shows_only_when_enabled_connected_and_consented()
    {
        using var host = new StoreHost();
        var browser = host.Browser();
        // Before pairing, the home page carries no script at all.
        Assert.DoesNotContain("<script", await browser.GetStringAsync("/"));

        await host.PairAsync("key-0");
        // After pairing, the script carries the site id derived from the key and the chatbot name.
        Assert.Contains($"<script src=\"http://localhost:5090/widget.js\" data-key=\"{StoreHost.SiteId("key-0")}\" data-chatbot=\"bot-key-0\"", await browser.GetStringAsync("/"));

        // Turns on the cookie warning and the consent requirement, which hides the widget until
        // the visitor accepts the cookie bar.
        await host.RunAsync(async sp =>
        {
            var settings = sp.GetRequiredService<ISettingService>();
            await settings.SaveSettingAsync(new StoreInformationSettings { DisplayEuCookieLawWarning = true });
            var brariNor = await settings.LoadSettingAsync<BrariNorSettings>();
            brariNor.DisableForUsersNotAcceptingCookieConsent = true;
            await settings.SaveSettingAsync(brariNor, x => x.DisableForUsersNotAcceptingCookieConsent);
        });
        var page = await browser.GetStringAsync("/");
        Assert.Contains("eu-cookie-bar", page);
        Assert.DoesNotContain("<script", page);
        await browser.PostAsync("/eucookielawaccept", null);
        Assert.Contains("widget.js", await browser.GetStringAsync("/"));

        // Disabling the plugin removes the script again.
        await StoreHost.PostConfigureAsync(browser, ("save", ""), ("Enabled", "false"), ("ApiBaseUrl", StoreHost.ApiBase));
        Assert.DoesNotContain("<script", await browser.GetStringAsync("/"));
    }

    [Fact]
    public async Task Catalogue_changes_queue_the_product()
    {
        using var host = new StoreHost();
        var browser = host.Browser();

        await browser.PostAsync("/Admin/Product/Edit/7", new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "Renamed" }));
        await browser.PostAsync("/Admin/Product/Delete/8", null);
        // A picture change on product 9 counts as an edit.
        await browser.PostAsync("/Admin/Product/9/Picture", null);

        // Queue depth 3 is two dirty ids (7 and 9) plus one deleted id (8).
        Assert.Equal(3, (int)(await StoreHost.JsonAsync(browser, "/brarinor/api/status"))["queueDepth"]);
        Assert.Equal(new[] { 7, 9 }, Services.SyncState.DrainDirty().Order());
        Assert.Equal(new[] { 8 }, Services.SyncState.DrainDeleted());
    }
}
