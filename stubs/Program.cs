// Stands in for the installer's project server, which can't be had here.
// GET /get-project/{id} answers from projects.json; /files/ serves the files of files/.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;

WebApplication app = WebApplication.Create(args);
string root = app.Environment.ContentRootPath;

app.MapGet("/get-project/{id}", (string id) =>
{
    string json = File.ReadAllText(Path.Combine(root, "projects.json"));
    Dictionary<string, JsonElement> projects = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json);
    if (projects.TryGetValue(id, out JsonElement project))
        return Results.Json(new { success = true, project });
    return Results.Json(new { success = false });
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(root, "files")),
    RequestPath = "/files"
});

app.Run("http://127.0.0.1:5080");
