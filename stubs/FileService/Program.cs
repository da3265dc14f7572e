// Stand-in for the shop's file service, which can't be had here: it answers a store's theme files
// from the folder Files:Root, laid out store/theme/area/path, as TemplateRepository asks for them:
// GET files/{store}/{area}/{path}?theme=…; a missing file answers 404 {"error":{"message":…}}.
// GET files/{store}/last-commit-date?theme=… answers {"date": …}.
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var root = Path.GetFullPath(app.Configuration["Files:Root"] ?? Path.Combine(app.Environment.ContentRootPath, "files"));
var contentTypes = new FileExtensionContentTypeProvider();

app.MapGet("/files/{store}/{area}/{**path}", (string store, string area, string path, string? theme) =>
{
    var file = Path.GetFullPath(Path.Combine(root, store, theme ?? "", area, path));
    if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
    {
        return Results.Json(new { error = new { message = $"File {area}/{path} not found." } }, statusCode: 404);
    }

    return Results.File(file, contentTypes.TryGetContentType(file, out var type) ? type : "text/plain");
});

// When the store's theme last changed: the newest modification time under its folder.
app.MapGet("/files/{store}/last-commit-date", (string store, string? theme) =>
{
    var folder = new DirectoryInfo(Path.Combine(root, store, theme ?? ""));
    return folder.Exists
        ? Results.Json(new { date = folder.EnumerateFiles("*", SearchOption.AllDirectories).Max(f => (DateTime?)f.LastWriteTimeUtc) ?? folder.LastWriteTimeUtc })
        : Results.Json(new { error = new { message = $"Theme {theme} of {store} not found." } }, statusCode: 404);
});

app.Run();

public partial class Program;
