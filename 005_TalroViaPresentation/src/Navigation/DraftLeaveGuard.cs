namespace TalroVia.Presentation.Navigation;

/// <summary>
/// Vetoes leaving a surface that still holds an edit. A surface with work in it is not "killed" —
/// it is asked, and may stay: <see cref="MayLeaveFor"/> is called on the way out and asks the
/// surface that holds unsaved work whether it wants to discard or stay.
/// </summary>
public sealed class DraftLeaveGuard
{
    private readonly Func<NavigationDestination, bool> navigateTo;
    private readonly List<IDraftSource> sources = [];
    /// <summary>
    /// The destination currently being resumed after a user chose to leave; None when no resumed
    /// navigation is in flight.
    /// </summary>
    private NavigationDestination passing;

    public DraftLeaveGuard(Func<NavigationDestination, bool> navigateTo)
    {
        ArgumentNullException.ThrowIfNull(navigateTo);
        this.navigateTo = navigateTo;
    }

    public int RegisteredCount => sources.Count;

    public IDisposable Register(IDraftSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Registering the same source twice keeps one entry, but each call returns its own handle,
        // and disposing any of them removes it.
        if (!sources.Contains(source))
        {
            sources.Add(source);
        }
        return new Registration(this, source);
    }

    public void Unregister(IDraftSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        sources.Remove(source);
    }

    /// <summary>
    /// May the shell go to <paramref name="destination"/>? False after the dirty surface has
    /// started asking — navigation resumes if the user leaves without keeping the work.
    /// </summary>
    public bool MayLeaveFor(NavigationDestination destination)
    {
        // Lets the navigation started by Continue pass without re-asking the same dirty source.
        if (passing == destination)
        {
            return true;
        }
        // Newest first, so an inner surface decides before its host when both hold work.
        for (int index = sources.Count - 1; index >= 0; index--)
        {
            IDraftSource source = sources[index];
            // A source is not asked when the destination is its own page, since that is not
            // leaving it.
            if (source.Destination == destination || !source.IsDirty)
            {
                continue;
            }
            // Only the newest dirty source is asked; navigation is retried through the callback if
            // the user agrees to discard.
            source.AskToLeave(() => Continue(destination));
            return false;
        }
        return true;
    }

    private void Continue(NavigationDestination destination)
    {
        // Reset in finally so a throwing navigation cannot leave the bypass set for later
        // requests.
        passing = destination;
        try
        {
            navigateTo(destination);
        }
        finally
        {
            passing = NavigationDestination.None;
        }
    }

    private sealed class Registration(DraftLeaveGuard guard, IDraftSource source) : IDisposable
    {
        public void Dispose() => guard.Unregister(source);
    }
}
