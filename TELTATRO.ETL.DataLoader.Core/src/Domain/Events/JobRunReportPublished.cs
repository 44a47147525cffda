/*
 * Event recording where a job run report for a tenant's file was published. The aggregate keeps
 * only PublishedTo.
 */
using TELTATRO.CQRS.Core;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Events
{
    public class JobRunReportPublished : DomainEvent
    {
        public string FileName { get; set; }
        public string TenantCode { get; set; }
        public JobRunReport JobRunReport { get; set; }
        public string PublishedTo { get; set; }
    }
}
