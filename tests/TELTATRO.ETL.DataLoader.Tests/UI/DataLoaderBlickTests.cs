/*
 * Checks how the DataLoaderBlick presents itself to the hosting shell and what its
 * ConfigureServices registers. The first test reads the name, group, version, navigation and
 * widgets. The second resolves every service the screens inject from an empty configuration. The
 * third drives the Syncfusion licence hosted service directly.
 */
using System.Reflection;
using BlazorDownloadFile;
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using Syncfusion.Licensing;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.DataLoader.Core.Domain.Commands;
using TELTATRO.ETL.DataLoader.Core.FileHandling;
using TELTATRO.ETL.DataLoader.UI.Components;
using TELTATRO.ETL.DataLoader.UI.Components.Configuration;
using TELTATRO.ETL.DataLoader.UI.Components.Infrastructure;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.ShellFunctions.TimeZone;
using Xunit;

namespace TELTATRO.ETL.DataLoader.Tests.UI;

public class DataLoaderBlickTests
{
    [Fact]
    public void DescribesItselfToTheShell()
    {
        var blick = new DataLoaderBlick();
        var informational = typeof(DataLoaderBlick).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion;

        Assert.Equal(("DataLoader", "TELTATRO"), (blick.Name, blick.Group));
        // The Blick's version is the informational version without the build metadata after '+',
        // so "1.4.0+abc123" gives "1.4.0".
        Assert.Equal(informational.Split('+')[0], blick.Version);
        var group = Assert.Single(blick.GetNavItems());
        // The three links must appear in this order under the single navigation group.
        Assert.Equal(new[] { "/data-loader/upload", "/data-loader/status", "/data-loader/templates" }, group.Children.Select(c => c.Href));
        Assert.Equal(typeof(TemplateFileManager), Assert.Single(blick.GetWidgets()).ComponentType);
    }

    [Fact]
    public void EmptyConfigurationStillResolvesWhatTheScreensInject()
    {
        using var context = new BunitContext();
        // An empty configuration must still let every screen dependency resolve, so a missing
        // setting only fails when it is used, as the publisher check below shows.
        context.Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().Build());
        new DataLoaderBlick().ConfigureServices(context.Services);

        Assert.NotNull(context.Services.GetRequiredService<IOptions<DataLoaderBlickConfiguration>>().Value);
        Assert.NotNull(context.Services.GetRequiredService<IErrorLogger>());
        // With no SMBFileShare section, the file store defaults to Azure.
        Assert.IsType<AzureFileStorageFileHandler>(context.Services.GetRequiredService<IFileHandler>());
        Assert.NotNull(context.Services.GetRequiredService<ITimeZoneQuery>());
        Assert.NotNull(context.Services.GetRequiredService<IBlazorDownloadFileService>());
        var publisher = context.Services.GetRequiredService<IMessagePublisher<EnqueueFile>>();
        // The publisher throws at the call itself, before any task exists.
        var error = Assert.IsType<InvalidOperationException>(Record.Exception(() => (object)publisher.EnqueueMessage(new EnqueueFile())));
        Assert.Contains("set DataLoaderBlick:MessageBusURL", error.Message);
        // The licence activation is registered as a hosted service, so it runs when the host
        // starts.
        Assert.Contains(context.Services.GetServices<IHostedService>(), s => s is SyncfusionLicenseActivation);
    }

    [Fact]
    public async Task LicenceIsRegisteredOnlyWhenAKeyIsConfigured()
    {
        // A whitespace-only key counts as no key.
        await new SyncfusionLicenseActivation(Options.Create(new DataLoaderBlickConfiguration { SyncfusionLicenseKey = " " })).StartAsync(default);
        // IsKeyRegistered is static state for the whole process, so this blank-key check has to
        // run before the real key is registered on the next line.
        Assert.False(SyncfusionLicenseProvider.IsKeyRegistered);
        await new SyncfusionLicenseActivation(Options.Create(new DataLoaderBlickConfiguration { SyncfusionLicenseKey = "key" })).StartAsync(default);
        Assert.True(SyncfusionLicenseProvider.IsKeyRegistered);
    }
}
