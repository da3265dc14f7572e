/*
 * Models one entry of a components.json file: the component's name, path and parameters, plus
 * where it may be used. The three ShouldBeAvailableIn methods let the rendering service keep only
 * the components allowed for the current page, component or email type. Each method follows the
 * same rule: a true "all" flag wins, otherwise the name must appear in the matching list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;


namespace Storefront.Render.Core.Models;

public class ComponentCreationSetting
{
	[JsonPropertyName("name")]
	public string? Name { get; set; }

	[JsonPropertyName("path")]
	public string? Path { get; set; }

	[JsonPropertyName("params")]
	public List<ComponentParam>? Params { get; set; }

	[JsonPropertyName("inheritVariables")]
	public bool? InheritVariables { get; set; }

	[JsonPropertyName("availableInAllPages")]
	public bool? AvailableInAllPages { get; set; }

	[JsonPropertyName("availableInPages")]
	public List<string>? AvailableInPages { get; set; }

	[JsonPropertyName("availableInAllComponents")]
	public bool? AvailableInAllComponents { get; set; }

	[JsonPropertyName("availableInComponents")]
	public List<string>? AvailableInComponents { get; set; }

	[JsonPropertyName("availableInAllEmails")]
	public bool? AvailableInAllEmails { get; set; }

	[JsonPropertyName("availableInEmails")]
	public List<string>? AvailableInEmails { get; set; }

	/// <summary>
	/// The list match ignores case, so "Product" matches "product". A null flag together with a
	/// null list gives false.
	/// </summary>
	public bool ShouldBeAvailableInPage(string currentPage)
	{
		if (AvailableInAllPages == true) return true;

		return AvailableInPages?.Contains(currentPage, StringComparer.InvariantCultureIgnoreCase) == true;
	}

	public bool ShouldBeAvailableInComponent(string currentComponent)
	{
		if (AvailableInAllComponents == true) return true;

		return AvailableInComponents?.Contains(currentComponent, StringComparer.InvariantCultureIgnoreCase) == true;
	}

	public bool ShouldBeAvailableInEmail(string emailType)
	{
		if (AvailableInAllEmails == true) return true;

		return AvailableInEmails?.Contains(emailType, StringComparer.InvariantCultureIgnoreCase) == true;
	}
}

/// <summary>
/// Parameter declared by a component. Nothing in this model enforces Required.
/// </summary>
public class ComponentParam
{
	[JsonPropertyName("name")]
	public string? Name { get; set; }

	[JsonPropertyName("required")]
	public bool? Required { get; set; }
}
