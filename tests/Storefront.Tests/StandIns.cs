extern alias FileService;
extern alias RenderApi;
extern alias StorefrontApi;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Infrastructure.Clients;

namespace Storefront.Tests;

/// <summary>
/// The stand-ins and programs the tests run against, started once for the whole run: the file
/// service on a real port (TemplateRepository sends synchronously), the render service in memory.
/// </summary>
public static class StandIns
{
    private static readonly Lazy<string> _fileService = new(() => Listen(new WebApplicationFactory<FileService::Program>()));
    private static readonly Lazy<WebApplicationFactory<RenderApi::Program>> _renderApi = new(() =>
        new WebApplicationFactory<RenderApi::Program>().WithWebHostBuilder(b => b.UseSetting("FileService:BaseUrl", FileServiceUrl)));

    private static readonly Lazy<WebApplicationFactory<StorefrontApi::Program>> _api = new(() => new WebApplicationFactory<StorefrontApi::Program>());

    public static string FileServiceUrl => _fileService.Value;
    public static WebApplicationFactory<StorefrontApi::Program> Api => _api.Value;
    public static WebApplicationFactory<RenderApi::Program> RenderApi => _renderApi.Value;

    /// <summary>The project's GraphQL client on the "StorefrontAPI" named client, sent to the API stand-in.</summary>
    public static GraphQlClient ApiClient()
    {
        var services = new ServiceCollection();
        services.AddHttpClient("StorefrontAPI", c => c.BaseAddress = Api.Server.BaseAddress)
            .ConfigurePrimaryHttpMessageHandler(() => Api.Server.CreateHandler());
        return new GraphQlClient(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), new Store { IsLocal = true });
    }

    public static string Listen<T>(WebApplicationFactory<T> factory) where T : class
    {
        factory.UseKestrel(0);
        factory.StartServer();
        return factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
    }
}
