using System;
using Nop.Core.Configuration;

namespace Nop.Plugin.Misc.BrariNor;

/// <summary>
/// Connection credentials, toggles and sync state of the plugin.
/// </summary>
public class BrariNorSettings : ISettings
{
    /// <summary>
    /// Blank means DefaultApiBaseUrl; Connection.ApiBase applies that fallback and strips a
    /// trailing slash.
    /// </summary>
    public string ApiBaseUrl { get; set; }

    /// <summary>
    /// A blank key leaves the connection out of GetConnectionsAsync and makes IsConfigured false.
    /// </summary>
    public string ApiKey { get; set; }

    /// <summary>
    /// Without a slug IsConfigured is false even when a key is present.
    /// </summary>
    public string ChatbotSlug { get; set; }

    public string ConnectedShopName { get; set; }

    public bool Enabled { get; set; }

    public bool ProductSyncEnabled { get; set; }

    public bool OrderLookupEnabled { get; set; }

    public bool DisableForUsersNotAcceptingCookieConsent { get; set; }

    public bool LogSyncMessages { get; set; }

    /// <summary>
    /// Null means no sync has run yet.
    /// </summary>
    public DateTime? LastSyncUtc { get; set; }

    public DateTime? LastFullSyncUtc { get; set; }

    public DateTime? LastHeartbeatUtc { get; set; }

    public DateTime? LastErrorUtc { get; set; }

    public string LastError { get; set; }

    public int ProductsSynced { get; set; }

    /// <summary>
    /// Null means no delta point has been recorded.
    /// </summary>
    public DateTime? DeltaWatermarkUtc { get; set; }

    /// <summary>
    /// Next page of a running full sync; -1 when none is in progress.
    /// </summary>
    public int FullSyncNextPage { get; set; } = -1;
}
