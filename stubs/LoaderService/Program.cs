// Stand-in of the loader service host (the host of TELTATRO.ETL.DataLoader.Core and the server the
// Processing Status screen calls). Fills SimpleContainer, builds Application, and serves:
//   POST /messages/EnqueueFile                     an EnqueueFile as JSON (HttpMessagePublisher), queued
//   GET  /status/{tenantCode}                      the tenant's status reports (JSON, [] when none)
//   GET  /jobrunreport/{tenantCode}/{aggregateId}  the archived file's .report; else 404/500 with the error
//   GET  /outputfile/{tenantCode}/{fileName}       a stored file, e.g. an error CSV; 404 when missing
// Settings (appsettings.json, environment or --Name=value): the "DataLoaderBlick" section, "Tenants", Urls.
//   dotnet run --project stubs/LoaderService -- --urls http://127.0.0.1:5081
using System.Reflection;
using LoaderService;
using LoaderService.Engine;
using Newtonsoft.Json;
using TELTATRO.Common.Logging;
using TELTATRO.Common.SimpleLogging.Console;
using TELTATRO.Common.Tenancy;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.CQRS.Core.EventStore;
using TELTATRO.ETL.Core;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using TELTATRO.ETL.DataLoader.Core;
using TELTATRO.ETL.DataLoader.Core.Domain.Commands;
using TELTATRO.ETL.DataLoader.Core.Domain.Model;
using TELTATRO.ETL.DataLoader.Core.FileHandling;
using TELTATRO.ETL.DataLoader.Core.ReadModel;
using TELTATRO.ETL.DataLoader.UI.Components.Configuration;
using TELTATRO.ETL.DataLoader.UI.Components.Infrastructure;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
var settings = builder.Configuration.GetSection(DataLoaderBlickConfiguration.SectionName).Get<DataLoaderBlickConfiguration>() ?? new DataLoaderBlickConfiguration();
var tenants = builder.Configuration.GetSection("Tenants").Get<List<Tenant>>() ?? new List<Tenant>();

var errorLogger = new ConsoleErrorLogger();
var eventStore = new InMemoryEventStore();
var fileHandler = FileHandlerChoice.Choose(settings.SMBFileShare, () => new AzureFileStorageFileHandler(settings, errorLogger), errorLogger);
var container = SimpleContainer.Instance;
container.RegisterInstance<IEventStore>(eventStore);
container.RegisterInstance<IErrorLogger>(errorLogger);
container.RegisterInstance<IFileHandler>(fileHandler);
container.RegisterInstance<ITenantCatalog>(new TenantCatalog(tenants));
container.RegisterInstance<IJobRequirements>(new JobRequirementsFromAssemblies(new Dictionary<string, Assembly> { { "engine", typeof(ImportWells).Assembly } }));
container.RegisterInstance<IJobRunnerFactory<IEnumerable<DomainEvent>, IJobEventSourced>>(new CsvJobRunnerFactory());

var application = new Application(eventStore, errorLogger, container, false);
application.SetupCommandHandlers();
var queue = new LoaderQueue(application, errorLogger, tenants.Select(t => t.TenantCode));
builder.Services.AddHostedService(_ => queue);
var app = builder.Build();

app.MapPost("/messages/EnqueueFile", async (HttpRequest request) =>
{
    using var reader = new StreamReader(request.Body);
    var command = JsonConvert.DeserializeObject<EnqueueFile>(await reader.ReadToEndAsync());
    queue.Enqueue(command);
    return Results.Text(command.AggregateID.ToString(), statusCode: StatusCodes.Status202Accepted);
});

app.MapGet("/status/{tenantCode}", async (string tenantCode) => Results.Text(await queue.Read(() =>
    JsonConvert.SerializeObject(InMemoryStatusReports.Instance.GetAllByTenantCode(tenantCode) ?? Enumerable.Empty<StatusReport>())), "application/json"));

app.MapGet("/jobrunreport/{tenantCode}/{aggregateId:guid}", (string tenantCode, Guid aggregateId) => Serve(async () =>
{
    var statusReport = await queue.Read(() => InMemoryStatusReports.Instance.GetByID(aggregateId, tenantCode))
        ?? throw new KeyNotFoundException($"No file '{aggregateId}' is known for tenant '{tenantCode}'.");
    return await Download(tenantCode, Path.GetFileNameWithoutExtension(statusReport.FileName) + ".report", "application/json");
}));

app.MapGet("/outputfile/{tenantCode}/{fileName}", (string tenantCode, string fileName) => Serve(() => Download(tenantCode, fileName, "text/csv")));

app.Run();

// The whole file, read through the IFileHandler.
async Task<IResult> Download(string tenantCode, string fileName, string contentType)
{
    using var stream = await fileHandler.DownloadFromProvider(tenantCode, fileName);
    using var copy = new MemoryStream();
    await stream.CopyToAsync(copy);
    return Results.Bytes(copy.ToArray(), contentType);
}

// The answer, or the exception's full text (which the status screen matches on): 404 when the file or
// report is missing, else 500.
async Task<IResult> Serve(Func<Task<IResult>> serve)
{
    try
    {
        return await serve();
    }
    catch (Exception exception)
    {
        var missing = exception is KeyNotFoundException or FileNotFoundException || (exception as Azure.RequestFailedException)?.Status == 404;
        errorLogger.AddToSystemLog(exception.Message, LogMetaData.None);
        return Results.Text(exception.ToString(), "text/plain", statusCode: missing ? StatusCodes.Status404NotFound : StatusCodes.Status500InternalServerError);
    }
}
