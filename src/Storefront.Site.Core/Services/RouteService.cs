using Storefront.Site.Core.DTOs.Uris;
using Storefront.Site.Core.Entities.Uris;
using Storefront.Site.Core.Interfaces.Entities;
using Storefront.Site.Core.Interfaces.Repositories;
using Storefront.Site.Core.Interfaces.Services;
using Storefront.Shared.Enums;
using Storefront.Shared.Interfaces;
using Storefront.Shared.Models;
using Serilog;
using StackExchange.Profiling;

namespace Storefront.Site.Core.Services
{
    /// <summary>
    /// Serviço para a rota
    /// </summary>
    public class RouteService : IRouteService
    {
        /// <summary>
        /// Cache helper may be null through the legacy constructor; it is used only for non-local
        /// stores, and only when present.
        /// </summary>
        private readonly IUriRepository _uriRepository;
        private readonly ICacheHelper _cacheHelper;
        private readonly IStore _store;

        /// <summary>
        /// Construtor de RouteService
        /// </summary>
        /// <param name="uriRepository">Repository do Uri</param>
        /// <param name="store">Model do Store</param>
        /// <param name="cacheHelper">Cache helper</param>
        public RouteService(IUriRepository uriRepository, IStore store, ICacheHelper cacheHelper)
        {
            _uriRepository = uriRepository;
            _cacheHelper = cacheHelper;
            _store = store;
        }
        
        // Manter para não quebrar dependências legadas
        public RouteService(IUriRepository uriRepository, IStore store)
            : this(uriRepository, store, null)
        {
        }

        /// <summary>
        /// Verifica o tipo da rota pela url e retorna um UriKind
        /// </summary>
        /// <param name="url">url para verificação</param>
        /// <returns>Retorna um UriKind que detelha o tipo da rota</returns>
        public async Task<Result<SiteUriKind>> VerifyRouteAsync(string url)
        {
            using (MiniProfiler.Current.Step($"VerifyRouteAsync '{url}'"))
            {
                try
                {
                    string? cacheKey = null;

                    if (!_store.IsLocal && _cacheHelper != null)
                    {
                        using (MiniProfiler.Current.Step("Cache search"))
                        {
                            // The key includes theme and partner token, because the route kind for
                            // the same URL can differ per theme and per partner; a missing token
                            // becomes an empty segment.
                            cacheKey = ICacheHelper.GetKey(
                                _store.StoreName,
                                EnumProject.core,
                                new[] { _store.Theme, "urikind", url, _store.PartnerAccessToken ?? string.Empty });

                            var cached = await _cacheHelper.Get<SiteUriKind>(cacheKey);

                            if (cached is not null)
                            {
                                using (MiniProfiler.Current.Step("SiteUriKind - cache hit"))
                                {
                                    return Result.Success(cached);
                                }
                            }
                        }
                    }

                    using (MiniProfiler.Current.Step("SiteUriKind - no cache / miss"))
                    {
                        // A blank URL is sent as an empty string rather than as whitespace or
                        // null.
                        var getUriKindInput = new UriInput()
                        {
                            Url = string.IsNullOrWhiteSpace(url) ? string.Empty : url,
                            PartnerAccessToken = _store.PartnerAccessToken
                        };

                        Result<SiteUriKind> dataResult = await _uriRepository.GetUriKindAsync(getUriKindInput);

                        // Failed lookups are returned without caching, so they are retried on the
                        // next request.
                        if (!dataResult.IsSuccess)
                        {
                            return Result.Error<SiteUriKind>(dataResult.ErrorMessage, dataResult.Exception);
                        }

                        // cacheKey is non-null here because it is set under the same condition.
                        if (!_store.IsLocal && _cacheHelper != null)
                        {
                            using (MiniProfiler.Current.Step("SiteUriKind - set cache"))
                            {
                                // Route kinds are cached for one hour; changes to routes can take
                                // up to that long to show.
                                await _cacheHelper.Set(cacheKey, dataResult.Content, TimeSpan.FromHours(1));
                            }
                        }

                        return Result.Success(dataResult.Content);
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the cache or the repository are logged and returned as an
                    // error result instead of being thrown to the caller.
                    Log.Error(ex, ex.Message);
                    return Result.Error<SiteUriKind>(ex);
                }
            }
        }
    }
}
