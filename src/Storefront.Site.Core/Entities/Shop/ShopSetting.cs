/*
 * A named setting whose string value can be read as an int or a bool, with null returned when it
 * does not parse.
 */
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.Entities.Shop
{
    public class ShopSetting
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("value")]
        public string? Value { get; set; }

        public int? GetIntValue()
        {
            if (int.TryParse(Value, out int value))
                return value;
            
            return null;
        }

        public bool? GetBoolValue()
        {
            // bool.TryParse accepts only true or false, ignoring case, so "1" gives null.
            if (bool.TryParse(Value, out bool value))
                return value;
            
            return null;
        }
    }
}
