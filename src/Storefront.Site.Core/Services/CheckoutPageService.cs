/*
 * Renders checkout, login, account and partner pages by running up to two queries and handing
 * their results to the page renderer. Each public builder adds customer-token variables to the
 * caller's dictionary and then calls BuildPage. BuildPage runs the route's own query, then a
 * shared "common.graphql" query keyed by page type and URL, which is cached when a cache helper is
 * supplied. A failed step stops the build and returns its error message. The request host and path
 * are read once, in the constructor, to form the settings injected into every render.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Storefront.Site.Core.Entities.Settings;
using Microsoft.AspNetCore.Http;
using Storefront.Shared.Enums;
using Storefront.Shared.Models;
using Storefront.Site.Core.DTOs;
using Storefront.Site.Core.Interfaces.Entities;
using Storefront.Site.Core.Interfaces.Repositories;

namespace Storefront.Site.Core.Services
{
    public class CheckoutPageService
    {
        readonly IStore _store;

        readonly IFilesRepository _filesRepository;
        readonly IQueryResultRepository _queryResultRepository;
        readonly IRenderRepository _renderRepository;
        readonly Shared.Interfaces.ICacheHelper _cacheHelper;
        readonly PageInjectedSettings _pageInjectedSettings;

        public CheckoutPageService(
            IFilesRepository filesRepository,
            IQueryResultRepository queryResultRepository,
            IRenderRepository renderRepository,
            IStore store,
            IHttpContextAccessor httpContextAccessor, Shared.Interfaces.ICacheHelper? cacheHelper = null)
        {
            // Reads HttpContext at construction, so the service must be created while a request is
            // active; the scheme is fixed to https.
            var domain = $"https://{httpContextAccessor.HttpContext.Request.Host}";
            // A root path "/" becomes an empty string, while any other path such as "/checkout" is
            // kept unchanged.
            var path = httpContextAccessor.HttpContext.Request.Path.Value == "/" ? string.Empty : httpContextAccessor.HttpContext.Request.Path.Value;

            _filesRepository = filesRepository;
            _queryResultRepository = queryResultRepository;
            _renderRepository = renderRepository;
            // May be null, in which case GetSpQueryResult skips both the cache read and the cache
            // write.
            _cacheHelper = cacheHelper;
            _store = store;

            var pageInjectedUrls = new PageInjectedUrls(store, domain, path);
            _pageInjectedSettings = new PageInjectedSettings(store, pageInjectedUrls);
        }

        public async Task<Result<string>> BuildCheckoutPage(PageSetting pageSetting, Route route, string customerAccessToken, Guid checkoutId, IDictionary<string, object> queryVariables)
        {
            // TryAdd keeps any value the caller already stored under these keys and writes into
            // the caller's own dictionary; a null token is sent as an empty string with
            // hasCustomerAccessToken false.
            queryVariables.TryAdd("checkoutId", checkoutId);
            queryVariables.TryAdd("customerAccessToken", customerAccessToken ?? string.Empty);
            queryVariables.TryAdd("hasCustomerAccessToken", !string.IsNullOrEmpty(customerAccessToken));
            return await BuildPage(pageSetting, route, queryVariables);
        }

        public async Task<Result<string>> BuildLoginPage(PageSetting pageSetting, Route route, string customerAccessToken, IDictionary<string, object> queryVariables)
        {
            queryVariables.TryAdd("customerAccessToken", customerAccessToken ?? string.Empty);
            queryVariables.TryAdd("hasCustomerAccessToken", !string.IsNullOrEmpty(customerAccessToken));
            return await BuildPage(pageSetting, route, queryVariables);
        }

        public async Task<Result<string>> BuildAccountPage(PageSetting pageSetting, Route route, string customerAccessToken, IDictionary<string, object> queryVariables)
        {
            queryVariables.TryAdd("customerAccessToken", customerAccessToken ?? string.Empty);
            queryVariables.TryAdd("hasCustomerAccessToken", !string.IsNullOrEmpty(customerAccessToken));
            return await BuildPage(pageSetting, route, queryVariables);
        }

        public async Task<Result<string>> BuildPartnerPage(PageSetting pageSetting, Route route, string customerAccessToken, IDictionary<string, object> queryVariables)
        {
            queryVariables.TryAdd("customerAccessToken", customerAccessToken ?? string.Empty);
            queryVariables.TryAdd("hasCustomerAccessToken", !string.IsNullOrEmpty(customerAccessToken));
            return await BuildPage(pageSetting, route, queryVariables);
        }

        /// <summary>
        /// The route query runs before the shared query, and an error from either returns before
        /// rendering; the render model exposes them as "route" and "context" beside "config".
        /// </summary>
        async Task<Result<string>> BuildPage(PageSetting pageSetting, Route route, object routeQueryInput)
        {
            var routeQueryResult = await GetRouteQueryResult(route, routeQueryInput);
            if (routeQueryResult.IsFailed)
            {
                return Result.Error<string>(routeQueryResult.ErrorMessage);
            }

            var queryResult = await GetSpQueryResult(pageSetting, route);
            if (queryResult.IsFailed)
            {
                return Result.Error<string>(queryResult.ErrorMessage);
            }

            return await _renderRepository.RenderPage(pageSetting.Type, route.Path, new {
                config = _pageInjectedSettings,
                route = routeQueryResult.Content,
                context = queryResult.Content,
            });
        }

        async Task<Result<object>> GetRouteQueryResult(Route route, object routeQueryInput)
        {
            // A route without a query gives null content rather than an error, so the page renders
            // with a null route value.
            if (string.IsNullOrEmpty(route.Query))
            {
                return (object?)null;
            }

            var query = await _filesRepository.GetQuery(route.Query);
            if (query.IsFailed)
            {
                // Errors carry a "[File]" or "[API]" prefix and the query name, which shows which
                // stage failed.
                return Result.Error<dynamic>($"[File] [{route.Query}] - {query.ErrorMessage}");
            }

            var result = await _queryResultRepository.GetResult(query.Content, routeQueryInput);
            if (result.IsFailed)
            {
                return Result.Error<dynamic>($"[API] [{route.Query}] - {result.ErrorMessage}");
            }

            return result.Content;
        }

        async Task<Result<object>> GetSpQueryResult(PageSetting pageSetting, Route route)
        {
            // For example, page type "Checkout" and route URL "cart" give the key "Checkout/cart".
            var key = $"{pageSetting.Type}/{route.Url}";
            var variables = new { key = key, access_token = _store.PartnerAccessToken, projects = new string[] { "ALL" } };
            // The cache key combines store name, project, theme, the "common" tag and the
            // variables, so it changes with page type, URL and partner token.
            var cacheKey = Shared.Interfaces.ICacheHelper.GetKey(_store.StoreName, EnumProject.SharePoint, new string[] { _store.Theme, "common" }, new object[] { variables });

            object? cacheData = _cacheHelper == null ? null : await _cacheHelper.Get<object>(cacheKey);
            if (cacheData != null)
            {
                return cacheData;
            }

            var query = await _filesRepository.GetQuery("common.graphql");
            if (query.IsFailed)
            {
                // A missing shared query file gives null content instead of an error, so rendering
                // continues with a null context.
                return (object?)null;
            }

            var result = await _queryResultRepository.GetResult(query.Content, variables);
            if (result.IsFailed)
            {
                return Result.Error<dynamic>($"[API] [common.graphql] - {result.ErrorMessage}");
            }

            // Only successful non-null results are cached, so failures and empty results are
            // queried again on the next request.
            if (result.Content != null && _cacheHelper != null)
            {
                await _cacheHelper.Set(cacheKey, result.Content);
            }

            return result.Content;
        }
    }
}
