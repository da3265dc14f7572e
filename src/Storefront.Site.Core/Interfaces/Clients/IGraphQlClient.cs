/*
 * Runs GraphQL queries with optional variables, either as a raw string or deserialized into
 * GraphResponse of T.
 */
using Storefront.Site.Core.DTOs.Graph;

namespace Storefront.Site.Core.Interfaces.Clients;

public interface IGraphQlClient
{
    Task<Result<string>> ExecuteAsync(string query, object variables = null);
    Task<Result<GraphResponse<T>>> ExecuteAsync<T>(string query, object variables = null);
}
