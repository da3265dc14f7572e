using Storefront.Render.Core.Interfaces;

namespace Storefront.Render.Infrastructure.TemplateEngine;

/// <summary>
/// Scoped Cache for sync and joins inner operations. Not compatible with async.
/// </summary>
public class ScopedMemoryCache : IScopedMemoryCache
{
    private readonly Dictionary<string, object> _dictionaryCache;

    /// <summary>
    /// Initializes a new instance of the <see cref="ScopedMemoryCache" /> class.
    /// </summary>
    public ScopedMemoryCache()
    {
        _dictionaryCache = new Dictionary<string, object>();
    }

    /// <inheritdoc/>
    public void Add<TCache>(string key, TCache cache)
        where TCache : class
    {
        // TryAdd keeps the first value stored under a key, so a second Add with the same key is
        // ignored and never throws.
        _dictionaryCache.TryAdd(key, cache);
    }

    /// <inheritdoc/>
    public TCache? Get<TCache>(string key)
        where TCache : class
    {
        if (_dictionaryCache.TryGetValue(key, out object? cache))
        {
            // A stored value of another type makes this cast throw InvalidCastException rather
            // than return null.
            return cache != null ? (TCache)cache : null;
        }

        return default;
    }
}
