using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Nop.Plugin.Misc.BrariNor.Services;

namespace Nop.Plugin.Misc.BrariNor.Tests;

/// <summary>Attribution capture, the orders-since API and the scheduled flush of queued orders.</summary>
public class OrderAttributionTests
{
    /// <summary>
    /// Projects an orders array to (orderId, conversationId) pairs; a missing or null
    /// conversationId gives null.
    /// </summary>
    private static IEnumerable<(int, string)> Rows(JsonNode orders)
        => orders.AsArray().Select(o => ((int)o["orderId"], (string)o["conversationId"]));

    [Fact]
    public async Task Placed_order_is_queued_and_only_a_conv_cookie_is_remembered()
    {
        using var host = new StoreHost();

        var kept = await host.CheckoutAsync("conv_abc123");
        // chat_abc123 differs from the kept value only in its prefix, and its order is recorded
        // with a null conversation.
        var refused = await host.CheckoutAsync("chat_abc123");

        // Both orders are queued, whether or not their cookie was kept.
        Assert.Equal(2, OrderAttributionService.PendingCount);
        // Store 1 over the last five minutes: the seeded store-1 orders are one and five days old,
        // so only the two new orders are listed.
        var rows = await host.RunAsync(sp => sp.GetRequiredService<OrderAttributionService>().OrdersSinceAsync(1, DateTime.UtcNow.AddMinutes(-5), 10));
        Assert.Equal([(kept, "conv_abc123"), (refused, null)], Rows(JsonSerializer.SerializeToNode(rows)));
    }

    [Fact]
    public async Task Run_now_reports_queued_orders_with_their_conversation()
    {
        using var brariNor = new BrariNorService();
        using var host = new StoreHost(() => brariNor.Server.CreateHandler());
        var browser = host.Browser();
        // Pairs through the configure page's connect button, using a code issued by the
        // replacement.
        await StoreHost.PostConfigureAsync(browser, ("connect", ""), ("PairCode", await brariNor.PairCodeAsync()), ("ApiBaseUrl", StoreHost.ApiBase));
        var first = await host.CheckoutAsync("conv_abc123");
        var second = await host.CheckoutAsync(null);
        Assert.Equal(2, (int)(await StoreHost.JsonAsync(browser, "/brarinor/api/status"))["attributionPending"]);

        // With the background runner removed, this admin call is what runs the task and empties
        // the queue.
        await browser.PostAsync("/Admin/ScheduleTask/RunNow/1", null);

        // Orders reach the replacement's account in the order they were placed, with null where no
        // cookie was sent.
        Assert.Equal([(first, "conv_abc123"), (second, null)], Rows((await brariNor.AccountAsync())["orders"]));
        Assert.Equal(0, (int)(await StoreHost.JsonAsync(browser, "/brarinor/api/status"))["attributionPending"]);
    }

    [Fact]
    public async Task Sync_task_sends_each_order_through_the_connection_of_its_store()
    {
        var brariNor = new RecordingHandler();
        using var host = new StoreHost(() => brariNor);
        await host.PairAsync("key-0");
        await host.PairAsync("key-2", storeId: 2);
        var inStore1 = await host.CheckoutAsync(null, storeId: 1);
        // The store-2 checkout goes through localhost, the host that selects store 2.
        var inStore2 = await host.CheckoutAsync(null, storeId: 2);

        // The task is resolved and run directly, skipping the scheduler.
        await host.RunAsync(sp => sp.GetRequiredService<BrariNorSyncTask>().ExecuteAsync());

        // Groups the /orders requests by site header; ToDictionary throws if a site sent twice, so
        // each store's orders went out in a single request.
        var sent = brariNor.Requests.Where(r => r.Path.EndsWith("/orders")).ToDictionary(r => r.Site, r => Rows(r.Body["orders"]).Select(o => o.Item1));
        Assert.Equal([inStore1], sent[StoreHost.SiteId("key-0")]);
        Assert.Equal([inStore2], sent[StoreHost.SiteId("key-2")]);
        Assert.Equal(0, OrderAttributionService.PendingCount);
    }

    [Fact]
    public async Task Flush_keeps_orders_queued_when_it_fails_or_the_connection_is_not_configured()
    {
        // Every request gets a 500 answer, so the flush fails.
        var brariNor = new RecordingHandler(HttpStatusCode.InternalServerError);
        using var host = new StoreHost(() => brariNor);
        await host.PairAsync("key-0");
        await host.CheckoutAsync(null);
        Task FlushAsync() => host.RunAsync(async sp => await sp.GetRequiredService<OrderAttributionService>()
            .FlushAsync((await sp.GetRequiredService<ConnectionResolver>().GetConnectionsAsync()).Single(), CancellationToken.None));

        await FlushAsync();
        Assert.Equal(1, OrderAttributionService.PendingCount);
        // The failure leaves the order queued and writes "orders: HTTP 500" to the store-0
        // settings as LastError.
        Assert.Equal("orders: HTTP 500", (await host.SettingsAsync()).LastError);

        // Saves Enabled=false through the configure page; after this the flush sends nothing and
        // the order still stays queued.
        await StoreHost.PostConfigureAsync(host.Browser(), ("save", ""), ("Enabled", "false"), ("ApiBaseUrl", StoreHost.ApiBase));
        // Cleared so the Empty check below sees only the second flush.
        brariNor.Requests.Clear();
        await FlushAsync();
        Assert.Empty(brariNor.Requests);
        Assert.Equal(1, OrderAttributionService.PendingCount);
    }

    [Fact]
    public async Task Orders_since_lists_the_store_orders_for_signed_calls()
    {
        using var host = new StoreHost();
        await host.PairAsync("key-0");
        var placed = await host.CheckoutAsync("conv_abc123");
        var browser = host.Browser();
        // Signed with key-0 and sent from the store-1 browser.
        async Task<JsonNode> OrdersSinceAsync(string body)
            => JsonNode.Parse(await (await StoreHost.SignedPostAsync(browser, "/brarinor/api/orders-since", body, "key-0")).Content.ReadAsStringAsync())["orders"];

        // An hour back lists only the new order; the newest seeded store-1 order is a day old.
        Assert.Equal([(placed, "conv_abc123")], Rows(await OrdersSinceAsync($$"""{"since":"{{DateTime.UtcNow.AddHours(-1):O}}"}""")));
        // By default the last two days: seeded order 2 of this store, not order 1 of five days ago.
        Assert.Equal([(2, null), (placed, "conv_abc123")], Rows(await OrdersSinceAsync("{}")));
        // An unsigned POST is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await browser.PostAsync("/brarinor/api/orders-since", new StringContent("{}"))).StatusCode);
    }
}
