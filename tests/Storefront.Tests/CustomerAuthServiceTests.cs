/*
 * Checks CustomerAuthService.CheckAuthLevel against a TokenRepository that maps three tokens to
 * login types and every other token to null. Each case compares the authorization flag and whether
 * a customer token came back.
 */
using Storefront.Shared.Enums;
using Storefront.Site.Core.DTOs;
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Core.Interfaces.Repositories;
using Storefront.Site.Core.Services;

namespace Storefront.Tests;

public class CustomerAuthServiceTests
{
    private class TokenRepository : ICustomerAuthRepository
    {
        /// <summary>
        /// Unknown tokens, null included, fall to the default arm and give null.
        /// </summary>
        public Task<CustomerAccessToken> GetCustomerAccessToken(string token) => Task.FromResult(token switch
        {
            "new" => new CustomerAccessToken { Tipo = LoginTypeEnum.New, UsuarioId = 1 },
            "simple" => new CustomerAccessToken { Tipo = LoginTypeEnum.Simple, UsuarioId = 2 },
            "auth" => new CustomerAccessToken { Tipo = LoginTypeEnum.Authenticated, UsuarioId = 3 },
            _ => null!
        });
    }

    /// <summary>
    /// A null level lets any request through, even one without a token. Otherwise the token's type
    /// must reach the route's level, so Simple fails an Authenticated route and New fails a Simple
    /// one.
    /// </summary>
    [Theory]
    [InlineData(null, null, true)]
    [InlineData(null, "simple", true)]
    [InlineData(AuthLevel.New, null, false)]
    [InlineData(AuthLevel.New, "unknown", false)]
    [InlineData(AuthLevel.Authenticated, "simple", false)]
    [InlineData(AuthLevel.Simple, "new", false)]
    [InlineData(AuthLevel.Simple, "simple", true)]
    [InlineData(AuthLevel.Authenticated, "auth", true)]
    public async Task A_token_passes_when_its_login_type_reaches_the_route_level(AuthLevel? level, string? token, bool authorized)
    {
        var (isAuthorized, customerToken) = await new CustomerAuthService(new TokenRepository()).CheckAuthLevel(level, token);

        Assert.Equal(authorized, isAuthorized);
        // The token is returned whenever it is known, authorized or not: level Simple with "new"
        // is refused yet still yields the customer token.
        Assert.Equal(token is "new" or "simple" or "auth", customerToken is not null);
    }
}
