using System.ComponentModel;
using System.Linq;
using TalroVia.Application.Catalog;
using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>Barcode Labels screen's Print workspace. It sends a run of labels to the printer, or saves a sheet of labels to the folder the user picked. After a print it remembers the first free label of the next sheet.</summary>
public sealed partial class BarcodeLabelsPrintTabViewModel : LocalisedViewModel
{
    /// <summary>What the Banner drop-down is set to: no banner, goods, a count or a promotion.</summary>
    private enum BannerKind
    {
        None,
        Goods,
        Count,
        Promotion,
    }

    /// <summary>Everything a composition reads, taken whole so a section whose result depends on any of it can be skipped when none of it has moved since its last run.</summary>
    private sealed partial record Snapshot;

    /// <summary>A composed run: its plan, the requests it was made from, the picture plan of one label, the page it shows and that page as it prints.</summary>
    private sealed record Computed(LabelRunPlan Plan, IReadOnlyList<DesignedLabelRequest> Requests, LabelPicturePlan One, int PageIndex, MonochromeBitmap? Page = null);
}

/// <summary>An entry in the device choice list, either a unit row or a brand header, that tells the view when one of its properties changes.</summary>
[EditionFeature(Feature.Labels)]
public abstract class DeviceChoiceItem : INotifyPropertyChanged
{
    /// <summary>
    /// Raised for a single property at a time and only through Raise, so subscribers always get one
    /// named property, never a blanket refresh.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Tells the view that the named property has changed.</summary>
    protected void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>One physical unit a label can be made for, with a tick the page counts.</summary>
[EditionFeature(Feature.Labels)]
public sealed class DeviceChoiceRowViewModel : DeviceChoiceItem
{
    private readonly Action changed;
    private bool isTicked;

    public DeviceChoiceRowViewModel(LabelDeviceChoice choice, string conditionText, string priceText, Action changed)
    {
        // All four are required because every getter reads them without checking, and the callback
        // is invoked with no null test.
        ArgumentNullException.ThrowIfNull(choice);
        ArgumentNullException.ThrowIfNull(conditionText);
        ArgumentNullException.ThrowIfNull(priceText);
        ArgumentNullException.ThrowIfNull(changed);
        Choice = choice;
        ConditionText = conditionText;
        PriceText = priceText;
        this.changed = changed;
    }

    public LabelDeviceChoice Choice { get; }

    public Guid SerialUid => Choice.SerialUid;

    public string Code => Choice.Code;

    public string OtherCodes => Choice.OtherCodes;

    /// <summary>
    /// True only when the other codes are non-empty, which lets the view hide that line for units
    /// that have none.
    /// </summary>
    public bool HasOtherCodes => Choice.OtherCodes.Length > 0;

    public string ConditionText { get; }

    /// <summary>Whether there is any condition text to show.</summary>
    public bool HasCondition => ConditionText.Length > 0;

    public string PriceText { get; }

    /// <summary>What the group header counts, so its own checkbox lights when every one of them is on rather than when none is off.</summary>
    public bool IsTicked
    {
        get => isTicked;
        set
        {
            // The page is told only when the tick actually moved; setting the same value again
            // stays silent.
            if (SetTickedQuietly(value))
            {
                changed();
            }
        }
    }

    /// <summary>Sets the tick without telling the page, which a header doing its own telling wants rather than hearing it back twice.</summary>
    internal bool SetTickedQuietly(bool value)
    {
        // Returns false when nothing changes, so the view and the page hear nothing for a repeated
        // value.
        if (isTicked == value)
        {
            return false;
        }
        isTicked = value;
        Raise(nameof(IsTicked));
        return true;
    }

    /// <summary>Whether the filter takes this unit, matched against its code or its other codes, ignoring case.</summary>
    internal bool Matches(string filter) => filter.Length == 0
        || Choice.Code.Contains(filter, StringComparison.OrdinalIgnoreCase)
        || Choice.OtherCodes.Contains(filter, StringComparison.OrdinalIgnoreCase);
}

/// <summary>A brand's name above the units under it, so a long list of them is several sets rather than one run, and a checkbox that ticks only the units currently shown rather than everything.</summary>
[EditionFeature(Feature.Labels)]
public sealed class DeviceChoiceHeaderViewModel : DeviceChoiceItem
{
    private readonly Func<DeviceChoiceRowViewModel, bool> isShown;
    private readonly Action changed;

    public DeviceChoiceHeaderViewModel(string name, IReadOnlyList<DeviceChoiceRowViewModel> units, Func<DeviceChoiceRowViewModel, bool> isShown, Action changed)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(isShown);
        ArgumentNullException.ThrowIfNull(changed);
        Name = name;
        Units = units;
        this.isShown = isShown;
        this.changed = changed;
    }

    public string Name { get; }

    public IReadOnlyList<DeviceChoiceRowViewModel> Units { get; }

    /// <summary>Whether every unit the header is showing is ticked, counting only what the search leaves visible. Off when nothing is showing at all, or the box would light over a list of nothing.</summary>
    public bool IsGroupTicked
    {
        get
        {
            var any = false;
            foreach (var unit in Units)
            {
                // Units the search hides never count either way, so a hidden unticked unit can't
                // keep the box clear.
                if (!isShown(unit))
                {
                    continue;
                }
                if (!unit.IsTicked)
                {
                    // One shown unit left off is enough to clear the box, so the walk stops at the
                    // first one found.
                    return false;
                }
                any = true;
            }
            // Ends false when no unit is shown, so a search that hides the whole brand leaves the
            // box clear instead of lighting over an empty set.
            return any;
        }
        set
        {
            foreach (var unit in Units)
            {
                // Hidden units keep their tick, so clearing a brand while filtered leaves the
                // units outside the search as they were.
                if (isShown(unit))
                {
                    // Each unit is set quietly, so a group tick tells the page once through the
                    // call below rather than once per unit.
                    unit.SetTickedQuietly(value);
                }
            }
            // Called even when no shown unit actually changed, for example an empty search result,
            // so the page always hears of a header click.
            changed();
        }
    }

    /// <summary>Tells the view the group's checkbox may have changed.</summary>
    internal void RaiseTick() => Raise(nameof(IsGroupTicked));
}
