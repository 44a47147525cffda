using TELTATRO.ShellFunctions.TimeZone;
using Microsoft.JSInterop;

namespace TELTATRO.ETL.DataLoader.UI.Components.Infrastructure;

/// <summary>
/// Browser-backed time-zone lookup. The time zone is read once through
/// JS interop and cached for later calls.
/// </summary>
internal sealed class UsersTimeZoneQuery : ITimeZoneQuery
{
    private readonly IJSRuntime _jsRuntime;
    private string _usersTimeZoneID;

    public UsersTimeZoneQuery(IJSRuntime jsRuntime)
    {
        _jsRuntime = jsRuntime;
    }

    /// <summary>
    /// ??= caches only a non-null result, so a null from the browser is fetched again on the next
    /// call.
    /// </summary>
    public async ValueTask<string> GetUsersTimezoneID() =>
        _usersTimeZoneID ??= await _jsRuntime.InvokeAsync<string>("getUsersTimezoneID");
}
