/*
 * Checks the storefront site's snippet endpoints, partner links, cart cookies, checkout page and
 * account pages through HTTP clients from StandIns.Site(). Get sends an optional Cookie header and
 * returns the status, body, Location and every Set-Cookie value. Cart picks the newly set cart id
 * out of those cookies. The three GUIDs name carts that the tests expect to be open, completed,
 * and owned by the ana-token customer. Local is shared by tests that pass cookies by hand; tests
 * that must carry cookies between requests build their own client with handleCookies.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Storefront.Tests;

public class SiteCheckoutTests
{
    /// <summary>
    /// Expected to stay usable as a cart.
    /// </summary>
    private const string OpenCart = "11111111-1111-1111-1111-111111111111";
    /// <summary>
    /// A completed cart is expected to be replaced by a new one.
    /// </summary>
    private const string CompletedCart = "22222222-2222-2222-2222-222222222222";
    /// <summary>
    /// Kept only with ana-token; under another customer's token it is expected to be cloned into a
    /// new cart.
    /// </summary>
    private const string AnasCart = "33333333-3333-3333-3333-333333333333";
    private static readonly HttpClient Local = StandIns.Site().Browser();

    /// <summary>
    /// Location is null when the reply has none, and Cookies is empty when no Set-Cookie header
    /// came back.
    /// </summary>
    private static async Task<(HttpStatusCode Status, string Body, string? Location, string[] Cookies)> Get(HttpClient client, string url, string? cookie = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        var response = await client.SendAsync(request);
        var cookies = response.Headers.TryGetValues("Set-Cookie", out var values) ? values.ToArray() : [];
        return (response.StatusCode, await response.Content.ReadAsStringAsync(), response.Headers.Location?.ToString(), cookies);
    }

    /// <summary>
    /// Takes the name=value part of each cookie and returns the value of the last carrinho-id
    /// cookie whose value is not empty. "carrinho-id=" is 12 characters, so "carrinho-id=abc;
    /// path=/" gives "abc" and "carrinho-id=; expires=..." is skipped. Null means no new cart id
    /// was set.
    /// </summary>
    private static string? Cart(string[] cookies) =>
        cookies.Select(c => c.Split(';')[0]).LastOrDefault(c => c.StartsWith("carrinho-id=") && c.Length > 12)?[12..];

    [Fact]
    public async Task Each_snippet_endpoint_answers_and_a_missing_query_answers_its_error()
    {
        var variables = new { url = "roupas", size = 1 };
        // All four requests share the same variables. /snippet/multi renders each file on its own,
        // so a missing file yields an error entry next to the good one.
        var single = await Local.PostAsJsonAsync("/snippet", new { fileName = "product_cards.html", queryName = "snippet_products.graphql", variables });
        var multi = await Local.PostAsJsonAsync("/snippet/multi", new { fileNames = new[] { "product_names.html", "nope.html" }, queryName = "snippet_products.graphql", variables });
        var detailed = await Local.PostAsJsonAsync("/snippet/detailed", new { fileName = "product_names.html", queryName = "snippet_products.graphql", variables });
        var missing = await Local.PostAsJsonAsync("/snippet", new { fileName = "product_cards.html", queryName = "missing.graphql", variables });

        Assert.Equal("text/html", single.Content.Headers.ContentType!.MediaType);
        Assert.Contains("<h3>Roupas</h3><div class=\"product\"><a href=\"/produto/camiseta-dry-fit-201\">", await single.Content.ReadAsStringAsync());
        // The multi reply is a JSON array in fileNames order, with each item holding "result" or
        // "error".
        var parts = JsonDocument.Parse(await multi.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("<ul><li>Camiseta Dry Fit</li></ul>\n", parts[0].GetProperty("result").GetString());
        Assert.Equal("File Snippets/nope.html not found.", parts[1].GetProperty("error").GetString());
        var detail = JsonDocument.Parse(await detailed.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("<ul><li>Camiseta Dry Fit</li></ul>\n", detail.GetProperty("html").GetString());
        // The detailed reply holds the rendered html and the raw API response it was built from.
        Assert.Equal("Roupas", detail.GetProperty("queryResponse").GetProperty("data").GetProperty("hotsite").GetProperty("name").GetString());
        Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
        // The error names its source and its file in brackets before the message.
        Assert.Contains("[File] [missing.graphql] - File Queries/missing.graphql not found.", await missing.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task An_open_partner_link_sets_the_cookie_and_later_pages_show_the_partner()
    {
        // handleCookies lets the partner cookie from the link reach the later page request.
        var browser = StandIns.Site().Browser(handleCookies: true);

        var link = await browser.GetAsync("/parceiros/clube-corrida?redirect=/calcados&utm=x");
        var page = await browser.GetStringAsync("/calcados");

        // The redirect parameter becomes the Location, and the other query parameters, here utm=x,
        // are carried over to it.
        Assert.Equal((HttpStatusCode.Redirect, "/calcados?utm=x"), (link.StatusCode, link.Headers.Location?.ToString()));
        Assert.Contains(link.Headers.GetValues("Set-Cookie"), c => c.StartsWith("sf_partner_access_token=partner-open-token;"));
        Assert.Contains("<p class=\"partner\">Parceiro: Clube de Corrida</p>", page);
        // 269.91 is 90% of the list price of 299.90.
        Assert.Contains("Tênis de Corrida Vermelho</a> <span class=\"price\">R$ 269.91</span>", page);
    }

    [Theory]
    [InlineData("/empresa-fechada", "/parceiros/fechado")]
    [InlineData("/parceiros/cliente-vip", "/parceiros/cliente")]
    public async Task A_closed_or_client_partner_goes_to_its_partner_page(string link, string page)
    {
        var (status, _, location, cookies) = await Get(Local, link);
        // The partner page is fetched at the returned Location to check that it renders.
        var partnerPage = await Get(Local, location!);

        Assert.Equal((HttpStatusCode.Redirect, page), (status, location));
        // Closed and client partners redirect without setting the partner token cookie.
        Assert.DoesNotContain(cookies, c => c.StartsWith("sf_partner_access_token"));
        Assert.Contains("<main class=\"partner ", partnerPage.Body);
    }

    [Fact]
    public async Task Without_storefront_checkout_a_deployed_store_sends_partners_to_the_fixed_paths_and_keeps_the_setting_lifetime()
    {
        // The overrides run the store as deployed (IsLocal false) with StorefrontCheckout off.
        var deployed = StandIns.Site(("Store:IsLocal", "false"), ("Store:StorefrontCheckout", "false")).Browser();

        var closed = await Get(deployed, "/empresa-fechada");
        // The open partner is reached at the bare slug on the absolute localhost:5501 URL, without
        // the /parceiros prefix.
        var open = await Get(deployed, "http://localhost:5501/clube-corrida");
        var checkout = await Get(deployed, "/checkout");

        // When deployed, the closed partner goes to the absolute, capitalized path instead of the
        // local /parceiros/fechado.
        Assert.Equal("http://localhost:5501/Parceiros/Fechado", closed.Location);
        var partnerCookie = open.Cookies.Single(c => c.StartsWith("sf_partner_access_token"));
        Assert.Contains("domain=localhost;", partnerCookie);
        // Reads the expires attribute and converts it to UTC. The range of 29 to 31 minutes
        // brackets the 30 that the repository tests read for MinutosExpiracaoCookieParceiro, and
        // it leaves room for the time the requests take.
        var expires = DateTime.Parse(partnerCookie.Split("expires=")[1].Split(';')[0]).ToUniversalTime();
        Assert.InRange(expires - DateTime.UtcNow, TimeSpan.FromMinutes(29), TimeSpan.FromMinutes(31));
        // With storefront checkout off, /checkout is a not-found page and gives no cart cookie.
        Assert.DoesNotContain(checkout.Cookies, c => c.StartsWith("carrinho-id"));
        Assert.Contains("<main class=\"not-found\">", checkout.Body);
    }

    [Fact]
    public async Task A_region_on_a_product_page_switches_the_partner()
    {
        // region_id=2 is expected to switch the partner cookie to the closed partner's token on
        // the same request.
        var (_, html, _, cookies) = await Get(Local, "/produto/tenis-corrida-vermelho-101?region_id=2");

        Assert.Contains(cookies, c => c.StartsWith("sf_partner_access_token=partner-closed-token;"));
        Assert.Contains("<p class=\"partner\">Parceiro: Empresa Fechada</p>", html);
        // 239.92 is 80% of 299.90.
        Assert.Contains("<span class=\"price\">R$ 239.92</span>", html);
    }

    /// <summary>
    /// No cookie, a value that is not a GUID, a completed cart, and AnasCart under bruno-token each
    /// get a new cart cookie. AnasCart under ana-token and the open cart are kept, so no cart
    /// cookie is set for them.
    /// </summary>
    [Theory]
    [InlineData(null, null, true)]
    [InlineData("carrinho-id=not-a-guid", null, true)]
    [InlineData("carrinho-id=" + CompletedCart, null, true)]
    [InlineData("carrinho-id=" + AnasCart + "; sf_customer_access_token=bruno-token", null, true)]
    [InlineData("carrinho-id=" + AnasCart + "; sf_customer_access_token=ana-token", AnasCart, false)]
    [InlineData("carrinho-id=" + OpenCart, OpenCart, false)]
    public async Task A_page_request_keeps_a_usable_cart_and_replaces_the_others(string? cookie, string? kept, bool replaced)
    {
        var (_, _, _, cookies) = await Get(Local, "/calcados", cookie);

        var cart = Cart(cookies);
        Assert.Equal(replaced, cart is not null);
        // The new id must differ from the one sent; with no cookie sent, the left side is null and
        // any new id passes.
        if (replaced) Assert.NotEqual(cookie?.Split(';')[0][12..], cart);
        if (kept != null) Assert.Null(cart);
    }

    [Fact]
    public async Task A_cloned_cart_holds_the_products_of_the_other_customers_cart()
    {
        // AnasCart under bruno-token yields a new cart, which is then rendered at /checkout.
        var (_, _, _, cookies) = await Get(Local, "/calcados", "carrinho-id=" + AnasCart + "; sf_customer_access_token=bruno-token");
        var (_, html, _, _) = await Get(Local, "/checkout", "carrinho-id=" + Cart(cookies));

        Assert.Contains("<p class=\"item\">1 x Tênis Casual Azul", html);
        // 279.80 matches the total that the account test shows for the order AnasCart.
        Assert.Contains("<p class=\"total\">Total: <span class=\"price\">R$ 279.80</span>", html);
    }

    [Fact]
    public async Task The_checkout_page_renders_the_cart_and_gives_a_new_one_a_cookie()
    {
        var existing = await Get(Local, "/checkout", "carrinho-id=" + OpenCart);
        var fresh = await Get(Local, "/checkout");
        // A completed cart renders as empty, like a request with no cart at all.
        var completed = await Get(Local, "/checkout", "carrinho-id=" + CompletedCart);

        // A checkout response carries X-Storefront-Checkout: true.
        Assert.Equal("true", (await Local.GetAsync("/checkout")).Headers.GetValues("X-Storefront-Checkout").Single());
        Assert.Contains("<h2>Loja Demo - Carrinho</h2>", existing.Body);
        Assert.Contains("<p class=\"item\">1 x Tênis de Corrida Vermelho", existing.Body);
        Assert.Contains("<a href=\"https://localhost/checkout/complete\">Finalizar</a>", existing.Body);
        // Exactly one Set-Cookie must give a non-empty cart id; a carrinho-id entry with an empty
        // value does not count.
        Assert.Single(fresh.Cookies, c => c.StartsWith("carrinho-id=") && !c.StartsWith("carrinho-id=;"));
        Assert.Contains("<p class=\"empty\">Carrinho vazio</p>", fresh.Body);
        Assert.Contains("<p class=\"empty\">Carrinho vazio</p>", completed.Body);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("unknown-token")]
    [InlineData("carla-simple-token")]
    public async Task The_account_without_an_authenticated_token_redirects_to_its_fallback(string? token)
    {
        // None of these is an Authenticated token: there is no token, an unknown token, or a
        // Simple token.
        var (status, _, location, _) = await Get(Local, "/account?pedido-id=" + AnasCart, token is null ? null : "sf_customer_access_token=" + token);

        Assert.Equal(HttpStatusCode.Redirect, status);
        // The returnUrl holds the full escaped request URL. Both sides are lowercased, so the case
        // of percent escapes and of the path does not matter.
        Assert.Equal(("/login/authenticate?returnUrl=" + Uri.EscapeDataString("http://localhost:5501/account?pedido-id=" + AnasCart)).ToLowerInvariant(), location!.ToLowerInvariant());
    }

    [Fact]
    public async Task The_account_renders_for_its_level_with_the_query_strings_its_route_declares()
    {
        var account = await Get(Local, "/account?pedido-id=" + AnasCart, "sf_customer_access_token=ana-token");
        // A pedido-id that is not a GUID still renders the account page, only without the order
        // line.
        var badId = await Get(Local, "/account?pedido-id=42", "sf_customer_access_token=ana-token");
        // Favoritos is reached with a Simple token, while the account route turns that same token
        // away.
        var wishlist = await Get(Local, "/account/favoritos", "sf_customer_access_token=carla-simple-token");

        Assert.Contains("<h2>Olá, Ana Souza</h2>", account.Body);
        Assert.Contains($"<p class=\"order\">Pedido {AnasCart}: <span class=\"price\">R$ 279.80</span>", account.Body);
        Assert.Contains("<h2>Olá, Ana Souza</h2>", badId.Body);
        Assert.DoesNotContain("class=\"order\"", badId.Body);
        Assert.Contains("<h2>Favoritos</h2>", wishlist.Body);
    }

    [Fact]
    public async Task A_checkout_page_whose_query_fails_answers_the_fallback_page()
    {
        // The page's query fails at the API, and the site answers 500 with its fallback page
        // carrying the bracketed error.
        var (status, html, _, _) = await Get(Local, "/checkout/erro");

        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Contains("<h1>500</h1>", html);
        Assert.Contains("[API] [checkout/broken.graphql] - Cannot query field", html);
    }
}
