/*
 * Event copying the enqueue request's data. Applying it sets the file, tenant, job and parameters
 * that later commands on the aggregate read.
 */
using System.Collections.Generic;
using TELTATRO.CQRS.Core;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core.Configuration;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Events
{
    public class FileEnqueued : DomainEvent
    {
        public string FileName { get; set; }
        public string TenantCode { get; set; }
        public string JobNameToRun { get; set; }
        public bool IsProcessingManuallyScheduled { get; set; }
        public IDictionary<string, string> JobParameters { get; set; }
    }
}
