/*
 * Checks what ConnectionResolver.GetConnectionsAsync builds from the keys StoreHost.PairAsync
 * saves: no key gives no connection, a store on the configless key adds none, and a store on its
 * own key adds one.
 */
using Microsoft.Extensions.DependencyInjection;
using Nop.Plugin.Misc.BrariNor.Services;

namespace Nop.Plugin.Misc.BrariNor.Tests;

public class ConnectionResolverTests
{
    private static Task<IList<Connection>> ConnectionsAsync(StoreHost host)
        => host.RunAsync(sp => sp.GetRequiredService<ConnectionResolver>().GetConnectionsAsync());

    [Fact]
    public async Task Configless_key_gives_one_connection_and_stores_on_the_same_key_are_skipped()
    {
        using var host = new StoreHost();
        Assert.Empty(await ConnectionsAsync(host));

        await host.PairAsync("key-0");
        await host.PairAsync("key-0", storeId: 2);

        // The configless connection keeps StoreId 0 but resolves its Store to store 1, and the
        // ApiBaseUrl saved by PairAsync makes it configured.
        var connection = Assert.Single(await ConnectionsAsync(host));
        Assert.Equal(0, connection.StoreId);
        Assert.Equal(1, connection.Store.Id);
        Assert.True(connection.IsConfigured);
        Assert.Equal(StoreHost.ApiBase, connection.ApiBase);
    }

    [Fact]
    public async Task Store_paired_on_its_own_key_gets_its_own_connection()
    {
        using var host = new StoreHost();
        await host.PairAsync("key-0");
        await host.PairAsync("key-2", storeId: 2);

        var connections = await ConnectionsAsync(host);

        Assert.Equal(new[] { (0, "key-0"), (2, "key-2") }, connections.Select(c => (c.StoreId, c.Settings.ApiKey)));
        var forStore1 = await host.RunAsync(async sp => await sp.GetRequiredService<ConnectionResolver>()
            .GetForStoreAsync(await sp.GetRequiredService<Nop.Services.Stores.IStoreService>().GetStoreByIdAsync(1)));
        // Store 1 has no key of its own, so it is served by the store-0 connection.
        Assert.Equal("key-0", forStore1.Settings.ApiKey);
    }
}
