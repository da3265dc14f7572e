/*
 * Rendered snippet HTML together with the response of its query.
 */
using System.Text.Json.Nodes;

namespace Storefront.Site.Core.Entities.Snippet
{
    public record DetailedSnippetModel
    {
        public string? Html { get; init; }
        public object? QueryResponse { get; init; }
    }
}
