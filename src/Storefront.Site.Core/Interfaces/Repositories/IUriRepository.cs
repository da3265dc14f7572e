/*
 * Resolves a URI input to its site URI kind.
 */
using Storefront.Site.Core.DTOs.Uris;
using Storefront.Site.Core.Entities.Uris;

namespace Storefront.Site.Core.Interfaces.Repositories
{
    public interface IUriRepository
    {
        Task<Result<SiteUriKind>> GetUriKindAsync(UriInput input);
    }
}
