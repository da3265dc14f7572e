/*
 * Handles GET /produto/{alias}. It passes the alias and the attribute selection built from the
 * query string to the base controller's product redirect check, with no category ids, so that
 * check decides the response.
 */
using Microsoft.AspNetCore.Mvc;
using Storefront.Site.Core.Controllers;
using Storefront.Site.Core.DTOs.Uris;
using Storefront.Site.Core.Interfaces.Entities;
using Storefront.Site.Core.Interfaces.Services;

namespace Storefront.Site.Web.Controllers;

/// <summary>
/// Product pages under "produto/{alias}"; the store's ProductUrlMode decides the canonical URL.
/// </summary>
public class ProdutoController(IRouteService routeService, IPageService pageService, IPartnerService partnerService, IStore store)
    : BaseController(routeService, pageService, partnerService, store)
{
    [HttpGet("/produto/{alias}")]
    public Task<IActionResult> Index(string alias, [FromQuery] NavigationInput navigation) =>
        ValidateProductRedirectAsync(alias, navigation.BuildAttributeSelection(), (IEnumerable<int>?)null);
}
