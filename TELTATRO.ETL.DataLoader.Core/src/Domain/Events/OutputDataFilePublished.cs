/*
 * Event naming the output file that was written.
 */
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Events;

public class OutputDataFilePublished : DomainEvent
{
    public string OutputFileName { get; set; }
}
