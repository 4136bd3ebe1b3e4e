/*
 * Posts JSON to remote endpoints and reports the outcome as a WebhookResult instead of throwing.
 * The signed path computes an HMAC-SHA256 over "timestamp.body" keyed with the API key, and sends
 * it with the timestamp and a hashed site id as headers. VerifySignature repeats the same
 * computation to check a signature presented on an incoming body. SendAsync makes up to two
 * attempts per call, with retry rules that depend on the kind of failure.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Nop.Services.Logging;

namespace Nop.Plugin.Misc.BrariNor.Services;

/// <summary>
/// StatusCode stays 0 when no HTTP response arrived, as with the defaults of Failed.
/// </summary>
public sealed class WebhookResult
{
    public bool Ok { get; init; }
    public int StatusCode { get; init; }
    public string Body { get; init; }
    public string Error { get; init; }

    public static WebhookResult Failed(string error, int status = 0)
        => new WebhookResult { Ok = false, Error = error, StatusCode = status };
}

public class WebhookClient
{
    /// <summary>
    /// A null naming policy keeps C# property names exactly as declared in the JSON.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        PropertyNamingPolicy = null
    };

    readonly HttpClient _httpClient;
    readonly ILogger _logger;

    public WebhookClient(HttpClient httpClient, ILogger logger)
    {
        _httpClient = httpClient;
        _logger = logger;
    }

    public static string Serialize(object payload) => JsonSerializer.Serialize(payload, JsonOptions);

    public async Task<WebhookResult> PostSignedAsync(string url, object payload, string apiKey, CancellationToken ct = default)
    {
        // Without a key, nothing is sent and nothing is logged.
        if (string.IsNullOrWhiteSpace(apiKey))
            return WebhookResult.Failed("no_api_key");
        var body = Serialize(payload);
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        // The signed string is the exact body that is sent. For timestamp 1000 and body {"a":1},
        // the HMAC input is 1000.{"a":1}.
        var signature = ComputeHmacSha256Hex(apiKey, timestamp + "." + body);
        // The headers are added to every attempt's new request, and a retry carries the same
        // timestamp and signature, since both are computed once here.
        return await SendAsync(url, body, req =>
        {
            req.Headers.TryAddWithoutValidation("X-FenlaTro-Site", SiteId(apiKey));
            req.Headers.TryAddWithoutValidation("X-FenlaTro-Timestamp", timestamp);
            req.Headers.TryAddWithoutValidation("X-FenlaTro-Signature", signature);
        }, ct);
    }

    /// <summary>
    /// The site's public id, the SHA-256 hex of its key: requests and the storefront name the site
    /// by it, so the key itself never goes out.
    /// </summary>
    public static string SiteId(string apiKey) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey)));

    public Task<WebhookResult> PostAsync(string url, object payload, CancellationToken ct = default)
        => SendAsync(url, Serialize(payload), null, ct);

    async Task<WebhookResult> SendAsync(string url, string rawBody, Action<HttpRequestMessage> decorate, CancellationToken ct)
    {
        var last = WebhookResult.Failed("not_sent");
        var attempt = 1;
        // At most two attempts; the second runs only after a server error, a timeout or a network
        // exception.
        while (attempt <= 2)
        {
            try
            {
                // Builds a fresh request each attempt, because HttpClient refuses to send the same
                // HttpRequestMessage twice.
                using var req = new HttpRequestMessage(HttpMethod.Post, url);
                req.Content = new StringContent(rawBody, Encoding.UTF8, "application/json");
                req.Headers.TryAddWithoutValidation("User-Agent", "BrariNor-nopCommerce/" + BrariNorDefaults.PluginVersion);
                req.Headers.TryAddWithoutValidation("X-FenlaTro-Plugin-Version", BrariNorDefaults.PluginVersion);
                decorate?.Invoke(req);

                using var resp = await _httpClient.SendAsync(req, ct);
                // The body is read before the status check, so failed results also carry the
                // server's reply.
                var body = resp.Content == null ? string.Empty : await resp.Content.ReadAsStringAsync();
                var status = (int)resp.StatusCode;
                if (resp.IsSuccessStatusCode)
                    return new WebhookResult { Ok = true, StatusCode = status, Body = body };

                last = new WebhookResult { Ok = false, StatusCode = status, Body = body, Error = $"HTTP {status}" };
                // A 4xx is returned at once, with no retry and no warning logged.
                if (status >= 400 && status < 500)
                    return last;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return WebhookResult.Failed("cancelled");
            }
            catch (TaskCanceledException)
            {
                last = WebhookResult.Failed("timeout");
            }
            catch (HttpRequestException httpEx)
            {
                last = WebhookResult.Failed("network: " + httpEx.Message);
            }
            catch (Exception ex)
            {
                // An unexpected exception stops retrying and goes straight to the warning.
                last = WebhookResult.Failed(ex.GetType().Name + ": " + ex.Message);
                break;
            }

            // A 2-second pause happens only between attempts; cancelling it returns "cancelled"
            // without logging.
            if (attempt == 1)
            {
                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), ct);
                }
                catch (OperationCanceledException)
                {
                    return WebhookResult.Failed("cancelled");
                }
            }
            attempt++;
        }

        // A failure while logging is swallowed, so the caller still receives the result.
        try
        {
            await _logger.WarningAsync($"BrariNor: request to {url} failed ({last.Error}).");
        }
        catch
        {
        }
        return last;
    }

    public static bool VerifySignature(string apiKey, string timestamp, string rawBody, string presentedHex)
    {
        if (string.IsNullOrEmpty(apiKey) || string.IsNullOrEmpty(timestamp) || string.IsNullOrEmpty(presentedHex))
            return false;
        var expected = ComputeHmacSha256Hex(apiKey, timestamp + "." + rawBody);
        var a = Encoding.ASCII.GetBytes(expected);
        // The presented hex is trimmed and lowercased to match the lowercase "x2" form produced by
        // ComputeHmacSha256Hex; the comparison takes the same time however many bytes match.
        var b = Encoding.ASCII.GetBytes(presentedHex.Trim().ToLowerInvariant());
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }

    static string ComputeHmacSha256Hex(string key, string message)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(message));
        // A 32-byte hash becomes 64 lowercase hex characters.
        var sb = new StringBuilder(hash.Length * 2);
        foreach (var b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
