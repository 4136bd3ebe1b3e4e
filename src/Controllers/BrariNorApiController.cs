/*
 * Serves the endpoints the chatbot service calls: a status report, a single-order lookup and a
 * listing of recent orders. Each action first resolves the connection for the current store
 * through ConnectionResolver. The two POST actions read the raw body once, cap its size, and check
 * the timestamp and signature headers against the connection's API key before any JSON is parsed.
 * Order lookup is also throttled per store by a minute-based counter in a static dictionary shared
 * by all requests. Every action catches its own exceptions, logs them through SafeLogAsync and
 * answers with a generic 500 JSON body.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Primitives;
using Nop.Core;
using Nop.Plugin.Misc.BrariNor.Services;
using Nop.Services.Logging;

namespace Nop.Plugin.Misc.BrariNor.Controllers
{
    /// <summary>
    /// Connector API called by the chatbot service. Order routes are capability-gated and
    /// HMAC-verified with a timestamped signature.
    /// </summary>
    [IgnoreAntiforgeryToken]
    public class BrariNorApiController : Controller
    {
        /// <summary>
        /// Maps store id to the current Unix minute and the number of lookups seen in it. It is
        /// static so counts persist across requests, since controller instances do not.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, (long Minute, int Count)> RateBuckets
            = new System.Collections.Concurrent.ConcurrentDictionary<int, (long, int)>();

        private readonly ConnectionResolver _connections;
        private readonly IStoreContext _storeContext;
        private readonly OrderLookupService _orderLookupService;
        private readonly OrderAttributionService _orderAttribution;
        private readonly ILogger _logger;

        public BrariNorApiController(ConnectionResolver connections, IStoreContext storeContext,
            OrderLookupService orderLookupService, OrderAttributionService orderAttribution, ILogger logger)
        {
            _connections = connections;
            _storeContext = storeContext;
            _orderLookupService = orderLookupService;
            _orderAttribution = orderAttribution;
            _logger = logger;
        }

        /// <summary>
        /// Status needs no signature and reports connection state. Settings-derived fields read as
        /// null or false whenever the connection is not configured.
        /// </summary>
        [HttpGet]
        public async Task<IActionResult> Status()
        {
            try
            {
                var store = await _storeContext.GetCurrentStoreAsync();
                var conn = await _connections.GetForStoreAsync(store);
                return Json(new
                {
                    success = true,
                    platform = "nopcommerce",
                    pluginVersion = BrariNorDefaults.PluginVersion,
                    platformApiVersion = "4.60.6",
                    configured = conn.IsConfigured,
                    chatbot = conn.IsConfigured ? conn.Settings.ChatbotSlug : null,
                    orderLookupEnabled = conn.IsConfigured && conn.Settings.OrderLookupEnabled,
                    productSyncEnabled = conn.IsConfigured && conn.Settings.ProductSyncEnabled,
                    attributionEnabled = conn.IsConfigured,
                    queueDepth = SyncState.PendingCount,
                    attributionPending = OrderAttributionService.PendingCount,
                });
            }
            catch (Exception ex)
            {
                await SafeLogAsync("BrariNor: status endpoint failed", ex);
                return StatusCode(500, new { success = false, error = "error" });
            }
        }

        [HttpPost]
        public async Task<IActionResult> OrderLookup()
        {
            try
            {
                var store = await _storeContext.GetCurrentStoreAsync();
                var conn = await _connections.GetForStoreAsync(store);
                if (!conn.IsConfigured || !conn.Settings.OrderLookupEnabled)
                    return StatusCode(403, new { success = false, error = "capability_disabled" });

                // Calls at 12:00:10 and 12:00:50 share minute M and count 1 then 2. A call at
                // 12:01:05 falls in M+1 and restarts the count at 1. Once the count exceeds
                // OrderLookupsPerMinute, the caller gets 429 until the minute changes.
                var minute = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
                var bucket = RateBuckets.AddOrUpdate(store.Id,
                    _ => (minute, 1),
                    (_, prev) => prev.Minute == minute ? (minute, prev.Count + 1) : (minute, 1));
                if (bucket.Count > BrariNorDefaults.OrderLookupsPerMinute)
                    return StatusCode(429, new { success = false, error = "rate_limited" });

                // The body is kept as the exact string so the signature is verified over the same
                // text that is later parsed. The size limit is checked only after the full read.
                string rawBody;
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                    rawBody = await reader.ReadToEndAsync();
                if (rawBody.Length > 4096)
                    return StatusCode(413, new { success = false, error = "too_large" });

                string timestamp = Request.Headers["X-FenlaTro-Timestamp"].ToString();
                string signature = Request.Headers["X-FenlaTro-Signature"].ToString();
                // The timestamp has to parse as Unix seconds within MaxSignatureSkewSeconds of now
                // in either direction: with skew S, a timestamp T passes while now lies between
                // T−S and T+S. Bad time and bad signature give the same 401.
                bool timestampOk = long.TryParse(timestamp, out var ts)
                    && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) <= BrariNorDefaults.MaxSignatureSkewSeconds;
                if (!timestampOk || !WebhookClient.VerifySignature(conn.Settings.ApiKey, timestamp, rawBody, signature))
                    return StatusCode(401, new { success = false, error = "unauthorized" });

                // order_number is accepted as a JSON number, taken as its raw text (1042 becomes
                // "1042"), or as a string. include_invoice counts only when it is the literal
                // true, and zip only when it is a string.
                string orderNumber = null, email = null, zip = null;
                bool wantInvoice = false;
                try
                {
                    using var doc = JsonDocument.Parse(rawBody);
                    if (doc.RootElement.TryGetProperty("order_number", out var on))
                        orderNumber = on.ValueKind == JsonValueKind.Number ? on.GetRawText() : on.GetString();
                    if (doc.RootElement.TryGetProperty("email", out var em)) email = em.GetString();
                    if (doc.RootElement.TryGetProperty("include_invoice", out var inv))
                        wantInvoice = inv.ValueKind == JsonValueKind.True;
                    if (doc.RootElement.TryGetProperty("zip", out var zp) && zp.ValueKind == JsonValueKind.String)
                        zip = zp.GetString();
                }
                catch (JsonException)
                {
                    return StatusCode(422, new { success = false, error = "invalid_json" });
                }

                // Lookups are scoped to the connection's store id when it is positive, otherwise
                // to the store serving the request.
                int storeScope = conn.StoreId > 0 ? conn.StoreId : store.Id;

                // Without an order number, a ZIP/postal code is used for the lookup instead.
                var byZip = string.IsNullOrWhiteSpace(orderNumber) && !string.IsNullOrWhiteSpace(zip);
                var order = byZip
                    ? await _orderLookupService.LookupByZipAsync(zip, email, storeScope)
                    : await _orderLookupService.LookupAsync(orderNumber, email, storeScope);
                // A miss answers 404 with backfillQueue set.
                if (order is null)
                    return StatusCode(404, new { success = false, error = "not_found", backfillQueue = true });

                // On the ZIP path the found order's number replaces the empty one, so the invoice
                // request below has a number to look up.
                if (byZip) orderNumber = order.number;

                string invoicePdfBase64 = null;
                if (wantInvoice)
                {
                    var pdfBytes = await _orderLookupService.InvoicePdfAsync(orderNumber, email, storeScope);
                    // Invoices of 6 MiB (6,291,456 bytes) or more are left out, as is a null
                    // result; the order itself is still returned, with invoicePdfBase64 null.
                    if (pdfBytes is not null && pdfBytes.Length < 6 * 1024 * 1024)
                        invoicePdfBase64 = Convert.ToBase64String(pdfBytes);
                }

                return Json(new { success = true, order, invoicePdfBase64 });
            }
            catch (Exception ex)
            {
                await SafeLogAsync("BrariNor: order lookup failed", ex);
                return StatusCode(500, new { success = false, error = "error" });
            }
        }

        [HttpPost]
        public async Task<IActionResult> OrdersSince()
        {
            try
            {
                var store = await _storeContext.GetCurrentStoreAsync();
                var conn = await _connections.GetForStoreAsync(store);
                if (!conn.IsConfigured)
                    return StatusCode(403, new { success = false, error = "not_connected" });

                string rawBody;
                using (var reader = new StreamReader(Request.Body, Encoding.UTF8))
                    rawBody = await reader.ReadToEndAsync();
                if (rawBody.Length > 1024)
                    return StatusCode(413, new { success = false, error = "too_large" });

                var timestamp = Request.Headers["X-FenlaTro-Timestamp"].ToString();
                var signature = Request.Headers["X-FenlaTro-Signature"].ToString();
                var timestampOk = long.TryParse(timestamp, out var ts)
                    && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - ts) <= BrariNorDefaults.MaxSignatureSkewSeconds;
                if (!timestampOk || !WebhookClient.VerifySignature(conn.Settings.ApiKey, timestamp, rawBody, signature))
                    return StatusCode(401, new { success = false, error = "unauthorized" });

                // Defaults are the last two days and 500 rows. A since value that is not a
                // parseable date string leaves the default in place instead of failing.
                var since = DateTime.UtcNow.AddDays(-2);
                int limit = 500;
                try
                {
                    using var doc = JsonDocument.Parse(rawBody);
                    if (doc.RootElement.TryGetProperty("since", out var s) && s.ValueKind == JsonValueKind.String
                        && DateTimeOffset.TryParse(s.GetString(), out var sinceDto))
                        since = sinceDto.UtcDateTime;
                    if (doc.RootElement.TryGetProperty("limit", out var l) && l.ValueKind == JsonValueKind.Number)
                        limit = l.GetInt32();
                }
                catch (JsonException)
                {
                    return StatusCode(422, new { success = false, error = "invalid_json" });
                }
                // Any start earlier than 90 days ago is raised to exactly 90 days ago, so a since
                // of several years back still returns only the last 90 days.
                if (since < DateTime.UtcNow.AddDays(-90)) since = DateTime.UtcNow.AddDays(-90);

                // When the connection has no positive store id, 0 is passed instead of the current
                // store's id.
                var rows = await _orderAttribution.OrdersSinceAsync(conn.StoreId > 0 ? conn.StoreId : 0, since, limit);
                return Json(new { success = true, orders = rows });
            }
            catch (Exception ex)
            {
                await SafeLogAsync("BrariNor: orders-since failed", ex);
                return StatusCode(500, new { success = false, error = "error" });
            }
        }

        /// <summary>
        /// Logger failures are swallowed so the caller can still return its 500 response.
        /// </summary>
        private async Task SafeLogAsync(string message, Exception ex)
        {
            try { await _logger.ErrorAsync(message, ex); } catch { }
        }
    }
}
