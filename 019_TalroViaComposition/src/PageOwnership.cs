using TalroVia.Application.Security;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using Avalonia.Controls;

namespace TalroVia.Composition;

/// <summary>
/// The identity and authority a cached page is valid for, fixed at composition.
/// </summary>
internal readonly struct PageOwner
{
    /// <summary>
    /// The permission set and rail are compared by reference in Matches, so pass the live
    /// instances; an equal copy will not match.
    /// </summary>
    internal PageOwner(
        Guid userUid,
        EffectivePermissionSet permissions,
        LanguageTag language,
        object rail,
        int generation)
    {
        UserUid = userUid;
        Permissions = permissions;
        Language = language;
        Rail = rail;
        Generation = generation;
    }

    /// <summary>The user the page was composed for.</summary>
    internal Guid UserUid { get; }

    /// <summary>
    /// Compared by instance, so a rebuilt permission set invalidates every page even if its
    /// contents are equal.
    /// </summary>
    internal EffectivePermissionSet Permissions { get; }

    internal LanguageTag Language { get; }

    /// <summary>
    /// Compared by instance; any object works, but only the same instance matches.
    /// </summary>
    internal object Rail { get; }

    /// <summary>
    /// Bumping the generation invalidates every page composed before the reset.
    /// </summary>
    internal int Generation { get; }

    /// <summary>
    /// Whether the page still belongs to <paramref name="now"/>: the same user, the same permission set
    /// instance, the same language, the same rail instance, and the same reset generation.
    /// </summary>
    internal bool Matches(PageOwner now) =>
        UserUid == now.UserUid
        && ReferenceEquals(Permissions, now.Permissions)
        && Language == now.Language
        && ReferenceEquals(Rail, now.Rail)
        && Generation == now.Generation;
}

/// <summary>
/// The page's own registrations, captured once at construction.
/// </summary>
internal sealed record PageRegistrations(
    IApprovalSurface? StockApprovals,
    CashManagementViewModel? Cash);

/// <summary>
/// One kept page: its nav key, the built host, the owner it was composed for, and its own
/// registrations. Immutable - a visit never re-stamps an entry: the live owner is matched at lookup.
/// </summary>
internal sealed record KeptPage(
    NavigationDestination Destination,
    Control Page,
    PageOwner Owner,
    PageRegistrations Registrations);
