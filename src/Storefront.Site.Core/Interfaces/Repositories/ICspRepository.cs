/*
 * Gets the list of content security policy URLs for a store name.
 */
namespace Storefront.Site.Core.Interfaces.Repositories
{
    public interface ICspRepository
    {
        Task<List<string>> GetStoreCspUrls(string store);
    }
}
