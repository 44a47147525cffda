using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.DataLoader.Core.Domain.Commands;
using TELTATRO.ETL.DataLoader.Core.Domain.Model;
using TELTATRO.ETL.DataLoader.Core.FileHandling;
using TELTATRO.ETL.DataLoader.UI.Components.Model;
using TELTATRO.Messaging.Core.ServiceBus;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Newtonsoft.Json;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Popups;
using Syncfusion.Blazor.Spinner;

namespace TELTATRO.ETL.DataLoader.UI.Components;

public partial class DataUploader: ComponentBase
{
    // Messages shown to the user when something goes wrong on screen. They say what happened and
    // what to do about it, plus a plain instruction to contact support - they never expose an
    // exception type, message, stack trace or diagnostic value.
    internal const string StoreFailureMessage =
        "The upload could not be stored. Try again, or contact support if it keeps happening.";

    internal const string ScreenFailureMessage =
        "Something went wrong on the upload screen. Try again, or contact support if it keeps happening.";

    // The failure shown on the screen, or null when there is none.
    private string _userErrorMessage;

    [Inject]
    private IErrorLogger ErrorLogger { get; set; }
    [Inject]
    private IFileHandler FileHandler { get; set; }
    [Inject]
    private IMessagePublisher<EnqueueFile> MessagePublisher { get; set; }

    [Parameter] public string TenantCode { get; set; }
    [Parameter] public EventCallback<(DialogResult, string reason)> UploadFilesDialogClosed { get; set; }

    [Parameter] public IList<JobNameForSelection> AvailableJobsNamesForFileProcessing { get; set; }

    /// <summary>
    ///     Maximum accepted file size, in bytes. Defaults to 500 KB (500 * 1024); set to 0 or less to disable the size
    ///     check.
    /// </summary>
    [Parameter] public long MaxAllowedFileSize { get; set; } = 500 * 1024;

    /// <summary>
    ///     File extensions the file picker accepts, as a comma or semicolon separated list (eg ".csv",
    ///     ".csv,.txt"). An empty list allows any file.
    /// </summary>
    [Parameter] public string AllowedExtensions { get; set; }

    /// <summary>
    /// Job Parameters to be sent to the job enqueued for the uploaded file(s).
    /// Optional. Used by some jobs, like for a bank reconciliation, where we need to send extra parameters to the job, like the bank account number, etc.
    /// </summary>
    [Parameter]
    public IDictionary<string, string> JobParameters { get; set; }

    /// <summary>
    ///     When true (the default), clicking outside the dialog closes it. Set to false to keep the dialog open on an
    ///     outside click.
    /// </summary>
    [Parameter] public bool CloseOnOutsideClick { get; set; } = true;

    private bool uploadFilesDialogVisible { get; set; }

    private string uploaderCss =>
        this.isVisibleSavingFileProcessIndicator
            ? "opacity30"
            : "";

    private string jobNameSelectionAreaCss =>
        needToSelectJobName is false
            ? "hiddenThing"
            : "";

    private SfDialog uploadFilesDialog;

    private List<string> savedFileNames;

    private ICollection<SelectedFile> _uploadFiles;

    private SfListBox<string, JobNameForSelection> jobNameSelectListBox;
    private bool isVisibleSavingFileProcessIndicator = false;
    private bool needToSelectJobName = false;
    private string selectedJobName { get; set; }

    private bool hasPickedFile =>
        _uploadFiles is { Count: > 0 };

    // A picked file needs the job chosen - whether picked now or pre-filled by a lone job name -
    // before it can be processed.
    private bool isJobNameChoiceMissing =>
        hasPickedFile
        && AvailableJobsNamesForFileProcessing is { Count: > 0 }
        && string.IsNullOrEmpty(selectedJobName);

    // Process File needs a picked file and the chosen job, and stays off while the file is being saved.
    private bool isDisabledProcessFileButton =>
        isVisibleSavingFileProcessIndicator
        || hasPickedFile is false
        || string.IsNullOrEmpty(selectedJobName);

    // The only job name handed down, or null when there are none or several.
    private string loneJobNameOrNull =>
        AvailableJobsNamesForFileProcessing is { Count: 1 }
            ? AvailableJobsNamesForFileProcessing[0].JobName
            : null;

    private async Task DialogVisibilityChanged(bool isVisible)
    {
        try
        {
            _userErrorMessage = null;

            uploadFilesDialogVisible = isVisible;
            if (isVisible)
            {
                // ResetForm(false) never calls back here, so opening does not loop.
                await ResetForm(false);
            }
        }
        // Any failure (eg while resetting the form) is captured silently and shown on the dialog,
        // never left unhandled to surface as a Blazor error screen. The dialog is already open, so
        // the message appears where the user is.
        catch (Exception ex)
        {
            this.ErrorLogger.AddToErrorLog(ex, LogMetaData.Create(TenantCode));
            _userErrorMessage = ScreenFailureMessage;
        }
    }

    private async Task ResetForm(bool shouldCloseDialog)
    {
        try
        {
            if (shouldCloseDialog)
            {
                // The call back into DialogVisibilityChanged passes false, which skips the reset
                // there, so the two methods do not recurse.
                await DialogVisibilityChanged(false);
            }

            // The fields are cleared only once the list box reference exists. Before the dialog
            // content has rendered, this block is skipped.
            if (this.jobNameSelectListBox is not null)
            {
                await this.jobNameSelectListBox.SelectAllAsync(false);

                this.needToSelectJobName = false;
                this.selectedJobName = null;
                this.isVisibleSavingFileProcessIndicator = false;
                this.savedFileNames = [];
                this._uploadFiles = null;
            }

            // A reset clears any message left over from a previous attempt. Like everything in
            // this method, it runs inside the error boundary.
            _userErrorMessage = null;
        }
        // Any failure (eg discarding the form state) is captured silently and reported on the
        // dialog, never left unhandled to surface as a Blazor error screen.
        catch (Exception ex)
        {
            this.ErrorLogger.AddToErrorLog(ex, LogMetaData.Create(TenantCode));
            _userErrorMessage = ScreenFailureMessage;
        }
    }

    private async Task SendFileForProcessing()
    {
        try
        {
            this.isVisibleSavingFileProcessIndicator = true;
            this.StateHasChanged();

            // Files are stored before any command is published, so a queued job never names a file
            // that has not been stored yet.
            await this.StoreUploadedFiles();
            await this.PublishEnqueueFileCommands();

            await Task.Delay(500);
            await this.UploadFilesDialogClosed.InvokeAsync((DialogResult.Success, null));

            await this.ResetForm(true);
            await DialogVisibilityChanged(false);
        }
        catch (Exception ex)
        {
            this.ErrorLogger.AddToErrorLog(ex, LogMetaData.Create(TenantCode));

            _userErrorMessage = StoreFailureMessage;
            // The parent receives the same message the dialog shows, never the exception text.
            await this.UploadFilesDialogClosed.InvokeAsync((DialogResult.Failure, StoreFailureMessage));
        }
    }

    private async Task StoreUploadedFiles()
    {
        // savedFileNames is replaced only once every file has been stored. If storing throws, it
        // keeps its previous value.
        this.savedFileNames = await StoreFiles(FileHandler, TenantCode, this._uploadFiles);
        StateHasChanged();
    }

    internal static async Task<List<string>> StoreFiles(IFileHandler fileHandler, string tenantCode,
        IEnumerable<SelectedFile> files)
    {
        var storedNames = new List<string>();
        foreach (var file in files)
        {
            if (file.Stream is null)
            {
                // One file without a stream stops the whole batch. Files stored before it stay
                // stored, and no command is published, because publishing only starts after
                // StoreFiles returns.
                throw new Exception($"File '{file.Name}' has no stream. Could not upload.");
            }

            // Every selection gets its own name: the user's original name plus a second-resolution
            // timestamp and a random token. The timestamp alone is not unique - two jobs kicked off
            // in the same wall-clock second, or the same file re-uploaded, were about to write to
            // and read back the same path. The combination is unique per attempt.
            var storedName = BuildStoredFileName(file.Name);
            await fileHandler.UploadNewToProvider(tenantCode, storedName, file.Stream);
            storedNames.Add(storedName);
        }

        return storedNames;
    }

    internal static string BuildStoredFileName(string originalName)
    {
        var baseName = Path.GetFileNameWithoutExtension(originalName);
        var extension = Path.GetExtension(originalName);
        // The "N" format gives 32 hex digits with no hyphens, and only the first 12 are kept.
        var token = Guid.NewGuid().ToString("N")[..12];

        // The timestamp is UTC. "report.csv" becomes "report_yyyyMMddHHmmss_<12 hex>.csv", a name
        // without an extension gets none, and any directory part of the original name is dropped.
        return $"{baseName}_{DateTime.UtcNow:yyyyMMddHHmmss}_{token}{extension}";
    }

    private async Task PublishEnqueueFileCommands()
    {
        var commands = CreateEnqueueFileCommands(this.TenantCode, this.selectedJobName, this.savedFileNames,
            this.JobParameters);

        foreach (var enqueueFileCommand in commands)
        {
            await this.MessagePublisher.EnqueueMessage(enqueueFileCommand, TypeNameHandling.None);
        }
    }

    internal sealed record SelectedFile(string Name, MemoryStream Stream);

    // One EnqueueFile per stored source file, every one for the same job.
    public static IReadOnlyList<EnqueueFile> CreateEnqueueFileCommands(string tenantCode, string jobName,
        IEnumerable<string> savedFileNames, IDictionary<string, string> jobParameters)
    {
        return savedFileNames
            .Select(savedFileName => new EnqueueFile
            {
                ID = Guid.NewGuid(),
                AggregateID = Guid.NewGuid(),

                TenantCode = tenantCode,
                JobNameToRun = jobName,

                FileName = savedFileName,

                JobParameters = jobParameters is null
                    ? null
                    : new Dictionary<string, string>(jobParameters)
            })
            .ToList();
    }

    /// <summary>
    ///     Reason an uploaded file is refused, or null when it is acceptable. Pure so both guards - size and type - are
    ///     unit-testable without a browser or a Blazor component.
    /// </summary>
    public static string GetFileRefusalReason(
        string fileName,
        long fileSize,
        string allowedExtensions,
        long maxAllowedFileSize)
    {
        // Size is checked before type, so a file that fails both gets the size reason. The limit
        // is inclusive: with the default 512000, a 512000-byte file passes and a 512001-byte file
        // is refused.
        if (maxAllowedFileSize > 0 && fileSize > maxAllowedFileSize)
        {
            return $"File was too large. Max size is: {maxAllowedFileSize} bytes";
        }

        if (!IsAllowedExtension(fileName, allowedExtensions))
        {
            return $"Only {allowedExtensions} extensions are allowed.";
        }

        return null;
    }

    /// <summary>
    ///     True when the file's extension, leading dot included, is one of the allowed extensions. Items are matched
    ///     case-insensitively; a trailing "*" makes an item a prefix match (eg ".xl*" accepts .xlsx and .xls). An
    ///     empty list accepts any file.
    /// </summary>
    public static bool IsAllowedExtension(string fileName, string allowedExtensions)
    {
        if (string.IsNullOrWhiteSpace(allowedExtensions))
        {
            return true;
        }

        // GetExtension keeps the leading dot, so "Data.CSV" gives ".CSV" and matches ".csv". A
        // name ending in a dot, or with no dot, gives an empty extension.
        var extension = Path.GetExtension(fileName ?? string.Empty);
        if (string.IsNullOrEmpty(extension))
        {
            return false;
        }

        var entries = allowedExtensions.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // A trailing "*" is trimmed before the prefix match, so ".xl*" becomes ".xl". A bare "*"
        // trims to an empty prefix and accepts any extension, but a file with no extension is
        // still refused above.
        return entries.Any(allowed => allowed.EndsWith('*')
            ? extension.StartsWith(allowed.TrimEnd('*'), StringComparison.OrdinalIgnoreCase)
            : extension.Equals(allowed, StringComparison.OrdinalIgnoreCase));
    }

    // The file the selector picked, or null when the selection was cancelled. Browsers fire the
    // change event with FileCount 0 when the user closes the OS dialog without choosing anything;
    // reading args.File indexes Files[0] of a zero-length list and throws.
    internal static IBrowserFile PickedFileOrNull(InputFileChangeEventArgs args)
        => args.FileCount > 0 ? args.File : null;
    
    // The file picker's accept attribute: the extension list as given, or null when anything goes
    // (empty list, or any entry holding a "*"). The picker only filters what the OS dialog shows;
    // IsAllowedExtension stays the decision of record.
    internal static string BuildAcceptAttribute(string allowedExtensions)
    {
        if (string.IsNullOrWhiteSpace(allowedExtensions))
        {
            return null;
        }

        var entries = allowedExtensions.Split([',', ';'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The accept attribute has no prefix form, so any "*" anywhere drops the filter
        // altogether. A list made only of separators, such as ";,", splits to no entries and is
        // treated the same way.
        if (entries.Length == 0 || entries.Any(entry => entry.Contains('*')))
        {
            return null;
        }

        // The picker expects a comma-separated list, so ".csv; .txt" becomes ".csv,.txt".
        return string.Join(",", entries);
    }

    private async Task UserSelectedFile(InputFileChangeEventArgs args)
    {
        var file = PickedFileOrNull(args);
        // No file chosen: the dialog was cancelled. There is nothing to reset, and the completion
        // callback must not run - it would overwrite a file picked earlier in this session with
        // the lone job name and re-arm the process-file button.
        if (file is null)
        {
            return;
        }

        try
        {
            _userErrorMessage = null;

            var refusalReason = GetFileRefusalReason(file.Name, file.Size, this.AllowedExtensions,
                this.MaxAllowedFileSize);
            if (refusalReason is not null)
            {
                _userErrorMessage = $"File '{file.Name}' could not be processed. Make sure the file is in the correct format, check the file extension, or try a different file. Error was: {refusalReason}";
                return;
            }

            // The whole file is buffered in memory, bounded by the read limit below.
            var fileStream = new MemoryStream();
            // With the size check on, the read limit equals MaxAllowedFileSize, so it agrees with the
            // check above. With the check off (0 or less), the file's own size is the limit, which
            // keeps the library's default cap from refusing a larger file.
            await using var browserStream = file.OpenReadStream(this.MaxAllowedFileSize > 0 ? this.MaxAllowedFileSize : file.Size);
            await browserStream.CopyToAsync(fileStream);
            // CopyToAsync leaves the position at the end of the stream. Without this rewind, the later
            // upload would read nothing and store an empty file.
            fileStream.Position = 0;

            // One file at a time, matching the single "Browse..." selection the view offers.
            _uploadFiles = [new SelectedFile(file.Name, fileStream)];
        }
        catch (Exception ex)
        {
            this.ErrorLogger.AddToErrorLog(ex, LogMetaData.Create(TenantCode));
            _userErrorMessage = ScreenFailureMessage;
        }
        finally
        {
            // This runs for every outcome past the cancel check, including a refused file or a
            // failed read, so the job selection area is shown and the lone job name is applied
            // in each of those cases.
            FilesUploadedCompleted();
        }
    }

    private void FilesUploadedCompleted()
    {
        // The one job name handed down, if any, is the one possible answer - set it as the value now
        // rather than leaving the field empty. With zero or several names there is no answer to take.
        this.selectedJobName = loneJobNameOrNull;

        // This un-hides the job selection area, which uses the hiddenThing class while the flag is
        // false.
        this.needToSelectJobName = true;
        StateHasChanged();
    }

    private async Task CloseFilesDialogOnOutsideClick(OverlayModalClickEventArgs args)
    {
        // An outside click closes the dialog only when CloseOnOutsideClick allows it.
        if (CloseOnOutsideClick)
        {
            await CloseFilesDialog(args);
        }
    }

    private async Task CloseFilesDialog(object args)
    {
        try
        {
            // The parent hears of a cancel only while the dialog is showing. A close event on a
            // hidden dialog sends no callback.
            if (uploadFilesDialog.Visible)
            {
                // The parent is told the dialog was cancelled, whether by the close icon or an outside click.
                await this.UploadFilesDialogClosed.InvokeAsync((DialogResult.Cancelled, null));
                await this.DialogVisibilityChanged(false);
            }

            _userErrorMessage = null;
        }
        // Any failure (eg while closing the dialog) is captured silently and shown on the dialog,
        // never left unhandled to surface as a Blazor error screen.
        catch (Exception ex)
        {
            this.ErrorLogger.AddToErrorLog(ex, LogMetaData.Create(TenantCode));
            _userErrorMessage = ScreenFailureMessage;
        }
    }

    public async Task ShowDialog()
    {
        try
        {
            await uploadFilesDialog.ShowAsync();

            // async await is being used because, when the first time this.jobNameSelectListBox, it
            // is not null and then - when executing the method below - it hasn't been initialized
            // because we are in the middle of another method execution. And bumm! error!
            if (jobNameSelectListBox is not null)
            {
                await jobNameSelectListBox.SelectAllAsync(false);
            }

            // A fresh opening clears any message left over from the previous attempt.
            _userErrorMessage = null;
        }
        // Any failure (eg opening the dialog) is captured silently and shown on the dialog, never
        // left unhandled to surface as a Blazor error screen.
        catch (Exception ex)
        {
            this.ErrorLogger.AddToErrorLog(ex, LogMetaData.Create(TenantCode));
            _userErrorMessage = ScreenFailureMessage;
        }
        finally
        {
            // Runs even when opening fails, so a fresh opening always starts with the job
            // selection area hidden.
            needToSelectJobName = false;
        }
    }
}
