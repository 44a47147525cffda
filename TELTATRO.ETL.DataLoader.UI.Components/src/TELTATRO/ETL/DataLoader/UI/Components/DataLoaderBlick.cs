/*
 * Registers the DataLoader module with its host. The static constructor computes the version once.
 * ConfigureServices binds the module's configuration section and adds Syncfusion, a hosted license
 * activation, a fallback error logger and the module's components. Navigation entries and a
 * template widget are then exposed to the host.
 */
using System.Collections.Generic;
using System.Reflection;
using TELTATRO.Blicks.Contracts;
using TELTATRO.Common.Logging;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.ETL.DataLoader.UI.Components.Configuration;
using TELTATRO.ETL.DataLoader.UI.Components.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Syncfusion.Blazor;

namespace TELTATRO.ETL.DataLoader.UI.Components;

public sealed class DataLoaderBlick : IBlick
{
    public static readonly string BlickVersion;

    static DataLoaderBlick()
    {
        var informationalVersion = typeof(DataLoaderBlick).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        // Falls back from the informational version to the assembly version, then to "1.0.0".
        var fullVersion = informationalVersion ?? typeof(DataLoaderBlick).Assembly.GetName().Version?.ToString() ?? "1.0.0";

        // Drops build metadata after '+', so "2.3.1+abc" becomes "2.3.1". A value without '+' is
        // kept whole.
        BlickVersion = fullVersion.Split('+')[0];
    }

    public string Name => "DataLoader";
    public string Version => BlickVersion;
    public string Group => "TELTATRO";

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddOptions<DataLoaderBlickConfiguration>()
            .BindConfiguration(DataLoaderBlickConfiguration.SectionName);

        services.AddSyncfusionBlazor();

        services.AddHostedService<SyncfusionLicenseActivation>();

        // TryAdd keeps any IErrorLogger the host registered earlier.
        services.TryAddSingleton<IErrorLogger, ConsoleErrorLogger>();

        services.AddDataLoaderComponents();
    }

    /// <summary>
    /// A parent item with a null route groups the three routed child items.
    /// </summary>
    public IEnumerable<BlickNavItem> GetNavItems() =>
    [
        new BlickNavItem(
            "Data Loader",
            null,
            "cloud-upload",
            [
                new BlickNavItem("Upload Data", "/data-loader/upload", "cloud-upload"),
                new BlickNavItem("Processing Status", "/data-loader/status", "list-check"),
                new("Templates", "/data-loader/templates", "file-earmark-arrow-down")
            ]
        )
    ];

    public IEnumerable<BlickWidget> GetWidgets() =>
    [
        new("Data Loader Templates", typeof(TemplateFileManager))
    ];
}
