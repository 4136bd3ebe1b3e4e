using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Common;

namespace Nop.Plugin.Misc.BrariNor.Services;

/// <summary>
/// What the order-lookup API shares about one order: status, dates, item count and tracking;
/// never names, addresses or prices. Members are named as they are serialised.
/// </summary>
public sealed class OrderLookupResult
{
    public string number { get; init; }
    public string orderStatus { get; init; }
    public string shippingStatus { get; init; }
    public string paymentStatus { get; init; }
    public DateTime createdOnUtc { get; init; }
    public DateTime? shippedOnUtc { get; init; }
    public DateTime? deliveredOnUtc { get; init; }
    public int itemCount { get; init; }
    public IList<string> trackingNumbers { get; init; }
}

/// <summary>
/// Finds one store's order for the signed order-lookup API. The visitor gives the e-mail on the
/// order (the billing address's) and either the order number or a billing or shipping ZIP; case
/// and surrounding spaces are ignored, and both parts are required.
/// </summary>
public class OrderLookupService
{
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<Address> _addressRepository;
    private readonly IRepository<OrderItem> _orderItemRepository;
    private readonly IRepository<Shipment> _shipmentRepository;
    private readonly IPdfService _pdfService;

    public OrderLookupService(IRepository<Order> orderRepository,
        IRepository<Address> addressRepository,
        IRepository<OrderItem> orderItemRepository,
        IRepository<Shipment> shipmentRepository,
        IPdfService pdfService)
    {
        _orderRepository = orderRepository;
        _addressRepository = addressRepository;
        _orderItemRepository = orderItemRepository;
        _shipmentRepository = shipmentRepository;
        _pdfService = pdfService;
    }

    public Task<OrderLookupResult> LookupAsync(string orderNumber, string email, int storeId)
        => Task.FromResult(ToResult(FindByNumber(orderNumber, email, storeId)));

    /// <summary>
    /// The newest order of the store whose billing or shipping ZIP and e-mail match.
    /// </summary>
    public Task<OrderLookupResult> LookupByZipAsync(string zip, string email, int storeId)
    {
        if (string.IsNullOrWhiteSpace(zip) || string.IsNullOrWhiteSpace(email))
            return Task.FromResult<OrderLookupResult>(null);

        var order = StoreOrders(storeId)
            .Where(o => Same(ZipOf(o.BillingAddressId), zip) || (o.ShippingAddressId is int id && Same(ZipOf(id), zip)))
            .Where(o => EmailMatches(o, email))
            .OrderByDescending(o => o.CreatedOnUtc)
            .FirstOrDefault();
        return Task.FromResult(ToResult(order));
    }

    /// <summary>
    /// The order's invoice PDF, after the same number and e-mail check as LookupAsync; else null.
    /// </summary>
    public async Task<byte[]> InvoicePdfAsync(string orderNumber, string email, int storeId)
    {
        var order = FindByNumber(orderNumber, email, storeId);
        if (order is null)
            return null;

        using var stream = new MemoryStream();
        await _pdfService.PrintOrderToPdfAsync(stream, order);
        return stream.ToArray();
    }

    private Order FindByNumber(string orderNumber, string email, int storeId)
    {
        if (string.IsNullOrWhiteSpace(orderNumber) || string.IsNullOrWhiteSpace(email))
            return null;

        return StoreOrders(storeId).FirstOrDefault(o => Same(o.CustomOrderNumber, orderNumber) && EmailMatches(o, email));
    }

    private IEnumerable<Order> StoreOrders(int storeId)
        => _orderRepository.Table.Where(o => !o.Deleted && o.StoreId == storeId).ToList();

    private Address AddressOf(int addressId) => _addressRepository.Table.FirstOrDefault(a => a.Id == addressId);

    private string ZipOf(int addressId) => AddressOf(addressId)?.ZipPostalCode;

    private bool EmailMatches(Order order, string email) => Same(AddressOf(order.BillingAddressId)?.Email, email);

    private static bool Same(string stored, string given)
        => stored is not null && string.Equals(stored.Trim(), given.Trim(), StringComparison.OrdinalIgnoreCase);

    private OrderLookupResult ToResult(Order order)
    {
        if (order is null)
            return null;

        var shipments = _shipmentRepository.Table.Where(s => s.OrderId == order.Id).ToList();
        return new OrderLookupResult
        {
            number = order.CustomOrderNumber,
            orderStatus = order.OrderStatus.ToString(),
            shippingStatus = order.ShippingStatus.ToString(),
            paymentStatus = order.PaymentStatus.ToString(),
            createdOnUtc = order.CreatedOnUtc,
            shippedOnUtc = shipments.Max(s => s.ShippedDateUtc),
            deliveredOnUtc = shipments.Max(s => s.DeliveryDateUtc),
            itemCount = _orderItemRepository.Table.Where(i => i.OrderId == order.Id).Sum(i => i.Quantity),
            trackingNumbers = shipments.Select(s => s.TrackingNumber).Where(t => !string.IsNullOrWhiteSpace(t)).ToList()
        };
    }
}
