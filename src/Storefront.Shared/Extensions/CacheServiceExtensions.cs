using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;
using Storefront.Shared.Helpers;
using Storefront.Shared.Interfaces;

namespace Storefront.Shared.Extensions
{
    public static class CacheServiceExtensions
    {
        /// <summary>
        /// Registers CacheHelper over Redis when ConnectionStrings:Redis is set, with a multiplexer
        /// on the same server for the prefix removals; otherwise over the in-memory cache.
        /// </summary>
        public static IServiceCollection AddCacheHelper(this IServiceCollection services, IConfiguration configuration)
        {
            var redis = configuration.GetConnectionString("Redis");
            if (string.IsNullOrEmpty(redis))
            {
                services.AddDistributedMemoryCache();
            }
            else
            {
                var multiplexer = ConnectionMultiplexer.Connect(redis);
                services.AddSingleton<IConnectionMultiplexer>(multiplexer);
                services.AddStackExchangeRedisCache(options => options.ConnectionMultiplexerFactory = () => Task.FromResult<IConnectionMultiplexer>(multiplexer));
            }

            services.AddHttpClient();
            services.AddSingleton<ICacheHelper, CacheHelper>();
            return services;
        }
    }
}
