/*
 * String helpers for URLs and text: taking a host or the last dash-separated id, trimming a
 * leading slash, quoting, matching a path against star patterns, and stripping or detecting accent
 * marks through Unicode decomposition.
 */
using System.Globalization;
using System.Text;

namespace Storefront.Site.Core.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Input that is not an absolute URI, such as a bare path, comes back unchanged.
    /// </summary>
    public static string GetHost(this string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return uri.Host;
        }

        return url;
    }

    public static string DoubleQuotes(this string str)
    {
        return $"\"{str}\"";
    }

    public static string RemoveInitialBar(this string str)
    {
        if (str is null)
        {
            return null;
        }

        if (str.StartsWith("/"))
        {
            str = str.Remove(0, 1);
        }

        return str;
    }

    /// <summary>
    /// Takes the text after the last dash, so "red-shoe-42" gives "42"; with no dash the whole
    /// string comes back.
    /// </summary>
    public static string GetIdFromUrl(this string str)
    {
        if (str is null)
        {
            return null;
        }

        var parts = str.Split("-");

        return parts.Last();
    }

    /// <summary>
    /// Patterns may be joined with |, and any one matching wins; "*" alone matches everything, a
    /// leading star tests the end of the URL, a trailing star its start, stars at both ends test
    /// containment, and no star means a case-insensitive full match, with slashes at the URL's ends
    /// ignored.
    /// </summary>
    public static bool IsMatchUrl(this string pageIdentifier, string url)
    {
        url = url.Trim('/');
        var identifiers = pageIdentifier.Split("|");

        if (identifiers.Length > 1)
        {
            return identifiers.Any(id => id.Trim('/').IsMatchUrl(url));
        }

        if (pageIdentifier == "*")
        {
            return true;
        }

        const StringComparison stringComparison = StringComparison.InvariantCultureIgnoreCase;

        if (!pageIdentifier.Contains("*"))
        {
            return pageIdentifier.Equals(url, stringComparison);
        }

        if (pageIdentifier.StartsWith("*") && pageIdentifier.EndsWith("*"))
        {
            return url.Contains(GetPageIdentifier(), stringComparison);
        }

        if (pageIdentifier.StartsWith("*"))
        {
            return url.EndsWith(GetPageIdentifier(), stringComparison);
        }

        // A star only in the middle, as in "a*b", matches nothing.
        return pageIdentifier.EndsWith("*")
            ? url.StartsWith(GetPageIdentifier(), stringComparison)
            : false;

        string GetPageIdentifier()
        {
            return pageIdentifier.Replace("*", "");
        }
    }
    
    public static string ReplaceDiacritics(this string s)
    {
        // FormD splits "é" into "e" plus a combining accent, which is a non-spacing mark and is
        // dropped, leaving "e".
        var normalizedString = s.Normalize(NormalizationForm.FormD);
        var stringBuilder = new StringBuilder();

        for (int i = 0; i < normalizedString.Length; i++)
        {
            char c = normalizedString[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                stringBuilder.Append(c);
        }

        return stringBuilder.ToString();
    }
    
    public static bool ContainsDiacritics(this string? s)
    {
        var normalizedString = s.Normalize(NormalizationForm.FormD);

        for (int i = 0; i < normalizedString.Length; i++)
        {
            char c = normalizedString[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                return true;
        }
        return false;
    }
}
