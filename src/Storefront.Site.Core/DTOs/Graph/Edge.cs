/*
 * One connection edge, pairing a pagination cursor with its node of type TNode.
 */
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.DTOs.Graph;

public class Edge<TNode>
{
    [JsonPropertyName("cursor")]
    public string Cursor { get; set; }

    [JsonPropertyName("node")]
    public TNode Node { get; set; }

    [JsonPropertyName("__typename")]
    public string Typename { get; set; }
}
