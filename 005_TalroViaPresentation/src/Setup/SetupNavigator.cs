using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The one road from a setup screen into the settings area - the checklist and the access
/// choice - and so the one place the settings area is entered with something to land on.
/// </summary>
/// <remarks>
/// <para>
/// An arrival is staged before navigating, so the settings page built for the destination can
/// take it and land on the right tab and setting. When that settings page is already open, the
/// arrival is handed to it directly.
/// </para>
/// <para>
/// A leave away from a settings page with unsaved changes is held by that page, which asks first;
/// the leave is continued through <see cref="Continue"/> once it is answered.
/// </para>
/// </remarks>
public sealed class SetupNavigator
{
    private readonly Func<NavigationDestination, bool> navigateTo;
    /// <summary>
    /// Only one arrival is staged at a time. A later NavigateTo overwrites an earlier one that was
    /// never taken.
    /// </summary>
    private (NavigationDestination Destination, SettingsArrival Arrival)? pending;

    /// <summary>Creates the navigator over the shell's own navigation.</summary>
    /// <param name="navigateTo">
    /// The shell's route method: false when it did not leave, so the only leaves to unwind are
    /// the ones this call makes.
    /// </param>
    /// <param name="notifier">Carries a failed draft save; may be absent.</param>
    public SetupNavigator(Func<NavigationDestination, bool> navigateTo, INotifier? notifier = null)
    {
        ArgumentNullException.ThrowIfNull(navigateTo);
        this.navigateTo = navigateTo;
        Notifier = notifier;
    }

    /// <summary>The channel a failed draft save is carried on, or <see langword="null"/> when none was given.</summary>
    public INotifier? Notifier { get; }

    /// <summary>
    /// The settings page that is open on screen, or <see langword="null"/> while none is. The
    /// road reads it to arrive on the open page or to hold its leave.
    /// </summary>
    public SettingsPageViewModel? Active { get; private set; }

    /// <summary>
    /// Names the page <see cref="Active"/> points at.
    /// </summary>
    /// <param name="page">The page being attached.</param>
    public void Attach(SettingsPageViewModel page)
    {
        ArgumentNullException.ThrowIfNull(page);
        Active = page;
    }

    /// <summary>Clears <see cref="Active"/> when the disposed page still holds it, so an old page's dispose cannot clear a new one's entry.</summary>
    public void Detach(SettingsPageViewModel page)
    {
        // Comparing by reference means an older page's dispose, arriving after a new page
        // attached, leaves the new page in place.
        if (ReferenceEquals(Active, page))
        {
            Active = null;
        }
    }

    /// <summary>
    /// The one road: arrives on the open page when it is the same destination, otherwise stages
    /// the arrival and leaves through navigation for the arrival to be waiting when the page is
    /// built.
    /// </summary>
    /// <param name="destination">The destination to land on.</param>
    /// <param name="tabKey">The tab to be on there, <see langword="null"/> for whichever tab it keeps.</param>
    /// <param name="rowId">The one setting to focus on arrival, <see langword="null"/> for a plain open.</param>
    /// <returns>
    /// <see langword="true"/> when the arrival was delivered or the navigation went ahead;
    /// <see langword="false"/> otherwise.
    /// </returns>
    public bool NavigateTo(NavigationDestination destination, string? tabKey, string? rowId)
    {
        var arrival = new SettingsArrival(tabKey, rowId);
        var active = Active;

        // When the page for this destination is already open, the arrival goes straight to it.
        // There is no navigation, and any staged arrival is left as it was.
        if (active != null && active.Destination == destination)
        {
            active.Arrive(arrival);
            return true;
        }

        // The arrival is staged before navigating, because the page built during navigateTo takes
        // it through TakeArrival while the call is still running.
        pending = (destination, arrival);

        if (navigateTo(destination))
        {
            return true;
        }

        // A settings page with unsaved changes holds the leave until it is answered, so the
        // staged arrival waits for that navigation; any other refusal drops it.
        if (Active is { IsDirty: true } leaving && leaving.Destination != destination)
        {
            // The staged arrival is kept so the held navigation, once answered and continued,
            // still lands on the right tab and setting.
            return false;
        }

        // The refusal was not a held leave, so the arrival is dropped. Otherwise a later plain
        // visit to this destination would pick it up.
        pending = null;
        return false;
    }

    /// <summary>
    /// Navigates to the setting a search entry names.
    /// </summary>
    /// <param name="entry">The search entry to go to.</param>
    public bool NavigateTo(SettingsSearchEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        return NavigateTo(entry.Destination, entry.TabKey, entry.Id);
    }

    /// <summary>
    /// Whether a page built for the destination should arrive at something rather than land
    /// plain - the question the shell asks when it builds one.
    /// </summary>
    public bool HasArrivalFor(NavigationDestination destination) =>
        pending is { Destination: var wanted } && wanted == destination;

    /// <summary>
    /// Hands over the staged arrival for a page built for the destination, and clears it; when
    /// none is staged for it, the page is built plain.
    /// </summary>
    /// <param name="destination">The destination whose page is being built.</param>
    public SettingsArrival? TakeArrival(NavigationDestination destination)
    {
        if (pending is { Destination: var wanted, Arrival: var arrival } && wanted == destination)
        {
            // Taking the arrival clears it, so a later build of the same page lands plain.
            pending = null;
            return arrival;
        }

        return null;
    }

    /// <summary>
    /// Asks whether a leave for the destination may go ahead. A staged arrival for another
    /// destination is discarded. A clean settings page, or one the leave stays on, lets it pass;
    /// a settings page with unsaved changes holds the leave instead.
    /// </summary>
    /// <param name="destination">The destination the leave is heading to.</param>
    /// <returns>
    /// Whether the leave may go ahead; after <see langword="false"/> the settings page holds it -
    /// see <see cref="SettingsPageViewModel.HoldLeave"/>.
    /// </returns>
    public bool MayLeaveFor(NavigationDestination destination)
    {
        // A leave heading elsewhere makes any arrival staged for another destination stale, so it
        // is dropped before the page could take it.
        if (pending is { Destination: var wanted } && wanted != destination)
        {
            pending = null;
        }

        var settings = Active;
        // There is no settings page, it has no unsaved changes, or the leave stays on the same
        // destination. In each case nothing is lost, so the leave passes.
        if (settings == null || !settings.IsDirty || settings.Destination == destination)
        {
            return true;
        }

        // The dirty page now holds the destination and asks first. Continue resumes the leave once
        // that question is answered.
        settings.HoldLeave(destination);
        return false;
    }

    /// <summary>
    /// Continues a leave the settings page has just cleared: navigates to the destination again.
    /// </summary>
    /// <param name="destination">The destination the leave was heading to.</param>
    public void Continue(NavigationDestination destination) => navigateTo(destination);
}
