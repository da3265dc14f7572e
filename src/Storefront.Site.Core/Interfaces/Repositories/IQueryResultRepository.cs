/*
 * Returns the result object for a query and its variables.
 */
namespace Storefront.Site.Core.Interfaces.Repositories;

public interface IQueryResultRepository
{
    Task<Result<object>> GetResult(string query, object queryVariables);
}
