/*
 * Lists the value types a query string parameter can hold.
 */
namespace Storefront.Site.Core.Entities.Settings;

public enum QueryStringType
{
    String,
    Uuid,
    Int,
    Long,
    Decimal
}
