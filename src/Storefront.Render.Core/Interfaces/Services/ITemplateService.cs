/*
 * Contract for the rendering service, where callers name a store, a theme, and an email type, page
 * or snippet. They receive rendered text or an error inside a Result.
 */
using System.Text.Json;
using System.Threading.Tasks;
using Storefront.Shared.Models;


namespace Storefront.Render.Core.Interfaces.Services;

public interface ITemplateService
{
    /// <summary>
    /// emailType selects an entry in the theme's emails.json rather than naming a file path.
    /// </summary>
    Result<string> RenderEmailTemplate(
        string store,
        string emailType,
        JsonElement data,
        string theme,
        bool useFileServer);

    /// <summary>
    /// pageType selects which components are offered, while path locates the template file.
    /// </summary>
    Task<Result<string>> RenderPageTemplateAsync(
        string store,
        string pageType,
        string path,
        JsonElement data,
        string theme,
        bool useFileServer,
        bool? isPreview = null);

    Result<string> RenderPageTemplate(
        string store,
        string pageType,
        string path,
        JsonElement data,
        string theme,
        bool useFileServer,
        bool? isPreview = null);

    Task<Result<string>> RenderSnippetTemplate(
        string store,
        string path,
        JsonElement data,
        string theme,
        bool useFileServer,
        bool? isPreview = null);

    /// <summary>
    /// Renders template text supplied by the caller instead of a stored file, but settings and
    /// components are still loaded.
    /// </summary>
    Result<string> RenderUnsavedEmailTemplate(
        string store,
        string emailType,
        string template,
        JsonElement data,
        string theme);

    /// <summary>
    /// Only parses the template and renders nothing.
    /// </summary>
    Task<Result> CheckTemplateSyntax(string template);
}
