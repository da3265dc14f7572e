/*
 * Renders theme snippets on POST. Each endpoint passes the snippet file name or names, a query
 * name and its variables from the JSON body to the page service. The single snippet answers as
 * HTML, while multi and detailed answer through CustomResponse. Missing body fields are passed on
 * as null.
 */
using Microsoft.AspNetCore.Mvc;
using Storefront.Site.Core.Controllers;
using Storefront.Site.Core.DTOs.Uris;
using Storefront.Site.Core.Interfaces.Services;

namespace Storefront.Site.Web.Controllers;

/// <summary>
/// Snippets of the theme rendered with the result of one of its queries.
/// </summary>
public class SnippetController(IPageService pageService) : BaseController(pageService)
{
    [HttpPost("/snippet")]
    public async Task<IActionResult> Index([FromBody] SnippetInput input) =>
        Html(await _pageService.BuildGenericSnippetAsync(input.FileName!, input.QueryName!, input.Variables!));

    [HttpPost("/snippet/multi")]
    public async Task<IActionResult> Multi([FromBody] MultiSnippetInput input) =>
        CustomResponse(await _pageService.BuildGenericMultiSnippetAsync(input.FileNames!, input.QueryName!, input.Variables!));

    [HttpPost("/snippet/detailed")]
    public async Task<IActionResult> Detailed([FromBody] SnippetInput input) =>
        CustomResponse(await _pageService.BuildDetailedSnippetAsync(input.FileName!, input.QueryName!, input.Variables!));
}
