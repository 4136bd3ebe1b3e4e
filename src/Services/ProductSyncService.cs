using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Plugin.Misc.BrariNor.Domain;
using Nop.Services.Catalog;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;

namespace Nop.Plugin.Misc.BrariNor.Services;

/// <summary>
/// Serialises nopCommerce products and pushes them to each configured connection.
///
/// Entry points:
///   - RunTickAsync()        → one call of the scheduled "BrariNor synchronization" task. Drains the
///                             dirty/deleted id queues plus an UpdatedOnUtc delta sweep, continues
///                             a pending full sync and sends heartbeats when they are due.
///   - RunFullSyncAsync()    → resumable full catalogue push. Walks pages from a persisted
///                             cursor (BrariNorSettings.FullSyncNextPage) until done or the
///                             time budget is spent.
///   - StartFullSyncAsync()  → resets the cursor and runs the first pass.
///
/// Every push is signed with the connection's own key and carries the shop metadata.
/// </summary>
public class ProductSyncService
{
    private const int BatchSize = BrariNorDefaults.SyncBatchSize;

    private readonly WebhookClient _webhookClient;
    private readonly ISettingService _settingService;
    private readonly ConnectionResolver _connections;
    private readonly IProductService _productService;
    private readonly IRepository<Product> _productRepository;
    private readonly ICategoryService _categoryService;
    private readonly IManufacturerService _manufacturerService;
    private readonly IProductTagService _productTagService;
    private readonly IPictureService _pictureService;
    private readonly IUrlRecordService _urlRecordService;
    private readonly IStoreMappingService _storeMappingService;
    private readonly ICurrencyService _currencyService;
    private readonly CurrencySettings _currencySettings;
    private readonly ILogger _logger;

    public ProductSyncService(WebhookClient webhookClient,
        ISettingService settingService,
        ConnectionResolver connections,
        IProductService productService,
        IRepository<Product> productRepository,
        ICategoryService categoryService,
        IManufacturerService manufacturerService,
        IProductTagService productTagService,
        IPictureService pictureService,
        IUrlRecordService urlRecordService,
        IStoreMappingService storeMappingService,
        ICurrencyService currencyService,
        CurrencySettings currencySettings,
        ILogger logger)
    {
        _webhookClient = webhookClient;
        _settingService = settingService;
        _connections = connections;
        _productService = productService;
        _productRepository = productRepository;
        _categoryService = categoryService;
        _manufacturerService = manufacturerService;
        _productTagService = productTagService;
        _pictureService = pictureService;
        _urlRecordService = urlRecordService;
        _storeMappingService = storeMappingService;
        _currencyService = currencyService;
        _currencySettings = currencySettings;
        _logger = logger;
    }

    // ------------------------------------------------------------------
    // Incremental sync — runs on every tick of the "BrariNor synchronization" task.
    //
    // Sweeps into one push, per connection:
    //   1. Changes   — product ids queued in SyncState.
    //   2. Creations / out-of-band edits — any product whose UpdatedOnUtc is newer than the
    //                  durable high-water mark (DeltaWatermarkUtc).
    //   3. Deletions — queued deleted ids, pushed as an explicit `deletes` list.
    //
    // A failed push requeues what was drained.
    // ------------------------------------------------------------------
    public async Task<SyncReport> RunTickAsync(CancellationToken ct)
    {
        var report = new SyncReport();

        var global = await _settingService.LoadSettingAsync<BrariNorSettings>();
        var conns = (await _connections.GetConnectionsAsync()).Where(c => c.IsConfigured).ToList();
        if (conns.Count == 0)
            return report;

        var tickStartedUtc = DateTime.UtcNow;
        var sweptToUtc = tickStartedUtc;

        // Drain BEFORE the DB sweep: anything that changes after this point lands in the next tick.
        var dirty = SyncState.DrainDirty();
        var deleted = SyncState.DrainDeleted();

        try
        {
            var watermark = global.DeltaWatermarkUtc;
            if (watermark.HasValue)
            {
                var since = watermark.Value;
                // Capped at 500 rows per tick. A capped sweep moves the watermark only to the last
                // time before its final row's, so the rows left, and any sharing that time, come next.
                var recent = _productRepository.Table
                    .Where(p => p.UpdatedOnUtc > since)
                    .OrderBy(p => p.UpdatedOnUtc)
                    .Select(p => new { p.Id, p.Deleted, p.UpdatedOnUtc })
                    .Take(500).ToList();
                if (recent.Count == 500)
                    sweptToUtc = recent.LastOrDefault(r => r.UpdatedOnUtc < recent[^1].UpdatedOnUtc)?.UpdatedOnUtc ?? recent[^1].UpdatedOnUtc;
                foreach (var row in recent)
                {
                    if (row.Deleted)
                        deleted.Add(row.Id);   // already-soft-deleted: push as an explicit delete
                    else
                        dirty.Add(row.Id);     // created / edited since the watermark
                }
            }
        }
        catch (Exception ex)
        {
            await LogErrorAsync("BrariNor: delta sweep failed", ex);
        }

        // A product that is both edited and deleted is sent only as a delete; duplicates from the
        // queue and the sweep collapse to one entry each.
        dirty = dirty.Where(id => !deleted.Contains(id)).Distinct().ToList();
        deleted = deleted.Distinct().ToList();
        var anyFailure = false;

        if (dirty.Count > 0 || deleted.Count > 0)
        {
            // Load every dirty product in a single round trip rather than one GetById per id.
            var products = dirty.Count > 0
                ? await _productService.GetProductsByIdsAsync(dirty.ToArray())
                : new List<Product>();

            foreach (var conn in conns)
            {
                if (!conn.Settings.ProductSyncEnabled)
                    continue;

                // Per connection: keep only live products that are visible in this connection's store.
                var forConn = new List<Product>();
                foreach (var p in products)
                {
                    if (p.Deleted)
                    {
                        // Soft-deleted rows in the dirty queue are routed to deletes rather than dropped.
                        deleted.Add(p.Id);
                        continue;
                    }
                    // A store id of 0 means the connection is not tied to one store, so the
                    // store-mapping check is skipped.
                    if (conn.StoreId > 0 && !await _storeMappingService.AuthorizeAsync(p, conn.StoreId))
                        continue;
                    forConn.Add(p);
                }

                // Deletes go to every connection that has product sync on, whatever its store, and
                // the list grows as soft-deleted dirty products are found.
                var r = await PushAsync(conn, forConn, deleted.Distinct().ToList(), ct);
                report.Pushed += r.Pushed;
                report.Deleted += r.Deleted;
                report.Failed += r.Failed;
                if (r.Failed > 0) anyFailure = true;
            }

            // Requeues everything drained if any connection failed, so connections that succeeded
            // get the same ids again next tick.
            if (anyFailure)
                SyncState.Requeue(dirty, deleted);
        }

        // Continue a pending full catalogue pass, bounded to half the task interval.
        var tickPushed = report.Pushed;
        if (global.FullSyncNextPage >= 0)
        {
            // The budget is half the task's interval in seconds, so a resumed full pass leaves room
            // in the tick for heartbeats and state saving.
            var full = await RunFullSyncAsync(TimeSpan.FromSeconds(BrariNorDefaults.SyncTask.Seconds / 2), ct);
            report.Pushed += full.Pushed;
            report.Failed += full.Failed;
            report.FullSyncPending = full.FullSyncPending;
        }

        if (!global.LastHeartbeatUtc.HasValue || DateTime.UtcNow - global.LastHeartbeatUtc.Value > BrariNorDefaults.HeartbeatInterval)
        {
            foreach (var conn in conns)
                await HeartbeatAsync(conn, ct);
        }

        await SaveStateAsync(s =>
        {
            if (!anyFailure)
            {
                // The watermark moves to the tick start (or where a capped sweep stopped), not to
                // now, so rows edited while this tick was running are swept again next time.
                s.DeltaWatermarkUtc = sweptToUtc;
            }
            else if (s.DeltaWatermarkUtc == null)
            {
                // First tick failed: still set the watermark so later ticks sweep from here.
                s.DeltaWatermarkUtc = tickStartedUtc;
            }
            if (report.Pushed > 0 || report.Deleted > 0)
            {
                s.LastSyncUtc = DateTime.UtcNow;
                // A resumed full pass has already counted its own pushes.
                s.ProductsSynced += tickPushed; // cumulative count of items pushed up
            }
        });
        if (global.LogSyncMessages && (report.Pushed > 0 || report.Deleted > 0 || report.Failed > 0))
            await LogInfoAsync("BrariNor: sync tick " + report);

        return report;
    }

    // ------------------------------------------------------------------
    // Resumable full catalogue push, driven by a page cursor + time budget.
    //
    // Each call pushes pages starting from the persisted cursor until the catalogue is
    // exhausted or the budget is spent, and persists the next page before returning; the
    // next scheduled tick resumes from there.
    // ------------------------------------------------------------------
    public async Task<SyncReport> RunFullSyncAsync(TimeSpan budget, CancellationToken ct)
    {
        var report = new SyncReport();
        // Only one full pass may run at a time; the caller sees it as still pending and no cursor
        // is touched.
        if (!SyncState.TryBeginFullSync())
        {
            report.FullSyncPending = true;   // a pass is already running
            report.Error = "already_running";
            return report;
        }
        try
        {
            var global = await _settingService.LoadSettingAsync<BrariNorSettings>();
            var conns = (await _connections.GetConnectionsAsync()).Where(c => c.IsConfigured && c.Settings.ProductSyncEnabled).ToList();
            if (conns.Count == 0)
            {
                // Nothing to push: clear the pending cursor.
                await SaveStateAsync(s => s.FullSyncNextPage = -1);
                return report;
            }

            // A cursor of -1 means no pass is pending; clamping to 0 lets a direct call start from
            // the first page.
            var page = Math.Max(0, global.FullSyncNextPage);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var done = false;

            while (!done && !ct.IsCancellationRequested)
            {
                var allExhausted = true;
                foreach (var conn in conns)
                {
                    // Each connection pages its own store's catalogue, so page counts differ; the
                    // loop ends only when every connection has reached its last page.
                    var paged = await _productService.SearchProductsAsync(pageIndex: page, pageSize: BatchSize,
                        storeId: conn.StoreId, showHidden: true);
                    if (paged.Count > 0)
                    {
                        var r = await PushAsync(conn, paged.ToList(), null, ct);
                        report.Pushed += r.Pushed;
                        report.Failed += r.Failed;
                    }

                    // With 120 products and page size 50, TotalPages is 3, so page 2 is the last
                    // and only pages 0 and 1 leave the pass unfinished.
                    if (page < paged.TotalPages - 1)
                        allExhausted = false;
                }
                if (allExhausted) { done = true; break; }

                page++;
                // The budget is checked after a whole page for all connections, so a pass can
                // overrun it by one page's worth of pushes.
                if (sw.Elapsed > budget)
                    break;
            }

            // The cursor points at the next unpushed page; -1 marks the pass complete and stops
            // later ticks from resuming it.
            var nextPage = done ? -1 : page;
            report.FullSyncPending = !done;
            await SaveStateAsync(s =>
            {
                s.FullSyncNextPage = nextPage;
                if (report.Pushed > 0)
                {
                    s.LastSyncUtc = DateTime.UtcNow;
                    s.ProductsSynced += report.Pushed; // cumulative count of items pushed up
                }
                if (done)
                {
                    s.LastFullSyncUtc = DateTime.UtcNow;
                    // A completed pass moves the watermark to now, so the next delta sweep skips
                    // everything this pass already sent.
                    s.DeltaWatermarkUtc = DateTime.UtcNow; // full pass caught everything up to now
                }
            });
            if (global.LogSyncMessages || done)
                await LogInfoAsync("BrariNor: full sync " + (done ? "completed" : $"paused at page {page}") + " — " + report);
        }
        catch (Exception ex)
        {
            // On an exception the cursor is not saved, so the next tick restarts from the last
            // persisted page and may resend some pages.
            report.Error = ex.Message;
            await LogErrorAsync("BrariNor: full sync failed", ex);
        }
        finally
        {
            // Always releases the single-pass guard, even after an error, so a later call can run.
            SyncState.EndFullSync();
        }

        return report;
    }

    // Reset the resume cursor and immediately run the first pass; ticks continue from
    // where this leaves off.
    public async Task<SyncReport> StartFullSyncAsync(TimeSpan budget, CancellationToken ct)
    {
        // Setting the cursor to 0 before the run means a pass that fails early still gets resumed
        // by the next tick.
        await SaveStateAsync(s => s.FullSyncNextPage = 0);
        return await RunFullSyncAsync(budget, ct);
    }

    // ------------------------------------------------------------------
    // Liveness beacon for one connection: shop metadata plus the pending sync queue depth.
    // ------------------------------------------------------------------
    public async Task<WebhookResult> HeartbeatAsync(Connection conn, CancellationToken ct)
    {
        var result = await _webhookClient.PostSignedAsync(
            conn.ApiBase + BrariNorDefaults.HeartbeatEndpoint,
            new { store = await BuildShopMetaAsync(conn), queueDepth = SyncState.PendingCount },
            conn.Settings.ApiKey, ct);

        await SaveStateAsync(s =>
        {
            // The heartbeat time is stored only on success, so a failed heartbeat is retried on
            // the next tick.
            if (result.Ok)
                s.LastHeartbeatUtc = DateTime.UtcNow;
            else
            {
                s.LastError = "heartbeat: " + result.Error;
                s.LastErrorUtc = DateTime.UtcNow;
            }
        });

        return result;
    }

    // ------------------------------------------------------------------
    // Build + POST one signed request per batch of BatchSize products. The deletes list
    // rides on the first batch only.
    // ------------------------------------------------------------------
    private async Task<SyncReport> PushAsync(Connection conn, IList<Product> products, IList<int>? deletedIds, CancellationToken ct)
    {
        var report = new SyncReport();
        var url = conn.ApiBase + BrariNorDefaults.ProductsEndpoint;
        var shop = await BuildShopMetaAsync(conn);

        var batches = new List<List<Product>>();
        for (var i = 0; i < products.Count; i += BatchSize)
            batches.Add(products.Skip(i).Take(BatchSize).ToList());

        // No products to send but we may have deletions: still push one (empty-batch) request.
        if (batches.Count == 0)
            batches.Add(new List<Product>());

        for (var b = 0; b < batches.Count; b++)
        {
            if (ct.IsCancellationRequested)
            {
                // Batches not sent because of cancellation count as failed, deletes of the first
                // batch included, so callers requeue or report them.
                report.Failed += batches.Skip(b).Sum(x => x.Count) + (b == 0 ? deletedIds?.Count ?? 0 : 0);
                break;
            }

            var batch = batches[b];
            var serialized = new List<object>(batch.Count);
            foreach (var p in batch)
            {
                try
                {
                    serialized.Add(await SerializeProductAsync(p, conn.Store));
                }
                catch (Exception ex)
                {
                    report.Failed++;
                    await LogErrorAsync($"BrariNor: could not serialise product #{p.Id}", ex);
                }
            }

            // Deletions ride along on the first batch only.
            IList<int>? deletes = (b == 0 && deletedIds is { Count: > 0 }) ? deletedIds : null;
            // A batch whose products all failed to serialise and carries no deletes is skipped
            // without a request.
            if (serialized.Count == 0 && deletes == null)
                continue;
            var result = await _webhookClient.PostSignedAsync(url,
                new { shop, products = serialized, deletes }, conn.Settings.ApiKey, ct);

            if (result.Ok)
            {
                report.Pushed += serialized.Count;
                report.Deleted += deletes?.Count ?? 0;
            }
            else
            {
                // Unsent deletes count as failed too, so a deletes-only push is requeued.
                report.Failed += serialized.Count + (deletes?.Count ?? 0);
                await SaveStateAsync(s =>
                {
                    s.LastError = "products: " + result.Error;
                    s.LastErrorUtc = DateTime.UtcNow;
                });
                // 401/403 means the connection's credentials are wrong — retrying the remaining
                // batches would only repeat the same failure. Stop now.
                if (result.StatusCode == 401 || result.StatusCode == 403)
                {
                    report.Failed += batches.Skip(b + 1).Sum(x => x.Count);
                    break;
                }
            }
        }

        return report;
    }

    // Shop-level metadata sent alongside the products and with the heartbeat.
    private async Task<object> BuildShopMetaAsync(Connection conn)
    {
        Currency? currency = null;
        // The currency is optional metadata; a lookup failure leaves it null rather than failing
        // the push or heartbeat.
        try { currency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId); } catch { }
        return new
        {
            url = conn.Store?.Url?.TrimEnd('/'),
            name = conn.Store?.Name,
            currency = currency?.CurrencyCode,   // primary store currency, e.g. "EUR"
            platform = "4.60.6",
            pluginVersion = BrariNorDefaults.PluginVersion,
            storeId = conn.StoreId,
        };
    }

    // Serialises one product for the connection's store.
    private async Task<object> SerializeProductAsync(Product p, Store? store)
    {
        var storeUrl = (store?.Url ?? string.Empty).TrimEnd('/');
        var slug = await _urlRecordService.GetSeNameAsync(p, returnDefaultValue: true, ensureTwoPublishedLanguages: true);
        var categoryNames = new List<string>();
        foreach (var pc in await _categoryService.GetProductCategoriesByProductIdAsync(p.Id, true))
        {
            var c = await _categoryService.GetCategoryByIdAsync(pc.CategoryId);
            if (c != null && !c.Deleted)
                categoryNames.Add(c.Name);
        }

        string? manufacturerName = null;
        var manufacturers = await _manufacturerService.GetProductManufacturersByProductIdAsync(p.Id, true);
        if (manufacturers != null && manufacturers.Count > 0)
        {
            var m = await _manufacturerService.GetManufacturerByIdAsync(manufacturers[0].ManufacturerId);
            manufacturerName = m?.Name;
        }

        var tags = await _productTagService.GetAllProductTagsByProductIdAsync(p.Id);
        var tagNames = tags?.Select(t => t.Name).ToList() ?? new List<string>();

        string? imageUrl = null, imageAlt = null;
        var pictures = await _pictureService.GetPicturesByProductIdAsync(p.Id, 1);
        if (pictures?.Count > 0)
        {
            // 600px thumbnail; storeUrl + '/' forces an absolute URL.
            imageUrl = await _pictureService.GetPictureUrlAsync(pictures[0].Id, 600, true, storeUrl + "/");
            imageAlt = pictures[0].AltAttribute;
        }

        var visible = p.Published && !p.Deleted;
        // Unmanaged stock counts as available, and so does a managed product that allows backorders.
        var inStock = visible && (p.ManageInventoryMethod == ManageInventoryMethod.DontManageStock
                                  || p.StockQuantity > 0
                                  || (p.ManageInventoryMethod == ManageInventoryMethod.ManageStock
                                      && p.BackorderMode != BackorderMode.NoBackorders));

        var desc = StripHtml(p.ShortDescription);
        var fullDescription = StripHtml(p.FullDescription);
        // Short and full descriptions are joined and cut to 4000 characters; either one alone is
        // used when the other is empty.
        if (!string.IsNullOrEmpty(fullDescription))
            desc = string.IsNullOrEmpty(desc) ? Cap(fullDescription, 4000) : Cap(desc + " " + fullDescription, 4000);

        return new
        {
            id = p.Id,
            seName = slug,
            name = p.Name,
            description = desc,
            productType = p.ProductType.ToString(),
            categoryNames,
            tagNames,
            manufacturerName,
            sku = p.Sku,
            price = p.CallForPrice ? (double?)null : (double)p.Price,
            finalPrice = p.CallForPrice ? (double?)null : (double)p.Price,
            // Comparison price (Product.OldPrice); null when unset.
            oldPrice = p.OldPrice > 0 ? (double?)p.OldPrice : null,
            onSale = p.OldPrice > p.Price,
            callForPrice = p.CallForPrice,
            imageUrl,
            imageAlt,
            url = string.IsNullOrEmpty(slug) ? null : storeUrl + "/" + slug,
            stockStatus = inStock ? "instock" : "outofstock",
            stockQuantity = p.StockQuantity,
            status = visible && p.VisibleIndividually ? "publish" : "draft",
        };
    }

    // ------------------------------------------------------------------
    // Small helpers
    // ------------------------------------------------------------------
    private async Task SaveStateAsync(Action<BrariNorSettings> mutate)
    {
        try
        {
            // Always write to the GLOBAL row (store 0), not the active store.
            var fresh = await _settingService.LoadSettingAsync<BrariNorSettings>(storeId: 0);
            mutate(fresh);
            // Only state fields are written back, so admin-edited settings in the same object are
            // never overwritten here.
            await _settingService.SaveSettingAsync(fresh, x => x.LastSyncUtc, 0, false);
            await _settingService.SaveSettingAsync(fresh, x => x.LastFullSyncUtc, 0, false);
            await _settingService.SaveSettingAsync(fresh, x => x.LastHeartbeatUtc, 0, false);
            await _settingService.SaveSettingAsync(fresh, x => x.LastErrorUtc, 0, false);
            await _settingService.SaveSettingAsync(fresh, x => x.LastError, 0, false);
            await _settingService.SaveSettingAsync(fresh, x => x.ProductsSynced, 0, false);
            await _settingService.SaveSettingAsync(fresh, x => x.FullSyncNextPage, 0, false);
            // Only the last save clears the cache, so all eight values become visible together
            // with a single cache flush.
            await _settingService.SaveSettingAsync(fresh, x => x.DeltaWatermarkUtc, 0, clearCache: true);
        }
        catch (Exception ex)
        {
            await LogErrorAsync("BrariNor: could not persist sync state", ex);
        }
    }

    private async Task LogErrorAsync(string message, Exception ex)
    {
        // Logging failures are swallowed so a broken logger cannot abort a sync or hide the first
        // error.
        try { await _logger.ErrorAsync(message, ex); } catch { }
    }

    private async Task LogInfoAsync(string message)
    {
        try { await _logger.InformationAsync(message); } catch { }
    }

    private static string? StripHtml(string? html)
    {
        if (string.IsNullOrEmpty(html)) return null;
        // Tags become spaces so words on either side of a tag stay apart; whitespace is then
        // collapsed.
        var txt = Regex.Replace(html, @"<[^>]+>", " ");
        txt = System.Net.WebUtility.HtmlDecode(txt);
        txt = Regex.Replace(txt, @"\s+", " ").Trim();
        // Text that is only markup or whitespace comes back as null rather than an empty string.
        return txt.Length == 0 ? null : txt;
    }

    private static string? Cap(string? s, int max) => s != null && s.Length > max ? s[..max] : s;
}
