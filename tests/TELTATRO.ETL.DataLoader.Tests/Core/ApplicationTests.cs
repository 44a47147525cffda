/*
 * Builds an Application from the shared SimpleContainer with an in-memory event store and a
 * console logger. It sets up the command handlers and tenant T1, then sends a manually scheduled
 * EnqueueFile through the static Application.Dispatcher. It then checks the in-memory status read
 * model: one Queued report that has not started, lookups by ID and by tenant, and how a listing
 * already being read behaves when a later enqueue adds a file.
 */
using TELTATRO.Common.Logging;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.ETL.DataLoader.Core;
using TELTATRO.ETL.DataLoader.Core.Domain.Commands;
using TELTATRO.ETL.DataLoader.Core.Domain.Model;
using TELTATRO.ETL.DataLoader.Core.ReadModel;
using Xunit;

namespace TELTATRO.ETL.DataLoader.Tests.Core;

public class ApplicationTests
{
    [Fact]
    public async Task ManuallyScheduledFileIsQueuedAndNotStarted()
    {
        var container = SimpleContainer.Instance;
        container.RegisterInstance<IEventStore>(new InMemoryEventStore());
        container.RegisterInstance<IErrorLogger>(new ConsoleErrorLogger());
        // The same container is read for the store and logger and also handed to Application, so
        // both sides see the same registrations.
        var application = new Application(container.GetInstance<IEventStore>(), container.GetInstance<IErrorLogger>(), container, false);
        application.SetupCommandHandlers();
        application.SetupTenant("T1");

        var command = new EnqueueFile { AggregateID = Guid.NewGuid(), FileName = "a.csv", TenantCode = "T1", JobNameToRun = "ImportWells", IsProcessingManuallyScheduled = true };
        await Application.Dispatcher.SendCommand(command, "T1");

        // Assert.Single fails unless exactly one report exists for T1, and returns that report.
        var report = Assert.Single(InMemoryStatusReports.Instance.GetAllByTenantCode("T1"));
        Assert.Equal("a.csv", report.FileName);
        Assert.Equal(ProcessingStatus.Queued, report.ProcessingStatus);
        // A manually scheduled file is only queued, so no start date is recorded.
        Assert.Null(report.DateStartedProcessing);
        Assert.True(InMemoryStatusReports.Instance.IsKnownFile(report.ID, "T1"));
        // Assert.Same requires the ID lookup to return the very object the listing gave, not an
        // equal copy.
        Assert.Same(report, InMemoryStatusReports.Instance.GetByID(command.AggregateID, "T1"));
        // A tenant with no files gives null, not an empty sequence.
        Assert.Null(InMemoryStatusReports.Instance.GetAllByTenantCode("T9"));

        // A listing being read is not broken by a file enqueued meanwhile.
        using var listed = InMemoryStatusReports.Instance.GetAllByTenantCode("T1").GetEnumerator();
        Assert.True(listed.MoveNext());
        await Application.Dispatcher.SendCommand(new EnqueueFile { AggregateID = Guid.NewGuid(), FileName = "b.csv", TenantCode = "T1", JobNameToRun = "ImportWells", IsProcessingManuallyScheduled = true }, "T1");
        // The enumerator was taken over the one-item listing before b.csv arrived. It ends without
        // yielding b.csv and without throwing, so it walks the items present when it was taken.
        Assert.False(listed.MoveNext());
    }
}
