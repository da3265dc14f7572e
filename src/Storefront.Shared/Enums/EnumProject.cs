/*
 * Lists the project names that GetKey writes into cache keys.
 */
namespace Storefront.Shared.Enums
{
    public enum EnumProject
    {
        Api, Site, Render, Files, RenderApi, Core, core, SharePoint
    }
}
