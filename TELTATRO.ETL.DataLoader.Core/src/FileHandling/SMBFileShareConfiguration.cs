using System;
using System.Collections.Generic;
using System.Linq;

namespace TELTATRO.ETL.DataLoader.Core.FileHandling;

/// <summary>
/// Settings for reaching a file share over SMB2, read from the "SMBFileShare" configuration section.
///
/// Share (a "\\host\share" path), Username, Password and FolderName are required once the section is
/// used; EnvironmentFolder is optional.
/// </summary>
public sealed class SMBFileShareConfiguration
{
    public const string SectionName = "SMBFileShare";

    public string Share { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string EnvironmentFolder { get; set; } = string.Empty;
    public string FolderName { get; set; } = string.Empty;

    /// <summary>
    /// How long connecting to the share may take before the operation is treated as failed.
    /// Defaults to ten seconds.
    /// </summary>
    public TimeSpan ConnectTimeout { get; set; } = DefaultConnectTimeout;

    /// <summary>The connect timeout, or the default when no positive value is set.</summary>
    public TimeSpan EffectiveConnectTimeout => ConnectTimeout > TimeSpan.Zero ? ConnectTimeout : DefaultConnectTimeout;

    public static readonly TimeSpan DefaultConnectTimeout = TimeSpan.FromSeconds(10);

    /// <summary>The host part of the Share setting.</summary>
    public string Host
    {
        // Empty when Share does not parse as "\\host\share".
        get { return TrySplitShare(Share, out var host, out _) ? host : string.Empty; }
    }

    /// <summary>The share name part of the Share setting.</summary>
    public string ShareName
    {
        get { return TrySplitShare(Share, out _, out var shareName) ? shareName : string.Empty; }
    }

    /// <summary>True when no file share setting is filled in at all: the loader then carries on with the
    /// Azure file share.</summary>
    public bool IsEmpty
    {
        // Whitespace-only values count as empty, and ConnectTimeout is not considered.
        get { return string.IsNullOrWhiteSpace(Share) && string.IsNullOrWhiteSpace(Username)
                                                      && string.IsNullOrWhiteSpace(Password)
                                                      && string.IsNullOrWhiteSpace(EnvironmentFolder)
                                                      && string.IsNullOrWhiteSpace(FolderName); }
    }

    public bool IsComplete
    {
        get { return MissingSettings().Count == 0; }
    }

    /// <summary>The settings that have to be filled in before the loader switches over to the SMB share;
    /// empty when the configuration is complete.</summary>
    public IReadOnlyList<string> MissingSettings()
    {
        var missing = new List<string>();
        // A malformed Share counts as missing, for example "host\share", "\\host" or
        // "\\host\share\sub".
        if (!TrySplitShare(Share, out _, out _))
        {
            missing.Add(nameof(Share));
        }

        if (string.IsNullOrWhiteSpace(Username))
        {
            missing.Add(nameof(Username));
        }

        if (string.IsNullOrWhiteSpace(Password))
        {
            missing.Add(nameof(Password));
        }

        // EnvironmentFolder is optional, but a value that is set must be safe. A single space is
        // set and fails that check.
        if (!string.IsNullOrEmpty(EnvironmentFolder) && !IsSafeFolderName(EnvironmentFolder))
        {
            missing.Add(nameof(EnvironmentFolder));
        }

        if (!IsSafeFolderName(FolderName))
        {
            missing.Add(nameof(FolderName));
        }

        return missing;
    }

    /// <summary>
    /// A folder name used straight in the share path: letters, digits, '-' and '_' only. A value such as
    /// "..\Reports" would walk outside the intended folder on the share, so anything else is refused.
    /// </summary>
    internal static bool IsSafeFolderName(string name)
    {
        // char.IsLetterOrDigit also accepts non-ASCII letters such as 'é'.
        return !string.IsNullOrEmpty(name)
               && name.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_');
    }

    /// <summary>
    /// Splits a "\\host\share" path into its host and share name; false unless the path has exactly
    /// those two non-blank parts without control characters.
    /// </summary>
    internal static bool TrySplitShare(string share, out string host, out string shareName)
    {
        host = shareName = string.Empty;
        // A null Share, or one without the leading two backslashes, is refused.
        if (share == null || !share.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return false;
        }

        // Trailing backslashes are dropped: "\\host\share\" splits into "host" and "share", while
        // "\\host\share\sub" gives three parts and fails.
        var parts = share.Substring(2).TrimEnd('\\').Split('\\');
        if (parts.Length != 2 || parts.Any(name => string.IsNullOrWhiteSpace(name) || name.Any(char.IsControl)))
        {
            return false;
        }

        // Parts are trimmed, so "\\ host \share" gives host "host". Blank parts were already
        // refused.
        host = parts[0].Trim();
        shareName = parts[1].Trim();
        return true;
    }
}
