/*
 * Renders the Blick's screens in bUnit, with services registered exactly as ConfigureServices does
 * and pointed at the loader service, shell and file share that the shared fixture runs. The upload
 * test follows a file from the input control through storage and the enqueue message to the
 * loader's status list. The status test stores and enqueues a file directly, waits for the grid to
 * poll it to Done and opens its report. It then removes the output file to see the missing-file
 * message. The templates test checks a shipped template download and the error shown for an
 * unknown template.
 */
using System.Text;
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using TELTATRO.ETL.DataLoader.Core.Domain.Commands;
using TELTATRO.ETL.DataLoader.Core.Domain.Model;
using TELTATRO.ETL.DataLoader.UI.Components;
using TELTATRO.Messaging.Core.ServiceBus;
using Xunit;

namespace TELTATRO.ETL.DataLoader.Tests.UI;

/// <summary>
/// The Blick's components as the shell registers them, calling the loader service and the file store
/// stand-ins that the fixture starts.
/// </summary>
[Collection(nameof(Servers))]
public class ScreensTests : BunitContext
{
    private readonly Servers _servers;

    public ScreensTests(Servers servers)
    {
        // BunitContext is created anew for each test, so each test gets its own container and JS
        // interop setup.
        _servers = servers;
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
        {
            ["DataLoaderBlick:AzureStorageFileSharesConnectionString"] = servers.ConnectionString,
            ["DataLoaderBlick:AzureStorageFileSharesFolderName"] = Servers.ShareName,
            ["DataLoaderBlick:MessageBusURL"] = $"{servers.LoaderUrl}/messages/EnqueueFile",
            ["DataLoaderBlick:TemplateDownloadBaseURL"] = $"{servers.ShellUrl}/_content/TELTATRO.ETL.DataLoader.UI.Components/templates/"
        }).Build());
        new DataLoaderBlick().ConfigureServices(Services);
        // bUnit's JS interop is strict by default, so the time-zone call the components make must
        // be set up; here it answers UTC.
        JSInterop.Setup<string>("getUsersTimezoneID").SetResult("UTC");
    }

    [Fact]
    public async Task UploadStoresTheFileAndEnqueuesIt()
    {
        var cut = Render<DataUploader>(parameters => parameters
            .Add(p => p.TenantCode, "T1")
            .Add(p => p.AllowedExtensions, ".csv")
            .Add(p => p.AvailableJobsNamesForFileProcessing, new List<JobNameForSelection> { new("ImportWells", "Wells") }));
        cut.Find("button").Click();
        cut.FindComponent<Microsoft.AspNetCore.Components.Forms.InputFile>().UploadFiles(InputFileContent.CreateFromText("Well,Volume\nW1,10\n", "wells.csv"));
        cut.Find("[data-dl-process-file]").Click();

        // The test treats the disappearance of the process marker as the end of processing, and it
        // allows up to ten seconds.
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("[data-dl-process-file]")), TimeSpan.FromSeconds(10));
        var reports = JsonConvert.DeserializeObject<List<StatusReport>>(await _servers.Http.GetStringAsync($"{_servers.LoaderUrl}/status/T1"));
        // The stored name starts with the uploaded file's stem and an underscore, as
        // BuildStoredFileName produces, and the report carries the chosen job as its processing
        // area.
        Assert.Contains(reports, r => r.FileName.StartsWith("wells_") && r.ProcessingArea == "ImportWells");
    }

    [Fact]
    public async Task StatusListsTheProcessedFileAndShowsItsReport()
    {
        // A GUID in the name keeps this file's row apart from rows left by earlier runs under
        // tenant T1.
        var name = $"status_{Guid.NewGuid():N}.csv";
        await _servers.Files.UploadToProvider("T1", name, new MemoryStream(Encoding.UTF8.GetBytes("Well,Volume\nW1,10\nW2\n")));
        // The file is enqueued straight over HTTP, without going through the upload screen.
        await new HttpMessagePublisher<EnqueueFile>("EnqueueFile", $"{_servers.LoaderUrl}/messages/EnqueueFile", _servers.Http)
            .EnqueueMessage(new EnqueueFile { AggregateID = Guid.NewGuid(), TenantCode = "T1", JobNameToRun = "ImportWells", FileName = name });

        var cut = Render<CurrentFileProcessingStatusReport>(parameters => parameters
            .Add(p => p.StatusReportURL, $"{_servers.LoaderUrl}/status/T1")
            .Add(p => p.JobRunReportURL, $"{_servers.LoaderUrl}/jobrunreport/T1")
            .Add(p => p.OutputFileDownloadBaseURL, $"{_servers.LoaderUrl}/outputfile/T1")
            .Add(p => p.TimerIntervalInSeconds, 1));
        // Rows are matched on the name without its ".csv" ending, so "status_<guid>.csv" becomes
        // "status_<guid>".
        var row = name[..^4];
        cut.WaitForAssertion(() => Assert.Contains("Done", cut.FindAll("tr.e-row").Single(r => r.TextContent.Contains(row)).TextContent), TimeSpan.FromSeconds(15));
        cut.FindAll("tr.e-row").Single(r => r.TextContent.Contains(row)).Click();

        cut.WaitForAssertion(() => Assert.Contains("Successful: False", cut.Markup), TimeSpan.FromSeconds(10));
        Assert.Contains("Job Name: ImportWells", cut.Markup);
        // The stored file yields one error in the job run, so the report shows Successful: False
        // together with this warning.
        Assert.Contains("There were 1 errors in job 'ImportWells'", cut.Find(".alert-warning").TextContent);
        Assert.NotEmpty(cut.FindAll("[data-output-file]"));

        // An output file that is no longer on the store: the screen says so.
        var reports = JsonConvert.DeserializeObject<List<StatusReport>>(await _servers.Http.GetStringAsync($"{_servers.LoaderUrl}/status/T1"));
        var outputFile = reports.Single(r => r.FileName.Contains(row)).OutputFileName;
        // Renaming through the file handler means the output file no longer exists under its old
        // name, which the screen's download must then report.
        await _servers.Files.RenameFile("T1", "", outputFile, "moved_" + outputFile);
        cut.FindAll("tr.e-row").Single(r => r.TextContent.Contains(row)).QuerySelector("[data-output-file]").Click();
        cut.WaitForAssertion(() => Assert.Contains("Error file not found: " + outputFile, cut.Markup), TimeSpan.FromSeconds(10));
    }

    [Fact]
    public void TemplatesWidgetDownloadsTheShippedTemplate()
    {
        // Intercepts the BlazorDownloadFile module's downloadFile call and returns true, recording
        // each invocation instead of saving a file.
        var download = JSInterop.SetupModule("./_content/BlazorDownloadFile/blazorDownloadFile.js").SetupVoid("downloadFile", _ => true);
        var cut = Render<TemplateFileManager>();
        cut.FindAll("button").Single(b => b.TextContent == "Volume Forecasts CSV").Click();

        cut.WaitForAssertion(() => Assert.Single(download.Invocations), TimeSpan.FromSeconds(10));
        var arguments = download.Invocations.Single().Arguments;
        // The download is saved as VolumeForecasts.csv, while its bytes must equal the shipped
        // FutureProduction.csv, found five directories up from the test output.
        Assert.Equal("VolumeForecasts.csv", arguments[0]);
        var shipped = Path.Combine(AppContext.BaseDirectory, "../../../../../TELTATRO.ETL.DataLoader.UI.Components/wwwroot/templates/FutureProduction.csv");
        Assert.Equal(File.ReadAllBytes(shipped), (byte[])arguments[1]);

        // A template the server does not have: the error is shown and nothing is saved.
        var missing = Render<TemplateFileManager>(parameters => parameters.Add(p => p.TemplateDownloadBaseUrl, $"{_servers.LoaderUrl}/templates/"));
        missing.FindAll("button").Single(b => b.TextContent == "Well CSV").Click();
        missing.WaitForAssertion(() => Assert.Contains("404", missing.Find(".alert").TextContent), TimeSpan.FromSeconds(10));
        // There is still one invocation, the one from the first render, so the failed download
        // saved nothing.
        Assert.Single(download.Invocations);
    }
}
