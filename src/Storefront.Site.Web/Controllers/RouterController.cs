/*
 * Catch-all page router. Each path is resolved by the route service into a kind, and the kind
 * picks the matching base-controller builder or redirect. /busca is handled separately as a search
 * page.
 */
using Microsoft.AspNetCore.Mvc;
using Storefront.Site.Core.Controllers;
using Storefront.Site.Core.DTOs.Uris;
using Storefront.Site.Core.Entities.Uris;
using Storefront.Site.Core.Interfaces.Entities;
using Storefront.Site.Core.Interfaces.Services;

namespace Storefront.Site.Web.Controllers;

/// <summary>
/// Every page URL of the shop: the kind that the API gives the URL picks the page.
/// </summary>
public class RouterController(IRouteService routeService, IPageService pageService, IPartnerService partnerService, IStore store)
    : BaseController(routeService, pageService, partnerService, store)
{
    /// <summary>
    /// The catch-all keeps slashes in alias. Literal routes such as /busca and /produto/{alias}
    /// take precedence over it. The site root gives a null alias, which becomes an empty path.
    /// </summary>
    [HttpGet("/{**alias}")]
    public async Task<IActionResult> Index(string? alias, [FromQuery] NavigationInput navigation)
    {
        var path = alias ?? string.Empty;
        var route = await _routeService.VerifyRouteAsync(path);
        if (!route.IsSuccess)
        {
            // A failed route lookup answers with its own message, status and exception.
            return ResponseError(route.ErrorMessage, route.ErrorStatusCode, route.Exception);
        }

        var uri = route.Content;
        return uri.Kind switch
        {
            PageKind.PRODUCT => await ValidateProductRedirectAsync(path, navigation.BuildAttributeSelection(), uri.ProductAlias, uri.ProductCategoriesIds),
            PageKind.HOTSITE => Html(await BuildHotsitePage(path, navigation, uri.HotsiteSubtype)),
            PageKind.BUY_LIST => Html(await BuildBuylistPage(path)),
            PageKind.PARTNER => await CheckPartnerRedirectAsync(path, uri.PartnerSubtype, navigation.Redirect, Request.QueryString.Value),
            PageKind.REDIRECT => uri.RedirectCode == "302" ? Redirect(uri.RedirectUrl!) : RedirectPermanent(uri.RedirectUrl!),
            _ => await CheckRootForFiles(path),
        };
    }

    [HttpGet("/busca")]
    public async Task<IActionResult> Search([FromQuery(Name = "busca")] string? term, [FromQuery] NavigationInput navigation)
    {
        // A missing busca term searches with an empty string. Filters, paging, cursor, sort and
        // price range all come from the same query input.
        var (minimumPrice, maximumPrice) = navigation.BuildPriceFilter();
        var result = await _pageService.BuildSearchPage(term ?? string.Empty, navigation.BuildFilters(), navigation.Pagina, navigation.Tamanho,
            navigation.Cursor, navigation.Ordenacao, minimumPrice, maximumPrice);
        return ValidateSearchRedirectTerm(result);
    }
}
