/*
 * Imports namespaces for the DataLoader component library: the core domain, processors, queries,
 * repositories and validation, the Pages namespace, Blazor components, forms, routing, web and
 * virtualization, authorization, configuration and dependency injection. It also statically
 * imports the RenderMode members so they can be used without qualifying them. These are plain
 * using directives rather than global ones, so they take effect only within this file.
 */
using System.Net.Http;
using TELTATRO.Blicks.Contracts.Base;
using TELTATRO.ETL.DataLoader.Core.Assemblers;
using TELTATRO.ETL.DataLoader.Core.Domain.Commands;
using TELTATRO.ETL.DataLoader.Core.Domain.Dto;
using TELTATRO.ETL.DataLoader.Core.Domain.Entity;
using TELTATRO.ETL.DataLoader.Core.Domain.Enum;
using TELTATRO.ETL.DataLoader.Core.Domain.Model;
using TELTATRO.ETL.DataLoader.Core.Domain.ReportModels;
using TELTATRO.ETL.DataLoader.Core.Domain.ReportModels.ETL;
using TELTATRO.ETL.DataLoader.Core.Domain.ReportModels.UI;
using TELTATRO.ETL.DataLoader.Core.DownLoadArchived;
using TELTATRO.ETL.DataLoader.Core.Enums;
using TELTATRO.ETL.DataLoader.Core.Extensions;
using TELTATRO.ETL.DataLoader.Core.Processors;
using TELTATRO.ETL.DataLoader.Core.Processors.Archived;
using TELTATRO.ETL.DataLoader.Core.Processors.GenericSteps;
using TELTATRO.ETL.DataLoader.Core.Processors.GenericSteps.ProcessFile;
using TELTATRO.ETL.DataLoader.Core.Processors.Specific;
using TELTATRO.ETL.DataLoader.Core.Queries;
using TELTATRO.ETL.DataLoader.Core.Repositories;
using TELTATRO.ETL.DataLoader.Core.SharedDefinitions;
using TELTATRO.ETL.DataLoader.Core.Util;
using TELTATRO.ETL.DataLoader.Core.Validation;
using TELTATRO.ETL.DataLoader.UI.Components.Pages;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using static Microsoft.AspNetCore.Components.Web.RenderMode;
namespace TELTATRO.ETL.DataLoader.UI.Components
{
    /// <summary>
    /// Holds no fields and only an empty protected method, so it has no state or behaviour of its
    /// own.
    /// </summary>
    public class _Imports
    {
        /// <summary>
        /// The body is empty, so calling this method does nothing.
        /// </summary>
        protected void Execute()
        {
            
        }
    }
}
