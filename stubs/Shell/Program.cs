// Stand-in for the shell host: creates the DataLoaderBlick, lets it register its services, and serves
// its pages (interactive server rendering) with the static files of the Blick and its libraries.
//   dotnet run --project stubs/Shell        (http://127.0.0.1:5080, settings in appsettings.json)
using Shell;
using TELTATRO.Blicks.Contracts;
using TELTATRO.ETL.DataLoader.UI.Components;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
// Serves the _content/... files of the referenced libraries also outside Development.
builder.WebHost.UseStaticWebAssets();

var blick = new DataLoaderBlick();
blick.ConfigureServices(builder.Services);
builder.Services.AddSingleton<IBlick>(blick);
builder.Services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();
app.UseStaticFiles();
app.UseAntiforgery();
app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(DataLoaderBlick).Assembly);
app.Run();
