/*
 * Works out where partner visitors are sent, and stores an open partner's access token in a
 * response cookie. Closed and client partners get a redirect URL, built from the store's partner
 * page routes when they exist and otherwise from fixed paths under the checkout URL. Open partners
 * go through a chain of calls. The alias is looked up through a query repository. A non-empty
 * token is then written as a cookie whose lifetime comes from a shop setting, which is cached for
 * non-local stores. The cookie's domain is the request host with known prefixes and store
 * subdomains removed. Both public handlers also mark the response as not cacheable through the
 * shared HTTP context.
 */
using Microsoft.AspNetCore.Http;
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Core.Entities.Shop;
using Storefront.Site.Core.Entities.Uris;
using Storefront.Site.Core.Interfaces.Entities;
using Storefront.Site.Core.Interfaces.Repositories;
using Storefront.Site.Core.Interfaces.Services;
using Storefront.Shared.Enums;
using Storefront.Shared.Interfaces;
using Storefront.Shared.Models;
using System.Text.Json;

namespace Storefront.Site.Core.Services
{
    public class PartnerService : IPartnerService
    {
        /// <summary>
        /// Runs the alias query whose JSON result yields the partner access token.
        /// </summary>
        private readonly IQueryResultRepository _queryResultRepository;
        private readonly ISettingsRepository _settingsRepository;
        private readonly IHttpContextAccessor _httpContextAccessor;
        /// <summary>
        /// Supplies the checkout URL, local/checkout flags, partner page settings and the store
        /// name used in cache keys.
        /// </summary>
        private readonly IStore _store;
        private readonly ICacheHelper _cacheHelper;

        /// <summary>
        /// The cache helper may be null when the legacy constructor is used; only the non-local
        /// path of SetPartnerAccessTokenCookie reads it, and skips it when null.
        /// </summary>
        public PartnerService(IQueryResultRepository queryResultRepository, ISettingsRepository settingsRepository, IHttpContextAccessor httpContextAccessor, IStore store, ICacheHelper cacheHelper)
        {
            _queryResultRepository = queryResultRepository;
            _settingsRepository = settingsRepository;
            _httpContextAccessor = httpContextAccessor;
            _store = store;
            _cacheHelper = cacheHelper;
        }

        // Manter para não quebrar dependências legadas
        public PartnerService(IQueryResultRepository queryResultRepository, ISettingsRepository settingsRepository, IHttpContextAccessor httpContextAccessor, IStore store)
            : this(queryResultRepository, settingsRepository, httpContextAccessor, store, null)
        {
        }

        /// <summary>
        /// Manipula partner clientes e fechados
        /// </summary>
        /// <param name="partnerSubtype">Partner subtype</param>
        /// <returns>URL de redirecionamento</returns>
        public string HandleClosedAndClientPartners(PartnerSubtype? partnerSubtype)
        {
            var storefrontUrl = _store.CheckoutUrl;

            // TryAdd leaves an existing Cache-Control header untouched. It runs before the null
            // check, so even the plain checkout redirect carries it.
            _httpContextAccessor.HttpContext.Response.Headers.TryAdd("Cache-Control", "no-cache, no-store, must-revalidate");

            if (!partnerSubtype.HasValue)
            {
                return storefrontUrl;
            }

            // Configured routes are used only for checkout-hosted or local stores, and they
            // produce a site-relative path rather than an absolute URL.
            if (_store.StorefrontCheckout || _store.IsLocal)
            {
                PageSetting? partnerPage = _store.GetPageSetting(PageKind.PARTNER);
                if (partnerPage is not null)
                {
                    var partnerTypes = partnerPage.Routes;

                    // A null or empty route list falls through to the fixed paths below.
                    if (partnerTypes?.Any() == true)
                    {
                        // clientes
                        var clientType = partnerTypes.FirstOrDefault(c => c.Name != null && c.Name.Equals(PartnerSubtype.CLIENT.ToString(), StringComparison.OrdinalIgnoreCase));

                        // Route names match the enum name case-insensitively, so a route named
                        // "client" with Url "cliente" on a page with Url "parceiros" gives
                        // "/parceiros/cliente".
                        if (partnerSubtype.Equals(PartnerSubtype.CLIENT) && clientType is not null)
                        {
                            return $"/{partnerPage.Url}/{clientType.Url}";
                        }

                        // fechados
                        var closedType = partnerTypes.FirstOrDefault(c => c.Name != null && c.Name.Equals(PartnerSubtype.CLOSED.ToString(), StringComparison.OrdinalIgnoreCase));

                        if (partnerSubtype.Equals(PartnerSubtype.CLOSED) && closedType is not null)
                        {
                            return $"/{partnerPage.Url}/{closedType.Url}";
                        }
                    }
                }
            }

            // Reached when no configured route matched the requested subtype. A subtype other than
            // CLIENT or CLOSED gets the bare checkout URL.
            if (partnerSubtype.Equals(PartnerSubtype.CLIENT))
            {
                return $"{storefrontUrl}Parceiros/Cliente";
            }
            if (partnerSubtype.Equals(PartnerSubtype.CLOSED))
            {
                return $"{storefrontUrl}Parceiros/Fechado";
            }
            else
            {
                return storefrontUrl;
            }
        }

        /// <summary>
        /// Manipula partner aberto
        /// </summary>
        /// <param name="alias">Apelido do partner</param>
        /// <returns></returns>
        public async Task HandleOpenPartnerAsync(string alias)
        {
            // Busca o token partner pelo Alias
            string? partnerAccessToken = await GetPartnerAccessTokenAsync(alias);

            // A failed lookup, a missing partner and an empty token all return here without
            // touching headers or cookies.
            if (string.IsNullOrWhiteSpace(partnerAccessToken))
            {
                return;
            }

            _httpContextAccessor.HttpContext.Response.Headers.TryAdd("Cache-Control", "no-cache, no-store, must-revalidate");

            await SetPartnerAccessTokenCookie(partnerAccessToken);
        }

        /// <summary>
        /// Cria o cookie do Partner Access Token com tempo de expiração definido nas configurações.
        /// </summary>
        /// <param name="partnerAccessToken">Token de acesso do parceiro.</param>
        public async Task SetPartnerAccessTokenCookie(string partnerAccessToken)
        {
            // Kept when the setting is missing, the lookup fails or its value is not an integer.
            int expirationInMinutes = 60;

            // Local stores never read the cache or the settings repository and always get 60
            // minutes.
            if (_store.IsLocal)
            {
                SetPartnerCookieWithExpiration(partnerAccessToken, expirationInMinutes);
                return;
            }

            string cacheKey = ICacheHelper.GetKey(_store.StoreName, EnumProject.core, new[] { "configuration", "partner-cookie-expiration" });
            ShopSetting? setting = _cacheHelper == null ? null : await _cacheHelper.Get<ShopSetting>(cacheKey);

            if (setting is null)
            {
                // Runs on a cache miss and whenever no cache helper was injected; a failed result
                // leaves the setting null.
                Result<ShopSetting?> dataResult = await _settingsRepository.GetShopSetting("MinutosExpiracaoCookieParceiro");
                if (dataResult.IsSuccess)
                {
                    setting = dataResult.Content;
                }
            }

            // A value of "30" gives a 30-minute cookie, while "abc" keeps 60 and is not cached. A
            // parsed setting is stored again on every call, including when it came from the cache.
            if (setting is not null && int.TryParse(setting.Value, out int expirationConfigMinutes))
            {
                expirationInMinutes = expirationConfigMinutes;
                if (_cacheHelper != null)
                    await _cacheHelper.Set(cacheKey, setting, TimeSpan.FromMinutes(120), TimeSpan.FromMinutes(30));
            }

            SetPartnerCookieWithExpiration(partnerAccessToken, expirationInMinutes);
        }

        private void SetPartnerCookieWithExpiration(string partnerAccessToken, int expirationInMinutes)
        {
            // Expiry is an absolute UTC time computed per call. Path "/" makes the cookie visible
            // to the whole site.
            _httpContextAccessor.HttpContext.Response.Cookies.Append(
                "sf_partner_access_token",
                partnerAccessToken,
                new CookieOptions
                {
                    Path = "/",
                    Expires = DateTime.UtcNow.AddMinutes(expirationInMinutes),
                    Domain = FormatCookieDomain(_httpContextAccessor.HttpContext.Request.Host.Host)
                });
        }

        /// <summary>
        /// Busca o PartnerAccessToken pelo Alias
        /// </summary>
        /// <param name="alias">Apelido do partner</param>
        /// <returns></returns>
        private async Task<string?> GetPartnerAccessTokenAsync(string alias)
        {
            // Replace removes every case-insensitive occurrence, not only a leading one, so
            // "Parceiros/acme" becomes "acme".
            var queryParameters = new
            {
                alias = alias.Replace("parceiros/", string.Empty, StringComparison.InvariantCultureIgnoreCase)
            };

            // Asks for at most one partner, filtered by a one-element alias list.
            var query = @"query($alias: String!){
                            partners(first: 1, alias: [$alias]){
                                nodes{
                                    partnerAccessToken
                                }
                            }
                        }";

            var dataResult = await _queryResultRepository.GetResult(query, queryParameters);

            if (!dataResult.IsSuccess)
            {
                return null;
            }

            // Content is turned into text and parsed again. Invalid JSON throws here, before the
            // try block, so the caller sees the exception.
            var jsonDocument = JsonDocument.Parse(dataResult.Content.ToString());

            try
            {
                var partnersElement = jsonDocument.RootElement;

                // The token is expected at partners.nodes directly under the root; any other shape
                // returns null.
                if (partnersElement.TryGetProperty("partners", out JsonElement partners) &&
                    partners.TryGetProperty("nodes", out JsonElement nodes))
                {
                    // An empty nodes array yields a default element whose kind is Undefined, which
                    // makes the next check fail and return null.
                    var firstNode = nodes.EnumerateArray().FirstOrDefault();

                    if (firstNode.ValueKind == JsonValueKind.Object &&
                        firstNode.TryGetProperty("partnerAccessToken", out JsonElement partnerAccessTokenElement))
                    {
                        // A JSON null gives null; a non-string value makes GetString throw.
                        return partnerAccessTokenElement.GetString();
                    }
                }

                return null;
            }
            finally
            {
                // Disposing returns the parser's pooled buffers.
                jsonDocument?.Dispose();
            }
        }

        /// <summary>
        /// Retira subdominios do host
        /// </summary>
        /// <param name="host">Host onde o portal esta hospedado.</param>
        /// <returns></returns>
        private string FormatCookieDomain(string host)
        {
            // A blank host yields an empty domain string.
            if (string.IsNullOrWhiteSpace(host))
            {
                return string.Empty;
            }

            host = host.Replace("https://", string.Empty)
                       .Replace("http://", string.Empty)
                       .Replace("www.", string.Empty)
                       .Replace("www2.", string.Empty)
                       .Replace("hlog.", string.Empty)
                       .Replace("/", string.Empty);

            // A host that starts with one of these store subdomains loses it, and only it, so
            // "loja.minhaloja.com.br" gives "minhaloja.com.br".
            if (host.StartsWith("lojas.")
                || host.StartsWith("loja.")
                || host.StartsWith("shop.")
                || host.StartsWith("portalvendas.")
                || host.StartsWith("marketplace."))
            {
                host = host.Substring(host.IndexOf('.') + 1);
            }

            // Hosts without a listed subdomain, such as "localhost", come back unchanged apart
            // from the removals above.
            return host;
        }
    }
}
