/*
 * Gives typed access to query-string values: All converts every value under a key and silently
 * drops any that fail, and Get picks the first or last value that converted or falls back to a
 * default.
 */
using Microsoft.AspNetCore.Http;

namespace Storefront.Site.Core.Extensions;

public static class IQueryCollectionExtensions
{
    public static IEnumerable<T> All<T>(this IQueryCollection collection, string key)
    {
        var list = new List<T>();

        if (collection.TryGetValue(key, out var value))
        {
            foreach (var s in value)
            {
                try
                {
                    // ChangeType throws for text it cannot convert, so reading ?id=1&id=x&id=3 as
                    // int gives [1, 3].
                    list.Add((T?)Convert.ChangeType(s, typeof(T)));
                }
                catch (Exception)
                {
                }
            }
        }

        return list;
    }

    public static T? Get<T>(this IQueryCollection collection, string key, T? @default = default, ParameterPick option = ParameterPick.First)
    {
        var list = collection.All<T>(key).ToList();

        T? converted = @default;

        if (list.Any())
        {
            converted = option switch
            {
                ParameterPick.First => list.FirstOrDefault(),
                ParameterPick.Last => list.LastOrDefault(),
                _ => converted
            };
        }

        // A null pick also falls back to the default.
        return converted ?? @default;
    }
}
