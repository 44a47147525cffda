// Stand-in for the vendor's Syncfusion.Blazor package: replaces its Theme enum and service registration.
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;

namespace Syncfusion.Blazor;

/// <summary>Visual theme of a component; only a CSS class here.</summary>
public enum Theme { Fabric }

/// <summary>Service registration for the stand-in components.</summary>
public static class SyncfusionBlazorExtensions
{
    /// <summary>The stand-in components need no services, so this registers nothing.</summary>
    public static IServiceCollection AddSyncfusionBlazor(this IServiceCollection services) => services;
}

/// <summary>Formats sizes and numbers for inline styles, whatever the current culture.</summary>
internal static class Css
{
    /// <summary>A bare number such as "300" becomes "300px"; anything else is kept.</summary>
    public static string Size(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? value + "px" : value;

    public static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
