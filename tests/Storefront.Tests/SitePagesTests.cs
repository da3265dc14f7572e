/*
 * Checks the storefront site's page routing and rendering through HTTP clients built by
 * StandIns.Site(), with optional setting overrides. It covers the home page, category listings,
 * products, search, hotsites, buy lists, redirects, not-found pages and error pages. Get returns
 * the status, body and Location. Products extracts "name price" pairs from product links in
 * document order, so a listing can be compared as one string. The last tests call PageSetting, the
 * IsMatchUrl extension and NavigationInput directly, and one test builds RouteService and
 * PartnerService by hand with no cache helper.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Storefront.Site.Core.DTOs.Uris;
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Core.Entities.Uris;
using Storefront.Site.Core.Extensions;
using Storefront.Site.Core.Services;
using Storefront.Site.Infrastructure.Repositories;

namespace Storefront.Tests;

public class SitePagesTests
{
    /// <summary>
    /// Shared by every test that runs with the default settings.
    /// </summary>
    private static readonly HttpClient Local = StandIns.Site().Browser();

    private static async Task<(HttpStatusCode Status, string Body, string? Location)> Get(HttpClient client, string url)
    {
        var response = await client.GetAsync(url);
        return (response.StatusCode, await response.Content.ReadAsStringAsync(), response.Headers.Location?.ToString());
    }

    /// <summary>
    /// Matches each product link followed by its price span and joins the name with the price after
    /// "R$ "; for example, "Bota de Trilha 459.00".
    /// </summary>
    private static string Products(string html) =>
        string.Join(", ", Regex.Matches(html, "<a href=\"/produto/[^\"]*\">([^<]*)</a> <span class=\"price\">R\\$ ([^<]*)</span>").Select(m => $"{m.Groups[1]} {m.Groups[2]}"));

    [Fact]
    public async Task The_home_page_renders_its_custom_page_with_the_home_scripts()
    {
        var (status, html, _) = await Get(Local, "/");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("<main class=\"home\"><h2>Bem-vindo</h2>", html);
        Assert.Equal("Tênis de Corrida Vermelho 299.90, Camiseta Dry Fit 79.90, Jaqueta Corta-Vento 249.90", Products(html));
        Assert.Contains("/* home banner */", html);
        // Scripts are chosen by page type, so the home page gets its banner script and not the
        // category script.
        Assert.DoesNotContain("/* category */", html);
    }

    /// <summary>
    /// The site prints prices with two decimals (459.00). filtro uses Name__Value and keeps the two
    /// red products. A lower-case direction, PRICE:desc, is expected to leave the default order.
    /// Ascending by price the products run 89.90, 199.90, 299.90 and 459.00, so pages of 3 put only
    /// 459.00 on page 2 while the count stays 4. precoPor=100;300 keeps 199.90 and 299.90.
    /// </summary>
    [Theory]
    [InlineData("", "4 produtos, página 1", "Tênis de Corrida Vermelho 299.90, Tênis Casual Azul 199.90, Sandália de Couro 89.90, Bota de Trilha 459.00")]
    [InlineData("filtro=Cor__Vermelho", "2 produtos, página 1", "Tênis de Corrida Vermelho 299.90, Bota de Trilha 459.00")]
    [InlineData("ordenacao=PRICE:DESC", "4 produtos, página 1", "Bota de Trilha 459.00, Tênis de Corrida Vermelho 299.90, Tênis Casual Azul 199.90, Sandália de Couro 89.90")]
    [InlineData("ordenacao=PRICE:desc", "4 produtos, página 1", "Tênis de Corrida Vermelho 299.90, Tênis Casual Azul 199.90, Sandália de Couro 89.90, Bota de Trilha 459.00")]
    [InlineData("ordenacao=PRICE:ASC&tamanho=3&pagina=2", "4 produtos, página 2", "Bota de Trilha 459.00")]
    [InlineData("precoPor=100;300", "2 produtos, página 1", "Tênis de Corrida Vermelho 299.90, Tênis Casual Azul 199.90")]
    public async Task A_category_lists_by_its_filter_sort_page_and_price_range(string query, string count, string products)
    {
        var (status, html, _) = await Get(Local, "/calcados?" + query);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains($"<p class=\"count\">{count}</p>", html);
        Assert.Equal(products, Products(html));
        Assert.Contains("/* category */", html);
    }

    /// <summary>
    /// Under the default ProductWithAlias mode the canonical URL is /produto/alias: the bare alias
    /// or id moves permanently, while /produto/id answers a temporary redirect. OnlyAlias makes the
    /// bare alias canonical and moves both other forms permanently.
    /// </summary>
    [Theory]
    [InlineData("ProductWithAlias", "/produto/tenis-corrida-vermelho-101", HttpStatusCode.OK, null)]
    [InlineData("ProductWithAlias", "/tenis-corrida-vermelho-101", HttpStatusCode.MovedPermanently, "/produto/tenis-corrida-vermelho-101")]
    [InlineData("ProductWithAlias", "/101", HttpStatusCode.MovedPermanently, "/produto/tenis-corrida-vermelho-101")]
    [InlineData("ProductWithAlias", "/produto/101", HttpStatusCode.Redirect, "/produto/tenis-corrida-vermelho-101")]
    [InlineData("OnlyAlias", "/tenis-corrida-vermelho-101", HttpStatusCode.OK, null)]
    [InlineData("OnlyAlias", "/101", HttpStatusCode.MovedPermanently, "/tenis-corrida-vermelho-101")]
    [InlineData("OnlyAlias", "/produto/tenis-corrida-vermelho-101", HttpStatusCode.MovedPermanently, "/tenis-corrida-vermelho-101")]
    public async Task A_product_answers_at_the_url_its_mode_sets_and_redirects_the_other(string mode, string url, HttpStatusCode status, string? location)
    {
        // Only OnlyAlias needs its own site; the default mode runs on Local.
        var client = mode == "OnlyAlias" ? StandIns.Site(("Store:AdminSettings:ProductUrlMode", mode)).Browser() : Local;

        var (answer, html, redirect) = await Get(client, url);

        Assert.Equal((status, location), (answer, redirect));
        if (status == HttpStatusCode.OK)
        {
            Assert.Contains("<main class=\"product\"><h2>Tênis de Corrida Vermelho</h2>", html);
            Assert.Contains("<li>Cor: Vermelho</li>", html);
            Assert.Contains("/* reviews */", html);
        }
    }

    /// <summary>
    /// The first row gives a null uri for sem-tipo and expects the not-found page, still with
    /// status 200. The second row gives a null product to the categories query and expects the
    /// product page anyway.
    /// </summary>
    [Theory]
    [InlineData("\"Url\":\"sem-tipo\"", "{\"data\":{\"uri\":null}}", "/produto/sem-tipo", "<main class=\"not-found\">")]
    [InlineData("productCategories{", "{\"data\":{\"product\":null}}", "/produto/tenis-corrida-vermelho-101", "<main class=\"product\"><h2>Tênis de Corrida Vermelho</h2>")]
    public async Task A_product_url_without_a_kind_or_categories_from_the_api_still_answers_a_page(string marker, string answer, string url, string page)
    {
        // Re-registers the primary handler of the StorefrontAPI client with ApiAnswering, for this
        // site only.
        var client = StandIns.Site().WithWebHostBuilder(b => b.ConfigureServices(s =>
            s.AddHttpClient("StorefrontAPI").ConfigurePrimaryHttpMessageHandler(() => new StandIns.ApiAnswering(marker, answer)))).Browser();

        var (status, html, _) = await Get(client, url);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains(page, html);
    }

    [Fact]
    public async Task Without_a_cache_helper_a_deployed_store_still_verifies_routes_and_sets_the_partner_cookie()
    {
        // The store is not local, and neither service is given a cache helper.
        var store = new Store { StoreName = "demo", Theme = "default", IsLocal = false };
        // The DefaultHttpContext collects the Set-Cookie header that HandleOpenPartnerAsync
        // writes.
        var context = new DefaultHttpContext();

        var route = await new RouteService(new UriRepository(StandIns.ApiClient()), store).VerifyRouteAsync("calcados");
        await new PartnerService(new QueryResultRepository(StandIns.ApiClient()), new SettingsRepository(StandIns.ApiClient()),
            new HttpContextAccessor { HttpContext = context }, store).HandleOpenPartnerAsync("clube-corrida");

        Assert.Equal(PageKind.HOTSITE, route.Content?.Kind);
        Assert.StartsWith("sf_partner_access_token=partner-open-token;", context.Response.Headers.SetCookie.ToString());
    }

    [Fact]
    public async Task A_product_of_a_category_with_a_custom_page_renders_it()
    {
        // Camiseta Dry Fit is expected to get the clothing markup of its category's custom product
        // page.
        Assert.Contains("<main class=\"product clothing\"><h2>Camiseta Dry Fit</h2>", (await Get(Local, "/produto/camiseta-dry-fit-201")).Body);
    }

    [Fact]
    public async Task A_search_lists_its_products_and_a_redirecting_term_redirects()
    {
        // The term is percent-encoded UTF-8 and is expected to show decoded in the heading.
        var (_, html, _) = await Get(Local, "/busca?busca=t%C3%AAnis&ordenacao=NAME:ASC");
        // This term is expected to redirect permanently to the brand hotsite instead of listing
        // products.
        var redirect = await Get(Local, "/busca?busca=trilha");

        Assert.Contains("<h2>Busca: tênis</h2>", html);
        Assert.Equal("Tênis Casual Azul 199.90, Tênis de Corrida Vermelho 299.90", Products(html));
        Assert.Contains("/* search */", html);
        Assert.Equal((HttpStatusCode.MovedPermanently, "/marca-trilha"), (redirect.Status, redirect.Location));
    }

    [Fact]
    public async Task A_brand_hotsite_renders_the_custom_page_of_its_subtype()
    {
        // The brand subtype picks its own custom page.
        Assert.Contains("<main class=\"brand\"><h2>Marca Marca Trilha</h2>", (await Get(Local, "/marca-trilha")).Body);
    }

    [Fact]
    public async Task A_buy_list_renders_its_products()
    {
        var (_, html, _) = await Get(Local, "/kit-corrida-500");

        Assert.Contains("<main class=\"buy-list\"><h2>Kit Corrida</h2>", html);
        Assert.Equal("Tênis de Corrida Vermelho 299.90, Camiseta Dry Fit 79.90", Products(html));
    }

    /// <summary>
    /// The code set on each redirect URL picks 302 or 301.
    /// </summary>
    [Theory]
    [InlineData("/black-friday", HttpStatusCode.Redirect, "/roupas")]
    [InlineData("/promocao-antiga", HttpStatusCode.MovedPermanently, "/calcados")]
    public async Task A_redirect_url_redirects_with_its_code(string url, HttpStatusCode status, string location)
    {
        var (answer, _, redirect) = await Get(Local, url);

        Assert.Equal((status, location), (answer, redirect));
    }

    [Fact]
    public async Task An_unknown_url_answers_the_not_found_page_and_a_root_file_is_served()
    {
        var notFound = await Get(Local, "/nao-existe");
        // robots.txt is served as a plain text file rather than routed as a page URL.
        var robots = await Local.GetAsync("/robots.txt");

        Assert.Contains("<main class=\"not-found\"><h2>Página não encontrada</h2><p>/nao-existe</p>", notFound.Body);
        Assert.Equal("text/plain", robots.Content.Headers.ContentType!.MediaType);
        Assert.StartsWith("User-agent: *", await robots.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task A_theme_without_pages_json_answers_the_pages_json_error()
    {
        // The bare theme has no pages.json, so routing a page fails with the bracketed pages.json
        // error.
        var (status, body, _) = await Get(StandIns.Site(("Store:Theme", "bare")).Browser(), "/calcados");

        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("[File] [pages.json] - ", body);
    }

    [Fact]
    public async Task A_store_that_is_not_local_shows_the_error_page()
    {
        // A store that is not local, combined with the bare theme.
        var client = StandIns.Site(("Store:IsLocal", "false"), ("Store:Theme", "bare")).Browser();

        var home = await Get(client, "/");
        var page = await Get(client, "/calcados");

        Assert.Equal(HttpStatusCode.InternalServerError, home.Status);
        Assert.Contains("<h1>500</h1>", home.Body);
        Assert.Contains("[File] [pages.json] - ", home.Body);
        // Off the home page, the failure redirects home with the failed path in errorPath; the
        // home page itself shows the 500 page.
        Assert.Equal((HttpStatusCode.Redirect, "/?errorPath=/calcados"), (page.Status, page.Location));
    }

    /// <summary>
    /// BRAND at any URL gives brand.html. CATEGORY at calcados matches neither custom page and
    /// falls back to the setting's own hotsite.html. A null subtype at the empty URL gives
    /// index.html.
    /// </summary>
    [Theory]
    [InlineData(HotsiteSubtype.BRAND, "marca-trilha", "brand.html")]
    [InlineData(HotsiteSubtype.CATEGORY, "calcados", "hotsite.html")]
    [InlineData(null, "", "index.html")]
    public void A_hotsite_takes_the_custom_page_of_its_subtype_and_url(HotsiteSubtype? subtype, string url, string path)
    {
        // One custom page matches the empty URL. The other matches any URL, but only for the BRAND
        // subtype, and has priority 1.
        var setting = new PageSetting
        {
            Path = "hotsite.html",
            Customs =
            [
                new CustomPage { UrlMatch = "", Path = "index.html" },
                new CustomPage { UrlMatch = "*", Subtype = "BRAND", Path = "brand.html", Priority = 1 },
            ],
        };

        Assert.Equal(path, setting.GetHotsiteCustomPage(subtype, url).Path);
    }

    [Fact]
    public void A_product_takes_the_custom_page_of_its_id_url_or_category_by_priority()
    {
        // Three custom pages: one by category 20, one by product 7, and one by URL pattern, the
        // last with the higher priority of 2.
        var setting = new PageSetting
        {
            Path = "product.html",
            Customs =
            [
                new CustomPage { CategoryIds = [20], Path = "clothing.html", Priority = 1 },
                new CustomPage { ProductIds = [7], Path = "seven.html", Priority = 1 },
                new CustomPage { UrlMatch = "*-promo", Path = "promo.html", Priority = 2 },
            ],
        };

        Assert.Equal("clothing.html", setting.GetProductCustomPage(1, "shirt-1", [20]).Path);
        // Product 7 in category 20 matches two pages of equal priority 1 and is expected to get
        // the category page, which is listed first.
        Assert.Equal("clothing.html", setting.GetProductCustomPage(7, "seven-7", [20]).Path);
        // A URL ending in -promo matches the priority 2 page, which wins over both priority 1
        // matches.
        Assert.Equal("promo.html", setting.GetProductCustomPage(7, "seven-promo", [20]).Path);
        // Neither the id, the category nor the URL matches, so the setting's own Path is used.
        Assert.Equal("product.html", setting.GetProductCustomPage(1, "shoe-1", [10]).Path);
    }

    /// <summary>
    /// A plain pattern matches the URL with its leading and trailing slashes ignored. A leading or
    /// trailing star matches any prefix or suffix, and "|" separates alternatives, any one of which
    /// may match. A star inside the pattern, as in ca*os, is expected not to match.
    /// </summary>
    [Theory]
    [InlineData("calcados", "/calcados/", true)]
    [InlineData("calc*", "calcados", true)]
    [InlineData("*dos", "calcados", true)]
    [InlineData("*lca*", "calcados", true)]
    [InlineData("roupas|calcados", "calcados", true)]
    [InlineData("ca*os", "calcados", false)]
    [InlineData("roupas", "calcados", false)]
    public void Url_patterns_match_by_their_stars_and_alternatives(string pattern, string url, bool matches)
    {
        Assert.Equal(matches, pattern.IsMatchUrl(url));
    }

    [Fact]
    public void Listing_query_strings_parse_into_filters_prices_and_selections()
    {
        // Filtro items take the form Name__Value or id:value; "broken" has neither separator and
        // is dropped. PrecoPor splits on ";" and reads "99,9", written with a comma, as 99.9.
        var navigation = new NavigationInput { Filtro = ["Cor__Azul", "12:40", "broken", "Tamanho__42"], PrecoPor = "10.5;99,9" };

        Assert.Equal(["Cor=Azul", "12=40", "Tamanho=42"], navigation.BuildFilters().Select(f => $"{f.field}={string.Join(",", f.values)}"));
        Assert.Equal((10.5m, 99.9m), navigation.BuildPriceFilter());
        // An unreadable price gives no bounds, and a single number gives only the minimum.
        Assert.Equal(((decimal?)null, (decimal?)null), new NavigationInput { PrecoPor = "abc" }.BuildPriceFilter());
        Assert.Equal((5m, (decimal?)null), new NavigationInput { PrecoPor = "5" }.BuildPriceFilter());
        // The mixed list above gives no attribute selection, while a list holding only "12:40"
        // gives attribute 12 with value "40".
        Assert.Null(navigation.BuildAttributeSelection());
        var selection = new NavigationInput { Filtro = ["12:40"] }.BuildAttributeSelection()!.Single();
        Assert.Equal((12L, "40"), (selection.AttributeId, selection.Value));
    }
}
