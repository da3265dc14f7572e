/*
 * Builds the storefront's HTML pages and snippets, and reads root files. The hotsite, search,
 * not-found, product and buylist builders each return rendered HTML inside a Result. Hotsite and
 * search pages share one paging and filter scheme: page number, optional size, cursor, sort and
 * price range. Snippet builders take a file or file list, a query name and variables. GetRoot
 * returns file bytes with their content type.
 */
using Storefront.Site.Core.DTOs.Search;
using Storefront.Site.Core.Entities.Shop;
using Storefront.Site.Core.Entities.Snippet;
using Storefront.Site.Core.Entities.Uris;

namespace Storefront.Site.Core.Interfaces.Services;

public interface IPageService
{
    /// <summary>
    /// Page defaults to 1; a null pageSize, cursor or sort is passed on as null.
    /// </summary>
    Task<Result<string>> BuildHotsitePage(string url, HotsiteSubtype? hotsiteSubtype, List<FilterInput> filters = null, int page = 1, int? pageSize = null, string cursor = null, string sort = null, decimal? minimumPrice = null, decimal? maximumPrice = null);
    Task<Result<string>> BuildBuylistPage(string url);
    Task<Result<string>> BuildSearchPage(string searchTerm, List<FilterInput> filters = null, int page = 1, int? pageSize = null, string cursor = null, string sort = null, decimal? minimumPrice = null, decimal? maximumPrice = null);
    Task<Result<string>> BuildNotFoundPage(string url);
    Task<Result<string>> BuildProductPage(string url, List<AttributeSelectionInput> selections, IEnumerable<int> categoriesIds = null);
    Task<Result<string>> BuildGenericSnippetAsync(string fileName, string queryName, Dictionary<string, object> variables);
    Task<Result<DetailedSnippetModel>> BuildDetailedSnippetAsync(string fileName, string queryName, Dictionary<string, object> variables);
    Task<Result<List<MultiSnippetModel>>> BuildGenericMultiSnippetAsync(List<string> filesName, string queryName, Dictionary<string, object> variables);
    Task<Result<(byte[], string)>> GetRoot(string url);
}
