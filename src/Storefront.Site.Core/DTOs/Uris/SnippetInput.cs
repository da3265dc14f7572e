/*
 * Requests one snippet file, with an optional query name and variables.
 */
namespace Storefront.Site.Core.DTOs.Uris
{
    public class SnippetInput
    {
        public string? FileName { get; set; }
        public string? QueryName { get; set; }
        public Dictionary<string, object>? Variables { get; set; }
    }
}
