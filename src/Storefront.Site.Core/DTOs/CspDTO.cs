/*
 * Holds an id, a URL, an integer status and a Usuario string, each bound to the lower-case JSON
 * name on its attribute.
 */
using System.Text.Json.Serialization;


namespace Storefront.Site.Core.DTOs
{
    public class CspDTO
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("status")]
        public int Status { get; set; }

        [JsonPropertyName("usuario")]
        public string Usuario { get; set; }
    }
}
