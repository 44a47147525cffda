/*
 * Event carrying a tenant's output data rows and the output file name for reported row-level
 * errors.
 */
using TELTATRO.CQRS.Core;
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Events
{
    public class RowLevelErrorsReported : DomainEvent
    {
        public string TenantCode { get; set; }
        public string[] OutputDataRows { get; set; }
        public string OutputFileName { get; set; }
    }
}
