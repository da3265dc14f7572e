/*
 * Declares the cache contract that CacheHelper implements, plus a static key builder shared by
 * callers and by the helper's own removal methods.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Storefront.Shared.Enums;
using Storefront.Shared.Extensions;

namespace Storefront.Shared.Interfaces;

public interface ICacheHelper
{
    /// <summary>
    /// Joins Storefront, the optional store name, the project and each plain part with hyphens,
    /// then appends the SHA-1 hex of the Base64 JSON of any hashed parts, and lowercases the whole.
    /// For example, ("MyShop", Site, ["store"]) gives storefront-myshop-site-store, and adding
    /// hashed part 5 appends the 40-character hash of "[5]" encoded. A null store name or null
    /// plain-parts array is left out, and Core and core both become the segment core.
    /// </summary>
    public static string GetKey(string storeName, EnumProject project, string[] plainParams, params object[] hashedParams)
    {
        string storeNameKey = "Storefront";
        if (storeName != null)
        {
            storeNameKey += $"-{storeName}";
        }
        storeNameKey += $"-{project}";
        if (plainParams != null)
        {
            foreach (var param in plainParams)
            {
                storeNameKey += $"-{param}";
            }
        }
        if (hashedParams.Length > 0)
        {
            var serializedHashedParams = hashedParams.Base64Encode();
            var hashedParamsComputed = serializedHashedParams.ComputeSha1Hash();
            storeNameKey += $"-{hashedParamsComputed}";
        }
        // Lowercasing makes keys case-insensitive, and the getters and setters also lowercase their keys.
        return storeNameKey.ToLower();

    }

    Task<T> GetOrSetAsync<T>(string key, Func<Task<T>> getSourceData = null, TimeSpan? absoluteExpiration = null, TimeSpan? slidingExpiration = null);
    Task<T> Get<T>(string cacheKey);
    T GetSync<T>(string cacheKey);
    Task<object> Get(string cacheKey, Type type, JsonSerializerOptions options = null);
    Task<byte[]> GetBytes(string cacheKey);
    Task Set(string cacheKey, object content, TimeSpan? absoluteExpiration = null, TimeSpan? slidingExpiration = null, JsonSerializerOptions options = null);
    void SetSync<T>(string cacheKey, T content, TimeSpan absoluteExpiration, TimeSpan? slidingExpiration = null);
    Task SetBytes(string cacheKey, byte[] content, TimeSpan? absoluteExpiration = null, TimeSpan? slidingExpiration = null);
    Task RemoveByPrefix(string prefix);
    Task RemoveByKey(string key);
    Task RemoveSiteStoreCacheByHost(string host);
    Task RemovePreviewSiteStoreCacheByHost(string host, string theme);
    Task RemoveActiveThemeCacheByStore(string store);
}
