// Stand-in for the nopCommerce host: core types (entities base, contexts, caching, engine, files, session).
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net.Mail;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
        public NopException(string message, Exception inner) : base(message, inner) { }
    }

    public static class CommonHelper
    {
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;
            return MailAddress.TryCreate(email.Trim(), out var address) && address.Address == email.Trim() && address.Host.Contains('.');
        }
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task SetCurrentCustomerAsync(Customer customer = null);
        Task<Currency> GetWorkingCurrencyAsync();
        Task<Language> GetWorkingLanguageAsync();
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        string GetCurrentRequestProtocol();
        string GetStoreLocation(bool? useSsl = null);
        string GetCurrentIpAddress();
        string GetThisPageUrl(bool includeQueryString);
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings
    {
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes = prefixes.ToList();
        }

        public string Key { get; protected set; }
        public List<string> Prefixes { get; protected set; }
        public int CacheTime { get; set; } = NopCachingDefaults.CacheTime;

        public CacheKey Create(params object[] keyParameters) =>
            new(keyParameters.Length == 0 ? Key : string.Format(Key, keyParameters), Prefixes.Select(p => keyParameters.Length == 0 ? p : string.Format(p, keyParameters)).ToArray()) { CacheTime = CacheTime };
    }

    public static class NopCachingDefaults
    {
        public static int CacheTime => 60;
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);
        Task SetAsync<T>(CacheKey key, T data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    public class MemoryStaticCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc, List<string> Prefixes)> _items = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The cache time is always reset to a fixed 60 minutes here, whereas nopCommerce takes its
        /// default cache time from the app settings.
        /// </summary>
        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            var key = cacheKey.Create(cacheKeyParameters);
            key.CacheTime = NopCachingDefaults.CacheTime;
            return key;
        }

        private bool TryGet<T>(CacheKey key, out T value)
        {
            value = default;
            if (!_items.TryGetValue(key.Key, out var item))
                return false;
            if (item.ExpiresUtc <= DateTime.UtcNow)
            {
                _items.TryRemove(key.Key, out _);
                return false;
            }
            value = (T)item.Value;
            return true;
        }

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (TryGet<T>(key, out var value))
                return value;
            value = await acquire();
            if (value != null)
                await SetAsync(key, value);
            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

        public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default) =>
            Task.FromResult(TryGet<T>(key, out var value) ? value : defaultValue);

        public Task SetAsync<T>(CacheKey key, T data)
        {
            if (key.CacheTime > 0 && data != null)
                _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime), key.Prefixes);
            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _items.TryRemove(cacheKey.Create(cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = prefixParameters.Length == 0 ? prefix : string.Format(prefix, prefixParameters);
            foreach (var item in _items.Where(i => i.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || i.Value.Prefixes.Contains(prefix)).ToList())
                _items.TryRemove(item.Key, out _);
            return Task.CompletedTask;
        }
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

    public class NopEngine
    {
        public IServiceProvider ServiceProvider { get; private set; }

        public void Initialize(IServiceProvider serviceProvider) => ServiceProvider = serviceProvider;

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        // The current request's scope; outside a request a fresh scope, so scoped settings are read anew.
        public object Resolve(Type type)
        {
            if (ServiceProvider == null)
                throw new NopException("EngineContext is not initialized");
            var provider = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices
                ?? ServiceProvider.CreateScope().ServiceProvider;
            return provider.GetService(type);
        }
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();

        public static void Initialize(IServiceProvider serviceProvider) => Current.Initialize(serviceProvider);
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
    }

    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(IWebHostEnvironment environment)
        {
            _root = environment.ContentRootPath;
        }

        public string MapPath(string path)
        {
            path = path.Replace("~/", "").TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            return Path.Combine(_root, path);
        }

        public bool FileExists(string filePath) => File.Exists(filePath);
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static async Task SetAsync<T>(this ISession session, string key, T value)
        {
            await session.LoadAsync();
            session.SetString(key, JsonConvert.SerializeObject(value));
        }

        public static async Task<T> GetAsync<T>(this ISession session, string key)
        {
            await session.LoadAsync();
            var value = session.GetString(key);
            return value == null ? default : JsonConvert.DeserializeObject<T>(value);
        }

        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id);
        Task InsertAsync(TEntity entity);
        Task UpdateAsync(TEntity entity);
        Task DeleteAsync(TEntity entity);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    /// <summary>
    /// Entities live only in process memory as JSON copies, so each read and write works on a
    /// separate copy and all data is gone on restart; the nopCommerce repository reads and writes a
    /// database instead.
    /// </summary>
    public class MemoryRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly List<TEntity> _items = new();
        private int _lastId;

        private static TEntity Clone(TEntity entity) =>
            entity == null ? null : JsonConvert.DeserializeObject<TEntity>(JsonConvert.SerializeObject(entity));

        public IQueryable<TEntity> Table
        {
            get { lock (_items) return _items.Select(Clone).ToList().AsQueryable(); }
        }

        public Task<TEntity> GetByIdAsync(int? id)
        {
            lock (_items)
                return Task.FromResult(Clone(_items.FirstOrDefault(e => e.Id == id)));
        }

        public Task InsertAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_items)
            {
                entity.Id = ++_lastId;
                _items.Add(Clone(entity));
            }
            return Task.CompletedTask;
        }

        public Task UpdateAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_items)
            {
                var index = _items.FindIndex(e => e.Id == entity.Id);
                if (index < 0)
                    throw new NopException($"{typeof(TEntity).Name} {entity.Id} not found");
                _items[index] = Clone(entity);
            }
            return Task.CompletedTask;
        }

        public Task DeleteAsync(TEntity entity)
        {
            lock (_items)
                _items.RemoveAll(e => e.Id == entity.Id);
            return Task.CompletedTask;
        }

        public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            var match = predicate.Compile();
            lock (_items)
                return Task.FromResult(_items.RemoveAll(e => match(e)));
        }
    }
}
