// Stand-in for the shop's file service, which can't be had here: it answers a store's theme files
// from the folder Files:Root, laid out store/theme/area/path, as TemplateRepository asks for them:
// GET files/{store}/{area}/{path}?theme=…; a missing file answers 404 {"error":{"message":…}}.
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

app.Run();

public partial class Program;
