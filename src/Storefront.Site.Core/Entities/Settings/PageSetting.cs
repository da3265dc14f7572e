/*
 * Describes how each page type is rendered: a template Path and a query file, optionally
 * overridden by CustomPage entries or split into Routes. GetHotsiteCustomPage and
 * GetProductCustomPage pick the highest-priority matching custom page, fall back to the setting's
 * own Path and Query, and always return a new CustomPage. GetRoute finds a route from the part of
 * the request path after its first segment, and GetPageSettingsFallback supplies a built-in list
 * of page types. QueryStringParameter turns dash-separated names into camel case.
 */
using Storefront.Site.Core.Entities.Uris;
using Storefront.Site.Core.Extensions;
using System.Text.Json.Serialization;

namespace Storefront.Site.Core.Entities.Settings
{
    public class PageSetting
    {
        public PageSetting() { }

        /// <summary>
        /// Shallow copy: the scalar fields are copied, but Customs and Routes still point to the
        /// source's lists, so changing their items also changes the source.
        /// </summary>
        public PageSetting(PageSetting pageSetting)
        {
            Path = pageSetting.Path;
            Query = pageSetting.Query;
            Type = pageSetting.Type;
            Url = pageSetting.Url;
            Customs = pageSetting.Customs;
            Routes = pageSetting.Routes;
        }

        [JsonPropertyName("type")]
        public string? Type { get; set; }
        
        [JsonPropertyName("path")]
        public string? Path { get; set; }
        
        [JsonPropertyName("query")]
        public string? Query { get; set; }
        
        [JsonPropertyName("customs")]
        public List<CustomPage>? Customs { get; set; }

        [JsonPropertyName("routes")]
        public List<Route>? Routes { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        /// <summary>
        /// Keeps custom pages that have no Subtype or whose Subtype equals the subtype's name,
        /// ignoring case. It orders them by Priority, highest first with null priorities last, and
        /// on ties puts those without a Subtype first, because false sorts before true. It then
        /// takes the first one whose UrlMatch matches url.
        /// </summary>
        public CustomPage GetHotsiteCustomPage(HotsiteSubtype? hotsiteSubtype, string url)
        {

            var customs = Customs?.Where(x => 
                x.Subtype is null || x.Subtype.Equals(hotsiteSubtype.ToString(), StringComparison.InvariantCultureIgnoreCase))
            .OrderByDescending(x => x.Priority)
            .ThenBy(x => x.Subtype is not null);
            
            var customPage = customs?.FirstOrDefault(x => x.UrlMatch.IsMatchUrl(url));
            
            // Fields of the matched page win; if there is no match, or the match has a null Path
            // or Query, each field falls back to this setting's value separately.
            return new()
            {
                Path= customPage?.Path ?? Path,
                Query = customPage?.Query ?? Query
            };
        }

        /// <summary>
        /// A custom page qualifies if it lists productId, its UrlMatch matches url, or it shares a
        /// category with categoriesIds. The highest Priority wins, and on ties those without
        /// ProductIds come first. Example: if one entry has priority 5 and matches by category, and
        /// another has priority 1 and lists the product, the category entry is used.
        /// </summary>
        public CustomPage GetProductCustomPage(long productId, string url, IEnumerable<int> categoriesIds = null)
        {
            var customPage = Customs?
                .Where(x => x.ProductIds?.Contains(productId) == true || 
                x.UrlMatch?.IsMatchUrl(url) == true ||
                ValidateCategoriesIds(x.CategoryIds, categoriesIds))
                .OrderByDescending(x => x.Priority)
                .ThenBy(x => x.ProductIds is not null)
                .FirstOrDefault();
            
            return new()
            {
                Path = customPage?.Path ?? Path,
                Query = customPage?.Query ?? Query
            };
        }

        /// <summary>
        /// False when either list is null; otherwise true when the two lists share at least one id,
        /// as [3, 7] and [7, 9] do.
        /// </summary>
        private bool ValidateCategoriesIds(List<int> customCategoriesIds, IEnumerable<int> categoriesIds)
        {
            if(customCategoriesIds == null || categoriesIds == null)
            {
                return false;
            }
            
            var commonCategories = customCategoriesIds.Intersect(categoriesIds);
            
            if (commonCategories == null)
            {
                return false;
            }

            return commonCategories.Any();
        }

        /// <summary>
        /// A built-in set of page settings, rebuilt on every call. Search, hotsite, product,
        /// buy_list and not_found map directly to a template and query, while checkout, login and
        /// account choose a route by sub-URL.
        /// </summary>
        public static List<PageSetting> GetPageSettingsFallback()
        {
            return new List<PageSetting>
            {
                new()
                {
                    Type = "search",
                    Path = "search.html",
                    Query = "search.graphql",
                },
                new()
                {
                    Type = "hotsite",
                    Path = "hotsite.html",
                    Query = "hotsite.graphql",
                    Customs = new List<CustomPage>
                    {
                        new()
                        {
                            UrlMatch  = "",
                            Path = "home.html",
                            Query = "home.graphql"
                        }
                    }
                },
                new()
                {
                    Type = "product",                                    
                    Path = "product.html",
                    Query = "product.graphql"                    
                },
                new()
                {
                    Type = "buy_list",
                    Path = "buy_list.html",
                    Query = "buy_list.graphql"
                },
                new()
                {
                    Type ="not_found",
                    Path ="not_found.html",
                    Query = "not_found.graphql"
                },
                new PageSetting
                {
                    Type = "checkout",
                    Routes = new List<Route>
                    {
                        new()
                        {
                            Url = string.Empty,
                            Path = "checkout/checkout.html",
                            Query = "checkout/checkout.graphql"
                        },
                        new()
                        {
                            Url = "complete",
                            Path = "checkout/close.html",
                            Query = "checkout/close.graphql", 
                            AuthLevel = AuthLevel.Authenticated, 
                            AuthFallback = "login/authenticate"
                        }
                    }
                },
                new()
                {
                    Type = "login",
                    Routes = new List<Route>
                    {
                        new()
                        {
                            Url = string.Empty,
                            Path = "login/simple.html",
                            Query = "login/simple.graphql"
                        },
                        new()
                        {
                            Url = "authenticate",
                            Path = "login/authenticate.html",
                            Query = "login/authenticate.graphql"
                        },
                        new()
                        {
                            Url = "signup",
                            Path = "login/signup.html",
                            Query = "login/signup.graphql"
                        }
                    }
                },
                new PageSetting
                {
                    Type = "account",
                    Routes = new List<Route>
                    {
                        new()
                        {
                            Url = string.Empty,
                            Path = "account/account.html",
                            Query = "account/account.graphql",
                            AuthLevel = AuthLevel.Authenticated,
                            AuthFallback = "login/authenticate"
                        },
                        new()
                        {
                            Url = "orders",
                            Path = "account/orders.html",
                            Query = "account/orders.graphql",
                            AuthLevel = AuthLevel.Authenticated,
                            AuthFallback = "login/authenticate"
                        },
                        new()
                        {
                            Url = "password",
                            Path = "account/password_change.html",
                            Query = "account/password_change.graphql",
                            AuthLevel = AuthLevel.Authenticated,
                            AuthFallback = "login/authenticate"
                        },
                        new()
                        {
                            Url = "email",
                            Path = "account/email_change.html",
                            Query = "account/email_change.graphql",
                            AuthLevel = AuthLevel.Authenticated,
                            AuthFallback = "login/authenticate"
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Drops empty segments and then the first segment, and compares the rest, ignoring case,
        /// with each route's Url trimmed of slashes. Example: "/checkout/complete/" gives subpath
        /// "complete", which matches the route whose Url is "complete". A route with a null Url
        /// never matches, and null Routes gives null.
        /// </summary>
        public Route? GetRoute(string path)
        {
            string subpath = string.Join("/", path.Split("/", StringSplitOptions.RemoveEmptyEntries).Skip(1));
            return Routes?.FirstOrDefault(r => r.Url?.Trim('/').Equals(subpath, StringComparison.InvariantCultureIgnoreCase) ?? false);
        }
    }

    /// <summary>
    /// One override of a page setting's template and query, selected by URL match, subtype, product
    /// ids or category ids and ranked by Priority.
    /// </summary>
    public class CustomPage
    {
        [JsonPropertyName("urlMatch")]
        public string? UrlMatch { get; set; }

        [JsonPropertyName("path")]
        public string? Path { get; set; }

        [JsonPropertyName("query")]
        public string? Query { get; set; }

        [JsonPropertyName("priority")]
        public short? Priority { get; set; }

        [JsonPropertyName("subtype")]
        public string? Subtype { get; set; }

        [JsonPropertyName("productIds")]
        public List<long>? ProductIds { get; set; }

        [JsonPropertyName("categoryIds")]
        public List<int>? CategoryIds { get; set; }
    }

    /// <summary>
    /// A sub-page under a page setting, found by its Url and keyed by its Name when it is built
    /// into links.
    /// </summary>
    public class Route
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("url")]
        public string? Url { get; set; }

        [JsonPropertyName("path")]
        public string? Path { get; set; }

        [JsonPropertyName("query")]
        public string? Query { get; set; }

        [JsonPropertyName("authLevel")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public AuthLevel? AuthLevel { get; set; }

        [JsonPropertyName("authFallback")]
        public string? AuthFallback { get; set; }

        /// <summary>
        /// Starts as an empty list, so a route deserialized without queryStrings still has a
        /// non-null list.
        /// </summary>
        [JsonPropertyName("queryStrings")]
        public List<QueryStringParameter> QueryStrings { get; set; } = new ();
    }

    /// <summary>
    /// A query-string parameter accepted by a route, with a name and a type read from the enum
    /// member name.
    /// </summary>
    public class QueryStringParameter
    {
        [JsonPropertyName("name")]
        public string Name { get; set; }

        [JsonPropertyName("type")]
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public QueryStringType Type { get; set; }

        public string GetFormattedName()
        {
            return ConvertToCamelCase(Name);
        }

        /// <summary>
        /// Joins dash-separated words and uppercases the first letter of each word after the first,
        /// so "sort-by" gives "sortBy". The first word keeps its case, text without a dash is
        /// returned as is, and a null or empty name comes back unchanged.
        /// </summary>
        private static string ConvertToCamelCase(string input)
        {
            try
            {
                if (string.IsNullOrEmpty(input))
                {
                    return input;
                }

                var words = input.Split('-');
                if (words.Length == 1)
                {
                    return input;
                }

                var final = words[0];
                for (int i = 1; i < words.Length; i++)
                {
                    // An empty segment, as in "a--b" or a trailing dash, has no first character;
                    // the exception is caught and the original input is returned.
                    final += char.ToUpper(words[i][0]) + words[i].Substring(1, words[i].Length - 1);
                }

                return final;
            }
            catch
            {
                return input;
            }
        }
    }
}
