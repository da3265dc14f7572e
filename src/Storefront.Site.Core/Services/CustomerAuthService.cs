using Storefront.Site.Core.DTOs;
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Core.Interfaces.Repositories;

namespace Storefront.Site.Core.Services
{
    /// <summary>
    /// Checks a customer access token against the auth level that a page route asks for.
    /// </summary>
    public class CustomerAuthService
    {
        private readonly ICustomerAuthRepository _customerAuthRepository;

        public CustomerAuthService(ICustomerAuthRepository customerAuthRepository)
        {
            _customerAuthRepository = customerAuthRepository;
        }

        /// <summary>
        /// A route with no auth level is open to anyone; otherwise the token's login type (New,
        /// Simple, Authenticated) must reach the level. The token read is returned either way.
        /// </summary>
        public async Task<(bool isAuthorized, CustomerAccessToken? customerToken)> CheckAuthLevel(AuthLevel? authLevel, string? customerAccessToken)
        {
            var customerToken = string.IsNullOrEmpty(customerAccessToken)
                ? null
                : await _customerAuthRepository.GetCustomerAccessToken(customerAccessToken);

            if (authLevel is null)
            {
                return (true, customerToken);
            }

            // LoginTypeEnum starts at 1 and AuthLevel at 0, in the same order.
            var isAuthorized = customerToken?.Tipo is { } tipo && (int)tipo - 1 >= (int)authLevel;
            return (isAuthorized, customerToken);
        }
    }
}
