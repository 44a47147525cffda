// Stand-in of the loader service host: the queue of received EnqueueFile messages and the one worker
// that sends them through Application.Dispatcher, one at a time, off the request threads.
using System.Threading.Channels;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.DataLoader.Core;
using TELTATRO.ETL.DataLoader.Core.Domain.Commands;

namespace LoaderService;

/// <summary>
/// Queues received files and runs each through the pipeline. The catalog's tenants are set up at
/// start and any other tenant when its first message arrives, so its failure is reported too.
/// </summary>
public class LoaderQueue : BackgroundService
{
    private readonly Channel<EnqueueFile> _messages = Channel.CreateUnbounded<EnqueueFile>();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly HashSet<string> _tenantsSetUp = new();
    private readonly Application _application;
    private readonly IErrorLogger _errorLogger;

    /// <summary>
    /// Sets up the given tenants on the application, whose command handlers are set up already.
    /// </summary>
    public LoaderQueue(Application application, IErrorLogger errorLogger, IEnumerable<string> tenantCodes)
    {
        _application = application;
        _errorLogger = errorLogger;
        foreach (var tenantCode in tenantCodes)
        {
            SetupTenantOnce(tenantCode);
        }
    }

    /// <summary>
    /// Adds a message to the queue; the worker sends it later.
    /// </summary>
    public void Enqueue(EnqueueFile command)
    {
        _messages.Writer.TryWrite(command);
    }

    /// <summary>
    /// Runs a read of the read model while no command is being sent, since the read model must not be
    /// enumerated while an update runs.
    /// </summary>
    public async Task<T> Read<T>(Func<T> read)
    {
        await _gate.WaitAsync();
        try
        {
            return read();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Sends each queued message in turn; a failure is logged and the worker goes on.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.Run(async () =>
    {
        await foreach (var command in _messages.Reader.ReadAllAsync(stoppingToken))
        {
            await _gate.WaitAsync(stoppingToken);
            try
            {
                SetupTenantOnce(command.TenantCode);
                await Application.Dispatcher.SendCommand(command, command.TenantCode);
            }
            catch (Exception exception)
            {
                _errorLogger.AddToErrorLog(exception, LogMetaData.Create(command.TenantCode, command.FileName));
            }
            finally
            {
                _gate.Release();
            }
        }
    }, stoppingToken);

    private void SetupTenantOnce(string tenantCode)
    {
        if (_tenantsSetUp.Add(tenantCode))
        {
            _application.SetupTenant(tenantCode);
        }
    }
}
