/*
 * Looks up a customer access token by its token string.
 */
using Storefront.Site.Core.DTOs;

namespace Storefront.Site.Core.Interfaces.Repositories
{
    public interface ICustomerAuthRepository
    {
        Task<CustomerAccessToken> GetCustomerAccessToken(string token);
    }
}
