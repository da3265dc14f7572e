using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Scriban;

namespace Storefront.Render.Infrastructure.TemplateEngine;

/// <summary>
/// Context for <see cref="Scriban.Template" /> with custom loaders.
/// </summary>
public class RenderTemplateContext : TemplateContext
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RenderTemplateContext"/> class.
    /// </summary>
    /// <param name="serviceProvider">Service provider for DI.</param>
    /// <param name="store">Name of the store.</param>
    /// <param name="theme">Name of the theme.</param>
    /// <param name="useFileServer">To know if it should search for the template in the database or fall back to the file server.</param>
    public RenderTemplateContext(IServiceProvider serviceProvider, string store, string theme, bool useFileServer)
    {
        ServiceProvider = serviceProvider;
        Store = store;
        Theme = theme;
        UseFileServer = useFileServer;
        // Lets templates index into null values without raising an error, so missing data in
        // merchant JSON renders as empty instead of failing the page.
        EnableNullIndexer = true;
        // Must run after ServiceProvider is assigned, because GetParseLocale resolves the HTTP
        // context accessor through it.
        Locale = this.GetParseLocale();
    }

    /// <summary>
    /// Gets the service provider for DI.
    /// </summary>
    public IServiceProvider ServiceProvider { get; }

    /// <summary>
    /// Gets the name of the theme.
    /// </summary>
    public string Theme { get; }

    /// <summary>
    /// Gets or sets the name of the store.
    /// </summary>
    public string Store { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to search for the template in the database or use the template in the file server.
    /// </summary>
    public bool UseFileServer { get; set; }

    /// <summary>
    /// Gets or sets the current locale for language.
    /// </summary>
    public string? Locale { get; set; }

    /// <summary>
    /// To know when the locale file is not found and don't search more than once per request.
    /// </summary>
    public bool IsLocaleFileNotFound { get; set; }

    /// <summary>
    /// Gets the Accept-Language header from the http request context.
    /// </summary>
    /// <returns>Locale en format 'en-US' , 'pt-BR' and etc.</returns>
    private string? GetParseLocale()
    {
        // Resolves to null outside an HTTP request (for example e-mail rendering), which leaves
        // Locale null and makes Lang return texts untranslated.
        var acceptLanguage = ServiceProvider.GetService<IHttpContextAccessor>()?.HttpContext?.Request?.Headers?.AcceptLanguage.ToString();

        // Drops quality weights and then takes the first tag: "pt-BR,en;q=0.9" gives "pt-BR,en"
        // and then "pt-BR". An empty header yields an empty string, not null.
        var locale = acceptLanguage?.Split(';').FirstOrDefault();

        return locale?.Split(',').FirstOrDefault();
    }
}
