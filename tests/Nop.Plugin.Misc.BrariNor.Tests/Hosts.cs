/*
 * Test fixtures: StoreHost starts the stub store in process without its background
 * ScheduleTaskRunner and can send every HttpClient the plugin builds through a handler the test
 * supplies, BrariNorService starts the replacement from the aliased assembly, and RecordingHandler
 * captures outgoing requests. Each StoreHost helper opens a scope of its own, so state carries
 * over between calls only through singletons such as NopDataStore. A typical test pairs keys,
 * checks out orders, then runs the sync task or posts signed calls and inspects what was recorded.
 * Tests run one at a time, because the queues each host empties are static and shared by the whole
 * process.
 */
extern alias brarinor;

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Nop.Plugin.Misc.BrariNor;
using Nop.Plugin.Misc.BrariNor.Services;
using Nop.Services.Configuration;
using Nop.Web;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Nop.Plugin.Misc.BrariNor.Tests;

/// <summary>
/// The store host as it starts, the plugin installed, without the background scheduler (tests run
/// the task themselves); the plugin's calls to BrariNor go to the handler given.
/// </summary>
public class StoreHost(Func<HttpMessageHandler> brariNor = null) : WebApplicationFactory<Program>
{
    /// <summary>
    /// PairAsync saves this as the global ApiBaseUrl; when a handler is given it replaces each
    /// client's primary handler, so calls to this base reach that handler.
    /// </summary>
    public const string ApiBase = "http://localhost:5090";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The sync queues are process-wide: every host starts from empty ones.
        SyncState.DrainDirty();
        SyncState.DrainDeleted();
        ((System.Collections.IDictionary)typeof(OrderAttributionService)
            .GetField("Pending", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!).Clear();
        builder.ConfigureTestServices(services =>
        {
            // Single throws unless exactly one descriptor has ScheduleTaskRunner as its
            // implementation type, the one AddHostedService added.
            services.Remove(services.Single(d => d.ImplementationType == typeof(ScheduleTaskRunner)));
            // ConfigureAll reaches every named client, and brariNor is called each time a handler
            // is built, so a factory returning one shared RecordingHandler makes every client
            // record into the same list.
            if (brariNor is not null)
                services.ConfigureAll<HttpClientFactoryOptions>(o => o.HttpMessageHandlerBuilderActions.Add(b => b.PrimaryHandler = brariNor()));
        });
    }

    /// <summary>A browser on store 1 (127.0.0.1) or store 2 (localhost).</summary>
    public HttpClient Browser(int storeId = 1)
        => CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(storeId == 1 ? "http://127.0.0.1" : "http://localhost") });

    /// <summary>
    /// The scope is disposed only once the action's task completes, so scoped services such as
    /// IStoreContext are never shared between two calls.
    /// </summary>
    public async Task<T> RunAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public async Task RunAsync(Func<IServiceProvider, Task> action)
    {
        using var scope = Services.CreateScope();
        await action(scope.ServiceProvider);
    }

    /// <summary>
    /// The default 0 reads the settings PairAsync saves for the configless connection.
    /// </summary>
    public Task<BrariNorSettings> SettingsAsync(int storeId = 0)
        => RunAsync(sp => sp.GetRequiredService<ISettingService>().LoadSettingAsync<BrariNorSettings>(storeId));

    /// <summary>Pairs the store (0: the configless connection) on a key, as Connect saves it.</summary>
    public Task PairAsync(string apiKey, int storeId = 0) => RunAsync(async sp =>
    {
        var settingService = sp.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<BrariNorSettings>(storeId);
        settings.ApiKey = apiKey;
        settings.ChatbotSlug = "bot-" + apiKey;
        // Only ApiKey and ChatbotSlug are saved for the given store, so the store's other settings
        // keep the values they held.
        await settingService.SaveSettingAsync(settings, x => x.ApiKey, storeId);
        await settingService.SaveSettingAsync(settings, x => x.ChatbotSlug, storeId);
        // ApiBaseUrl is saved without a store id, so it is shared by every connection; for storeId
        // 0 this reloads the settings just written.
        var global = await settingService.LoadSettingAsync<BrariNorSettings>();
        global.ApiBaseUrl = ApiBase;
        await settingService.SaveSettingAsync(global, x => x.ApiBaseUrl);
    });

    public Task<T> SyncAsync<T>(Func<ProductSyncService, Task<T>> action)
        => RunAsync(sp => action(sp.GetRequiredService<ProductSyncService>()));

    /// <summary>Places an order through the checkout stand-in, with the brarinor_conv cookie given; returns its id.</summary>
    public async Task<int> CheckoutAsync(string conversationCookie, int storeId = 1)
    {
        // Server.CreateClient has no cookie container, so each checkout carries only the Cookie
        // header set below; Browser supplies just the base address, whose host picks the store.
        var client = Server.CreateClient();
        client.BaseAddress = Browser(storeId).BaseAddress;
        var request = new HttpRequestMessage(HttpMethod.Post, "/checkout")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["productId"] = "2", ["email"] = "eve@example.com", ["zip"] = "12345" })
        };
        if (conversationCookie is not null)
            request.Headers.Add("Cookie", "brarinor_conv=" + conversationCookie);
        // The checkout response must be JSON holding a numeric orderId, or the cast fails.
        return (int)JsonNode.Parse(await (await client.SendAsync(request)).Content.ReadAsStringAsync())["orderId"];
    }

    /// <summary>Posts the configure form with the button and fields given; returns the page.</summary>
    public static async Task<string> PostConfigureAsync(HttpClient browser, params (string Name, string Value)[] fields)
    {
        // The page is fetched first to read the antiforgery token from its hidden input; the
        // browser client also keeps the antiforgery cookie from this GET, which the POST needs for
        // the token to be accepted.
        var page = await browser.GetStringAsync("/Admin/BrariNor/Configure");
        var token = Regex.Match(page, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        // The button travels as an ordinary field, as in ("connect", "") or ("save", "").
        var form = fields.Append(("__RequestVerificationToken", token)).Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2));
        var response = await browser.PostAsync("/Admin/BrariNor/Configure", new FormUrlEncodedContent(form));
        // The page is HTML-decoded so tests can search its text for quotes and ampersands as plain
        // characters.
        return WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync());
    }

    /// <summary>A POST signed as BrariNor signs it.</summary>
    public static Task<HttpResponseMessage> SignedPostAsync(HttpClient client, string path, string body, string apiKey, long? timestamp = null)
    {
        // Unix seconds; passing an older value lets a test send a stale request.
        var ts = (timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds()).ToString();
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("X-FenlaTro-Timestamp", ts);
        // The signature is lowercase hex HMAC-SHA256, keyed by the API key, over the timestamp, a
        // dot and the body exactly as sent, as in "<timestamp>.{}".
        request.Headers.Add("X-FenlaTro-Signature", Sign(apiKey, ts + "." + body));
        return client.SendAsync(request);
    }

    public static string Sign(string key, string message)
        => Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(message)));

    /// <summary>The site id a key's requests carry: the SHA-256 hex of the key.</summary>
    public static string SiteId(string key) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(key)));

    public static async Task<JsonNode> JsonAsync(HttpClient client, string path) => JsonNode.Parse(await client.GetStringAsync(path));
}

/// <summary>The BrariNor replacement, in process.</summary>
public class BrariNorService : WebApplicationFactory<brarinor::BrariNorAccounts>
{
    /// <summary>
    /// Takes the text after the first pair-code"&gt; in the page; Groups[1] gives an empty string
    /// if the page lacks it.
    /// </summary>
    public async Task<string> PairCodeAsync()
        => Regex.Match(await CreateClient().GetStringAsync("/pair-code"), "pair-code\">([^<]+)").Groups[1].Value;

    /// <summary>What the replacement holds for the one store account.</summary>
    public async Task<JsonNode> AccountAsync() => (await StoreHost.JsonAsync(CreateClient(), "/api/v1/state"))[0];
}

/// <summary>Records each request to BrariNor and answers it with the status given, or passes it on.</summary>
public class RecordingHandler(HttpStatusCode status = HttpStatusCode.OK, Func<HttpMessageHandler> inner = null) : DelegatingHandler
{
    /// <summary>
    /// Each entry holds the request path, its X-FenlaTro-Site header or null if it has none, and
    /// the parsed JSON body.
    /// </summary>
    public List<(string Path, string Site, JsonNode Body)> Requests { get; } = new();

    /// <summary>
    /// Matches by path suffix, so "/orders" selects any path ending in it.
    /// </summary>
    public IEnumerable<JsonNode> Bodies(string path) => Requests.Where(r => r.Path.EndsWith(path)).Select(r => r.Body);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Every captured request needs a JSON body: with no content this line throws, and a body
        // that is not JSON makes JsonNode.Parse throw.
        var body = await request.Content!.ReadAsStringAsync(ct);
        request.Headers.TryGetValues("X-FenlaTro-Site", out var sites);
        // Sends can overlap, so adds are taken one at a time; Single throws if the site header
        // appears twice.
        lock (Requests)
            Requests.Add((request.RequestUri!.AbsolutePath, sites?.Single(), JsonNode.Parse(body)));
        // With no inner factory, every request gets the fixed status and the body {}.
        if (inner is null)
            return new HttpResponseMessage(status) { Content = new StringContent("{}") };
        // The inner handler is created on the first forwarded request and then reused, since
        // DelegatingHandler refuses a new InnerHandler once it has sent.
        InnerHandler ??= inner();
        return await base.SendAsync(request, ct);
    }
}
