using Avalonia;
using Avalonia.Platform;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// One monitor as the placement rules see it: the rectangle it shows
/// (its pixel <see cref="Screen.Bounds"/>) and whether the operating
/// system counts it as the main display. The rules read nothing else,
/// so they are tested with these directly rather than inventing a
/// screen under Avalonia's headless shell.
///
/// A record on the values, so two readings of the same monitor compare
/// equal.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public sealed record ScreenFacts(PixelRect Bounds, bool IsPrimary)
{
    /// <summary>Reads the two facts the rules need from <paramref name="screen"/>.</summary>
    public static ScreenFacts Of(Screen screen)
    {
        ArgumentNullException.ThrowIfNull(screen);
        return new ScreenFacts(screen.Bounds, screen.IsPrimary);
    }
}

/// <summary>
/// The customer display's choice of monitor, derived <em>every time
/// one is wanted</em> instead of being wired on once.
///
/// Monitors come and go: a laptop undocks, a screen is unplugged, an
/// extended desktop is collapsed to one primary — and a desktop is
/// rearranged in place. So the screens are read afresh each time, and
/// these rules decide from what is found <em>then</em>.
///
/// They are pure so that they can be tested without a screen behind
/// them.
/// </summary>
[EditionFeature(Feature.CustomerDisplay)]
public static class CustomerDisplayPlacement
{
    /// <summary>
    /// True when the display is on, more than one monitor is present,
    /// and the customer display's screen is the primary one.
    /// </summary>
    public static bool WarnsOfMainDisplay(
        bool displayOn, IReadOnlyList<ScreenFacts> screens,
        ScreenFacts? customerScreen)
    {
        // An empty list or a single monitor never warns, and a null customer screen never counts
        // as primary.
        ArgumentNullException.ThrowIfNull(screens);
        return displayOn && screens.Count > 1
            && customerScreen is { IsPrimary: true };
    }

    /// <summary>
    /// The screen to move the window to, or <see langword="null"/> when
    /// nothing calls for it to move.
    ///
    /// Only while the display is on, at least two screens exist, and the
    /// window is showing on the customer screen. The sales screen is
    /// preferred when it differs from the customer screen; otherwise the
    /// first other screen is taken.
    /// </summary>
    public static ScreenFacts? SnapTarget(
        bool displayOn, IReadOnlyList<ScreenFacts> screens,
        ScreenFacts? customerScreen, ScreenFacts? windowScreen,
        ScreenFacts? salesScreen)
    {
        ArgumentNullException.ThrowIfNull(screens);
        // Screens are matched by Bounds, not by reference, because each reading yields fresh
        // ScreenFacts; two monitors with identical bounds would count as one.
        if (!displayOn || screens.Count < 2 || customerScreen is null
            || windowScreen is null
            || windowScreen.Bounds != customerScreen.Bounds)
        {
            return null;
        }

        // The sales screen is skipped when it shares the customer screen's bounds, since moving
        // there would leave the window where it is.
        if (salesScreen is not null && salesScreen.Bounds != customerScreen.Bounds)
        {
            return salesScreen;
        }

        // Falls back to the first screen in list order whose bounds differ; null if every screen
        // shares the customer screen's bounds.
        return screens.FirstOrDefault(screen => screen.Bounds != customerScreen.Bounds);
    }
}
