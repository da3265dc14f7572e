/*
 * Search request parameters: an optional term, filters, cursor and offset, plus a required page
 * size.
 */
namespace Storefront.Site.Core.DTOs.Search
{
    public class SearchInput
    {
        public string? SearchTerm { get; set; }
        public List<FilterInput>? Filters { get; set; }
        public string? Cursor { get; set; }
        public int? Offset { get; set; }
        public int Size { get; set; }
    }
}
