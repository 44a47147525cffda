using TELTATRO.ETL.DataLoader.Core.Configuration;
using TELTATRO.ETL.DataLoader.Core.Domain.Model;
using TELTATRO.ETL.DataLoader.Core.FileHandling;

namespace TELTATRO.ETL.DataLoader.UI.Components.Configuration;

/// <summary>
/// The Blick's settings, bound from the "DataLoaderBlick" configuration section.
/// </summary>
public class DataLoaderBlickConfiguration : IETLDataLoaderUIConfiguration
{
    public const string SectionName = "DataLoaderBlick";

    public string TenantCode { get; set; }
    public IList<JobNameForSelection> AvailableJobs { get; set; } = new List<JobNameForSelection>();
    public string AllowedExtensions { get; set; }

    /// <summary>
    /// In bytes; the upload screen's own default of 500 KB unless set.
    /// </summary>
    public long MaxAllowedFileSize { get; set; } = 500 * 1024;

    public string StatusReportURL { get; set; }
    public string JobRunReportURL { get; set; }
    public string OutputFileDownloadBaseURL { get; set; }
    public int TimerIntervalInSeconds { get; set; }

    /// <summary>
    /// The templates are fetched from this address plus their name, so it ends with "/".
    /// </summary>
    public string TemplateDownloadBaseURL { get; set; }

    public string SyncfusionLicenseKey { get; set; }
    public string AzureStorageFileSharesConnectionString { get; set; }
    public string AzureStorageFileSharesFolderName { get; set; }

    /// <summary>
    /// Complete it to keep the loader's files on an SMB share instead of the Azure file share.
    /// </summary>
    public SMBFileShareConfiguration SMBFileShare { get; set; } = new();

    /// <summary>
    /// Where uploaded files are enqueued for processing; without it uploads cannot be enqueued.
    /// </summary>
    public string MessageBusURL { get; set; }
}
