// Stand-in for the maker's package TELTATRO.ETL.Core (not served by any registry): job
// specifications, job events, run results and reports, and the job runner contracts.
using System.Collections.Concurrent;
using Polly;
using Polly.Retry;
using TELTATRO.Common.Logging;
using TELTATRO.Common.Tenancy;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core
{
    /// <summary>
    /// Makes the runner for one job run.
    /// </summary>
    public interface IJobRunnerFactory<TResult, TJobType>
    {
        IJobRunner<TResult> GetJobRunner(JobSpecificationForRunning jobSpecification, Guid correlationId, string sourceOfProcessingRequest);
    }

    /// <summary>
    /// Runs one job to its end.
    /// </summary>
    public interface IJobRunner<TResult>
    {
        Task<TResult> Run();
    }
}

namespace TELTATRO.ETL.Core.Domain.Model.JobTypes
{
    /// <summary>
    /// A job whose run is reported as domain events.
    /// </summary>
    public interface IJobEventSourced
    {
    }
}

namespace TELTATRO.ETL.Core.Configuration
{
    /// <summary>
    /// Which job to run, where its data goes, and its arguments.
    /// </summary>
    public class JobSpecificationForRunning
    {
        public JobSpecificationForRunning(string jobName, DataStoreConfiguration dataStoreConfiguration,
            DataStoreConfiguration dataStoreConfigurationForDestination, Guid correlationId, string[] args)
        {
            JobName = jobName;
            DataStoreConfiguration = dataStoreConfiguration;
            DataStoreConfigurationForDestination = dataStoreConfigurationForDestination;
            CorrelationID = correlationId;
            Args = args;
        }

        public string JobName { get; }
        public DataStoreConfiguration DataStoreConfiguration { get; }
        public DataStoreConfiguration DataStoreConfigurationForDestination { get; }
        public Guid CorrelationID { get; }
        public string[] Args { get; }
        public string TenantCode { get; set; }
    }

    /// <summary>
    /// Shared resilience policies.
    /// </summary>
    public static class Policies
    {
        /// <summary>
        /// Retries a failing code block three more times, logging each failure through the
        /// IErrorLogger the context carries under "Logger".
        /// </summary>
        public static readonly AsyncRetryPolicy RetryPolicyRunningCodeBlockAsync = Policy
            .Handle<Exception>()
            .WaitAndRetryAsync(3, attempt => TimeSpan.FromMilliseconds(100 * attempt),
                (exception, delay, attempt, context) =>
                {
                    if (context.TryGetValue("Logger", out var logger))
                    {
                        (logger as IErrorLogger)?.AddToErrorLog(exception, LogMetaData.Create(null, context.OperationKey));
                    }
                });
    }
}

namespace TELTATRO.ETL.Core.Domain.Events
{
    /// <summary>
    /// A job run began.
    /// </summary>
    public class JobProcessingStarted : DomainEvent
    {
    }

    /// <summary>
    /// A job run ended, with its result.
    /// </summary>
    public class JobProcessingFinished : DomainEvent
    {
        public JobSpecificationForRunning JobSpecification { get; set; }
        public string ProcessingArea { get; set; }
        public JobRunResult JobRunResult { get; set; }
    }

    /// <summary>
    /// How far a job run has got.
    /// </summary>
    public class ProgressReported : DomainEvent
    {
        public string TenantCode { get; set; }
        public string ProcessingArea { get; set; }
        public int ProjectedTotalRecordCount { get; set; }
        public int ProcessedRecordCount { get; set; }
    }
}

namespace TELTATRO.ETL.Core.Domain.Model
{
    /// <summary>
    /// The outcome of one job.
    /// </summary>
    public class JobRunResult
    {
        public JobRunResult(Guid correlationId, JobSpecificationForRunning jobSpecification, int exitCode)
        {
            CorrelationID = correlationId;
            JobSpecification = jobSpecification;
            ExitCode = exitCode;
        }

        public Guid CorrelationID { get; set; }
        public JobSpecificationForRunning JobSpecification { get; }
        public int ExitCode { get; }
        public string JobName => JobSpecification?.JobName;
        public bool WasSuccessful { get; set; }
        public string ResultMessage { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime FinishTime { get; set; }
        public TimeSpan TimeElapsedAtFinish { get; set; }
        public List<JobErrorEvent> JobErrorEvents { get; set; } = new();
        public ConcurrentBag<RecordCountReport> RecordCountReports { get; set; } = new();
    }

    /// <summary>
    /// The report of a whole run, over the results of its jobs.
    /// </summary>
    public class JobRunReport
    {
        public JobRunReport(JobSpecificationForRunning jobSpecification, Guid correlationID, Guid jobRunID,
            string parentJobName, DateTime startTime, TimeSpan timeElapsedAtFinish, string[] jobNames)
        {
            JobSpecification = jobSpecification;
            CorrelationID = correlationID;
            JobRunID = jobRunID;
            ParentJobName = parentJobName;
            StartTime = startTime;
            TimeElapsedAtFinish = timeElapsedAtFinish;
            JobNames = jobNames;
        }

        public JobSpecificationForRunning JobSpecification { get; }
        public Guid CorrelationID { get; }
        public Guid JobRunID { get; }
        public string ParentJobName { get; }
        public DateTime StartTime { get; }
        public TimeSpan TimeElapsedAtFinish { get; }
        public string[] JobNames { get; }
        public List<JobRunResult> JobRunResults { get; set; } = new();
        public string ErrorMessage { get; set; }
        public double PercentComplete { get; set; }

        /// <summary>
        /// True when no error message is set and every job succeeded.
        /// </summary>
        public bool WasSuccessful => string.IsNullOrEmpty(ErrorMessage) && JobRunResults.All(r => r.WasSuccessful);
    }

    /// <summary>
    /// Something that went wrong in a job.
    /// </summary>
    public class JobErrorEvent
    {
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// One input row that could not be loaded.
    /// </summary>
    public class RowLevelErrorEvent : JobErrorEvent
    {
        public int RowNumber { get; set; }
    }

    /// <summary>
    /// Rows read, loaded and refused by a job.
    /// </summary>
    public class RecordCountReport
    {
        public int InRowCount { get; set; }
        public int OutRowCount { get; set; }
        public int ErrorRowCount { get; set; }

        public override string ToString()
        {
            return $"Records read: {InRowCount}, loaded: {OutRowCount}, with errors: {ErrorRowCount}";
        }
    }
}
