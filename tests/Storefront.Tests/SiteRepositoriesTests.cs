/*
 * Tests the site's file and render repositories against running services: FilesRepository uses an
 * HttpClient aimed at the file service's listening address, and RenderRepository uses the
 * in-memory render service's client. Both are built for the same local "demo" store with theme
 * "default". A successful call exposes Content, and a failure exposes ErrorMessage and
 * ErrorStatusCode. RenderRepository also gets an HttpContextAccessor whose request may carry an
 * Accept-Language header.
 */
using Microsoft.AspNetCore.Http;
using Storefront.Shared.Interfaces;
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Infrastructure.Repositories;

namespace Storefront.Tests;

public class SiteRepositoriesTests
{
    private static readonly Store Demo = new() { StoreName = "demo", Theme = "default", IsLocal = true };

    private static FilesRepository Files(Store? store = null) =>
        new(new HttpClient { BaseAddress = new Uri(StandIns.FileServiceUrl) }, store ?? Demo, null!);

    private static RenderRepository Render(string? language = null)
    {
        var context = new DefaultHttpContext();
        // The header is set only when a language is given, so Render() builds a request with no
        // Accept-Language at all.
        if (language != null) context.Request.Headers.AcceptLanguage = language;
        return new RenderRepository(StandIns.RenderApi.CreateClient(), Demo, new HttpContextAccessor { HttpContext = context });
    }

    [Fact]
    public async Task The_files_repository_reads_queries_root_files_and_settings_of_the_theme()
    {
        var files = Files();

        Assert.StartsWith("query($partnerAccessToken: String", (await files.GetQuery("common.graphql")).Content);
        // GetRoot returns the raw bytes together with their content type, so the text is decoded
        // as UTF-8 before it is checked.
        var (bytes, contentType) = (await files.GetRoot("robots.txt")).Content;
        Assert.Equal("text/plain", contentType);
        Assert.StartsWith("User-agent: *", System.Text.Encoding.UTF8.GetString(bytes));
        var pages = (await files.GetSettings<List<PageSetting>>("pages.json")).Content;
        Assert.Equal("index.html", pages.Single(p => p.Type == "hotsite").Customs![0].Path);
        Assert.True((await files.GetLastCommitDate()).Content > new DateTime(2000, 1, 1));
        Assert.StartsWith("[", (await files.GetWakeTextFile("components.json", "latest")).Content);
    }

    [Fact]
    public async Task A_missing_file_is_a_failed_result_with_the_service_message()
    {
        var query = await Files().GetQuery("nothing.graphql");
        // Same store name but theme "other", so pages.json is looked up in another theme and the
        // lookup fails.
        var settings = await Files(new Store { StoreName = "demo", Theme = "other", IsLocal = true }).GetSettings<List<PageSetting>>("pages.json");

        // Message and status are compared as one tuple, so both must match.
        Assert.Equal(("File Queries/nothing.graphql not found.", 404), (query.ErrorMessage, query.ErrorStatusCode));
        Assert.Equal("File Configs/pages.json not found.", settings.ErrorMessage);
    }

    [Fact]
    public async Task Pages_and_snippets_render_through_the_render_service_with_the_request_language()
    {
        var data = new { store = new { name = "Demo Store" }, products = new[] { new { name = "Red Shoe", price = 99.9, category = "shoes" } } };

        var page = await Render("en-US").RenderPage(new PageSetting { Type = "home", Path = "home.html" }, data);
        var snippet = await Render().RenderSnippet("product_list.html", data);

        Assert.Contains("<h2>Welcome Demo Store</h2>", page.Content);
        Assert.Contains("Red Shoe</a>", snippet.Content);
    }

    [Fact]
    public async Task A_failed_render_is_a_failed_result_with_the_service_message_and_status()
    {
        // This overload takes the page type and path directly instead of a PageSetting.
        var result = await Render().RenderPage("home", "broken.html", new { });

        Assert.True(result.IsFailed);
        Assert.Equal(500, result.ErrorStatusCode);
        Assert.Contains("The argument product is required for component product_card", result.ErrorMessage);
    }
}
