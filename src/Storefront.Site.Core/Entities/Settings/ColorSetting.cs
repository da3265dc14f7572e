/*
 * A named color with an alias and an array of hex strings, each bound to a lower-case JSON name.
 */
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.Entities.Settings
{
    public class ColorSetting
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("hex")]
        public string[]? Hex { get; set; }

        [JsonPropertyName("alias")]
        public string? Alias { get; set; }
    }
}
