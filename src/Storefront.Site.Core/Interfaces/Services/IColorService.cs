/*
 * Builds image bytes from request query values.
 */
using Microsoft.AspNetCore.Http;
using SixLabors.ImageSharp;

namespace Storefront.Site.Core.Interfaces.Services;

public interface IColorService
{
    Task<byte[]> GetImage(IQueryCollection query);
}
