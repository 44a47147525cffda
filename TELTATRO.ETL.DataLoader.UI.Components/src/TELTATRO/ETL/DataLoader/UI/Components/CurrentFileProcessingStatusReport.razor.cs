using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using System.Linq.Expressions;
using Azure.Storage.Files.Shares;
using TELTATRO.ETL.DataLoader.Core;
using Syncfusion.Blazor.Grids;
using Syncfusion.Blazor.ProgressBar;
using Syncfusion.Blazor.DropDowns;
using Syncfusion.Blazor.Buttons;

namespace TELTATRO.ETL.DataLoader.UI.Components
{
    public partial class CurrentFileProcessingStatusReport
    {
    }
}
