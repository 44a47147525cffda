/*
 * Registers the Syncfusion license key from the bound configuration once during host startup,
 * completing synchronously so startup is not delayed; stopping does nothing.
 */
using System.Threading;
using System.Threading.Tasks;
using TELTATRO.ETL.DataLoader.UI.Components.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Syncfusion.Licensing;

namespace TELTATRO.ETL.DataLoader.UI.Components;

/// <summary>
/// Registers the Syncfusion license from configuration when the host starts.
/// </summary>
internal sealed class SyncfusionLicenseActivation : IHostedService
{
    private readonly IOptions<DataLoaderBlickConfiguration> _options;

    public SyncfusionLicenseActivation(IOptions<DataLoaderBlickConfiguration> options)
    {
        _options = options;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // IOptions yields a single value, so a key changed after startup is not picked up.
        var key = _options.Value.SyncfusionLicenseKey;

        // A null, empty or whitespace-only key skips registration without failing startup.
        if (!string.IsNullOrWhiteSpace(key))
        {
            SyncfusionLicenseProvider.RegisterLicense(key);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// The license registration stays in place when the host stops.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
}
