/*
 * Drives the loader end to end through the Servers fixture's child processes. Each test uploads a
 * CSV to the file store, posts an EnqueueFile to the service over HTTP, and polls the JSON from
 * /status/{tenant}. It then reads the job run report from /jobrunreport and error files from
 * /outputfile. The tests cover a clean file being archived, malformed rows, tenants lacking a
 * catalog or data store, an unknown tenant and manual scheduling.
 */
using System.Text;
using Newtonsoft.Json;
using TELTATRO.ETL.Core.Converters;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.DataLoader.Core.Domain.Commands;
using TELTATRO.ETL.DataLoader.Core.Domain.Model;
using TELTATRO.Messaging.Core.ServiceBus;
using Xunit;

namespace TELTATRO.ETL.DataLoader.Tests.Pipeline;

// Files stored through the handler, enqueued as the Blick does and read back as the status screen does.
[Collection(nameof(Servers))]
public class LoaderServiceTests(Servers servers)
{
    /// <summary>
    /// A header and three data rows, so a clean run processes 3 records.
    /// </summary>
    private const string Csv = "Well,Date,Volume\nW1,2024-01-01,10\nW2,2024-01-01,20\nW3,2024-01-01,30\n";

    [Fact]
    public async Task GoodFileIsProcessedArchivedAndReported()
    {
        var (status, name) = await Process("T1", "ImportWells", Csv);
        Assert.Equal(3, status.ProcessedRecordCount);
        // name[..^4] drops ".csv". The archived name must be that stem plus two six-digit groups,
        // and the doubled braces yield \d{6} in the pattern.
        Assert.Matches($"^{name[..^4]}-\\d{{6}}-\\d{{6}}\\.csv$", status.FileName);
        // The upload name is gone and the archived name exists, so the file was moved rather than
        // copied.
        Assert.False(await servers.Files.FileExists("T1", name));
        Assert.True(await servers.Files.FileExists("T1", status.FileName));
        Assert.True((await Report(status)).WasSuccessful);
    }

    [Fact]
    public async Task MalformedRowsArePublishedAsErrorFile()
    {
        // One appended row has two fields and the other four, against a three-column header, so
        // each is one error event.
        var (status, _) = await Process("T1", "ImportDailyProduction", Csv + "W4,2024-01-01\nW5,1,2,3\n");
        Assert.Equal(2, status.JobErrorEvents.Count);
        var errors = await servers.Http.GetStringAsync($"{servers.LoaderUrl}/outputfile/T1/{status.OutputFileName}");
        // The error file repeats the header and each bad row verbatim. Dropping empty entries
        // ignores a trailing newline, and TrimEnd accepts CRLF as well as LF line ends.
        Assert.Equal(["Well,Date,Volume", "W4,2024-01-01", "W5,1,2,3"], errors.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => l.TrimEnd('\r')));
        Assert.False((await Report(status)).WasSuccessful);
    }

    [Fact]
    public async Task TenantsWithoutCatalogOrDataStore()
    {
        // For T2, ImportWellList succeeds while ImportWells fails with this exact message.
        Assert.True((await Report((await Process("T2", "ImportWellList", Csv)).Status)).WasSuccessful);
        Assert.Equal("Could not find catalog for tenant 'T2'", (await Report((await Process("T2", "ImportWells", Csv)).Status)).ErrorMessage);
        // With null content nothing is uploaded. The run still reaches Done with error events, and
        // no report can be fetched for it.
        var (unknown, _) = await Process("T9", "ImportWells", null);
        Assert.NotNull(unknown.JobErrorEvents);
        Assert.False((await servers.Http.GetAsync($"{servers.LoaderUrl}/jobrunreport/T9/{unknown.InputFileAggregateID}")).IsSuccessStatusCode);
    }

    [Fact]
    public async Task ManuallyScheduledFileStaysQueuedWithoutReport()
    {
        var (status, _) = await Process("T1", "ImportWells", Csv, manual: true);
        // Process stopped polling at Queued, and a queued file has no start date.
        Assert.Null(status.DateStartedProcessing);
        var response = await servers.Http.GetAsync($"{servers.LoaderUrl}/jobrunreport/T1/{status.InputFileAggregateID}");
        Assert.False(response.IsSuccessStatusCode);
        Assert.Contains("The specified resource does not exist", await response.Content.ReadAsStringAsync());
    }

    // Stores the CSV (unless null), enqueues it and polls the status until Done (Queued when manual).
    private async Task<(StatusReport Status, string Name)> Process(string tenant, string job, string csv, bool manual = false)
    {
        // The "N" format gives 32 hex digits without dashes, so each call uses a new name and
        // tests sharing the fixture do not collide.
        var name = $"{job}_{Guid.NewGuid():N}.csv";
        if (csv != null) await servers.Files.UploadToProvider(tenant, name, new MemoryStream(Encoding.UTF8.GetBytes(csv)));
        var command = new EnqueueFile { AggregateID = Guid.NewGuid(), TenantCode = tenant, JobNameToRun = job, FileName = name, IsProcessingManuallyScheduled = manual };
        // TypeNameHandling.None sends the command without "$type" entries.
        await new HttpMessagePublisher<EnqueueFile>("EnqueueFile", $"{servers.LoaderUrl}/messages/EnqueueFile", servers.Http).EnqueueMessage(command, TypeNameHandling.None);
        // At most 150 polls with 100 ms between them, about 15 seconds plus request time, before
        // TimeoutException.
        for (var attempt = 0; attempt < 150; attempt++, await Task.Delay(100))
        {
            var reports = JsonConvert.DeserializeObject<List<StatusReport>>(await servers.Http.GetStringAsync($"{servers.LoaderUrl}/status/{tenant}"));
            var status = reports.SingleOrDefault(r => r.InputFileAggregateID == command.AggregateID);
            // Until the file shows up, status is null, the comparison is false and polling goes
            // on. SingleOrDefault would throw if two reports shared the ID.
            if (status?.ProcessingStatus == (manual ? ProcessingStatus.Queued : ProcessingStatus.Done)) return (status, name);
        }

        throw new TimeoutException(name);
    }

    /// <summary>
    /// The converter is passed explicitly so the report's JSON is read through it rather than by
    /// default deserialization.
    /// </summary>
    private async Task<JobRunReport> Report(StatusReport status) => JsonConvert.DeserializeObject<JobRunReport>(
        await servers.Http.GetStringAsync($"{servers.LoaderUrl}/jobrunreport/{status.TenantCode}/{status.InputFileAggregateID}"), new JobRunReportJsonConverter());
}
