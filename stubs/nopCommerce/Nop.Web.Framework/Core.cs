// Stands in for nopCommerce: the Nop.Core, Nop.Core.Configuration, Nop.Core.Events,
// Nop.Core.Infrastructure and Nop.Data types that the plugin calls.
using System.Collections;
using Nop.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
    }

    public interface IWebHelper
    {
        /// <summary>The store's address, always ending in a slash.</summary>
        string GetStoreLocation();
    }

    public interface IPagedList<T> : IList<T>
    {
        int TotalPages { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> all, int pageIndex, int pageSize)
        {
            var list = all.ToList();
            TotalPages = (list.Count + pageSize - 1) / pageSize;
            AddRange(list.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int TotalPages { get; }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Events
{
    public class EntityInsertedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public class EntityUpdatedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }

    public class EntityDeletedEvent<T>(T entity) where T : BaseEntity
    {
        public T Entity { get; } = entity;
    }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }
}

namespace Nop.Data
{
    public interface IRepository<T> where T : BaseEntity
    {
        /// <summary>A snapshot of the rows, safe to query while others write.</summary>
        IQueryable<T> Table { get; }
        Task InsertAsync(T entity);
        Task UpdateAsync(T entity);
        /// <summary>Soft-deleted entities are marked Deleted and stay in the table.</summary>
        Task DeleteAsync(T entity);
    }

    /// <summary>The in-memory database: one list of rows per entity type, shared by the whole host.</summary>
    public class NopDataStore
    {
        private readonly Dictionary<Type, IList> _tables = new();

        public List<T> Rows<T>()
        {
            lock (_tables)
            {
                if (!_tables.TryGetValue(typeof(T), out var list))
                    _tables[typeof(T)] = list = new List<T>();
                return (List<T>)list;
            }
        }
    }
}
