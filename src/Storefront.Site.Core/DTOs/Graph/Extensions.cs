/*
 * Extension details of a GraphQL error. RequestedItems and MaxAllowedItems stay null when the
 * response leaves them out.
 */
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.DTOs.Graph;

public class Extensions
{
    [JsonPropertyName("code")]
    public string Code { get; set; }
    
    [JsonPropertyName("field")]
    public string Field { get; set; }

    [JsonPropertyName("requestedItems")]
    public int? RequestedItems { get; set; }

    [JsonPropertyName("maxAllowedItems")]
    public int? MaxAllowedItems { get; set; }
}
