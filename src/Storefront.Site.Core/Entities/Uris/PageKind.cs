/*
 * Lists the page kinds a route lookup can report, used to choose the response.
 */
namespace Storefront.Site.Core.Entities.Uris;

public enum PageKind
{
    PRODUCT,
    HOTSITE,
    SEARCH,
    REDIRECT,
    NOT_FOUND,
    PARTNER,
    BUY_LIST
}
