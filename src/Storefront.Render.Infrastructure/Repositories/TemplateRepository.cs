/*
 * Fetches storefront templates as text, and configuration as deserialized JSON, over HTTP, and
 * caches what it fetches through ICacheHelper for one hour. The public getters name an area folder
 * and pass it to GetString for text or GetObject for JSON. Both build a cache key from store,
 * theme, area and path, and call MakeRequest only on a cache miss. GetObject also remembers a 404
 * under a separate key, so repeated lookups of a missing file send no request for that hour.
 * Failures come back as Result errors whose message GetErrorMessage takes from the response body.
 */
using Storefront.Render.Core.Extensions;
using Storefront.Render.Core.Interfaces;
using Storefront.Shared.Enums;
using Storefront.Shared.Interfaces;
using Storefront.Shared.Models;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Storefront.Render.Infrastructure.Repositories;

public class TemplateRepository(HttpClient httpClient, ICacheHelper cacheHelper) : ITemplateRepository
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly ICacheHelper _cache = cacheHelper;

    public Result<T> GetTemplateConfig<T>(string store, string theme, string path, bool useFileServer)
    {
        var result = GetObject<T>(store, "Configs", theme, path, useFileServer);
        if (result.IsFailed)
            return Result.Error<T>(result.ErrorMessage, result.Exception);
        return Result.Success(result.Content);
    }
    public Result<string> GetCustomComponent(string store, string theme, string path, bool useFileServer) => GetString(store, "Components", theme, path, useFileServer);

    public Result<string> GetEmailTemplate(string store, string theme, string path, bool useFileServer) => GetString(store, "Emails", theme, path, useFileServer);

    public Result<string> GetIncludeTemplate(string store, string theme, string path, bool useFileServer) => GetString(store, "Includes", theme, path, useFileServer);

    /// <summary>
    /// Uses neither the cache nor the files route, and checks no status code before reading the
    /// body.
    /// </summary>
    public Result<string> GetBravonoComponent(string templatePath)
    {
        // The relative URL only works if the HttpClient has a base address to resolve it against.
        string path = $"templates/fbitscomponent/{templatePath}";
        HttpRequestMessage req = new(HttpMethod.Get, path);

        var response = _httpClient.Send(req);

        using var contentStream = response.Content.ReadAsStream();
        using var contentReader = new StreamReader(contentStream);

        return Result.Success(contentReader.ReadToEnd());
    }

    public Result<string> GetPageTemplate(string store, string theme, string path, bool useFileServer) => GetString(store, "Pages", theme, path, useFileServer);

    public Result<string> GetSnippetTemplate(string store, string theme, string path, bool useFileServer) => GetString(store, "Snippets", theme, path, useFileServer);

    public Result<object> GetLanguageTemplate(string store, string theme, string filename, bool useFileServer)
    {
        // For example, filename "en-US" becomes "Locales/en-US.json", read from the Configs area
        // as a raw JsonElement.
        string path = $"Locales/{filename}.json";

        var modelResult = GetObject<JsonElement>(store, "Configs", theme, path, useFileServer);

        return modelResult.IsFailed ? 
            Result.Error<object>(modelResult.ErrorMessage, modelResult.Exception) : 
            Result.Success(modelResult.Content.ToDictionary());
    }

    private HttpResponseMessage MakeRequest(string store, string area, string theme, string path, bool useFileServer)
    {
        var query = new List<string>();
        // The query string is added only when a theme is given, so an empty theme also drops
        // useFileServer. For example, store "s1", area "Pages", theme "dark", path "home.liquid"
        // and useFileServer true give "files/s1/Pages/home.liquid?theme=dark&useFileServer=True".
        if (!string.IsNullOrEmpty(theme))
        {
            query.Add($"theme={theme}");
            query.Add($"useFileServer={useFileServer}");
        }

        var urlBuilder = new StringBuilder("files");
        urlBuilder.Append('/').Append(store);
        urlBuilder.Append('/').Append(area);
        urlBuilder.Append('/').Append(path);
        if (query.Any())
        {
            urlBuilder.Append('?');
            urlBuilder.Append(string.Join('&', query));
        }

        HttpRequestMessage req = new(HttpMethod.Get, urlBuilder.ToString());

        return _httpClient.Send(req);
    }

    private Result<string> GetString(string store, string area, string theme, string path, bool useFileServer)
    {
        // Email templates skip both the cache read and the cache write, so every email fetch goes
        // to the server.
        bool ignoreCache = area.Equals("Emails");
        string key = ICacheHelper.GetKey(store, EnumProject.Render, [theme, area], path);

        if (!ignoreCache)
        {
            try
            { 
                // If the cache read throws, the call fails instead of falling back to HTTP.
                string? cachedText = _cache.GetSync<string>(key);
                if (!Equals(cachedText, null))
                {
                    // Any cached value that is not null is returned without a request, even an
                    // empty string.
                    return cachedText;
                }
            }
            catch (Exception ex)
            {
                return Result.Error<string>(ex);
            }
        }

        var response = MakeRequest(store, area, theme, path, useFileServer);
        if (!response.IsSuccessStatusCode)
        {
            return Result.Error<string>(GetErrorMessage(response));
        }

        using var contentStream = response.Content.ReadAsStream();
        using var contentReader = new StreamReader(contentStream);

        var text = contentReader.ReadToEnd();

        // Only successful bodies are cached, so an error response is requested again on the next
        // call.
        if (!ignoreCache)
            _cache.SetSync(key, text, TimeSpan.FromHours(1));

        return Result.Success(text);
    }

    private Result<T> GetObject<T>(string store, string area, string theme, string path, bool useFileServer)
    {
        string key = ICacheHelper.GetKey(store, EnumProject.Render, [theme, area], path);

        // A cached value equal to default(T) counts as a miss. For a value type, a stored 0, false
        // or default JsonElement is therefore fetched again.
        var obj = _cache.GetSync<T>(key);
        if (obj != null && !Equals(obj, default(T)))
        {
            return obj;
        }

        // The extra "notfound" segment keeps the 404 flag apart from the content key of the same
        // file.
        var notFoundKey = ICacheHelper.GetKey(store, EnumProject.Render, [theme, area, "notfound"], path);

        if (_cache.GetSync<bool>(notFoundKey))
            return Result.Error<T>("Not found");

        var response = MakeRequest(store, area, theme, path, useFileServer);
        if (!response.IsSuccessStatusCode)
        {
            // Only 404 is remembered; other error statuses are retried on every call.
            if(response.StatusCode == HttpStatusCode.NotFound)
                _cache.SetSync(notFoundKey, true, TimeSpan.FromHours(1));

            return Result.Error<T>(GetErrorMessage(response));
        }

        using var contentStream = response.Content.ReadAsStream();

        T? model;
        try
        {
            model = JsonSerializer.Deserialize<T>(contentStream);
        }
        catch (Exception ex)
        {
            return Result.Error<T>($"[File] [{path}] - Deserialize error - {ex.Message}");
        }

        // A body holding the JSON literal null deserializes to null for reference types and is
        // reported as an error rather than cached.
        if (model == null)
        {
            return Result.Error<T>($"Deserialize result is null");
        }

        _cache.SetSync(key, model, TimeSpan.FromHours(1));

        return Result.Success(model);
    }

    /// <summary>
    /// Expects a JSON error body. It returns error.message when present, otherwise the raw JSON. A
    /// body that is not JSON, or none, gives the status code and its name.
    /// </summary>
    private static string GetErrorMessage(HttpResponseMessage response)
    {
        using var contentStream = response.Content.ReadAsStream();
        try
        {
            using var jsonDoc = JsonDocument.Parse(contentStream);

            if (jsonDoc.RootElement.TryGetProperty("error", out var error) &&
                error.TryGetProperty("message", out var message))
            {
                return message.GetString()!;
            }

            return jsonDoc.RootElement.GetRawText();
        }
        catch (JsonException)
        {
            // Reached when the body is empty or is not JSON, because JsonDocument.Parse throws
            // JsonException in both cases.
            return $"{(int)response.StatusCode} {response.StatusCode}";
        }
    }
}
