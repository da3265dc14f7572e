/*
 * Renders pages from a page setting, or from a page type and path, and renders snippets.
 */
using Storefront.Site.Core.Entities.Settings;

namespace Storefront.Site.Core.Interfaces.Repositories;

public interface IRenderRepository
{
    /// <summary>
    /// The class constraint is what lets data default to null.
    /// </summary>
    Task<Result<string>> RenderPage<T>(PageSetting pageSetting, T data = null) where T : class;
    Task<Result<string>> RenderPage<T>(string pageType, string path, T data = null) where T : class;
    Task<Result<string>> RenderSnippet<T>(string path, T data = null) where T : class;
}
