/*
 * Decides per job name by finding the job's exported class among the loaded job assemblies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TELTATRO.ETL.Core.Configuration;

namespace TELTATRO.ETL.DataLoader.Core;

public class JobRequirementsFromAssemblies : IJobRequirements
{
    private readonly IDictionary<string, Assembly> _jobAssemblies;

    public JobRequirementsFromAssemblies(IDictionary<string, Assembly> jobAssemblies)
    {
        _jobAssemblies = jobAssemblies;
    }

    /// <summary>
    /// Takes the first exported type with that simple name, in the dictionary's enumeration order;
    /// no such type, or one without RunsWithoutDataStoreAttribute, means a data store is needed.
    /// </summary>
    public bool NeedsDataStore(string jobName)
    {
        var jobType = _jobAssemblies.Values
            .Select(assembly => assembly.ExportedTypes.FirstOrDefault(t => t.Name == jobName))
            .FirstOrDefault(t => t != null);

        return jobType?.GetCustomAttribute<RunsWithoutDataStoreAttribute>() == null;
    }
}
