// Stand-in for Azure Files (a storage account's file shares), which no emulator serves: keeps shares,
// directories and files under a local folder, RootFolder/{account}/{share}/..., and answers what
// Azure.Storage.Files.Shares sends for AzureFileStorageFileHandler. No signature checking.
// Settings (appsettings.json, environment or --Name value): RootFolder (default <temp>/AzureFileShareService)
// and Port (default 10003, on 127.0.0.1; ignored when --urls is given):
//   dotnet run --project stubs/AzureFileShareService -- --urls http://127.0.0.1:10003
// Connection string: ...;FileEndpoint=http://127.0.0.1:10003/devstoreaccount1
using Microsoft.AspNetCore.Http.Features;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"]))
    builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["Port"] ?? "10003"}");
var app = builder.Build();
var configuredRoot = app.Configuration["RootFolder"];
var root = Path.GetFullPath(string.IsNullOrEmpty(configuredRoot) ? Path.Combine(Path.GetTempPath(), "AzureFileShareService") : configuredRoot);
Directory.CreateDirectory(root);
app.Logger.LogInformation("Azure Files stand-in serving {Root}", root);

app.Run(async ctx =>
{
    var (req, res) = (ctx.Request, ctx.Response);
    var method = req.Method;
    res.Headers["x-ms-request-id"] = Guid.NewGuid().ToString();
    res.Headers["x-ms-version"] = req.Headers["x-ms-version"].FirstOrDefault() ?? "2025-11-05";
    var parts = Segments(ctx.Features.Get<IHttpRequestFeature>().RawTarget.Split('?')[0]);
    var (path, share) = (Resolve(parts), parts.Length >= 2 ? Resolve(parts[..2]) : null);
    if (path == null || share == null) { await Fail(400, "InvalidResourceName", "The specified resource name contains invalid characters."); return; }
    string restype = req.Query["restype"];

    // Create Share: the handler only creates shares when missing.
    if (restype == "share")
    {
        if (Directory.Exists(share)) await Fail(409, "ShareAlreadyExists", "The specified share already exists.");
        else { Directory.CreateDirectory(share); Props(new DirectoryInfo(share), 201); }
        return;
    }
    if (!Directory.Exists(share)) { await Fail(404, "ShareNotFound", "The specified share does not exist."); return; }
    if (!Directory.Exists(Path.GetDirectoryName(path))) { await Fail(404, "ParentNotFound", "The specified parent path does not exist."); return; }

    // Create Directory: likewise only when missing.
    if (restype == "directory")
    {
        if (Directory.Exists(path) || File.Exists(path)) await Fail(409, "ResourceAlreadyExists", "The specified resource already exists.");
        else { Directory.CreateDirectory(path); Props(new DirectoryInfo(path), 201); }
        return;
    }

    if (method == "PUT" && req.Query["comp"] != "range")
    {
        if (req.Headers.TryGetValue("x-ms-copy-source", out var copySource))
        {
            // Copies finish at once, so the answer already says "success".
            var source = Resolve(Segments(new Uri(copySource.ToString()).AbsolutePath));
            if (source == null || !File.Exists(source)) { await Fail(404, "CannotVerifyCopySource", "The specified resource does not exist."); return; }
            File.Copy(source, path, true);
            res.Headers["x-ms-copy-id"] = Guid.NewGuid().ToString();
            res.Headers["x-ms-copy-status"] = "success";
            Props(new FileInfo(path), 202);
            return;
        }
        await using (var created = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            created.SetLength(long.Parse(req.Headers["x-ms-content-length"].ToString()));
        Props(new FileInfo(path), 201);
        return;
    }

    var file = new FileInfo(path);
    if (!file.Exists) { await NotFound(); return; }
    if (method == "PUT")
    {
        // Put Range ("bytes=start-end"): the file keeps the size it was created with; writes past it are refused.
        var bounds = req.Headers["x-ms-range"].ToString()["bytes=".Length..].Split('-').Select(long.Parse).ToArray();
        var bytes = new MemoryStream();
        await req.Body.CopyToAsync(bytes);
        if (bounds[0] + bytes.Length > file.Length) { await Fail(416, "InvalidRange", "The range specified is invalid for the current size of the resource."); return; }
        await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
        {
            stream.Position = bounds[0];
            bytes.WriteTo(stream);
        }
        Props(new FileInfo(path), 201);
        return;
    }
    if (method == "DELETE") { file.Delete(); res.StatusCode = 202; return; }

    // Get File (download) and Get File Properties (HEAD, for exists).
    Props(file, 200);
    res.Headers["x-ms-type"] = "File";
    res.ContentType = "application/octet-stream";
    res.ContentLength = file.Length;
    if (method == "GET") await res.SendFileAsync(path);

    // Status plus the headers the SDK reads into its result models (it takes defaults for missing ones).
    void Props(FileSystemInfo info, int status)
    {
        info.Refresh();
        res.StatusCode = status;
        res.Headers.ETag = $"\"0x{info.LastWriteTimeUtc.Ticks:X}\"";
        res.Headers.LastModified = info.LastWriteTimeUtc.ToString("R");
        res.Headers["x-ms-server-encrypted"] = res.Headers["x-ms-request-server-encrypted"] = "false";
        res.Headers["x-ms-file-attributes"] = info is DirectoryInfo ? "Directory" : "Archive";
        res.Headers["x-ms-file-creation-time"] = info.CreationTimeUtc.ToString("o");
        res.Headers["x-ms-file-last-write-time"] = res.Headers["x-ms-file-change-time"] = info.LastWriteTimeUtc.ToString("o");
    }

    Task NotFound() => Fail(404, "ResourceNotFound", "The specified resource does not exist.");

    async Task Fail(int status, string code, string message)
    {
        res.StatusCode = status;
        res.Headers["x-ms-error-code"] = code;
        if (method == "HEAD") return;
        res.ContentType = "application/xml";
        await res.WriteAsync($"<?xml version=\"1.0\" encoding=\"utf-8\"?><Error><Code>{code}</Code><Message>{message}</Message></Error>");
    }
});

app.Run();

string[] Segments(string rawPath) => rawPath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();

// Maps URL segments to a path under the root; null for anything that could leave it.
string Resolve(string[] segments)
{
    if (segments.Length == 0 || segments.Any(s => s is "." or ".." || s.IndexOfAny(['/', '\\', '\0']) >= 0)) return null;
    var full = Path.GetFullPath(Path.Combine([root, .. segments]));
    return full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
}

