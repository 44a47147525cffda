/*
 * Runs the Samba handler against a live share on localhost, covering store, refused re-store,
 * overwrite, download, rename, name checks and a failed sign-in. Settings builds the share
 * configuration from environment variables with fallbacks, and AzureAndChoiceTests reuses it to
 * check where the registration stored files.
 */
using System.Text;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.ETL.DataLoader.Core.FileHandling;
using Xunit;

namespace TELTATRO.ETL.DataLoader.Tests.Storage;

/// <summary>
/// Runs against the Samba share that stubs/samba.sh starts (.ci/run starts it before the tests).
/// </summary>
public class SmbFileHandlerTests
{
    /// <summary>
    /// This is a fresh value for each test instance, so every test writes under its own tenant
    /// folder.
    /// </summary>
    private readonly string _tenant = "T" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// A non-null password replaces the configured one, and the wrong-password test relies on this.
    /// </summary>
    internal static SMBFileShareConfiguration Settings(string password = null) => new()
    {
        Share = @"\\localhost\" + (Environment.GetEnvironmentVariable("SMB_SHARE") ?? "loader"),
        Username = Environment.GetEnvironmentVariable("SMB_USER") ?? "loader",
        Password = password ?? Environment.GetEnvironmentVariable("SMB_PASSWORD") ?? "Loader-Pass-1",
        EnvironmentFolder = "Test",
        FolderName = "Loader"
    };

    [Fact]
    public async Task StoresReadsAndRenamesOnTheShare()
    {
        var handler = new SMBFileHandler(Settings(), new ConsoleErrorLogger());
        var bytes = Encoding.UTF8.GetBytes("a,b\n1,2\n");

        Assert.False(await handler.FileExists(_tenant, "in/a.csv"));
        // The returned path is relative to the share: EnvironmentFolder, FolderName, the tenant,
        // then the file name, with its forward slash turned into a backslash.
        Assert.Equal($@"Test\Loader\{_tenant}\in\a.csv", await handler.UploadNewToProvider(_tenant, "in/a.csv", new MemoryStream(bytes)));
        Assert.True(await handler.FileExists(_tenant, "in/a.csv"));
        // UploadNewToProvider refuses an existing name with IOException, while UploadToProvider on
        // the next line overwrites the file.
        await Assert.ThrowsAsync<IOException>(() => handler.UploadNewToProvider(_tenant, "in/a.csv", new MemoryStream(bytes)));
        await handler.UploadToProvider(_tenant, "in/a.csv", new MemoryStream(bytes));

        using (var stored = new MemoryStream())
        {
            await (await handler.DownloadFromProvider(_tenant, "in/a.csv")).CopyToAsync(stored);
            // Unlike with the Azure handler, the bytes come back unchanged, including the final
            // newline.
            Assert.Equal(bytes, stored.ToArray());
        }

        // The folder is passed apart from the names, so only the file name changes inside "in".
        await handler.RenameFile(_tenant, "in", "a.csv", "a-1.csv");
        Assert.False(await handler.FileExists(_tenant, "in/a.csv"));
        Assert.True(await handler.FileExists(_tenant, "in/a-1.csv"));
        await Assert.ThrowsAsync<FileNotFoundException>(() => handler.DownloadFromProvider(_tenant, "in/a.csv"));
    }

    [Fact]
    public async Task RefusesBadNamesBeforeConnectingAndWrongPasswords()
    {
        var unreachable = Settings();
        unreachable.Share = @"\\host.invalid\loader";
        // host.invalid can never resolve, so getting the name error instead of a connection error
        // shows that the '?' check runs before any connection is attempted.
        var error = await Assert.ThrowsAsync<ArgumentException>(() => new SMBFileHandler(unreachable, null).FileExists(_tenant, "a?.csv"));
        Assert.StartsWith("The file name cannot be stored", error.Message);

        var signIn = await Assert.ThrowsAsync<IOException>(() => new SMBFileHandler(Settings("wrong"), null).FileExists(_tenant, "a.csv"));
        // The expected user 'loader' matches Settings only while SMB_USER is unset or set to
        // loader.
        Assert.Contains("Signing in to localhost as 'loader' failed", signIn.Message);
    }
}
