// Stands in for nopCommerce's installed database: two stores, a currency, a small catalogue with
// pictures and mappings, a customer, and orders with addresses, items and a shipment. The rows are
// written as a database would already hold them, so no entity events are raised.
using System.Text.RegularExpressions;
using Nop.Core;
using Nop.Core.Domain;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;

namespace Nop.Web;

/// <summary>
/// Fills the NopDataStore tables directly: the local Add gives each entity its table's row count
/// plus one as Id, so Ids run 1, 2, 3 in insertion order and later rows can name earlier ones by
/// number, such as store 2, product 3 and tag 1. Product i therefore has Id i, and each order's
/// total adds quantity times (10 + product id), the same figure as that product's Price.
/// </summary>
public static class DemoData
{
    public const int ProductCount = 55;

    public static string Slug(string name) => Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "-");

    public static async Task SeedAsync(IServiceProvider services, int port)
    {
        var data = services.GetRequiredService<NopDataStore>();
        T Add<T>(T entity) where T : BaseEntity
        {
            var rows = data.Rows<T>();
            entity.Id = rows.Count + 1;
            rows.Add(entity);
            return entity;
        }

        Add(new Store { Name = "BrariNor Demo Store", Url = $"http://127.0.0.1:{port}/", Hosts = "127.0.0.1" });
        Add(new Store { Name = "BrariNor Outlet", Url = $"http://localhost:{port}/", Hosts = "localhost" });
        Add(new Currency { Name = "Euro", CurrencyCode = "EUR" });
        var settings = services.GetRequiredService<ISettingService>();
        await settings.SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = 1 });
        await settings.SaveSettingAsync(new StoreInformationSettings());

        foreach (var name in new[] { "Running", "Kitchen", "Audio" })
            Add(new Category { Name = name });
        foreach (var name in new[] { "Acme", "Globex" })
            Add(new Manufacturer { Name = name });
        Add(new ProductTag { Name = "gift" });

        var names = new[] { "Trail Running Shoe", "Espresso Grinder", "Outlet Headphones", "Wool Beanie", "Prototype Kettle" };
        for (var i = 1; i <= ProductCount; i++)
        {
            var name = i <= names.Length ? names[i - 1] : $"Demo Product {i}";
            var product = Add(new Product
            {
                Name = name,
                Sku = $"BN-{i:000}",
                ShortDescription = $"<p>{name}, <b>in stock</b> at the demo store.</p>",
                Price = 10 + i,
                OldPrice = i % 4 == 0 ? 20 + i : 0,
                ManageInventoryMethod = ManageInventoryMethod.ManageStock,
                StockQuantity = i % 7,
                // One product only in the outlet store, one unpublished.
                LimitedToStores = i == 3,
                Published = i != 5,
                UpdatedOnUtc = DateTime.UtcNow.AddDays(-1)
            });
            var slug = Slug(name);
            Add(new UrlRecord { EntityName = nameof(Product), EntityId = product.Id, Slug = slug });
            var picture = Add(new Picture { SeoFilename = slug, AltAttribute = name });
            Add(new ProductPicture { ProductId = product.Id, PictureId = picture.Id });
            Add(new ProductCategory { ProductId = product.Id, CategoryId = i % 3 + 1 });
            Add(new ProductManufacturer { ProductId = product.Id, ManufacturerId = i % 2 + 1 });
            if (i % 5 == 0)
                Add(new ProductProductTagMapping { ProductId = product.Id, ProductTagId = 1 });
        }
        Add(new StoreMapping { EntityName = nameof(Product), EntityId = 3, StoreId = 2 });

        Add(new Customer { CustomerGuid = Guid.NewGuid() });
        var ada = Add(new Address { FirstName = "Ada", LastName = "Lovelace", Email = "ada@example.com", Address1 = "1 Analytical Way", City = "Berlin", ZipPostalCode = "10115" });
        var bob = Add(new Address { FirstName = "Bob", LastName = "Stone", Email = "bob@example.com", Address1 = "2 Mill Lane", City = "London", ZipPostalCode = "SW1A 1AA" });
        Order AddOrder(int storeId, Address address, OrderStatus status, ShippingStatus shipping, int daysAgo, params (int ProductId, int Quantity)[] items)
        {
            var order = Add(new Order
            {
                StoreId = storeId, BillingAddressId = address.Id, ShippingAddressId = address.Id, OrderStatus = status, ShippingStatus = shipping,
                PaymentStatus = PaymentStatus.Paid, CustomerCurrencyCode = "EUR", CreatedOnUtc = DateTime.UtcNow.AddDays(-daysAgo)
            });
            order.CustomOrderNumber = order.Id.ToString();
            foreach (var (productId, quantity) in items)
            {
                Add(new OrderItem { OrderId = order.Id, ProductId = productId, Quantity = quantity });
                order.OrderTotal += quantity * (10 + productId);
            }
            return order;
        }
        var delivered = AddOrder(1, ada, OrderStatus.Complete, ShippingStatus.Delivered, 5, (1, 1), (2, 2));
        Add(new Shipment { OrderId = delivered.Id, TrackingNumber = "1Z999AA10123456784", ShippedDateUtc = DateTime.UtcNow.AddDays(-4), DeliveryDateUtc = DateTime.UtcNow.AddDays(-2) });
        AddOrder(1, ada, OrderStatus.Processing, ShippingStatus.NotYetShipped, 1, (4, 1));
        AddOrder(2, bob, OrderStatus.Pending, ShippingStatus.NotYetShipped, 2, (3, 1));
    }
}
