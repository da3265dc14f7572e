/*
 * Login origin and type enums, numbered from 1, so 0 is unnamed.
 */
namespace Storefront.Shared.Enums
{
    public enum LoginOriginEnum
    {
        Social = 1,
        Simple = 2
    }

    public enum LoginTypeEnum
    {
        New = 1,
        Simple = 2,
        Authenticated = 3
    }
}
