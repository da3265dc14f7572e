/*
 * One GraphQL error entry with its message, the response path as strings, and extension details.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.DTOs.Graph;

public class Error
{
    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("path")]
    public List<string> Path { get; set; }

    [JsonPropertyName("extensions")]
    public Extensions GraphExtensions { get; set; }
}
