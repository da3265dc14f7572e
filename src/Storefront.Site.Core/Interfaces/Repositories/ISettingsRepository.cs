/*
 * Reads shop settings, one by name or several through a params array.
 */
using Storefront.Site.Core.Entities.Shop;

namespace Storefront.Site.Core.Interfaces.Repositories;

public interface ISettingsRepository
{
    Task<Result<ShopSetting>> GetShopSetting(string name);
    Task<Result<List<ShopSetting>>> GetShopSettings(params string[] names);
}
