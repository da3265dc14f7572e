/*
 * Values start at 1, so an unset value of 0 matches neither mode.
 */
namespace Storefront.Site.Core.Enums;

public enum ProductUrlMode
{
    ProductWithAlias = 1,
    OnlyAlias = 2
}
