/*
 * Turns service Result objects into HTTP responses and decides whether product, search and partner
 * requests get a rendered page or a redirect. Failed results funnel into ResponseError, which
 * returns a raw status and model for local stores, the favicon, or when no store is set, and
 * otherwise disables caching and shows the fallback view or redirects to the root. Product URLs
 * are resolved through the route service, then checked against the store's product URL mode before
 * the page service renders them. Only the four-argument constructor sets the store and the route
 * and partner services, so the methods that use them need it.
 */
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Storefront.Site.Core.DTOs;
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Core.Entities.Uris;
using Storefront.Site.Core.Enums;
using Storefront.Site.Core.Extensions;
using Storefront.Site.Core.ViewModels;
using System.Web;

namespace Storefront.Site.Core.Controllers;

public class BaseController : Controller
{
    protected readonly IPageService _pageService;
    protected readonly IPartnerService _partnerService;
    protected readonly IRouteService _routeService;
    private readonly IStore _store;

    public BaseController(IRouteService routeService, IPageService pageService, IPartnerService partnerService, IStore store)
    {
        _routeService = routeService;
        _pageService = pageService;
        _partnerService = partnerService;
        _store = store;
    }

    public BaseController(IPageService pageService)
    {
        _pageService = pageService;
    }

    public BaseController() { }

    /// <summary>
    /// Success gives a 200 with no body; failure takes ResponseError with the result's message,
    /// status and exception.
    /// </summary>
    protected ActionResult CustomResponse(Result result)
    {
        if (!result.IsSuccess)
            return ResponseError(result.ErrorMessage, result.ErrorStatusCode, result.Exception);

        return Ok();
    }

    protected ActionResult CustomResponse<T>(Result<T> result)
    {
        if (!result.IsSuccess)
            return ResponseError(result.ErrorMessage, result.ErrorStatusCode, result.Exception);

        return Ok(result.Content);
    }

    /// <summary>
    /// Successful content is sent as text/html in UTF-8.
    /// </summary>
    protected ActionResult Html(Result<string> result)
    {
        if (!result.IsSuccess)
            return ResponseError(result.ErrorMessage, result.ErrorStatusCode, result.Exception);

        return Content(result.Content, "text/html", System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// The error model always carries status and success=false; the exception's message, source and
    /// stack trace are added only when an exception is passed.
    /// </summary>
    protected ActionResult ResponseError(string message, int statusCode = 500, Exception exception = null)
    {
        object model = null;
        if (exception != null)
            model = new
            {
                status = statusCode,
                success = false,
                error = new
                {
                    message = message,
                    exception = new
                    {
                        message = exception.Message,
                        source = exception.Source,
                        stackTrace = exception.StackTrace,
                    }
                },
            };
        else
            model = new
            {
                status = statusCode,
                success = false,
                error = new
                {
                    message = message,
                },
            };

        // With no store, a local store or a favicon request, the status code and model are
        // returned directly, with no view or redirect.
        if (_store == null || _store.IsLocal || HttpContext.Request.Path.Equals("/favicon.ico"))
        {
            return StatusCode(statusCode, model);
        }

        // TryAdd leaves any Cache-Control header already on the response unchanged, so error pages
        // are not cached only when none was set earlier.
        HttpContext.Response.Headers.TryAdd("Cache-Control", "no-cache, no-store, must-revalidate");

        // Set before returning the view, so the fallback page keeps the error status instead of
        // 200.
        HttpContext.Response.StatusCode = statusCode;

        // On the root path, the error view is rendered in place, since redirecting to the root
        // would lead back to the same failing path.
        if (HttpContext.Request.Path.Equals("/"))
        {
            return View($"../Fallback/Fallback", new FallbackViewModel(model, statusCode));
        }

        if (HttpContext.Request.Query.ContainsKey("showError"))
        {
            return View($"../Fallback/Fallback", new FallbackViewModel(model, statusCode));
        }

        // Any other path is redirected to the root with the failing path in errorPath.
        return Redirect($"/?errorPath={HttpContext.Request.Path}");
    }

    /// <summary>
    /// Resolves the URL through the route service. A REDIRECT kind follows its target, temporarily
    /// for code "302" and permanently otherwise. Anything other than a PRODUCT kind, or a failed
    /// lookup, gives the not-found page.
    /// </summary>
    protected async Task<IActionResult> ValidateProductRedirectAsync(string url, List<AttributeSelectionInput> selections, IEnumerable<int> categoriesIds = null)
    {
        using var profilerStep = MiniProfiler.Current.Step($"{nameof(BaseController)}.{nameof(ValidateProductRedirectAsync)}(url = '{url}')");

        if (string.IsNullOrWhiteSpace(url))
        {
            var notFoundPageResult = await _pageService.BuildNotFoundPage(url);

            return Html(notFoundPageResult);
        }

        var urlVerificationResult = await _routeService.VerifyRouteAsync(url);

        if (urlVerificationResult.IsSuccess && urlVerificationResult.Content.Kind == PageKind.REDIRECT)
        {
            return urlVerificationResult.Content.RedirectCode.Equals("302") ? Redirect(urlVerificationResult.Content.RedirectUrl) : RedirectPermanent(urlVerificationResult.Content.RedirectUrl);
        }

        if (!urlVerificationResult.IsSuccess || urlVerificationResult.Content.Kind != PageKind.PRODUCT)
        {
            var notFoundPageResult = await _pageService.BuildNotFoundPage(url);

            return Html(notFoundPageResult);
        }

        var productUrlMode = _store.AdminSettings.ProductUrlMode;

        // In OnlyAlias mode even an exact alias match is permanently redirected to Router/Index.
        // For example, url "12345" or "Camisa" with alias "camisa" both redirect, and any other
        // url gives not found.
        if (productUrlMode.Equals(ProductUrlMode.OnlyAlias))
        {
            if (url.Equals(urlVerificationResult.Content.ProductAlias, StringComparison.InvariantCultureIgnoreCase) || long.TryParse(url, out _))
            {
                return RedirectToActionPermanent("Index", "Router", new { alias = urlVerificationResult.Content.ProductAlias });
            }

            var notFoundPageResult = await _pageService.BuildNotFoundPage(url);
            return Html(notFoundPageResult);
        }

        // A numeric url gets a temporary redirect to Index with the product's alias.
        if (long.TryParse(url, out _))
        {
            return RedirectToAction("Index", new { alias = urlVerificationResult.Content.ProductAlias });
        }

        // For example, url "Camisa" with alias "camisa" differs only by case, so it gets a
        // permanent redirect. Only an exact match reaches BuildProductPage.
        if (!url.Equals(urlVerificationResult.Content.ProductAlias))
        {
            if (url.Equals(urlVerificationResult.Content.ProductAlias, StringComparison.InvariantCultureIgnoreCase))
            {
                return RedirectToActionPermanent("Index", new { alias = urlVerificationResult.Content.ProductAlias });
            }

            var notFoundPageResult = await _pageService.BuildNotFoundPage(url);
            return Html(notFoundPageResult);
        }

        var productPageResult = await _pageService.BuildProductPage(url, selections, categoriesIds);

        return Html(productPageResult);
    }

    /// <summary>
    /// Takes the alias from the caller instead of the route service. When AdminSettings is null,
    /// ProductWithAlias is used.
    /// </summary>
    protected async Task<IActionResult> ValidateProductRedirectAsync(string path, List<AttributeSelectionInput> selections, string productAlias = null, IEnumerable<int> categoriesIds = null)
    {
        using var profilerStep = MiniProfiler.Current.Step($"{nameof(BaseController)}.{nameof(ValidateProductRedirectAsync)}(path = '{path}', productAlias = {productAlias})");

        var productUrlMode = _store.AdminSettings != null ? _store.AdminSettings.ProductUrlMode : ProductUrlMode.ProductWithAlias;

        // In this mode, a case-insensitive alias match or a numeric path is permanently redirected
        // to Index on the "produto" controller. Every other path gives not found.
        if (productUrlMode.Equals(ProductUrlMode.ProductWithAlias))
        {
            if (path.Equals(productAlias, StringComparison.InvariantCultureIgnoreCase) || long.TryParse(path, out _))
            {
                return RedirectToActionPermanent("Index", "produto", new { alias = productAlias });
            }

            var notFoundPageResult = await _pageService.BuildNotFoundPage(path);
            return Html(notFoundPageResult);
        }

        // Any other mode, including an unset value of 0, gets the numeric, case-only and
        // exact-match checks, in that order.
        if (long.TryParse(path, out _))
        {
            return RedirectToActionPermanent("Index", new { alias = productAlias });
        }

        if (!path.Equals(productAlias))
        {
            if (path.Equals(productAlias, StringComparison.InvariantCultureIgnoreCase))
            {
                return RedirectToActionPermanent("Index", new { alias = productAlias });
            }

            var notFoundPageResult = await _pageService.BuildNotFoundPage(path);
            return Html(notFoundPageResult);
        }

        var productPageResult = await _pageService.BuildProductPage(path, selections, categoriesIds);

        return Html(productPageResult);
    }

    protected IActionResult ValidateSearchRedirectTerm(Result<string> result)
    {
        if (!result.IsSuccess && result.ErrorMessage.StartsWith("redirect = "))
        {
            var redirect = result.ErrorMessage.Replace("redirect = ", string.Empty);
            if (redirect.StartsWith("www."))
                redirect = redirect.Insert(0, "https://");
            return RedirectPermanent(redirect);
        }

        return Html(result);
    }

    /// <summary>
    /// Converts the navigation input into filters and a price range. Pagina, Tamanho and Ordenacao
    /// are passed as the page, page size and sort.
    /// </summary>
    protected async Task<Result<string>> BuildHotsitePage(string any, DTOs.Uris.NavigationInput productInputsInfo, HotsiteSubtype? hotsiteSubtype)
    {
        var filters = productInputsInfo.BuildFilters();
        var (minPrice, maxPrice) = productInputsInfo.BuildPriceFilter();

        return await _pageService.BuildHotsitePage(any, hotsiteSubtype, filters, productInputsInfo.Pagina, productInputsInfo.Tamanho, sort: productInputsInfo.Ordenacao, minimumPrice: minPrice, maximumPrice: maxPrice);
    }

    protected async Task<Result<string>> BuildBuylistPage(string any)
    {
        return await _pageService.BuildBuylistPage(any);
    }

    /// <summary>
    /// On success the root lookup gives the file bytes and content type; any failure shows the
    /// not-found page.
    /// </summary>
    protected async Task<IActionResult> CheckRootForFiles(string path)
    {
        var rootResult = await _pageService.GetRoot(path);

        if (rootResult.IsSuccess)
        {
            return File(rootResult.Content.Item1, rootResult.Content.Item2);
        }

        var notFoundPageResult = await _pageService.BuildNotFoundPage(path);

        return Html(notFoundPageResult);
    }

    /// <summary>
    /// Drops "redirect" from the forwarded query string. For example, "redirect=/cart&amp;utm=1"
    /// becomes "?utm=1", and a query left with no keys becomes empty.
    /// </summary>
    protected async Task<IActionResult> CheckPartnerRedirectAsync(string alias, PartnerSubtype? partnerSubtype, string redirect, string queryString)
    {
        var redirectUrl = string.Empty;
        
        var parsedQuery = System.Web.HttpUtility.ParseQueryString(queryString ?? string.Empty);
        parsedQuery.Remove("redirect");

        queryString = parsedQuery.HasKeys() ? $"?{parsedQuery}" : string.Empty;

        // For OPEN partners the service is called first. The redirect parameter is used only when
        // it is a local URL. Null and the other subtypes take their URL from the partner service
        // instead.
        if (partnerSubtype != null && partnerSubtype == PartnerSubtype.OPEN)
        {
            await _partnerService.HandleOpenPartnerAsync(alias);

            if (!string.IsNullOrWhiteSpace(redirect) && Url.IsLocalUrl(redirect))
            {
                redirectUrl = redirect + queryString;
            }
        }
        else
        {
            redirectUrl = _partnerService.HandleClosedAndClientPartners(partnerSubtype);
        }

        // With no target, the request goes to the root, keeping the remaining query string.
        if (string.IsNullOrEmpty(redirectUrl))
        {
            redirectUrl = $"/{queryString}";
        }

        return Redirect(redirectUrl);
    }
}
