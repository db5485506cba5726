using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Resolves a navigation entry's localised tile label.</summary>
public sealed class NavigationItemViewModel : LocalisedViewModel
{
    private readonly ILocaliser _localiser;
    private readonly ResourceKey _label;

    private ResourceKey _badgeWords = StringKeys.NavigationSetupBadge;

    /// <summary>
    /// The highest count the badge prints as a number; anything higher prints
    /// through the capped format.
    /// </summary>
    private const int MaximumShownBadge = 9;

    public NavigationItemViewModel(ILocaliser localiser, NavigationEntry entry)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(entry);

        _localiser = localiser;
        _label = entry.Label;
        Destination = entry.Destination;
        Icon = entry.Icon;
        Label = string.Empty;
        BadgeText = string.Empty;
        AccessibleName = string.Empty;

        Resolve();
    }

    public NavigationDestination Destination { get; }

    public string Label
    {
        get;
        private set;
    }

    /// <summary>The geometry resource key for this tile's icon.</summary>
    public string Icon { get; }

    /// <summary>
    /// Looked up on every read against the current theme variant; null when there is no running
    /// application or the key is missing.
    /// </summary>
    public Geometry? IconGeometry =>
        Icon is not null
        && Avalonia.Application.Current is { } app
        && app.TryGetResource(Icon, app.ActualThemeVariant, out var value)
            ? value as Geometry
            : null;

    /// <summary>How many things on this tile still need the person.</summary>
    public int BadgeCount { get; private set; }

    public bool HasBadge => BadgeCount > 0;

    /// <summary>Drawn next to the label only - the localiser's group punctuation is deliberately not applied to it.</summary>
    public string BadgeText { get; private set; }

    /// <summary>
    /// The tile's own name, and with a count appended when there is one
    /// ("Setup, 2 things to set up") - a screen reader given the bare glyph
    /// skips straight past the count.
    /// </summary>
    public string AccessibleName { get; private set; }

    public string? BadgeToolTip => HasBadge ? AccessibleName : null;

    /// <summary>Sets the tile's badge; zero or lower clears it.</summary>
    public void SetBadge(int count, ResourceKey? words = null)
    {
        // A negative count is treated as zero, which hides the badge.
        var next = Math.Max(0, count);
        var vocabulary = words ?? StringKeys.NavigationSetupBadge;
        // Nothing is raised when neither the count nor the wording changed.
        if (next == BadgeCount && vocabulary.Equals(_badgeWords))
        {
            return;
        }

        BadgeCount = next;
        _badgeWords = vocabulary;
        ResolveBadge();
        Notify(nameof(BadgeCount));
        Notify(nameof(HasBadge));
        Notify(nameof(BadgeText));
        Notify(nameof(AccessibleName));
        Notify(nameof(BadgeToolTip));
    }

    protected override void Resolve()
    {
        Label = _localiser.Text(_label);
        // The badge is rebuilt with the label, because the accessible name embeds the label text.
        ResolveBadge();
    }

    private void ResolveBadge()
    {
        if (BadgeCount == 0)
        {
            BadgeText = string.Empty;
            AccessibleName = Label;
            return;
        }

        // Up to 9 prints as the number; higher prints the capped format with 9 filled in, so a
        // count of 12 shows that format with "9", not "12". Invariant culture keeps the digits
        // unlocalised.
        BadgeText = BadgeCount > MaximumShownBadge
            ? _localiser.Text(StringKeys.NavigationBadgeCapped, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = MaximumShownBadge.ToString(CultureInfo.InvariantCulture),
            })
            : BadgeCount.ToString(CultureInfo.InvariantCulture);

        // The spoken name uses the real count through the plural rule, so a count of 12 is read as
        // 12 even though the badge is capped.
        AccessibleName = _localiser.Text(StringKeys.NavigationTileWithBadge, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["label"] = Label,
            ["badge"] = _localiser.Plural(_badgeWords, BadgeCount),
        });
    }
}
