// Stand-in for the vendor's Syncfusion.Blazor.Buttons package: replaces SfButton with a plain <button>.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace Syncfusion.Blazor.Buttons;

/// <summary>
/// A button with the classes "e-btn", CssClass and, when IsPrimary, "e-primary". Attributes it does not
/// know, such as data-*, go onto the button element. Razor matches an "onclick" attribute to OnClick.
/// </summary>
public class SfButton : ComponentBase
{
    [Parameter] public string CssClass { get; set; }
    [Parameter] public bool IsPrimary { get; set; }
    [Parameter] public bool Disabled { get; set; }
    [Parameter] public EventCallback<MouseEventArgs> OnClick { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object> AdditionalAttributes { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddMultipleAttributes(2, AdditionalAttributes);
        builder.AddAttribute(3, "class", $"e-btn {CssClass}{(IsPrimary ? " e-primary" : "")}");
        builder.AddAttribute(4, "disabled", Disabled);
        if (OnClick.HasDelegate)
        {
            builder.AddAttribute(5, "onclick", OnClick);
        }
        builder.AddContent(6, ChildContent);
        builder.CloseElement();
    }
}
