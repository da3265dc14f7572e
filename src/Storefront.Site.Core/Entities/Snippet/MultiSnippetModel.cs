/*
 * Outcome of rendering one named snippet: a success flag, plus error text or a result.
 */
namespace Storefront.Site.Core.Entities.Snippet
{
    public class MultiSnippetModel
    {
        public string? Name { get; set; }
        public bool Success { get; set; }
        public string? Error { get; set; }
        public string? Result { get; set; }
    }
}
