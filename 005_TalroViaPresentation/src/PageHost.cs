using Avalonia.Controls;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation;

/// <summary>
/// The shell's content region: it shows one business screen at a time and tells the screen, and
/// its view model, when it is shown and when it is put away.
/// </summary>
public sealed class PageHost : ContentControl
{
    // Screens shown before, so a later showing is not told it is the first. A screen whose page
    // says it may not be shown again is forgotten when it is put away.
    private readonly HashSet<Control> shownBefore = new(ReferenceEqualityComparer.Instance);

    /// <summary>The screen on show, or null before the first.</summary>
    public Control? Current => Content as Control;

    /// <summary>Puts <paramref name="screen"/> in place of the one on show.</summary>
    public void Show(Control screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        var previous = Current;
        if (ReferenceEquals(previous, screen))
        {
            return;
        }

        if (previous is not null)
        {
            // The view is told before its model, the reverse of showing.
            (previous as IPageViewLifecycle)?.OnPageHidden();
            (previous.DataContext as IPageLifecycle)?.OnHidden();
            if (previous is IPageKeepGate { MayBeShownAgain: false } || previous.DataContext is IPageKeepGate { MayBeShownAgain: false })
            {
                shownBefore.Remove(previous);
            }
        }

        Content = screen;
        var firstTime = shownBefore.Add(screen);
        (screen.DataContext as IPageLifecycle)?.OnShown(firstTime);
        (screen as IPageViewLifecycle)?.OnPageShown(firstTime);
    }
}
