// Stand-in for the vendor's Syncfusion.Blazor.Grid package: replaces SfGrid's code and its column, paging
// and event components.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Grids;

/// <summary>Horizontal alignment of a column's header and cells.</summary>
public enum TextAlign { Left, Center, Right }

/// <summary>Arguments of <see cref="GridEvents{TValue}.RowSelected"/>: the item of the clicked row.</summary>
public class RowSelectEventArgs<T>
{
    public T Data { get; set; }
}

/// <summary>What a grid's child components reach through the cascade, whatever the row type.</summary>
internal interface IGrid
{
    List<GridColumn> Columns { get; }
    int PageSize { get; set; }
    void Refresh();
}

/// <summary>
/// Data grid drawn as a table (markup in SfGrid.razor): a header row of the visible columns and one row per
/// item of the current page. A cell shows its column's template, else the item property named by the
/// column's Field. Clicking a row selects it and raises <see cref="GridEvents{TValue}.RowSelected"/>.
/// </summary>
public partial class SfGrid<TValue> : IGrid
{
    private readonly List<GridColumn> _columns = new();
    private int _pageSize = 12;
    private int _pageIndex;
    private int _pageCount;
    private object _selected;

    [Parameter] public IEnumerable<TValue> DataSource { get; set; }
    [Parameter] public bool AllowPaging { get; set; }
    /// <summary>Height of the rows area; a bare number means pixels.</summary>
    [Parameter] public string Height { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }

    internal GridEvents<TValue> Events { get; set; }
    List<GridColumn> IGrid.Columns => _columns;
    int IGrid.PageSize { get => _pageSize; set => _pageSize = value; }
    void IGrid.Refresh() => StateHasChanged();

    private IEnumerable<GridColumn> VisibleColumns => _columns.Where(c => c.Visible);

    private IEnumerable<TValue> PageItems()
    {
        var items = DataSource?.ToList() ?? new List<TValue>();
        var pageSize = Math.Max(1, _pageSize);
        _pageCount = AllowPaging ? Math.Max(1, (items.Count + pageSize - 1) / pageSize) : 1;
        _pageIndex = Math.Clamp(_pageIndex, 0, _pageCount - 1);
        return AllowPaging ? items.Skip(_pageIndex * pageSize).Take(pageSize) : items;
    }

    private async Task SelectRowAsync(TValue item)
    {
        _selected = item;
        if (Events != null)
        {
            await Events.RowSelected.InvokeAsync(new RowSelectEventArgs<TValue> { Data = item });
        }
    }
}

/// <summary>Paging settings of the enclosing grid.</summary>
public class GridPageSettings : ComponentBase
{
    [CascadingParameter] private IGrid Grid { get; set; }

    [Parameter] public int PageSize { get; set; } = 12;

    protected override void OnParametersSet()
    {
        if (Grid != null && Grid.PageSize != PageSize)
        {
            Grid.PageSize = PageSize;
            Grid.Refresh();
        }
    }
}

/// <summary>Event callbacks of the enclosing grid.</summary>
public class GridEvents<TValue> : ComponentBase
{
    [CascadingParameter] private SfGrid<TValue> Grid { get; set; }

    /// <summary>Raised when a row is clicked, with that row's item.</summary>
    [Parameter] public EventCallback<RowSelectEventArgs<TValue>> RowSelected { get; set; }

    protected override void OnInitialized()
    {
        if (Grid != null)
        {
            Grid.Events = this;
        }
    }
}

/// <summary>Holds the columns of the enclosing grid, in markup order.</summary>
public class GridColumns : ComponentBase
{
    [CascadingParameter] private IGrid Grid { get; set; }

    [Parameter] public RenderFragment ChildContent { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<CascadingValue<GridColumns>>(0);
        builder.AddComponentParameter(1, "Value", this);
        builder.AddComponentParameter(2, "IsFixed", true);
        builder.AddComponentParameter(3, "ChildContent", ChildContent);
        builder.CloseComponent();
    }

    internal void Add(GridColumn column)
    {
        Grid?.Columns.Add(column);
        Grid?.Refresh();
    }
}

/// <summary>One grid column: the item property it shows, or a template that draws its cells.</summary>
public class GridColumn : ComponentBase
{
    [CascadingParameter] private GridColumns Parent { get; set; }

    [Parameter] public string Field { get; set; }
    [Parameter] public string HeaderText { get; set; }
    [Parameter] public TextAlign TextAlign { get; set; }
    [Parameter] public bool Visible { get; set; } = true;
    /// <summary>Column width; a bare number means pixels.</summary>
    [Parameter] public string Width { get; set; }
    /// <summary>Draws a cell from the row's item.</summary>
    [Parameter] public RenderFragment<object> Template { get; set; }

    internal string Style =>
        $"text-align:{TextAlign.ToString().ToLowerInvariant()}" + (string.IsNullOrEmpty(Width) ? "" : $";width:{Css.Size(Width)}");

    internal string CellText(object item) =>
        string.IsNullOrEmpty(Field) ? null : item?.GetType().GetProperty(Field)?.GetValue(item)?.ToString();

    protected override void OnInitialized() => Parent?.Add(this);
}