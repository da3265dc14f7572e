using StackExchange.Profiling;
using Storefront.Shared.Models;
using Storefront.Site.Core.DTOs.Graph;
using Storefront.Site.Core.DTOs.Uris;
using Storefront.Site.Core.Entities.Uris;
using Storefront.Site.Core.Interfaces.Clients;
using Storefront.Site.Core.Interfaces.Repositories;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace Storefront.Site.Infrastructure.Repositories;

public class UriRepository(IGraphQlClient graphQlClient) : IUriRepository
{
    private readonly IGraphQlClient _graphQlClient = graphQlClient;

    public async Task<Result<SiteUriKind>> GetUriKindAsync(UriInput input)
    {
        using (MiniProfiler.Current.Step($"{nameof(UriRepository)}.{nameof(GetUriKindAsync)}(input = '{input}')"))
        {
            // Uses the string overload, so only HTTP status is checked; GraphQL errors in a 200
            // body are not turned into a failure here, unless they leave no uri.
            var response = await _graphQlClient.ExecuteAsync(@"
                query($Url: String!, $PartnerAccessToken: String) {
                    uri(url: $Url, partnerAccessToken: $PartnerAccessToken) {
                        kind
                        productAlias
                        hotsiteSubtype
                        redirectUrl
                        redirectCode
                        partnerSubtype
                        productCategoriesIds
                    }
                }", input);

            if (response.IsFailed)
            {
                return Result.Error<SiteUriKind>("[URL] - " + response.ErrorMessage, response.Exception!, 500);
            }

            // Deserialization uses default options, so the property names must match the
            // JsonPropertyName attributes on the response types.
            var responseData = JsonSerializer.Deserialize<GraphResponse<UriKindResponseData>>(response.Content);

            // A URL whose kind the server does not know comes back with no uri.
            if (responseData?.Data?.Uri == null)
            {
                return Result.Error<SiteUriKind>($"[URL] - The kind of '{input.Url}' is unknown.", 404);
            }

            return Result.Success(new SiteUriKind
            {
                Kind = responseData.Data.Uri.Kind,
                ProductAlias = responseData.Data.Uri.ProductAlias,
                HotsiteSubtype = responseData.Data.Uri.HotsiteSubtype,
                PartnerSubtype = responseData.Data.Uri.PartnerSubtype,
                RedirectUrl = responseData.Data.Uri.RedirectUrl,
                RedirectCode = responseData.Data.Uri.RedirectCode,
                ProductCategoriesIds = responseData.Data.Uri.ProductCategoriesIds
            });
        }
    }

    /// <summary>
    /// Classe auxiliar que representa o root type que é chamado na Uri na StorefrontAPI
    /// </summary>
    public class UriKindResponseData
    {
        [JsonPropertyName("uri")]
        public SiteUriKind Uri { get; set; } = null!;
    }
}
