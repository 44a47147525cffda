using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.ETL.DataLoader.UI.Components.Configuration;
using TELTATRO.ETL.DataLoader.UI.Components.Infrastructure;
using Xunit;

namespace TELTATRO.ETL.DataLoader.Tests;

/// <summary>
/// Starts the Azure Files stand-in (over a fresh temp folder), the loader service and the shell as child processes
/// on free ports; kills them on dispose. Out of process because SimpleContainer is static.
/// </summary>
public sealed class Servers : IDisposable
{
    /// <summary>The share (folder name setting) the loader keeps its files in.</summary>
    public const string ShareName = "dataloader";
    private readonly List<Process> _processes = new();
    private readonly StringBuilder _output = new();
    private readonly string _rootFolder = Path.Combine(Path.GetTempPath(), "loader-tests-" + Guid.NewGuid().ToString("N"));

    public Servers()
    {
        var azureUrl = $"http://127.0.0.1:{FreePort()}";
        LoaderUrl = $"http://127.0.0.1:{FreePort()}";
        ShellUrl = $"http://127.0.0.1:{FreePort()}";
        ConnectionString = $"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey=dGVzdHM=;FileEndpoint={azureUrl}/devstoreaccount1";
        Start("AzureFileShareService", azureUrl, $"--RootFolder={_rootFolder}");
        Start("LoaderService", LoaderUrl, $"--DataLoaderBlick:AzureStorageFileSharesConnectionString={ConnectionString}",
            $"--DataLoaderBlick:AzureStorageFileSharesFolderName={ShareName}");
        WaitUntilAnswering(azureUrl);
        Start("Shell", ShellUrl);
        WaitUntilAnswering(LoaderUrl + "/status/T1");
        WaitUntilAnswering(ShellUrl);
        var settings = new DataLoaderBlickConfiguration { AzureStorageFileSharesConnectionString = ConnectionString, AzureStorageFileSharesFolderName = ShareName };
        Files = new AzureFileStorageFileHandler(settings, new ConsoleErrorLogger());
    }

    public string LoaderUrl { get; }

    /// <summary>The shell, which serves the Blick's static files such as its templates.</summary>
    public string ShellUrl { get; }

    /// <summary>The connection string of the Azure Files stand-in.</summary>
    public string ConnectionString { get; }

    /// <summary>The loader's file store, the same share the service uses.</summary>
    public AzureFileStorageFileHandler Files { get; }

    public HttpClient Http { get; } = new();

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            try { process.Kill(entireProcessTree: true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        }

        try { Directory.Delete(_rootFolder, recursive: true); } catch (IOException) { }
    }

    // Runs the stand-in built beside the tests (same configuration and framework folders).
    private void Start(string project, string url, params string[] settings)
    {
        var testsDir = AppContext.BaseDirectory;
        var outputDir = Path.GetFullPath(Path.Combine(testsDir, "../../../../../stubs", project, Path.GetRelativePath(Path.GetFullPath(Path.Combine(testsDir, "../../..")), testsDir)));
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = outputDir, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { project + ".dll", "--urls", url }.Concat(settings)) start.ArgumentList.Add(arg);
        var process = Process.Start(start);
        process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    private void WaitUntilAnswering(string url)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < deadline && !_processes.Any(p => p.HasExited); Thread.Sleep(200))
        {
            try { Http.GetAsync(url).GetAwaiter().GetResult().Dispose(); return; } catch (HttpRequestException) { }
        }

        Dispose();
        lock (_output) throw new InvalidOperationException($"{url} did not answer:\n{_output}");
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

[CollectionDefinition(nameof(Servers))]
public class ServersCollection : ICollectionFixture<Servers>
{
}
