/*
 * Drives product sync through the admin configure page, the scheduled-task run button and
 * ProductSyncService directly. It runs against either BrariNorService, which keeps account state,
 * or RecordingHandler, which records each request. Catalogue changes reach the sync through the
 * static SyncState queues of dirty and deleted ids, which tests fill or drain around each tick.
 * The tests pin the batch size of fifty, per-store filtering for each connection, requeueing on
 * failure, the delta sweep cap, and the full-sync page cursor that reads -1 when done.
 */
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Plugin.Misc.BrariNor.Services;

namespace Nop.Plugin.Misc.BrariNor.Tests;

/// <summary>Connect, sync all, test connection and the scheduled sync against the BrariNor replacement, and the rules of ProductSyncService.</summary>
public class ProductSyncTests
{
    /// <summary>
    /// Reads the ids of a pushed list whether its items are objects with an id or bare numbers; a
    /// missing list gives no ids.
    /// </summary>
    private static IEnumerable<int> Ids(JsonNode body, string list) => body[list]?.AsArray().Select(n => n is JsonObject ? (int)n["id"] : (int)n) ?? [];

    [Fact]
    public async Task Connect_exchanges_the_pair_code_and_pushes_the_catalogue()
    {
        using var brariNor = new BrariNorService();
        using var host = new StoreHost(() => brariNor.Server.CreateHandler());
        var browser = host.Browser();
        // A whitespace-only pair code only brings back the prompt message.
        Assert.Contains("Paste the pair code first.", await StoreHost.PostConfigureAsync(browser, ("connect", ""), ("PairCode", " ")));

        // A fresh code from the service is exchanged for the API key, which then shows up in the
        // plugin settings.
        var code = await brariNor.PairCodeAsync();
        var page = await StoreHost.PostConfigureAsync(browser, ("connect", ""), ("PairCode", code), ("ApiBaseUrl", StoreHost.ApiBase));

        Assert.Contains("Connected to BrariNor.", page);
        // 55 is the seeded catalogue size, and the service's productCount confirms it.
        Assert.Contains("Pushed 55 products.", page);
        var account = await brariNor.AccountAsync();
        Assert.Equal(55, (int)account["productCount"]);
        Assert.Equal((string)account["apiKey"], (await host.SettingsAsync()).ApiKey);
        Assert.Contains($"Connected as: {account["chatbotName"]}", page);
        Assert.Equal(StoreHost.ApiBase, (await host.SettingsAsync()).ApiBaseUrl);

        // Reusing the same code fails with HTTP 400, so a pair code can only be exchanged once.
        page = await StoreHost.PostConfigureAsync(browser, ("connect", ""), ("PairCode", code));
        Assert.Contains("Pairing failed (HTTP 400).", page);
    }

    [Fact]
    public async Task Sync_all_pushes_every_product_in_batches_of_fifty_once_connected()
    {
        // Records requests without any account state, so batches can be counted and their ids
        // read.
        var brariNor = new RecordingHandler();
        using var host = new StoreHost(() => brariNor);
        // Syncing before pairing only yields the prompt.
        Assert.Contains("Connect the store first.", await StoreHost.PostConfigureAsync(host.Browser(), ("sync", "")));

        await host.PairAsync("key-0");
        var page = await StoreHost.PostConfigureAsync(host.Browser(), ("sync", ""));

        Assert.Contains("Pushed 55 products.", page);
        // 55 products split into one batch of 50 and one of 5, carrying ids 1 to 55 in order.
        Assert.Equal(new[] { 50, 5 }, brariNor.Bodies("/products").Select(b => b["products"].AsArray().Count));
        Assert.Equal(Enumerable.Range(1, 55), brariNor.Bodies("/products").SelectMany(b => Ids(b, "products")));
        // A completed full sync leaves the page cursor at -1.
        Assert.Equal(-1, (await host.SettingsAsync()).FullSyncNextPage);
    }

    [Fact]
    public async Task Test_connection_reports_the_heartbeat()
    {
        using var brariNor = new BrariNorService();
        using var host = new StoreHost(() => brariNor.Server.CreateHandler());
        var code = await brariNor.PairCodeAsync();
        await StoreHost.PostConfigureAsync(host.Browser(), ("connect", ""), ("PairCode", code), ("ApiBaseUrl", StoreHost.ApiBase));

        Assert.Contains("BrariNor reachable — heartbeat accepted.", await StoreHost.PostConfigureAsync(host.Browser(), ("test", "")));
        Assert.NotNull((await brariNor.AccountAsync())["heartbeatUtc"]);
        Assert.NotNull((await host.SettingsAsync()).LastHeartbeatUtc);
    }

    [Fact]
    public async Task Test_connection_reports_a_failed_heartbeat()
    {
        using var host = new StoreHost(() => new RecordingHandler(HttpStatusCode.BadGateway));
        await host.PairAsync("key-0");

        Assert.Contains("Heartbeat failed: HTTP 502", await StoreHost.PostConfigureAsync(host.Browser(), ("test", "")));
        Assert.Equal("heartbeat: HTTP 502", (await host.SettingsAsync()).LastError);
    }

    [Fact]
    public async Task Run_now_pushes_edits_and_deletes_to_the_service()
    {
        using var brariNor = new BrariNorService();
        using var host = new StoreHost(() => brariNor.Server.CreateHandler());
        var browser = host.Browser();
        await StoreHost.PostConfigureAsync(browser, ("connect", ""), ("PairCode", await brariNor.PairCodeAsync()), ("ApiBaseUrl", StoreHost.ApiBase));

        // Edits product 7, deletes product 8, then runs the scheduled task from the admin. The
        // service ends up with the new name and without 8, and the queue is left empty.
        await browser.PostAsync("/Admin/Product/Edit/7", new FormUrlEncodedContent(new Dictionary<string, string> { ["name"] = "Renamed" }));
        await browser.PostAsync("/Admin/Product/Delete/8", null);
        await browser.PostAsync("/Admin/ScheduleTask/RunNow/1", null);

        var products = (await brariNor.AccountAsync())["products"].AsArray();
        Assert.Equal("Renamed", (string)products.Single(p => (int)p["id"] == 7)["name"]);
        Assert.DoesNotContain(products, p => (int)p["id"] == 8);
        Assert.Equal(0, Services.SyncState.PendingCount);
    }

    [Fact]
    public async Task Tick_routes_soft_deleted_dirty_products_to_deletes_and_filters_each_connection_by_store()
    {
        var brariNor = new RecordingHandler();
        using var host = new StoreHost(() => brariNor);
        await host.PairAsync("key-0");
        // The second connection is bound to store 1; key-0's has no store configuration and so
        // sees every store's products.
        await host.PairAsync("key-1", storeId: 1);
        // Soft-deleted without an event, so it is still in the dirty queue.
        await host.RunAsync(sp => Task.FromResult(sp.GetRequiredService<IRepository<Product>>().Table.Single(p => p.Id == 9).Deleted = true));
        // Trace: ids 1, 3, 9 and 10 are dirty, and 10 is also explicitly deleted. For key-0, ids 1
        // and 3 are pushed, 10 goes to deletes as queued, and 9 follows because its row is
        // soft-deleted; key-1 pushes only 1. Pushed 3 sums both connections, Deleted 4 counts two
        // deletes on each, and each connection sends its own heartbeat.
        foreach (var id in new[] { 1, 3, 9, 10 })
            SyncState.MarkDirty(id);
        SyncState.MarkDeleted(10);

        var report = await host.SyncAsync(s => s.RunTickAsync(CancellationToken.None));

        var pushes = brariNor.Requests.Where(r => r.Path.EndsWith("/products")).ToDictionary(r => r.Site, r => r.Body);
        // Product 3 is only in store 2: the configless connection sends it, store 1's does not.
        Assert.Equal(new[] { 1, 3 }, Ids(pushes[StoreHost.SiteId("key-0")], "products"));
        Assert.Equal(new[] { 1 }, Ids(pushes[StoreHost.SiteId("key-1")], "products"));
        Assert.Equal(new[] { 10, 9 }, Ids(pushes[StoreHost.SiteId("key-0")], "deletes"));
        Assert.Equal((3, 4, 0), (report.Pushed, report.Deleted, report.Failed));
        Assert.Equal(2, brariNor.Bodies("/heartbeat").Count());
    }

    [Fact]
    public async Task Failed_tick_requeues_what_it_drained_and_records_the_error()
    {
        // Every request is answered with 500, so the push of one dirty and one deleted id fails as
        // a whole.
        using var host = new StoreHost(() => new RecordingHandler(HttpStatusCode.InternalServerError));
        await host.PairAsync("key-0");
        // A recent heartbeat, so that this tick sends none and its error stays the push's.
        await host.RunAsync(sp => sp.GetRequiredService<Nop.Services.Configuration.ISettingService>()
            .SaveSettingAsync(new BrariNorSettings { LastHeartbeatUtc = DateTime.UtcNow }, x => x.LastHeartbeatUtc));
        SyncState.MarkDirty(1);
        SyncState.MarkDeleted(2);

        var report = await host.SyncAsync(s => s.RunTickAsync(CancellationToken.None));

        // Failed counts both ids, each goes back to its own queue, and LastError names the
        // products call.
        Assert.Equal(2, report.Failed);
        Assert.Equal(new[] { 1 }, SyncState.DrainDirty());
        Assert.Equal(new[] { 2 }, SyncState.DrainDeleted());
        Assert.Equal("products: HTTP 500", (await host.SettingsAsync()).LastError);

        // A tick with deletes alone is requeued as well.
        SyncState.MarkDeleted(3);
        await host.SyncAsync(s => s.RunTickAsync(CancellationToken.None));
        Assert.Equal(new[] { 3 }, SyncState.DrainDeleted());
    }

    [Fact]
    public async Task Delta_sweep_past_its_cap_leaves_the_rest_for_the_next_tick()
    {
        var brariNor = new RecordingHandler();
        using var host = new StoreHost(() => brariNor);
        await host.PairAsync("key-0");
        // Sets the watermark an hour back and adds 600 products updated after it, so the sweep
        // must find ids 56 to 655 after the seeded 55.
        var since = DateTime.UtcNow.AddHours(-1);
        await host.RunAsync(async sp =>
        {
            await sp.GetRequiredService<Nop.Services.Configuration.ISettingService>()
                .SaveSettingAsync(new BrariNorSettings { DeltaWatermarkUtc = since }, x => x.DeltaWatermarkUtc);
            for (var i = 1; i <= 600; i++)
                await sp.GetRequiredService<IRepository<Product>>().InsertAsync(new Product { Name = "Imported " + i, UpdatedOnUtc = since.AddSeconds(i) });
        });
        // Edited out of band: no queued ids, the sweep alone finds them.
        SyncState.DrainDirty();

        // One tick stops at its cap and the second picks up the rest; Distinct allows for ids sent
        // more than once.
        await host.SyncAsync(s => s.RunTickAsync(CancellationToken.None));
        await host.SyncAsync(s => s.RunTickAsync(CancellationToken.None));

        Assert.Equal(Enumerable.Range(56, 600), brariNor.Bodies("/products").SelectMany(b => Ids(b, "products")).Distinct().Order());
    }

    [Fact]
    public async Task Push_stops_its_remaining_batches_on_401()
    {
        // Every push gets 401, so only the first batch of 50 is sent and the batch of 5 is
        // skipped, yet all 55 count as failed.
        var brariNor = new RecordingHandler(HttpStatusCode.Unauthorized);
        using var host = new StoreHost(() => brariNor);
        await host.PairAsync("key-0");
        for (var id = 1; id <= 55; id++)
            SyncState.MarkDirty(id);

        var report = await host.SyncAsync(s => s.RunTickAsync(CancellationToken.None));

        Assert.Single(brariNor.Bodies("/products"));
        Assert.Equal((0, 55), (report.Pushed, report.Failed));
    }

    [Fact]
    public async Task Full_sync_pages_from_its_cursor_until_the_catalogue_is_done()
    {
        var brariNor = new RecordingHandler();
        using var host = new StoreHost(() => brariNor);
        await host.PairAsync("key-0");

        // With a zero time budget, the start pushes one page of 50 and stores cursor 1. The
        // resumed run then sends the last 5, sets the cursor to -1 and records 55 synced.
        var first = await host.SyncAsync(s => s.StartFullSyncAsync(TimeSpan.Zero, CancellationToken.None));
        Assert.True(first.FullSyncPending);
        Assert.Equal(1, (await host.SettingsAsync()).FullSyncNextPage);

        var second = await host.SyncAsync(s => s.RunFullSyncAsync(TimeSpan.Zero, CancellationToken.None));

        Assert.Equal((50, 5, false), (first.Pushed, second.Pushed, second.FullSyncPending));
        var settings = await host.SettingsAsync();
        Assert.Equal((-1, 55), (settings.FullSyncNextPage, settings.ProductsSynced));
        Assert.NotNull(settings.LastFullSyncUtc);
    }
}
