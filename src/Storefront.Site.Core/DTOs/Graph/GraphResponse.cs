/*
 * Top-level GraphQL response holding the error list and the typed data.
 */
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.DTOs.Graph;

public class GraphResponse<TData>
{
    [JsonPropertyName("errors")]
    public List<Error> Errors { get; set; }

    [JsonPropertyName("data")]
    public TData Data { get; set; }
}
