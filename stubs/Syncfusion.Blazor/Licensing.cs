// Stand-in for the vendor's Syncfusion.Licensing package: replaces SyncfusionLicenseProvider. It checks
// no key and shows no banner.
namespace Syncfusion.Licensing;

/// <summary>Takes note that a licence key was registered, without validating it.</summary>
public static class SyncfusionLicenseProvider
{
    /// <summary>True once any key was handed to <see cref="RegisterLicense"/>. It says nothing about validity.</summary>
    public static bool IsKeyRegistered { get; private set; }

    /// <summary>Records that a key was registered. The key itself is neither checked nor kept.</summary>
    public static void RegisterLicense(string key) => IsKeyRegistered = !string.IsNullOrEmpty(key);
}
