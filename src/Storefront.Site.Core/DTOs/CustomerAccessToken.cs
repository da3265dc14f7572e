/*
 * Models customer access tokens in two shapes: a plain Tipo and UsuarioId pair, and a JSON payload
 * whose details object sits under customerAccessTokenDetails and carries a master flag, token
 * type, expiry and customer id.
 */
using Storefront.Shared.Enums;
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.DTOs
{
    public class CustomerAccessToken
    {
        public LoginTypeEnum? Tipo { get; set; }
        public long UsuarioId { get; set; }
    }

    public class CustomerAccessTokenGraphData
    {
        [JsonPropertyName("customerAccessTokenDetails")]
        public CustomerAccessTokenGraph CustomerAccessToken { get; set; }
    }

    public class CustomerAccessTokenGraph
    {
        [JsonPropertyName("isMaster")]
        public bool IsMaster { get; set; }

        [JsonPropertyName("type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public TypeGraph Type { get; set; }

        [JsonPropertyName("validUntil")]
        public DateTime ValidUntil { get; set; }

        [JsonPropertyName("customerId")]
        public long CustomerId { get; set; }

        /// <summary>
        /// The string enum converter reads this from member names; numbering starts at 1, so an
        /// absent type leaves the value 0, which names no member.
        /// </summary>
        public enum TypeGraph
        {
            NEW = 1,
            SIMPLE = 2,
            AUTHENTICATED = 3
        }
    }
}
