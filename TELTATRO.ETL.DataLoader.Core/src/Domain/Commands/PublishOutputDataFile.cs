/*
 * Command carrying rows to write out for a tenant as an output file under the given name.
 */
using TELTATRO.CQRS.Core;
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Commands;

public class PublishOutputDataFile : DomainCommand
{
    public string TenantCode { get; set; }
    public string[] OutputDataRows { get; set; }
    public string OutputFileName { get; set; }
}
