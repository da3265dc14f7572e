/*
 * Lists the two choices, First and Last, for picking one parameter value.
 */
namespace Storefront.Site.Core.Extensions;

public enum ParameterPick
{
    First,
    Last
}
