using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Scriban;
using Scriban.Runtime;
using Scriban.Syntax;
using StackExchange.Profiling;
using Storefront.Render.Core.Interfaces;
using Storefront.Render.Core.Models;
using Storefront.Shared.Enums;
using Storefront.Shared.Interfaces;
using Storefront.Shared.Models;

namespace Storefront.Render.Infrastructure.TemplateEngine;

/// <summary>
/// Class with the model related to a  component.
/// Can be used to invoke and render the components content.
/// </summary>
public class StoreComponent : IScriptCustomFunction
{
    /// <summary>
    /// Parsed component templates stay cached for one hour, so edits to a component can take up to
    /// an hour to show.
    /// </summary>
    private static readonly MemoryCacheEntryOptions CacheOptions = new MemoryCacheEntryOptions().SetAbsoluteExpiration(TimeSpan.FromHours(1));
    private readonly ComponentCreationSetting _componentCreation;

    /// <summary>
    /// Initializes a new instance of the <see cref="StoreComponent" /> class.
    /// </summary>
    /// <param name="componentCreation">Creation settings for the component.</param>
    public StoreComponent(ComponentCreationSetting componentCreation)
    {
        _componentCreation = componentCreation;
        FunctionName = componentCreation.Name;
    }

    /// <summary>
    /// Gets or sets the name of the function that will be referenced in the template.
    /// </summary>
    public string FunctionName { get; set; }

    public virtual int RequiredParameterCount => 0;

    public virtual int ParameterCount => 0;

    public virtual ScriptVarParamKind VarParamKind => ScriptVarParamKind.Direct;

    public virtual Type ReturnType => typeof(object);

    public ScriptParameterInfo GetParameterInfo(int index)
    {
        return new ScriptParameterInfo(typeof(object), "value");
    }

    public object Invoke(
        TemplateContext context,
        ScriptNode callerContext,
        ScriptArray arguments,
        ScriptBlockStatement blockStatement)
    {
        // Checks required arguments before anything is pushed on the context, so a failure leaves
        // the global stack untouched.
        Validate(arguments, callerContext);

        var currentContext = (RenderTemplateContext)context;

        Scriban.Template template;
        using (MiniProfiler.Current.Step($"Component Parse Sync - {FunctionName}"))
        {
            template = GetParsedTemplate(currentContext, callerContext);
        }

        IScriptObject? storeVariables = null;

        // Inherit of variables
        if (_componentCreation.InheritVariables == false)
        {
            // Pop Variable Arguments
            storeVariables = context.PopGlobal();

            // Push a new Placeholder for this call (Start Area with empty variables), so what the
            // component assigns stays in it
            context.PushGlobal(new ScriptObject());
        }

        // Arguments are pushed only when there are any, and the finally block repeats this same
        // test so pushes and pops stay balanced.
        if (arguments?.ScriptObject?.Any() == true)
        {
            // Push Variable Arguments
            context.PushGlobal(arguments.ScriptObject);
        }

        context.PushOutput();

        try
        {
            // Counts nesting depth against RecursiveLimit, so a component that calls itself fails
            // instead of overflowing the stack; past the limit, the finally block still undoes the
            // setup above.
            context.EnterRecursive(callerContext);

            object result;
            using (MiniProfiler.Current.Step($"Component Render - {FunctionName}"))
            {
                result = Render(currentContext, template);
            }

            return result;
        }
        catch (Scriban.Syntax.ScriptRuntimeException ex)
        {
            // Argument errors from inside the component are rethrown with the calling target and
            // component path; a component used as a plain variable is named by its node.
            if (ex.InnerException is not null && ex.InnerException.GetType() == typeof(Scriban.Syntax.ScriptArgumentException))
            {
                throw new ScriptArgumentException(1, $"{(callerContext as ScriptFunctionCall)?.Target ?? callerContext} (File: {_componentCreation.Path}) {ex.Message}");
            }

            // Recursion-limit errors skip the variable-style wrap so they are not labelled with
            // the variable name.
            if (!ex.Message.Contains("recursive"))
            {
                if (callerContext is ScriptVariableGlobal variableGlobal)
                {
                    throw new ScriptRuntimeException(callerContext.Span, $"{variableGlobal.Name} (File: {_componentCreation.Path}) {ex.Message}");
                }
            }

            if (callerContext is ScriptFunctionCall functionCall)
            {
                throw new ScriptRuntimeException(callerContext.Span, $"{functionCall.Target} (File: {_componentCreation.Path}) {ex.Message}");
            }

            throw;
        }
        finally
        {
            // Undoes the setup in reverse order: output, recursion, argument scope, then the
            // placeholder and the caller's scope.
            context.PopOutput();
            context.ExitRecursive(callerContext);

            if (arguments?.ScriptObject?.Any() == true)
            {
                // Pop Variable Arguments
                context.PopGlobal();
            }

            // Pop Placeholder and rebuild Store Variables
            if (storeVariables is not null)
            {
                // Pop Placeholder (Finish Area with empty variables)
                context.PopGlobal();

                // Push Variable Arguments
                context.PushGlobal(storeVariables);
            }
        }
    }

    public ValueTask<object> InvokeAsync(
        TemplateContext context,
        ScriptNode callerContext,
        ScriptArray arguments,
        ScriptBlockStatement blockStatement)
    {
        // Runs synchronously. The async path gives no concurrency here.
        return ValueTask.FromResult(Invoke(context, callerContext, arguments, blockStatement));
    }

    private void Validate(ScriptArray arguments, ScriptNode callerContext)
    {
        // A component with no declared params accepts any arguments, or none.
        if (_componentCreation.Params?.Any() != true)
        {
            return;
        }

        foreach (ComponentParam param in _componentCreation.Params)
        {
            if (param.Required == true)
            {
                // Throws NullReferenceException when a required param exists but the call passed
                // no named arguments.
                var scriptObject = arguments.ScriptObject;

                if (!scriptObject.ContainsKey(param.Name))
                {
                    throw new ScriptArgumentException(
                        1, $"The argument {param.Name} is required for component {_componentCreation.Name}");
                }

                if (scriptObject[param.Name] is null)
                {
                    throw new ScriptArgumentException(
                        1, $"The argument {param.Name} cannot be null for component {_componentCreation.Name}");
                }
            }
        }
    }

    protected virtual Scriban.Template GetParsedTemplate(
        RenderTemplateContext currentContext, ScriptNode callerContext)
    {
        string? path = _componentCreation.Path;

        if (string.IsNullOrEmpty(path))
        {
            // Without an explicit path the component is loaded from "<Name>.html".
            path = _componentCreation.Name + ".html";
        }

        // The key includes store, theme and path, so themes and stores never share a parsed
        // component.
        string key = ICacheHelper.GetKey(currentContext.Store, EnumProject.RenderApi, new[] { currentContext.Theme, path });

        var cache = currentContext.ServiceProvider.GetService<IMemoryCache>();

        Scriban.Template? parsedTemplate = null;

        // A cached null is treated as a miss and the template is loaded again.
        if (cache?.TryGetValue(key, out parsedTemplate) == true && !object.Equals(parsedTemplate, null))
        {
            return parsedTemplate;
        }

        var repository = currentContext.ServiceProvider.GetRequiredService<ITemplateRepository>();

        Result<string> result = repository.GetCustomComponent(
            currentContext.Store, currentContext.Theme, path, currentContext.UseFileServer);

        if (!result.IsSuccess)
        {
            throw new Exception(result.ErrorMessage);
        }

        parsedTemplate = Scriban.Template.Parse(result.Content!);

        if (parsedTemplate.HasErrors)
        {
            // Parse errors are thrown before caching, so a broken template is fetched and parsed
            // again on every call.
            throw new ScriptParserRuntimeException(
                callerContext.Span,
                "Error while parsing component template `" + FunctionName + "`.",
                parsedTemplate.Messages);
        }

        if (cache is not null)
        {
            cache.Set(key, parsedTemplate, CacheOptions);
        }

        return parsedTemplate;
    }

    protected virtual async ValueTask<object> RenderAsync(
        RenderTemplateContext context, Scriban.Template parsedTemplate)
    {
        return await parsedTemplate.RenderAsync(context);
    }

    protected virtual object Render(
        RenderTemplateContext context, Scriban.Template parsedTemplate)
    {
        return parsedTemplate.Render(context);
    }
}
