/*
 * Wraps an optional IDistributedCache and an optional Redis connection as the program's cache.
 * Values go in as JSON strings or raw bytes under lowercased keys. When the caller gives no
 * expiration, entries get a 10-minute absolute and 2-minute sliding lifetime. The readers answer a
 * missing cache or any failure with default or null, so callers see a miss. GetOrSetAsync builds
 * read-through caching on the untyped reader and Set. Bulk removal goes straight to Redis by key
 * pattern, with prefixes built by ICacheHelper.GetKey.
 */
using Microsoft.Extensions.Caching.Distributed;
using StackExchange.Redis;
using Storefront.Shared.Enums;
using Storefront.Shared.Interfaces;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Storefront.Shared.Extensions;


namespace Storefront.Shared.Helpers
{
    public class CacheHelper : ICacheHelper
    {
        private readonly IDistributedCache _dcache;

        private readonly IConnectionMultiplexer _connectionMultiplexer;
        private readonly IHttpClientFactory _clientFactory;

        /// <summary>
        /// One instance is shared by every write that passes no expiration.
        /// </summary>
        private static readonly DistributedCacheEntryOptions _dDefaultCacheOpts =
            new DistributedCacheEntryOptions()
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10),
                SlidingExpiration = TimeSpan.FromMinutes(2)
            };

        /// <summary>
        /// Both cache dependencies may be null. The getters guard against a missing distributed
        /// cache, but the setters and removers need it, and RemoveByPrefix needs the Redis
        /// connection.
        /// </summary>
        public CacheHelper(
            IHttpClientFactory clientFactory,
            IDistributedCache distributedCache = null,
            IConnectionMultiplexer connectionMultiplexer = null)
        {
            _dcache = distributedCache;
            _connectionMultiplexer = connectionMultiplexer;
            _clientFactory = clientFactory;
        }

        /// <summary>
        /// When no cache is registered, or on any read or deserialize error, the default value is
        /// returned, so callers see a cache miss. The key is lowercased here, as in the setters.
        /// </summary>
        public async Task<T> Get<T>(string cacheKey)
        {
            if (_dcache == null)
            {
                return default;
            }

            try
            {
                var cacheContent = await _dcache.GetStringAsync(cacheKey.ToLower());

                if (!string.IsNullOrWhiteSpace(cacheContent))
                {
                    return JsonSerializer.Deserialize<T>(cacheContent);
                }

                return default;
            }
            catch (Exception ex)
            {
                return default;
            }
        }


        // this is usefull when we need to synchronously get something from cache
        public T GetSync<T>(string cacheKey)
        {
            if (_dcache == null)
            {
                return default;
            }

            try
            {
                var cacheContent = _dcache.GetString(cacheKey.ToLower());

                if (!string.IsNullOrWhiteSpace(cacheContent))
                {
                    return JsonSerializer.Deserialize<T>(cacheContent);
                }

                return default;
            }
            catch (Exception ex)
            {
                return default;
            }
        }

        public async Task<object> Get(string cacheKey, Type type, JsonSerializerOptions options = null)
        {
            if (_dcache == null)
            {
                return null;
            }

            try
            {
                var cacheContent = await _dcache.GetStringAsync(cacheKey.ToLower());

                if (!string.IsNullOrWhiteSpace(cacheContent))
                {
                    // A null options argument makes the serializer use its defaults.
                    return JsonSerializer.Deserialize(cacheContent, type, options);
                }

                return null;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Any failure, including a cache that was never registered, ends in the catch and yields
        /// null, the same as a missing key.
        /// </summary>
        public async Task<byte[]> GetBytes(string cacheKey)
        {
            try
            {
                return await _dcache.GetAsync(cacheKey.ToLower());
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        public async Task Set(string cacheKey, object content, TimeSpan? absoluteExpiration = null, TimeSpan? slidingExpiration = null, JsonSerializerOptions options = null)
        {
            var dcacheOptions = GetDCacheOptionsOrDefault(absoluteExpiration, slidingExpiration);
            // Even null content is serialized, storing the JSON text null, which the getters later
            // read back as default or null.
            await _dcache.SetStringAsync(cacheKey.ToLower(), JsonSerializer.Serialize(content, options), dcacheOptions);
        }

        /// <summary>
        /// absoluteExpiration is not nullable, so this overload always builds fresh options and
        /// never uses the shared defaults; without slidingExpiration there is no sliding window.
        /// </summary>
        public void SetSync<T>(string cacheKey, T content, TimeSpan absoluteExpiration, TimeSpan? slidingExpiration = null)
        {
            var dcacheOptions = GetDCacheOptionsOrDefault(absoluteExpiration, slidingExpiration);
            _dcache.SetString(cacheKey.ToLower(), JsonSerializer.Serialize(content), dcacheOptions);
        }

        public async Task SetBytes(string cacheKey, byte[] content, TimeSpan? absoluteExpiration = null, TimeSpan? slidingExpiration = null)
        {
            var dcacheOptions = GetDCacheOptionsOrDefault(absoluteExpiration, slidingExpiration);
            await _dcache.SetAsync(cacheKey.ToLower(), content, dcacheOptions);
        }

        /// <summary>
        /// A miss is told by the untyped getter's null, so a cached default value, such as 0 for a
        /// value type, still counts as a hit. A null result from the source is still serialized and
        /// stored.
        /// </summary>
        public async Task<T> GetOrSetAsync<T>(string key, Func<Task<T>> getSourceData, TimeSpan? absoluteExpiration = null, TimeSpan? slidingExpiration = null)
        {
            // Get catches its own errors, so an unreadable entry counts as a miss and is
            // overwritten with fresh source data. A stored null also reads back as null, so a null
            // source result is fetched again on every call.
            var data = await Get(key, typeof(T));
            if (data != null)
            {
                return (T)data;
            }

            var result = await getSourceData();
            await Set(key, result, absoluteExpiration, slidingExpiration);
            return result;
        }

        public async Task RemoveByPrefix(string prefix)
        {
            // Keys are listed on each server with the pattern prefix*, then deleted one at a time
            // from this database. The prefix is used as given, while keys written by this class
            // are lowercased, so a prefix with capitals won't match them; GetKey output is already
            // lowercase. For example, storefront-shop-site-store also matches
            // storefront-shop-site-store-preview-dark.
            var db = _connectionMultiplexer.GetDatabase();

            foreach (var endpoint in _connectionMultiplexer.GetEndPoints())
            {
                var server = _connectionMultiplexer.GetServer(endpoint);
                var keysPattern = $"{prefix}*";

                var keys = server.Keys(database: db.Database, pattern: keysPattern)?.ToArray();

                if (keys != null)
                {
                    foreach (var key in keys)
                    {
                        await db.KeyDeleteAsync(key);
                    }
                }
            }
        }

        public async Task RemoveByKey(string key)
        {
            await _dcache.RemoveAsync(key.ToLower());
        }

        /// <summary>
        /// Giving either value switches off both defaults. With only a 5-minute slidingExpiration
        /// there is no absolute cap, so an entry read at least every 5 minutes never expires; with
        /// only absoluteExpiration there is no sliding window.
        /// </summary>
        private DistributedCacheEntryOptions GetDCacheOptionsOrDefault(TimeSpan? absoluteExpiration = null, TimeSpan? slidingExpiration = null)
        {
            if (!absoluteExpiration.HasValue && !slidingExpiration.HasValue)
            {
                return _dDefaultCacheOpts;
            }

            return new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = absoluteExpiration,
                SlidingExpiration = slidingExpiration,
            };
        }

        /// <summary>
        /// Host shop gives the prefix storefront-shop-site-store, which also covers the preview
        /// keys the next method clears.
        /// </summary>
        public async Task RemoveSiteStoreCacheByHost(string host)
        {
            await RemoveByPrefix(ICacheHelper.GetKey(
                host,
                EnumProject.Site,
                new string[] { "store" }
            ));
        }

        public async Task RemovePreviewSiteStoreCacheByHost(string host, string theme)
        {
            await RemoveByPrefix(ICacheHelper.GetKey(
                host,
                EnumProject.Site,
                new string[] { "store", "preview", theme }
            ));
        }

        /// <summary>
        /// Here the store name fills the key's store segment under the Files project, for example
        /// storefront-shop-files-getactivetheme.
        /// </summary>
        public async Task RemoveActiveThemeCacheByStore(string store)
        {
            await RemoveByPrefix(ICacheHelper.GetKey(
                store,
                EnumProject.Files,
                new string[] { "GetActiveTheme" }
            ));
        }
    }
}
