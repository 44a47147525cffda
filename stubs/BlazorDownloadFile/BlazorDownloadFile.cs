// Stand-in for the BlazorDownloadFile package: replaces its download service and its registration with a
// service that hands the bytes to this library's own script.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;

namespace BlazorDownloadFile;

/// <summary>Saves bytes in the browser as a file download.</summary>
public interface IBlazorDownloadFileService
{
    /// <summary>Has the browser save <paramref name="bytes"/> under <paramref name="fileName"/>.</summary>
    ValueTask DownloadFile(string fileName, byte[] bytes, string contentType);
}

/// <summary>Registers <see cref="IBlazorDownloadFileService"/>.</summary>
public static class BlazorDownloadFileExtensions
{
    /// <summary>Adds the download service, one per circuit (scoped).</summary>
    public static IServiceCollection AddBlazorDownloadFile(this IServiceCollection services) =>
        services.AddScoped<IBlazorDownloadFileService, BlazorDownloadFileService>();
}

/// <summary>Imports the library's script module once and calls its downloadFile function.</summary>
internal sealed class BlazorDownloadFileService : IBlazorDownloadFileService
{
    internal const string ScriptPath = "./_content/BlazorDownloadFile/blazorDownloadFile.js";

    private readonly IJSRuntime _jsRuntime;
    private Task<IJSObjectReference> _module;

    public BlazorDownloadFileService(IJSRuntime jsRuntime) => _jsRuntime = jsRuntime;

    public async ValueTask DownloadFile(string fileName, byte[] bytes, string contentType)
    {
        _module ??= _jsRuntime.InvokeAsync<IJSObjectReference>("import", ScriptPath).AsTask();
        var module = await _module;
        // A byte array reaches the script as a Uint8Array.
        await module.InvokeVoidAsync("downloadFile", fileName, bytes ?? Array.Empty<byte>(), contentType);
    }
}
