// Stands in for nopCommerce: the Nop.Core.Domain entities and settings that the plugin and the
// store host use, with only the members they read or write.
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;

namespace Nop.Core.Domain
{
    public class StoreInformationSettings : ISettings
    {
        public bool DisplayEuCookieLawWarning { get; set; }
    }
}

namespace Nop.Core.Domain.Common
{
    public interface ISoftDeletedEntity
    {
        bool Deleted { get; set; }
    }

    public class Address : BaseEntity
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Address1 { get; set; }
        public string City { get; set; }
        public string ZipPostalCode { get; set; }
    }

    public class GenericAttribute : BaseEntity
    {
        public int EntityId { get; set; }
        public string KeyGroup { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Catalog
{
    public enum ProductType { SimpleProduct = 5, GroupedProduct = 10 }

    /// <summary>
    /// The stub lists two stock methods. nopCommerce's enum also has ManageStockByAttributes.
    /// </summary>
    public enum ManageInventoryMethod { DontManageStock = 0, ManageStock = 1 }

    /// <summary>
    /// nopCommerce's BackorderMode also has AllowQtyBelow0AndNotifyCustomer, which this stub leaves
    /// out.
    /// </summary>
    public enum BackorderMode { NoBackorders = 0, AllowQtyBelow0 = 1 }

    public class Product : BaseEntity, ISoftDeletedEntity, Stores.IStoreMappingSupported
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string FullDescription { get; set; }
        public string Sku { get; set; }
        public ProductType ProductType { get; set; } = ProductType.SimpleProduct;
        public decimal Price { get; set; }
        public decimal OldPrice { get; set; }
        public bool CallForPrice { get; set; }
        /// <summary>
        /// New products start published in this stub. nopCommerce's Product property has no
        /// initializer, so a new product there starts unpublished.
        /// </summary>
        public bool Published { get; set; } = true;
        public bool Deleted { get; set; }
        /// <summary>
        /// This defaults to true here. A new nopCommerce Product starts with false.
        /// </summary>
        public bool VisibleIndividually { get; set; } = true;
        public bool LimitedToStores { get; set; }
        public ManageInventoryMethod ManageInventoryMethod { get; set; }
        public int StockQuantity { get; set; }
        public BackorderMode BackorderMode { get; set; }
        public DateTime UpdatedOnUtc { get; set; }
    }

    public class Category : BaseEntity, ISoftDeletedEntity
    {
        public string Name { get; set; }
        public bool Deleted { get; set; }
    }

    public class Manufacturer : BaseEntity
    {
        public string Name { get; set; }
    }

    public class ProductTag : BaseEntity
    {
        public string Name { get; set; }
    }

    public class ProductCategory : BaseEntity
    {
        public int ProductId { get; set; }
        public int CategoryId { get; set; }
    }

    public class ProductManufacturer : BaseEntity
    {
        public int ProductId { get; set; }
        public int ManufacturerId { get; set; }
    }

    public class ProductProductTagMapping : BaseEntity
    {
        public int ProductId { get; set; }
        public int ProductTagId { get; set; }
    }

    public class ProductPicture : BaseEntity
    {
        public int ProductId { get; set; }
        public int PictureId { get; set; }
        public int DisplayOrder { get; set; }
    }
}

namespace Nop.Core.Domain.Media
{
    public class Picture : BaseEntity
    {
        public string SeoFilename { get; set; }
        public string AltAttribute { get; set; }
    }
}

namespace Nop.Core.Domain.Seo
{
    public class UrlRecord : BaseEntity
    {
        public string EntityName { get; set; }
        public int EntityId { get; set; }
        public string Slug { get; set; }
    }
}

namespace Nop.Core.Domain.Directory
{
    public class Currency : BaseEntity
    {
        public string Name { get; set; }
        public string CurrencyCode { get; set; }
    }

    public class CurrencySettings : ISettings
    {
        public int PrimaryStoreCurrencyId { get; set; }
    }
}

namespace Nop.Core.Domain.Stores
{
    public interface IStoreMappingSupported
    {
        bool LimitedToStores { get; set; }
    }

    public class Store : BaseEntity
    {
        public string Name { get; set; }
        public string Url { get; set; }
        /// <summary>Comma-separated host names that select this store.</summary>
        public string Hosts { get; set; }
    }

    public class StoreMapping : BaseEntity
    {
        public string EntityName { get; set; }
        public int EntityId { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Customers
{
    public class Customer : BaseEntity
    {
        public Guid CustomerGuid { get; set; }
    }

    public static class NopCustomerDefaults
    {
        public const string EuCookieLawAcceptedAttribute = "EuCookieLaw.Accepted";
    }
}

namespace Nop.Core.Domain.Cms
{
    public class WidgetSettings : ISettings
    {
        public List<string> ActiveWidgetSystemNames { get; set; } = new();
    }
}

namespace Nop.Core.Domain.Configuration
{
    public class Setting : BaseEntity
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public int StoreId { get; set; }
    }
}

namespace Nop.Core.Domain.Localization
{
    public class LocaleStringResource : BaseEntity
    {
        public string ResourceName { get; set; }
        public string ResourceValue { get; set; }
    }
}

namespace Nop.Core.Domain.Logging
{
    public class Log : BaseEntity
    {
        public string LogLevel { get; set; }
        public string ShortMessage { get; set; }
        public string FullMessage { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
}

namespace Nop.Core.Domain.ScheduleTasks
{
    public class ScheduleTask : BaseEntity
    {
        public string Name { get; set; }
        public int Seconds { get; set; }
        /// <summary>Full type name, without an assembly name.</summary>
        public string Type { get; set; }
        public bool Enabled { get; set; }
        public bool StopOnError { get; set; }
        public DateTime? LastEnabledUtc { get; set; }
        public DateTime? LastStartUtc { get; set; }
        public DateTime? LastEndUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Orders
{
    public enum OrderStatus { Pending = 10, Processing = 20, Complete = 30, Cancelled = 40 }

    public class Order : BaseEntity, ISoftDeletedEntity
    {
        public int StoreId { get; set; }
        public string CustomOrderNumber { get; set; }
        public int BillingAddressId { get; set; }
        public int? ShippingAddressId { get; set; }
        public OrderStatus OrderStatus { get; set; }
        public Shipping.ShippingStatus ShippingStatus { get; set; }
        public Payments.PaymentStatus PaymentStatus { get; set; }
        public decimal OrderTotal { get; set; }
        public string CustomerCurrencyCode { get; set; }
        public DateTime CreatedOnUtc { get; set; }
        public bool Deleted { get; set; }
    }

    public class OrderItem : BaseEntity
    {
        public int OrderId { get; set; }
        public int ProductId { get; set; }
        public int Quantity { get; set; }
    }

    public class OrderPlacedEvent(Order order)
    {
        public Order Order { get; } = order;
    }
}

namespace Nop.Core.Domain.Shipping
{
    /// <summary>
    /// nopCommerce's ShippingStatus also has ShippingNotRequired (10) and PartiallyShipped (25).
    /// Here ToString only ever gives these three names.
    /// </summary>
    public enum ShippingStatus { NotYetShipped = 20, Shipped = 30, Delivered = 40 }

    public class Shipment : BaseEntity
    {
        public int OrderId { get; set; }
        public string TrackingNumber { get; set; }
        public DateTime? ShippedDateUtc { get; set; }
        public DateTime? DeliveryDateUtc { get; set; }
    }
}

namespace Nop.Core.Domain.Payments
{
    /// <summary>
    /// nopCommerce's PaymentStatus also has Authorized, PartiallyRefunded and Voided, which this
    /// stub does not have.
    /// </summary>
    public enum PaymentStatus { Pending = 10, Paid = 30, Refunded = 40 }
}
