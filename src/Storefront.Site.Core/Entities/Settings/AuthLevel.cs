/*
 * Lists the customer authentication levels: New, Simple and Authenticated.
 */
namespace Storefront.Site.Core.Entities.Settings;

public enum AuthLevel
{
    New,
    Simple,
    Authenticated
}
