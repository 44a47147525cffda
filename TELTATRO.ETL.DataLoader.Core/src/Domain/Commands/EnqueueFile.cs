/*
 * Command that registers a file for a tenant and names the job and parameters to run on it. The
 * constructor gives each instance a fresh ID and sets CreatedBy to "SYSTEM", so callers need not
 * set either.
 */
using System;
using System.Collections.Generic;
using TELTATRO.CQRS.Core;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core.Configuration;

namespace TELTATRO.ETL.DataLoader.Core.Domain.Commands
{
    public sealed class EnqueueFile : DomainCommand
    {
        public EnqueueFile()
        {
            ID = Guid.NewGuid();
            CreatedBy = "SYSTEM";
        }
        public string FileName { get; set; }
        public string TenantCode { get; set; }
        public string JobNameToRun { get; set; }
        public bool IsProcessingManuallyScheduled { get; set; }
        public IDictionary<string, string> JobParameters { get; set; }
    }
}
