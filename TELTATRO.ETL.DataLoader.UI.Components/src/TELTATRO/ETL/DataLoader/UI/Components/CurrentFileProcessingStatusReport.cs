/*
 * Shows a data loader's file-import status list as a paged grid that polls a status endpoint on a
 * timer. When a row is picked, it fetches that file's job run report and fills a side panel with
 * info, error and warning messages and run details. OnInitializedAsync builds the shared HTTP
 * client and a one-shot timer, the first render calls Refresh, and each Refresh restarts the timer
 * in its finally block, so polls never overlap and keep going after failures. Visibility of every
 * section comes from computed CSS class properties read during BuildRenderTree. The output-file
 * button downloads through its own client and the browser download service.
 */
using TELTATRO.CQRS.Core.Base;
using TELTATRO.Common.ErrorHandling.Exceptions;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.Core.Converters;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.DataLoader.Core.Domain.Model;
using TELTATRO.ShellFunctions.TimeZone;
using BlazorDownloadFile;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Newtonsoft.Json;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.ProgressBar;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
namespace TELTATRO.ETL.DataLoader.UI.Components
{
    public partial class CurrentFileProcessingStatusReport : ComponentBase
    {
        /// <summary>
        /// Encodes the message as HTML before turning newlines into line breaks, so only the added
        /// br tags are live markup; for "a&lt;b\nc" the result is
        /// "a&amp;lt;b&lt;br/&gt;c&lt;br/&gt;". A null message encodes to null, and the
        /// concatenation then yields just "&lt;br/&gt;".
        /// </summary>
        private static MarkupString GetMarkupForMessage(string message)
        {
            var markup = System.Net.WebUtility.HtmlEncode(message)?.Replace("\n", "<br/>") + "<br/>";
            return new MarkupString(markup);
        }
        /// <summary>
        /// Builds the whole view in one pass: the error banner, the empty-state prompt, the grid
        /// row with its side panel, and a style block. The top-level sections are emitted on every
        /// render and hidden through CSS class properties rather than left out. The numeric
        /// sequence arguments must stay constant for each call site so Blazor's diffing can match
        /// frames between renders.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "id", "errorDiv");
            // Hidden unless primaryErrorMessage is non-empty.
            __builder.AddAttribute(2, "class", errorDivCss);
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "alert alert-danger");
            __builder.AddAttribute(5, "role", "alert");
            __builder.AddMarkupContent(6, "\r\n        ERROR: ");
            // A plain string added as content renders as text, so the message is never parsed as
            // markup.
            __builder.AddContent(7, primaryErrorMessage);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(8, "\r\n\r\n");

            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "id", "noDataDiv");
            __builder.AddAttribute(11, "class", noDataDivCss);
            // Shown only while the report list is null or empty, the exact reverse of the grid row
            // below.
            __builder.AddMarkupContent(12, "<div class=\"alert alert-secondary\" role=\"alert\">\r\n        Please upload a file to start importing data.  Results will be shown here.\r\n    </div>");
            __builder.CloseElement();
            __builder.AddMarkupContent(13, "\r\n\r\n");

            __builder.OpenElement(14, "div");
            // statusReportsAreaCss hides this row under the same condition that shows the
            // empty-state prompt.
            __builder.AddAttribute(15, "class", $"row {statusReportsAreaCss}");
            __builder.AddAttribute(16, "style", "height: 400px");
            __builder.OpenElement(17, "div");
            __builder.AddAttribute(18, "class", "col-8");
            __builder.OpenComponent<SfGrid<StatusReport>>(19);
            // Refresh assigns a new list on each poll, and that new reference is what the grid
            // receives here.
            __builder.AddComponentParameter(20, "DataSource", statusReports);
            __builder.AddComponentParameter(21, "AllowPaging", true);
            __builder.AddComponentParameter(22, "Height", "300");
            __builder.AddComponentParameter(23, "ChildContent", (RenderFragment)((__builder2) => {
                __builder2.OpenComponent<GridPageSettings>(24);
                __builder2.AddComponentParameter(25, "PageSize", 5);
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(26, "\r\n            ");
                __builder2.OpenComponent<GridEvents<StatusReport>>(27);
                // Every row click reaches RowSelected, which skips the report lookup when the
                // click came from the output-file button.
                __builder2.AddComponentParameter(28, "RowSelected", EventCallback.Factory.Create<RowSelectEventArgs<StatusReport>>(this, RowSelected));
                __builder2.CloseComponent();
                __builder2.AddMarkupContent(29, "\r\n            ");
                __builder2.OpenComponent<GridColumns>(30);
                __builder2.AddAttribute(31, "ChildContent", (RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<GridColumn>(32);
                    __builder3.AddComponentParameter(33, "Field", "ID");
                    __builder3.AddComponentParameter(34, "HeaderText", "File ID");
                    __builder3.AddComponentParameter(35, "TextAlign", TextAlign.Center);
                    __builder3.AddComponentParameter(36, "Visible", false);
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(37, "\r\n                ");
                    __builder3.OpenComponent<GridColumn>(38);
                    __builder3.AddComponentParameter(39, "Field", "FileName");
                    __builder3.AddComponentParameter(40, "HeaderText", "File");
                    __builder3.AddComponentParameter(41, "Width", "190");
                    __builder3.CloseComponent();
                    // With the flag on, the Status column uses a template that can replace the
                    // status with Failed; otherwise it is a plain bound field. The branches use
                    // different sequence numbers, so changing the flag replaces the column rather
                    // than updating it.
                    if (ShowFailedRunsAsFailed)
                    {
                        __builder3.OpenComponent<GridColumn>(42);
                        __builder3.AddComponentParameter(43, "Field", "ProcessingStatus");
                        __builder3.AddComponentParameter(44, "HeaderText", "Status");
                        __builder3.AddComponentParameter(45, "Width", "100");
                        __builder3.AddAttribute(46, "Template", (RenderFragment<object>)((context) =>  (__builder4) => {
                    // Template context is typed as object; a row that is not a StatusReport
                    // becomes null, which IsFailedRun treats as not failed and which renders an
                    // empty status.
                    var r = context as StatusReport;
                    if (IsFailedRun(r))
                    {
                        // The data-run-status attribute marks which branch produced the cell.
                        __builder4.AddMarkupContent(47, "<span data-run-status=\"failed\" class=\"text-danger fw-bold\">Failed</span>");
                    }
                    else
                    {
                        __builder4.OpenElement(48, "span");
                        __builder4.AddAttribute(49, "data-run-status", "normal");
                        __builder4.AddContent(50, r?.ProcessingStatus);
                        __builder4.CloseElement();
                    }
                            }));
                        __builder3.CloseComponent();
                    }
                    else
                    {
                        __builder3.OpenComponent<GridColumn>(51);
                        __builder3.AddComponentParameter(52, "Field", "ProcessingStatus");
                        __builder3.AddComponentParameter(53, "HeaderText", "Status");
                        __builder3.AddComponentParameter(54, "Width", "100");
                        __builder3.CloseComponent();
                    }
                    __builder3.OpenComponent<GridColumn>(55);
                    __builder3.AddComponentParameter(56, "Field", "ProcessingArea");
                    __builder3.AddComponentParameter(57, "HeaderText", "Type");
                    __builder3.AddComponentParameter(58, "Width", "100");
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(59, "\r\n                ");
                    __builder3.OpenComponent<GridColumn>(60);
                    __builder3.AddComponentParameter(61, "HeaderText", "Started Processing");
                    __builder3.AddComponentParameter(62, "Width", "130");
                    __builder3.AddAttribute(63, "Template", (RenderFragment<object>)((context) =>  (__builder4) => {
                    var r = context as StatusReport;
                    // The start time is nullable; a null row also yields null here.
                    var startedProcessing = r?.DateStartedProcessing;
                    // The failed check comes first, so a failed Done run with no start time reads
                    // "Not started" instead of "Pending"; without the flag every missing start
                    // time reads "Pending".
                    if (!startedProcessing.HasValue && IsFailedRun(r))
                    {
                        __builder4.AddMarkupContent(64, "<span data-start-time=\"not-started\">Not started</span>");
                    }
                    else if (!startedProcessing.HasValue)
                    {
                        __builder4.AddMarkupContent(65, "<span>Pending</span>");
                    }
                    else
                    {
                        __builder4.OpenElement(66, "span");
                        // DateTime drops the offset and shows the clock time the value carries.
                        __builder4.AddContent(67, startedProcessing.Value.DateTime);
                        __builder4.CloseElement();
                    }

                            }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(68, "\r\n                ");
                    __builder3.OpenComponent<GridColumn>(69);
                    __builder3.AddComponentParameter(70, "HeaderText", "");
                    __builder3.AddComponentParameter(71, "Width", "100");
                    __builder3.AddAttribute(72, "Template", (RenderFragment<object>)((context)=> {
                        // The file name is read once per row outside the inner fragment, so the
                        // click handler captures that row's own name.
                        var outputFileName = (context as StatusReport)?.OutputFileName;
                        return (__builder4) => {
                        // Rows without an output file name get an empty cell.
                        if (!string.IsNullOrEmpty(outputFileName))
                        {
                            __builder4.OpenComponent<SfButton>(73);
                            __builder4.AddComponentParameter(74, "CssClass", outputFileButtonCssClass);
                            // The button click runs alongside the grid's own row selection;
                            // OnStatusReportCommandClicked sets the flag that makes RowSelected
                            // skip the report lookup.
                            __builder4.AddComponentParameter(75, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, async () =>
                            {
                                await OnStatusReportCommandClicked(outputFileName);
                            }));
                            __builder4.AddComponentParameter(76, "data-output-file", "true");
                            __builder4.AddAttribute(77, "ChildContent", (RenderFragment)((__builder5) => {
                                // Falls back to the default button text when the parameter is
                                // blank.
                                __builder5.AddContent(78, outputFileButtonText);
                            }));
                            __builder4.CloseComponent();
                        }
                    };
                    }));
                    __builder3.CloseComponent();
                    __builder3.AddMarkupContent(79, "\r\n                ");
                    __builder3.OpenComponent<GridColumn>(80);
                    __builder3.AddComponentParameter(81, "HeaderText", "Progress");
                    __builder3.AddComponentParameter(82, "Width", "200");
                    // Here __builder is the template's own builder parameter, not the outer one.
                    __builder3.AddAttribute(83, "Template", (RenderFragment<object>)((context) => (__builder) =>
                    {
                        // A failed run shows Failed text in place of the progress bar.
                        if (IsFailedRun(context as StatusReport))
                        {
                            __builder.AddMarkupContent(84, "<span data-run-progress=\"failed\" class=\"text-danger fw-bold\">Failed</span>");
                        }
                        else
                        {
                            __builder.OpenComponent<SfProgressBar>(85);
                            // The bar animates only while the report is below 100 percent.
                            __builder.AddComponentParameter(86, "IsActive", StatusReportIsInProgress(context as StatusReport));
                            __builder.AddComponentParameter(87, "Type", ProgressType.Linear);
                            __builder.AddComponentParameter(88, "Height", "40");
                            // With the range set to 0 and 100, PercentComplete is read directly as
                            // a percentage.
                            __builder.AddComponentParameter(89, "Minimum", 0.0);
                            __builder.AddComponentParameter(90, "Maximum", 100.0);
                            __builder.AddComponentParameter(91, "Theme", Theme.Fabric);
                            __builder.AddComponentParameter(92, "TrackThickness", 18.0);
                            __builder.AddComponentParameter(93, "ProgressThickness", 16.0);
                            __builder.AddComponentParameter(94, "ShowProgressValue", true);
                            // Only a row that is not a StatusReport falls back to 100. This
                            // matches StatusReportIsInProgress treating a null report as not in
                            // progress.
                            __builder.AddComponentParameter(95, "Value", (context as StatusReport)?.PercentComplete ?? 100);
                            __builder.CloseComponent();
                        }
                    }));
                    __builder3.CloseComponent();
                }));
                __builder2.CloseComponent();
            }));
            __builder.CloseComponent();
            __builder.CloseElement();

            __builder.AddMarkupContent(96, "\r\n    ");
            __builder.OpenElement(97, "div");
            __builder.AddAttribute(98, "class", "col-4");
            __builder.OpenElement(99, "div");
            __builder.AddAttribute(100, "class", "pt-0 card-body");
            __builder.OpenElement(101, "div");
            // The info box is hidden while infoMessage is null or empty.
            __builder.AddAttribute(102, "class", jobRunReportInfoMessageCss);
            __builder.OpenElement(103, "div");
            __builder.AddAttribute(104, "class", "alert alert-info");
            __builder.AddAttribute(105, "role", "alert");
            __builder.AddMarkupContent(106, "<h5>Processing Status</h5>\r\n                    ");
            // Encoded and line-broken by GetMarkupForMessage.
            __builder.AddContent(107, GetMarkupForMessage(infoMessage));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(108, "\r\n\r\n            ");

            __builder.OpenElement(109, "div");
            __builder.AddAttribute(110, "class", jobRunReportErrorMessageCss);
            __builder.OpenElement(111, "div");
            __builder.AddAttribute(112, "class", "alert alert-danger");
            __builder.AddAttribute(113, "role", "alert");
            __builder.AddMarkupContent(114, "<h5>Processing Error</h5>");

            // Blank entries are skipped here, but jobRunReportErrorMessageCss only checks that the
            // list has items, so a list of only blank strings still shows the box with just its
            // heading.
            foreach (var message in errorMessages)
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    __builder.OpenElement(115, "div");
                    // An attribute with no value renders as a bare boolean attribute that marks
                    // each error entry.
                    __builder.AddAttribute(116, "data-run-error-message");
                    __builder.AddContent(117, GetMarkupForMessage(message));
                    __builder.CloseElement();
                }
            }

            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(118, "\r\n\r\n            ");

            __builder.OpenElement(119, "div");
            __builder.AddAttribute(120, "class", jobRunReportWarningMessageCss);
            __builder.OpenElement(121, "div");
            __builder.AddAttribute(122, "class", "alert alert-warning");
            __builder.AddAttribute(123, "role", "alert");
            __builder.AddMarkupContent(124, "<h5>File Processed with Warnings</h5>");

            // Warnings follow the same rule as errors: blank entries are skipped while the box's
            // visibility depends only on the list having items.
            foreach (var message in warningMessages)
            {
                if (!string.IsNullOrWhiteSpace(message))
                {
                    __builder.OpenElement(125, "div");
                    __builder.AddContent(126, GetMarkupForMessage(message));
                    __builder.CloseElement();
                }
            }

            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(127, "\r\n\r\n            ");
            // jobRunReportAreaCss shows this list only when the selected file is Done.
            __builder.OpenElement(128, "ul");
            __builder.AddAttribute(129, "class", $"list-group list-group-flush {jobRunReportAreaCss}");
            __builder.OpenElement(130, "li");
            __builder.AddAttribute(131, "class", "list-group-item");
            __builder.AddContent(132, "Job Name: ");
            // The null-conditional chain renders nothing when no report has been loaded.
            __builder.AddContent(133, selectedJobRunReport?.JobSpecification?.JobName);
            __builder.CloseElement();
            __builder.AddMarkupContent(134, "\r\n                ");
            __builder.OpenElement(135, "li");
            __builder.AddAttribute(136, "class", "list-group-item");
            __builder.AddContent(137, "Successful: ");
            // A nullable bool renders as True or False, or nothing when no report is loaded.
            __builder.AddContent(138, selectedJobRunReport?.WasSuccessful);
            __builder.CloseElement();
            __builder.AddMarkupContent(139, "\r\n                ");
            __builder.OpenElement(140, "li");
            __builder.AddAttribute(141, "class", "list-group-item");
            __builder.AddContent(142, "Start Time: ");
            // A missing start time shows the default minimum DateTimeOffset. This list is only
            // visible for Done files.
            __builder.AddContent(143, selectedStatusReport?.DateStartedProcessing.GetValueOrDefault().DateTime);
            __builder.CloseElement();
            __builder.AddMarkupContent(144, "\r\n                ");
            __builder.OpenElement(145, "li");
            __builder.AddAttribute(146, "class", "list-group-item");
            __builder.AddContent(147, "Elapsed: ");
            // Formatted with the "g" standard format string; the whole expression is null when no
            // report is loaded.
            __builder.AddContent(148, selectedJobRunReport?.TimeElapsedAtFinish.ToString("g"));
            __builder.CloseElement();
            __builder.AddMarkupContent(149, "\r\n                ");
            __builder.OpenElement(150, "li");
            __builder.AddAttribute(151, "class", "list-group-item");
            // Shows the record count report taken from the first job result in HandleRowSelection,
            // or nothing if none was taken.
            __builder.AddContent(152, selectedJobRunRecordCountReport?.ToString());
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(153, "\r\n\r\n");
            // Defines hiddenThing, which every visibility property relies on; the rule on the
            // grid's spinner pane keeps the grid's loading overlay from showing.
            __builder.AddMarkupContent(154, "<style>\r\n    .e-grid .e-spinner-pane {\r\n        display: none;\r\n    }\r\n\r\n    .e-grid .e-rowcell {\r\n        font-size: 12px\r\n    }\r\n\r\n    .hiddenThing {\r\n        display: none;\r\n    }\r\n\r\n    .side-status-box {\r\n        max-width: 400px;\r\n        word-wrap: break-word;\r\n    }\r\n</style>");
        }
        /// <summary>
        /// Endpoint that Refresh polls for the full status list.
        /// </summary>
        [Parameter]
        public string StatusReportURL { get; set; }
        /// <summary>
        /// Base of the job run report request; HandleRowSelection appends a slash and the file's
        /// InputFileAggregateID.
        /// </summary>
        [Parameter]
        public string JobRunReportURL { get; set; }
        /// <summary>
        /// Download base; DownloadOutputFile adds a slash before the file name only if the base
        /// lacks one.
        /// </summary>
        [Parameter]
        public string OutputFileDownloadBaseURL { get; set; }
        /// <summary>
        /// Zero means a 20 second poll; otherwise the value is multiplied by 1000, so 5 gives 5000
        /// milliseconds.
        /// </summary>
        [Parameter]
        public int TimerIntervalInSeconds { get; set; }
        /// <summary>
        /// Blank or whitespace falls back to DefaultOutputFileButtonText.
        /// </summary>
        [Parameter]
        public string OutputFileButtonText { get; set; }
        /// <summary>
        /// Blank or whitespace falls back to DefaultOutputFileButtonCssClass.
        /// </summary>
        [Parameter]
        public string OutputFileButtonCssClass { get; set; }
        /// <summary>
        /// Promote completed runs with record-level errors or warnings to the run-level Failed display used by
        /// FileUploadProgressReport. Configuration/job-start failures already have Failed status and remain Failed.
        /// </summary>
        [Parameter]
        public bool ShowFailedRunsAsFailed { get; set; }

        /// <summary>
        /// A run counts as failed only when the flag is on, the file reached Done and it
        /// carries a JobErrorEvents list. The list's presence decides, not its count, and any other
        /// status keeps its normal display.
        /// </summary>
        private bool IsFailedRun(StatusReport statusReport) =>
            ShowFailedRunsAsFailed
            && statusReport != null
            && statusReport.ProcessingStatus == ProcessingStatus.Done
            && statusReport.JobErrorEvents != null;

        private const string DefaultOutputFileButtonText = "Error File";
        private const string DefaultOutputFileButtonCssClass = "e-danger";
        /// <summary>
        /// Computed on each read, so a parameter change takes effect on the next render; the same
        /// text also appears inside the warning messages.
        /// </summary>
        private string outputFileButtonText => !string.IsNullOrWhiteSpace(OutputFileButtonText) ? OutputFileButtonText : DefaultOutputFileButtonText;
        private string outputFileButtonCssClass => !string.IsNullOrWhiteSpace(OutputFileButtonCssClass) ? OutputFileButtonCssClass : DefaultOutputFileButtonCssClass;

        /// <summary>
        /// Set by the output-file button click and cleared by the next RowSelected call, which then
        /// skips its lookup.
        /// </summary>
        private bool _preventRowSelection = false;
        /// <summary>
        /// Current row; HandleRowSelection sets it and clears it again when the report cannot be
        /// found for a Done file.
        /// </summary>
        private StatusReport selectedStatusReport = null;
        /// <summary>
        /// Replaced on each selection; null until a report loads successfully.
        /// </summary>
        private JobRunReport selectedJobRunReport = null;
        /// <summary>
        /// The one record count report taken from the first job result, or null.
        /// </summary>
        private RecordCountReport selectedJobRunRecordCountReport = null;
        /// <summary>
        /// Null only before initialization; OnInitializedAsync sets an empty list, and Refresh
        /// replaces it only after a successful parse.
        /// </summary>
        private List<StatusReport> statusReports = null;
        /// <summary>
        /// Shared by polling and report lookups; downloads build their own client.
        /// </summary>
        private HttpClient httpClient;
        /// <summary>
        /// One-shot timer: AutoReset is off, and Refresh starts it again after each poll.
        /// </summary>
        private System.Timers.Timer timer;
        /// <summary>
        /// Replaced with a new list on each selection rather than cleared.
        /// </summary>
        private List<string> errorMessages = new List<string>();
        private List<string> warningMessages = new List<string>();
        /// <summary>
        /// A local time
        /// </summary>
        private DateTime statusReportLocalStartTime;
        /// <summary>
        /// Set by HandleRowSelection for successful results or for reports that are not ready yet.
        /// </summary>
        private string infoMessage;
        /// <summary>
        /// Cleared at the start of Refresh and after each handled report response; set by failures
        /// and by a missing download.
        /// </summary>
        private string primaryErrorMessage;

        /// <summary>
        /// The report list is hidden unless the selected file is Done. Success styling is
        /// added only when that run does not count as failed.
        /// </summary>
        private string jobRunReportAreaCss => (selectedStatusReport != null && selectedStatusReport.ProcessingStatus == ProcessingStatus.Done) ? !IsFailedRun(selectedStatusReport) ? "alert-success side-status-box" : "side-status-box" : "hiddenThing";
        /// <summary>
        /// Hidden when infoMessage is null or empty.
        /// </summary>
        private string jobRunReportInfoMessageCss => string.IsNullOrEmpty(infoMessage) ? "hiddenThing" : "alert-info side-status-box";
        private string jobRunReportWarningMessageCss => warningMessages.Any() ? "alert-warning side-status-box" : "hiddenThing";
        private string jobRunReportErrorMessageCss => errorMessages.Any() ? "alert-danger side-status-box" : "hiddenThing";
        /// <summary>
        /// This and noDataDivCss are exact opposites, so exactly one of the grid row and the empty
        /// prompt is visible.
        /// </summary>
        private string statusReportsAreaCss => statusReports == null || !statusReports.Any() ? "hiddenThing" : "";
        private string noDataDivCss => statusReports == null || !statusReports.Any() ? "" : "hiddenThing";
        /// <summary>
        /// Drives the top error banner.
        /// </summary>
        private string errorDivCss => !string.IsNullOrEmpty(primaryErrorMessage) ? "" : "hiddenThing";

        /// <summary>
        /// Supplies the user's time zone ID that Refresh passes to the JSON date converter.
        /// </summary>
        [Inject]
        private ITimeZoneQuery TimeZoneQuery { get; set; }

        [Inject]
        private IBlazorDownloadFileService BlazorDownloadFileService { get; set; }
        /// <summary>
        /// Receives the timer setting and the exceptions caught by the handlers.
        /// </summary>
        [Inject]
        private IErrorLogger ErrorLogger { get; set; }

        /// <summary>
        /// Sets up state only; the first fetch waits for OnAfterRenderAsync so it runs after the
        /// first render.
        /// </summary>
        protected override async Task OnInitializedAsync()
        {
            // Initialize the list ot something to avoid null list issue throughout the component code.
            statusReports = new List<StatusReport>();

            // This client stays in use for every poll and report lookup during the component's
            // life.
            httpClient = await CreateApiClient();
            // A zero interval means the parameter was not set, so 20000 milliseconds is used.
            var interval = (TimerIntervalInSeconds == 0) ? 20000 : TimerIntervalInSeconds * 1000;
            ErrorLogger.AddToSystemLog($"Setting timer interval to {interval} milliseconds", LogMetaData.Create("", logTypes: new[] { "CurrentFileProcessingStatusReport", "EDL" }));
            timer = new System.Timers.Timer(interval);
            timer.AutoReset = false; // reset the interval timer for this after each run of the Elapsed event handler, just want to re-run it for a fresh API call
            // Elapsed fires on a thread-pool thread; InvokeAsync moves Refresh onto the renderer's
            // context, which StateHasChanged requires.
            timer.Elapsed += async (o, args) => await InvokeAsync(async () => await Refresh());
        }

        /// <summary>
        /// Runs the first fetch right after the first render and then starts polling.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (firstRender)
            {
                await Refresh();
                // Refresh's finally block also starts the timer, so each later poll is scheduled
                // by the one before it.
                timer.Start();
            }
        }

        /// <summary>
        /// Called with the output file name captured for the clicked row.
        /// </summary>
        public async Task OnStatusReportCommandClicked(string outputFileName)
        {
            try
            {
                // We have to set this to true here on the button click event handler because otherwise it will 
                // fire the row select event which makes the report pop up on the main screen.
                _preventRowSelection = true;

                // Cleared before the download, so a not-found message that it sets stays shown.
                primaryErrorMessage = null;

                // Download failures that throw land in the catch below; a non-success response
                // only sets the banner inside DownloadOutputFile.
                await DownloadOutputFile(outputFileName);
            }
            catch (Exception ex)
            {
                // Logs the exception and shows its message in the top banner.
                ErrorLogger.AddToErrorLog(new SimpleFriendlyException("Could not download output file", "Is the EDL service running?", ex.Message, ex), LogMetaData.None);
                primaryErrorMessage = "Could not download output file.  Error was: " + ex.Message;
            }
        }

        /// <summary>
        /// Entry point from the grid's RowSelected event.
        /// </summary>
        public async Task RowSelected(RowSelectEventArgs<StatusReport> args)
        {
            if (_preventRowSelection)
            {
                await Task.Delay(300);// we need this delay because the prior OnStatusReportCommandClicked setting of _preventRowSelection happens asynchronously so we have to wait on it to get executed first so we don't always prevent the row select for this grid
                // Resetting the flag here lets the next real row click load its report.
                _preventRowSelection = false;
                return;
            }

            // Loads the report for the clicked row's data.
            await HandleRowSelection(args.Data);
        }

        /// <summary>
        /// Clears all per-selection state, fetches the job run report for the selected file and
        /// sorts its outcome into error, warning and info messages. An unsuccessful response for a
        /// Done file whose body holds the Azure not-found text clears the selection; any other
        /// unsuccessful response shows a not-ready message. Exceptions go to the banner, and the
        /// finally block always rerenders.
        /// </summary>
        public async Task HandleRowSelection(StatusReport selected)
        {
            // Reset first so a failed lookup never shows details from the previous row.
            selectedJobRunRecordCountReport = null;
            selectedJobRunReport = null; // prevent any bleed-over from prior use of component
            errorMessages = new List<string>();
            warningMessages = new List<string>();
            infoMessage = null;

            selectedStatusReport = selected;

            // A null selection or missing start time gives the default DateTimeOffset's local
            // time.
            statusReportLocalStartTime = (selectedStatusReport?.DateStartedProcessing).GetValueOrDefault().LocalDateTime;

            try
            {
                // A null selection throws here, and the catch turns that into the banner message.
                var jobRunReportRequestURL = $"{JobRunReportURL}/{selectedStatusReport.InputFileAggregateID}";
                var jobRunReportResponse = await httpClient.GetAsync(jobRunReportRequestURL);
                // The body is read before the status check because the not-found branch searches
                // its text.
                var responseMessage = await jobRunReportResponse.Content.ReadAsStringAsync();

                if (jobRunReportResponse.IsSuccessStatusCode)
                {
                    // Parsed with the custom JobRunReportJsonConverter.
                    selectedJobRunReport = JsonConvert.DeserializeObject<JobRunReport>(responseMessage, new JobRunReportJsonConverter());
                    // TryTake removes one item from the first result's RecordCountReports
                    // collection; which item depends on that collection's type, and no other
                    // result's counts are read.
                    if (selectedJobRunReport != null && selectedJobRunReport.JobRunResults.Any() && selectedJobRunReport.JobRunResults.First().RecordCountReports.TryTake(out var recordCountReport))
                    {
                        selectedJobRunRecordCountReport = recordCountReport;
                    }

                    // The run-level error message goes in first, ahead of any per-result messages.
                    if (!string.IsNullOrEmpty(selectedJobRunReport?.ErrorMessage))
                        errorMessages.Add(selectedJobRunReport.ErrorMessage);

                    foreach (var jobResult in selectedJobRunReport.JobRunResults)
                    {
                        if (!jobResult.WasSuccessful)
                        {
                            // Row-level events are counted by type and every other event counts as
                            // non-record; for 5 events with 3 RowLevelErrorEvent, errorCount is 3
                            // and nonRecordErrorCount is 2.
                            var errorCount = jobResult.JobErrorEvents.OfType<RowLevelErrorEvent>().Count();
                            var nonRecordErrorCount = jobResult.JobErrorEvents.Count - errorCount;

                            // A result with non-record errors adds its ResultMessage once,
                            // skipping duplicates.
                            if (nonRecordErrorCount > 0 && !errorMessages.Contains(jobResult.ResultMessage))
                                errorMessages.Add(jobResult.ResultMessage);

                            if (errorCount > 0)
                            {
                                // Counts cap at "100+": 99 shows "99" and 100 shows "100+".
                                var errorCountDisplay = errorCount < 100 ? errorCount.ToString() : "100+";
                                // The message names the output-file button text so it matches the
                                // button the user sees.
                                var jobIssueMessage = $"There were {errorCountDisplay} errors in job '{jobResult.JobName}'. Please review the {outputFileButtonText}, correct errors, and retry the upload.";

                                if (!warningMessages.Contains(jobIssueMessage))
                                    warningMessages.Add(jobIssueMessage);
                            }

                            // An unsuccessful result with no error events at all reports the plain
                            // status instead.
                            if (errorCount + nonRecordErrorCount == 0)
                                infoMessage = "File processing status is: " + (selected?.ProcessingStatus.ToString() ?? "UNKNOWN");
                        }
                        else
                        {
                            // Each successful result writes the same status text, so later results
                            // simply overwrite it.
                            infoMessage = "File processing status is: " + (selected?.ProcessingStatus.ToString() ?? "UNKNOWN");
                        }
                    }

                    // With the flag on, a failed run that produced no non-blank error gets every
                    // failed result's non-blank ResultMessage added as errors, so the error box is
                    // not left empty.
                    if (ShowFailedRunsAsFailed && !selectedJobRunReport.WasSuccessful && !errorMessages.Any(m => !string.IsNullOrWhiteSpace(m)))
                    {
                        errorMessages.AddRange(selectedJobRunReport.JobRunResults
                            .Where(r => !r.WasSuccessful && !string.IsNullOrWhiteSpace(r.ResultMessage))
                            .Select(r => r.ResultMessage));
                    }
                }
                else if (responseMessage.Contains("Azure.RequestFailedException: The specified resource does not exist")
                    && selected != null
                    && selected.ProcessingStatus == ProcessingStatus.Done)
                {
                    selectedStatusReport = null;
                    errorMessages.Add("Could not find report. Try running the import again.");
                }
                else
                {
                    // Any other unsuccessful response is treated as the report not being produced
                    // yet.
                    infoMessage = "Report will appear here when processing is done.  Current status is: " + (selected?.ProcessingStatus.ToString() ?? "UNKNOWN");
                }
                // Reached only when no exception was thrown, so the catch's banner message is
                // never overwritten.
                primaryErrorMessage = null;
            }
            catch (Exception ex)
            {
                ErrorLogger.AddToErrorLog(new SimpleFriendlyException("Could not get job run report", "Is the EDL service running?", ex.Message, ex), LogMetaData.None);
                primaryErrorMessage = "Could not get job run report.  Error was: " + ex.Message;
            }
            finally
            {
                // Rerenders whether the lookup succeeded, found nothing or threw.
                StateHasChanged();
            }
        }

        /// <summary>
        /// Reloads the status list, sorted newest first, using date conversion for the user's time
        /// zone. On failure the previous list stays in place and the banner shows the error. The
        /// timer is restarted in every case.
        /// </summary>
        public async Task Refresh()
        {
            try
            {
                // Cleared first so a successful poll removes an earlier banner.
                primaryErrorMessage = null;
                var response = await httpClient.GetAsync(StatusReportURL);
                var responseMessage = await response.Content.ReadAsStringAsync();
                // The time zone ID is fetched on each poll and passed to the converter.
                var localTimeZoneID = await TimeZoneQuery.GetUsersTimezoneID();
                var deserializedObject = JsonConvert.DeserializeObject<List<StatusReport>>(responseMessage, new LocalDateTimeConverter(localTimeZoneID));
                // Sorted by DateCreated, newest first, before the grid sees the list.
                this.statusReports = deserializedObject.OrderByDescending(q => q.DateCreated).ToList();

                // Removes the strain on the system memory.
                responseMessage = null;
            }
            catch (Exception ex)
            {
                // The catch leaves statusReports as it was, so the grid keeps the last good data.
                ErrorLogger.AddToErrorLog(new SimpleFriendlyException("Could not get status reports", "Is the EDL service running?", ex.Message, ex), LogMetaData.None);
                primaryErrorMessage = "Could not get status reports.  Error was: " + ex.Message;
            }
            finally
            {
                StateHasChanged();
                // Restarted after the poll finishes, so the next poll comes one full interval
                // after this one ends, even after a failure.
                timer.Start();
            }
        }

        /// <summary>
        /// Downloads one output file with a client created and disposed for this call, buffers the
        /// whole body in memory and passes the bytes to the browser.
        /// </summary>
        private async Task DownloadOutputFile(string fileName)
        {
            using var client = await CreateApiClient();
            // Joins base and name with exactly one slash from the base side: "files" and "files/"
            // both give "files/a.csv" for "a.csv".
            var requestURL = OutputFileDownloadBaseURL.EndsWith("/") ? OutputFileDownloadBaseURL + fileName : OutputFileDownloadBaseURL + "/" + fileName;
            using var response = await client.GetAsync(requestURL);

            // A non-success status sets the banner and returns without throwing; the caller
            // cleared the banner beforehand, so this message stays.
            if (!response.IsSuccessStatusCode)
            {
                primaryErrorMessage = "Error file not found: " + fileName;
                return;
            }

            await using var memoryStream = new MemoryStream();
            // The whole response is copied into memory, and ToArray then makes one more copy for
            // the download call.
            await (await response.Content.ReadAsStreamAsync()).CopyToAsync(memoryStream);

            // Sent with a generic binary content type under the original file name.
            await BlazorDownloadFileService.DownloadFile(fileName, memoryStream.ToArray(), "application/octet-stream");
        }

        private async Task<HttpClient> CreateApiClient()
        {
            // maxed out only because the output file downloads were too large to download in this way at default setting
            return new HttpClient
            {
                MaxResponseContentBufferSize = int.MaxValue
            };
        }

        /// <summary>
        /// Null counts as not in progress; 99 percent is in progress, while 100 or more is not.
        /// </summary>
        private static bool StatusReportIsInProgress(StatusReport statusReport)
        {
            if (statusReport == null) return false;

            return statusReport.PercentComplete < 100;
        }
    }
}
