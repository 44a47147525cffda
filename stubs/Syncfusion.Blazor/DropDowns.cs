// Stand-in for the vendor's Syncfusion.Blazor.DropDowns package: replaces SfListBox's code and its field
// and selection settings.
using Microsoft.AspNetCore.Components;

namespace Syncfusion.Blazor.DropDowns;

/// <summary>How many items a list box lets the user select.</summary>
public enum SelectionMode { Single, Multiple }

/// <summary>What <see cref="ListBoxFieldSettings"/> reaches through the cascade, whatever the type arguments.</summary>
internal interface IListBox
{
    void SetFields(string text, string value);
}

/// <summary>
/// A list (markup in SfListBox.razor) of items showing their text field. Clicking an item makes its value
/// field the <see cref="Value"/> and raises <see cref="ValueChanged"/>. One item is selected at a time.
/// </summary>
public partial class SfListBox<TValue, TItem> : IListBox
{
    private string _textField;
    private string _valueField;

    [Parameter] public IEnumerable<TItem> DataSource { get; set; }
    [Parameter] public TValue Value { get; set; }
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    void IListBox.SetFields(string text, string value)
    {
        if (text != _textField || value != _valueField)
        {
            (_textField, _valueField) = (text, value);
            StateHasChanged();
        }
    }

    /// <summary>False clears the selection; true changes nothing, one item being the most selected here.</summary>
    public async Task SelectAllAsync(bool state)
    {
        if (!state && !EqualityComparer<TValue>.Default.Equals(Value, default))
        {
            await SelectAsync(default);
        }
    }

    private async Task SelectAsync(TValue value)
    {
        Value = value;
        StateHasChanged();
        await ValueChanged.InvokeAsync(value);
    }

    // Without a field name the item itself is the text and the value.
    private static object Read(TItem item, string field) =>
        string.IsNullOrEmpty(field) ? item : item?.GetType().GetProperty(field)?.GetValue(item);
}

/// <summary>Names the item properties the enclosing list box shows (Text) and selects by (Value).</summary>
public class ListBoxFieldSettings : ComponentBase
{
    [CascadingParameter] private IListBox ListBox { get; set; }

    [Parameter] public string Text { get; set; }
    [Parameter] public string Value { get; set; }

    protected override void OnParametersSet() => ListBox?.SetFields(Text, Value);
}

/// <summary>Selection settings. Kept for the markup; the stand-in always selects one item.</summary>
public class ListBoxSelectionSettings : ComponentBase
{
    [Parameter] public SelectionMode Mode { get; set; }
}
