/*
 * Reads the current store's theme files from the file service over HTTP: JSON settings, query
 * text, raw root files with their content type, shared component files, and the theme's last
 * change date. Every file read goes through Get, which puts the store, area, path and theme into
 * the request URL. Store name and theme are read from IStore on each call. A non-success response
 * becomes an error Result carrying the status code and the message from GetErrorMessage.
 */
using System.Text.Json;
using Storefront.Shared.Enums;
using Storefront.Shared.Interfaces;
using Storefront.Shared.Models;
using Storefront.Site.Core.Interfaces.Entities;
using Storefront.Site.Core.Interfaces.Repositories;

namespace Storefront.Site.Infrastructure.Repositories;

/// <summary>
/// Reads the current store's theme from the file service under "files/{store}/{area}/{path}".
/// </summary>
public class FilesRepository(HttpClient httpClient, IStore store, ICacheHelper cacheHelper) : IFilesRepository
{
    private readonly HttpClient _httpClient = httpClient;
    private readonly IStore _store = store;
    private readonly ICacheHelper _cache = cacheHelper;

    /// <summary>
    /// Deserializes a Configs file into T; kept in the cache for an hour when useCache is set and
    /// the store is not local.
    /// </summary>
    public async Task<Result<T>> GetSettings<T>(string path, bool useCache = true)
    {
        // Local stores bypass the cache for both reading and writing.
        useCache = useCache && !_store.IsLocal;
        // The theme is part of the key, so two themes of one store never share a cached entry.
        var key = ICacheHelper.GetKey(_store.StoreName, EnumProject.Files, [_store.Theme, "Configs"], path);
        // A null from the cache fails the pattern and counts as a miss, so the file is fetched
        // again.
        if (useCache && await _cache.Get<T>(key) is { } cached)
        {
            // The cached T becomes a Result<T> by implicit conversion.
            return cached;
        }

        var response = await Get(_store.StoreName, "Configs", _store.Theme, path);
        if (!response.IsSuccessStatusCode)
        {
            // The status code is kept so callers can tell a missing file (404) from other
            // failures.
            return Result.Error<T>(await GetErrorMessage(response), (int)response.StatusCode);
        }

        T? settings;
        try
        {
            // Malformed JSON is caught below; a body of JSON null yields a null settings value.
            settings = await JsonSerializer.DeserializeAsync<T>(await response.Content.ReadAsStreamAsync());
        }
        catch (Exception ex)
        {
            // This error carries no status code, since the request itself succeeded.
            return Result.Error<T>($"[File] [{path}] - Deserialize error - {ex.Message}");
        }

        if (useCache)
        {
            // Only successful reads are cached, for one hour.
            await _cache.Set(key, settings, TimeSpan.FromHours(1));
        }

        return Result.Success(settings);
    }

    public Task<Result<string>> GetQuery(string path) => GetText(_store.StoreName, "Queries", _store.Theme, path);

    public async Task<Result<(byte[], string)>> GetRoot(string path)
    {
        var response = await Get(_store.StoreName, "Root", _store.Theme, path);
        if (!response.IsSuccessStatusCode)
        {
            return Result.Error<(byte[], string)>(await GetErrorMessage(response), (int)response.StatusCode);
        }

        // With no Content-Type header, the bytes are labelled application/octet-stream.
        var contentType = response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
        return Result.Success((await response.Content.ReadAsByteArrayAsync(), contentType));
    }

    /// <summary>
    /// A file of the shared component store, where TemplateService reads its components list.
    /// </summary>
    public Task<Result<string>> GetWakeTextFile(string path, string theme) => GetText("wake-components", "Configs", theme, path);

    /// <summary>
    /// When the store's theme last changed, as the file service answers it.
    /// </summary>
    public async Task<Result<DateTime>> GetLastCommitDate()
    {
        // This endpoint has no area segment and no useFileServer flag.
        var response = await _httpClient.GetAsync($"files/{_store.StoreName}/last-commit-date?theme={_store.Theme}");
        if (!response.IsSuccessStatusCode)
        {
            return Result.Error<DateTime>(await GetErrorMessage(response), (int)response.StatusCode);
        }

        using var json = await JsonDocument.ParseAsync(await response.Content.ReadAsStreamAsync());
        // A missing or unparsable "date" property throws here rather than returning an error
        // Result.
        return Result.Success(json.RootElement.GetProperty("date").GetDateTime());
    }

    private async Task<Result<string>> GetText(string storeName, string area, string theme, string path)
    {
        var response = await Get(storeName, area, theme, path);
        if (!response.IsSuccessStatusCode)
        {
            return Result.Error<string>(await GetErrorMessage(response), (int)response.StatusCode);
        }

        return Result.Success(await response.Content.ReadAsStringAsync());
    }

    private Task<HttpResponseMessage> Get(string storeName, string area, string theme, string path) =>
        _httpClient.GetAsync($"files/{storeName}/{area}/{path}?theme={theme}&useFileServer=True");

    /// <summary>
    /// Reads error.message from the service's JSON error body, else the body as it stands.
    /// </summary>
    private static async Task<string> GetErrorMessage(HttpResponseMessage response)
    {
        // The body is read as a string first so it can be returned whole if it is not JSON.
        var body = await response.Content.ReadAsStringAsync();
        try
        {
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.TryGetProperty("error", out var error) && error.TryGetProperty("message", out var message))
            {
                return message.GetString()!;
            }
        }
        catch (JsonException) { }

        // Plain text, or JSON without error.message, comes back unchanged.
        return body;
    }
}
