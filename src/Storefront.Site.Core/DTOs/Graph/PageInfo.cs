/*
 * Cursor pagination info. The nullable flags stay null when the response omits them.
 */
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.DTOs.Graph;

public class PageInfo
{
    [JsonPropertyName("endCursor")]
    public string EndCursor { get; set; }

    [JsonPropertyName("hasNextPage")]
    public bool? HasNextPage { get; set; }

    [JsonPropertyName("hasPreviousPage")]
    public bool? HasPreviousPage { get; set; }

    [JsonPropertyName("startCursor")]
    public string StartCursor { get; set; }

    [JsonPropertyName("__typename")]
    public string Typename { get; set; }
}
