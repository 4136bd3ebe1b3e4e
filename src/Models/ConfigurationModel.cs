/*
 * Carries the plugin's settings for its admin configuration page, plus status values about the
 * connection and product sync that have no display resource. Four switches have a matching
 * _OverrideForStore flag, nopCommerce's pattern for settings that can differ per store, and
 * ActiveStoreScopeConfiguration names the store scope being edited; the URL, pair code, key,
 * chatbot and logging fields have no such flag.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace Nop.Plugin.Misc.BrariNor.Models;

public record ConfigurationModel : BaseNopModel
{
    /// <summary>
    /// Store id of the scope being edited; by nopCommerce's store-scope convention, 0 means the
    /// settings shared by all stores.
    /// </summary>
    public int ActiveStoreScopeConfiguration { get; set; }

    [NopResourceDisplayName("Plugins.Misc.BrariNor.Fields.ApiBaseUrl")]
    public string ApiBaseUrl { get; set; }

    [NopResourceDisplayName("Plugins.Misc.BrariNor.Fields.PairCode")]
    public string PairCode { get; set; }

    [NopResourceDisplayName("Plugins.Misc.BrariNor.Fields.ApiKey")]
    public string ApiKeyMasked { get; set; }

    [NopResourceDisplayName("Plugins.Misc.BrariNor.Fields.ChatbotSlug")]
    public string ChatbotSlug { get; set; }

    [NopResourceDisplayName("Plugins.Misc.BrariNor.Fields.ConnectedShopName")]
    public string ConnectedShopName { get; set; }

    public bool IsConnected { get; set; }

    [NopResourceDisplayName("Plugins.Misc.BrariNor.Fields.Enabled")]
    public bool Enabled { get; set; }
    public bool Enabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.BrariNor.Fields.ProductSyncEnabled")]
    public bool ProductSyncEnabled { get; set; }
    public bool ProductSyncEnabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.BrariNor.Fields.OrderLookupEnabled")]
    public bool OrderLookupEnabled { get; set; }
    public bool OrderLookupEnabled_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.BrariNor.Fields.DisableForUsersNotAcceptingCookieConsent")]
    public bool DisableForUsersNotAcceptingCookieConsent { get; set; }
    public bool DisableForUsersNotAcceptingCookieConsent_OverrideForStore { get; set; }

    [NopResourceDisplayName("Plugins.Misc.BrariNor.Fields.LogSyncMessages")]
    public bool LogSyncMessages { get; set; }

    /// <summary>
    /// The members from here down have no display resource and report state: versions, sync times
    /// in UTC, the last error, the number of products synced, and whether a full sync is running.
    /// </summary>
    public string PluginVersion { get; set; }
    public string NopVersion { get; set; }
    public bool SyncTaskEnabled { get; set; }
    public DateTime? LastSyncUtc { get; set; }
    public DateTime? LastFullSyncUtc { get; set; }
    public DateTime? LastHeartbeatUtc { get; set; }
    public DateTime? LastErrorUtc { get; set; }
    public string LastError { get; set; }
    public int ProductsSynced { get; set; }
    public bool FullSyncInProgress { get; set; }
    public bool CookieLawWarningDisabled { get; set; }
    public string OrderLookupUrl { get; set; }
}
