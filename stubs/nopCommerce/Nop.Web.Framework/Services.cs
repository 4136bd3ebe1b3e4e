// Stands in for nopCommerce: the Nop.Services interfaces that the plugin calls, each with a plain
// in-memory implementation over IRepository, so the plugin's code runs on real data.
using System.Linq.Expressions;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Events;
using Nop.Services.Logging;

namespace Nop.Data
{
    public class EntityRepository<T>(NopDataStore data, IEventPublisher eventPublisher) : IRepository<T> where T : BaseEntity
    {
        private List<T> Rows => data.Rows<T>();

        public IQueryable<T> Table
        {
            // Each read copies the row list, so rows inserted later do not show in a query already
            // taken. The rows themselves are the stored objects, so changing one changes the store
            // even without UpdateAsync. nopCommerce's repository reads from its database instead.
            get { lock (Rows) return Rows.ToList().AsQueryable(); }
        }

        public async Task InsertAsync(T entity)
        {
            lock (Rows)
            {
                // Ids are the highest current Id plus one, so once the top row is hard-deleted its
                // Id is handed out again. The database identity behind nopCommerce's repository
                // does not reuse ids.
                entity.Id = Rows.Count == 0 ? 1 : Rows.Max(r => r.Id) + 1;
                Rows.Add(entity);
            }
            // This publishes on every insert. nopCommerce's InsertAsync takes a publishEvent flag
            // that can turn this off.
            await eventPublisher.PublishAsync(new EntityInsertedEvent<T>(entity));
        }

        public async Task UpdateAsync(T entity)
        {
            lock (Rows)
            {
                var index = Rows.FindIndex(r => r.Id == entity.Id);
                if (index >= 0)
                    Rows[index] = entity;
            }
            await eventPublisher.PublishAsync(new EntityUpdatedEvent<T>(entity));
        }

        public async Task DeleteAsync(T entity)
        {
            if (entity is ISoftDeletedEntity softDeleted)
                softDeleted.Deleted = true;
            else
                lock (Rows) Rows.RemoveAll(r => r.Id == entity.Id);
            await eventPublisher.PublishAsync(new EntityDeletedEvent<T>(entity));
        }
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }

    /// <summary>Hands each event to every registered IConsumer of its type; a failing consumer is logged.</summary>
    public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
    {
        public async Task PublishAsync<TEvent>(TEvent @event)
        {
            foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
            {
                try { await consumer.HandleEventAsync(@event); }
                catch (Exception ex) { await serviceProvider.GetRequiredService<ILogger>().ErrorAsync(ex.Message, ex); }
            }
        }
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }

    /// <summary>
    /// One row per setting property and store, its value as JSON, so a loaded object shares
    /// nothing with the store. A store's own value wins over the store-0 one.
    /// </summary>
    public class SettingService(IRepository<Setting> repository) : ISettingService
    {
        private static string Key<T>(string property) => $"{typeof(T).Name}.{property}".ToLowerInvariant();

        private static string Key<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
            => Key<T>(((MemberExpression)keySelector.Body).Member.Name);

        private Setting Find(string name, int storeId)
            => repository.Table.FirstOrDefault(s => s.Name == name && s.StoreId == storeId);

        private async Task SetAsync(string name, object value, int storeId)
        {
            // Values are stored as JSON, so a string keeps its quotes and a bool is written as
            // lower-case true. nopCommerce stores them as plain text through a type converter. The
            // clearCache arguments have no effect here because nothing is cached.
            var json = JsonSerializer.Serialize(value);
            var setting = Find(name, storeId);
            if (setting is null)
                await repository.InsertAsync(new Setting { Name = name, Value = json, StoreId = storeId });
            else
            {
                setting.Value = json;
                await repository.UpdateAsync(setting);
            }
        }

        private async Task DeleteAsync(string name, int storeId)
        {
            if (Find(name, storeId) is { } setting)
                await repository.DeleteAsync(setting);
        }

        public Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
        {
            var settings = new T();
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
            {
                var row = Find(Key<T>(property.Name), storeId) ?? (storeId > 0 ? Find(Key<T>(property.Name), 0) : null);
                if (row is not null)
                    property.SetValue(settings, JsonSerializer.Deserialize(row.Value, property.PropertyType));
            }
            return Task.FromResult(settings);
        }

        public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
        {
            foreach (var property in typeof(T).GetProperties().Where(p => p.CanWrite))
                await SetAsync(Key<T>(property.Name), property.GetValue(settings), storeId);
        }

        public Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new()
            => SetAsync(Key(keySelector), keySelector.Compile()(settings), storeId);

        public Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
            => overrideForStore || storeId == 0
                ? SaveSettingAsync(settings, keySelector, storeId, clearCache)
                : DeleteAsync(Key(keySelector), storeId);

        public Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new()
            => Task.FromResult(Find(Key(keySelector), storeId) is not null);

        public async Task DeleteSettingAsync<T>() where T : ISettings, new()
        {
            var prefix = Key<T>(string.Empty);
            foreach (var setting in repository.Table.Where(s => s.Name.StartsWith(prefix)).ToList())
                await repository.DeleteAsync(setting);
        }

        public Task ClearCacheAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    public class GenericAttributeService(IRepository<GenericAttribute> repository) : IGenericAttributeService
    {
        private GenericAttribute Find(BaseEntity entity, string key, int storeId) => repository.Table.FirstOrDefault(a =>
            a.KeyGroup == entity.GetType().Name && a.EntityId == entity.Id && a.Key == key && a.StoreId == storeId);

        /// <summary>
        /// This returns defaultValue only when no row exists. nopCommerce also returns defaultValue
        /// when the stored value is empty.
        /// </summary>
        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
            => Task.FromResult(Find(entity, key, storeId) is { } row ? JsonSerializer.Deserialize<TPropType>(row.Value) : defaultValue);

        /// <summary>
        /// An empty, blank or null value still stores a row here. nopCommerce deletes the attribute
        /// for such a value instead.
        /// </summary>
        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var row = Find(entity, key, storeId);
            if (row is null)
                await repository.InsertAsync(new GenericAttribute
                {
                    KeyGroup = entity.GetType().Name, EntityId = entity.Id, Key = key, StoreId = storeId, Value = JsonSerializer.Serialize(value)
                });
            else
            {
                row.Value = JsonSerializer.Serialize(value);
                await repository.UpdateAsync(row);
            }
        }
    }

    public interface IPdfService
    {
        Task PrintOrderToPdfAsync(Stream stream, Order order);
    }

    /// <summary>Stands in for nopCommerce's PDF renderer: a one-page PDF that names the order.</summary>
    public class PdfService : IPdfService
    {
        public async Task PrintOrderToPdfAsync(Stream stream, Order order)
        {
            var text = $"Invoice for order #{order.CustomOrderNumber}, total {order.OrderTotal:0.00} {order.CustomerCurrencyCode}";
            var content = $"BT /F1 14 Tf 72 720 Td ({text}) Tj ET";
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append($"{offset:0000000000} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            await stream.WriteAsync(Encoding.ASCII.GetBytes(pdf.ToString()));
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);
        Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, int storeId = 0, bool showHidden = false);
    }

    public class ProductService(IRepository<Product> products, Stores.IStoreMappingService storeMappingService) : IProductService
    {
        /// <summary>
        /// Rows come back in table order. nopCommerce returns them in the order of productIds.
        /// </summary>
        public Task<IList<Product>> GetProductsByIdsAsync(int[] productIds)
            => Task.FromResult<IList<Product>>(products.Table.Where(p => productIds.Contains(p.Id)).ToList());

        public async Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, int storeId = 0, bool showHidden = false)
        {
            var found = new List<Product>();
            // Only Deleted and Published are checked, and results are ordered by Id. nopCommerce's
            // search also applies its other filters and sorts by position by default.
            foreach (var product in products.Table.Where(p => !p.Deleted && (showHidden || p.Published)).OrderBy(p => p.Id))
                if (storeId == 0 || await storeMappingService.AuthorizeAsync(product, storeId))
                    found.Add(product);
            return new PagedList<Product>(found, pageIndex, pageSize);
        }
    }

    public interface ICategoryService
    {
        Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false);
        Task<Category> GetCategoryByIdAsync(int categoryId);
    }

    public class CategoryService(IRepository<ProductCategory> mappings, IRepository<Category> categories) : ICategoryService
    {
        public Task<IList<ProductCategory>> GetProductCategoriesByProductIdAsync(int productId, bool showHidden = false)
            => Task.FromResult<IList<ProductCategory>>(mappings.Table.Where(m => m.ProductId == productId).ToList());

        public Task<Category> GetCategoryByIdAsync(int categoryId)
            => Task.FromResult(categories.Table.FirstOrDefault(c => c.Id == categoryId));
    }

    public interface IManufacturerService
    {
        Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
        Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
    }

    public class ManufacturerService(IRepository<ProductManufacturer> mappings, IRepository<Manufacturer> manufacturers) : IManufacturerService
    {
        public Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false)
            => Task.FromResult<IList<ProductManufacturer>>(mappings.Table.Where(m => m.ProductId == productId).ToList());

        public Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId)
            => Task.FromResult(manufacturers.Table.FirstOrDefault(m => m.Id == manufacturerId));
    }

    public interface IProductTagService
    {
        Task<IList<ProductTag>> GetAllProductTagsByProductIdAsync(int productId);
    }

    public class ProductTagService(IRepository<ProductProductTagMapping> mappings, IRepository<ProductTag> tags) : IProductTagService
    {
        public Task<IList<ProductTag>> GetAllProductTagsByProductIdAsync(int productId)
        {
            var ids = mappings.Table.Where(m => m.ProductId == productId).Select(m => m.ProductTagId).ToList();
            return Task.FromResult<IList<ProductTag>>(tags.Table.Where(t => ids.Contains(t.Id)).ToList());
        }
    }
}

namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0);
        Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);
    }

    public class PictureService(IRepository<ProductPicture> mappings, IRepository<Picture> pictures, IWebHelper webHelper) : IPictureService
    {
        public Task<IList<Picture>> GetPicturesByProductIdAsync(int productId, int recordsToReturn = 0)
        {
            var ids = mappings.Table.Where(m => m.ProductId == productId).OrderBy(m => m.DisplayOrder).Select(m => m.PictureId).ToList();
            var found = ids.Select(id => pictures.Table.FirstOrDefault(p => p.Id == id)).Where(p => p is not null);
            return Task.FromResult<IList<Picture>>((recordsToReturn > 0 ? found.Take(recordsToReturn) : found).ToList());
        }

        public Task<string> GetPictureUrlAsync(int pictureId, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null)
        {
            var picture = pictures.Table.FirstOrDefault(p => p.Id == pictureId);
            // showDefaultPicture is ignored, so a missing picture always gets a default-image
            // address. With that flag false, nopCommerce returns an empty string instead.
            var file = picture is null ? "default-image" : $"{pictureId:0000000}_{picture.SeoFilename}";
            return Task.FromResult($"{storeLocation ?? webHelper.GetStoreLocation()}images/thumbs/{file}_{targetSize}.jpeg");
        }
    }
}

namespace Nop.Services.Seo
{
    public interface IUrlRecordService
    {
        Task<string> GetSeNameAsync<T>(T entity, int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where T : BaseEntity;
    }

    public class UrlRecordService(IRepository<UrlRecord> repository) : IUrlRecordService
    {
        public Task<string> GetSeNameAsync<T>(T entity, int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true) where T : BaseEntity
            => Task.FromResult(repository.Table.FirstOrDefault(u => u.EntityName == typeof(T).Name && u.EntityId == entity.Id)?.Slug ?? string.Empty);
    }
}

namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
    }

    public class CurrencyService(IRepository<Currency> repository) : ICurrencyService
    {
        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Task.FromResult(repository.Table.FirstOrDefault(c => c.Id == currencyId));
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }

    public class StoreService(IRepository<Store> repository) : IStoreService
    {
        public Task<IList<Store>> GetAllStoresAsync() => Task.FromResult<IList<Store>>(repository.Table.OrderBy(s => s.Id).ToList());

        public Task<Store> GetStoreByIdAsync(int storeId) => Task.FromResult(repository.Table.FirstOrDefault(s => s.Id == storeId));
    }

    public interface IStoreMappingService
    {
        Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported;
    }

    /// <summary>An entity not limited to stores is available in every store; else only in the mapped ones.</summary>
    public class StoreMappingService(IRepository<StoreMapping> repository) : IStoreMappingService
    {
        public Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity, IStoreMappingSupported
            => Task.FromResult(!entity.LimitedToStores || repository.Table.Any(m =>
                m.EntityName == typeof(TEntity).Name && m.EntityId == entity.Id && m.StoreId == storeId));
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task InsertTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }

    public class ScheduleTaskService(IRepository<ScheduleTask> repository) : IScheduleTaskService
    {
        public Task<ScheduleTask> GetTaskByTypeAsync(string type) => Task.FromResult(repository.Table.FirstOrDefault(t => t.Type == type));

        public Task InsertTaskAsync(ScheduleTask task) => repository.InsertAsync(task);

        public Task DeleteTaskAsync(ScheduleTask task) => repository.DeleteAsync(task);
    }
}

namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        /// <summary>The saved text, or the key itself when none is saved.</summary>
        Task<string> GetResourceAsync(string resourceKey);
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix);
    }

    public class LocalizationService(IRepository<LocaleStringResource> repository) : ILocalizationService
    {
        private LocaleStringResource Find(string name)
            => repository.Table.FirstOrDefault(r => r.ResourceName.Equals(name, StringComparison.OrdinalIgnoreCase));

        public Task<string> GetResourceAsync(string resourceKey) => Task.FromResult(Find(resourceKey)?.ResourceValue ?? resourceKey);

        public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources)
        {
            foreach (var (name, value) in resources)
            {
                if (Find(name) is { } row)
                {
                    row.ResourceValue = value;
                    await repository.UpdateAsync(row);
                }
                else
                    await repository.InsertAsync(new LocaleStringResource { ResourceName = name, ResourceValue = value });
            }
        }

        public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix)
        {
            foreach (var row in repository.Table.Where(r => r.ResourceName.StartsWith(resourceNamePrefix, StringComparison.OrdinalIgnoreCase)).ToList())
                await repository.DeleteAsync(row);
        }
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task InformationAsync(string message);
        Task WarningAsync(string message);
        Task ErrorAsync(string message, Exception exception = null);
    }

    /// <summary>Keeps every entry in the log table and writes it to the console.</summary>
    public class DefaultLogger(IRepository<Log> repository) : ILogger
    {
        private Task InsertAsync(string level, string message, Exception exception = null)
        {
            // Each entry is also written to the console, which nopCommerce's database logger does
            // not do.
            Console.WriteLine($"[{level}] {message}{(exception is null ? "" : " | " + exception)}");
            return repository.InsertAsync(new Log { LogLevel = level, ShortMessage = message, FullMessage = exception?.ToString(), CreatedOnUtc = DateTime.UtcNow });
        }

        public Task InformationAsync(string message) => InsertAsync("Information", message);

        public Task WarningAsync(string message) => InsertAsync("Warning", message);

        public Task ErrorAsync(string message, Exception exception = null) => InsertAsync("Error", message, exception);
    }
}

namespace Nop.Services.Security
{
    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    /// <summary>Sign-in is not rebuilt: the one admin holds every permission.</summary>
    public class PermissionService : IPermissionService
    {
        public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(true);
    }
}

namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message);
        void WarningNotification(string message);
        void ErrorNotification(string message);
    }

    /// <summary>Keeps the notifications of one request, for the layout to show.</summary>
    public class NotificationService : INotificationService
    {
        public List<(string Type, string Message)> Messages { get; } = new();

        public void SuccessNotification(string message) => Messages.Add(("success", message));

        public void WarningNotification(string message) => Messages.Add(("warning", message));

        public void ErrorNotification(string message) => Messages.Add(("error", message));
    }
}

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;

        public virtual Task InstallAsync() => Task.CompletedTask;

        public virtual Task UninstallAsync() => Task.CompletedTask;
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : Plugins.IPlugin
    {
        bool HideInWidgetList { get; }
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
    }
}
