/*
 * Sends GraphQL queries as JSON POST requests through a named HttpClient and wraps each outcome in
 * a Result. The constructor fixes a store header on the client once, so every later request
 * carries it. Both ExecuteAsync overloads build the message with BuildRequestMessage, time only
 * the send under MiniProfiler, and on any exception log the response body, query and variables
 * before returning a 500 error. The string overload fails only on a non-success HTTP status and
 * reads messages through GetError. The generic overload deserializes into GraphResponse<T> and
 * fails only when errors arrive with no data, so partial data with errors counts as success.
 */
using GraphQL;
using Serilog;
using StackExchange.Profiling;
using Storefront.Shared.Models;
using Storefront.Site.Core.DTOs.Graph;
using Storefront.Site.Core.Interfaces.Clients;
using Storefront.Site.Core.Interfaces.Entities;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Storefront.Site.Infrastructure.Clients;

public class GraphQlClient : IGraphQlClient
{
    /// <summary>
    /// Skips null-valued properties when the request body is serialized.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOptions = new JsonSerializerOptions
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private readonly HttpClient _httpClient;

    public GraphQlClient(IHttpClientFactory httpClientFactory, IStore store)
    {
        // BuildRequestMessage sets no request URI, so the target address comes from this named
        // client's base address.
        _httpClient = httpClientFactory.CreateClient("StorefrontAPI");

        // A store using the default template sends OriginalStoreName whether or not it is local; a
        // non-local store without it sends StoreName; a local store without it sends no header.
        if (!store.IsLocal && !store.UseDefaultTemplate)
        {
            _httpClient.DefaultRequestHeaders.Add("OBDAVIO-Store", store.StoreName);
        }
        else if (store.UseDefaultTemplate)
        {
            _httpClient.DefaultRequestHeaders.Add("OBDAVIO-Store", store.OriginalStoreName);
        }
    }

    public async Task<Result<string>> ExecuteAsync(string query, object? variables = null)
    {
        // Declared outside the try so the catch can still read the body of a response that arrived
        // before the failure.
        HttpResponseMessage? response = null;
        try
        {
            var request = BuildRequestMessage(query, variables);
            using (MiniProfiler.Current.CustomTiming("API", "Execute query"))
            {
                response = await _httpClient.SendAsync(request);
            }

            // The body of a failed call is handed to GetError to pull out GraphQL error messages.
            if (!response.IsSuccessStatusCode)
            {
                return await GetError<string>(response);
            }

            // The body is returned as raw text, so GraphQL errors inside a 200 response are not
            // detected here.
            return Result.Success(await response.Content.ReadAsStringAsync());
        }
        catch (Exception exception)
        {
            // When the failure came before any response, such as a network error, the logged body
            // is an empty string.
            var responseContent = response is not null
                ? await response.Content.ReadAsStringAsync()
                : string.Empty;

            Log.ForContext("response_content", responseContent)
                .ForContext("query", query)
                .ForContext("variables", variables, true)
                .Error(exception, exception.Message);

            return Result.Error<string>(exception, 500);
        }
    }

    public async Task<Result<GraphResponse<T>>> ExecuteAsync<T>(string query, object? variables = null)
    {
        HttpResponseMessage? response = null;
        try
        {
            var request = BuildRequestMessage(query, variables);

            using (MiniProfiler.Current.CustomTiming("API", "Execute query"))
            {
                response = await _httpClient.SendAsync(request);
            }

            // The body is read whatever the HTTP status; a non-JSON error body makes
            // deserialization throw and ends in the catch.
            await using var streamContent = await response.Content.ReadAsStreamAsync();
            // Uses default options rather than _jsonOptions, so property matching is
            // case-sensitive.
            var graphResponse = await JsonSerializer.DeserializeAsync<GraphResponse<T>>(streamContent);
            // A JSON literal null body deserializes to null.
            if (graphResponse is null)
            {
                return Result.Error<GraphResponse<T>>("Invalid response from API, content is null", 500);
            }

            // Example: messages "A", "A", "B" with null data give the error "A B"; the same errors
            // alongside data return success and the caller sees both.
            if (graphResponse.Errors?.Any() == true && graphResponse.Data is null)
            {
                var message = string.Join(" ", graphResponse.Errors.Select(e => e.Message).Distinct());
                return Result.Error<GraphResponse<T>>(message, 500);
            }

            return Result.Success(graphResponse);
        }
        catch (Exception exception)
        {
            var responseContent = response is not null
                ? await response.Content.ReadAsStringAsync()
                : string.Empty;

            Log.ForContext("response_content", responseContent)
                .ForContext("query", query)
                .ForContext("variables", variables, true)
                .Error(exception, exception.Message);

            return Result.Error<GraphResponse<T>>(exception, 500);
        }
    }

    /// <summary>
    /// Every path yields status 500, even for a 404 response; items in "errors" without a "message"
    /// are skipped.
    /// </summary>
    private static async Task<Result<T>> GetError<T>(HttpResponseMessage response)
    {
        try
        {
            var content = await response.Content.ReadAsStreamAsync();

            if ((await JsonDocument.ParseAsync(content)).RootElement.TryGetProperty("errors", out JsonElement errors))
            {
                var list = new List<string>();

                foreach (var item in errors.EnumerateArray())
                {
                    if (item.TryGetProperty("message", out var message))
                    {
                        list.Add(message.GetString()!);
                    }
                }

                // Distinct messages are joined with ", ", unlike the space used by the generic
                // ExecuteAsync.
                return Result.Error<T>(string.Join(", ", list.Distinct()), 500);
            }
        }
        catch (Exception) { }

        // Reached when the body has no "errors" property or parsing throws, for example on a
        // non-JSON body or a non-array "errors".
        return Result.Error<T>("Something went wrong", 500);
    }

    private static HttpRequestMessage BuildRequestMessage(string query, object? variables)
    {
        var graphQlRequest = new GraphQLRequest
        {
            Query = query,
            Variables = variables
        };

        return new HttpRequestMessage
        {
            Method = HttpMethod.Post,
            Content = new StringContent(JsonSerializer.Serialize(graphQlRequest, _jsonOptions),
                                        Encoding.UTF8,
                                        "application/json")
        };
    }
}
