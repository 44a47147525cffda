// Stand-in for the maker's packages TELTATRO.Blicks.Contracts and TELTATRO.ShellFunctions (not served
// by any registry): the contract a shell loads a Blick plug-in through, and the shell's time zone
// function.
using Microsoft.Extensions.DependencyInjection;

namespace TELTATRO.Blicks.Contracts
{
    /// <summary>
    /// A plug-in of the shell: its services, navigation and home page widgets.
    /// </summary>
    public interface IBlick
    {
        string Name { get; }
        string Version { get; }
        string Group { get; }
        void ConfigureServices(IServiceCollection services);
        IEnumerable<BlickNavItem> GetNavItems();
        IEnumerable<BlickWidget> GetWidgets();
    }

    /// <summary>
    /// A navigation entry; a group has no address and holds its children.
    /// </summary>
    public record BlickNavItem(string Title, string Href, string Icon, IEnumerable<BlickNavItem> Children = null);

    /// <summary>
    /// A component the shell renders on its home page under a title.
    /// </summary>
    public record BlickWidget(string Title, Type ComponentType);
}

namespace TELTATRO.ShellFunctions.TimeZone
{
    /// <summary>
    /// The IANA time zone of the browser the user works in.
    /// </summary>
    public interface ITimeZoneQuery
    {
        ValueTask<string> GetUsersTimezoneID();
    }
}
