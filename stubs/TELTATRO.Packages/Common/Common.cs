// Stand-in for the maker's package TELTATRO.Common (not served by any registry): logging, the
// friendly exception and the tenant catalog.
using System;

namespace TELTATRO.Common.Logging
{
    /// <summary>
    /// Writes system and error log entries.
    /// </summary>
    public interface IErrorLogger
    {
        void AddToSystemLog(string message, LogMetaData logMetaData);
        void AddToErrorLog(Exception exception, LogMetaData logMetaData = null);
    }

    /// <summary>
    /// What a log entry is about: tenant, file and log types.
    /// </summary>
    public class LogMetaData
    {
        public static readonly LogMetaData None = new();

        public string TenantCode { get; private set; }
        public string FileName { get; private set; }
        public string[] LogTypes { get; private set; } = Array.Empty<string>();

        public static LogMetaData Create(string tenantCode, string fileName = null, string[] logTypes = null)
        {
            return new LogMetaData { TenantCode = tenantCode, FileName = fileName, LogTypes = logTypes ?? Array.Empty<string>() };
        }

        public override string ToString()
        {
            return string.Join(" ", new[] { TenantCode, FileName }.Concat(LogTypes).Where(s => !string.IsNullOrEmpty(s)));
        }
    }
}

namespace TELTATRO.Common.SimpleLogging.Console
{
    using TELTATRO.Common.Logging;

    /// <summary>
    /// Logs to standard output and standard error.
    /// </summary>
    public class ConsoleErrorLogger : IErrorLogger
    {
        public void AddToSystemLog(string message, LogMetaData logMetaData)
        {
            System.Console.WriteLine($"[{logMetaData}] {message}");
        }

        public void AddToErrorLog(Exception exception, LogMetaData logMetaData = null)
        {
            System.Console.Error.WriteLine($"[{logMetaData}] {exception}");
        }
    }
}

namespace TELTATRO.Common.ErrorHandling.Exceptions
{
    /// <summary>
    /// An exception whose message is fit for a user, with a suggestion and the technical details.
    /// </summary>
    public class SimpleFriendlyException : Exception
    {
        public SimpleFriendlyException(string friendlyMessage, string suggestion, string details, Exception innerException)
            : base(friendlyMessage, innerException)
        {
            Suggestion = suggestion;
            Details = details;
        }

        public string Suggestion { get; }
        public string Details { get; }
    }
}

namespace TELTATRO.Common.Tenancy
{
    /// <summary>
    /// The tenants known to this installation, by tenant code.
    /// </summary>
    public interface ITenantCatalog
    {
        IDictionary<string, Tenant> AllTenants { get; }
    }

    /// <summary>
    /// A tenant and its data stores, by name; a tenant may have none.
    /// </summary>
    public class Tenant
    {
        public string TenantCode { get; set; }
        public IDictionary<string, DataStoreConfiguration> DataStoreConfigurations { get; set; } = new Dictionary<string, DataStoreConfiguration>();
    }

    /// <summary>
    /// Where a tenant's data is loaded to.
    /// </summary>
    public class DataStoreConfiguration
    {
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// A catalog over a fixed set of tenants, such as those bound from settings.
    /// </summary>
    public class TenantCatalog : ITenantCatalog
    {
        public TenantCatalog(IEnumerable<Tenant> tenants)
        {
            AllTenants = tenants.ToDictionary(t => t.TenantCode);
        }

        public IDictionary<string, Tenant> AllTenants { get; }
    }
}
