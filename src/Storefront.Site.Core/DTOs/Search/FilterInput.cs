/*
 * One search filter: a field name and the values it accepts.
 */
namespace Storefront.Site.Core.DTOs.Search
{
    public class FilterInput
    {
        public string field { get; set; }
        public List<string> values { get; set; }
    }
}
