using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;

namespace Nop.Plugin.Misc.BrariNor.Services;

/// <summary>
/// Chat attribution of placed orders: remembers the conversation an order came from, reports
/// queued orders to BrariNor per connection, and serves the orders-since API.
/// </summary>
public class OrderAttributionService
{
    /// <summary>
    /// Generic attribute on the order that keeps its conversation id.
    /// </summary>
    private const string ConversationIdAttribute = "BrariNor.ConversationId";

    /// <summary>
    /// Process-wide queue of placed orders awaiting attribution, order id to store id; like
    /// SyncState's, the dictionary is used as a concurrent set.
    /// </summary>
    static readonly ConcurrentDictionary<int, int> Pending = new();

    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ISettingService _settingService;
    private readonly ConnectionResolver _connections;
    private readonly WebhookClient _webhookClient;

    public OrderAttributionService(IRepository<Order> orderRepository,
        IRepository<OrderItem> orderItemRepository,
        IGenericAttributeService genericAttributeService,
        ISettingService settingService,
        ConnectionResolver connections,
        WebhookClient webhookClient)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
        _genericAttributeService = genericAttributeService;
        _settingService = settingService;
        _connections = connections;
        _webhookClient = webhookClient;
    }

    public static void Enqueue(int storeId, int orderId) => Pending[orderId] = storeId;

    public static int PendingCount => Pending.Count;

    public Task RememberConversationAsync(Order order, string conversationId)
        => _genericAttributeService.SaveAttributeAsync(order, ConversationIdAttribute, conversationId);

    /// <summary>
    /// Sends this connection's queued orders in one signed request. An order belongs to the store's
    /// own connection when that store is paired on its own key, else to the configless one. A
    /// failed send puts the orders back and records LastError.
    /// </summary>
    public async Task FlushAsync(Connection connection, CancellationToken ct)
    {
        // Orders stay queued until the connection can send them.
        if (!connection.IsConfigured)
            return;

        var ownStores = (await _connections.GetConnectionsAsync()).Where(c => c.StoreId > 0).Select(c => c.StoreId).ToList();
        var taken = new Dictionary<int, int>();
        foreach (var (orderId, storeId) in Pending.ToList())
        {
            if ((ownStores.Contains(storeId) ? storeId : 0) == connection.StoreId && Pending.TryRemove(orderId, out _))
                taken[orderId] = storeId;
        }
        if (taken.Count == 0)
            return;

        var orders = _orderRepository.Table.Where(o => taken.Keys.Contains(o.Id)).OrderBy(o => o.CreatedOnUtc).ToList();
        var result = await _webhookClient.PostSignedAsync(connection.ApiBase + BrariNorDefaults.OrdersEndpoint,
            new { orders = await BuildRowsAsync(orders) }, connection.Settings.ApiKey, ct);
        if (result.Ok)
            return;

        foreach (var (orderId, storeId) in taken)
            Pending[orderId] = storeId;

        // Recorded on the global row, as the product push records its failures.
        var global = await _settingService.LoadSettingAsync<BrariNorSettings>(0);
        global.LastError = "orders: " + result.Error;
        global.LastErrorUtc = DateTime.UtcNow;
        await _settingService.SaveSettingAsync(global, x => x.LastError, 0, false);
        await _settingService.SaveSettingAsync(global, x => x.LastErrorUtc, 0, true);
    }

    /// <summary>
    /// The store's orders (storeId 0: every store's) created after since, oldest first.
    /// </summary>
    public Task<IList<object>> OrdersSinceAsync(int storeId, DateTime since, int limit)
    {
        var orders = _orderRepository.Table
            .Where(o => !o.Deleted && (storeId == 0 || o.StoreId == storeId) && o.CreatedOnUtc > since)
            .OrderBy(o => o.CreatedOnUtc)
            .Take(limit)
            .ToList();
        return BuildRowsAsync(orders);
    }

    private async Task<IList<object>> BuildRowsAsync(IEnumerable<Order> orders)
    {
        var rows = new List<object>();
        foreach (var order in orders)
        {
            rows.Add(new
            {
                orderId = order.Id,
                orderNumber = order.CustomOrderNumber,
                storeId = order.StoreId,
                createdOnUtc = order.CreatedOnUtc,
                status = order.OrderStatus.ToString(),
                total = order.OrderTotal,
                currency = order.CustomerCurrencyCode,
                itemCount = _orderItemRepository.Table.Where(i => i.OrderId == order.Id).Sum(i => i.Quantity),
                conversationId = await _genericAttributeService.GetAttributeAsync<string>(order, ConversationIdAttribute)
            });
        }
        return rows;
    }
}
