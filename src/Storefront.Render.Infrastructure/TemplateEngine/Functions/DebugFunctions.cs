/*
 * Serializes any value to JSON and wraps it in a script block that logs it to the browser console,
 * optionally binding it to a named variable first.
 */
using Scriban.Runtime;
using Serilog;
using StackExchange.Profiling;
using System.Text.Json;

namespace Storefront.Render.Infrastructure.TemplateEngine.Functions;

public class DebugFunctions: ScriptObject
{
    public static string ObjectName = "debug";
    public static string Log(object obj, string? nomeVariavel = null)
    {
        var json = JsonSerializer.Serialize(obj);
        string response = "<script>\n";
        if (nomeVariavel != null)
        {
            // For example, Log(x, "cart") emits let cart = {...}; followed by
            // console.log("cart",cart);.
            response += $"let {nomeVariavel} = {json};";
            response += $"console.log(\"{nomeVariavel}\",{nomeVariavel});";
        }
        else
        {
            response += $"console.log(" + json + ");";
        }

        response += "\n</script>";
        return response;
    }
}
