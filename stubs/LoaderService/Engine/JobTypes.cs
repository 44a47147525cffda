// Stand-in of the ETL engine: the job types it runs. JobRequirementsFromAssemblies looks them up by
// name in this assembly; a job marked [RunsWithoutDataStore] runs for a tenant without a data store.
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
using TELTATRO.ETL.DataLoader.Core;

namespace LoaderService.Engine;

/// <summary>
/// Loads wells; needs the tenant's data store.
/// </summary>
public class ImportWells : IJobEventSourced
{
}

/// <summary>
/// Loads daily production; needs the tenant's data store.
/// </summary>
public class ImportDailyProduction : IJobEventSourced
{
}

/// <summary>
/// Loads a list of wells; runs without a data store.
/// </summary>
[RunsWithoutDataStore]
public class ImportWellList : IJobEventSourced
{
}
