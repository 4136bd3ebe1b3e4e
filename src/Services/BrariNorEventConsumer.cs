/*
 * Turns catalog entity events into calls on SyncState. Product inserts and updates mark the
 * product dirty. Product deletions mark it deleted, and so do updates that carry the Deleted flag.
 * Picture, category, manufacturer and tag-mapping events mark the owning product dirty through its
 * ProductId. Category, manufacturer and tag mappings are consumed only on insert and delete. Every
 * handler runs synchronously inside Safe and returns an already completed task, so event
 * publishing never waits on it.
 */
using System;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Events;
using Nop.Services.Events;

namespace Nop.Plugin.Misc.BrariNor.Services;

/// <summary>
/// Reacts to catalog changes so the chatbot stays accurate: created, updated and deleted
/// products, plus picture/category/manufacturer/tag changes that touch a product without
/// firing a product-update event.
///
/// Everything is wrapped in Safe() — an event failure must never surface in the admin
/// catalog page.
/// </summary>
public class BrariNorEventConsumer :
    IConsumer<EntityInsertedEvent<Product>>, IConsumer<EntityUpdatedEvent<Product>>, IConsumer<EntityDeletedEvent<Product>>,
    IConsumer<EntityInsertedEvent<ProductPicture>>, IConsumer<EntityUpdatedEvent<ProductPicture>>, IConsumer<EntityDeletedEvent<ProductPicture>>,
    IConsumer<EntityInsertedEvent<ProductCategory>>, IConsumer<EntityDeletedEvent<ProductCategory>>,
    IConsumer<EntityInsertedEvent<ProductManufacturer>>, IConsumer<EntityDeletedEvent<ProductManufacturer>>,
    IConsumer<EntityInsertedEvent<ProductProductTagMapping>>, IConsumer<EntityDeletedEvent<ProductProductTagMapping>>
{
    /// <summary>
    /// A null event or entity falls back to id 0, which is then passed to MarkDirty as is.
    /// </summary>
    public Task HandleEventAsync(EntityInsertedEvent<Product> e) { Safe(() => SyncState.MarkDirty(e?.Entity?.Id ?? 0)); return Task.CompletedTask; }
    public Task HandleEventAsync(EntityUpdatedEvent<Product> e)
    {
        // A product flagged Deleted can arrive as an update rather than a delete, so the flag
        // decides between MarkDeleted and MarkDirty.
        Safe(() =>
        {
            var product = e?.Entity;
            // A missing entity is ignored here instead of being sent as id 0.
            if (product is null) return;
            if (product.Deleted) SyncState.MarkDeleted(product.Id);
            else SyncState.MarkDirty(product.Id);
        });
        return Task.CompletedTask;
    }
    public Task HandleEventAsync(EntityDeletedEvent<Product> e) { Safe(() => SyncState.MarkDeleted(e?.Entity?.Id ?? 0)); return Task.CompletedTask; }

    /// <summary>
    /// Picture events carry the picture mapping, so its ProductId is marked, not the mapping's own
    /// Id.
    /// </summary>
    public Task HandleEventAsync(EntityInsertedEvent<ProductPicture> e) { Safe(() => SyncState.MarkDirty(e?.Entity?.ProductId ?? 0)); return Task.CompletedTask; }
    public Task HandleEventAsync(EntityUpdatedEvent<ProductPicture> e) { Safe(() => SyncState.MarkDirty(e?.Entity?.ProductId ?? 0)); return Task.CompletedTask; }
    public Task HandleEventAsync(EntityDeletedEvent<ProductPicture> e) { Safe(() => SyncState.MarkDirty(e?.Entity?.ProductId ?? 0)); return Task.CompletedTask; }

    /// <summary>
    /// Category mapping events also mark the product through ProductId, because the product row
    /// itself does not change.
    /// </summary>
    public Task HandleEventAsync(EntityInsertedEvent<ProductCategory> e) { Safe(() => SyncState.MarkDirty(e?.Entity?.ProductId ?? 0)); return Task.CompletedTask; }
    public Task HandleEventAsync(EntityDeletedEvent<ProductCategory> e) { Safe(() => SyncState.MarkDirty(e?.Entity?.ProductId ?? 0)); return Task.CompletedTask; }

    public Task HandleEventAsync(EntityInsertedEvent<ProductManufacturer> e) { Safe(() => SyncState.MarkDirty(e?.Entity?.ProductId ?? 0)); return Task.CompletedTask; }
    public Task HandleEventAsync(EntityDeletedEvent<ProductManufacturer> e) { Safe(() => SyncState.MarkDirty(e?.Entity?.ProductId ?? 0)); return Task.CompletedTask; }

    public Task HandleEventAsync(EntityInsertedEvent<ProductProductTagMapping> e) { Safe(() => SyncState.MarkDirty(e?.Entity?.ProductId ?? 0)); return Task.CompletedTask; }
    public Task HandleEventAsync(EntityDeletedEvent<ProductProductTagMapping> e) { Safe(() => SyncState.MarkDirty(e?.Entity?.ProductId ?? 0)); return Task.CompletedTask; }

    private static void Safe(Action action)
    {
        // Every exception from the action is caught and discarded without logging, so a handler
        // always returns a completed task.
        try { action(); } catch { }
    }
}
