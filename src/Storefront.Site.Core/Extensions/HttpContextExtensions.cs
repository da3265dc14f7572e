/*
 * Answers yes-or-no questions about the current request or response: whether the response is HTML
 * with a 2xx status, whether the request is a HEAD, targets the color-handler or snippet path, or
 * asks to skip minification.
 */
using Microsoft.AspNetCore.Http;

namespace Storefront.Site.Core.Extensions;

public static class HttpContextExtensions
{
    public static bool IsHtml(this HttpContext context)
    {
        // A missing content type counts as not HTML.
        return context.Response.ContentType?.Contains("html") ?? false;
    }

    public static bool IsSuccessStatusCode(this HttpContext context)
    {
        // Only 2xx counts; 300 and above are redirects or errors.
        return context.Response.StatusCode is >= 200 and < 300;
    }

    public static bool IsHeadMethod(this HttpContext context)
    {
        // Case-sensitive match, so only the upper-case "HEAD" counts.
        return context.Request.Method.Equals("HEAD");
    }

    public static bool IsColorHandlerRequest(this HttpContext context)
    {
        return context.Request.Path.Equals("/colorhandler", StringComparison.InvariantCultureIgnoreCase);
    }

    public static bool IsSnippetRequest(this HttpContext context)
    {
        // Exact match ignoring case, so "/snippet/multi" doesn't count.
        return context.Request.Path.Equals("/snippet", StringComparison.InvariantCultureIgnoreCase);
    }

    public static bool IgnoreMinifier(this HttpContext context)
    {
        // The key alone is enough, even with an empty value.
        return context.Request.Query.ContainsKey("ignore-minifier");
    }
}
