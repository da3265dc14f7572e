/*
 * Contract for loading theme files and configuration for a store and theme, each wrapped in a
 * Result. Every loader except GetBravonoComponent also receives useFileServer; that one takes only
 * a path.
 */
using Storefront.Shared.Models;


namespace Storefront.Render.Core.Interfaces;

public interface ITemplateRepository
{
	/// <summary>
	/// TemplateService also calls this with store "wake-components" and a version in the theme slot
	/// to load the shared component list.
	/// </summary>
	Result<T> GetTemplateConfig<T>(string store, string theme, string path, bool useFileServer);
	Result<string> GetCustomComponent(string store, string theme, string path, bool useFileServer);
	Result<string> GetBravonoComponent(string path);
	Result<string> GetPageTemplate(string store, string theme, string path, bool useFileServer);
	Result<string> GetEmailTemplate(string store, string theme, string path, bool useFileServer);
	Result<string> GetIncludeTemplate(string store, string theme, string path, bool useFileServer);
	Result<string> GetSnippetTemplate(string store, string theme, string path, bool useFileServer);
	Result<object> GetLanguageTemplate(string store, string theme, string filename, bool useFileServer);
}
