// Stand-in for the vendor's Syncfusion.Blazor.Cards package: replaces SfCard and its parts with plain divs.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Cards;

/// <summary>Draws the div of a card part around its text and child content.</summary>
internal static class CardDiv
{
    public static void Render(RenderTreeBuilder builder, string cssClass, string id, string text, RenderFragment childContent)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", cssClass);
        builder.AddAttribute(2, "id", id);
        builder.AddContent(3, text);
        builder.AddContent(4, childContent);
        builder.CloseElement();
    }
}

/// <summary>A card.</summary>
public class SfCard : ComponentBase
{
    [Parameter] public string ID { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) => CardDiv.Render(builder, "e-card", ID, null, ChildContent);
}

/// <summary>Header of a card, showing its title.</summary>
public class CardHeader : ComponentBase
{
    [Parameter] public string Title { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) =>
        CardDiv.Render(builder, "e-card-header", null, null, title => CardDiv.Render(title, "e-card-header-title", null, Title, null));
}

/// <summary>Body of a card: the Content text, then the child content.</summary>
public class CardContent : ComponentBase
{
    [Parameter] public string Content { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) => CardDiv.Render(builder, "e-card-content", null, Content, ChildContent);
}

/// <summary>Footer of a card.</summary>
public class CardFooter : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) => CardDiv.Render(builder, "e-card-footer", null, null, ChildContent);
}

/// <summary>Content area inside a card footer.</summary>
public class CardFooterContent : ComponentBase
{
    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder) => CardDiv.Render(builder, "e-card-footer-content", null, null, ChildContent);
}
