using Storefront.Render.Core.Extensions;

namespace Storefront.Render.Infrastructure.TemplateEngine;

/// <summary>
/// Class that contains the variables of a page.
/// </summary>
public class PageVariables
{
    /// <summary>
    /// Gets or sets a value indicating whether the page is a preview.
    /// </summary>
    public bool IsPreview { get; set; }

    /// <summary>
    /// Gets or sets the settings of the page.
    /// </summary>
    public object? Settings { get; set; }

    /// <summary>
    /// Gets or sets the store of the page.
    /// </summary>
    public object? Store { get; set; }
}
