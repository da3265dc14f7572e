/*
 * Renders emails, pages and snippets for a store's theme. The render methods load template text
 * through the repository, then call private overloads. These overloads run
 * GetSettingsAndComponents, filter the components by page type or email type, and pass everything
 * to ITemplateRenderer. Failures from settings or component loading come back as Result errors
 * with status 500, while a failed template lookup is returned exactly as the repository gave it.
 * Apart from CheckTemplateSyntax, the public methods catch exceptions and wrap them the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using NewRelic.Api.Agent;
using StackExchange.Profiling;
using Storefront.Render.Core.Extensions;
using Storefront.Render.Core.Interfaces;
using Storefront.Render.Core.Interfaces.Services;
using Storefront.Render.Core.Models;
using Storefront.Shared.Models;

namespace Storefront.Render.Core.Services;

public class TemplateService : ITemplateService
{
	/// <summary>
	/// Both dependencies are set once in the constructor and never reassigned.
	/// </summary>
	private readonly ITemplateRenderer _templateRenderer;
	private readonly ITemplateRepository _templateRepository;

	public TemplateService(
		ITemplateRenderer templateRenderer,
		ITemplateRepository templateRepository)
	{
		_templateRenderer = templateRenderer;
		_templateRepository = templateRepository;
	}

	/// <summary>
	/// Two-step lookup: emails.json maps the email type to a template path, then that template is
	/// fetched and rendered.
	/// </summary>
	public Result<string> RenderEmailTemplate(
		string store,
		string emailType,
		JsonElement data,
		string theme,
		bool useFileServer)
	{
		try
		{
			// Get all the email settings
			var emailSettingsResult =
				_templateRepository.GetTemplateConfig<List<EmailSetting>>(store, theme, "emails.json", useFileServer);
			if (!emailSettingsResult.IsSuccess)
			{
				// Any failure to load emails.json becomes this fixed message, replacing the
				// repository's own error.
				return Result.Error<string>("File emails.json not found.", 500);
			}

			// Find the specific email by type
			var emailSetting =
				emailSettingsResult.Content.FirstOrDefault(x =>
					string.Equals(x.Type, emailType, StringComparison.InvariantCultureIgnoreCase));
			// The type match ignores case and uses only the first matching entry; an entry with a
			// blank path counts as not found.
			if (emailSetting == null || string.IsNullOrWhiteSpace(emailSetting.Path))
			{
				return Result.Error<string>("Email template not found.", 500);
			}

			// Get the specific email template based on the path
			var emailTemplateResult = _templateRepository.GetEmailTemplate(store, theme, emailSetting.Path, useFileServer);
			if (!emailTemplateResult.IsSuccess)
			{
				return emailTemplateResult;
			}

			// Calls the private overload that takes template text instead of a path.
			return RenderEmailTemplate(store, emailType, emailTemplateResult.Content, data, theme, useFileServer);
		}
		catch (Exception ex)
		{
			// Also catches exceptions thrown during rendering, returning them as status 500.
			return Result.Error<string>(ex, 500);
		}
	}

	/// <summary>
	/// New Relic records this method as a traced segment.
	/// </summary>
	[Trace]
	public async Task<Result<string>> RenderPageTemplateAsync(
		string store,
		string pageType,
		string path,
		JsonElement data,
		string theme,
		bool useFileServer,
		bool? isPreview = null)
	{
		try
		{
			// Get the template content
			var templateResult = _templateRepository.GetPageTemplate(store, theme, path, useFileServer);
			if (!templateResult.IsSuccess)
			{
				return templateResult;
			}

			// path is passed on as templatePath, so the renderer gets the template's location as
			// well as its text.
			return await RenderPageTemplateAsync(store, pageType, templateResult.Content, data, theme, useFileServer, isPreview, path);
		}
		catch (Exception ex)
		{
			return Result.Error<string>(ex, 500);
		}
	}

	[Trace]
	public Result<string> RenderPageTemplate(
		string store,
		string pageType,
		string path,
		JsonElement data,
		string theme,
		bool useFileServer,
		bool? isPreview = null)
	{
		try
		{
			// Get the template content
			Result<string> templateResult;
			// This profiler step times only the repository read, not the rendering.
			using (MiniProfiler.Current.Step("Get Page Template"))
			{
				templateResult = _templateRepository.GetPageTemplate(store, theme, path, useFileServer);
			}
			if (!templateResult.IsSuccess)
			{
				return templateResult;
			}

			return RenderPageTemplate(store, pageType, templateResult.Content, data, theme, useFileServer, isPreview, path);
		}
		catch (Exception ex)
		{
			return Result.Error<string>(ex, 500);
		}
	}

	public async Task<Result<string>> RenderSnippetTemplate(
		string store,
		string path,
		JsonElement data,
		string theme,
		bool useFileServer,
		bool? isPreview = null)
	{
		try
		{
			// Get the template content
			var pageTemplateResult = _templateRepository.GetSnippetTemplate(store, theme, path, useFileServer);
			if (!pageTemplateResult.IsSuccess)
			{
				return pageTemplateResult;
			}

			// Snippets are rendered as pages with the fixed page type "Snippet". Only components
			// whose availableInPages lists "Snippet", or that are available in all pages, are
			// offered.
			return await RenderPageTemplateAsync(store, "Snippet", pageTemplateResult.Content, data, theme, useFileServer, isPreview, path);
		}
		catch (Exception ex)
		{
			return Result.Error<string>(ex, 500);
		}
	}

	public Result<string> RenderUnsavedEmailTemplate(
		string store,
		string emailType,
		string template,
		JsonElement data,
		string theme)
	{
		try
		{
			// useFileServer is fixed to true, so settings and components load with that flag; the
			// caller's text replaces the stored email file.
			return RenderEmailTemplate(store, emailType, template, data, theme, useFileServer: true);
		}
		catch (Exception ex)
		{
			return Result.Error<string>(ex, 500);
		}
	}

	public async Task<Result> CheckTemplateSyntax(string template)
	{
		// Unlike the other public methods, this one catches no exceptions.
		return await _templateRenderer.ParseTemplate(template);
	}

	/// <summary>
	/// Shared tail of the async page entry points: it loads settings and components, keeps those
	/// allowed on pageType, and renders.
	/// </summary>
	private async Task<Result<string>> RenderPageTemplateAsync(
		string store,
		string pageType,
		string templateContent,
		JsonElement data,
		string theme,
		bool useFileServer,
		bool? isPreview = null,
		string? templatePath = null)
	{
		var settingsAndComponentsResult = GetSettingsAndComponents(store, theme, useFileServer);
		if (!settingsAndComponentsResult.IsSuccess)
		{
			// Rebuilds the error as Result<string>, keeping its message and exception but setting
			// status 500.
			return Result.Error<string>(settingsAndComponentsResult.ErrorMessage, settingsAndComponentsResult.Exception, 500);
		}
		var (settings, componentsSettings) = settingsAndComponentsResult.Content;
		// With pageType "Product", a component listing ["product"] passes, while one with neither
		// a flag nor a list is dropped.
		var componentSettings = componentsSettings?
			.Where(s => s.ShouldBeAvailableInPage(pageType))
			.ToList();
		// Whatever the renderer returns, including null, is wrapped as a success.
		return Result.Success<string>(await _templateRenderer.RenderPageAsync(templateContent, store, theme, useFileServer, data, isPreview, settings, componentSettings, templatePath));
	}

	/// <summary>
	/// Blocking counterpart of the async overload above; it differs only in calling RenderPage.
	/// </summary>
	private Result<string> RenderPageTemplate(
		string store,
		string pageType,
		string templateContent,
		JsonElement data,
		string theme,
		bool useFileServer,
		bool? isPreview = null,
		string? templatePath = null)
	{
		var settingsAndComponentsResult = GetSettingsAndComponents(store, theme, useFileServer);
		if (!settingsAndComponentsResult.IsSuccess)
		{
			return Result.Error<string>(settingsAndComponentsResult.ErrorMessage, settingsAndComponentsResult.Exception, 500);
		}
		var (settings, componentsSettings) = settingsAndComponentsResult.Content;
		var componentSettings = componentsSettings?
			.Where(s => s.ShouldBeAvailableInPage(pageType))
			.ToList();
		return Result.Success<string>(_templateRenderer.RenderPage(templateContent, store, theme, useFileServer, data, isPreview, settings, componentSettings, templatePath));
	}

	/// <summary>
	/// Same flow as the page overloads, but components are filtered with ShouldBeAvailableInEmail
	/// and no preview flag or path is passed.
	/// </summary>
	private Result<string> RenderEmailTemplate(
		string store,
		string emailType,
		string templateContent,
		JsonElement data,
		string theme,
		bool useFileServer)
	{
		var settingsAndComponentsResult = GetSettingsAndComponents(store, theme, useFileServer);
		if (!settingsAndComponentsResult.IsSuccess)
		{
			return Result.Error<string>(settingsAndComponentsResult.ErrorMessage, settingsAndComponentsResult.Exception, 500);
		}
		var (settings, componentsSettings) = settingsAndComponentsResult.Content;
		var componentSettings = componentsSettings?
			.Where(s => s.ShouldBeAvailableInEmail(emailType))
			.ToList();
		return Result.Success<string>(_templateRenderer.RenderEmail(templateContent, store, theme, useFileServer, data, settings, componentSettings));
	}

	/// <summary>
	/// Loads theme settings, then the shared component list, then the theme's own, and
	/// concatenates them with shared ones first.
	/// </summary>
	private Result<(object? settings, List<ComponentCreationSetting>? componentsSettings)> GetSettingsAndComponents(
		string store, string theme, bool useFileServer)
	{
		// This step covers all three repository reads below.
		using (MiniProfiler.Current.Step("Get Settings And Components Json"))
		{
			// settings.json is read as a raw JsonElement so its version property can be inspected
			// before conversion.
			var settingsPageResult = _templateRepository.GetTemplateConfig<JsonElement>(store, theme, "settings.json", useFileServer);
			if (!settingsPageResult.IsSuccess)
			{
				return Result.Error<(object? settings, List<ComponentCreationSetting>? componentsSettings)>(settingsPageResult.ErrorMessage, settingsPageResult.Exception, 500);
			}

			// Default to latest
			var wakeComponentsVersion = "latest";
			// A missing, null or empty value keeps "latest". A non-string value, or settings.json
			// that is not an object, makes the JSON calls throw, and the public callers' catch
			// blocks turn that into a 500.
			if (settingsPageResult.Content.TryGetProperty("wake_components_version", out var versionProp))
			{
				var version = versionProp.GetString();
				if (!string.IsNullOrEmpty(version))
				{
					wakeComponentsVersion = version;
				}
			}
			// Shared components live under store "wake-components" with the version as the theme.
			// For example, version "2.1" reads components.json from theme "2.1" of that store.
			var wakeComponentsSettings = _templateRepository.GetTemplateConfig<List<ComponentCreationSetting>>("wake-components", wakeComponentsVersion, "components.json", useFileServer);
			if (!wakeComponentsSettings.IsSuccess)
			{
			    return Result.Error<(object? settings, List<ComponentCreationSetting>? componentsSettings)>(wakeComponentsSettings.ErrorMessage, wakeComponentsSettings.Exception, 500);
			}
			// A null list is replaced by an empty one so AddRange below has a target.
			var componentSettings = wakeComponentsSettings.Content ?? new List<ComponentCreationSetting>();

			var componentsSettingsResult = _templateRepository.GetTemplateConfig<List<ComponentCreationSetting>>(store, theme, "components.json", useFileServer);
			if (!componentsSettingsResult.IsSuccess)
			{
			    return Result.Error<(object? settings, List<ComponentCreationSetting>? componentsSettings)>(componentsSettingsResult.ErrorMessage, componentsSettingsResult.Exception, 500);
			}
			// Entries are not merged by name, so a theme component with the same name as a shared
			// one reaches the renderer as a second entry.
			componentSettings.AddRange(componentsSettingsResult.Content ?? new List<ComponentCreationSetting>());

			// Settings become dictionaries with underscore keys via ToScribanObject, and the tuple
			// becomes the Result through an implicit conversion.
			return (settingsPageResult.Content.ToScribanObject(), componentSettings);
		}
	}
}
