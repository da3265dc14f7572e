/*
 * Handles partner entry: opening an OPEN partner by alias, getting a redirect URL for the other
 * subtypes, and setting the partner token cookie.
 */
using Storefront.Site.Core.Entities.Uris;

namespace Storefront.Site.Core.Interfaces.Services;

public interface IPartnerService
{
    Task HandleOpenPartnerAsync(string alias);
    string HandleClosedAndClientPartners(PartnerSubtype? partnerSubtype);
    Task SetPartnerAccessTokenCookie(string partnerAccessToken);
}
