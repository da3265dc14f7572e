/*
 * Checks the repositories that read the storefront API, each built on the client from
 * StandIns.ApiClient(): UriRepository resolving a URL's kind, QueryResultRepository running raw
 * queries, SettingsRepository and CustomerAuthGraphRepository. Each test builds a fresh
 * repository, awaits one or more calls and asserts on the returned result's success flag, error
 * fields and content. One test swaps the client for one built with an ApiAnswering handler, so
 * that a single reply can be fixed.
 */
using System.Globalization;
using System.Text.Json;
using Storefront.Shared.Enums;
using Storefront.Site.Core.Entities.Uris;
using Storefront.Site.Core.DTOs.Uris;
using Storefront.Site.Infrastructure.Repositories;

namespace Storefront.Tests;

public class ApiRepositoriesTests
{
    /// <summary>
    /// The alias and the bare id "101" both resolve to the same product alias. The empty URL is
    /// expected to be a hotsite with no alias, and an unknown URL is expected to be NOT_FOUND
    /// rather than a failed result.
    /// </summary>
    [Theory]
    [InlineData("tenis-corrida-vermelho-101", PageKind.PRODUCT, "tenis-corrida-vermelho-101")]
    [InlineData("101", PageKind.PRODUCT, "tenis-corrida-vermelho-101")]
    [InlineData("", PageKind.HOTSITE, null)]
    [InlineData("nao-existe", PageKind.NOT_FOUND, null)]
    public async Task The_uri_repository_tells_the_kind_of_a_url(string url, PageKind kind, string? alias)
    {
        var result = await new UriRepository(StandIns.ApiClient()).GetUriKindAsync(new UriInput { Url = url });

        Assert.True(result.IsSuccess, result.ErrorMessage);
        Assert.Equal(kind, result.Content.Kind);
        Assert.Equal(alias, result.Content.ProductAlias);
        // Other kinds are not checked for categories; a product is expected to list exactly
        // category 10.
        if (kind == PageKind.PRODUCT) Assert.Equal([10], result.Content.ProductCategoriesIds);
    }

    [Fact]
    public async Task A_url_whose_kind_the_api_does_not_know_is_a_failed_result()
    {
        // The handler is given the sem-tipo Url and a JSON reply whose data.uri is null, so the
        // API names no kind for that URL.
        var client = StandIns.ApiClient(new StandIns.ApiAnswering("\"Url\":\"sem-tipo\"", "{\"data\":{\"uri\":null}}"));

        var result = await new UriRepository(client).GetUriKindAsync(new UriInput { Url = "sem-tipo" });

        // A null uri is expected to become a failed result with status 404, not the successful
        // NOT_FOUND that the theory's unknown URL gets.
        Assert.True(result.IsFailed);
        Assert.Equal(404, result.ErrorStatusCode);
    }

    [Fact]
    public async Task The_uri_repository_reads_redirects_and_hotsite_subtypes()
    {
        var repository = new UriRepository(StandIns.ApiClient());

        var redirect = (await repository.GetUriKindAsync(new UriInput { Url = "black-friday" })).Content;
        var category = (await repository.GetUriKindAsync(new UriInput { Url = "calcados" })).Content;

        // The tuple compares the three redirect fields at once; the redirect code comes back as
        // the string "302", not as a number.
        Assert.Equal((PageKind.REDIRECT, "/roupas", "302"), (redirect.Kind!.Value, redirect.RedirectUrl, redirect.RedirectCode));
        Assert.Equal((PageKind.HOTSITE, HotsiteSubtype.CATEGORY), (category.Kind!.Value, category.HotsiteSubtype!.Value));
    }

    [Fact]
    public async Task A_listing_query_honours_filters_price_sort_paging_and_the_partner_prices()
    {
        const string query = @"query($url: String!, $partnerAccessToken: String, $offset: Int, $resultSize: Int, $sortKey: String, $sortDirection: String, $filters: [ProductFilterInput], $minimumPrice: Decimal, $maximumPrice: Decimal) {
            hotsite(url: $url, partnerAccessToken: $partnerAccessToken, offset: $offset, size: $resultSize, sortKey: $sortKey, sortDirection: $sortDirection, filters: $filters, minimumPrice: $minimumPrice, maximumPrice: $maximumPrice) {
              products { totalCount nodes { name price } } } }";
        var repository = new QueryResultRepository(StandIns.ApiClient());

        // Runs the query with the given variables and renders the hotsite products as "totalCount:
        // name price, ...". Prices use the "0.##" format under the invariant culture, so 459.00
        // prints as 459 and 299.90 prints as 299.9.
        async Task<string> Names(object variables)
        {
            var result = await repository.GetResult(query, variables);
            Assert.True(result.IsSuccess, result.ErrorMessage);
            var products = JsonDocument.Parse(result.Content.ToString()!).RootElement.GetProperty("hotsite").GetProperty("products");
            return products.GetProperty("totalCount").GetInt32() + ": " + string.Join(", ", products.GetProperty("nodes").EnumerateArray().Select(n => $"{n.GetProperty("name")} {n.GetProperty("price").GetDecimal().ToString("0.##", CultureInfo.InvariantCulture)}"));
        }

        Assert.Equal("4: Tênis de Corrida Vermelho 299.9, Tênis Casual Azul 199.9, Sandália de Couro 89.9, Bota de Trilha 459",
            await Names(new { url = "calcados" }));
        // The colour filter leaves two products, sorted by price from the highest down.
        Assert.Equal("2: Bota de Trilha 459, Tênis de Corrida Vermelho 299.9",
            await Names(new { url = "calcados", filters = new[] { new { field = "Cor", values = new[] { "Vermelho" } } }, sortKey = "PRICE", sortDirection = "DESC" }));
        // totalCount ignores paging. Three products cost at least 100 (299.9, 199.9 and 459).
        // Sorted by name they run Bota, Tênis Casual, Tênis de Corrida, and offset 1 with size 1
        // keeps only Tênis Casual Azul.
        Assert.Equal("3: Tênis Casual Azul 199.9",
            await Names(new { url = "calcados", sortKey = "NAME", sortDirection = "ASC", offset = 1, resultSize = 1, minimumPrice = 100m }));
        // With the partner token each price is 90% of the list price: 89.9 × 0.9 = 80.91 and 199.9
        // × 0.9 = 179.91. The two dearer products stay above the maximum of 200 either way.
        Assert.Equal("2: Sandália de Couro 80.91, Tênis Casual Azul 179.91",
            await Names(new { url = "calcados", partnerAccessToken = "partner-open-token", maximumPrice = 200m, sortKey = "PRICE", sortDirection = "ASC" }));
    }

    [Fact]
    public async Task A_field_the_api_lacks_comes_back_as_a_failed_result_with_its_message()
    {
        // The error text the API gives for an unknown field is expected verbatim in ErrorMessage.
        var result = await new QueryResultRepository(StandIns.ApiClient()).GetResult("{ product(productId: 101) { weight } }", new { });

        Assert.True(result.IsFailed);
        Assert.Equal("Cannot query field 'weight' on type 'Product'.", result.ErrorMessage);
    }

    [Fact]
    public async Task Shop_settings_are_read_by_name()
    {
        var repository = new SettingsRepository(StandIns.ApiClient());

        Assert.Equal(30, (await repository.GetShopSetting("MinutosExpiracaoCookieParceiro")).Content!.GetIntValue());
        // A setting the shop lacks is still a successful result with null content, so callers must
        // check Content rather than IsSuccess.
        var missing = await repository.GetShopSetting("NaoExiste");
        Assert.True(missing.IsSuccess);
        Assert.Null(missing.Content);
    }

    [Fact]
    public async Task A_customer_token_gives_its_login_type_and_customer()
    {
        var repository = new CustomerAuthGraphRepository(StandIns.ApiClient());

        var simple = await repository.GetCustomerAccessToken("carla-simple-token");

        Assert.Equal((LoginTypeEnum.Simple, 3L), (simple!.Tipo!.Value, simple.UsuarioId));
        // An unknown token yields null, not a failed result.
        Assert.Null(await repository.GetCustomerAccessToken("unknown-token"));
    }
}
