/*
 * Parses listing query parameters into search inputs. BuildFilters turns Filtro entries into
 * FilterInput items, and BuildAttributeSelection turns them into numeric attribute selections
 * instead. BuildPriceFilter turns PrecoPor into an optional minimum and maximum price.
 */
using StackExchange.Profiling;
using Storefront.Site.Core.DTOs.Search;
using System.Globalization;

namespace Storefront.Site.Core.DTOs.Uris
{
    public class NavigationInput
    {
        /// <summary>
        /// pt-BR uses a comma as its decimal separator, and BuildPriceFilter depends on that after
        /// it swaps dots for commas.
        /// </summary>
        private static readonly IFormatProvider formatProvider = new CultureInfo("pt-BR");

        public string? Cursor { get; set; }
        public int? Tamanho { get; set; }
        public List<string>? Filtro { get; set; }
        public string? Ordenacao { get; set; }
        public string? PrecoPor { get; set; }
        public string? Redirect { get; set; }
        public int Pagina { get; set; } = 1;

        public List<FilterInput> BuildFilters()
        {
            using var _ = MiniProfiler.Current.Step("Build filters");
            var filters = new List<FilterInput>();

            // Any exception stops parsing, and the filters built up to that point are returned.
            try
            {
                if (Filtro is not null)
                {
                    foreach (var item in Filtro)
                    {
                        // Splits on "__" first and tries ":" only when that yields one part. Only
                        // the first two parts are used, so "size__M" gives field "size" with value
                        // "M", and "a__b__c" keeps only "b".
                        var filter = item.Split("__");
                        if (filter.Length < 2)
                            filter = item.Split(":");
                        // An entry with neither separator is skipped, and the rest are kept.
                        if (filter.Length < 2)
                            continue;

                        filters.Add(new FilterInput
                        {
                            field = filter[0],
                            values = new List<string> { filter[1] }
                        });
                    }
                }
            }
            catch { }

            return filters;
        }

        public (decimal?, decimal?) BuildPriceFilter()
        {
            using var _ = MiniProfiler.Current.Step("Build price filters");
            decimal? minValue = null;
            decimal? maxValue = null;

            if (PrecoPor is not null)
            {
                // "10.5;99.9" becomes "10,5" and "99,9", which parse as 10.5 and 99.9.
                // AllowDecimalPoint alone rejects signs, spaces and thousands separators, and each
                // bound that is missing or fails to parse stays null.
                var prices = PrecoPor.Replace(".", ",").Split(";");
                if (decimal.TryParse(prices[0], NumberStyles.AllowDecimalPoint, formatProvider, out decimal min))
                    minValue = min;
                if (prices.Length > 1 && decimal.TryParse(prices[1], NumberStyles.AllowDecimalPoint, formatProvider, out decimal max))
                    maxValue = max;
            }

            return (minValue, maxValue);
        }

        public List<AttributeSelectionInput>? BuildAttributeSelection()
        {
            try
            {
                // Unlike BuildFilters, a single entry with a non-numeric id or no separator
                // throws, and the whole result becomes null; a null Filtro also gives null.
                return Filtro?.Select(atributo =>
                {
                    var attributes = atributo.Split("__");
                    if (attributes.Length < 2)
                        attributes = atributo.Split(":");

                    return new AttributeSelectionInput
                    {
                        AttributeId = long.Parse(attributes[0]),
                        Value = attributes[1],
                    };
                }).ToList();
            }
            catch { }

            return null;
        }
    }
}
