// Stand-in of the host library (core): written from the plug-in's calls.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    public static partial class CommonHelper
    {
        [GeneratedRegex(@"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$")]
        private static partial Regex EmailRegex();

        public static bool IsValidEmail(string email) =>
            !string.IsNullOrWhiteSpace(email) && email.Length <= 254 && EmailRegex().IsMatch(email.Trim());
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marker of a settings class (stored in the Setting table, loaded per store).</summary>
    public interface ISettings { }
}

namespace Nop.Core.Http
{
    public static class NopHttpDefaults
    {
        /// <summary>Name of the HttpClient registered by the host.</summary>
        public const string DefaultHttpClient = "default";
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

        public static async Task RemoveAsync(this ISession session, string key)
        {
            await session.LoadAsync();
            session.Remove(key);
        }
    }
}

namespace Nop.Core.Infrastructure
{
    using Microsoft.AspNetCore.Builder;
    using Microsoft.Extensions.Configuration;

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public class NopEngine
    {
        private IServiceProvider _root;

        internal void Initialize(IServiceProvider root) => _root = root;

        private IServiceProvider Provider
        {
            get
            {
                if (_root == null)
                    throw new NopException("EngineContext is not initialized (EngineContext.Initialize(serviceProvider)).");
                var request = _root.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices;
                // outside a request: a scope of the root provider, left to the garbage collector
                return request ?? _root.CreateScope().ServiceProvider;
            }
        }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        /// <summary>
        /// Unregistered types throw here through GetRequiredService; nopCommerce's engine resolves
        /// with GetService and gives null for them.
        /// </summary>
        public object Resolve(Type type) => Provider.GetRequiredService(type);
    }

    public static class EngineContext
    {
        public static NopEngine Current { get; } = new();

        /// <summary>Hands the host's root service provider to the engine (done by AddNopStandIn's startup filter).</summary>
        public static void Initialize(IServiceProvider rootProvider) => Current.Initialize(rootProvider);
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        bool FileExists(string filePath);
    }

    public class NopFileProvider(string contentRoot) : INopFileProvider
    {
        public virtual string MapPath(string path)
        {
            path = (path ?? "").Replace("~/", "").TrimStart('~', '/', '\\').Replace('\\', '/');
            return Path.GetFullPath(Path.Combine(contentRoot, path));
        }

        public virtual bool FileExists(string filePath) => File.Exists(filePath);
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key) => Key = key;

        public string Key { get; }
        public int CacheTime { get; set; } = 60;

        internal CacheKey Create(params object[] keyObjects) =>
            new(keyObjects?.Length > 0 ? string.Format(Key, keyObjects.Select(o => o?.ToString() ?? "null").ToArray()) : Key) { CacheTime = CacheTime };
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    public class MemoryCacheManager(IMemoryCache cache) : IStaticCacheManager
    {
        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            cacheKey.Create(cacheKeyParameters);

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire)
        {
            if (cache.TryGetValue(key.Key, out T value))
                return value;
            value = await acquire();
            if (value != null && key.CacheTime > 0)
                cache.Set(key.Key, value, TimeSpan.FromMinutes(key.CacheTime));
            return value;
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire) => GetAsync(key, () => Task.FromResult(acquire()));

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            cache.Remove(cacheKey.Create(cacheKeyParameters).Key);
            return Task.CompletedTask;
        }
    }

    public interface ILocker
    {
        /// <summary>Runs the action unless the resource is locked already (then returns false).</summary>
        Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
    }

    public class Locker : ILocker
    {
        private static readonly ConcurrentDictionary<string, DateTime> Locks = new();

        public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
        {
            var now = DateTime.UtcNow;
            var expiry = now + expirationTime;
            if (!Locks.TryAdd(resource, expiry))
            {
                if (!Locks.TryGetValue(resource, out var held) || held > now || !Locks.TryUpdate(resource, expiry, held))
                    return false;
            }

            try
            {
                await action();
                return true;
            }
            finally
            {
                Locks.TryRemove(new KeyValuePair<string, DateTime>(resource, expiry));
            }
        }
    }
}
