/*
 * Pairs a job name with its description; the parameterless constructor leaves both null.
 */
namespace TELTATRO.ETL.DataLoader.Core.Domain.Model;

public class JobNameForSelection
{
    public string JobName { get; set; }
    public string JobDescription { get; set; }

    public JobNameForSelection() { }
    public JobNameForSelection(string jobName, string jobDescription)
    {
        JobName = jobName;
        JobDescription = jobDescription;
    }
}
