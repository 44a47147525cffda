using System;
using System.Linq;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.Core.Configuration;

namespace TELTATRO.ETL.DataLoader.Core.FileHandling;

/// <summary>
/// Chooses the IFileHandler for storing a loader's input files: the Azure file share, or, when the
/// SMBFileShare configuration section has been completed, the SMB file share.
/// </summary>
public static class FileHandlerChoice
{
    /// <summary>
    /// A missing or empty section keeps the Azure handler. A partly filled section throws rather
    /// than falling back. The Azure factory is called only on that branch.
    /// </summary>
    public static IFileHandler Choose(SMBFileShareConfiguration smbFileShare,
        Func<IFileHandler> azureFileHandler, IErrorLogger errorLogger)
    {
        if (azureFileHandler == null)
        {
            throw new ArgumentNullException(nameof(azureFileHandler));
        }

        if (smbFileShare == null || smbFileShare.IsEmpty)
        {
            return azureFileHandler();
        }

        if (!smbFileShare.IsComplete)
        {
            throw new InvalidOperationException(
                $"The {SMBFileShareConfiguration.SectionName} settings are incomplete " +
                $"(missing: {string.Join(", ", smbFileShare.MissingSettings())}). Complete them, or remove " +
                "the section to keep files on the Azure file share.");
        }

        // The log names the share and folders but none of the credentials.
        errorLogger?.AddToSystemLog(
            $"Loader files are kept on SMB share '{smbFileShare.Share}' in folder '{smbFileShare.EnvironmentFolder}\\{smbFileShare.FolderName}'.",
            LogMetaData.None);

        return new SMBFileHandler(smbFileShare, errorLogger);
    }
}
