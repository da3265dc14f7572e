/*
 * Runs the template render service. It registers the template repository as an HTTP client to the
 * file service, along with the renderer, the template service and the caches. Each POST endpoint
 * takes its arguments from the query string and its data from the JSON body, calls
 * ITemplateService, and hands the Result to Answer, which turns it into the HTTP response.
 */
using System.Text.Json;
using Storefront.Render.Core.Interfaces;
using Storefront.Render.Core.Interfaces.Services;
using Storefront.Render.Core.Services;
using Storefront.Render.Infrastructure.Repositories;
using Storefront.Render.Infrastructure.TemplateEngine;
using Storefront.Shared.Extensions;
using Storefront.Shared.Middlewares;
using Storefront.Shared.Models;

var builder = WebApplication.CreateBuilder(args);
builder.Host.AddLogging();
builder.Services.AddHttpContextAccessor();
builder.Services.AddMemoryCache();
builder.Services.AddCacheHelper(builder.Configuration);
builder.Services.AddScoped<IScopedMemoryCache, ScopedMemoryCache>();
// The base address is read from FileService:BaseUrl when the typed client is created, so a missing
// setting throws on first resolution rather than at startup.
builder.Services.AddHttpClient<ITemplateRepository, TemplateRepository>((services, client) =>
    client.BaseAddress = new Uri(services.GetRequiredService<IConfiguration>()["FileService:BaseUrl"]!));
builder.Services.AddScoped<ITemplateRenderer, TemplateRenderer>();
builder.Services.AddScoped<ITemplateService, TemplateService>();

var app = builder.Build();
app.UseMiddleware<LoggingMiddleware>();

// Simple parameters bind from the query and the JsonElement from the body. useFileServer is true
// and isPreview is null when they are absent. Note that the service takes theme after data, not in
// route order.
app.MapPost("/page", async (ITemplateService service, string store, string theme, string pageType, string path, JsonElement data, bool useFileServer = true, bool? isPreview = null) =>
    Answer(await service.RenderPageTemplateAsync(store, pageType, path, data, theme, useFileServer, isPreview)));
app.MapPost("/snippet", async (ITemplateService service, string store, string theme, string path, JsonElement data, bool useFileServer = true, bool? isPreview = null) =>
    Answer(await service.RenderSnippetTemplate(store, path, data, theme, useFileServer, isPreview)));
// Email rendering is synchronous and has no preview flag.
app.MapPost("/email", (ITemplateService service, string store, string theme, string emailType, JsonElement data, bool useFileServer = true) =>
    Answer(service.RenderEmailTemplate(store, emailType, data, theme, useFileServer)));
// The body carries the unsaved template's text and its data: {"template": "…", "data": {…}}.
app.MapPost("/email/unsaved", (ITemplateService service, string store, string theme, string emailType, JsonElement body) =>
    Answer(service.RenderUnsavedEmailTemplate(store, emailType, body.GetProperty("template").GetString()!, body.GetProperty("data"), theme)));
// The body is the template text itself.
app.MapPost("/syntax", async (ITemplateService service, HttpRequest request) =>
    Answer(await service.CheckTemplateSyntax(await new StreamReader(request.Body).ReadToEndAsync())));

app.Run();

// Failure is tested first, so a failed Result<string> answers as JSON at its ErrorStatusCode
// instead of as HTML.
static IResult Answer(Result result) => result switch
{
    { IsFailed: true } => Results.Json(new { message = result.ErrorMessage, errors = result.ErrorList }, statusCode: result.ErrorStatusCode),
    Result<string> rendered => Results.Content(rendered.Content, "text/html"),
    _ => Results.Json(new { success = true }),
};

public partial class Program;
