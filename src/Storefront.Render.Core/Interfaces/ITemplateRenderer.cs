/*
 * Contract for turning template text, JSON data, theme settings and a filtered component list into
 * output. Pages can be rendered with either a blocking or an async method. ParseTemplate only
 * checks syntax and renders nothing.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using Storefront.Render.Core.Models;
using Storefront.Shared.Models;


namespace Storefront.Render.Core.Interfaces;

public interface ITemplateRenderer
{
	/// <summary>
	/// Email rendering takes no preview flag or template path, unlike the page methods.
	/// </summary>
	string? RenderEmail(
		string template,
		string store,
		string theme,
		bool useFileServer,
		JsonElement? data,
		object? settings,
		List<ComponentCreationSetting>? componentSettings);

	Task<string?> RenderPageAsync(
		string template,
		string store,
		string theme,
		bool useFileServer,
		JsonElement? data,
		bool? isPreview,
		object? settings,
		List<ComponentCreationSetting>? componentSettings,
		string? templatePath);

	string? RenderPage(
		string template,
		string store,
		string theme,
		bool useFileServer,
		JsonElement? data,
		bool? isPreview,
		object? settings,
		List<ComponentCreationSetting>? componentSettings,
		string? templatePath);

	Task<Result> ParseTemplate(string template);
}
