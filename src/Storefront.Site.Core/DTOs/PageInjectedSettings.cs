/*
 * Builds the settings and URLs handed to a rendered page from an IStore plus the request's base
 * URL and path. PageInjectedSettings copies display flags and names from the store and holds a
 * PageInjectedUrls. PageInjectedUrls picks local or remote static asset roots by IsLocal, and it
 * assembles checkout, login and account links with BuildUrl.
 */
using Storefront.Site.Core.Interfaces.Entities;

namespace Storefront.Site.Core.DTOs
{
    public class PageInjectedSettings
    {
        public PageInjectedSettings(IStore store, PageInjectedUrls urls)
        {
            DefaultTemplate = store.UseDefaultTemplate;
            StoreName = store.StoreName;
            Theme = store.Theme;
            IsLocal = store.IsLocal;
            NoScript = store.NoScript;
            // Formatted from year to minute with no separators, giving a 12-digit string; null
            // when the store has no LastModified.
            LastModified = store.LastModified?.ToString("yyyyMMddHHmm");
            Urls = urls;
        }

        public bool IsLocal { get; set; }

        public bool DefaultTemplate { get; set; }

        public bool NoScript { get; set; }

        public string StoreName { get; init; }

        public string Theme { get; init; }

        public string LastModified { get; set; }

        public PageInjectedUrls Urls { get; init; }        
    }
    
    public class PageInjectedUrls
    {
        public PageInjectedUrls(IStore store, string baseUrl, string path)
        {
            // Local stores get root-relative asset paths; the others get absolute addresses built
            // from StoreName.
            StaticFont = store.IsLocal ? "/localstatic/fonts/" : $"https://{store.StoreName}.static-cdn.example/sf/fonts/";
            StaticImg = store.IsLocal ? "/localstatic/img/" : $"https://{store.StoreName}.static-cdn.example/sf/img/";
            StaticBundle = store.IsLocal ? "/localstatic/bundle/" : $"https://{store.StoreName}.static-cdn.example/sf/bundle/";
            Current = $"{baseUrl}{path}";
            Base = baseUrl;
            Checkout = store.CheckoutUrl;
            CheckoutPages = BuildCheckoutPages(store, baseUrl);
        }

        public string StaticFont { get; set; }

        public string StaticImg { get; set; }

        public string StaticBundle { get; set; }

        public string Current { get; set; }

        public string Base { get; set; }

        public string Checkout { get; set; }

        public object CheckoutPages { get; set; }

        private static object BuildCheckoutPages(IStore store, string baseUrl)
        {
            // Maps each checkout, login or account page type to a map from route Name to full URL.
            // A null PageSettings gives null, a page with null Routes maps to null, and a repeated
            // Type or route Name makes ToDictionary throw.
            return store.PageSettings
                ?.Where(p => p.Type is "checkout" or "login" or "account")
                .ToDictionary(
                    pageSetting => pageSetting.Type,
                    pageSetting => pageSetting.Routes?
                        .ToDictionary(
                            route => route.Name,
                            route => BuildUrl([baseUrl, pageSetting.Url, route.Url])
                        )
                );
        }

        internal static string BuildUrl(string[] items)
        {
            // Trims slashes from both ends of each part, drops null or blank parts and joins the
            // rest with single slashes: "base/", "/checkout/", "complete" gives
            // "base/checkout/complete".
            return string.Join("/", items.Select(p => p?.Trim('/')).Where(i => !string.IsNullOrWhiteSpace(i)));
        }
    }
}
