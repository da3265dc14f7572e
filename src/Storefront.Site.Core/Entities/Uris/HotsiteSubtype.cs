/*
 * Lists the hotsite variants passed when building hotsite pages.
 */
namespace Storefront.Site.Core.Entities.Uris;

public enum HotsiteSubtype
{
    CATEGORY,
    BRAND,
    PORTFOLIO,
    BUY_LIST
}
