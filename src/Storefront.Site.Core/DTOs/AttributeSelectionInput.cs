/*
 * Carries one attribute choice as a numeric attribute id and a string value, each bound to a
 * camel-case JSON name.
 */
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.DTOs
{
    public class AttributeSelectionInput
    {
        [JsonPropertyName("attributeId")]
        public long AttributeId { get; set; }

        [JsonPropertyName("value")]
        public string Value { get; set; }
    }
}
