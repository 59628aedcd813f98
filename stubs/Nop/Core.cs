// Stand-in for nopCommerce: Nop.Core (entities, contexts, caching, engine, file provider, session extensions).
// Only what the plug-in and the example call; plain in-memory, no database.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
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
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Currency> GetWorkingCurrencyAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetStoreHost(bool useSsl);
    }

    /// <summary>Builds store URLs from the current request, as nopCommerce's WebHelper does</summary>
    public class WebHelper : IWebHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;

        public WebHelper(IHttpContextAccessor httpContextAccessor)
        {
            _httpContextAccessor = httpContextAccessor;
        }

        public string GetStoreHost(bool useSsl)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            if (request == null || !request.Host.HasValue)
                return string.Empty;
            return $"{(useSsl ? "https" : "http")}://{request.Host.Value}/";
        }

        public string GetStoreLocation(bool? useSsl = null)
        {
            var request = _httpContextAccessor.HttpContext?.Request;
            var host = GetStoreHost(useSsl ?? request?.IsHttps ?? false);
            return string.IsNullOrEmpty(host) ? host : host.TrimEnd('/') + request.PathBase + "/";
        }
    }
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key)
        {
            Key = key;
        }

        public string Key { get; protected set; }
    }

    public interface IStaticCacheManager
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);
    }

    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, object> _cache = new();

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            // The parameters are formatted as they are, while nopCommerce first turns entity
            // parameters into their Ids.
            return new CacheKey(string.Format(cacheKey.Key, cacheKeyParameters));
        }

        public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire)
        {
            // In this stub an entry never expires: the first value acquired for a key is kept for
            // the life of the manager, whereas nopCommerce drops cached entries after the key's
            // cache time.
            return Task.FromResult((T)_cache.GetOrAdd(key.Key, _ => acquire()));
        }
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>Marks a settings class: loaded and saved through ISettingService</summary>
    public interface ISettings { }
}

namespace Nop.Core.Infrastructure
{
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    public interface IEngine
    {
        T Resolve<T>() where T : class;
    }

    /// <summary>Resolves from the current request's scope, else from the root provider</summary>
    public class NopEngine : IEngine
    {
        private readonly IServiceProvider _serviceProvider;

        public NopEngine(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
        }

        public T Resolve<T>() where T : class
        {
            var requestServices = _serviceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.RequestServices;
            return (requestServices ?? _serviceProvider).GetService<T>();
        }
    }

    public static class EngineContext
    {
        /// <summary>
        /// Current stays null in this stub until Replace is called, unlike nopCommerce, whose
        /// getter creates the engine on first use.
        /// </summary>
        public static IEngine Current { get; private set; }

        public static void Replace(IEngine engine)
        {
            Current = engine;
        }
    }

    public interface INopFileProvider
    {
        string MapPath(string path);
        string Combine(params string[] paths);
        bool FileExists(string filePath);
        long FileLength(string path);
        void DeleteFile(string filePath);
        IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true);
        string[] GetDirectories(string path, string searchPattern, bool topDirectoryOnly);
        Task<byte[]> ReadAllBytesAsync(string filePath);
    }

    /// <summary>File access relative to the application's content root</summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(string contentRoot)
        {
            _root = contentRoot;
        }

        public string MapPath(string path)
        {
            path = path.Replace("~/", "").TrimStart('/').Replace('\\', '/');
            return Path.Combine(_root, path);
        }

        public string Combine(params string[] paths) => Path.Combine(paths);

        public bool FileExists(string filePath) => File.Exists(filePath);

        public long FileLength(string path) => File.Exists(path) ? new FileInfo(path).Length : -1;

        public void DeleteFile(string filePath) => File.Delete(filePath);

        public IEnumerable<string> EnumerateFiles(string directoryPath, string searchPattern, bool topDirectoryOnly = true)
        {
            return Directory.EnumerateFiles(directoryPath, searchPattern,
                topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);
        }

        public string[] GetDirectories(string path, string searchPattern, bool topDirectoryOnly)
        {
            return Directory.GetDirectories(path, searchPattern,
                topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);
        }

        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
    }
}

namespace Nop.Core.Http.Extensions
{
    public static class SessionExtensions
    {
        public static void Set<T>(this ISession session, string key, T value)
        {
            session.SetString(key, JsonSerializer.Serialize(value));
        }

        public static T Get<T>(this ISession session, string key)
        {
            var value = session.GetString(key);
            return value == null ? default : JsonSerializer.Deserialize<T>(value);
        }
    }
}
