using Azure.Storage.Files.Shares;
using Azure.Storage.Files.Shares.Models;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.DataLoader.Core.Configuration;
using TELTATRO.ETL.DataLoader.Core.FileHandling;
using System.Text;


namespace TELTATRO.ETL.DataLoader.UI.Components.Infrastructure
{
    public partial class AzureFileStorageFileHandler : IFileHandler
    {

        /// <summary>
        /// Each operation builds its own ShareClient from configuration and keeps files under one
        /// directory per tenant code.
        /// </summary>
        public AzureFileStorageFileHandler(IETLDataLoaderUIConfiguration etlDataLoaderUIConfiguration, 
                                           IErrorLogger errorLogger)
        {

            _etlDataLoaderUIConfiguration = etlDataLoaderUIConfiguration;
            _errorLogger = errorLogger;

        }

        public async Task<String> UploadToProvider(string tenantCode,
                                                   string filePath,
                                                   Stream fileContent)
        {
            if (String.IsNullOrEmpty(tenantCode)) { throw new ArgumentNullException("tenantCode"); }
            if (String.IsNullOrEmpty(filePath)) { throw new ArgumentNullException("filePath"); }

            //Create a share for the data load
            ShareClient share = new(_etlDataLoaderUIConfiguration.AzureStorageFileSharesConnectionString,
                                    _etlDataLoaderUIConfiguration.AzureStorageFileSharesFolderName);
            // Both create calls do nothing if the share or the tenant directory already exists, so
            // the first upload for a tenant sets them up.
            await share.CreateIfNotExistsAsync();


            // Ensure that the directory exists
            var directory = share.GetDirectoryClient(tenantCode);
            await directory.CreateIfNotExistsAsync();

            // Create the file in the directory
            var file = directory.GetFileClient(filePath);
            // The stream must support Length and Seek, or these calls throw before anything is
            // written.
            var size = fileContent.Length;
            await file.CreateAsync(size);

            // Rewind so reading starts at the first byte even if the caller left the position at
            // the end.
            fileContent.Seek(0, SeekOrigin.Begin);

            // Disposing this reader also disposes fileContent, so the caller's stream is closed
            // once the upload finishes.
            using (StreamReader reader = new(fileContent, System.Text.Encoding.UTF8))
            {
                // use a list to remove empty lines
                List<string> lines = new();
                while (reader.Peek() >= 0)
                {
                    var line = await reader.ReadLineAsync();
                    if (line == null) { break; }
                    // Keeps a line only if more than one character remains once commas are
                    // removed. ",,," gives "" and "a,," gives "a", so blank, comma-only and
                    // single-character lines are all dropped.
                    if (line.Replace(",", "").Length > 1) { lines.Add(line); }
                }
                reader.Close();

                // Lines are joined with the host's newline ("\r\n" on Windows, "\n" elsewhere),
                // with no trailing newline.
                string content = String.Join(Environment.NewLine, lines);
                byte[] outputBytes = System.Text.Encoding.ASCII.GetBytes(content);

                // Create the file
                await file.CreateAsync(outputBytes.Length);

                // Upload the content
                await using MemoryStream uploadChunk = new(outputBytes);
                // The upload length equals the size the file was just created with, so the whole
                // filtered content fits.
                var modi = await file.UploadAsync(uploadChunk);

                _errorLogger.AddToSystemLog($"File '{filePath}' uploaded successfully.  Modified: {modi.Value.LastModified}", LogMetaData.Create(tenantCode, filePath));
            }
            return file.Uri.AbsoluteUri;
        }

        public async Task<Stream> DownloadFromProvider(string tenantCode, 
                                                       string filePath)
        {
            if (String.IsNullOrEmpty(tenantCode)) { throw new ArgumentNullException("tenantCode"); }
            if (String.IsNullOrEmpty(filePath)) { throw new ArgumentNullException("filePath"); }


            var fileContent = await new ShareClient(_etlDataLoaderUIConfiguration.AzureStorageFileSharesConnectionString,
                                                    _etlDataLoaderUIConfiguration.AzureStorageFileSharesFolderName)
                                        .GetDirectoryClient(tenantCode)
                                        .GetFileClient(filePath)
                                        .DownloadAsync();

            // The caller owns the returned stream and must dispose it.
            return fileContent.Value.Content;
        }

        public async Task<bool> FileExists(string tenantCode, string filePath)
        {
            if (String.IsNullOrEmpty(tenantCode)) { throw new ArgumentNullException("tenantCode"); }
            if (String.IsNullOrEmpty(filePath)) { throw new ArgumentNullException("filePath"); }

            return await
                new ShareClient(_etlDataLoaderUIConfiguration.AzureStorageFileSharesConnectionString,
                                _etlDataLoaderUIConfiguration.AzureStorageFileSharesFolderName)
                    .GetDirectoryClient(tenantCode)
                    .GetFileClient(filePath)
                    .ExistsAsync();
        }


        /// <summary>
        /// Archives by copying to newFileName in the same tenant directory and then deleting
        /// oldFileName.
        /// </summary>
        public async Task RenameFile(string tenantCode, string pathToFile, string oldFileName, string newFileName)
        {
            try
            {

                if (String.IsNullOrEmpty(tenantCode)) { throw new ArgumentNullException("tenantCode"); }
                if (String.IsNullOrEmpty(oldFileName)) { throw new ArgumentNullException("oldFileName"); }
                if (String.IsNullOrEmpty(newFileName)) { throw new ArgumentNullException("newFileName"); }


                // Path Combine handles OS issues (c:\ and /tmp appropriately)

                string originalFilePath = Path.Combine(pathToFile, oldFileName);
                string newFilePath = Path.Combine(pathToFile, newFileName);

                ShareDirectoryClient orignalDir = new ShareClient(
                                                    _etlDataLoaderUIConfiguration.AzureStorageFileSharesConnectionString,
                                                    _etlDataLoaderUIConfiguration.AzureStorageFileSharesFolderName)
                                                .GetDirectoryClient(tenantCode);


                ShareFileClient oldFile = orignalDir
                                             .GetFileClient(originalFilePath);


                var rslt = (await
                      orignalDir.GetFileClient(newFilePath)
                            .StartCopyAsync(oldFile.Uri, new ShareFileCopyOptions { FilePermissionCopyMode = PermissionCopyMode.Source }
                            )).GetRawResponse();

                // The original is deleted only after StartCopyAsync returns; if that call throws,
                // the original stays.
                await oldFile.DeleteAsync();

            }
            catch (Exception ex)
            {
                // Argument errors raised inside the try are logged here too, then rethrown so
                // callers still see the failure.
                _errorLogger.AddToErrorLog(
                    new SimpleFriendlyException($"Could not archive file '{oldFileName}'",
                                                "Check the file name for unusual characters and try again.",
                                                ex.Message,
                                                ex),
                    LogMetaData.Create(tenantCode));
                throw;
            }
        }



    }
}
