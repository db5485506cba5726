using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Licensing;

/// <summary>Picks the platform's own session: Windows where it runs there, the absence of one everywhere else.</summary>
[EditionFeature(Feature.Licensing)]
public static class OsLogonSessions
{
    /// <summary>
    /// Anywhere except Windows, the session is always reported as absent.
    /// </summary>
    public static IOsLogonSession ForThisComputer() =>
        OperatingSystem.IsWindows()
            ? new WindowsLogonSession()
            : new NoLogonSession();
}
