/*
 * Covers DataUploader's static rules directly, without rendering: the file refusal reason,
 * extension matching, the accept attribute, stored file names and the enqueue commands built for
 * each stored file.
 */
using TELTATRO.ETL.DataLoader.UI.Components;
using Xunit;

namespace TELTATRO.ETL.DataLoader.Tests.UI;

public class DataUploaderRulesTests
{
    /// <summary>
    /// A file of exactly the maximum size passes and one byte more fails. The third case shows that
    /// size is checked before type, and a maximum of 0 turns the size check off, so 999999 bytes
    /// pass.
    /// </summary>
    [Theory]
    [InlineData("a.csv", 512000, ".csv", 512000, null)]
    [InlineData("a.csv", 512001, ".csv", 512000, "File was too large. Max size is: 512000 bytes")]
    [InlineData("a.txt", 512001, ".csv", 512000, "File was too large. Max size is: 512000 bytes")]
    [InlineData("a.txt", 10, ".csv", 512000, "Only .csv extensions are allowed.")]
    [InlineData("a.txt", 999999, ".csv;.txt", 0, null)]
    public void RefusalReasonChecksSizeBeforeType(string name, long size, string allowed, long max, string expected)
    {
        Assert.Equal(expected, DataUploader.GetFileRefusalReason(name, size, allowed, max));
    }

    /// <summary>
    /// Matching ignores case and takes comma-separated entries with spaces. A trailing '*' works as
    /// a prefix, so ".xl*" accepts ".xlsx". A name with no extension is rejected even for "*", and
    /// anything is allowed when the list is blank.
    /// </summary>
    [Theory]
    [InlineData("Data.CSV", ".csv", true)]
    [InlineData("book.xlsx", ".csv, .xl*", true)]
    [InlineData("noext", "*", false)]
    [InlineData("a.txt", ".csv", false)]
    [InlineData("a.txt", " ", true)]
    public void ExtensionsMatchIgnoringCaseWithPrefixes(string name, string allowed, bool expected)
    {
        Assert.Equal(expected, DataUploader.IsAllowedExtension(name, allowed));
    }

    /// <summary>
    /// Entries split on ';' or ',' are trimmed and joined with ','. Any wildcard entry, or a list
    /// with no entries, yields null.
    /// </summary>
    [Theory]
    [InlineData(".csv; .txt", ".csv,.txt")]
    [InlineData(".csv,.xl*", null)]
    [InlineData(";,", null)]
    [InlineData("", null)]
    public void AcceptAttributeListsPlainExtensionsOnly(string allowed, string expected)
    {
        Assert.Equal(expected, DataUploader.BuildAcceptAttribute(allowed));
    }

    [Fact]
    public void StoredNamesAreUniqueAndKeepTheExtension()
    {
        // The folder part is dropped, and the name becomes the stem, 14 digits, 12 hex characters,
        // then the original extension.
        var first = DataUploader.BuildStoredFileName(@"in/report.csv");
        Assert.Matches(@"^report_\d{14}_[0-9a-f]{12}\.csv$", first);
        Assert.NotEqual(first, DataUploader.BuildStoredFileName("report.csv"));
        // With no extension, nothing is appended after the hex part.
        Assert.Matches(@"^noext_\d{14}_[0-9a-f]{12}$", DataUploader.BuildStoredFileName("noext"));
    }

    [Fact]
    public void OneEnqueueCommandPerStoredFileWithItsOwnParameters()
    {
        var parameters = new Dictionary<string, string> { { "account", "42" } };
        var commands = DataUploader.CreateEnqueueFileCommands("T1", "ImportWells", new[] { "a.csv", "b.csv" }, parameters);
        // Changing the dictionary after the call does not reach the commands, so each command
        // holds its own copy of the parameters.
        parameters["account"] = "changed";

        Assert.Equal(new[] { "a.csv", "b.csv" }, commands.Select(c => c.FileName));
        Assert.All(commands, c => Assert.Equal(("T1", "ImportWells", "42"), (c.TenantCode, c.JobNameToRun, c.JobParameters["account"])));
        Assert.NotEqual(commands[0].AggregateID, commands[1].AggregateID);
        // Null parameters stay null and do not become an empty dictionary.
        Assert.Null(DataUploader.CreateEnqueueFileCommands("T1", "J", new[] { "a.csv" }, null)[0].JobParameters);
    }
}
