/*
 * Holds the session menu and lock keys as static read-only fields, each built once by
 * ResourceKey.For from a string under shell.session, with hyphens joining multi-word segments.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Keys for the session menu and the lock surface.
/// </summary>
public static class SessionStringKeys
{
    public static readonly ResourceKey Menu = ResourceKey.For("shell.session.menu");
    public static readonly ResourceKey Lock = ResourceKey.For("shell.session.lock");
    public static readonly ResourceKey SignOut = ResourceKey.For("shell.session.sign-out");

    /// <summary>
    /// SignOutRefusedHold carries sign-out-refused, without the Hold its field name has, and
    /// ShutDownRefusedHold follows the same pattern.
    /// </summary>
    public static readonly ResourceKey SignOutRefusedHold = ResourceKey.For("shell.session.sign-out-refused");
    public static readonly ResourceKey ShutDown = ResourceKey.For("shell.session.shut-down");
    public static readonly ResourceKey ShutDownRefusedHold = ResourceKey.For("shell.session.shut-down-refused");
}
