using Scriban.Runtime;
using System.Text.Json;

namespace Storefront.Render.Infrastructure.TemplateEngine.Functions;

/// <summary>
/// Class containing functions for handling mapping (converters).
/// </summary>
public class MapFunctions : ScriptObject
{
    public static string ObjectName = "map";

    /// <summary>
    /// Converts a Scriban object to its Json version.
    /// </summary>
    /// <param name="scribanObject">A Scriban object.</param>
    /// <returns>A string of a json object.</returns>
    public static string ToJson(object scribanObject)
    {
        // Null becomes the JSON literal "null". Other values are serialized by their runtime type
        // with default System.Text.Json options.
        if (scribanObject is null) return "null";
        return JsonSerializer.Serialize(scribanObject);
    }
}
