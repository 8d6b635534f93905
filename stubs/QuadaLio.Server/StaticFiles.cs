// Stand-in backend for the QuadaLio client: uploads saved to the data folder and served back
// under /static on the static port.
using Microsoft.AspNetCore.StaticFiles;

namespace QuadaLio.Server;

public sealed record SavedFile(string Id, string Path, string Url, string Name, string MimeType, long Size);

public static class StaticFiles
{
    private static readonly FileExtensionContentTypeProvider Types = new();

    public static string Root(Store store) => System.IO.Path.Combine(store.Options.DataDirectory, "static");

    /// <summary>Saves the request's multipart "file" under /static/{folder}/.</summary>
    public static SavedFile Save(Store store, Call call, string folder)
    {
        var file = call.Form?.Files.GetFile("file") ?? call.Form?.Files.FirstOrDefault() ?? throw new ApiError("请选择文件");
        var extension = System.IO.Path.GetExtension(file.FileName);
        var id = store.NextId().ToString();
        var directory = System.IO.Path.Combine(Root(store), folder);
        Directory.CreateDirectory(directory);
        var name = id + "-" + Store.Secret()[..8] + extension;
        using (var target = File.Create(System.IO.Path.Combine(directory, name)))
            file.CopyTo(target);
        var path = $"/static/{folder}/{name}";
        Types.TryGetContentType(name, out var mime);
        return new SavedFile(id, path, store.Urls.Static + $"/{folder}/{name}", file.FileName, mime ?? file.ContentType ?? "application/octet-stream", file.Length);
    }

    public static async Task ServeAsync(HttpContext context, Store store)
    {
        var path = context.Request.Path.Value ?? "";
        if (!HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method)
            || !path.StartsWith("/static/", StringComparison.Ordinal) || path.Contains(".."))
        {
            context.Response.StatusCode = 404;
            return;
        }
        var file = System.IO.Path.Combine(Root(store), path["/static/".Length..].Replace('/', System.IO.Path.DirectorySeparatorChar));
        if (!File.Exists(file))
        {
            context.Response.StatusCode = 404;
            return;
        }
        context.Response.ContentType = Types.TryGetContentType(file, out var mime) ? mime : "application/octet-stream";
        await context.Response.SendFileAsync(file);
    }
}
