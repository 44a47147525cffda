// Stand-in for the vendor's Syncfusion.Blazor.Spinner package: replaces SfSpinner with a div showing its label.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Spinner;

/// <summary>A busy indicator showing its label, drawn only while Visible.</summary>
public class SfSpinner : ComponentBase
{
    [Parameter] public string CssClass { get; set; }
    [Parameter] public string Label { get; set; }
    [Parameter] public bool Visible { get; set; }
    /// <summary>For two-way binding of Visible; the spinner never raises it.</summary>
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Visible)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", $"e-spinner-pane {CssClass}");
            builder.AddAttribute(2, "role", "status");
            builder.AddContent(3, Label);
            builder.CloseElement();
        }
    }
}
