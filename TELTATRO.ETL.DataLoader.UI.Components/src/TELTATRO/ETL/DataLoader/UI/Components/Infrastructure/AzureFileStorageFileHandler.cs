/*
 * Stores, reads, checks and renames files in an Azure file share, with one directory per tenant
 * code inside a share whose name and connection string come from configuration. Each method builds
 * its own ShareClient, so no client state is shared between calls. An upload is filtered before it
 * is written: the text is read as UTF-8 lines, near-empty lines are dropped, and the rest is
 * joined again and sent. A rename is a server-side copy followed by a delete, and any failure is
 * logged and rethrown.
 */
using System.Text;
using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.DataLoader.Core.Configuration;
using TELTATRO.ETL.DataLoader.Core.FileHandling;

namespace TELTATRO.ETL.DataLoader.UI.Components.Infrastructure;

public class AzureFileStorageFileHandler : IFileHandler
{
	private readonly IETLDataLoaderUIConfiguration _etlDataLoaderUIConfiguration;
	private readonly IErrorLogger _errorLogger;

	public AzureFileStorageFileHandler(IETLDataLoaderUIConfiguration etlDataLoaderUIConfiguration, IErrorLogger errorLogger)
	{
		_etlDataLoaderUIConfiguration = etlDataLoaderUIConfiguration;
		_errorLogger = errorLogger;
	}
	
	/// <summary>
	/// Returns the uploaded file's absolute URI. fileContent must be seekable, since its Length is
	/// read and it is rewound. It is closed on return, because disposing the StreamReader closes
	/// the stream it wraps.
	/// </summary>
	public async Task<string> UploadToProvider(string tenantCode, string filePath, Stream fileContent)
	{
		if (string.IsNullOrEmpty(tenantCode)) throw new ArgumentNullException(nameof(tenantCode));
		if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException(nameof(filePath));

		var share = new ShareClient(_etlDataLoaderUIConfiguration.AzureStorageFileSharesConnectionString,
			_etlDataLoaderUIConfiguration.AzureStorageFileSharesFolderName);
        
		// Missing shares and tenant directories are created, so a new tenant's first upload needs
		// no setup.
		await share.CreateIfNotExistsAsync();
		var directory = share.GetDirectoryClient(tenantCode);
		await directory.CreateIfNotExistsAsync();
		var fileClient = directory.GetFileClient(filePath);
		var fileSize = fileContent.Length;

		await fileClient.CreateAsync(fileSize);

		fileContent.Seek(0, SeekOrigin.Begin);
		
		using var reader = new StreamReader(fileContent, Encoding.UTF8);
		var lines = new List<string>();
		
		while (reader.Peek() >= 0)
		{
			string line = await reader.ReadLineAsync();
			
			if (line == null) break;
			
			// A line is kept only if more than one character remains after its commas are removed.
			// ",,," becomes "" and "x," becomes "x", so both are dropped, while "a,b" becomes "ab"
			// and is kept.
			if (line.Replace(",", "").Length > 1) lines.Add(line);
		}
		
		reader.Close();
		
		// Joined with the host's newline, with none after the last line.
		var fileContentResolved = string.Join(Environment.NewLine, lines);

		// Written back as UTF-8, as it was read, so non-ASCII characters survive. GetBytes adds no
		// byte order mark.
		var outputBytes = Encoding.UTF8.GetBytes(fileContentResolved);

		// Sizes the file to the filtered byte count, which can differ from the original stream
		// length used above.
		await fileClient.CreateAsync(outputBytes.Length);

		await using (var uploadChunk = new MemoryStream(outputBytes))
		{
			var response = await fileClient.UploadAsync(uploadChunk);
			
			_errorLogger.AddToSystemLog($"File '{filePath}' uploaded successfully.  Modified: {response.Value.LastModified}", LogMetaData.Create(tenantCode, filePath));
		}

		return fileClient.Uri.AbsoluteUri;
	}
	
	/// <summary>
	/// Hands back the service's content stream, which the caller reads and disposes. Unlike the
	/// upload, this creates no share or directory.
	/// </summary>
	public async Task<Stream> DownloadFromProvider(string tenantCode, string filePath)
	{
		if (string.IsNullOrEmpty(tenantCode)) throw new ArgumentNullException(nameof(tenantCode));
		if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException(nameof(filePath));

		var share = new ShareClient(_etlDataLoaderUIConfiguration.AzureStorageFileSharesConnectionString,
			_etlDataLoaderUIConfiguration.AzureStorageFileSharesFolderName);
		var directory = share.GetDirectoryClient(tenantCode);
		var fileClient = directory.GetFileClient(filePath);
		
		return (await fileClient.DownloadAsync()).Value.Content;
	}
	
	public async Task<bool> FileExists(string tenantCode, string filePath)
	{
		if (string.IsNullOrEmpty(tenantCode)) throw new ArgumentNullException(nameof(tenantCode));
		if (string.IsNullOrEmpty(filePath)) throw new ArgumentNullException(nameof(filePath));

		var share = new ShareClient(_etlDataLoaderUIConfiguration.AzureStorageFileSharesConnectionString,
			_etlDataLoaderUIConfiguration.AzureStorageFileSharesFolderName);
		var directory = share.GetDirectoryClient(tenantCode);
		var fileClient = directory.GetFileClient(filePath);
		
		// The Response<bool> converts implicitly to its bool value.
		return await fileClient.ExistsAsync();
	}

	public async Task RenameFile(string tenantCode, string pathToFile, string oldFileName, string newFileName)
	{
		try
		{
			// These checks sit inside the try, so bad arguments are logged too. pathToFile is not
			// checked.
			if (string.IsNullOrEmpty(tenantCode)) throw new ArgumentNullException(nameof(tenantCode));
			if (string.IsNullOrEmpty(oldFileName)) throw new ArgumentNullException(nameof(oldFileName));
			if (string.IsNullOrEmpty(newFileName)) throw new ArgumentNullException(nameof(newFileName));
			
			var oldFilePath = Path.Combine(pathToFile, oldFileName);
			var newFilePath = Path.Combine(pathToFile, newFileName);
			var share = new ShareClient(_etlDataLoaderUIConfiguration.AzureStorageFileSharesConnectionString, _etlDataLoaderUIConfiguration.AzureStorageFileSharesFolderName);
			var directory = share.GetDirectoryClient(tenantCode);
			var oldFile = directory.GetFileClient(oldFilePath);
			
			// Copies to the new name, keeping the source file's permissions. The old file is
			// deleted only once the copy has succeeded; a copy still pending is waited for.
			var newFile = directory.GetFileClient(newFilePath);
			var copyResult = await newFile.StartCopyAsync(oldFile.Uri, new ShareFileCopyOptions { FilePermissionCopyMode = PermissionCopyMode.Source });
			
			var copyStatus = copyResult.Value.CopyStatus;
			// Polls every 500 ms, with no upper limit, until the copy is no longer pending.
			while (copyStatus == CopyStatus.Pending)
			{
				await Task.Delay(500);
				copyStatus = (await newFile.GetPropertiesAsync()).Value.CopyStatus;
			}
			
			if (copyStatus != CopyStatus.Success) throw new IOException($"Copying '{oldFileName}' to '{newFileName}' ended as {copyStatus}.");
			
			await oldFile.DeleteAsync();
		}
		catch (Exception exception)
		{
			// The original exception is kept as the inner exception, and the bare throw rethrows
			// it unchanged.
			_errorLogger.AddToErrorLog(new SimpleFriendlyException($"Could not archive file '{oldFileName}'",
				"Check the file name for unusual characters and try again.", exception.Message, exception), LogMetaData.Create(tenantCode));
			throw;
		}
	}
}
