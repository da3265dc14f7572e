/*
 * Calls the render service's page and snippet endpoints for the current store. Each public method
 * builds an endpoint with its own escaped query and funnels into Render. Render appends store,
 * theme and isPreview from IStore, posts the data as JSON and forwards the caller's
 * Accept-Language. It maps the reply into a Result: the body on success, otherwise the JSON
 * "message" or, failing that, the raw body, each with the response status.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Storefront.Shared.Models;
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Core.Interfaces.Entities;
using Storefront.Site.Core.Interfaces.Repositories;

namespace Storefront.Site.Infrastructure.Repositories;

/// <summary>
/// Renders the current store's pages and snippets through the render service; the request's
/// Accept-Language goes along so that lang translates.
/// </summary>
public class RenderRepository(HttpClient httpClient, IStore store, IHttpContextAccessor httpContextAccessor) : IRenderRepository
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly IStore _store = store;
    private readonly IHttpContextAccessor _httpContextAccessor = httpContextAccessor;

    /// <summary>
    /// The page type and path come from the route's page setting.
    /// </summary>
    public Task<Result<string>> RenderPage<T>(PageSetting pageSetting, T data = null) where T : class =>
        RenderPage(pageSetting.Type, pageSetting.Path, data);

    public Task<Result<string>> RenderPage<T>(string pageType, string path, T data = null) where T : class =>
        Render($"page?pageType={Uri.EscapeDataString(pageType)}&path={Uri.EscapeDataString(path)}", data);

    public Task<Result<string>> RenderSnippet<T>(string path, T data = null) where T : class =>
        Render($"snippet?path={Uri.EscapeDataString(path)}", data);

    private async Task<Result<string>> Render<T>(string endpoint, T data)
    {
        // With null data an empty JSON object is posted, so the render API still receives a body
        // to bind its JsonElement from.
        var request = new HttpRequestMessage(HttpMethod.Post, $"{endpoint}&store={_store.StoreName}&theme={_store.Theme}&isPreview={_store.IsPreview}")
        {
            Content = JsonContent.Create(data ?? (object)new { }),
        };
        // Outside an HTTP request there is no context, so no language header is sent.
        var language = _httpContextAccessor.HttpContext?.Request.Headers.AcceptLanguage.ToString();
        if (!string.IsNullOrEmpty(language))
        {
            // TryAddWithoutValidation forwards the header text as received, skipping the parse
            // that Headers.Add would do.
            request.Headers.TryAddWithoutValidation("Accept-Language", language);
        }

        var response = await _httpClient.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        if (response.IsSuccessStatusCode)
        {
            return Result.Success(body);
        }

        // Parse throws on a non-JSON body and GetProperty throws when there is no "message".
        // Either way the catch falls back to the raw body with the same status code.
        try
        {
            return Result.Error<string>(JsonDocument.Parse(body).RootElement.GetProperty("message").GetString()!, (int)response.StatusCode);
        }
        catch (Exception)
        {
            return Result.Error<string>(body, (int)response.StatusCode);
        }
    }
}
