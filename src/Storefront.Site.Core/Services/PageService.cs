/*
 * Builds storefront HTML for hotsite, search, not-found, product and buy-list pages, and renders
 * named snippets from GraphQL query results. Each page builder follows the same path: it builds a
 * query input, calls GetPageSettingsAndQueryResult for the page setting, query text and result,
 * then calls GetCommonQueryResult for data shared by every page. It passes both, with the
 * request-derived injected settings, to the render repository. When the store is not local,
 * results are cached for one hour under keys built from the store name and theme. Every public
 * builder logs exceptions and turns them into error results instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using Serilog;
using StackExchange.Profiling;
using Storefront.Shared.Enums;
using Storefront.Shared.Interfaces;
using Storefront.Shared.Models;
using Storefront.Site.Core.DTOs;
using Storefront.Site.Core.DTOs.Graph;
using Storefront.Site.Core.DTOs.Page;
using Storefront.Site.Core.DTOs.Search;
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Core.Entities.Snippet;
using Storefront.Site.Core.Entities.Uris;
using Storefront.Site.Core.Extensions;
using Storefront.Site.Core.Interfaces.Clients;
using Storefront.Site.Core.Interfaces.Entities;
using Storefront.Site.Core.Interfaces.Repositories;
using Storefront.Site.Core.Interfaces.Services;

namespace Storefront.Site.Core.Services;

/// <summary>
/// The instance is bound to one request, because the constructor reads the current request's host
/// and path. The partner access token on the shared store can change during a product page build.
/// </summary>
public class PageService : IPageService
{
    private readonly IStore _store;
    private readonly IGraphQlClient _graphQlClient;
    private readonly IQueryResultRepository _queryResultRepository;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly IRenderRepository _renderRepository;
    private readonly IFilesRepository _filesRepository;
    private readonly IPartnerService _partnerService;
    private readonly ICacheHelper _cacheHelper;
    /// <summary>
    /// Built once in the constructor from the request host and path, then handed unchanged to every
    /// render context as pageInjectedSettings.
    /// </summary>
    private readonly PageInjectedSettings _pageInjectedSettings;

    public PageService(
        IRenderRepository renderRepository,
        IGraphQlClient graphQlClient,
        IQueryResultRepository queryResultRepository,
        IHttpContextAccessor httpContextAccessor,
        IFilesRepository filesRepository,
        IPartnerService partnerService, 
        ICacheHelper cacheHelper,
        IStore store)
    {
        // HttpContext is dereferenced without a null check, so construction needs an active
        // request. Outside one, these lines throw NullReferenceException. The scheme is always
        // "https", whatever scheme the request used.
        var host = "https://" + httpContextAccessor.HttpContext.Request.Host;
        // The root path "/" becomes an empty string, so "/" and "" give the same path. Any other
        // path, such as "/shoes", is kept as is.
        var path = httpContextAccessor.HttpContext.Request.Path.Value == "/" ? string.Empty : httpContextAccessor.HttpContext.Request.Path.Value;

        _graphQlClient = graphQlClient;
        _queryResultRepository = queryResultRepository;
        _httpContextAccessor = httpContextAccessor;
        _renderRepository = renderRepository;
        _filesRepository = filesRepository;
        _partnerService = partnerService;
        _store = store;

        var pageInjectedUrls = new PageInjectedUrls(store, host, path);
        this._pageInjectedSettings = new PageInjectedSettings(store, pageInjectedUrls);
        _cacheHelper = cacheHelper;
    }

    /// <summary>
    /// Chains to the main constructor with null for the cache helper. Every other dependency is
    /// passed through unchanged.
    /// </summary>
    public PageService(
        IRenderRepository renderRepository,
        IGraphQlClient graphQlClient,
        IQueryResultRepository queryResultRepository,
        IHttpContextAccessor httpContextAccessor,
        IFilesRepository filesRepository,
        IPartnerService partnerService,
        IStore store
    ) : this(renderRepository, graphQlClient, queryResultRepository, httpContextAccessor, filesRepository, partnerService, null, store)
    {
    }

    /// <summary>
    /// Returns the rendered hotsite HTML, or an error result whose message carries the failing
    /// source's prefix, such as "[File]" or "[API]".
    /// </summary>
    public async Task<Result<string>> BuildHotsitePage(string url, HotsiteSubtype? hotsiteSubtype, List<FilterInput> filters = null, int page = 1, int? pageSize = null, string? cursor = null, string sort = null, decimal? minimumPrice = null, decimal? maximumPrice = null)
    {
        using var profile = MiniProfiler.Current.Step(nameof(BuildHotsitePage));

        try
        {
            var pageKind = PageKind.HOTSITE;
            (string sortKey, string sortDirection) = GetSortOptionOrDefault(sort);
            // The offset only applies when a page size is given. For page 3 with pageSize 20 it is
            // (3-1)*20 = 40, and page 1 gives 0. Without a page size the offset is 0 and
            // ResultSize stays null.
            int? offset = pageSize.HasValue ? (page - 1) * pageSize : 0;
            var input = new PageInput
            {
                Url = url,
                PartnerAccessToken = this._store.PartnerAccessToken,
                Offset = offset,
                ResultSize = pageSize,
                After = cursor,
                SortKey = sortKey,
                SortDirection = sortDirection,
                Filters = filters,
                MinimumPrice = minimumPrice,
                MaximumPrice = maximumPrice,
                ScriptPageTypes = GetScriptPageTypes(PageKind.HOTSITE, url, hotsiteSubtype)
            };

            // The subtype and url are passed on so the hotsite custom page lookup can swap in a
            // different template path and query.
            var pageSettingsResult = await GetPageSettingsAndQueryResult(pageKind, input, hotsiteSubtype, url);
            if (!pageSettingsResult.IsSuccess)
                return Result.Error<string>(pageSettingsResult.ErrorMessage, pageSettingsResult.Exception);

            var (pageSetting, queryResult, query) = pageSettingsResult.Content;
            // The common query is keyed by page kind, url and subtype, so its script page types
            // match the ones in the page input.
            var commonQueryResult = await GetCommonQueryResult(pageKind, url, hotsiteSubtype);
            if (!commonQueryResult.IsSuccess)
                return Result.Error<string>(commonQueryResult.ErrorMessage, commonQueryResult.Exception);

            // This anonymous object is the whole model the template sees. Its property names are
            // what the template reads, so renaming one changes template output.
            var pageContext = new
            {
                pageInjectedSettings = this._pageInjectedSettings,
                searchResult = queryResult,
                data = commonQueryResult.Content,
                pageKind = "hotsite",
                page,
            };

            return await _renderRepository.RenderPage(pageSetting, pageContext);
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);
            return Result.Error<string>(ex);
        }
    }

    /// <summary>
    /// Builds the search results page. It can also report a redirect through the error message
    /// instead of rendering.
    /// </summary>
    public async Task<Result<string>> BuildSearchPage(string searchTerm, List<FilterInput> filters = null, int page = 1, int? pageSize = null, string? cursor = null, string sort = null, decimal? minimumPrice = null, decimal? maximumPrice = null)
    {
        using var profile = MiniProfiler.Current.Step(nameof(BuildSearchPage));

        try
        {
            var pageKind = PageKind.SEARCH;
            (string sortKey, string sortDirection) = GetSortOptionOrDefault(sort);
            // Same offset rule as the hotsite page: page 2 with pageSize 24 gives an offset of 24.
            int? offset = pageSize.HasValue ? (page - 1) * pageSize : 0;

            var input = new PageInput
            {
                SearchQuery = searchTerm,
                PartnerAccessToken = this._store.PartnerAccessToken,
                Offset = offset,
                ResultSize = pageSize,
                After = cursor,
                SortKey = sortKey,
                SortDirection = sortDirection,
                Filters = filters,
                MinimumPrice = minimumPrice,
                MaximumPrice = maximumPrice,
                ScriptPageTypes = GetScriptPageTypes(pageKind, "busca")
            };

            // An empty url means the hotsite and product custom-page branches are not involved;
            // only the SEARCH page setting is used.
            var pageSettingsResult = await GetPageSettingsAndQueryResult(pageKind, input, url: "");
            if (!pageSettingsResult.IsSuccess)
                return Result.Error<string>(pageSettingsResult.ErrorMessage, pageSettingsResult.Exception);

            var (pageSetting, queryResult, query) = pageSettingsResult.Content;
            // The fixed "busca" url is not blank, so HOME is never added to the script types. The
            // list becomes ["ALL", "SEARCH"].
            var commonQueryResult = await GetCommonQueryResult(pageKind, "busca");
            if (!commonQueryResult.IsSuccess)
                return Result.Error<string>(commonQueryResult.ErrorMessage, commonQueryResult.Exception);

            // This checks the GraphQL text, not the result. Only queries that request redirectUrl
            // pay for the JSON re-parse below.
            if (query.Contains("redirectUrl"))
            {
                // The result is serialized back to text and walked as search.redirectUrl. A
                // missing node or a JSON null at any level yields null through the
                // null-conditional chain.
                var redirectUrlResult = JsonNode.Parse(queryResult.ToString())?["search"]?["redirectUrl"]?.ToString();

                // A redirect is returned as an error whose message starts with "redirect = " and
                // carries the target. The page is not rendered in that case.
                if (redirectUrlResult is not null)
                    return Result.Error<string>($"redirect = {redirectUrlResult}");
            }

            var pageContext = new
            {
                pageInjectedSettings = this._pageInjectedSettings,
                searchTerm,
                searchResult = queryResult,
                data = commonQueryResult.Content,
                pageKind = "search",
                page,
            };

            return await _renderRepository.RenderPage(pageSetting, pageContext);
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);
            return Result.Error<string>(ex);
        }
    }

    /// <summary>
    /// Renders the not-found page. Outside local stores, one successful render is cached for an
    /// hour and shared across all missing URLs.
    /// </summary>
    public async Task<Result<string>> BuildNotFoundPage(string url)
    {
        using var profile = MiniProfiler.Current.Step(nameof(BuildNotFoundPage));

        try
        {
            var pageKind = PageKind.NOT_FOUND;
            
            // Cache
            string notFoundCacheKey = null;

            // Local stores skip both the cache read here and the cache write after rendering, so
            // template changes show at once.
            if(!_store.IsLocal)
            {
                // The marker tells other code to skip output caching for this response. Items.Add
                // throws if the key is already present; the catch below turns that into an error
                // result.
                _httpContextAccessor.HttpContext?.Items.Add("ignore_output_cache", "");

                // The key holds only the store name, theme and "notfoundpage", not the url. A
                // cached page rendered for one url is therefore served for every other missing
                // url.
                notFoundCacheKey = ICacheHelper.GetKey(this._store.StoreName, EnumProject.Core, new[] { this._store.Theme, "notfoundpage" });

                var result = await _cacheHelper.Get<Result<string>>(notFoundCacheKey);

                if(result is not null)
                    return result;
            }

            // The not-found input has no partner token. It carries scriptPageType as a single
            // property named in the singular.
            var input = new { url, scriptPageType = GetScriptPageTypes(pageKind, url) };
            var pageSettingsResult = await GetPageSettingsAndQueryResult(pageKind, input);
            if (!pageSettingsResult.IsSuccess)
                return Result.Error<string>(pageSettingsResult.ErrorMessage, pageSettingsResult.Exception);

            var (pageSetting, queryResult, query) = pageSettingsResult.Content;
            var commonQueryResult = await GetCommonQueryResult(pageKind, url);
            if (!commonQueryResult.IsSuccess)
                return Result.Error<string>(commonQueryResult.ErrorMessage, commonQueryResult.Exception);

            var pageContext = new
            {
                pageInjectedSettings = this._pageInjectedSettings,
                url,
                product = queryResult,
                data = commonQueryResult.Content
            };

            // The render result is kept in a variable rather than returned directly, so that it
            // can be cached first.
            var pageResult = await _renderRepository.RenderPage(pageSetting, pageContext);

            if(!_store.IsLocal)
            {
                // Only successful renders are cached, so a failed render is retried on the next
                // request.
                if(pageResult.IsSuccess)
                    await _cacheHelper.Set(notFoundCacheKey, pageResult, TimeSpan.FromHours(1));
            }

            return pageResult;
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);
            return Result.Error<string>(ex);
        }
    }

    /// <summary>
    /// Renders a product page. A numeric id must be extractable from the url, and categoriesIds,
    /// when given, skips the category lookup.
    /// </summary>
    public async Task<Result<string>> BuildProductPage(string url, List<AttributeSelectionInput> selections, IEnumerable<int> categoriesIds = null)
    {
        using var profile = MiniProfiler.Current.Step(nameof(BuildProductPage));

        try
        {
            var pageKind = PageKind.PRODUCT;
            // If GetIdFromUrl does not yield a number, long.Parse throws. The catch block then
            // returns an error result.
            var productId = long.Parse(url.GetIdFromUrl());
            // This must run before the input is built. It may replace _store.PartnerAccessToken,
            // which the input and the common query read next.
            await ValidatePartnerByRegionAsync();

            var input = new { url, productId, partnerAccessToken = this._store.PartnerAccessToken, scriptPageType = GetScriptPageTypes(pageKind, url), selections };
            // Passing productId and categoriesIds lets the product custom-page lookup choose a
            // template by product or category.
            var pageSettingsResult = await GetPageSettingsAndQueryResult(pageKind, input, productId: productId, url: url, categoriesIds: categoriesIds);
            if (!pageSettingsResult.IsSuccess)
                return Result.Error<string>(pageSettingsResult.ErrorMessage, pageSettingsResult.Exception);

            var (pageSetting, queryResult, query) = pageSettingsResult.Content;
            var commonQueryResult = await GetCommonQueryResult(pageKind, url);
            if (!commonQueryResult.IsSuccess)
                return Result.Error<string>(commonQueryResult.ErrorMessage, commonQueryResult.Exception);

            var pageContext = new
            {
                pageInjectedSettings = this._pageInjectedSettings,
                product = queryResult,
                data = commonQueryResult.Content,
                url
            };

            return await _renderRepository.RenderPage(pageSetting, pageContext);
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);
            return Result.Error<string>(ex);
        }
    }

    /// <summary>
    /// Renders one snippet file from a named query's result. Query load and API failures come back
    /// as error results with "[File]" or "[API]" prefixes.
    /// </summary>
    public async Task<Result<string>> BuildGenericSnippetAsync(string fileName, string queryName, Dictionary<string, object> variables)
    {
        using var profile = MiniProfiler.Current.Step(nameof(BuildGenericSnippetAsync));

        try
        {
            var queryResult = await GetGenericQueryResultAsync(queryName, variables);

            if (!queryResult.IsSuccess)
                return Result.Error<string>(queryResult.ErrorMessage, queryResult.Exception);

            var pageContext = new
            {
                pageInjectedSettings = this._pageInjectedSettings,
                result = queryResult.Content
            };

            return await _renderRepository.RenderSnippet(fileName, pageContext);
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);
            return Result.Error<string>(ex);
        }
    }

    /// <summary>
    /// Unlike BuildGenericSnippetAsync, this calls the GraphQL client directly. It returns both the
    /// rendered HTML and the deserialized response, so callers get the raw data along with the
    /// markup.
    /// </summary>
    public async Task<Result<DetailedSnippetModel>> BuildDetailedSnippetAsync(string fileName, string queryName, Dictionary<string, object> variables)
    {
        using var profile = MiniProfiler.Current.Step(nameof(BuildGenericSnippetAsync));

        try
        {
            var queryResult = await _filesRepository.GetQuery(queryName);

            if (!queryResult.IsSuccess)
                return Result.Error<DetailedSnippetModel>($"[File] [{queryName}] - {queryResult.ErrorMessage}");

            // The store token is added only when variables is non-null and lacks the key. The
            // caller's dictionary is changed in place, and a null dictionary is sent without a
            // token.
            if (_store.PartnerAccessToken != null && variables != null && !variables.ContainsKey("partnerAccessToken"))
                variables.Add("partnerAccessToken", _store.PartnerAccessToken);

            var graphqlResult = await _graphQlClient.ExecuteAsync(queryResult.Content, variables);

            if (!graphqlResult.IsSuccess)
                return Result.Error<DetailedSnippetModel>($"[API] - {graphqlResult.ErrorMessage}", graphqlResult.Exception);

            // The response is deserialized with default System.Text.Json options, and its Data
            // becomes the template's result. A null deserialization gives a null result rather
            // than an error.
            var graphqlResponse = JsonSerializer.Deserialize<GraphResponse<dynamic>>(graphqlResult.Content);

            var pageContext = new
            {
                pageInjectedSettings = this._pageInjectedSettings,
                result = graphqlResponse?.Data
            };

            var snippetResult = await _renderRepository.RenderSnippet(fileName, pageContext);

            if (snippetResult.IsFailed)
                return Result.Error<DetailedSnippetModel>(snippetResult.ErrorMessage, snippetResult.Exception);

            return new DetailedSnippetModel
            {
                Html = snippetResult.Content,
                QueryResponse = graphqlResponse
            };
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);

            return Result.Error<DetailedSnippetModel>(ex);
        }
    }

    /// <summary>
    /// Renders several snippet files against one query result. The overall result succeeds even
    /// when some files fail to render.
    /// </summary>
    public async Task<Result<List<MultiSnippetModel>>> BuildGenericMultiSnippetAsync(List<string> filesName, string queryName, Dictionary<string, object> variables)
    {
        using var profile = MiniProfiler.Current.Step(nameof(BuildGenericMultiSnippetAsync));

        try
        {
            var queryResult = await GetGenericQueryResultAsync(queryName, variables);

            if (!queryResult.IsSuccess)
                return Result.Error<List<MultiSnippetModel>>(queryResult.ErrorMessage, queryResult.Exception);

            var pageContext = new
            {
                pageInjectedSettings = this._pageInjectedSettings,
                result = queryResult.Content
            };

            // Every file shares the same pageContext. Each render's success flag, error and
            // content are recorded per file instead of stopping the batch.
            var snippetTasks = filesName.Select(async fileName =>
            {
                var snippetResult = await _renderRepository.RenderSnippet(fileName, pageContext);

                return new MultiSnippetModel
                {
                    Name = fileName,
                    Success = snippetResult.IsSuccess,
                    Error = snippetResult.ErrorMessage,
                    Result = snippetResult.Content
                };
            });

            // WhenAll runs the renders concurrently and keeps the order of filesName in the
            // output. An empty list yields a successful empty list.
            var snippetsResult = await Task.WhenAll(snippetTasks);

            return Result.Success(snippetsResult.ToList());
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);
            return Result.Error<List<MultiSnippetModel>>(ex);
        }
    }

    /// <summary>
    /// Loads a root-level file by url. Outside local stores, failed lookups are cached for an hour
    /// so repeated misses skip the file repository.
    /// </summary>
    public async Task<Result<(byte[], string)>> GetRoot(string url)
    {
        using var profile = MiniProfiler.Current.Step(nameof(GetRoot));

        var cacheKey = string.Empty;

        if (!_store.IsLocal) {
            // The key includes the url and "notfound", and it is only written when the lookup
            // fails. Successful lookups are always fetched from the repository.
            cacheKey = ICacheHelper.GetKey(this._store.StoreName, EnumProject.Core, new[] { this._store.Theme, url, "GetRoot", "notfound" });

            var cacheResult = await _cacheHelper.Get<Result<(byte[], string)>>(cacheKey);

            if (cacheResult is not null)
                return cacheResult;
        }

        var fileResult = await _filesRepository.GetRoot(url);

        if (!_store.IsLocal && fileResult.IsFailed)
            await _cacheHelper.Set(cacheKey, fileResult, TimeSpan.FromHours(1));

        return fileResult;
    }

    /// <summary>
    /// Resolves the page setting for the kind, applies hotsite or product custom pages, then loads
    /// the query file and runs it with the input. It returns the setting, the result and the raw
    /// query text, which BuildSearchPage inspects.
    /// </summary>
    private async Task<Result<(PageSetting, object, string)>> GetPageSettingsAndQueryResult(PageKind pageKind, object input, HotsiteSubtype? hotsiteSubtype = null, string url = "", long? productId = null, IEnumerable<int> categoriesIds = null)
    {
        using var profile = MiniProfiler.Current.Step(nameof(GetPageSettingsAndQueryResult));

        PageSetting pageSetting;

        try
        {
            // Exceptions from the store's page settings are reported as a "[File] [pages.json]"
            // error, not rethrown.
            pageSetting = _store.GetPageSetting(pageKind);
        }
        catch (Exception ex)
        {
            return Result.Error<(PageSetting, object, string)>($"[File] [pages.json] - {ex.Message}");
        }

        if (pageKind == PageKind.HOTSITE)
        {
            using (MiniProfiler.Current.Step("GetHotsiteCustomPage"))
            {
                // The custom page's Path and Query overwrite those on the setting object returned
                // by the store, so the query loaded below is the custom one.
                var customPage = pageSetting.GetHotsiteCustomPage(hotsiteSubtype, url);

                pageSetting.Path = customPage.Path;
                pageSetting.Query = customPage.Query;
            }
        }
        else if (pageKind == PageKind.PRODUCT)
        {
            using (MiniProfiler.Current.Step("GetProductCustomPage"))
            {
                // productId.Value throws if no productId is given. PRODUCT callers must always
                // pass it, while other kinds never read it here.
                if (categoriesIds == null)
                    categoriesIds = await GetCategoriesIdsAsync(productId.Value);

                var customPage = pageSetting.GetProductCustomPage(productId.Value, url, categoriesIds);

                pageSetting.Path = customPage.Path;
                pageSetting.Query = customPage.Query;
            }
        }

        Result<string> query;

        using (MiniProfiler.Current.Step("GetQuery"))
        {
            // The query name comes from the (possibly overridden) setting. A missing file gives a
            // "[File] [name]" error.
            query = await _filesRepository.GetQuery(pageSetting.Query);

            if (!query.IsSuccess)
                return Result.Error<(PageSetting, object, string)>($"[File] [{pageSetting.Query}] - {query.ErrorMessage}");
        }

        Result<object> result;

        using (MiniProfiler.Current.Step("GetResult"))
        {
            // API failures are labeled with the query name, for example "[API] [product.graphql] -
            // ...".
            result = await _queryResultRepository.GetResult(query.Content, input);

            if (!result.IsSuccess)
                return Result.Error<(PageSetting, object, string)>($"[API] [{pageSetting.Query}] - {result.ErrorMessage}");
        }

        return Result.Success((pageSetting, result.Content, query.Content));
    }

    /// <summary>
    /// Loads a named query and runs it with the given variables. The store token is added when the
    /// dictionary exists and lacks one.
    /// </summary>
    private async Task<Result<object>> GetGenericQueryResultAsync(string queryName, Dictionary<string, object?> input)
    {
        using var profile = MiniProfiler.Current.Step(nameof(GetGenericQueryResultAsync));

        var queryResult = await _filesRepository.GetQuery(queryName);

        if (!queryResult.IsSuccess)
            return Result.Error<object>($"[File] [{queryName}] - {queryResult.ErrorMessage}");

        // Same rule as in BuildDetailedSnippetAsync: the caller's dictionary is changed, and null
        // input gets no token.
        if (_store.PartnerAccessToken != null && input != null && !input.ContainsKey("partnerAccessToken"))
            input.Add("partnerAccessToken", _store.PartnerAccessToken);

        var result = await _queryResultRepository.GetResult(queryResult.Content, input);

        if (!result.IsSuccess)
            return Result.Error<object>($"[API] [{queryName}] - {result.ErrorMessage}");

        return Result.Success(result.Content);
    }

    /// <summary>
    /// Fetches data shared by all pages from common.graphql. A missing common.graphql file is
    /// treated as no shared data, not as an error.
    /// </summary>
    private async Task<Result<object>> GetCommonQueryResult(PageKind pageKind, string url, HotsiteSubtype? hotsiteSubtype = null)
    {
        using var profile = MiniProfiler.Current.Step(nameof(GetCommonQueryResult));

        var query = await _filesRepository.GetQuery("common.graphql");

        // A missing or unreadable common.graphql returns success with null content. Pages then
        // render with data set to null.
        if (!query.IsSuccess)
            return Result.Success<object>(null);

        var scriptPageTypes = GetScriptPageTypes(pageKind, url, hotsiteSubtype);
        var input = new { url, partnerAccessToken = _store.PartnerAccessToken, scriptPageType = scriptPageTypes };

        string cacheKey = string.Empty;

        if (!_store.IsLocal)
        {
            // The whole input object is part of the key, so each combination of url, partner token
            // and script page types gets its own cache entry.
            cacheKey = ICacheHelper.GetKey(this._store.StoreName, EnumProject.Core, new[] { this._store.Theme, "common" }, input);

            var cacheResult = await _cacheHelper.Get<object>(cacheKey);

            if (cacheResult is not null)
                return cacheResult;
        }

        var result = await _queryResultRepository.GetResult(query.Content, input);

        if (!result.IsSuccess)
            return Result.Error<object>($"[API] [common.graphql] - {result.ErrorMessage}");

        // Only successful API results are cached, for one hour. In local stores every call goes to
        // the API.
        if (!_store.IsLocal)
            await _cacheHelper.Set(cacheKey, result.Content, TimeSpan.FromHours(1));

        return Result.Success(result?.Content);
    }

    /// <summary>
    /// Builds the script page type list for a page. "ALL" always comes first, and the other entries
    /// are added only under the conditions below.
    /// </summary>
    private static List<string> GetScriptPageTypes(PageKind pageKind, string url, HotsiteSubtype? hotsiteSubtype = null)
    {
        using var profile = MiniProfiler.Current.Step(nameof(GetScriptPageTypes));

        var scriptPageTypes = new List<string> { "ALL" };

        // A blank url marks the home page. A hotsite with an empty url and no subtype gives
        // ["ALL", "HOME"].
        if (string.IsNullOrWhiteSpace(url))
            scriptPageTypes.Add("HOME");

        // A subtype other than PORTFOLIO or BUY_LIST is added by its enum name.
        if (hotsiteSubtype != null &&
            hotsiteSubtype != HotsiteSubtype.PORTFOLIO &&
            hotsiteSubtype != HotsiteSubtype.BUY_LIST)
            scriptPageTypes.Add(hotsiteSubtype.ToString());

        // Only PRODUCT and SEARCH add their own name. HOTSITE, NOT_FOUND and BUY_LIST contribute
        // nothing here, so a product url gives ["ALL", "PRODUCT"].
        switch (pageKind)
        {
            case PageKind.PRODUCT:
                scriptPageTypes.Add(pageKind.ToString());
                break;
            case PageKind.SEARCH:
                scriptPageTypes.Add(pageKind.ToString());
                break;
        }

        return scriptPageTypes;
    }

    /// <summary>
    /// Parses a "key:DIRECTION" sort string. Any input that does not fit gives (null, null), which
    /// the query input then leaves unsorted by key.
    /// </summary>
    private (string sortKey, string sortDirection) GetSortOptionOrDefault(string ordenacao)
    {
        if (ordenacao == null || !ordenacao.Contains(":"))
            return (null, null);

        // Only the first two segments are read. "price:ASC" gives ("price", "ASC"), while
        // "a:b:ASC" gives direction "b" and is rejected below.
        var split = ordenacao.Split(':');

        var sortKey = split[0];
        var sortDirection = split[1];

        // The direction check is case-sensitive, so "price:asc" falls back to (null, null). ":ASC"
        // is accepted with an empty key.
        if (!sortDirection.Equals("ASC") && !sortDirection.Equals("DESC"))
            return (null, null);

        return (sortKey, sortDirection);
    }

    /// <summary>
    /// Looks up a product's category ids for custom-page selection. It returns null on API failure
    /// or an unexpected response shape, rather than throwing.
    /// </summary>
    private async Task<IEnumerable<int>> GetCategoriesIdsAsync(long productId)
    {
        var query = @"query($productId: Long!, $partnerAccessToken: String){
                  product(productId: $productId, partnerAccessToken: $partnerAccessToken){
                    productCategories{
                      id
                    }
                  }
                }";

        var request = new
        {
            productId,
            partnerAccessToken = _store.PartnerAccessToken
        };

        var result = await _queryResultRepository.GetResult(query, request);

        if (!result.IsSuccess)
            return null;

        // The result object is re-serialized to text and parsed. The root is expected to hold
        // "product" directly.
        using var doc = JsonDocument.Parse(result.Content.ToString());

        if (doc.RootElement.TryGetProperty("product", out var product) && product.ValueKind == JsonValueKind.Object &&
            product.TryGetProperty("productCategories", out var productCategories) && productCategories.ValueKind == JsonValueKind.Array)
        {
            var ids = new List<int>();

            foreach (var productCategory in productCategories.EnumerateArray())
            {
                // Categories without an "id" are skipped. GetInt32 throws if an id is not an
                // integer that fits in int.
                if (productCategory.TryGetProperty("id", out var categoryId))
                {
                    ids.Add(categoryId.GetInt32());
                }
            }

            return ids;
        }

        return null;
    }

    /// <summary>
    /// Renders a buy list page, with the list id parsed from the url the same way as a product id.
    /// </summary>
    public async Task<Result<string>> BuildBuylistPage(string url)
    {
        using var profile = MiniProfiler.Current.Step(nameof(BuildBuylistPage));

        try
        {
            var pageKind = PageKind.BUY_LIST;
            var buyListId = long.Parse(url.GetIdFromUrl());

            var input = new { url, buyListId, partnerAccessToken = this._store.PartnerAccessToken, scriptPageType = GetScriptPageTypes(pageKind, url) };

            // The id travels as productId, but BUY_LIST skips the product custom-page branch, so
            // only the input uses it.
            var pageSettingsResult = await GetPageSettingsAndQueryResult(pageKind, input, url: url, productId: buyListId);
            if (!pageSettingsResult.IsSuccess)
                return Result.Error<string>(pageSettingsResult.ErrorMessage, pageSettingsResult.Exception);

            var (pageSetting, queryResult, query) = pageSettingsResult.Content;
            var commonQueryResult = await GetCommonQueryResult(pageKind, url);
            if (!commonQueryResult.IsSuccess)
                return Result.Error<string>(commonQueryResult.ErrorMessage, commonQueryResult.Exception);

            var pageContext = new
            {
                pageInjectedSettings = this._pageInjectedSettings,
                product = queryResult,
                data = commonQueryResult.Content,
                url
            };

            return await _renderRepository.RenderPage(pageSetting, pageContext);
        }
        catch (Exception ex)
        {
            Log.Error(ex, ex.Message);
            return Result.Error<string>(ex);
        }
    }

    /// <summary>
    /// When the request has a numeric region_id query value, it looks up that region's partner
    /// token. It stores the token on the store and sets the cookie.
    /// </summary>
    private async Task ValidatePartnerByRegionAsync()
    {
        try
        {
            // A missing or non-numeric region_id leaves the current partner token untouched.
            if (_httpContextAccessor.HttpContext?.Request.Query.ContainsKey("region_id") != true)
                return;

            if (!long.TryParse(_httpContextAccessor.HttpContext?.Request.Query["region_id"], out var regionId))
                return;

            var query = @"query($regionId: Long){
                               partnerByRegion(input: {regionId: $regionId}){
                                 partnerAccessToken
                               }
                             }";

            var request = new
            {
                regionId
            };

            var result = await _queryResultRepository.GetResult(query, request);

            if (!result.IsSuccess)
                return;

            using var doc = JsonDocument.Parse(result.Content.ToString());

            // A null partnerByRegion means no partner for the region. The token is only replaced
            // when a partner object with a partnerAccessToken is returned.
            if (doc.RootElement.TryGetProperty("partnerByRegion", out var partner) &&
                partner.ValueKind != JsonValueKind.Null &&
                partner.TryGetProperty("partnerAccessToken", out var partnerAccessTokenElement))
            {
                // The store's token is set first, so the page query built right after this method
                // returns already uses the regional partner.
                _store.PartnerAccessToken = partnerAccessTokenElement.ToString();
                await _partnerService.SetPartnerAccessTokenCookie(partnerAccessTokenElement.ToString());
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a failed region lookup never stops the product
            // page from rendering.
            Log.Error(ex, ex.Message);
        }
    }
}
