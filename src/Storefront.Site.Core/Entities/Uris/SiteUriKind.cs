/*
 * Describes, as JSON, what kind of page a site URI leads to, with optional product, subtype,
 * redirect and category data; the three enum properties are written and read by name instead of by
 * number.
 */
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.Entities.Uris;

public class SiteUriKind
{
    [JsonPropertyName("kind")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PageKind? Kind { get; set; }

    [JsonPropertyName("productAlias")]
    public string? ProductAlias { get; set; }

    [JsonPropertyName("hotsiteSubtype")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public HotsiteSubtype? HotsiteSubtype { get; set; }

    [JsonPropertyName("partnerSubtype")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PartnerSubtype? PartnerSubtype { get; set; }

    [JsonPropertyName("redirectUrl")]
    public string? RedirectUrl { get; set; }

    [JsonPropertyName("redirectCode")]
    public string? RedirectCode { get; set; }

    /// <summary>
    /// Has no initializer, so it stays null when the JSON omits it.
    /// </summary>
    [JsonPropertyName("productCategoriesIds")]
    public IEnumerable<int> ProductCategoriesIds { get; set; }
}
