using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Platform;
using TalroVia.Core.Editions;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// One monitor as the settings picker presents it.
/// <para>
/// <b>This type only ever holds plain values.</b> It is built from the platform's live
/// <see cref="Screen"/> list, but keeps only the values it needs, so rows can be compared by value.
/// </para>
/// </summary>
/// <param name="Id">
/// Stable identity: the screen's name when the OS reports one, then its size and position. No index and no
/// array: moving a monitor between slots must not lose the pick, and a laptop has a different screen set at
/// the desk than it does on the road.
/// </param>
/// <param name="Name">The screen name the OS reports ("DISPLAY1"); empty when it reports none.</param>
/// <param name="Size">
/// Device pixels ("2560 × 1440"), formatted with the current culture.
/// </param>
/// <param name="IsSalesScreen">Whether this is the monitor the sales screen lives on.</param>
/// <param name="Bounds">Device-pixel rectangle in the virtual desktop.</param>
/// <param name="Scaling">The scale factor the OS reports for the screen.</param>
/// <param name="IsPrimary">Whether the OS reports this as the primary display.</param>
[EditionFeature(Feature.PosCustomerDisplay)]
public sealed record CustomerDisplayMonitor(
    string Id,
    string Name,
    string Size,

    bool IsSalesScreen,

    PixelRect Bounds,
    double Scaling,

    bool IsPrimary = false);

/// <summary>
/// Turns the platform's live monitor list into the plain, comparable <see cref="CustomerDisplayMonitor"/>
/// snapshots the settings row is bound to - and resolves a remembered pick back to the right screen.
/// </summary>
[EditionFeature(Feature.PosCustomerDisplay)]
public static class CustomerDisplayMonitors
{
    /// <summary>
    /// The separator splits a stored identifier into name, size and position, so it must never
    /// appear inside a part; IdOf replaces it with a space in names, and numbers cannot contain it.
    /// </summary>
    private const char Separator = '|';

    /// <summary>
    /// The stable identity of the <i>live screen</i> a monitor row was built from - the same string
    /// <see cref="List"/> gives its rows, for remembering a live monitor before the settings screen has
    /// that list to hand.
    /// </summary>
    /// <returns>The identifier <see cref="CustomerDisplayMonitor.Id"/> would carry.</returns>
    public static string IdOf(Screen screen, string? name)
    {
        ArgumentNullException.ThrowIfNull(screen);

        // Goes through the same private builder as List, so an identifier remembered here compares
        // equal, ordinally, to the row List builds for the same screen and name.
        return IdOf(name, screen.Bounds);
    }

    /// <summary>Full identity: adapter/output name, device-pixel size, then device-pixel position.</summary>
    private static string IdOf(string? name, PixelRect bounds) =>
        (name ?? string.Empty).Replace(Separator, ' ')
        + Separator
        + bounds.Width.ToString(CultureInfo.InvariantCulture)
        + 'x'
        + bounds.Height.ToString(CultureInfo.InvariantCulture)
        + Separator
        + bounds.X.ToString(CultureInfo.InvariantCulture) + ',' + bounds.Y.ToString(CultureInfo.InvariantCulture);

    /// <summary>One row per screen, shaped for the selector.</summary>
    /// <param name="screens">The platform's live screens.</param>
    /// <param name="salesScreen">The screen the sales screen lives on; matched by its bounds.</param>
    /// <param name="nameOf">OS display name for a screen. Null falls back to the screen's own display name.</param>
    public static IReadOnlyList<CustomerDisplayMonitor> List(
        IReadOnlyList<Screen> screens,
        Screen? salesScreen,
        Func<Screen, string>? nameOf = null)
    {
        ArgumentNullException.ThrowIfNull(screens);

        var monitors = new List<CustomerDisplayMonitor>(screens.Count);
        foreach (var screen in screens)
        {
            // The name must come from the same nameOf as later lookups, or the exact Id match
            // fails and only the part-by-part fallback can find the screen.
            var name = NameOf(screen, nameOf);
            monitors.Add(new CustomerDisplayMonitor(
                Id: IdOf(name, screen.Bounds),
                Name: name,
                Size: screen.Bounds.Width.ToString(CultureInfo.CurrentCulture) + " × " + screen.Bounds.Height.ToString(CultureInfo.CurrentCulture),
                IsSalesScreen: salesScreen is not null && screen.Bounds == salesScreen.Bounds,
                Bounds: screen.Bounds,
                Scaling: screen.Scaling,
                IsPrimary: screen.IsPrimary));
        }

        return monitors;
    }

    /// <summary>
    /// Which live screen a customer display should be placed on: the one the stored monitor identifies, or
    /// the first when it matches none. Without a stored monitor, the one the <i>legacy index</i> points at,
    /// and failing that the first. Throws when the screen list is empty.
    /// </summary>
    public static Screen Resolve(
        IReadOnlyList<Screen> screens,
        string? monitorId,
        int legacyIndex,
        Func<Screen, string>? nameOf = null)
    {
        ArgumentNullException.ThrowIfNull(screens);
        if (screens.Count == 0)
        {
            throw new ArgumentException("There is no screen to choose from.", nameof(screens));
        }

        if (!string.IsNullOrEmpty(monitorId))
        {
            // A stored identifier takes precedence; the legacy index is ignored even when the
            // identifier matches nothing.
            return Find(screens, monitorId, nameOf) ?? screens[0];
        }

        // An index from an old setting may point past the current list or be negative; either way
        // the first screen is used.
        return legacyIndex >= 0 && legacyIndex < screens.Count ? screens[legacyIndex] : screens[0];
    }

    /// <summary>
    /// The live screen an identifier points at, re-matched against the <i>current</i> list rather than
    /// trusted by position. Null when nothing matches with confidence - the caller then falls back instead
    /// of pointing the customer display at a roughly-similar wrong screen.
    /// </summary>
    public static Screen? Find(IReadOnlyList<Screen> screens, string monitorId, Func<Screen, string>? nameOf = null)
    {
        ArgumentNullException.ThrowIfNull(screens);

        // Rows are built in the same order as screens, so a row index is a valid screen index.
        var index = IndexOf(List(screens, null, nameOf), monitorId);
        return index < 0 ? null : screens[index];
    }

    /// <summary>The matching monitor, or -1. <paramref name="monitorId"/> is matched exactly first, then by its parts.</summary>
    public static int IndexOf(IReadOnlyList<CustomerDisplayMonitor> monitors, string? monitorId)
    {
        ArgumentNullException.ThrowIfNull(monitors);

        if (string.IsNullOrEmpty(monitorId))
        {
            return -1;
        }

        for (var i = 0; i < monitors.Count; i++)
        {
            // An exact match wins, so a screen whose name, size and position are all unchanged is
            // found without any fallback guessing.
            if (string.Equals(monitors[i].Id, monitorId, StringComparison.Ordinal))
            {
                return i;
            }
        }

        // An identifier with fewer parts leaves the missing ones empty; for example "DISPLAY2"
        // alone gives name "DISPLAY2", size "" and place "".
        var parts = monitorId!.Split(Separator);
        var name = parts[0];
        var size = parts.Length > 1 ? parts[1] : string.Empty;
        var place = parts.Length > 2 ? parts[2] : string.Empty;

        if (name.Length > 0)
        {
            var byName = Matching(monitors, monitor => string.Equals(monitor.Name, name, StringComparison.Ordinal));
            // A unique name match is taken even if size and position differ, so a monitor moved or
            // changed in resolution keeps the pick.
            if (byName.Length == 1)
            {
                return byName[0];
            }

            if (byName.Length > 1 && place.Length > 0)
            {
                var narrowed = byName.Where(i => string.Equals(PlaceOf(monitors[i]), place, StringComparison.Ordinal)).ToArray();
                // Several screens share the name: only an exact position match among them settles
                // it, otherwise nothing is returned rather than a guess.
                return narrowed.Length == 1 ? narrowed[0] : -1;
            }

            if (byName.Length > 1)
            {
                // Two screens claim the same adapter name: guessing would be a fifty-fifty, and getting it
                // wrong puts the customer's figures on the wrong monitor.
                return -1;
            }
        }

        // A unique position match, tried whether or not a name was saved.
        if (place.Length > 0)
        {
            // Reached when no name was saved or no screen has the saved name.
            var byPlace = Matching(monitors, monitor => string.Equals(PlaceOf(monitor), place, StringComparison.Ordinal));
            if (byPlace.Length == 1)
            {
                return byPlace[0];
            }
        }

        // A size-only match is accepted only when no position was saved, it is unambiguous, and it does not
        // pair a saved name with a differently named screen.
        if (place.Length == 0 && size.Length > 0)
        {
            var bySize = Matching(monitors, monitor => string.Equals(SizeOf(monitor), size, StringComparison.Ordinal));
            // A saved name beside a differently named screen of the same size is refused; only an
            // unnamed screen or a nameless identifier passes.
            if (bySize.Length == 1 && (name.Length == 0 || monitors[bySize[0]].Name.Length == 0))
            {
                return bySize[0];
            }
        }

        return -1;
    }

    private static string NameOf(Screen screen, Func<Screen, string>? nameOf)
    {
        var name = nameOf?.Invoke(screen) ?? string.Empty;
        // A blank name from nameOf falls back to the platform display name; both are trimmed so
        // stray spaces do not break ordinal matching.
        return string.IsNullOrWhiteSpace(name) ? (screen.DisplayName ?? string.Empty).Trim() : name.Trim();
    }

    /// <summary>
    /// Same invariant "WxH" text as the size part of an identifier, so the two compare ordinally.
    /// </summary>
    private static string SizeOf(CustomerDisplayMonitor monitor) =>
        monitor.Bounds.Width.ToString(CultureInfo.InvariantCulture) + 'x' + monitor.Bounds.Height.ToString(CultureInfo.InvariantCulture);

    private static string PlaceOf(CustomerDisplayMonitor monitor) =>
        monitor.Bounds.X.ToString(CultureInfo.InvariantCulture) + ',' + monitor.Bounds.Y.ToString(CultureInfo.InvariantCulture);

    private static int[] Matching(IReadOnlyList<CustomerDisplayMonitor> monitors, Func<CustomerDisplayMonitor, bool> test) =>
        System.Linq.Enumerable.Range(0, monitors.Count).Where(i => test(monitors[i])).ToArray();
}
