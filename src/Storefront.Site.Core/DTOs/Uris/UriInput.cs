/*
 * Carries a URL to resolve together with a PartnerAccessToken.
 */
namespace Storefront.Site.Core.DTOs.Uris
{
    public class UriInput
    {
        public string? Url { get; set; }
        public string PartnerAccessToken { get; set; }

    }
}
