/*
 * Runs a caller-supplied query with its variables and returns only the data part as an untyped
 * object, passing any failure on with status 500.
 */
using Storefront.Shared.Models;
using Storefront.Site.Core.Interfaces.Clients;
using Storefront.Site.Core.Interfaces.Repositories;

namespace Storefront.Site.Infrastructure.Repositories;

public class QueryResultRepository(IGraphQlClient graphQlClient) : IQueryResultRepository
{
    private readonly IGraphQlClient _graphQlClient = graphQlClient;

    public async Task<Result<object>> GetResult(string query, object queryVariables)
    {
        var result = await _graphQlClient.ExecuteAsync<object>(query, queryVariables);

        if (result.IsFailed)
        {
            return Result.Error<object>(result.ErrorMessage!, result.Exception!, 500);
        }

        // When data is present, any GraphQL errors that came with it are dropped here.
        return Result.Success<object>(result.Content.Data!);
    }
}
