/*
 * Treats a job as needing a data store unless a registered IJobRequirements says otherwise.
 */
using System;
using TELTATRO.ETL.Core.Configuration;

namespace TELTATRO.ETL.DataLoader.Core;

public static class JobRequirements
{
    public static bool NeedsDataStore(IServiceProvider services, string jobName)
    {
        return (services.GetService(typeof(IJobRequirements)) as IJobRequirements)?.NeedsDataStore(jobName) ?? true;
    }
}
