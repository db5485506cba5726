namespace TalroVia.Presentation.Views;

using Avalonia.Threading;

/// <summary>
/// The modal shell's two layers, presented and shown, kept in step across opening and closing.
/// </summary>
/// <remarks>
/// Removal waits for the leave duration so the fade can run before the shell is taken away. A
/// reopen owns both layers at once, so a stale tick cannot resolve them afterwards.
/// </remarks>
internal sealed class ModalPresence
{
    internal const string ShownPseudoClass = ":shown";

    /// <summary>
    /// Delay before the presented layer is removed after hiding starts, giving the leave fade time
    /// to play.
    /// </summary>
    internal static readonly TimeSpan LeaveDuration = TimeSpan.FromMilliseconds(170);

    private readonly Action<bool> setPresented;
    private readonly Action<bool> setShown;

    private DispatcherTimer? leaving;
    private int generation;

    internal ModalPresence(Action<bool> setPresented, Action<bool> setShown)
    {
        this.setPresented = setPresented;
        this.setShown = setShown;
    }

    internal void Update(bool open, bool animated)
    {
        // Every call claims a new generation, so callbacks queued by earlier calls see a mismatch
        // and do nothing.
        var mine = ++generation;
        leaving?.Stop();
        leaving = null;

        if (!animated)
        {
            setPresented(open);
            setShown(open);
            return;
        }

        if (open)
        {
            setPresented(true);
            Dispatcher.UIThread.Post(
                () =>
                {
                    // Shown is set one dispatcher pass after presented, so the shell is in the
                    // tree first and the enter transition has a starting state.
                    if (mine == generation)
                    {
                        setShown(true);
                    }
                },
                DispatcherPriority.Loaded);
            return;
        }

        // Shown is cleared immediately so the fade starts, while presented stays true until the
        // timer fires.
        setShown(false);
        var timer = new DispatcherTimer { Interval = LeaveDuration };
        timer.Tick += (_, _) =>
        {
            timer.Stop();

            // A reopen within 170 ms bumps the generation, so this stale tick leaves the reopened
            // shell presented.
            if (mine == generation)
            {
                leaving = null;
                setPresented(false);
            }
        };
        leaving = timer;
        timer.Start();
    }
}
