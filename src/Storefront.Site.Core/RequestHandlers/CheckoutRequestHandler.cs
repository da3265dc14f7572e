/*
 * Serves the checkout-side pages (login, checkout, account, partner) whose first path segment
 * names a page setting with a matching route. Condition must return true before Handle runs, since
 * Handle repeats the lookup without null checks. Handle enforces the route's auth level,
 * redirecting with a returnUrl when it fails, builds the page through CheckoutPageService, renders
 * an embedded fallback template on failure, and writes the HTML with no-cache headers. For
 * checkout pages the cart id comes first from what the validation middleware stored for the
 * request, then from the cookie, then from a new id.
 */
using Microsoft.AspNetCore.Http;
using Serilog;
using Storefront.Shared.Enums;
using Storefront.Shared.Models;
using Storefront.Site.Core.Interfaces.Entities;
using Storefront.Site.Core.RequestHandlers;
using Storefront.Site.Core.Services;
using System.Reflection;
using System.Text;
using System.Web;

namespace Storefront.Site.Core.RequestHandlers;

public class CheckoutRequestHandler
{
    private readonly IStore _store;
    private readonly CheckoutPageService _checkoutPageService;
    private readonly CustomerAuthService _customerAuthService;
    public CheckoutRequestHandler(
        IStore store,
        CheckoutPageService checkoutPageService,
        CustomerAuthService customerAuthService)
    {
        _store = store;
        _checkoutPageService = checkoutPageService;
        _customerAuthService = customerAuthService;
    }

    /// <summary>
    /// For "/checkout/payment" the page id is "checkout"; the request qualifies only if that
    /// setting exists and its GetRoute returns a route for the full path.
    /// </summary>
    public bool Condition(HttpContext context)
    {
        // A hosted store without storefront checkout never qualifies; a local store always goes on
        // to the route check.
        if (_store is { IsLocal: false, StorefrontCheckout: false })
        {
            return false;
        }

        // Requisições que não são a GET devem ser ignoradas
        if (!context.Request.Method.Equals("GET", StringComparison.InvariantCultureIgnoreCase))
        {
            return false;
        }

        var url = context.Request.Path.ToString();
        var pageId = url.Split("/", StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

        if (string.IsNullOrEmpty(pageId))
        {
            return false;
        }

        var pageSetting = _store.GetPageSetting(pageId);
        return pageSetting?.GetRoute(url) is not null;
    }

    public async Task Handle(HttpContext context)
    {
        var path = context.Request.Path;
        var url = path.ToString();
        // First() and the ! below rely on Condition having passed for this request.
        var pageId = url.Split("/", StringSplitOptions.RemoveEmptyEntries).First();
        var pageSetting = _store.GetPageSetting(pageId);

        var route = pageSetting!.GetRoute(url);
        context.Request.Cookies.TryGetValue("sf_customer_access_token", out var customerAccessToken);

        // CheckAuthLevel decides from the route's auth level and the sf_customer_access_token
        // cookie, which may be absent.
        var (isAuthorized, customerToken) = await _customerAuthService.CheckAuthLevel(route.AuthLevel, customerAccessToken);
        if (!isAuthorized)
        {
            // An AuthFallback of "/entrar/" becomes "/entrar"; an empty one uses "/login".
            var authFallback = !string.IsNullOrEmpty(route.AuthFallback)
                ? "/" + route.AuthFallback.Trim('/')
                : "/login";

            context.Response.Redirect(authFallback + "?returnUrl=" + GetReturnUrl());
            return;
        }

        // A token of login type Simple is not passed to the page builders, so they build as if
        // there were no token.
        if (customerToken?.Tipo == LoginTypeEnum.Simple)
        {
            customerAccessToken = null;
        }

        // Matching ignores case; any other page type throws ArgumentOutOfRangeException.
        var result = pageSetting.Type.ToLower() switch
        {
            "login" => await _checkoutPageService.BuildLoginPage(pageSetting, route, customerAccessToken, GetParameters(route)),
            "checkout" => await BuildCheckoutPage(pageSetting, route, customerAccessToken),
            "account" => await _checkoutPageService.BuildAccountPage(pageSetting, route, customerAccessToken, GetParameters(route)),
            "partner" => await _checkoutPageService.BuildPartnerPage(pageSetting, route, customerAccessToken, GetParameters(route)),
            _ => throw new ArgumentOutOfRangeException()
        };

        var html = result.IsSuccess
            ? result.Content
            : await RenderFallbackAsync(context, result);

        // OnStarting adds the headers just before the body goes out; TryAdd keeps the stricter
        // Cache-Control already set by the fallback.
        context.Response.OnStarting(() =>
        {
            context.Response.Headers.TryAdd("X-Storefront-Checkout", "true");
            context.Response.Headers.TryAdd("Cache-Control", "no-cache, no-store");
            return Task.CompletedTask;
        });

        context.Response.ContentType = "text/html; charset=utf-8";
        await context.Response.WriteAsync(html, Encoding.UTF8);

        async Task<Result<string>> BuildCheckoutPage(Entities.Settings.PageSetting pageSetting, Entities.Settings.Route route, string? customerAccessToken)
        {
            Guid cartId;
            // The cart that the validation middleware issued for this request comes first; else a
            // missing or unparsable cart cookie gets a fresh id, which is written back so later
            // requests reuse the same cart.
            if (context.Items["carrinho-id"] is Guid issuedGuid)
            {
                cartId = issuedGuid;
            }
            else if (context.Request.Cookies.TryGetValue("carrinho-id", out var cookieValue) && Guid.TryParse(cookieValue, out var cookieGuid))
            {
                cartId = cookieGuid;
            }
            else
            {
                cartId = Guid.NewGuid();
                context.Response.Cookies.Append("carrinho-id", cartId.ToString());
            }

            var parameters = GetParameters(route);

            return await _checkoutPageService.BuildCheckoutPage(
                pageSetting,
                route,
                customerAccessToken,
                cartId,
                parameters);
        }

        // Only query strings declared on the route are read; empty or unparsable values are left
        // out, the key comes from GetFormattedName, and the first value wins on duplicates. For an
        // Int parameter, ?qty=3 adds 3 and ?qty=abc adds nothing.
        Dictionary<string, object> GetParameters(Entities.Settings.Route route)
        {
            var dictionary = new Dictionary<string, object>();

            foreach (var queryStringParameter in route.QueryStrings)
            {
                try
                {
                    var hasValue = context.Request.Query.TryGetValue(queryStringParameter.Name, out var values);
                    if (!hasValue || string.IsNullOrEmpty(values!))
                    {
                        continue;
                    }

                    object? converted = queryStringParameter.Type switch
                    {
                        Entities.Settings.QueryStringType.Uuid => Guid.TryParse(values, out var g) ? g : null,
                        Entities.Settings.QueryStringType.Int => int.TryParse(values, out var i) ? i : null,
                        Entities.Settings.QueryStringType.Long => long.TryParse(values, out var l) ? l : null,
                        Entities.Settings.QueryStringType.Decimal => decimal.TryParse(values, out var d) ? d : null,
                        Entities.Settings.QueryStringType.String => values,
                        _ => null
                    };

                    if (converted != null)
                        dictionary.TryAdd(queryStringParameter.GetFormattedName(), converted);
                }
                catch
                {
                    // do nothing
                }
            }

            return dictionary;
        }

        // Rebuilds the absolute request URL and URL-encodes it so it travels as one returnUrl
        // value.
        string GetReturnUrl()
        {
            var request = context.Request;

            var uriBuilder = new UriBuilder
            {
                Scheme = request.Scheme,
                Host = request.Host.Host,
                Path = request.Path.ToString(),
                Query = request.QueryString.ToString()
            };

            // Se for local, e não tiver a porta definida, assume como 5501
            if (_store.IsLocal)
            {
                uriBuilder.Port = request.Host.Port ?? 5501;
            }

            return HttpUtility.UrlEncode(uriBuilder.ToString());
        }
    }

    /// <summary>
    /// Loads the embedded Fallback.html and fills {{status_code}} with the error code and {{error}}
    /// with a JSON error object; if the resource is missing, that JSON alone is returned. A
    /// result's exception is always logged, but its message, source and stack trace go into the
    /// JSON only when the request's IStore is local.
    /// </summary>
    private static async Task<string> RenderFallbackAsync(
        HttpContext context,
        Result result)
    {
        var resource = "Storefront.Site.Web.Views.Fallback.Fallback.html";
        await using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource);

        if (result.Exception is not null)
        {
            Log.Error(result.Exception, "Erro ao montar a página do checkout");
        }

        var showExceptionDetails = context.RequestServices?.GetService(typeof(IStore)) is IStore { IsLocal: true };

        object obj = result.Exception is null || !showExceptionDetails
            ? new { status_code = result.ErrorStatusCode, success = false, error = new { msg = result.ErrorMessage } }
            : new { status_code = result.ErrorStatusCode, success = false, error = new { msg = result.ErrorMessage, ex = new { ex_msg = result.Exception.Message, source = result.Exception.Source, stack_trace = result.Exception.StackTrace } } };

        context.Response.Headers.TryAdd("Cache-Control", "no-cache, no-store, must-revalidate");
        // Setting the status here works because Handle writes the body only after this method
        // returns.
        context.Response.StatusCode = result.ErrorStatusCode;

        if (stream is null)
            return System.Text.Json.JsonSerializer.Serialize(obj);

        using var reader = new StreamReader(stream);
        var html = await reader.ReadToEndAsync();
        // A status of 404 turns {{status_code}} into "404".
        return html
            .Replace("{{status_code}}", result.ErrorStatusCode.ToString())
            .Replace("{{error}}", System.Text.Json.JsonSerializer.Serialize(obj));
    }
}
