/*
 * Generic GraphQL connection shape with edges, nodes, cursor page info and a nullable total count,
 * mapped by JSON name.
 */
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.DTOs.Graph;

public class Connection<TNode>
{
    [JsonPropertyName("edges")]
    public List<Edge<TNode>> Edges { get; set; }

    [JsonPropertyName("nodes")]
    public List<TNode> Nodes { get; set; }

    [JsonPropertyName("pageInfo")]
    public PageInfo PageInfo { get; set; }

    [JsonPropertyName("totalCount")]
    public int? TotalCount { get; set; }

    [JsonPropertyName("__typename")]
    public string Typename { get; set; }
}
