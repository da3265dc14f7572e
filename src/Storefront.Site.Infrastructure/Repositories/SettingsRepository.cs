/*
 * Reads shop settings by name through a GraphQL query. GetShopSetting calls GetShopSettings with a
 * single name inside a MiniProfiler step and keeps the first entry. Failures from the client are
 * rewrapped with status 500.
 */
using StackExchange.Profiling;
using Storefront.Shared.Models;
using Storefront.Site.Core.Entities.Shop;
using Storefront.Site.Core.Interfaces.Clients;
using Storefront.Site.Core.Interfaces.Repositories;
using System.Text.Json.Serialization;

namespace Storefront.Site.Infrastructure.Repositories;

public class SettingsRepository(IGraphQlClient graphQlClient) : ISettingsRepository
{
    private readonly IGraphQlClient _graphQlClient = graphQlClient;

    public async Task<Result<ShopSetting?>> GetShopSetting(string name)
    {
        using (MiniProfiler.Current.Step($"{nameof(SettingsRepository)}.{nameof(GetShopSetting)}(name = '{name}')"))
        {
            var result = await GetShopSettings(name);

            if (result.IsFailed)
            {
                return Result.Error<ShopSetting?>("[API] [ShopSetting] - " + result.ErrorMessage, result.Exception!, 500);
            }

            // A name the server does not know yields an empty list and so a successful result
            // holding null, not an error.
            var shopSetting = result.Content?.FirstOrDefault();

            return Result.Success(shopSetting);
        }
    }

    public async Task<Result<List<ShopSetting>>> GetShopSettings(params string[] names)
    {
        // The names are sent as one array variable; calling with no names sends an empty array.
        var result = await _graphQlClient.ExecuteAsync<ShopSettingsResponseData>(@"
                query($names: [String]) {
                  shopSettings(settingNames: $names) {
                    name
                    value
                    __typename
                  }
                }", new { names });

        if (result.IsFailed)
        {
            return Result.Error<List<ShopSetting>>(result.ErrorMessage!, result.Exception!, 500);
        }

        return Result.Success(result.Content.Data.ShopSettings);
    }

    /// <summary>
    /// Maps the "shopSettings" root field; the attribute gives the exact lowercase name because the
    /// client deserializes case-sensitively.
    /// </summary>
    public class ShopSettingsResponseData
    {
        [JsonPropertyName("shopSettings")]
        public List<ShopSetting> ShopSettings { get; set; } = null!;
    }
}
