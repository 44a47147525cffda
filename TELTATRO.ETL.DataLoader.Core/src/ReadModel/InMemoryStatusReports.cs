/*
 * Keeps the latest status report for each input file, per tenant, in one process-wide instance.
 * Each subscribed event only triggers a rebuild. The file's full InputFile event stream is read
 * from the event store resolved through SimpleContainer and replayed onto a new InputFile, and its
 * StatusReport replaces the stored one. Readers fetch reports by tenant and file id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.CQRS.Core.ReadModel;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Events;
using TELTATRO.ETL.DataLoader.Core.Domain.Events;
using TELTATRO.ETL.DataLoader.Core.Domain.Model;
using Polly;

namespace TELTATRO.ETL.DataLoader.Core.ReadModel;

public class InMemoryStatusReports : ISubscribeToAsync<FileEnqueued>,
    ISubscribeToAsync<JobProcessingStarted>, ISubscribeToAsync<JobProcessingFinished>,
    ISubscribeToAsync<ProgressReported>, ISubscribeToAsync<FileArchived>
{
    /// <summary>
    /// Tenant code to aggregate id to report; updates and GetAllByTenantCode lock on this
    /// dictionary.
    /// </summary>
    private Dictionary<string, Dictionary<Guid, StatusReport>> StatusReportsByTenant { get; } = new();
    private static readonly Lazy<InMemoryStatusReports> lazy = new Lazy<InMemoryStatusReports>(() => new InMemoryStatusReports());
    public static InMemoryStatusReports Instance => lazy.Value;

    private InMemoryStatusReports()
    {
    }

    public void Clear()
    {
        StatusReportsByTenant.Clear();
    }

    /// <summary>
    /// Matches on each report's own ID, not on the dictionary key.
    /// </summary>
    public bool IsKnownFile(Guid fileID, string tenantCode)
    {
        if (!StatusReportsByTenant.ContainsKey(tenantCode))
        {
            return false;
        }

        return StatusReportsByTenant[tenantCode].Any(f => f.Value.ID == fileID);
    }

    /// <summary>
    /// Null for an unknown tenant; for a known tenant without that id the dictionary indexer throws
    /// KeyNotFoundException.
    /// </summary>
    public StatusReport GetByID(Guid id, string tenantCode)
    {
        if (!StatusReportsByTenant.ContainsKey(tenantCode))
        {
            return null;
        }

        return StatusReportsByTenant[tenantCode][id];
    }

    /// <summary>
    /// Returns null, not an empty sequence, for a tenant with no reports yet.
    /// </summary>
    public IEnumerable<StatusReport> GetAllByTenantCode(string tenantCode)
    {
        if (!StatusReportsByTenant.ContainsKey(tenantCode))
        {
            return null;
        }

        // A copy taken under the lock that updates take: later updates do not show through it, so
        // enumerating it while an update runs is safe.
        lock (StatusReportsByTenant)
        {
            return StatusReportsByTenant[tenantCode].Values.ToList();
        }
    }

    public async Task Apply(FileEnqueued e, string tenantCode)
    {
        if (string.IsNullOrEmpty(tenantCode))
        {
            throw new ArgumentNullException(nameof(tenantCode));
        }

        if (e.ID == default)
        {
            throw new ArgumentException(nameof(e.ID));
        }

        if (e.AggregateID == default)
        {
            throw new ArgumentException(nameof(e.AggregateID));
        }

        // Only FileEnqueued runs the update through the retry policy; the Polly context is keyed
        // by the aggregate id and carries the error logger under the key "Logger".
        await Policies.RetryPolicyRunningCodeBlockAsync.ExecuteAsync(async _ =>
        {
            await UpdateStatusReportInMemory(e.AggregateID, tenantCode);
        }, new Context(Convert.ToString(e.AggregateID),
            new Dictionary<string, object> { { "Logger", SimpleContainer.Instance.GetInstance<IErrorLogger>() } }));
    }

    public async Task Apply(JobProcessingStarted e, string tenantCode)
    {
        if (string.IsNullOrEmpty(tenantCode))
        {
            throw new ArgumentNullException(nameof(tenantCode));
        }

        if (e.ID == default)
        {
            throw new ArgumentException(nameof(e.ID));
        }

        if (e.AggregateID == default)
        {
            throw new ArgumentException(nameof(e.AggregateID));
        }

        await UpdateStatusReportInMemory(e.AggregateID, tenantCode);
    }

    public async Task Apply(JobProcessingFinished e, string tenantCode)
    {
        if (string.IsNullOrEmpty(tenantCode))
        {
            throw new ArgumentNullException(nameof(tenantCode));
        }

        if (e.ID == default)
        {
            throw new ArgumentException(nameof(e.ID));
        }

        if (e.AggregateID == default)
        {
            throw new ArgumentException(nameof(e.AggregateID));
        }

        await UpdateStatusReportInMemory(e.AggregateID, tenantCode);
    }

    /// <summary>
    /// Unlike the other handlers, ProgressReported and FileArchived are passed on without argument
    /// checks.
    /// </summary>
    public async Task Apply(ProgressReported e, string tenantCode)
    {
        await UpdateStatusReportInMemory(e.AggregateID, tenantCode);
    }

    public async Task Apply(FileArchived e, string tenantCode)
    {
        await UpdateStatusReportInMemory(e.AggregateID, tenantCode);
    }

    /// <summary>
    /// Rebuilding from the whole stream means the stored report reflects every event the store
    /// returned at that moment, whichever event triggered the call. If no stream exists for the
    /// aggregate, nothing is stored or changed.
    /// </summary>
    private async Task UpdateStatusReportInMemory(Guid aggregateID, string tenantCode)
    {
        var eventStore = SimpleContainer.Instance.GetInstance<IEventStore>();
        var inputFileFromSource = new InputFile();
        if (await eventStore.AggregateStreamExists<InputFile>(aggregateID, tenantCode, CancellationToken.None))
        {
            var inputFileEvents = await eventStore.FindEvents<InputFile>(aggregateID, tenantCode, CancellationToken.None);
            inputFileFromSource.ApplyEvents(inputFileEvents);
            var newStatusReport = inputFileFromSource.StatusReport;
            // Only the dictionary write is locked; the event store reads happen outside it, and
            // the report object is replaced whole, never edited in place.
            lock (StatusReportsByTenant)
            {
                if (!StatusReportsByTenant.ContainsKey(tenantCode))
                {
                    StatusReportsByTenant.Add(tenantCode, new Dictionary<Guid, StatusReport>());
                }

                StatusReportsByTenant[tenantCode][aggregateID] = newStatusReport;
            }
        }
    }
}
