using System.IO;
using System.Threading.Tasks;

namespace TELTATRO.ETL.DataLoader.Core.FileHandling;

public interface IFileHandler
{
    /// <summary>
    /// Returns where the file was stored; the SMB handler returns the path within the share.
    /// </summary>
    Task<string> UploadToProvider(string tenantCode, string filePath, Stream fileContent);

    /// <summary>
    /// Stores a newly generated file. By default this is the same as <see cref="UploadToProvider"/>.
    /// </summary>
    Task<string> UploadNewToProvider(string tenantCode, string filePath, Stream fileContent)
        => UploadToProvider(tenantCode, filePath, fileContent);

    Task<Stream> DownloadFromProvider(string tenantCode, string filePath);

    Task<bool> FileExists(string tenantCode, string filePath);

    /// <summary>
    /// pathToFile is the folder and both names are file names within it.
    /// </summary>
    Task RenameFile(string tenantCode, string pathToFile, string oldFileName, string newFileName);
}
