using Microsoft.AspNetCore.Http;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;
using System;
using System.Threading.Tasks;

namespace Nop.Plugin.Misc.BrariNor.Services;

/// <summary>
/// Listens to OrderPlacedEvent and attributes the order to D-Best Chat Bot if possible.
///
/// If the brarinor_conv cookie holds a valid conversation id, it is remembered for
/// the order. The order is always enqueued for attribution processing.
/// </summary>
public class OrderPlacedConsumer : IConsumer<OrderPlacedEvent>
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly OrderAttributionService _attribution;

    public OrderPlacedConsumer(IHttpContextAccessor httpContextAccessor, OrderAttributionService attribution)
    {
        _httpContextAccessor = httpContextAccessor;
        _attribution = attribution;
    }

    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        // The outer catch keeps any attribution failure from propagating into order placement.
        try
        {
            var order = eventMessage?.Order;
            if (order is null) return;

            // Cookie persistence: capture the conversation id and remember it for this order.
            string? cookieConvId = null;
            // Any cookie read or decode failure is swallowed here, so the order is still enqueued
            // without a conversation id.
            try
            {
                // HttpContext is null outside a request, such as a background task placing the
                // order; then no cookie is read.
                if (_httpContextAccessor?.HttpContext?.Request?.Cookies is { } cookies
                    && cookies.TryGetValue("brarinor_conv", out var raw)
                    && !string.IsNullOrWhiteSpace(raw))
                {
                    // The stored value is percent-decoded and trimmed before validation, so
                    // "conv_" and the 64-character limit apply to the decoded text, not the raw
                    // cookie.
                    raw = Uri.UnescapeDataString(raw).Trim();
                    if (raw.Length <= 64 && raw.StartsWith("conv_", StringComparison.Ordinal))
                    {
                        cookieConvId = raw;
                    }
                }
            }
            catch { }

            if (cookieConvId != null)
            {
                await _attribution.RememberConversationAsync(order, cookieConvId);
            }

            // Always enqueue, whether or not a cookie was found.
            OrderAttributionService.Enqueue(order.StoreId, order.Id);
        }
        catch { }
    }
}
