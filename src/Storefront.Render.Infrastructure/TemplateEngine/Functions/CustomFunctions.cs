/*
 * Translates a template text key into the request's locale, falling back to returning the key
 * itself. It reads store, theme and locale from the RenderTemplateContext. It looks for the
 * language dictionary in the scoped cache first, and on a miss loads it through
 * ITemplateRepository and caches it. A failed load sets IsLocaleFileNotFound on the context, so
 * later calls in the same render skip every lookup. Any exception is logged with store, theme and
 * locale and the key is returned, so translation never stops a render.
 */
using Microsoft.Extensions.DependencyInjection;
using Scriban.Runtime;
using Storefront.Render.Core.Interfaces;
using Storefront.Shared.Enums;
using Storefront.Shared.Interfaces;
using Storefront.Shared.Models;
using StackExchange.Profiling;

namespace Storefront.Render.Infrastructure.TemplateEngine.Functions;

/// <summary>
/// Class containing functions that are responsible for handling the dictionary that we have.
/// </summary>
public class CustomFunctions : ScriptObject
{
    /// <summary>
    /// Gets the correct language based on user request.
    /// </summary>
    /// <param name="context">Code context.</param>
    /// <param name="text">Text as a key of the dictionary.</param>
    /// <returns>String with the correct one language based on user request.</returns>
    public static string Lang(Scriban.TemplateContext context, string text)
    {
        // The cast stays outside the try because the catch block reads Store, Theme and Locale
        // from this value.
        var scribanContext = (RenderTemplateContext)context;

        try
        {
            using (MiniProfiler.Current.Step("CustomFunctions.Lang"))
            {
                if (scribanContext.IsLocaleFileNotFound)
                {
                    return text;
                }

                string? locale = scribanContext.Locale;

                // Locale comes from Accept-Language via RenderTemplateContext; for
                // "en-US,en;q=0.9" the split on ';' then ',' gives "en-US". No header gives null
                // here, and the key is returned as is.
                if (string.IsNullOrWhiteSpace(locale))
                {
                    return text;
                }

                // A locale of pt-BR in any letter case, for example "PT-br", returns the key
                // unchanged without touching the cache or repository.
                if (locale.Equals("pt-BR", StringComparison.InvariantCultureIgnoreCase))
                {
                    return text;
                }

                IScopedMemoryCache memoryCache = scribanContext.ServiceProvider.GetRequiredService<IScopedMemoryCache>();

                // The theme and locale are part of the key, so each theme and locale pair is
                // cached and loaded separately.
                string dictionaryKey = ICacheHelper.GetKey(scribanContext.Store, EnumProject.RenderApi, new[] { scribanContext.Theme, locale });

                var dictionary = memoryCache.Get<Dictionary<string, object>>(dictionaryKey);

                var hasDictionary = dictionary != null;

                if (!hasDictionary)
                {
                    var repo = scribanContext.ServiceProvider.GetRequiredService<ITemplateRepository>();

                    Result<object> result = repo.GetLanguageTemplate(scribanContext.Store, scribanContext.Theme, locale, true);

                    hasDictionary = result.IsSuccess;

                    if (hasDictionary)
                    {
                        // If the content is not a Dictionary<string, object>, the cast throws and
                        // the catch below returns the key.
                        dictionary = (Dictionary<string, object>)result.Content!;
                        memoryCache.Add(dictionaryKey, dictionary);
                    }
                    else
                    {
                        // The flag lives on this context, so every following Lang call in this
                        // render returns its key at the first check.
                        scribanContext.IsLocaleFileNotFound = true;
                    }
                }

                if (!hasDictionary)
                {
                    // Dicionário de idioma não localizado. Devolve o texto default.
                    return text;
                }

                if (dictionary!.TryGetValue(text, out var translatedText))
                {
                    // Values that are not strings are returned in their ToString form.
                    return translatedText!.ToString()!;
                }

                // chave não localizada. Devolve o texto default.
                return text;
            }
        }
        catch (Exception e)
        {
            Serilog.Log
                .ForContext("store", scribanContext.Store)
                .ForContext("theme", scribanContext.Theme)
                .ForContext("locale", scribanContext.Locale)
                .ForContext("source", "render-api/custom-functions")
                .Error(e, "[ERROR] An error has occurred in Lang function.");

            return text;
        }
    }
}
