/*
 * Looks up a customer access token's details with a GraphQL query and maps them to a
 * CustomerAccessToken. It returns null both when the call fails and when the server returns no
 * token details.
 */
using Storefront.Site.Core.DTOs;
using Storefront.Site.Core.Interfaces.Clients;
using Storefront.Site.Core.Interfaces.Repositories;

namespace Storefront.Site.Infrastructure.Repositories;

public class CustomerAuthGraphRepository(IGraphQlClient graphQlClient) : ICustomerAuthRepository
{
    private readonly IGraphQlClient _graphQlClient = graphQlClient;

    public async Task<CustomerAccessToken?> GetCustomerAccessToken(string token)
    {
        var retorno = await _graphQlClient.ExecuteAsync<CustomerAccessTokenGraphData>(@"
            query CustomerAccessTokenDetails($customerAccessToken: String!) {
              customerAccessTokenDetails(customerAccessToken: $customerAccessToken) {
                isMaster
                origin
                type
                validUntil
                customerId
              }
            }", new { customerAccessToken = token });

        // An API failure and an unknown token both give null, so callers cannot tell them apart.
        if (retorno.IsFailed || retorno.Content.Data?.CustomerAccessToken == null)
        {
            return null;
        }

        var customerToken = retorno.Content.Data;

        // Only the type and customer id are copied; the type is cast directly to LoginTypeEnum.
        return new CustomerAccessToken
        {
            Tipo = (Storefront.Shared.Enums.LoginTypeEnum)customerToken.CustomerAccessToken.Type,
            UsuarioId = customerToken.CustomerAccessToken.CustomerId
        };
    }
}
