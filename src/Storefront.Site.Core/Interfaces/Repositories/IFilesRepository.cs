/*
 * Reads store files: typed settings with optional caching, query text, root files with content
 * type, theme text files, and the last commit date.
 */
namespace Storefront.Site.Core.Interfaces.Repositories;

public interface IFilesRepository
{
    Task<Result<T>> GetSettings<T>(string path, bool useCache = true);
    Task<Result<string>> GetQuery(string path);
    Task<Result<(byte[], string)>> GetRoot(string path);
    Task<Result<string>> GetWakeTextFile(string path, string theme);
    Task<Result<DateTime>> GetLastCommitDate();
}
