// Stands in for the BrariNor service that the plugin talks to: one-time pair codes, the pair
// exchange, the signed products / heartbeat / orders endpoints, a read-only view of what each key
// was sent, and the storefront widget script. Written from the plugin's calls; all in memory.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"]?.Split(';')[0] ?? "http://127.0.0.1:5090");
builder.Services.AddSingleton<BrariNorAccounts>();
var app = builder.Build();

app.MapGet("/", () => Results.Content(
    "<h1>BrariNor (local replacement)</h1><p><a href=\"/pair-code\">Generate pair code</a> | <a href=\"/api/v1/state\">What stores pushed</a></p>",
    "text/html"));

// Stands in for "Generate pair code" in the BrariNor app.
app.MapGet("/pair-code", (BrariNorAccounts accounts) => Results.Content(
    $"<p>Pair code, valid 30 minutes, one use: <code id=\"pair-code\">{accounts.NewPairCode()}</code></p>", "text/html"));

app.MapPost("/api/v1/nopcommerce/pair", async (HttpRequest request, BrariNorAccounts accounts) =>
{
    var body = await ReadJsonAsync(request);
    var account = accounts.Pair((string)body?["pair_code"], (string)body?["shop_name"], (string)body?["site_url"]);
    return account is null
        ? Results.BadRequest(new { error = "invalid_pair_code" })
        : Results.Json(new { api_key = account.ApiKey, chatbot_id = account.ChatbotId, chatbot_name = account.ChatbotName });
});

app.MapPost("/api/v1/nopcommerce/{endpoint}", async (string endpoint, HttpRequest request, BrariNorAccounts accounts) =>
{
    using var reader = new StreamReader(request.Body, Encoding.UTF8);
    var raw = await reader.ReadToEndAsync();
    var account = accounts.Verify(request.Headers["X-FenlaTro-Site"], request.Headers["X-FenlaTro-Timestamp"], request.Headers["X-FenlaTro-Signature"], raw);
    if (account is null)
        return Results.Unauthorized();

    var body = JsonNode.Parse(raw);
    lock (account)
    {
        switch (endpoint)
        {
            case "products":
                account.Shop = body["shop"]?.DeepClone();
                foreach (var product in body["products"]?.AsArray() ?? new JsonArray())
                    account.Products[(int)product["id"]] = product.DeepClone();
                foreach (var id in body["deletes"]?.AsArray() ?? new JsonArray())
                    account.Products.Remove((int)id);
                return Results.Json(new { accepted = body["products"]?.AsArray().Count ?? 0, deleted = body["deletes"]?.AsArray().Count ?? 0 });
            case "heartbeat":
                account.Heartbeat = body.DeepClone();
                account.HeartbeatUtc = DateTime.UtcNow;
                return Results.Json(new { ok = true });
            case "orders":
                foreach (var order in body["orders"]?.AsArray() ?? new JsonArray())
                    account.Orders[(int)order["orderId"]] = order.DeepClone();
                return Results.Json(new { accepted = body["orders"]?.AsArray().Count ?? 0 });
            default:
                return Results.NotFound();
        }
    }
});

app.MapGet("/api/v1/state", (BrariNorAccounts accounts) => Results.Json(accounts.Snapshot()));

app.MapGet("/widget.js", () => Results.Content("""
    (function () {
      var script = document.currentScript;
      var box = document.createElement('div');
      box.id = 'brarinor-widget';
      box.textContent = 'Ask ' + ((script && script.dataset.chatbot) || 'our assistant');
      box.style.cssText = 'position:fixed;right:16px;bottom:16px;padding:10px 16px;border-radius:18px;background:#1f6feb;color:#fff;font:14px sans-serif';
      document.body.appendChild(box);
    })();
    """, "application/javascript"));

app.Run();

static async Task<JsonNode> ReadJsonAsync(HttpRequest request)
{
    try { return await JsonNode.ParseAsync(request.Body); }
    catch (System.Text.Json.JsonException) { return null; }
}

public class BrariNorAccount
{
    public string ApiKey { get; init; }
    public string ChatbotId { get; init; }
    public string ChatbotName { get; init; }
    public string SiteUrl { get; init; }
    public JsonNode Shop { get; set; }
    public SortedDictionary<int, JsonNode> Products { get; } = new();
    public JsonNode Heartbeat { get; set; }
    public DateTime? HeartbeatUtc { get; set; }
    public SortedDictionary<int, JsonNode> Orders { get; } = new();
}

/// <summary>Pair codes and the accounts that pairing created, keyed by site id (the SHA-256 hex of the API key).</summary>
public class BrariNorAccounts
{
    public static readonly TimeSpan PairCodeLifetime = TimeSpan.FromMinutes(30);
    private const int MaxSkewSeconds = 300;
    private readonly Dictionary<string, DateTime> _pairCodes = new();
    private readonly Dictionary<string, BrariNorAccount> _accounts = new();

    public string NewPairCode()
    {
        var code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8);
        lock (_pairCodes)
            _pairCodes[code] = DateTime.UtcNow + PairCodeLifetime;
        return code;
    }

    /// <summary>A known, unused, unexpired code gets a new account; any other code null.</summary>
    public BrariNorAccount Pair(string pairCode, string shopName, string siteUrl)
    {
        lock (_pairCodes)
        {
            if (pairCode is null || !_pairCodes.Remove(pairCode.Trim(), out var expiresUtc) || expiresUtc < DateTime.UtcNow)
                return null;
            var account = new BrariNorAccount
            {
                ApiKey = "bn_" + RandomNumberGenerator.GetHexString(32, lowercase: true),
                ChatbotId = "bot-" + RandomNumberGenerator.GetHexString(8, lowercase: true),
                ChatbotName = $"{(string.IsNullOrWhiteSpace(shopName) ? "Store" : shopName)} assistant",
                SiteUrl = siteUrl
            };
            _accounts[Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(account.ApiKey)))] = account;
            return account;
        }
    }

    /// <summary>
    /// The account of a site id whose signature, the HMAC-SHA256 hex of "{timestamp}.{body}" with
    /// the account's key, matches and whose timestamp is within 300 s; else null.
    /// </summary>
    public BrariNorAccount Verify(string site, string timestamp, string signature, string body)
    {
        BrariNorAccount account;
        lock (_pairCodes)
            account = site is null ? null : _accounts.GetValueOrDefault(site);
        if (account is null || signature is null || !long.TryParse(timestamp, out var seconds)
            || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - seconds) > MaxSkewSeconds)
            return null;
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(account.ApiKey), Encoding.UTF8.GetBytes(timestamp + "." + body));
        var given = Encoding.ASCII.GetBytes(signature.Trim().ToLowerInvariant());
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Convert.ToHexStringLower(expected)), given) ? account : null;
    }

    public object Snapshot()
    {
        lock (_pairCodes)
            return _accounts.Values.Select(a =>
            {
                lock (a)
                    return new
                    {
                        apiKey = a.ApiKey, chatbotId = a.ChatbotId, chatbotName = a.ChatbotName, siteUrl = a.SiteUrl, shop = a.Shop?.DeepClone(),
                        productCount = a.Products.Count, products = a.Products.Values.Select(p => p.DeepClone()).ToList(),
                        heartbeatUtc = a.HeartbeatUtc, heartbeat = a.Heartbeat?.DeepClone(), orders = a.Orders.Values.Select(o => o.DeepClone()).ToList()
                    };
            }).ToList();
    }
}
