/*
 * Stores and reads store tenants and hosts, and replaces the redirect hostnames of a host.
 */
namespace Storefront.Site.Core.Interfaces.Repositories
{
    public interface IStoreRepository
    {
        Task<List<StoreTenant>> GetTenants();
        Task<StoreTenant> GetTenantByStoreName(string store);
        Task<StoreHost> GetHostAsync(string hostname);
        Task<bool> CreateTenants(List<StoreTenant> tenantHosts);
        Task CreateTenant(StoreTenant tenant);
        Task UpdateTenant(StoreTenant tenant);
        Task CreateHost(StoreHost host);
        Task UpdateHost(StoreHost host);
        /// <summary>
        /// Removes all redirects of a host by id; CreateHostRedirects then adds new hostnames for
        /// that same id.
        /// </summary>
        Task RemoveRedirectsByHostId(long hostId);
        Task CreateHostRedirects(long hostId, IEnumerable<string> redirectHostnames);
    }
}
