extern alias FileService;
extern alias RenderApi;
extern alias SiteWeb;
extern alias StorefrontApi;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Core.Interfaces.Repositories;
using Storefront.Site.Infrastructure.Clients;
using Storefront.Site.Infrastructure.Repositories;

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

    /// <summary>The project's GraphQL client on the "StorefrontAPI" named client, sent to the API stand-in or the handler given.</summary>
    public static GraphQlClient ApiClient(HttpMessageHandler? handler = null)
    {
        var services = new ServiceCollection();
        services.AddHttpClient("StorefrontAPI", c => c.BaseAddress = Api.Server.BaseAddress)
            .ConfigurePrimaryHttpMessageHandler(() => handler ?? Api.Server.CreateHandler());
        return new GraphQlClient(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), new Store { IsLocal = true });
    }

    /// <summary>
    /// The web site's own Program, its API and render clients sent to the stand-ins; settings such
    /// as ("Store:IsLocal", "false") are laid over its appsettings.
    /// </summary>
    public static WebApplicationFactory<SiteWeb::Program> Site(params (string Key, string Value)[] settings) =>
        new WebApplicationFactory<SiteWeb::Program>().WithWebHostBuilder(b =>
        {
            b.UseSetting("FileService:BaseUrl", FileServiceUrl);
            foreach (var (key, value) in settings) b.UseSetting(key, value);
            b.ConfigureServices(services =>
            {
                services.AddHttpClient("StorefrontAPI").ConfigurePrimaryHttpMessageHandler(() => Api.Server.CreateHandler());
                services.AddHttpClient<IRenderRepository, RenderRepository>().ConfigurePrimaryHttpMessageHandler(() => RenderApi.Server.CreateHandler());
            });
        });

    /// <summary>A client that follows no redirect; with handleCookies off, each request sends only its own Cookie header.</summary>
    public static HttpClient Browser(this WebApplicationFactory<SiteWeb::Program> site, bool handleCookies = false) =>
        site.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false, HandleCookies = handleCookies });

    /// <summary>Answers its own JSON to the API requests whose body holds the marker, and hands the others to the API stand-in.</summary>
    public sealed class ApiAnswering(string marker, string answer) : DelegatingHandler(Api.Server.CreateHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            (await request.Content!.ReadAsStringAsync(cancellationToken)).Contains(marker)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(answer, Encoding.UTF8, "application/json") }
                : await base.SendAsync(request, cancellationToken);
    }

    public static string Listen<T>(WebApplicationFactory<T> factory) where T : class
    {
        factory.UseKestrel(0);
        factory.StartServer();
        return factory.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
    }
}
