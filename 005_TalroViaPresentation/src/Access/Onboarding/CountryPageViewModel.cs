using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Localisation;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Access.Onboarding;

/// <summary>
/// The country the business is in, picked from a searchable list, with a
/// preview of that choice and, where the country has more than one, the
/// time zone.
/// </summary>
public sealed partial class CountryPageViewModel : AccessPageViewModel
{
    private readonly CountryPresets _presets;
    private readonly ISystemRegion _region;
    private readonly Func<DateTimeOffset> _now;

    private IReadOnlyList<CountryRow> _all = Array.Empty<CountryRow>();
    private IReadOnlyList<CountryRow> _countries = Array.Empty<CountryRow>();
    private CountryRow? _selected;
    /// <summary>
    /// Set while the visible list is swapped, so a list control that clears or resets its selection
    /// as its items change cannot reach the setter and wipe the choice.
    /// </summary>
    private bool _rebuilding;
    private string _search = string.Empty;
    private IReadOnlyList<KeyValueItem> _previewItems = Array.Empty<KeyValueItem>();
    private TimeZoneChoice? _zone;
    private IReadOnlyList<TimeZoneChoice> _zones = Array.Empty<TimeZoneChoice>();

    /// The zone the server remembered for this country, when coming to this
    /// page with one already chosen — kept until the person picks a
    /// different country, so going back and forward does not forget what
    /// they had.
    private string? _preferredZone;

    private bool _refused;

    public CountryPageViewModel(
        IAccessSetupFlow flow,
        ILocaliser localiser,
        CountryPresets presets,
        ISystemRegion region,
        Func<DateTimeOffset> now)
        : base(flow, localiser)
    {
        ArgumentNullException.ThrowIfNull(presets);
        ArgumentNullException.ThrowIfNull(region);
        ArgumentNullException.ThrowIfNull(now);

        _presets = presets;
        _region = region;
        _now = now;

        _all = new List<CountryRow>(presets.Listed
            .Select(preset => new CountryRow(preset.Code, preset.Name)));
        _countries = _all;

        // The server's choice when it names a listed country; otherwise the
        // one this computer's region and time zone point at.
        var current = flow.Current;
        // A server-named code is used only when it is both known and listed; an unlisted or
        // unknown one falls back to the region's default, so the page always opens on a real row.
        var country = current.CountryCode is { } code && presets.Find(code) is { } found && presets.IsListed(found)
            ? found
            : presets.DefaultFor(region.RegionCode, region.TimeZoneId);
        var initial = country;
        _selected = _all.FirstOrDefault(row => row.Code == initial.Code);
        // The remembered zone applies only when the server's country is the one picked; after a
        // fallback to the region's default it would name a zone of another country.
        _preferredZone = current.CountryCode == country.Code ? current.TimeZoneId : null;
        Resolve();
    }

    public override int CurrentStep => 3;

    public string Heading => Text(AccessOnboardingStringKeys.CountryHeading);

    public string Lede => Text(AccessOnboardingStringKeys.CountryLede);

    public string SearchPlaceholder => Text(AccessOnboardingStringKeys.CountrySearchPlaceholder);

    public string SearchName => Text(AccessOnboardingStringKeys.CountrySearchName);

    public string ListName => Text(AccessOnboardingStringKeys.CountryListName);

    public string NoMatch => Text(AccessOnboardingStringKeys.CountryNone);

    public bool HasNoMatch => _countries.Count == 0;

    public string Search
    {
        get => _search;

        set
        {
            // Null is treated as an empty search, so clearing the box shows the full list.
            var normalised = value ?? string.Empty;

            if (string.Equals(_search, normalised, StringComparison.Ordinal))
            {
                return;
            }

            _search = normalised;
            Notify(nameof(Search));
            Filter();
        }
    }

    public IReadOnlyList<CountryRow> Countries => _countries;

    public CountryRow? Selected
    {
        get => _selected;

        set
        {
            // A null from a list that lost its selection is ignored, so the last country stays
            // chosen while nothing in the list is highlighted.
            if (_rebuilding || value is null || ReferenceEquals(_selected, value))
            {
                return;
            }

            _selected = value;
            // A new country drops the zone remembered for the old one, since that zone may not
            // belong to it.
            _preferredZone = null;
            ClearRefusal();
            Notify(nameof(Selected));
            RebuildPreview();
        }
    }

    public string PreviewHeading => Text(AccessOnboardingStringKeys.CountryPreviewHeading);

    public IReadOnlyList<KeyValueItem> PreviewItems => _previewItems;

    /// <summary>
    /// With a single zone there is nothing to pick, so the picker shows only when there are two or
    /// more.
    /// </summary>
    public bool HasZonePicker => _zones.Count > 1;

    public string ZoneLabel => Text(AccessOnboardingStringKeys.CountryZone);

    public string ZonePickerName => Text(AccessOnboardingStringKeys.CountryZonePicker);

    public IReadOnlyList<TimeZoneChoice> Zones => _zones;

    public TimeZoneChoice? Zone
    {
        get => _zone;

        set
        {
            // Null is ignored for the same reason as in Selected: the zone list clearing its
            // selection must not erase the choice.
            if (value is null || ReferenceEquals(_zone, value))
            {
                return;
            }

            _zone = value;
            ClearRefusal();
            Notify(nameof(Zone));
        }
    }

    /// <summary>
    /// The server's refusal of the country chosen here, shown next to the
    /// list.
    /// </summary>
    public string RefusalMessage => _refused ? Text(AccessFinishingStringKeys.FieldRefused) : string.Empty;

    /// <summary>
    /// True while the server's refusal of this choice is showing.
    /// </summary>
    public bool HasRefusal => _refused;

    /// <summary>
    /// Shows the server's refusal of the country (or of the zone chosen
    /// from it), from the host's single call.
    /// </summary>
    public void ShowServerRefusal()
    {
        _refused = true;
        Notify(nameof(RefusalMessage));
        Notify(nameof(HasRefusal));
    }

    private void ClearRefusal()
    {
        if (_refused)
        {
            _refused = false;
            Notify(nameof(RefusalMessage));
            Notify(nameof(HasRefusal));
        }
    }

    public bool CanContinue => _selected is not null;

    /// <summary>
    /// Moves the highlighted country up or down the filtered list and
    /// selects it, so the preview follows.
    /// </summary>
    public void MoveSelection(int delta)
    {
        if (_countries.Count == 0)
        {
            return;
        }

        // With nothing selected, -1 plus delta lets a first press of down land on row 0; the clamp
        // keeps repeated presses at either end, so 3 rows and delta +5 still gives index 2.
        var index = Math.Clamp((_selected is null ? -1 : IndexOf(_countries, _selected)) + delta, 0, _countries.Count - 1);
        Selected = _countries[index];
    }

    /// <summary>
    /// Sends the chosen country to the server, with the zone that was
    /// picked for it. Does nothing when the chosen country is no longer in
    /// the list (or there is none chosen) — there is nothing to send then.
    /// </summary>
    public bool Continue()
    {
        // The row may come from an earlier list than the presets now know, so the preset is looked
        // up again by code.
        if (_selected is not { } row || _presets.Find(row.Code) is not { } country)
        {
            return false;
        }

        // The picked zone when there was more than one to pick from; the
        // country's own primary zone otherwise — naming it anyway, rather
        // than leaving it out, so whatever the server stores is what this
        // device reads it back from.
        var zone = _zone?.IanaId ?? country.PrimaryTimeZone;

        return Apply(new AccessFlowEvent.CountryChosen(country.Code, zone)).Accepted;
    }

    protected override void Resolve()
    {
        // The base resolves first so the preview is rebuilt against the flow state it has just
        // read.
        base.Resolve();
        RebuildPreview();
    }

    private void Filter()
    {
        // An all-blank search counts as no search and shows every row, not a filtered copy.
        var filtered = _search.Trim().Length == 0
            ? _all
            : new List<CountryRow>(_all.Where(row => Matches(row, _search.Trim())));

        _rebuilding = true;

        try
        {
            _countries = filtered;
            Notify(nameof(Countries));
            Notify(nameof(HasNoMatch));
        }
        finally
        {
            _rebuilding = false;
        }

        // Keep the selection while it still shows; otherwise take the first
        // match, which moves the preview with it.
        if (_selected is not null && filtered.Any(row => row.Code == _selected.Code))
        {
            // The list control may have cleared its highlight while the items changed; telling it
            // again restores the row that is still there.
            Notify(nameof(Selected));
        }
        else if (filtered.Count > 0)
        {
            // Cleared first so the setter's same-row check cannot skip the first match, and the
            // preview and refusal update through it.
            _selected = null;
            Selected = filtered[0];
        }
        else
        {
            // With no matches the choice is kept, not cleared, so Continue still sends the last
            // country.
            Notify(nameof(Selected));
        }
    }

    private static bool Matches(CountryRow row, string term)
        => CultureInfo.InvariantCulture.CompareInfo.IndexOf(row.Name, term, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0
            || string.Equals(row.Code, term, StringComparison.OrdinalIgnoreCase);

    private static int IndexOf(IReadOnlyList<CountryRow> rows, CountryRow row)
    {
        for (var index = 0; index < rows.Count; index++)
        {
            // Compared by code, not by reference, because the filtered list can hold rows other
            // than the selected instance.
            if (rows[index].Code == row.Code)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Rebuilds the preview of the chosen country's money, dates and rounding, and its zones: the
    /// remembered zone when the country still offers it, else the country's primary zone.
    /// </summary>
    private void RebuildPreview()
    {
        if (_selected is null || _presets.Find(_selected.Code) is not { } country)
        {
            _previewItems = Array.Empty<KeyValueItem>();
            _zones = Array.Empty<TimeZoneChoice>();
            _zone = null;
            NotifyPreview();
            return;
        }

        var now = _now();
        var preview = CountryPreview.For(country, DateOnly.FromDateTime(now.DateTime));
        var items = new List<KeyValueItem>
        {
            new(Text(AccessOnboardingStringKeys.CountryCurrency), $"{preview.CurrencyName} ({preview.CurrencyCode})"),
            new(Text(AccessOnboardingStringKeys.CountryPriceSample), preview.PriceSample),
            new(Text(AccessOnboardingStringKeys.CountryLargeSample), preview.LargeAmountSample),
            new(Text(AccessOnboardingStringKeys.CountryDateSample), preview.DateSample),
        };
        if (preview.CashRoundingSample is { } rounding)
        {
            items.Add(new(Text(AccessOnboardingStringKeys.CountryRounding),
                Text(AccessOnboardingStringKeys.CountryRoundingValue, ("step", rounding))));
        }

        _zones = TimeZoneChoices.For(country, now);
        var wanted = _preferredZone ?? country.PrimaryTimeZone;
        _zone = _zones.FirstOrDefault(zone => zone.IanaId == wanted || zone.Members.Contains(wanted))
            ?? _zones.FirstOrDefault();
        if (_zones.Count == 1 && _zone is { } single)
        {
            items.Add(new(Text(AccessOnboardingStringKeys.CountryZone),
                Text(AccessOnboardingStringKeys.CountryZoneSingle, ("zone", single.Name), ("offset", single.OffsetText))));
        }

        _previewItems = items;
        NotifyPreview();
    }

    /// <summary>
    /// Every property that depends on the chosen country or its zones is raised together, so the
    /// view never shows a preview for one country and zones for another.
    /// </summary>
    private void NotifyPreview()
    {
        Notify(nameof(PreviewItems));
        Notify(nameof(HasZonePicker));
        Notify(nameof(Zones));
        Notify(nameof(Zone));
        Notify(nameof(CanContinue));
        Notify(nameof(PreviewHeading));
        Notify(nameof(ZoneLabel));
    }
}
