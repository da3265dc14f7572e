/*
 * Requests several snippet files at once, with an optional query name and variables.
 */
namespace Storefront.Site.Core.DTOs.Uris
{
    public class MultiSnippetInput
    {
        public List<string>? FileNames { get; set; }
        public string? QueryName { get; set; }
        public Dictionary<string, object>? Variables { get; set; }
    }
}
