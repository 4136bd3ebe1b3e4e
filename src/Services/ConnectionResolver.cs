using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Stores;

namespace Nop.Plugin.Misc.BrariNor.Services;

/// <summary>
/// One store's link to BrariNor: which store, which chatbot it powers, and the
/// credentials pairing issued for it.
/// </summary>
public sealed class Connection
{
    /// <summary>
    /// The connected store's id — 0 for the configless singleton connection.
    /// </summary>
    public int StoreId { get; init; }

    /// <summary>
    /// The connected store; for the configless connection the first store, if any.
    /// </summary>
    public Store Store { get; init; }

    /// <summary>
    /// The connection's credentials and toggles. Null on a store object nothing is saved for.
    /// </summary>
    public BrariNorSettings Settings { get; init; }

    /// <summary>
    /// True when the connection has everything it needs to talk to BrariNor.
    /// </summary>
    public bool IsConfigured =>
        Settings is not null &&
        Settings.Enabled &&
        !string.IsNullOrWhiteSpace(Settings.ApiKey) &&
        !string.IsNullOrWhiteSpace(Settings.ChatbotSlug);

    /// <summary>
    /// The API base, with any trailing slash removed.
    /// </summary>
    public string ApiBase =>
        (string.IsNullOrWhiteSpace(Settings?.ApiBaseUrl) ? BrariNorDefaults.DefaultApiBaseUrl : Settings.ApiBaseUrl)
        .TrimEnd('/');
}

/// <summary>
/// Resolves per-store connections — the multi-store split.
///
/// Two kinds exist:
/// <list type="bullet">
///   <item>Configless (StoreId 0): the base settings row. Used whenever nothing
///   store-specific matches, so single-store installs never know multi-store exists.</item>
///   <item>Per store: a store whose own settings hold an API key different from the
///   configless one.</item>
/// </list>
/// </summary>
public class ConnectionResolver
{
    /// <summary>
    /// Settings are loaded per store id, with 0 for the base row.
    /// </summary>
    private readonly ISettingService _settingService;
    private readonly IStoreService _storeService;

    /// <summary>
    /// Built by the container and holds no state, so any lifetime fits.
    /// </summary>
    public ConnectionResolver(ISettingService settingService, IStoreService storeService)
    {
        // Stored for repeated per-store loads on each call.
        _settingService = settingService;
        _storeService = storeService;
    }

    /// <summary>
    /// Every connection to sync and serve: the configless one when it holds credentials,
    /// plus every store paired on its own key. A per-store key equal to the configless one
    /// is skipped — the same conversation must not be counted twice.
    /// </summary>
    public async Task<IList<Connection>> GetConnectionsAsync()
    {
        // Every store is loaded so each one can be checked for its own key.
        var stores = await _storeService.GetAllStoresAsync();
        // Store id 0 loads the base row that every per-store override is compared with.
        var global = await _settingService.LoadSettingAsync<BrariNorSettings>(0);
        // The order is the base connection first, then stores in the order GetAllStoresAsync
        // returns them.
        var connections = new List<Connection>();

        // The base connection counts only when it has a key; Enabled is not checked here, so
        // callers must use IsConfigured.
        if (!string.IsNullOrWhiteSpace(global.ApiKey))
            connections.Add(new Connection { StoreId = 0, Store = stores.FirstOrDefault(), Settings = global });

        foreach (var store in stores)
        {
            var settings = await _settingService.LoadSettingAsync<BrariNorSettings>(store.Id);
            // A store whose key matches the base one is skipped, so a single paired key never
            // yields two connections.
            if (string.IsNullOrWhiteSpace(settings.ApiKey) || settings.ApiKey == global.ApiKey)
                continue;
            // Only stores with a distinct, non-blank key become their own connection.
            connections.Add(new Connection { StoreId = store.Id, Store = store, Settings = settings });
        }

        // An empty list means no store and no base row has a key.
        return connections;
    }

    /// <summary>
    /// The connection for one request's store: its settings for that store, falling back
    /// to the configless settings.
    /// </summary>
    /// <param name="store">The current store, or null to resolve the base connection.</param>
    public async Task<Connection> GetForStoreAsync(Store store)
    {
        // A null store falls back to id 0, which loads the base row.
        var settings = await _settingService.LoadSettingAsync<BrariNorSettings>(store?.Id ?? 0);
        // Never returns null; callers must check IsConfigured before talking to BrariNor.
        return new Connection
        {
            StoreId = store?.Id ?? 0,
            Store = store,
            Settings = settings
        };
    }
}
