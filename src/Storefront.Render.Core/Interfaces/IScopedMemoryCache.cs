/*
 * Contract for storing and reading reference-type values by a string key.
 */
namespace Storefront.Render.Core.Interfaces;


public interface IScopedMemoryCache
{
	void Add<TCache>(string key, TCache cache) where TCache : class;
	TCache? Get<TCache>(string key) where TCache : class;
}
