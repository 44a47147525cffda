/*
 * Stores, reads, checks and renames tenant files on an SMB share. Each public method first turns
 * the tenant code and file path into a share path through RequireSharePath and SharePathFor. Those
 * reject empty input and any name segment that cannot be used. The blocking share work then goes
 * to OnShare, which opens a fresh SMBShareSession from the client factory on a thread-pool thread
 * and disposes it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using SMBLibrary.Client;

namespace TELTATRO.ETL.DataLoader.Core.FileHandling;

/// <summary>
/// IFileHandler over a file share reached over SMB2.
///
/// Files are stored under
/// [SMBFileShare]EnvironmentFolder\[SMBFileShare]FolderName\TenantCode\&lt;filePath&gt;.
/// Every operation opens and closes its own connection: there is no pool to manage and nothing is cached.
/// </summary>
public sealed class SMBFileHandler : IFileHandler
{
    // Characters that cannot take part in a Windows file name.
    private const string InvalidNameCharacters = ":*?\"<>|";

    private readonly SMBFileShareConfiguration _configuration;
    private readonly IErrorLogger _errorLogger;
    private readonly Func<ISMBClient> _clientFactory;

    /// <summary>
    /// The default factory builds an SMB2Client whose timeout is the effective connect timeout in
    /// milliseconds, e.g. 10000 with the ten-second default.
    /// </summary>
    public SMBFileHandler(SMBFileShareConfiguration configuration, IErrorLogger errorLogger)
        : this(configuration, errorLogger,
            () => new SMB2Client((int)configuration.EffectiveConnectTimeout.TotalMilliseconds))
    {
    }

    internal SMBFileHandler(SMBFileShareConfiguration configuration, IErrorLogger errorLogger,
        Func<ISMBClient> clientFactory)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        // Checked here so later path building can rely on FolderName being a safe folder name and
        // EnvironmentFolder being empty or safe.
        if (!configuration.IsComplete)
        {
            throw new ArgumentException(
                "The SMB file share settings are incomplete: " + string.Join(", ", configuration.MissingSettings()) + ".",
                nameof(configuration));
        }

        // May be null; every log call below uses the null-conditional operator.
        _errorLogger = errorLogger;
        _clientFactory = clientFactory;
    }

    public Task<string> UploadToProvider(string tenantCode, string filePath, Stream fileContent)
    {
        return Upload(tenantCode, filePath, fileContent, true);
    }

    public Task<string> UploadNewToProvider(string tenantCode, string filePath, Stream fileContent)
    {
        // Same as UploadToProvider except that the session's WriteFile gets replaceExisting false.
        return Upload(tenantCode, filePath, fileContent, false);
    }

    private async Task<string> Upload(string tenantCode, string filePath, Stream fileContent,
        bool replaceExisting)
    {
        if (fileContent == null)
        {
            throw new ArgumentNullException(nameof(fileContent));
        }

        var path = RequireSharePath(tenantCode, filePath);

        // The whole content is read into memory before any connection opens, so the stream is not
        // touched inside the share session; a seekable stream is rewound first, a non-seekable one
        // is copied from its current position.
        using var buffer = new MemoryStream();
        if (fileContent.CanSeek)
        {
            fileContent.Seek(0, SeekOrigin.Begin);
        }

        await fileContent.CopyToAsync(buffer);
        var bytes = buffer.ToArray();

        await OnShare(session =>
        {
            // The parent folder is the path up to its last backslash, e.g. Prod\Loader\T1\in for
            // Prod\Loader\T1\in\a.csv; there is always one because the path holds
            // FolderName\tenant\segment.
            session.EnsureFolder(path[..path.LastIndexOf('\\')]);
            session.WriteFile(path, bytes, replaceExisting);
            return true;
        });

        _errorLogger?.AddToSystemLog($"File '{filePath}' stored on the SMB share for tenant '{tenantCode}'.",
            LogMetaData.Create(tenantCode, filePath));
        // Returns the full share path, not the caller's filePath.
        return path;
    }

    public async Task<Stream> DownloadFromProvider(string tenantCode, string filePath)
    {
        var path = RequireSharePath(tenantCode, filePath);
        var bytes = await OnShare(session => session.ReadFile(path));
        // ReadFile gives null for a file it cannot find, which becomes a FileNotFoundException
        // here.
        if (bytes == null)
        {
            throw new FileNotFoundException($"File '{filePath}' is not on the SMB share for tenant '{tenantCode}'.", filePath);
        }

        return new MemoryStream(bytes, writable: false);
    }

    public Task<bool> FileExists(string tenantCode, string filePath)
    {
        var path = RequireSharePath(tenantCode, filePath);
        return OnShare(session => session.FileExists(path));
    }

    public async Task RenameFile(string tenantCode, string pathToFile, string oldFileName, string newFileName)
    {
        if (string.IsNullOrEmpty(oldFileName))
        {
            throw new ArgumentNullException(nameof(oldFileName));
        }

        if (string.IsNullOrEmpty(newFileName))
        {
            throw new ArgumentNullException(nameof(newFileName));
        }

        // Both names go through the same joining and checks, so a name holding a separator adds
        // folder levels that are each checked.
        var oldPath = RequireSharePath(tenantCode, JoinPath(pathToFile, oldFileName));
        var newPath = RequireSharePath(tenantCode, JoinPath(pathToFile, newFileName));
        await OnShare(session =>
        {
            session.RenameFile(oldPath, newPath);
            return true;
        });
    }

    /// <summary>
    /// The share path for a tenant's file, or null when the parts cannot take part in a Windows path.
    /// The tenant code must be a safe folder name, and every part of the file's path is checked so that
    /// none of them reads as a relative path or carries a character Windows does not allow.
    /// </summary>
    internal string SharePathFor(string tenantCode, string filePath)
    {
        if (!SMBFileShareConfiguration.IsSafeFolderName(tenantCode) || string.IsNullOrEmpty(filePath))
        {
            return null;
        }

        // Both separators split, so "in/a.csv" and "in\a.csv" give the same path; a leading,
        // trailing or doubled separator leaves an empty segment, which IsSafeSegment rejects.
        var segments = filePath.Split('/', '\\');
        if (segments.Any(segment => !IsSafeSegment(segment)))
        {
            return null;
        }

        // Example: EnvironmentFolder "Prod", FolderName "Loader", tenant "T1" and filePath
        // "in/a.csv" give "Prod\Loader\T1\in\a.csv"; with no EnvironmentFolder the result starts
        // at "Loader\".
        var environment = string.IsNullOrEmpty(_configuration.EnvironmentFolder) ? string.Empty : _configuration.EnvironmentFolder + "\\";
        return $"{environment}{_configuration.FolderName}\\{tenantCode}\\{string.Join("\\", segments)}";
    }

    private static bool IsSafeSegment(string segment)
    {
        // Rejects empty, "." and "..", a trailing dot or space such as "a.csv." or "a.csv ", and
        // any control or listed character.
        return segment.Length > 0
               && segment != "."
               && segment != ".."
               && !segment.EndsWith(".", StringComparison.Ordinal)
               && !segment.EndsWith(" ", StringComparison.Ordinal)
               && !segment.Any(c => char.IsControl(c) || InvalidNameCharacters.Contains(c));
    }

    private string RequireSharePath(string tenantCode, string filePath)
    {
        // Empty arguments raise ArgumentNullException; a present but unusable path raises
        // ArgumentException carrying guidance for the user.
        if (string.IsNullOrEmpty(tenantCode))
        {
            throw new ArgumentNullException(nameof(tenantCode));
        }

        if (string.IsNullOrEmpty(filePath))
        {
            throw new ArgumentNullException(nameof(filePath));
        }

        return SharePathFor(tenantCode, filePath)
               ?? throw new ArgumentException("The file name cannot be stored: rename the file without \\ / : * ? \" < > | or a leading or trailing dot or space, and upload it again.", nameof(filePath));
    }

    private static string JoinPath(string pathToFile, string fileName)
    {
        // Example: "in/" and "a.csv" give "in/a.csv"; an empty pathToFile gives the bare file
        // name.
        return string.IsNullOrEmpty(pathToFile) ? fileName : pathToFile.TrimEnd('/', '\\') + "/" + fileName;
    }

    private Task<T> OnShare<T>(Func<SMBShareSession, T> work)
    {
        // The protocol is blocking: the work is offloaded so the awaiting caller is not held up by it.
        return Task.Run(() =>
        {
            // The session is disposed whether work returns or throws; exceptions surface through
            // the returned task.
            using var session = SMBShareSession.Open(_clientFactory(), _configuration);
            return work(session);
        });
    }
}
