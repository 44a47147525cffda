using BlazorDownloadFile;
using Microsoft.AspNetCore.Components;
using System.Net.Http;
using TELTATRO.Common.Logging;

namespace TELTATRO.ETL.DataLoader.UI.Components;

public partial class TemplateFileManager : ComponentBase
{
    [Parameter] public string TemplateDownloadBaseUrl { get; set; }
    private string _userErrorMessage;

    [Inject] private IErrorLogger ErrorLogger { get; set; }
    [Inject] private IBlazorDownloadFileService BlazorDownloadFileService { get; set; }
    [Inject] private Microsoft.Extensions.Options.IOptions<Configuration.DataLoaderBlickConfiguration> BlickOptions { get; set; }

    /// <summary>
    /// Rendered as a widget the component gets no parameters, so it takes the configured address.
    /// </summary>
    protected override void OnParametersSet() => TemplateDownloadBaseUrl ??= BlickOptions.Value.TemplateDownloadBaseURL;

    /// <summary>
    /// fileName overrides the saved name: "FutureProduction.csv" is fetched but saved as
    /// "VolumeForecasts.csv". When null, the template name is used.
    /// </summary>
    private async Task DownloadFile(string templateName, string fileName = null)
    {
        try
        {
            // Clear the previous error so the alert reflects only this attempt.
            _userErrorMessage = string.Empty;

            using var apiClient = await CreateApiClient();

            // The base URL and template name are joined as is, with no separator added, so the
            // base URL needs its own trailing slash.
            using (var requestContent = await apiClient.GetAsync(TemplateDownloadBaseUrl + templateName))
            {
                // An error status (eg a template that is not there) throws, so it is shown below
                // instead of being saved as the template.
                requestContent.EnsureSuccessStatusCode();
                using var urlStream =
                    await requestContent.Content.ReadAsStreamAsync();

                // The whole body is buffered in memory because the download service takes a byte
                // array.
                using (var stream = new MemoryStream())
                {
                    await urlStream.CopyToAsync(stream);
                    await BlazorDownloadFileService.DownloadFile(fileName ?? templateName, stream.ToArray(),
                        "application/octet-stream");
                }
            }
        }
        catch (Exception e)
        {
            // Any failure is logged and shown in the alert rather than thrown out of the click
            // handler.
            ErrorLogger.AddToErrorLog(e);
            _userErrorMessage = e.Message;
        }
    }

    private Task<HttpClient> CreateApiClient()
    {
        // int.MaxValue (2 GB) is the largest value this property accepts.
        return Task.FromResult(new HttpClient()
        {
            MaxResponseContentBufferSize = int.MaxValue
        });
    }
}
