/*
 * Registers the services the Blick's components inject, each built from the
 * DataLoaderBlickConfiguration bound to options, so that section must be configured before the
 * first resolve. The file store is left to FileHandlerChoice, which gets the SMB settings and a
 * factory for the Azure handler. The enqueue publisher posts over HTTP or, without a bus address,
 * is a placeholder.
 */
using BlazorDownloadFile;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.DataLoader.Core.Configuration;
using TELTATRO.ETL.DataLoader.Core.Domain.Commands;
using TELTATRO.ETL.DataLoader.Core.FileHandling;
using TELTATRO.ETL.DataLoader.UI.Components.Configuration;
using TELTATRO.ETL.DataLoader.UI.Components.Infrastructure;
using TELTATRO.Messaging.Core.ServiceBus;
using TELTATRO.ShellFunctions.TimeZone;

namespace TELTATRO.ETL.DataLoader.UI.Components.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers what the Blick's components inject: the file store chosen from the settings, the
    /// publisher that enqueues uploaded files, the user's time zone and the file download service.
    /// </summary>
    public static IServiceCollection AddDataLoaderComponents(this IServiceCollection services)
    {
        services.AddSingleton<IETLDataLoaderUIConfiguration>(provider => Settings(provider));

        services.AddSingleton<IFileHandler>(provider =>
        {
            var errorLogger = provider.GetRequiredService<IErrorLogger>();
            // The Azure handler is built through the factory, so it is only constructed if
            // FileHandlerChoice calls it.
            return FileHandlerChoice.Choose(Settings(provider).SMBFileShare,
                () => new AzureFileStorageFileHandler(Settings(provider), errorLogger), errorLogger);
        });

        // As a singleton this is built once, so one HttpClient serves the app's lifetime.
        services.AddSingleton<IMessagePublisher<EnqueueFile>>(provider =>
        {
            var address = Settings(provider).MessageBusURL;
            // A blank or whitespace address gives the placeholder, which is told the key
            // "DataLoaderBlick:MessageBusURL" it lacks.
            return string.IsNullOrWhiteSpace(address)
                ? new NotConfiguredFileMessagePublisher(nameof(EnqueueFile), $"{DataLoaderBlickConfiguration.SectionName}:{nameof(DataLoaderBlickConfiguration.MessageBusURL)}")
                : new HttpMessagePublisher<EnqueueFile>(nameof(EnqueueFile), address, new HttpClient());
        });

        services.AddScoped<ITimeZoneQuery, UsersTimeZoneQuery>();
        services.AddBlazorDownloadFile();
        return services;
    }

    /// <summary>
    /// IOptions caches its Value, so every call returns the same settings object.
    /// </summary>
    private static DataLoaderBlickConfiguration Settings(IServiceProvider provider)
        => provider.GetRequiredService<IOptions<DataLoaderBlickConfiguration>>().Value;
}
