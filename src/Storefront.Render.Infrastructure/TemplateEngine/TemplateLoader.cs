/*
 * Supplies Scriban include templates from the template repository. The template name is used
 * directly as its path, and its content is fetched for the context's store and theme, honouring
 * UseFileServer.
 */
using Scriban.Parsing;
using Scriban.Runtime;
using Storefront.Render.Core.Exceptions;
using Storefront.Render.Core.Interfaces;
using Scriban;
using Microsoft.Extensions.DependencyInjection;

namespace Storefront.Render.Infrastructure.TemplateEngine;

/// <summary>
/// A context for <see cref="Scriban.Template"/> with custom loaders.
/// </summary>
public class TemplateLoader : ITemplateLoader
{
    /// <inheritdoc/>
    public string GetPath(TemplateContext context, SourceSpan callerSpan, string templateName)
    {
        // No path resolution happens: the name written in the include is the path passed to Load.
        return templateName;
    }

    /// <inheritdoc/>
    public string Load(TemplateContext context, SourceSpan callerSpan, string templatePath)
    {
        // The context must be a RenderTemplateContext, because store, theme, the file-server flag
        // and DI all come from it.
        var scribanContext = (RenderTemplateContext)context;

        var repo = scribanContext.ServiceProvider.GetRequiredService<ITemplateRepository>();

        var result = repo.GetIncludeTemplate(
            scribanContext.Store, scribanContext.Theme, templatePath, scribanContext.UseFileServer);

        if (!result.IsSuccess)
        {
            // A failed lookup becomes a TemplateException that carries the repository's error
            // message.
            throw new TemplateException(result.ErrorMessage!);
        }

        return result.Content!;
    }

    /// <inheritdoc/>
    public ValueTask<string> LoadAsync(TemplateContext context, SourceSpan callerSpan, string templatePath)
    {
        // The async form runs the synchronous load and wraps its result.
        return ValueTask.FromResult(Load(context, callerSpan, templatePath));
    }
}
