using TalroVia.Application.Licensing;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Licensing;

/// <summary>
/// The session of a computer that has none: a headless service, a container, a Mac or
/// Linux computer without the platform reader. It reports none, so a policy that needs a
/// session finds it absent.
/// </summary>
[EditionFeature(Feature.Licensing)]
public sealed class NoLogonSession : IOsLogonSession
{
    /// <summary>
    /// This is always null, and callers treat it as having no session.
    /// </summary>
    public string? Current => null;
}
