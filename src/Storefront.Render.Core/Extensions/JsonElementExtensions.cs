/*
 * Converts System.Text.Json elements into plain dictionaries, lists and scalar values for use as
 * template data. Object keys are renamed with ToUnderscoreCase and numbers become decimals.
 * ToDictionary is a flat variant that keeps keys unchanged and values as text.
 */
using System.Collections.Generic;
using System.Text.Json;


namespace Storefront.Render.Core.Extensions;

public static class JsonElementExtensions
{
	public static object? ToScribanObject(this JsonElement? jsonElement)
	{
		return jsonElement is null ? null : ToScribanObject(jsonElement.Value);
	}

	public static object? ToScribanObject(this JsonElement jsonElement)
	{
		switch (jsonElement.ValueKind)
		{
			case JsonValueKind.Object:
			{
				var dictionary = new Dictionary<string, object?>();

				foreach (var element in jsonElement.EnumerateObject())
				{
					// TryAdd keeps the first value when two names map to the same key, e.g.
					// "ItemId" and "item_id" both become "item_id".
					dictionary.TryAdd(element.Name.ToUnderscoreCase(), element.Value.ToScribanObject());
				}

				return dictionary;
			}
			case JsonValueKind.Array:
			{
				var list = new List<object?>();
				foreach (var arrayElement in jsonElement.EnumerateArray())
				{
					var scribanObject = ToScribanObject(arrayElement);
					// Null or undefined array items are dropped, so [1, null, 2] yields a two-item
					// list.
					if (scribanObject is not null)
					{
						list.Add(scribanObject);
					}
				}
				
				return list;
			}
			case JsonValueKind.String:
				return jsonElement.GetString();
			case JsonValueKind.Number:
				// GetDecimal throws for numbers that cannot be represented as a decimal.
				return jsonElement.GetDecimal();
			case JsonValueKind.True:
			case JsonValueKind.False:
				return jsonElement.GetBoolean();
			case JsonValueKind.Undefined:
			case JsonValueKind.Null:
			default:
				return null;
		}
	}

	public static object ToDictionary(this JsonElement jsonElement)
	{
		Dictionary<string, object?> dictionary = new Dictionary<string, object?>();

		foreach (var element in jsonElement.EnumerateObject())
		{
			// Nested objects and arrays stay as raw JSON text from JsonElement.ToString.
			dictionary.TryAdd(element.Name, element.Value.ToString());
		}

		return dictionary;
	}
}
