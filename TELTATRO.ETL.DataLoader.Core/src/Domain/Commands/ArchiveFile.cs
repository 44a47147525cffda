/*
 * Command asking an input file aggregate to archive its file, carrying a job run report.
 */
using TELTATRO.CQRS.Core;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Commands
{
    public class ArchiveFile : DomainCommand
    {
        public JobRunReport JobRunReport { get; set; }
    }
}
