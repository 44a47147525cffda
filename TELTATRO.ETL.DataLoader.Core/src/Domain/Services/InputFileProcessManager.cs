/*
 * Turns four pipeline events into the next step for a file: an enqueued file gets a ProcessFile
 * command, a finished job gets an ArchiveFile command carrying a run report, an archived file has
 * that report published, and reported row errors get a PublishOutputDataFile command. The report
 * built when the job finishes travels inside ArchiveFile and comes back on FileArchived, where it
 * is written out under the archived file's new name. Every command gets a fresh ID and reuses the
 * event's AggregateID and CreatedBy, so it acts on the same file for the same creator. No state is
 * kept between events.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TELTATRO.CQRS.Core.ReadModel;
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.ETL.Core.Domain.Events;
using TELTATRO.ETL.DataLoader.Core.Domain.Commands;
using TELTATRO.ETL.DataLoader.Core.Domain.Events;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Services
{
    public class InputFileProcessManager : ISubscribeToAsync<FileEnqueued>, ISubscribeToAsync<JobProcessingFinished>, ISubscribeToAsync<FileArchived>, ISubscribeToAsync<RowLevelErrorsReported>
    {
        private readonly IErrorLogger _errorLogger;
        private readonly IMessageDispatcher _messageDispatcher;

        public InputFileProcessManager(
            IErrorLogger errorLogger,
            IMessageDispatcher messageDispatcher)
        {
            _errorLogger = errorLogger;
            _messageDispatcher = messageDispatcher;
        }

        public async Task Apply(FileEnqueued e, string tenantCode)
        {

            ProcessFile command = new ProcessFile { ID = Guid.NewGuid(), CreatedBy = e.CreatedBy, AggregateID = e.AggregateID };

            // A manually scheduled file gets no command here, and the command built above is
            // simply dropped.
            if (!e.IsProcessingManuallyScheduled)
            {
                await _messageDispatcher.SendCommand(command, tenantCode);
            }

        }

        public async Task Apply(JobProcessingFinished e, string tenantCode)
        {
            // The report covers this one run: its result is the only entry in JobRunResults and
            // the job's name is the only name listed.
            ETL.Core.Domain.Model.JobRunReport report = new ETL.Core.Domain.Model.JobRunReport(
                        e.JobSpecification,
                        e.ID,
                        e.ID,
                        null,
                        e.JobRunResult.StartTime,
                        e.JobRunResult.TimeElapsedAtFinish,
                        new[] { e.JobSpecification.JobName })
            {
                JobRunResults = new List<ETL.Core.Domain.Model.JobRunResult> { e.JobRunResult },
                ErrorMessage = e.JobRunResult.WasSuccessful ? null : e.JobRunResult.ResultMessage,
                PercentComplete = 100.0
            };

            ArchiveFile command = new ArchiveFile
            {
                ID = Guid.NewGuid(),
                CreatedBy = e.CreatedBy,
                AggregateID = e.AggregateID,
                JobRunReport = report
            };

            await _messageDispatcher.SendCommand(command, tenantCode);
        }

        public async Task Apply(FileArchived e, string tenantCode)
        {
            JobRunReportProcessor processor = new JobRunReportProcessor();

            await processor.PublishJobRunReport(e.JobRunReport, e.NewFileName, tenantCode);
        }

        public async Task Apply(RowLevelErrorsReported e, string tenantCode)
        {
            PublishOutputDataFile command = new PublishOutputDataFile
            {
                ID = Guid.NewGuid(),
                AggregateID = e.AggregateID,
                TenantCode = tenantCode,
                CreatedBy = e.CreatedBy,
                OutputDataRows = e.OutputDataRows,
                OutputFileName = e.OutputFileName,

            };

            await _messageDispatcher.SendCommand(command, tenantCode);
        }

    }
}
