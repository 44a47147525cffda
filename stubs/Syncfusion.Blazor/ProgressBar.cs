// Stand-in for the vendor's Syncfusion.Blazor.ProgressBar package: replaces SfProgressBar's code.
using Microsoft.AspNetCore.Components;

namespace Syncfusion.Blazor.ProgressBar;

/// <summary>Shape of a progress bar. Both are drawn as a line here.</summary>
public enum ProgressType { Linear, Circular }

/// <summary>
/// A bar (markup in SfProgressBar.razor) filled to where Value lies between Minimum and Maximum, with the
/// percentage as text.
/// </summary>
public partial class SfProgressBar
{
    /// <summary>Adds the "e-progress-active" class.</summary>
    [Parameter] public bool IsActive { get; set; }
    [Parameter] public ProgressType Type { get; set; }
    /// <summary>Height of the whole bar; a bare number means pixels.</summary>
    [Parameter] public string Height { get; set; }
    [Parameter] public double Minimum { get; set; }
    [Parameter] public double Maximum { get; set; } = 100;
    [Parameter] public Theme Theme { get; set; }
    /// <summary>Pixels.</summary>
    [Parameter] public double TrackThickness { get; set; } = 4;
    /// <summary>Pixels.</summary>
    [Parameter] public double ProgressThickness { get; set; } = 4;
    [Parameter] public bool ShowProgressValue { get; set; }
    [Parameter] public double Value { get; set; }

    private double Percent => Maximum > Minimum ? Math.Clamp((Value - Minimum) / (Maximum - Minimum) * 100, 0, 100) : 0;
}
