/*
 * Request body describing what page data to fetch: URL or search query, partner token, paging,
 * sorting, filters, price range and script page types.
 */
using Storefront.Site.Core.DTOs.Search;
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.DTOs.Page
{
    public class PageInput
    {
        /// <summary>
        /// Url, SearchQuery and ResultSize are left out of the JSON when null. With default
        /// serializer options, the other properties are written even when null, for example
        /// "partnerAccessToken": null.
        /// </summary>
        [JsonPropertyName("url")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string Url { get; set; }

        [JsonPropertyName("searchQuery")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string SearchQuery { get; set; }

        [JsonPropertyName("partnerAccessToken")]
        public string PartnerAccessToken { get; set; }
        
        [JsonPropertyName("resultSize")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? ResultSize { get; set; }

        /// <summary>
        /// Offset and After both describe a paging position, one numeric and one cursor-based.
        /// </summary>
        [JsonPropertyName("offset")]
        public int? Offset { get; set; }

        [JsonPropertyName("after")]
        public string After { get; set; }

        [JsonPropertyName("sortKey")]
        public string SortKey { get; set; }

        [JsonPropertyName("sortDirection")]
        public string SortDirection { get; set; }

        [JsonPropertyName("filters")]
        public List<FilterInput> Filters { get; set; }

        [JsonPropertyName("minimumPrice")]
        public decimal? MinimumPrice { get; set; }

        [JsonPropertyName("maximumPrice")]
        public decimal? MaximumPrice { get; set; }

        [JsonPropertyName("scriptPageTypes")]
        public List<string> ScriptPageTypes { get; set; }
    }
}
