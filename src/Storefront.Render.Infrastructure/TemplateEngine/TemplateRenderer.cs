/*
 * Renders Scriban templates for pages and emails. Each public entry point builds a PageVariables
 * and delegates to Render. Render parses the template, opens a DI scope and builds a
 * RenderTemplateContext with the include loader and a recursion limit. It registers components and
 * function objects, pushes globals in a fixed order and renders. The scope is disposed in a
 * finally block, and the async path runs the same synchronous render and returns a completed task.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using NewRelic.Api.Agent;
using Scriban;
using Scriban.Parsing;
using Scriban.Runtime;
using Scriban.Syntax;
using StackExchange.Profiling;
using Storefront.Render.Core.Extensions;
using Storefront.Render.Core.Interfaces;
using Storefront.Render.Core.Models;
using Storefront.Render.Infrastructure.TemplateEngine.Functions;
using Storefront.Shared.Models;

namespace Storefront.Render.Infrastructure.TemplateEngine;

/// <summary>
/// Template renderer based on Scriban template engine.
/// </summary>
public class TemplateRenderer : ITemplateRenderer
{
    /// <summary>
    /// This is the root provider. Each render creates its own scope from it, so scoped services
    /// resolved through the context, such as the language cache, last for one render only.
    /// </summary>
    private readonly IServiceProvider _services;
    /// <summary>
    /// Read for Scriban:RecursiveDepthLimit.
    /// </summary>
    private readonly IConfiguration _configuration;

    /// <summary>
    /// Initializes a new instance of the <see cref="TemplateRenderer" /> class.
    /// </summary>
    /// <param name="services">Service provider for DI.</param>
    /// <param name="configuration">Application configuration.</param>
    public TemplateRenderer(IServiceProvider services, IConfiguration configuration)
    {
        _services = services;
        _configuration = configuration;
    }

    /// <summary>
    /// Emails set only Settings, so IsPreview is false and Store is null. No templatePath is
    /// passed, so runtime error messages begin with a space.
    /// </summary>
    public string RenderEmail(
        string template,
        string store,
        string theme,
        bool useFileServer,
        JsonElement? data,
        object? settings,
        List<ComponentCreationSetting>? componentSettings)
    {
        PageVariables templateVariables = new PageVariables
        {
            Settings = settings
        };

        return Render(
            template,
            store,
            theme,
            useFileServer,
            data,
            templateVariables,
            componentSettings);
    }

    /// <summary>
    /// IsPreview defaults to false. Store is taken from the "store" property of data when data is
    /// present and has it; otherwise it is null.
    /// </summary>
    [Trace]
    public string RenderPage(
        string template,
        string store,
        string theme,
        bool useFileServer,
        JsonElement? data,
        bool? isPreview,
        object? settings,
        List<ComponentCreationSetting>? componentSettings,
        string templatePath)
    {
        PageVariables templateVariables = new PageVariables
        {
            IsPreview = isPreview ?? false,
            Settings = settings,
            Store = data is { } d && d.TryGetProperty("store", out var storeData) ? storeData.ToScribanObject() : null,
        };

        return Render(
            template,
            store,
            theme,
            useFileServer,
            data,
            templateVariables,
            componentSettings,
            templatePath);
    }

    /// <summary>
    /// This builds the same variables as RenderPage, but the underlying render is synchronous.
    /// </summary>
    [Trace]
    public async Task<string> RenderPageAsync(
        string template,
        string store,
        string theme,
        bool useFileServer,
        JsonElement? data,
        bool? isPreview,
        object? settings,
        List<ComponentCreationSetting>? componentSettings,
        string templatePath)
    {
        PageVariables templateVariables = new PageVariables
        {
            IsPreview = isPreview ?? false,
            Settings = settings,
            Store = data is { } d && d.TryGetProperty("store", out var storeData) ? storeData.ToScribanObject() : null,
        };

        return await RenderAsync(
            template,
            store,
            theme,
            useFileServer,
            data,
            templateVariables,
            componentSettings,
            templatePath);
    }

    /// <summary>
    /// Only parses the template. Parse messages come back as an error result with code 500, and
    /// nothing is rendered.
    /// </summary>
    public Task<Result> ParseTemplate(string template)
    {
        Scriban.Template result = Scriban.Template.Parse(template);

        if (result.HasErrors)
        {
            return Task.FromResult(Result.Error(result.Messages.Select(m => m.ToString()).ToList(), 500));
        }

        return Task.FromResult(Result.Success());
    }

    /// <summary>
    /// Runs Render on the calling thread and returns an already completed task.
    /// </summary>
    private Task<string> RenderAsync(
        string template,
        string store,
        string theme,
        bool useFileServer,
        JsonElement? data,
        object? templateVariables,
        List<ComponentCreationSetting>? componentCreationSettings = null,
        string? templatePath = null)
    {
        return Task.FromResult(Render(template, store, theme, useFileServer, data, templateVariables, componentCreationSettings, templatePath));
    }

    private string Render(
        string template,
        string store,
        string theme,
        bool useFileServer,
        JsonElement? data,
        object? templateVariables,
        List<ComponentCreationSetting>? componentCreationSettings = null,
        string? templatePath = null)
    {
        Scriban.Template parsedTemplate;
        using (MiniProfiler.Current.Step("Parse Root Sync"))
        {
            // Parse errors do not throw here. They are checked after the context exists, so the
            // exception can use its CurrentSpan.
            parsedTemplate = Scriban.Template.Parse(template);
        }

        IServiceScope scope = _services.CreateScope();

        RenderTemplateContext templateContext;

        // This local function captures templateContext and is called only after the assignment
        // inside the try.
        void InjectComponentsAndVariablesToPage()
        {
            // Inject Page Components and Variables
            if (componentCreationSettings?.Any() == true)
            {
                foreach (ComponentCreationSetting item in componentCreationSettings)
                {
                    var component = new StoreComponent(item);
                    // Each component is registered as a read-only builtin under its own name, so
                    // templates call it like a function.
                    templateContext.BuiltinObject.SetValue(component.FunctionName, component, true);
                }
            }

            #region CUSTOM FUNCTIONS START

            templateContext.BuiltinObject.SetValue(GroupFunctions.ObjectName, new GroupFunctions(), true);
            templateContext.BuiltinObject.SetValue(DebugFunctions.ObjectName, new DebugFunctions(), true);
            templateContext.BuiltinObject.SetValue(MapFunctions.ObjectName, new MapFunctions(), true);
            // CustomFunctions is pushed as the first global, so its Lang function is reached as a
            // top-level function.
            templateContext.PushGlobal(new CustomFunctions());
            #endregion

            // Page Data
            var pageVariables = new ScriptObject();
            pageVariables.Import(templateVariables);
            // Globals pushed later shadow earlier ones when names are looked up. A request data
            // member named settings therefore hides the page Settings, and any global hides a
            // builtin component of the same name.
            templateContext.PushGlobal(pageVariables);

            // Api Data
            var requestData = new ScriptObject();

            if (data.HasValue)
            {
                // The request JSON is converted to Scriban values before import.
                requestData.Import(data.ToScribanObject());
            }

            // requestData is pushed even when it is empty, so the global stack has the same shape
            // for every render. StoreComponent.Invoke pops the topmost global when
            // InheritVariables is false.
            templateContext.PushGlobal(requestData);
        }

        try
        {
            // The recursion limit defaults to 15 when the setting is absent. StoreComponent counts
            // each nested component call against it.
            templateContext = new RenderTemplateContext(scope.ServiceProvider, store, theme, useFileServer)
            {
                TemplateLoader = new TemplateLoader(),
                RecursiveLimit = _configuration.GetValue<int>("Scriban:RecursiveDepthLimit", 15)
            };

            if (parsedTemplate.HasErrors)
            {
                // This is thrown outside the inner try, so parse errors are not prefixed with the
                // template path.
                throw new ScriptParserRuntimeException(
                    templateContext.CurrentSpan,
                    "Error while parsing the template.",
                    parsedTemplate.Messages);
            }

            using (MiniProfiler.Current.Step("Inject Page Components And Variables"))
            {
                InjectComponentsAndVariablesToPage();
            }

            // The real magic of parsing
            try
            {
                using (MiniProfiler.Current.Step("Render Root Sync"))
                {
                    return parsedTemplate.Render(templateContext);
                }
            }
            catch (ScriptRuntimeException ex)
            {
                // Runtime errors reach the caller as a plain Exception with the message
                // "<templatePath> <Scriban message>". The ScriptRuntimeException type is not kept.
                throw new Exception(templatePath + " " + ex.Message);
            }
        }
        finally
        {
            // Disposing the scope also disposes the scoped services this render resolved.
            scope?.Dispose();
        }
    }
}
