/*
 * Lists the partner variants; OPEN is handled separately from CLOSED and CLIENT.
 */
namespace Storefront.Site.Core.Entities.Uris
{
    public enum PartnerSubtype
    {
        OPEN,
        CLOSED,
        CLIENT
    }
}
