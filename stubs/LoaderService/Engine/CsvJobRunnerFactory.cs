// Stand-in of the ETL engine (the job runner behind IJobRunnerFactory): reads the input CSV through the
// IFileHandler in SimpleContainer and computes the job's events from it: started, progress, row-level
// errors for rows whose field count differs from the header's, and finished with the record counts.
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Events;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using TELTATRO.ETL.DataLoader.Core;
using TELTATRO.ETL.DataLoader.Core.Domain.Events;
using TELTATRO.ETL.DataLoader.Core.FileHandling;

namespace LoaderService.Engine;

/// <summary>
/// Makes a <see cref="CsvJobRunner"/> for each job run.
/// </summary>
public class CsvJobRunnerFactory : IJobRunnerFactory<IEnumerable<DomainEvent>, IJobEventSourced>
{
    /// <summary>
    /// The runner for one job; the correlation ID is the input file's aggregate ID.
    /// </summary>
    public IJobRunner<IEnumerable<DomainEvent>> GetJobRunner(JobSpecificationForRunning jobSpecification, Guid correlationId, string sourceOfProcessingRequest)
    {
        return new CsvJobRunner(jobSpecification, sourceOfProcessingRequest);
    }
}

/// <summary>
/// Runs one job over a CSV file, Args[0] of the specification, kept for the job's tenant.
/// </summary>
public class CsvJobRunner : IJobRunner<IEnumerable<DomainEvent>>
{
    private readonly JobSpecificationForRunning _jobSpecification;
    private readonly string _createdBy;

    /// <summary>
    /// Makes a runner for the given job; events are created by the request's source, else "ETLEngine".
    /// </summary>
    public CsvJobRunner(JobSpecificationForRunning jobSpecification, string sourceOfProcessingRequest)
    {
        _jobSpecification = jobSpecification;
        _createdBy = string.IsNullOrEmpty(sourceOfProcessingRequest) ? "ETLEngine" : sourceOfProcessingRequest;
    }

    /// <summary>
    /// Reads the file and returns every event of the run, JobProcessingFinished last. An unknown job
    /// or an unreadable file ends the run unsuccessfully instead of throwing.
    /// </summary>
    public async Task<IEnumerable<DomainEvent>> Run()
    {
        var spec = _jobSpecification;
        var events = new List<DomainEvent> { Stamp(new JobProcessingStarted()) };
        var result = new JobRunResult(spec.CorrelationID, spec, exitCode: 0) { StartTime = DateTime.UtcNow };
        try
        {
            if (!typeof(CsvJobRunner).Assembly.ExportedTypes.Any(t => t.Name == spec.JobName && typeof(IJobEventSourced).IsAssignableFrom(t)))
            {
                throw new InvalidOperationException($"Job '{spec.JobName}' is not known to the engine.");
            }

            var lines = await ReadLines(spec.Args[0]);
            var header = lines.FirstOrDefault() ?? string.Empty;
            var fieldCount = header.Split(',').Length;
            var rows = lines.Skip(1).Select((line, index) => (Line: line, Number: index + 2, Fields: line.Split(',').Length)).ToList();
            var badRows = rows.Where(row => row.Fields != fieldCount).ToList();
            var goodRowCount = rows.Count - badRows.Count;

            events.Add(Stamp(new ProgressReported { TenantCode = spec.TenantCode, ProcessingArea = spec.JobName, ProjectedTotalRecordCount = rows.Count, ProcessedRecordCount = rows.Count }));
            if (badRows.Any())
            {
                events.Add(Stamp(new RowLevelErrorsReported
                {
                    TenantCode = spec.TenantCode,
                    OutputDataRows = badRows.Select(row => row.Line).Prepend(header).ToArray(),
                    OutputFileName = Path.GetFileNameWithoutExtension(spec.Args[0]) + "-errors.csv"
                }));
            }

            result.JobErrorEvents.AddRange(badRows.Select(row => new RowLevelErrorEvent { RowNumber = row.Number, ErrorMessage = $"Row {row.Number} has {row.Fields} fields; the header has {fieldCount}." }));
            result.RecordCountReports.Add(new RecordCountReport { InRowCount = rows.Count, OutRowCount = goodRowCount, ErrorRowCount = badRows.Count });
            result.WasSuccessful = badRows.Count == 0;
            result.ResultMessage = $"Loaded {goodRowCount} of {rows.Count} rows; {badRows.Count} rows have errors.";
        }
        catch (Exception exception)
        {
            result.ResultMessage = $"Job '{spec.JobName}' failed: {exception.Message}";
            result.JobErrorEvents.Add(new JobErrorEvent { ErrorMessage = exception.Message });
        }

        result.FinishTime = DateTime.UtcNow;
        result.TimeElapsedAtFinish = result.FinishTime - result.StartTime;
        events.Add(Stamp(new JobProcessingFinished { JobSpecification = spec, ProcessingArea = spec.JobName, JobRunResult = result }));
        return events;
    }

    /// <summary>
    /// The file's non-empty lines, without line ends.
    /// </summary>
    private async Task<List<string>> ReadLines(string fileName)
    {
        var fileHandler = SimpleContainer.Instance.GetInstance<IFileHandler>();
        using var reader = new StreamReader(await fileHandler.DownloadFromProvider(_jobSpecification.TenantCode, fileName));
        var text = await reader.ReadToEndAsync();
        return text.Split('\n').Select(line => line.TrimEnd('\r')).Where(line => line.Length > 0).ToList();
    }

    /// <summary>
    /// Gives an event its new ID, the input file's aggregate ID, the time and its creator.
    /// </summary>
    private T Stamp<T>(T domainEvent) where T : DomainEvent
    {
        domainEvent.ID = Guid.NewGuid();
        domainEvent.AggregateID = _jobSpecification.CorrelationID;
        domainEvent.Created = DateTime.UtcNow;
        domainEvent.CreatedBy = _createdBy;
        return domainEvent;
    }
}
