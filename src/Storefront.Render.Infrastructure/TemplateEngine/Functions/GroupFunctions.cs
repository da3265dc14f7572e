/*
 * Groups template items by a key that a template function computes, and reads one group back. By
 * calls the function once per item and collects the converted items into a Dictionary<object,
 * List<object>>. Get accepts only that dictionary. Both pass keys through ConvertToKey, so numeric
 * keys of different types meet in one group, and a null key becomes a private sentinel.
 */
using Scriban;
using Scriban.Parsing;
using Scriban.Runtime;
using Scriban.Syntax;
using StackExchange.Profiling;
using System.Collections;

namespace Storefront.Render.Infrastructure.TemplateEngine.Functions;

public class GroupFunctions : ScriptObject
{
    public static string ObjectName = "group";

    /// <summary>
    /// The same empty list instance is returned for every key that has no group.
    /// </summary>
    private static readonly List<object> Default = new List<object>();

    public static object? Get(object? groupObject, object key)
    {
        using (MiniProfiler.Current.Step("GroupFunction.Get"))
        {
            if (groupObject is not Dictionary<object, List<object>> dictionary)
            {
                throw new ArgumentException($"The parameter is not a valid object. Try to use group.by(List, Function)", nameof(groupObject));
            }

            // The lookup key is normalized the same way as in By, so an int 1 finds the group that
            // By built from a double 1.0; both become decimal 1.
            return dictionary.TryGetValue(ConvertToKey(key), out var value) ? value : Default;
        }
    }

    /// <summary>
    /// Groups items by key.
    /// </summary>
    /// <param name="context">Requesting script context.</param>
    /// <param name="span">Defines the span within a text file.</param>
    /// <param name="list">An ordered collection of items.</param>
    /// <param name="function">A template function, accepting a single argument. Prefix your function name with @ to turn it into a template function.</param>
    /// <returns>An ordered collection of items.</returns>
    public static object? By(TemplateContext context, SourceSpan span, IEnumerable list, object function)
    {
        using (MiniProfiler.Current.Step("GroupFunction.By"))
        {
            // A null list or function yields null instead of an error.
            if (list is null || function is null) return null;

            // The as cast gives null for values that are not functions. The null check below runs
            // before MountDictionary is called, and MountDictionary captures this variable.
            IScriptCustomFunction scriptingFunction = function as IScriptCustomFunction;

            object MountDictionary()
            {
                var result = new Dictionary<object, List<object>>();
                // A one-slot argument array is reused for every call of the key function.
                var args = new ScriptArray(1);

                // Each item is converted to the function's first parameter type before the call,
                // and that converted object is what gets grouped.
                var expectedType = scriptingFunction.GetParameterInfo(0).ParameterType;

                foreach (var item in list)
                {
                    var scribanObject = context.ToObject(span, item, expectedType);

                    args[0] = scribanObject;

                    var key = ScriptFunctionCall.Call(
                        context,
                        context.CurrentNode,
                        scriptingFunction,
                        args
                    );


                    // Dictionary keys cannot be null, so a null result is replaced with the
                    // sentinel.
                    if (key is null)
                    {
                        key = GroupFunctions.DefaultValue.Null;
                    }

                    var safeKey = ConvertToKey(key);

                    if (!result.ContainsKey(safeKey))
                    {
                        result[safeKey] = new List<object>();
                    }

                    // Items keep their input order inside each group.
                    result[safeKey].Add(scribanObject);
                }

                return result;
            }

            if (scriptingFunction is null)
            {
                throw new ArgumentException($"The parameter `{function}` is not a function. Maybe prefix it with @?", nameof(function));
            }

            return MountDictionary();
        }
    }

    private static object ConvertToKey(object key)
    {
        if (key is null) return GroupFunctions.DefaultValue.Null;

        // Strings, decimals, bools and chars are used as keys unchanged.
        if (key is string or decimal or bool or char)
        {
            return key;
        }

        // Other numbers become decimal so 2, 2L and 2.0 share one group. A double that is NaN or
        // outside decimal range makes Convert.ToDecimal throw OverflowException.
        if (key is byte or sbyte or long or ulong or int or uint or nint or nuint or double or float or short or ushort)
        {
            return Convert.ToDecimal(key);
        }

        return key;
    }

    /// <summary>
    /// The enum is private, so no template value can equal the null sentinel.
    /// </summary>
    private enum DefaultValue
    {
        Null
    }
}
