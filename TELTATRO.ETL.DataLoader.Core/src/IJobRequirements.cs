/*
 * Declares the check that decides whether a job needs a data store.
 */
using System.Collections.Concurrent;

namespace TELTATRO.ETL.DataLoader.Core;

public interface IJobRequirements
{
    bool NeedsDataStore(string jobName);
}
