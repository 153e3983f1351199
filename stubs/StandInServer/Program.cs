// Stand-in for the two servers that the program talks to and that can't be reached from here: the
// forum's JSON API (what ZhengduPlugin sends and reads, at SettingsManager.ZhengduBaseUrl) and the
// program's own server (update files, version history, media upload and pledge reports, at
// SettingsManager.AppServerUrl). Both are played on one loopback port, default
// http://127.0.0.1:5080 (--urls to change it). State is kept in memory, seeded from seed.json.
using System.Collections.Concurrent;

namespace ForumGuangChang.Stubs;

public static class StandIn
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5080");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        var forum = ForumState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        var files = new ConcurrentDictionary<string, (byte[] Bytes, string ContentType)>();
        var pledges = new ConcurrentQueue<(string Type, string Action, string Agreed, DateTime Time)>();

        // The program's own server: the update files come from data/ as they are.
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, "data"))
        });

        app.MapPost("/upload", async (HttpRequest request) =>
        {
            if (!request.HasFormContentType)
                return Results.Json(new { error = "需要 multipart/form-data" }, statusCode: 400);
            var form = await request.ReadFormAsync();
            var kind = form["kind"].ToString();
            var file = form.Files["file"];
            if (kind is not ("audio" or "video" or "image"))
                return Results.Json(new { error = "不支持的类型：" + kind }, statusCode: 400);
            if (file == null || file.Length == 0)
                return Results.Json(new { error = "没有收到文件" }, statusCode: 400);
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var id = Guid.NewGuid().ToString("N");
            var name = Path.GetFileName(file.FileName);
            files[id] = (buffer.ToArray(), string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType);
            var url = $"{request.Scheme}://{request.Host}/files/{kind}/{id}/{Uri.EscapeDataString(name)}";
            return Results.Json(new { url });
        });

        app.MapGet("/files/{kind}/{id}/{name}", (string id) =>
            files.TryGetValue(id, out var f) ? Results.Bytes(f.Bytes, f.ContentType) : Results.NotFound());

        app.MapPost("/pledge", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            pledges.Enqueue((form["type"].ToString(), form["action"].ToString(), form["agreed"].ToString(), DateTime.Now));
            return Results.Json(new { recorded = pledges.Count });
        });

        // The forum's JSON API: every other path ending in .htm.
        app.MapMethods("/{endpoint}.htm", new[] { "GET", "POST" }, async (HttpRequest request, string endpoint) =>
        {
            var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
            string Param(string key) => form != null && form.TryGetValue(key, out var v) ? v.ToString() : request.Query[key].ToString();
            return forum.Handle(endpoint, Param);
        });

        return app;
    }
}
