/*
 * Maps one emails.json entry; TemplateService matches Type case-insensitively and loads the
 * template at Path.
 */
using System.Text.Json.Serialization;


namespace Storefront.Render.Core.Models;

public class EmailSetting
{
	[JsonPropertyName("type")]
	public string? Type { get; set; }

	[JsonPropertyName("path")]
	public string? Path { get; set; }

	[JsonPropertyName("query")]
	public string? Query { get; set; }
}
