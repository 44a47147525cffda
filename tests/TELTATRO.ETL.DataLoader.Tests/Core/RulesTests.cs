/*
 * Checks loader rules in-process with no servers. It covers StatusReport percentages, SMB share
 * parsing and settings completeness, the choice between the Azure handler factory and an SMB
 * handler, share paths kept inside a tenant folder, data-store needs read from job attributes, and
 * argument checks on the report and output publishers.
 */
using TELTATRO.ETL.DataLoader.Core;
using TELTATRO.ETL.DataLoader.Core.Domain.Model;
using TELTATRO.ETL.DataLoader.Core.Domain.Services;
using TELTATRO.ETL.DataLoader.Core.FileHandling;
using Xunit;

namespace TELTATRO.ETL.DataLoader.Tests.Core;

public class RulesTests
{
    [Fact]
    public void PercentCompleteIsARatioUntilDone()
    {
        // Constructed with 180 and 45, the percentage is 45 / 180 = 25.
        var report = new StatusReport(Guid.NewGuid(), Guid.NewGuid(), "T1", "a.csv", "Job", ProcessingStatus.Processing, 180, 45);
        Assert.Equal(25, report.PercentComplete);
        report.UpdateProcessingPercent("Job", 0, 10);
        Assert.Equal(0, report.PercentComplete);
        // Once processing succeeds the percentage is 100, even though counts of 10 and 20 would
        // not give 100 as a ratio.
        report.FileProcessingSucceeded(10, 20);
        Assert.Equal(100, report.PercentComplete);
    }

    /// <summary>
    /// The share must start with two backslashes and have exactly two parts. Spaces around each
    /// part are trimmed and a trailing backslash is allowed. A failed parse returns empty strings
    /// for both outputs.
    /// </summary>
    [Theory]
    [InlineData(@"\\host\share", true, "host", "share")]
    [InlineData(@"\\ host \share\", true, "host", "share")]
    [InlineData(@"host\share", false, "", "")]
    [InlineData(@"\\host", false, "", "")]
    [InlineData(@"\\host\share\sub", false, "", "")]
    public void ShareSplitsIntoHostAndName(string share, bool parses, string host, string name)
    {
        Assert.Equal(parses, SMBFileShareConfiguration.TrySplitShare(share, out var foundHost, out var foundName));
        Assert.Equal((host, name), (foundHost, foundName));
    }

    [Fact]
    public void MissingSettingsNameEachGapAndUnsafeFolder()
    {
        // A whitespace-only value counts as unset, so this section is empty.
        Assert.True(new SMBFileShareConfiguration { EnvironmentFolder = " " }.IsEmpty);
        var partial = new SMBFileShareConfiguration { Share = @"\\host", Username = "u", EnvironmentFolder = " ", FolderName = @"..\Reports" };
        Assert.False(partial.IsEmpty);
        // "\\host" lacks a share name and "..\Reports" is refused although set, so both are listed
        // beside the blank and absent settings. Username, which has a value, is left out.
        Assert.Equal(new[] { "Share", "Password", "EnvironmentFolder", "FolderName" }, partial.MissingSettings());
        Assert.True(Complete().IsComplete);
    }

    [Fact]
    public void FileHandlerChoiceFollowsTheSection()
    {
        // This SMB handler serves only as the object the Azure factory returns, so Assert.Same
        // shows which branch was taken.
        var azure = new SMBFileHandler(Complete(), null);
        Assert.Same(azure, FileHandlerChoice.Choose(null, () => azure, null));
        // A null section and a section with nothing set both fall back to the factory.
        Assert.Same(azure, FileHandlerChoice.Choose(new SMBFileShareConfiguration(), () => azure, null));
        // The factory here throws a plain Exception. Assert.Throws needs exactly
        // InvalidOperationException, so this passes only if a partly filled section is refused
        // without calling the factory.
        var error = Assert.Throws<InvalidOperationException>(() =>
            FileHandlerChoice.Choose(new SMBFileShareConfiguration { Share = @"\\host\share" }, () => throw new Exception("not Azure"), null));
        Assert.Contains("missing: Username, Password, FolderName", error.Message);
        // A complete section yields an SMB handler and never calls the factory.
        Assert.IsType<SMBFileHandler>(FileHandlerChoice.Choose(Complete(), () => throw new Exception("not Azure"), null));
    }

    /// <summary>
    /// Paths are built as EnvironmentFolder\FolderName\tenant\file with forward slashes turned into
    /// backslashes. A space in the tenant, an empty segment, "..", a trailing dot or a wildcard
    /// character each give null.
    /// </summary>
    [Theory]
    [InlineData("T1", "in/a.csv", @"Test\Loader\T1\in\a.csv")]
    [InlineData("T1", @"a.csv", @"Test\Loader\T1\a.csv")]
    [InlineData("T 1", "a.csv", null)]
    [InlineData("T1", "in//a.csv", null)]
    [InlineData("T1", "../a.csv", null)]
    [InlineData("T1", "a.csv.", null)]
    [InlineData("T1", "a?.csv", null)]
    public void SharePathKeepsFilesInsideTheTenantFolder(string tenantCode, string filePath, string expected)
    {
        Assert.Equal(expected, new SMBFileHandler(Complete(), null).SharePathFor(tenantCode, filePath));
    }

    [Fact]
    public void JobRequirementsComeFromTheMarkedJobTypes()
    {
        // StandaloneJob carries [RunsWithoutDataStore] and StoreJob does not. A job name found in
        // no scanned assembly is treated as needing a data store.
        var requirements = new JobRequirementsFromAssemblies(new Dictionary<string, System.Reflection.Assembly> { { "tests", typeof(RulesTests).Assembly } });
        Assert.False(requirements.NeedsDataStore(nameof(StandaloneJob)));
        Assert.True(requirements.NeedsDataStore(nameof(StoreJob)));
        Assert.True(requirements.NeedsDataStore("UnknownJob"));
        var services = new SimpleInjector.Container();
        // Asked through an empty SimpleInjector container, even the marked job is reported as
        // needing a data store.
        Assert.True(JobRequirements.NeedsDataStore(services, nameof(StandaloneJob)));
    }

    [Fact]
    public async Task PublishersRefuseMissingArguments()
    {
        // Assert.ThrowsAsync matches the exact type, so an empty file name must raise plain
        // ArgumentException. A null report, or an empty or null tenant, must raise
        // ArgumentNullException.
        var reports = new JobRunReportProcessor();
        await Assert.ThrowsAsync<ArgumentNullException>(() => reports.PublishJobRunReport(null, "a.csv", "T1"));
        // The report is built from nulls and defaults only so that it is not null.
        await Assert.ThrowsAsync<ArgumentNullException>(() => reports.PublishJobRunReport(new ETL.Core.Domain.Model.JobRunReport(null, default, default, null, default, default, null), "a.csv", ""));
        await Assert.ThrowsAsync<ArgumentException>(() => reports.PublishJobRunReport(new ETL.Core.Domain.Model.JobRunReport(null, default, default, null, default, default, null), "", "T1"));
        var outputs = new OutputFileProcessor();
        await Assert.ThrowsAsync<ArgumentNullException>(() => outputs.PublishOutputFileAsCSV(null, "e.csv", "T1"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => outputs.PublishOutputFileAsCSV(new string[0], "e.csv", null));
        await Assert.ThrowsAsync<ArgumentException>(() => outputs.PublishOutputFileAsCSV(new string[0], "", "T1"));
    }

    /// <summary>
    /// All five settings are set. "Test" and "Loader" become the first two folders of every
    /// expected share path.
    /// </summary>
    private static SMBFileShareConfiguration Complete() => new()
    {
        Share = @"\\localhost\loader", Username = "u", Password = "p", EnvironmentFolder = "Test", FolderName = "Loader"
    };

    [RunsWithoutDataStore]
    public class StandaloneJob
    {
    }

    public class StoreJob
    {
    }
}
