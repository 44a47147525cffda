/*
 * Wires the loader's message handling onto one static dispatcher shared by the whole process. The
 * constructor builds that dispatcher, so it must run before any other method here. SetupTenant
 * registers event subscribers for one tenant: an InputFile, the shared InMemoryStatusReports
 * instance, an InputFileProcessManager and a JobRunReportProcessor. SetupCommandHandlers registers
 * the same four kinds as command handlers, and ClearCommandHandlersAndSubscribers empties the
 * dispatcher again.
 */
using System;
using System.Data.Common;
using TELTATRO.CQRS.Core.CQRS;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.DataLoader.Core.Domain.Model;
using TELTATRO.ETL.DataLoader.Core.Domain.Services;
using TELTATRO.ETL.DataLoader.Core.ReadModel;
using Polly;
using Polly.Retry;

namespace TELTATRO.ETL.DataLoader.Core;

public class Application
{
    private readonly IEventStore _eventStore;
    private readonly IErrorLogger _errorLogger;
    private readonly IServiceProvider _serviceProvider;
    private readonly bool _isInDebugMode;
    /// <summary>
    /// Static and overwritten on every constructor call, so a second Application replaces the
    /// dispatcher that every user of this field sees.
    /// </summary>
    public static IMessageDispatcher Dispatcher;

    public Application(
        IEventStore eventStore,
        IErrorLogger errorLogger,
        IServiceProvider serviceProvider,
        bool isInDebugMode)
    {
        _eventStore = eventStore;
        _errorLogger = errorLogger;
        _serviceProvider = serviceProvider;
        _isInDebugMode = isInDebugMode;
        Dispatcher = new SingleTenantMessageDispatcher(_eventStore, _errorLogger, _serviceProvider, _isInDebugMode);
    }

    public void SetupTenant(string tenantCode)
    {
        InitializeMessageDispatcher(tenantCode);
    }

    private void InitializeMessageDispatcher(string tenantCode)
    {
        Dispatcher.ScanInstanceForSubscribersPerTenant(new InputFile(), tenantCode);
        Dispatcher.ScanInstanceForSubscribersPerTenant(InMemoryStatusReports.Instance, tenantCode);
        Dispatcher.ScanInstanceForSubscribersPerTenant(new InputFileProcessManager(_errorLogger, Dispatcher), tenantCode);
        Dispatcher.ScanInstanceForSubscribersPerTenant(new JobRunReportProcessor(), tenantCode);
    }

    public void ClearCommandHandlersAndSubscribers()
    {
        Dispatcher.ClearHandlersAndSubscribers();
    }

    public void SetupCommandHandlers()
    {
        // New InputFile and InputFileProcessManager objects are created here, separate from those
        // scanned in SetupTenant; only InMemoryStatusReports is the same object in both.
        Dispatcher.ScanInstanceForCommandHandlers(new InputFile());
        Dispatcher.ScanInstanceForCommandHandlers(InMemoryStatusReports.Instance);
        Dispatcher.ScanInstanceForCommandHandlers(new InputFileProcessManager(_errorLogger, Dispatcher));
        Dispatcher.ScanInstanceForCommandHandlers(new JobRunReportProcessor());
    }
}
