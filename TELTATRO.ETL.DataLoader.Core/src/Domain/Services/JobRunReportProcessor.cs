/*
 * Serializes a job run report to JSON and uploads it as a .report file for the tenant, through the
 * file handler resolved from SimpleContainer.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Threading.Tasks;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Services
{
    public class JobRunReportProcessor
    {
        public async Task PublishJobRunReport(ETL.Core.Domain.Model.JobRunReport jobRunReport, string fileName, string tenantCode)
        {

            if (jobRunReport == null)
            {
                throw new ArgumentNullException("jobRunReport");
            }

            if (String.IsNullOrEmpty(tenantCode))
            {
                throw new ArgumentNullException("tenantCode");
            }

            if (String.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("File name cannot be null for " + tenantCode);
            }

            // Only the bare name is kept: 'in/orders.v2.csv' gives 'orders.v2.report', as Path
            // drops the folder and the last extension.
            var outputFileName = Path.GetFileNameWithoutExtension(fileName) + ".report";
            // Objects mode adds a $type entry to every object, naming its type and simple assembly
            // name, so a reader can rebuild the concrete classes.
            var json = JsonConvert.SerializeObject(jobRunReport,
                                                              new JsonSerializerSettings
                                                              {
                                                                  TypeNameHandling = TypeNameHandling.Objects,
                                                                  TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
                                                              });

            using (var stream = GenerateStreamFromString(json))
            {
                await SimpleContainer.Instance.GetInstance<Core.FileHandling.IFileHandler>().UploadToProvider(tenantCode, outputFileName, stream);
                
                stream.Close();
                await stream.DisposeAsync();
            }

            

        }

        private Stream GenerateStreamFromString(string s)
        {
            var stream = new MemoryStream();
            // The writer is flushed rather than disposed, since disposing it would also close the
            // memory stream that is returned.
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            // Rewound so readers start at the first byte rather than at the end where the writer
            // left it.
            stream.Position = 0;

            Console.WriteLine(System.Text.Encoding.ASCII.GetString(stream.ToArray()));
            stream.Position = 0;


            return stream;
        }

    }
}
