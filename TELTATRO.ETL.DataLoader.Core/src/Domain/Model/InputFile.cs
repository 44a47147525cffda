/*
 * An event-sourced aggregate for one input file. Each Handle method turns a command into domain
 * events, and each Apply method updates the aggregate's state from an event. Handlers read state
 * that Apply(FileEnqueued) sets, namely FileName, TenantCode, JobNameToRun and JobParameters, so
 * that event must be applied before ProcessFile or ArchiveFile is handled. ProcessFile looks the
 * tenant up in the catalog, runs the job and passes on the job's events. ArchiveFile renames the
 * stored file with a timestamp. StatusReport is a progress record kept inside the aggregate, which
 * the Apply methods move from Queued through Processing to Done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.ETL.Core;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Events;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.DataLoader.Core.Domain.Events;
using TELTATRO.ETL.DataLoader.Core.FileHandling;
using Commands = TELTATRO.ETL.DataLoader.Core.Domain.Commands;
using Ev = TELTATRO.ETL.DataLoader.Core.Domain.Events;
using TELTATRO.ETL.DataLoader.Core.Domain.Services;
using SimpleInjector;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Model;

public class InputFile: Aggregate,
    IHandleCommand<Commands.EnqueueFile>,
    IHandleCommand<Commands.ProcessFile>, 
    IHandleCommand<Commands.ArchiveFile>,
    IHandleCommand<Commands.PublishOutputDataFile>,
    IApplyEvent<Ev.FileEnqueued>,
    IApplyEvent<JobProcessingStarted>,
    IApplyEvent<JobProcessingFinished>,
    IApplyEvent<Ev.FileArchived>,
    IApplyEvent<Ev.JobRunReportPublished>,
    IApplyEvent<ProgressReported>,
    IApplyEvent<Ev.RowLevelErrorsReported>,
    IApplyEvent<Ev.OutputDataFilePublished>
{
    /// <summary>
    /// Alias for AggregateID; it serves as the job's correlation ID and as the second job argument.
    /// </summary>
    private Guid ID => AggregateID;

    public string FileName { get; protected set; }

    public string TenantCode { get; set; }

    public string JobNameToRun { get; set; }
    public IDictionary<string, string> JobParameters { get; protected set; }
    public string SourceOfProcessingRequest { get; set; }
    public DateTime DateEnqueued { get; protected set; }
    public DateTime DateStartedProcessing { get; protected set; }
    public DateTime DateFinishedProcessing { get; protected set; }
    public string ErrorMessage { get; protected set; }
    public string JobRunReportPublishedTo { get; set; }

    public StatusReport StatusReport { get; set; }

    /// <summary>
    /// Handle methods are iterators, so their bodies, including the side effects in ProcessFile,
    /// ArchiveFile and PublishOutputDataFile, run only when the result is enumerated, and they run
    /// again on each enumeration.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(Commands.EnqueueFile c)
    {
        yield return new Events.FileEnqueued()
        {
            ID = Guid.NewGuid(),
            AggregateID = c.AggregateID,
            CreatedBy = c.CreatedBy,
            Created = DateTime.UtcNow,
            FileName = c.FileName,
            TenantCode = c.TenantCode,
            JobNameToRun = c.JobNameToRun,
            IsProcessingManuallyScheduled = c.IsProcessingManuallyScheduled,
            JobParameters = c.JobParameters,
        };
    }

    /// <summary>
    /// Uses the tenant's first data store configuration. If the tenant is missing, has no
    /// configurations, or DataStoreConfigurations is null, dataStoreConfiguration ends up null,
    /// because the default KeyValuePair has a null Value.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(Commands.ProcessFile c)
    {
        Container container = SimpleContainer.Instance;
        TELTATRO.Common.Tenancy.Tenant tenant;
        container.GetInstance<TELTATRO.Common.Tenancy.ITenantCatalog>().AllTenants.TryGetValue(TenantCode, out tenant);
        var dataStoreConfiguration = tenant?.DataStoreConfigurations?.FirstOrDefault().Value;
        // A job may run without a data store only when the tenant exists, has no configuration,
        // and NeedsDataStore returns false. For example, a known tenant with an empty
        // configuration set and a job that needs no store takes the first branch with a null
        // configuration, while an unknown tenant always falls to the else branch.
        bool jobNameDoesNotNeedTenantDetails = tenant != null && dataStoreConfiguration == null && SimpleContainer.Instance.GetInstance<IJobRequirements>().NeedsDataStore(JobNameToRun) == false;
        if (dataStoreConfiguration != null || jobNameDoesNotNeedTenantDetails)
        {
            // The job receives the arguments from JobArgs: the file name, the aggregate ID, then
            // the key=value parameters.
            var jobSpec = new JobSpecificationForRunning(JobNameToRun, dataStoreConfiguration, dataStoreConfigurationForDestination: null, correlationId: ID, JobArgs()) { TenantCode = TenantCode };
            var factory = container.GetInstance<IJobRunnerFactory<IEnumerable<DomainEvent>, TELTATRO.ETL.Core.Domain.Model.JobTypes.IJobEventSourced>>();
            
            var jobRunner = factory.GetJobRunner(jobSpec, ID, SourceOfProcessingRequest);
            
            // Blocks until the runner finishes. Events are passed on up to and including the first
            // JobProcessingFinished, and the loop stops there.
            foreach (var item in jobRunner.Run().Result) 
            {
                yield return item;
                if (item is JobProcessingFinished)
                {
                    break;
                }
            }
        }
        else
        {
            // Covers both a tenant absent from the catalog and a tenant that lacks a data store
            // the job needs. Either way, a failed JobProcessingFinished with exit code 40 is
            // emitted, so Apply marks the status Done and records the message.
            var jobSpec = new JobSpecificationForRunning(JobNameToRun, dataStoreConfiguration: null, dataStoreConfigurationForDestination: null, correlationId: ID, JobArgs()) { TenantCode = TenantCode };
            yield return new JobProcessingFinished()
            {
                ID = Guid.NewGuid(),
                AggregateID = c.AggregateID,
                JobSpecification = jobSpec,
                ProcessingArea = JobNameToRun,
                JobRunResult = new JobRunResult(correlationId: ID, jobSpecification: jobSpec, exitCode: 40)
                {
                    CorrelationID = ID,
                    FinishTime = DateTime.UtcNow,
                    ResultMessage = $"Could not find catalog for tenant '{TenantCode}'",
                    WasSuccessful = false
                },
                Created = DateTime.UtcNow,
                CreatedBy = c.CreatedBy,
            };
        }
           
    }

    /// <summary>
    /// Needs FileName, and should follow the applied JobProcessingFinished, because the timestamp
    /// comes from DateFinishedProcessing.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(Commands.ArchiveFile c)
    {
        if (string.IsNullOrEmpty(FileName))
        {
            throw new ArgumentNullException(nameof(FileName));
        }
        string oldFileName = FileName;        
        string extension = Path.GetExtension(oldFileName);
        string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(oldFileName);
        // The timestamp goes between the base name and the extension, for example report.v2.csv
        // becomes report.v2-yyMMdd-HHmmss.csv. A name without an extension just gets the suffix.
        string newFileName = $"{fileNameWithoutExtension}-{DateFinishedProcessing:yyMMdd-HHmmss}{extension}";
        IFileHandler fileHandler = SimpleContainer.Instance.GetInstance<IFileHandler>();
        // The rename runs through the shared retry policy, with the error logger passed in the
        // Polly context under "Logger". Wait() blocks until it completes, and if it finally fails,
        // the exception surfaces here and no FileArchived event is yielded.
        Policies.RetryPolicyRunningCodeBlockAsync.ExecuteAsync(async (context, cancellationToken) =>
        {
            await fileHandler.RenameFile(TenantCode, "", oldFileName, newFileName);
        }, new Polly.Context()
        {
            { "Logger", SimpleContainer.Instance.GetInstance<IErrorLogger>() }
        }, CancellationToken.None).Wait();
        // Passes the command's JobRunReport on unchanged.
        yield return new FileArchived()
        {
            ID = Guid.NewGuid(),
            AggregateID = c.AggregateID,
            TenantCode = TenantCode,
            CreatedBy = c.CreatedBy,
            Created = DateTime.UtcNow,
            NewFileName = newFileName,
            JobRunReport = c.JobRunReport
        };
    }

    /// <summary>
    /// Uses the command's TenantCode rather than the aggregate's, and blocks until the CSV has been
    /// written before yielding the event.
    /// </summary>
    public IEnumerable<DomainEvent> Handle(Commands.PublishOutputDataFile c)
    {
        var outputFileProcessor = new OutputFileProcessor();

        Task.Run(async () => await outputFileProcessor.PublishOutputFileAsCSV(c.OutputDataRows, c.OutputFileName, c.TenantCode)).Wait();

        yield return new OutputDataFilePublished()
        {
            ID = Guid.NewGuid(),
            AggregateID = c.AggregateID,
            CreatedBy = c.CreatedBy,
            Created = DateTime.UtcNow,
            OutputFileName = c.OutputFileName
        };
    }

    /// <summary>
    /// Builds the job's argument array. For example, FileName "a.csv" with parameters {mode: full}
    /// gives ["a.csv", "&lt;aggregate id&gt;", "mode=full"]. Parameters follow the dictionary's
    /// enumeration order.
    /// </summary>
    private string[] JobArgs()
    {
        List<string> args = new() { FileName, ID.ToString() };
        if (JobParameters != null)
        {
            args.AddRange(JobParameters.Select(p => p.Key + "=" + p.Value));
        }

        return args.ToArray();
    }

    /// <summary>
    /// Sets up the state later commands rely on and creates StatusReport, using the event's ID as
    /// its entity ID, the status Queued and zero counts. The Apply methods for started, finished,
    /// archived and progress events dereference StatusReport without a null check, so this event
    /// must come first.
    /// </summary>
    public void Apply(Ev.FileEnqueued e)
    {
        AggregateID = e.AggregateID;
        FileName = e.FileName;
        DateEnqueued = e.Created;
        TenantCode = e.TenantCode;
        JobNameToRun = e.JobNameToRun;
        JobParameters = e.JobParameters;
        StatusReport = new StatusReport(
                e.ID,
                e.AggregateID,
                e.TenantCode,
                e.FileName,
                e.JobNameToRun,
                ProcessingStatus.Queued,
                projectedTotalRecordCount: 0,
                processedRecordCount: 0);
    }
    public void Apply(JobProcessingStarted e)
    {
        DateStartedProcessing = e.Created;
        StatusReport.StartFileProcessing(JobNameToRun);
        
    }
    public void Apply(JobProcessingFinished e)
    {
        // Sums OutRowCount over all record count reports; a null result or null report list gives
        // 0. For example, reports of 120 and 30 rows give 150, which is passed as both the
        // processed and the total count.
        int totalRecordCount = e.JobRunResult?.RecordCountReports?.Sum(x => x.OutRowCount) ?? 0;
        // A missing JobRunResult counts as success.
        if (e.JobRunResult == null || e.JobRunResult.WasSuccessful == true)
        {
            StatusReport.FileProcessingSucceeded(totalRecordCount, totalRecordCount);
        }
        else
        {
            StatusReport.FileProcessingFailed(totalRecordCount, totalRecordCount, e.JobRunResult.JobErrorEvents);
            // ErrorMessage is set only on failure; a success leaves any earlier value in place.
            ErrorMessage = e.JobRunResult?.ResultMessage;
        }

        DateFinishedProcessing = e.Created;
        
    }
    /// <summary>
    /// Keeps the aggregate and its status report pointing at the renamed file.
    /// </summary>
    public void Apply(Ev.FileArchived e)
    {
        //update the file name with the new file name - which includes the datetime stamp appended to the original
        FileName = e.NewFileName;
        StatusReport.FileName = e.NewFileName;
    }
    public void Apply(Ev.JobRunReportPublished e)
    {
        JobRunReportPublishedTo = e.PublishedTo;
    }

    /// <summary>
    /// Rejects an event with an empty ID or tenant code by throwing ArgumentNullException, before
    /// the status report is touched.
    /// </summary>
    public void Apply(ProgressReported e)
    {
        if (e.ID == default(Guid))
        {
            throw new ArgumentNullException(nameof(e.ID));
        }

        if (string.IsNullOrEmpty(e.TenantCode))
        {
            throw new ArgumentNullException(nameof(e.TenantCode));
        }

        StatusReport.UpdateProcessingPercent(e.ProcessingArea, e.ProjectedTotalRecordCount, e.ProcessedRecordCount);
    }

    public void Apply(RowLevelErrorsReported e)
    {
    }

    /// <summary>
    /// Unlike the other Apply methods, this one tolerates a missing status report and ignores the
    /// event in that case.
    /// </summary>
    public void Apply(OutputDataFilePublished e)
    {
        if (this.StatusReport != null)
        {
            this.StatusReport.OutputFileName = e.OutputFileName;
        }
    }
}

/// <summary>
/// Progress record for one input file. Its methods set the status, the counts and StatusLastUpdated
/// together.
/// </summary>
public class StatusReport : EntityBase
{
    public string TenantCode { get; set; }
    public string FileName { get; set; }
    public Guid InputFileAggregateID { get; set; }
    public string ProcessingArea { get; private set; }
    public ProcessingStatus ProcessingStatus { get; private set; }
    public DateTimeOffset? DateStartedProcessing { get; set; }
    public DateTimeOffset StatusLastUpdated { get; private set; }
    public int ProjectedTotalRecordCount { get; set; }
    public int ProcessedRecordCount { get; set; }
    /// <summary>
    /// Done always reads 100. A zero projected total reads 0, so there is no division by zero.
    /// Otherwise the value is processed/projected*100, for example 25 of 200 gives 12.5, and it is
    /// not capped when processed exceeds projected.
    /// </summary>
    public double PercentComplete
    {
        get
        {
            if (ProcessingStatus == ProcessingStatus.Done)
            {
                return 100;
            }
            return ProjectedTotalRecordCount == 0 ? 0 : (100.0 * ProcessedRecordCount) / ProjectedTotalRecordCount;
        }
    }
    public List<JobErrorEvent> JobErrorEvents { get; set; }
    public string OutputFileName { get; set; }
    public DateTime DateCreated { get; set; }

    /// <summary>
    /// StatusLastUpdated takes local time, while DateCreated is UTC.
    /// </summary>
    public StatusReport(Guid id, Guid inputFileAggregateID, string tenantCode, string fileName, string processingArea, ProcessingStatus processingStatus, int projectedTotalRecordCount, int processedRecordCount) : base(id, ignoreCancellationOnCommit: false)
    {
        InputFileAggregateID = inputFileAggregateID;
        TenantCode = tenantCode;
        FileName = fileName;
        ProcessingStatus = processingStatus;
        ProcessingArea = processingArea;
        ProjectedTotalRecordCount = projectedTotalRecordCount;
        ProcessedRecordCount = processedRecordCount;
        StatusLastUpdated = DateTime.Now;
        DateStartedProcessing = null;
        DateCreated = DateTime.UtcNow;
    }

    /// <summary>
    /// Moves the status to Processing and stamps the start in UTC.
    /// </summary>
    public void StartFileProcessing(string processingArea)
    {
        this.ProcessingStatus = ProcessingStatus.Processing;
        ProcessingArea = processingArea;
        StatusLastUpdated = DateTime.Now;
        DateStartedProcessing = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Changes only the counts and the area, never the status, so it can be called in any state.
    /// </summary>
    public void UpdateProcessingPercent(string processingArea, int projectedTotalRecordCount, int processedRecordCount)
    {
        ProcessingArea = processingArea;
        ProjectedTotalRecordCount = projectedTotalRecordCount;
        ProcessedRecordCount = processedRecordCount;
        StatusLastUpdated = DateTimeOffset.Now;
    }

    /// <summary>
    /// Both outcomes end in Done. jobErrorEvents must not be null, because ToList throws on null.
    /// </summary>
    public void FileProcessingFailed(int processedRecordCount, int totalRecordCount, IEnumerable<JobErrorEvent> jobErrorEvents)
    {
        ProcessedRecordCount = processedRecordCount;
        ProjectedTotalRecordCount = totalRecordCount;
        ProcessingStatus = ProcessingStatus.Done;
        StatusLastUpdated = DateTime.Now;
        JobErrorEvents = jobErrorEvents.ToList();
    }

    public void FileProcessingSucceeded(int processedRecordCount, int totalRecordCount)
    {
        ProcessedRecordCount = processedRecordCount;
        ProjectedTotalRecordCount = totalRecordCount;
        ProcessingStatus = ProcessingStatus.Done;
        StatusLastUpdated = DateTime.Now;
    }
}
