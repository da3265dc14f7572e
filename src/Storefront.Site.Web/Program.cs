/*
 * Hosts the storefront site. It registers HTTP clients for the store API, the file service and the
 * render service, plus the scoped services. IStore is built per request from configuration and the
 * partner cookie. The pipeline runs in this order: logging, loading the store's page settings,
 * checkout validation, the checkout handler (which can end the request), then controllers. Because
 * IStore is scoped, values the middleware sets on it are seen by every later service in the same
 * request.
 */
using Storefront.Shared.Extensions;
using Storefront.Shared.Middlewares;
using Storefront.Site.Core.Entities.Settings;
using Storefront.Site.Core.Interfaces.Clients;
using Storefront.Site.Core.Interfaces.Entities;
using Storefront.Site.Core.Interfaces.Repositories;
using Storefront.Site.Core.Interfaces.Services;
using Storefront.Site.Core.Middlewares;
using Storefront.Site.Core.RequestHandlers;
using Storefront.Site.Core.Services;
using Storefront.Site.Infrastructure.Clients;
using Storefront.Site.Infrastructure.Repositories;

var builder = WebApplication.CreateBuilder(args);
builder.Host.AddLogging();
builder.Services.AddControllersWithViews();
builder.Services.AddHttpContextAccessor();
builder.Services.AddCacheHelper(builder.Configuration);

// Each client reads its base URL from the named setting when the client is created, not at
// registration.
Action<IServiceProvider, HttpClient> BaseUrl(string setting) =>
    (services, client) => client.BaseAddress = new Uri(services.GetRequiredService<IConfiguration>()[setting]!);
// This is a named client rather than a typed one, so its consumers create it by the name
// "StorefrontAPI".
builder.Services.AddHttpClient("StorefrontAPI", BaseUrl("StorefrontApi:BaseUrl"));
builder.Services.AddHttpClient<IFilesRepository, FilesRepository>(BaseUrl("FileService:BaseUrl"));
builder.Services.AddHttpClient<IRenderRepository, RenderRepository>(BaseUrl("RenderService:BaseUrl"));
builder.Services.AddScoped<IGraphQlClient, GraphQlClient>();
builder.Services.AddScoped<IQueryResultRepository, QueryResultRepository>();
builder.Services.AddScoped<IUriRepository, UriRepository>();
builder.Services.AddScoped<ISettingsRepository, SettingsRepository>();
builder.Services.AddScoped<IPageService, PageService>();
builder.Services.AddScoped<IRouteService, RouteService>();
builder.Services.AddScoped<IPartnerService, PartnerService>();
builder.Services.AddScoped<ICustomerAuthRepository, CustomerAuthGraphRepository>();
builder.Services.AddScoped<CustomerAuthService>();
builder.Services.AddScoped<CheckoutPageService>();
builder.Services.AddScoped<CheckoutRequestHandler>();

// The store of this request: the configured one, with the partner that the cookie carries.
builder.Services.AddScoped<IStore>(services =>
{
    // Get binds a new Store from the "Store" section on each resolution, so setting the partner
    // token changes only this request's instance.
    var store = services.GetRequiredService<IConfiguration>().GetSection("Store").Get<Store>()!;
    // Only a non-empty cookie replaces the configured partner token; an absent or empty cookie
    // keeps it.
    if (services.GetRequiredService<IHttpContextAccessor>().HttpContext?.Request.Cookies["sf_partner_access_token"] is { Length: > 0 } partner)
    {
        store.PartnerAccessToken = partner;
    }

    return store;
});

var app = builder.Build();
app.UseMiddleware<LoggingMiddleware>();

// The store's pages and the theme's last change are read once per request, before any page.
app.Use(async (context, next) =>
{
    var store = context.RequestServices.GetRequiredService<IStore>();
    var files = context.RequestServices.GetRequiredService<IFilesRepository>();
    store.PageSettings = (await files.GetSettings<List<PageSetting>>("pages.json")).Content;
    var lastCommit = await files.GetLastCommitDate();
    // A failed date lookup leaves LastModified null instead of failing the request.
    store.LastModified = lastCommit.IsSuccess ? lastCommit.Content : null;
    await next(context);
});
// Checkout validation runs after the store's page settings are loaded.
app.UseMiddleware<CheckoutValidationMiddleware>();
// Checkout, login, account and partner pages that the store's pages.json routes.
app.Use(async (context, next) =>
{
    var checkout = context.RequestServices.GetRequiredService<CheckoutRequestHandler>();
    // When the handler claims the request it writes the response and the pipeline stops, so no
    // controller runs.
    if (checkout.Condition(context))
    {
        await checkout.Handle(context);
        return;
    }

    await next(context);
});

app.MapControllers();
app.Run();

public partial class Program;
