/*
 * Command with no data; processing reads the aggregate's stored state instead.
 */
using TELTATRO.CQRS.Core;
using TELTATRO.CQRS.Core.Base;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Commands;

public class ProcessFile : DomainCommand
{
    
}
