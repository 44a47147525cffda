/*
 * Event recording that a tenant's file was renamed to NewFileName, with the job run report passed
 * along.
 */
using TELTATRO.CQRS.Core;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Events
{
    public class FileArchived : DomainEvent
    {
        public string TenantCode { get; set; }
        public string NewFileName { get; set; }
        public JobRunReport JobRunReport { get; set; }
    }
}
