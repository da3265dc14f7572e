/*
 * Checks the Redis-backed ICacheHelper against a live server. Services registers the helper
 * through AddCacheHelper with the connection string localhost:6379. The tests then read Redis
 * directly through the same IConnectionMultiplexer to see which keys still exist. Each test puts a
 * fresh GUID in its keys, so runs do not share keys.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using Storefront.Shared.Enums;
using Storefront.Shared.Extensions;
using Storefront.Shared.Interfaces;

namespace Storefront.Tests;

public class CacheRedisTests
{
    /// <summary>
    /// The provider is built once for the class, so both tests share one registration and one
    /// connection.
    /// </summary>
    private static readonly ServiceProvider Services = new ServiceCollection().AddCacheHelper(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:Redis"] = "localhost:6379" }).Build()).BuildServiceProvider();

    [Fact]
    public async Task The_removal_helpers_drop_exactly_the_keys_under_their_prefix_on_redis()
    {
        var cache = Services.GetRequiredService<ICacheHelper>();
        var redis = Services.GetRequiredService<IConnectionMultiplexer>().GetDatabase();
        // The GUID makes the host unique, so keys from earlier runs cannot fall under the prefixes
        // removed below.
        var host = $"Shop-{Guid.NewGuid():N}.example";
        // The six keys differ by project, by path segments and by host. The last key uses "other-"
        // + host, so it does not begin with this host's prefix and only RemoveByKey drops it.
        string[] keys =
        [
            ICacheHelper.GetKey(host, EnumProject.Site, ["store"], "main"),
            ICacheHelper.GetKey(host, EnumProject.Site, ["store", "preview", "Dark"], "draft"),
            ICacheHelper.GetKey(host, EnumProject.Site, ["store", "preview", "Light"], "draft"),
            ICacheHelper.GetKey(host, EnumProject.Files, ["GetActiveTheme"]),
            ICacheHelper.GetKey(host, EnumProject.Render, ["default", "Pages"], "home.html"),
            ICacheHelper.GetKey("other-" + host, EnumProject.Site, ["store"]),
        ];
        foreach (var key in keys) await cache.Set(key, "cached");
        // Returns one digit per key, in array order, with "1" where the key still exists in Redis;
        // for example, "101111" means only keys[1] is gone.
        async Task<string> Left() => string.Concat(await Task.WhenAll(keys.Select(async k => await redis.KeyExistsAsync(k) ? "1" : "0")));

        Assert.Equal("111111", await Left());
        Assert.Equal("cached", await cache.Get<string>(keys[4]));
        // Only the Dark preview key goes; the Light key, also under store/preview, stays.
        await cache.RemovePreviewSiteStoreCacheByHost(host, "Dark");
        Assert.Equal("101111", await Left());
        // Drops keys[3], the Files GetActiveTheme key.
        await cache.RemoveActiveThemeCacheByStore(host);
        Assert.Equal("101011", await Left());
        // Drops the remaining Site store keys of this host, keys[0] and keys[2], but not the other
        // host's key.
        await cache.RemoveSiteStoreCacheByHost(host);
        Assert.Equal("000011", await Left());
        await cache.RemoveByPrefix(ICacheHelper.GetKey(host, EnumProject.Render, ["default"]));
        Assert.Equal("000001", await Left());
        await cache.RemoveByKey(keys[5]);
        Assert.Equal("000000", await Left());
    }

    [Fact]
    public async Task A_key_is_read_as_written_and_a_missing_value_type_is_fetched_and_cached()
    {
        var cache = Services.GetRequiredService<ICacheHelper>();
        var key = $"Storefront-Shop-{Guid.NewGuid():N}";
        var calls = 0;
        // The first call returns 7 and any later call returns -1, so a second fetch would show as
        // a wrong value and as calls above 1.
        Task<int> Source() => Task.FromResult(++calls == 1 ? 7 : -1);

        await cache.Set(key, "cached");

        Assert.Equal("cached", await cache.Get<string>(key));
        // The second GetOrSetAsync must read 7 from the cache rather than call Source again.
        Assert.Equal(7, await cache.GetOrSetAsync(key + "-Count", Source));
        Assert.Equal(7, await cache.GetOrSetAsync(key + "-Count", Source));
        Assert.Equal(1, calls);
    }
}
