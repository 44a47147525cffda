/*
 * Exercises the Azure file handler end to end against the shared fixture's file share, and checks
 * which IFileHandler the DataLoaderBlick registration resolves for a given configuration. Each
 * registration test builds its configuration in memory, runs the Blick's ConfigureServices on a
 * fresh container and resolves the handler. It then confirms where an upload landed by asking the
 * Azure and Samba handlers directly. A random tenant code keeps files apart between tests and
 * runs.
 */
using System.Text;
using Azure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using TELTATRO.ETL.DataLoader.Core.FileHandling;
using TELTATRO.ETL.DataLoader.UI.Components;
using TELTATRO.ETL.DataLoader.UI.Components.Infrastructure;
using Xunit;

namespace TELTATRO.ETL.DataLoader.Tests.Storage;

/// <summary>
/// The Azure handler against the Azure Files stand-in, and the store the Blick's registration picks.
/// </summary>
[Collection(nameof(Servers))]
public class AzureAndChoiceTests
{
    private readonly Servers _servers;
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own tenant folder, for
    /// example "T" followed by the first eight hex digits of a new GUID.
    /// </summary>
    private readonly string _tenant = "T" + Guid.NewGuid().ToString("N")[..8];

    public AzureAndChoiceTests(Servers servers)
    {
        _servers = servers;
    }

    [Fact]
    public async Task UploadDropsNearEmptyLinesAndRenameMovesTheFile()
    {
        var handler = _servers.Files;
        Assert.False(await handler.FileExists(_tenant, "a.csv"));

        // The expected text shows that the blank line, the comma-only ",,," and the short lines
        // "a," and "x" are dropped while "ab," stays, that lines are rejoined with
        // Environment.NewLine, and that the non-ASCII characters survive the round trip.
        await handler.UploadToProvider(_tenant, "a.csv", new MemoryStream(Encoding.UTF8.GetBytes("h1,h2\n\n,,,\na,\nx\nab,\n1,2\nKöln,é\n")));
        Assert.True(await handler.FileExists(_tenant, "a.csv"));
        Assert.Equal(string.Join(Environment.NewLine, "h1,h2", "ab,", "1,2", "Köln,é"), await Read(handler, "a.csv"));

        // An empty folder argument renames the file directly under the tenant's folder.
        await handler.RenameFile(_tenant, "", "a.csv", "a-1.csv");
        Assert.False(await handler.FileExists(_tenant, "a.csv"));
        Assert.StartsWith("h1,h2", await Read(handler, "a-1.csv"));
        // The Azure handler reports a missing file with the Azure SDK's RequestFailedException,
        // not with a file-system exception.
        await Assert.ThrowsAsync<RequestFailedException>(() => handler.DownloadFromProvider(_tenant, "a.csv"));
    }

    [Fact]
    public async Task RegistrationStoresOnSambaWhenTheSectionIsCompleteElseOnAzure()
    {
        var smb = SmbFileHandlerTests.Settings();
        // All five SMBFileShare keys are set, which is the complete section that makes the
        // registration pick Samba.
        var onSamba = Registered(new Dictionary<string, string>
        {
            ["DataLoaderBlick:SMBFileShare:Share"] = smb.Share,
            ["DataLoaderBlick:SMBFileShare:Username"] = smb.Username,
            ["DataLoaderBlick:SMBFileShare:Password"] = smb.Password,
            ["DataLoaderBlick:SMBFileShare:EnvironmentFolder"] = smb.EnvironmentFolder,
            ["DataLoaderBlick:SMBFileShare:FolderName"] = smb.FolderName
        });
        await onSamba.UploadNewToProvider(_tenant, "s.csv", new MemoryStream(Encoding.UTF8.GetBytes("a,b")));
        // The file is looked up through a separately built SMB handler, so the check does not
        // depend on the registered instance.
        Assert.True(await new SMBFileHandler(smb, null).FileExists(_tenant, "s.csv"));

        // With no SMBFileShare section only the Azure keys remain, and the registration falls back
        // to the Azure handler.
        var onAzure = Registered(new Dictionary<string, string>
        {
            ["DataLoaderBlick:AzureStorageFileSharesConnectionString"] = _servers.ConnectionString,
            ["DataLoaderBlick:AzureStorageFileSharesFolderName"] = Servers.ShareName
        });
        Assert.IsType<AzureFileStorageFileHandler>(onAzure);
        await onAzure.UploadNewToProvider(_tenant, "z.csv", new MemoryStream(Encoding.UTF8.GetBytes("a,b")));
        Assert.True(await _servers.Files.FileExists(_tenant, "z.csv"));
        // The same tenant on Samba has no z.csv, so the Azure registration did not also write to
        // the share.
        Assert.False(await new SMBFileHandler(smb, null).FileExists(_tenant, "z.csv"));
    }

    /// <summary>
    /// Each call builds its own container, so the two registrations in the test never share a
    /// handler instance.
    /// </summary>
    private static IFileHandler Registered(Dictionary<string, string> settings)
    {
        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings).Build());
        new DataLoaderBlick().ConfigureServices(services);
        return services.BuildServiceProvider().GetRequiredService<IFileHandler>();
    }

    private async Task<string> Read(IFileHandler handler, string name)
    {
        // Disposing the reader also disposes the downloaded stream, and StreamReader decodes UTF-8
        // by default, which the "Köln,é" comparison relies on.
        using var reader = new StreamReader(await handler.DownloadFromProvider(_tenant, name));
        return await reader.ReadToEndAsync();
    }
}
