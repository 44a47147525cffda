/*
 * Writes string rows into memory, one per line, and uploads them under the given name through the
 * file handler resolved from SimpleContainer.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Services;

public class OutputFileProcessor
{

    public async Task PublishOutputFileAsCSV(string[] fileRows, string outputFileName, string tenantCode)
    {
        if (fileRows == null)
        {
            throw new ArgumentNullException("fileRows");
        }

        if (String.IsNullOrEmpty(tenantCode))
        {
            throw new ArgumentNullException("tenantCode");
        }

        if (String.IsNullOrEmpty(outputFileName))
        {
            throw new ArgumentException("Output file name cannot be null for " + tenantCode);
        }

        using (var stream = GenerateStreamFromStringArray(fileRows))
        {
            await SimpleContainer.Instance.GetInstance<Core.FileHandling.IFileHandler>().UploadToProvider(tenantCode, outputFileName, stream);

            stream.Close();

            await stream.DisposeAsync();
        }

    }

    private Stream GenerateStreamFromStringArray(string[] stringArray)
    {
        var stream = new MemoryStream();
        var writer = new StreamWriter(stream);
        // No separators or quoting are added; each row is written as is and followed by a line
        // break, the last one included, so an empty array uploads an empty file.
        foreach (string s in stringArray)
        {
            writer.WriteLine(s);
        }
        
        writer.Flush();
       
        // Rewound so the upload reads from the first row.
        stream.Position = 0;

        

        return stream;
    }
}
