// Stand-in for the vendor's Syncfusion.Blazor.Popups package: replaces SfDialog's code and its template,
// event and animation settings.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Popups;

/// <summary>Opening animation of a dialog. Not animated here.</summary>
public enum DialogEffect { None, FadeZoom }

/// <summary>Arguments of <see cref="DialogEvents.OnOverlayModalClick"/>.</summary>
public class OverlayModalClickEventArgs
{
}

/// <summary>
/// A dialog (markup in SfDialog.razor). Nothing is drawn while hidden; when shown, a modal dialog has an
/// overlay behind it, and the header and body come from <see cref="DialogTemplates"/>.
/// </summary>
public partial class SfDialog
{
    [Parameter] public string ID { get; set; }
    /// <summary>Width of the dialog; a bare number means pixels.</summary>
    [Parameter] public string Width { get; set; }
    [Parameter] public string CssClass { get; set; }
    /// <summary>Whether the dialog is shown; <see cref="ShowAsync"/> and the close icon change it too.</summary>
    [Parameter] public bool Visible { get; set; } = true;
    [Parameter] public EventCallback<bool> VisibleChanged { get; set; }
    [Parameter] public bool IsModal { get; set; }
    [Parameter] public bool ShowCloseIcon { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    internal DialogEvents Events { get; set; }

    /// <summary>Shows the dialog and, if it was hidden, raises <see cref="VisibleChanged"/>.</summary>
    public async Task ShowAsync()
    {
        if (!Visible)
        {
            Visible = true;
            StateHasChanged();
            await VisibleChanged.InvokeAsync(true);
        }
    }

    internal async Task CloseAsync()
    {
        // OnClose comes first, while the dialog still reads as visible.
        await (Events?.OnClose.InvokeAsync(null) ?? Task.CompletedTask);
        Visible = false;
        StateHasChanged();
        await VisibleChanged.InvokeAsync(false);
    }

    private Task OverlayClickAsync() =>
        Events?.OnOverlayModalClick.InvokeAsync(new OverlayModalClickEventArgs()) ?? Task.CompletedTask;
}

/// <summary>
/// The dialog's header with its close icon (markup in DialogTemplates.razor), then the child content: the
/// <see cref="Content"/> body and settings such as <see cref="DialogEvents"/>.
/// </summary>
public partial class DialogTemplates
{
    [CascadingParameter] private SfDialog Dialog { get; set; }

    /// <summary>Header text. A string, so the markup's plain text attribute compiles.</summary>
    [Parameter] public string Header { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
}

/// <summary>
/// Body of a dialog. A component rather than a template parameter, so that it can stand beside
/// <see cref="DialogEvents"/> inside <see cref="DialogTemplates"/>.
/// </summary>
public class Content : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "e-dlg-content");
        builder.AddContent(2, ChildContent);
        builder.CloseElement();
    }
}

/// <summary>Event callbacks of the enclosing dialog.</summary>
public class DialogEvents : ComponentBase
{
    [CascadingParameter] private SfDialog Dialog { get; set; }

    /// <summary>Raised when the overlay of a modal dialog is clicked; the dialog stays open.</summary>
    [Parameter] public EventCallback<OverlayModalClickEventArgs> OnOverlayModalClick { get; set; }
    /// <summary>Raised by the close icon before the dialog hides; the argument is null.</summary>
    [Parameter] public EventCallback<object> OnClose { get; set; }

    protected override void OnInitialized()
    {
        if (Dialog != null)
        {
            Dialog.Events = this;
        }
    }
}

/// <summary>Animation of the enclosing dialog. Kept for the markup; the stand-in does not animate.</summary>
public class DialogAnimationSettings : ComponentBase
{
    [Parameter] public DialogEffect Effect { get; set; }
}
