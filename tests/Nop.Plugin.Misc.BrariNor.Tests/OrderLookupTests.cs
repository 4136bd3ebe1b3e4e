/*
 * Exercises the signed order-lookup endpoint end to end. Each test starts a StoreHost, pairs it
 * with a key, and posts JSON bodies signed by StoreHost.SignedPostAsync, then checks the status
 * and the JSON that comes back. Pairing has to happen before any lookup, because a request signed
 * with any other key is refused. The tests cover which order fields are shared, how the number,
 * ZIP and email select an order, and the refusals for bad signatures, stale timestamps, oversized
 * or malformed bodies and a disabled setting. They also cover the per-store rate limit.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace Nop.Plugin.Misc.BrariNor.Tests;

/// <summary>The signed order-lookup API over the seeded orders (#1 and #2 of ada@example.com in store 1, #3 in store 2).</summary>
public class OrderLookupTests
{
    /// <summary>
    /// Default signing key, also passed to PairAsync, so requests signed with it pass the signature
    /// check and any other key fails it.
    /// </summary>
    private const string Key = "key-0";

    /// <summary>
    /// Signs and posts the body, then parses the response text as JSON; overriding key or timestamp
    /// produces a wrong signature or a stale request.
    /// </summary>
    private static async Task<(HttpStatusCode Status, JsonNode Body)> LookupAsync(HttpClient store, string body, string key = Key, long? timestamp = null)
    {
        var response = await StoreHost.SignedPostAsync(store, "/brarinor/api/order-lookup", body, key, timestamp);
        return (response.StatusCode, JsonNode.Parse(await response.Content.ReadAsStringAsync()));
    }

    [Fact]
    public async Task Lookup_shares_status_dates_items_and_tracking_only_and_the_invoice()
    {
        using var host = new StoreHost();
        await host.PairAsync(Key);

        var (status, body) = await LookupAsync(host.Browser(), """{"order_number":"1","email":"ada@example.com","include_invoice":true}""");

        Assert.Equal(HttpStatusCode.OK, status);
        var order = body["order"].AsObject();
        // The exact key list, in this order, shows that the response carries only these fields and
        // no other order data.
        Assert.Equal(["number", "orderStatus", "shippingStatus", "paymentStatus", "createdOnUtc", "shippedOnUtc", "deliveredOnUtc", "itemCount", "trackingNumbers"],
            order.Select(p => p.Key));
        Assert.Equal(("1", "Complete", "Delivered", 3, "1Z999AA10123456784"),
            ((string)order["number"], (string)order["orderStatus"], (string)order["shippingStatus"], (int)order["itemCount"], (string)order["trackingNumbers"][0]));
        Assert.NotNull(order["deliveredOnUtc"]);
        Assert.StartsWith("%PDF-", Encoding.ASCII.GetString(Convert.FromBase64String((string)body["invoicePdfBase64"])));
    }

    [Fact]
    public async Task Lookup_needs_the_number_or_zip_and_the_email_of_an_order_of_the_store()
    {
        using var host = new StoreHost();
        await host.PairAsync(Key);
        // Reduces each outcome to one string, the found order number on 200 or the status name
        // otherwise, so hits and misses compare alike.
        async Task<string> FoundAsync(string body)
        {
            var (status, json) = await LookupAsync(host.Browser(), body);
            return status == HttpStatusCode.OK ? (string)json["order"]["number"] : status.ToString();
        }

        // A numeric order_number and an email with padding and mixed case still match order 1.
        Assert.Equal("1", await FoundAsync("""{"order_number":1,"email":" ADA@Example.com "}"""));
        // By ZIP, the newest matching order.
        Assert.Equal("2", await FoundAsync("""{"zip":" 10115 ","email":"ada@example.com"}"""));
        Assert.Equal("NotFound", await FoundAsync("""{"order_number":"1","email":"bob@example.com"}"""));
        // Without an email, or with a blank one below, nothing is found even when the number or
        // ZIP would match.
        Assert.Equal("NotFound", await FoundAsync("""{"order_number":"1"}"""));
        Assert.Equal("NotFound", await FoundAsync("""{"zip":"10115","email":" "}"""));
        // Order 3 belongs to store 2.
        Assert.Equal("NotFound", await FoundAsync("""{"order_number":"3","email":"bob@example.com"}"""));
    }

    [Fact]
    public async Task Lookup_refuses_bad_signatures_stale_timestamps_large_or_malformed_bodies_and_a_disabled_capability()
    {
        using var host = new StoreHost();
        await host.PairAsync(Key);
        var store = host.Browser();
        const string body = """{"order_number":"1","email":"ada@example.com"}""";

        Assert.Equal(HttpStatusCode.Unauthorized, (await LookupAsync(store, body, key: "other")).Status);
        // A timestamp 301 seconds in the past is refused as stale.
        Assert.Equal(HttpStatusCode.Unauthorized, (await LookupAsync(store, body, timestamp: DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 301)).Status);
        // An email field of 4100 characters makes the body too large, which is answered with 413.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await LookupAsync(store, $$"""{"email":"{{new string('a', 4100)}}"}""")).Status);
        Assert.Equal(HttpStatusCode.UnprocessableEntity, (await LookupAsync(store, "{not json")).Status);

        // Keeps the plugin enabled but turns order lookup off, so a correctly signed request gets
        // 403 rather than 401.
        await StoreHost.PostConfigureAsync(store, ("save", ""), ("Enabled", "true"), ("OrderLookupEnabled", "false"), ("ApiBaseUrl", StoreHost.ApiBase));
        Assert.Equal(HttpStatusCode.Forbidden, (await LookupAsync(store, body)).Status);
    }

    [Fact]
    public async Task Lookup_allows_thirty_calls_a_minute_per_store()
    {
        using var host = new StoreHost();
        await host.PairAsync(Key);
        // The limit counts per clock minute: start well inside one.
        if (DateTime.UtcNow.Second >= 55)
            await Task.Delay(TimeSpan.FromSeconds(6));

        var statuses = new List<HttpStatusCode>();
        // Thirty-one lookups from store 2's browser for its own order 3: the first thirty succeed
        // and the last one is rate-limited.
        for (var call = 0; call < 31; call++)
            statuses.Add((await LookupAsync(host.Browser(2), """{"order_number":"3","email":"bob@example.com"}""")).Status);

        Assert.All(statuses.Take(30), s => Assert.Equal(HttpStatusCode.OK, s));
        Assert.Equal(HttpStatusCode.TooManyRequests, statuses[30]);
    }
}
