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
    try
    {
        var parts = Segments(ctx.Features.Get<IHttpRequestFeature>().RawTarget.Split('?')[0]);
        var (path, share) = (Resolve(parts), parts.Length >= 2 ? Resolve(parts[..2]) : null);
        if (path == null || share == null) { await Fail(400, "InvalidResourceName", "The specified resource name contains invalid characters."); return; }
        string restype = req.Query["restype"], comp = req.Query["comp"];

        if (restype == "share")
        {
            var exists = Directory.Exists(share);
            if (method == "PUT" && exists) await Fail(409, "ShareAlreadyExists", "The specified share already exists.");
            else if (method == "PUT") { Directory.CreateDirectory(share); Props(new DirectoryInfo(share), 201); }
            else if (!exists) await Fail(404, "ShareNotFound", "The specified share does not exist.");
            else if (method == "DELETE") { Directory.Delete(share, true); res.StatusCode = 202; }
            else Props(new DirectoryInfo(share), 200);
            return;
        }
        if (!Directory.Exists(share)) { await Fail(404, "ShareNotFound", "The specified share does not exist."); return; }
        if (!Directory.Exists(Path.GetDirectoryName(path))) { await Fail(404, "ParentNotFound", "The specified parent path does not exist."); return; }

        if (restype == "directory")
        {
            var exists = Directory.Exists(path) && path != share;
            if (method == "PUT" && (exists || File.Exists(path))) await Fail(409, "ResourceAlreadyExists", "The specified resource already exists.");
            else if (method == "PUT") { Directory.CreateDirectory(path); Props(new DirectoryInfo(path), 201); }
            else if (!exists) await NotFound();
            else if (method != "DELETE") Props(new DirectoryInfo(path), 200);
            else if (Directory.EnumerateFileSystemEntries(path).Any()) await Fail(409, "DirectoryNotEmpty", "The specified directory is not empty.");
            else { Directory.Delete(path); res.StatusCode = 202; }
            return;
        }
        if (comp != null && comp != "range") { await Fail(400, "UnsupportedQueryParameter", $"comp={comp} is not supported by this stand-in."); return; }

        if (method == "PUT" && comp == null)
        {
            if (Directory.Exists(path)) { await Fail(409, "ResourceTypeMismatch", "The specified resource type does not match the type of the existing resource."); return; }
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
            if (req.Headers["x-ms-type"] != "file") { await Fail(400, "MissingRequiredHeader", "An HTTP header that's mandatory for this request is not specified."); return; }
            await using (var created = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                created.SetLength(long.Parse(req.Headers["x-ms-content-length"].ToString()));
            Props(new FileInfo(path), 201);
            return;
        }

        var file = new FileInfo(path);
        if (!file.Exists) { await NotFound(); return; }
        var range = ParseRange(req.Headers["x-ms-range"].FirstOrDefault() ?? req.Headers.Range.FirstOrDefault());
        if (method == "PUT")
        {
            // Put Range: the file keeps the size it was created with; writes past it are refused.
            if (range?.End == null) { await Fail(400, "MissingRequiredHeader", "The x-ms-range header is required."); return; }
            var (start, length) = (range.Value.Start, range.Value.End.Value - range.Value.Start + 1);
            if (length <= 0 || start + length > file.Length) { await InvalidRange(); return; }
            var bytes = new MemoryStream();
            if (string.Equals(req.Headers["x-ms-write"], "clear", StringComparison.OrdinalIgnoreCase)) bytes.SetLength(length);
            else await req.Body.CopyToAsync(bytes);
            if (bytes.Length != length) { await Fail(400, "InvalidHeaderValue", "The range size does not match the body length."); return; }
            await using (var stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                stream.Position = start;
                bytes.WriteTo(stream);
            }
            Props(new FileInfo(path), 201);
            return;
        }
        if (method == "DELETE") { file.Delete(); res.StatusCode = 202; return; }
        if (method != "GET" && method != "HEAD") { await Fail(405, "UnsupportedHttpVerb", "The resource doesn't support the specified HTTP verb."); return; }

        long from = 0, to = file.Length - 1;
        if (range != null)
        {
            if (range.Value.Start >= file.Length) { await InvalidRange(); return; }
            (from, to) = (range.Value.Start, Math.Min(range.Value.End ?? to, to));
            res.Headers.ContentRange = $"bytes {from}-{to}/{file.Length}";
        }
        Props(file, range == null ? 200 : 206);
        res.Headers["x-ms-type"] = "File";
        res.Headers.AcceptRanges = "bytes";
        res.ContentType = "application/octet-stream";
        res.ContentLength = to - from + 1;
        if (method == "GET" && to >= from) await res.SendFileAsync(path, from, to - from + 1);
    }
    catch (Exception exception) when (exception is FormatException or OverflowException or UriFormatException)
    {
        await Fail(400, "InvalidHeaderValue", "The value for one of the HTTP headers is not in the correct format.");
    }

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
    Task InvalidRange() => Fail(416, "InvalidRange", "The range specified is invalid for the current size of the resource.");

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

static (long Start, long? End)? ParseRange(string value)
{
    if (string.IsNullOrEmpty(value)) return null;
    if (!value.StartsWith("bytes=", StringComparison.Ordinal)) throw new FormatException();
    var bounds = value[6..].Split('-');
    return (long.Parse(bounds[0]), bounds.Length > 1 && bounds[1] != "" ? long.Parse(bounds[1]) : null);
}
