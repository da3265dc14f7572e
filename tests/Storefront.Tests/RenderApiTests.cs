/*
 * Checks the render API served by StandIns.RenderApi. Pages, snippets and emails are posted as
 * JSON data, with the store and theme in the query string, and the HTML or error JSON that comes
 * back is asserted. Post returns the status and body text and can add an Accept-Language header,
 * which selects translations. Message asserts a 500 reply and pulls the "message" field from the
 * error body. The last tests check group.by keys and component availability settings directly.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Storefront.Render.Core.Models;

namespace Storefront.Tests;

public class RenderApiTests
{
    /// <summary>
    /// Every render URL starts with this store and theme.
    /// </summary>
    private const string Theme = "store=demo&theme=default";
    /// <summary>
    /// Posted as the render data. Two of the three products are shoes, which the page's "2 shoes"
    /// count relies on.
    /// </summary>
    private static readonly object Data = new
    {
        store = new { name = "Demo Store" },
        products = new[]
        {
            new { name = "Red Shoe", price = 99.9, category = "shoes" },
            new { name = "Blue Shirt", price = 49.5, category = "shirts" },
            new { name = "Green Shoe", price = 120.0, category = "shoes" },
        },
    };

    private static async Task<(HttpStatusCode, string)> Post(string url, object body, string? language = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = JsonContent.Create(body) };
        if (language != null) request.Headers.Add("Accept-Language", language);
        var response = await StandIns.RenderApi.CreateClient().SendAsync(request);
        return (response.StatusCode, await response.Content.ReadAsStringAsync());
    }

    private static async Task<string> Message(string url, object body)
    {
        var (status, text) = await Post(url, body);
        // Every error reply is expected as a 500 with a JSON body holding "message".
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        return JsonDocument.Parse(text).RootElement.GetProperty("message").GetString()!;
    }

    [Fact]
    public async Task A_page_renders_its_include_components_settings_and_data()
    {
        // isPreview=true together with en-US is expected to give the preview marker and English
        // texts.
        var (status, html) = await Post($"/page?{Theme}&pageType=home&path=home.html&isPreview=true", Data, "en-US");

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Contains("<h1>Demo Shop</h1><p class=\"preview\">preview</p>", html);
        Assert.Contains("<h2>Welcome Demo Store</h2>", html);
        Assert.Contains("Red Shoe</a> <span class=\"price\">R$ 99.9</span>", html);
        Assert.Contains("<p class=\"shoes\">2 shoes</p>", html);
        // The shirts product is expected as serialized JSON inside the page.
        Assert.Contains("\"category\":\"shirts\"", html);
        Assert.Contains("console.log(\"store\",store)", html);
        Assert.Contains("<footer>Demo Shop · Demo Store · own scope</footer>", html);
    }

    /// <summary>
    /// fr-FR is expected to get the same text as pt-BR, the one written in the template, while
    /// en-US gets the English entry.
    /// </summary>
    [Theory]
    [InlineData("pt-BR", "Bem-vindo")]
    [InlineData("fr-FR", "Bem-vindo")]
    [InlineData("en-US", "Welcome")]
    public async Task Lang_translates_by_accept_language_and_falls_back_to_the_text(string language, string expected)
    {
        var (_, html) = await Post($"/page?{Theme}&pageType=home&path=home.html", Data, language);

        Assert.Contains($"<h2>{expected} Demo Store</h2>", html);
    }

    [Fact]
    public async Task A_text_missing_from_the_locale_file_stays_as_written()
    {
        var (_, html) = await Post($"/email/unsaved?{Theme}&emailType=order_confirmation", new { template = "{{ lang 'Produtos' }}/{{ lang 'Carrinho' }}", data = new { } }, "en-US");

        // "Produtos" has an English entry and "Carrinho" has none, so only the first is
        // translated.
        Assert.Equal("Products/Carrinho", html);
    }

    [Fact]
    public async Task A_component_without_its_required_argument_answers_an_error_naming_it()
    {
        // A missing argument and a null argument are reported with different messages, each naming
        // the argument and the component.
        Assert.Contains("The argument product is required for component product_card",
            await Message($"/page?{Theme}&pageType=home&path=broken.html", Data));
        Assert.Contains("The argument price cannot be null for component price_tag",
            await Message($"/snippet?{Theme}&path=null_price.html", Data));
    }

    [Fact]
    public async Task A_page_the_theme_lacks_answers_an_error()
    {
        // The missing path is reported under the Pages folder.
        Assert.Equal("File Pages/nothere.html not found.", await Message($"/page?{Theme}&pageType=home&path=nothere.html", Data));
    }

    [Fact]
    public async Task A_snippet_renders_with_the_components_of_snippets()
    {
        var (status, html) = await Post($"/snippet?{Theme}&path=product_list.html", Data);

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.StartsWith("<ul><li><div class=\"product\"><a href=\"/produto/\">Red Shoe</a>", html);
    }

    [Fact]
    public async Task An_email_renders_by_its_type_with_the_components_of_emails()
    {
        // emailType is given in capitals here and in lower case elsewhere, and both forms are
        // expected to resolve.
        var (status, html) = await Post($"/email?{Theme}&emailType=ORDER_CONFIRMATION",
            new { customer = new { name = "Ana" }, order = new { total = 10 } }, "en-US");

        Assert.True(status == HttpStatusCode.OK, html);
        Assert.Contains("Thank you for your order, Ana.", html);
        Assert.Contains("R$ 10", html);
        // An email type with no template answers an error rather than empty HTML.
        Assert.Equal("Email template not found.", await Message($"/email?{Theme}&emailType=welcome", new { }));
        // product_card is offered to pages only, so an e-mail can't call it.
        Assert.Contains("product_card", await Message($"/email/unsaved?{Theme}&emailType=order_confirmation",
            new { template = "{{ product_card product: 1 }}", data = new { } }));
    }

    [Fact]
    public async Task A_component_of_its_own_scope_keeps_what_it_assigns_to_its_own_call()
    {
        // Calling visit_counter twice in one template gives "1/1", so what one call assigns does
        // not reach the next call.
        var (status, html) = await Post($"/email/unsaved?{Theme}&emailType=order_confirmation",
            new { template = "{{ visit_counter }}/{{ visit_counter }}", data = new { } });

        Assert.Equal((HttpStatusCode.OK, "1/1"), (status, html));
    }

    [Fact]
    public async Task An_unsaved_email_renders_the_text_given()
    {
        var (status, html) = await Post($"/email/unsaved?{Theme}&emailType=order_confirmation",
            new { template = "Hi {{ name }} {{ price_tag price: 5 }}", data = new { name = "Bo" } });

        Assert.Equal(HttpStatusCode.OK, status);
        // The trailing newline follows the price_tag output.
        Assert.Equal("Hi Bo <span class=\"price\">R$ 5</span>\n", html);
    }

    [Fact]
    public async Task The_syntax_check_answers_success_or_the_parser_messages()
    {
        var client = StandIns.RenderApi.CreateClient();

        // The body is sent as plain text; only a template that fails to parse answers 500.
        var good = await client.PostAsync("/syntax", new StringContent("Hello {{ name }}"));
        var bad = await client.PostAsync("/syntax", new StringContent("Hello {{ for x in y }}"));

        Assert.Equal(HttpStatusCode.OK, good.StatusCode);
        Assert.Equal(HttpStatusCode.InternalServerError, bad.StatusCode);
        var errors = JsonDocument.Parse(await bad.Content.ReadAsStringAsync()).RootElement.GetProperty("errors");
        // errors is an array of parser messages; a for without an end gives the missing <end>
        // message.
        Assert.Contains("The <end> statement was not found", errors[0].GetString());
    }

    [Fact]
    public async Task Group_keys_fold_numbers_of_any_type_and_null()
    {
        // The key function maps nil to nil and each number to $0 % 2, so 1 and 3 get key 1, 2 and
        // 4.0 get key 0, and nil keeps nil. Lookups then give 2 for key 0, 2 for key 1.0 (the
        // decimal finds the integer group), 1 for nil and 0 for 'x', which has no group.
        var template = "{{ g = [1, 2, 3, 4.0, nil] | group.by @(do; ret $0 == nil ? nil : $0 % 2; end) }}" +
                       "{{ (group.get g 0).size }}/{{ (group.get g 1.0).size }}/{{ (group.get g nil).size }}/{{ (group.get g 'x').size }}";
        var (status, html) = await Post($"/email/unsaved?{Theme}&emailType=order_confirmation", new { template, data = new { } });

        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("2/2/1/0", html);
    }

    [Theory]
    [InlineData("home", null, true)]
    [InlineData("HOTSITE", null, true)]
    [InlineData("product", null, false)]
    [InlineData(null, "order_confirmation", false)]
    public void Components_are_offered_to_the_pages_and_emails_they_list(string? page, string? email, bool available)
    {
        // AvailableInPages is matched without regard to case, as the HOTSITE row shows. With
        // AvailableInAllEmails false and no email list, order_confirmation is refused.
        var setting = new ComponentCreationSetting { AvailableInPages = ["home", "hotsite"], AvailableInAllEmails = false };
        var everywhere = new ComponentCreationSetting { AvailableInAllPages = true, AvailableInAllEmails = true };

        Assert.Equal(available, page != null ? setting.ShouldBeAvailableInPage(page) : setting.ShouldBeAvailableInEmail(email!));
        // Setting both "all" flags offers the component to every page and email in the rows.
        Assert.True(page != null ? everywhere.ShouldBeAvailableInPage(page) : everywhere.ShouldBeAvailableInEmail(email!));
    }
}
