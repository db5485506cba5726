using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Composition;

/// <summary>
/// Shell, calendar, user and settings lookups for the till.
/// </summary>
public sealed partial class ApplicationHost
{
    private bool CanNavigateFromShell(NavigationDestination target)
    {
        return ComposeShell().CanNavigateTo(target);
    }

    private DateTimeOffset EffectiveNow()
    {
        return Clock.Effective;
    }

    private string CurrentUserDisplayName()
    {
        // Nobody signed in yields an empty name, not an exception.
        if (Permissions.UserUid is not Guid uid)
        {
            return string.Empty;
        }

        return DisplayNameOf(uid);
    }

    private long OverReceiptTolerance(SettingScopeContext scope)
    {
        return Settings.Effective(SettingsCatalog.OverReceiptTolerancePercent, scope).Value;
    }

    private DayOfWeek WeekStartsOn(SettingScopeContext scope)
    {
        // The setting is stored as a number and cast straight to DayOfWeek, where zero is Sunday.
        return (DayOfWeek)(int)Settings.Effective(SettingsCatalog.FirstDayOfWeek, scope).Value;
    }

    /// <summary>
    /// The acting user, or null while nobody is signed in.
    /// </summary>
    private UserActor? ActorIfSignedIn()
    {
        // BeginActionAs is only reached with a signed-in user, so callers get null rather than an
        // actor with no user.
        if (Permissions.UserUid.HasValue)
        {
            return Permissions.BeginActionAs();
        }

        return null;
    }

    /// <summary>
    /// A location, register or branch name by uid, empty when unknown.
    /// </summary>
    private static string LookupName(IReadOnlyDictionary<Guid, string> names, Guid uid)
    {
        return names.GetValueOrDefault(uid, string.Empty);
    }
}
