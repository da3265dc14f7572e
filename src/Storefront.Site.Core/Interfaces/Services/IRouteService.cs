/*
 * Looks up what kind of page a URL maps to.
 */
using Storefront.Site.Core.Entities.Uris;

namespace Storefront.Site.Core.Interfaces.Services;

public interface IRouteService
{
    Task<Result<SiteUriKind>> VerifyRouteAsync(string url);
}
