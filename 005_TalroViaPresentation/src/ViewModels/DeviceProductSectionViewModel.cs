namespace TalroVia.Presentation.ViewModels;

using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

/// <summary>
/// One product's header and folded body inside the big add-devices page:
/// its name, kind, devices the header totals, fold control, and the variant
/// picker and entry rows to go with each unfolded device row.
/// </summary>
[EditionFeature(Feature.Stock)]
public sealed class DeviceProductSectionViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// At most this many variant names are listed while folded. With 6 names the header shows the
    /// first 4 and "2 more".
    /// </summary>
    private const int MaxFoldedNames = 4;

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private bool isFolded;
    private bool showsCost;

    internal DeviceProductSectionViewModel(ILocaliser localiser, IValueFormatter formatter, SerialProductFamily family)
    {
        this.localiser = localiser;
        this.formatter = formatter;
        Family = family;
        var options = new List<PickerOption>();
        // There is one picker option per family variant, built once at construction. If the
        // family's variants change later, the picker is not updated.
        options.AddRange(family.Variants.Select(static variant =>
            new PickerOption(variant.ProductUid, variant.Name)));
        VariantOptions = new ChoiceCollection<PickerOption>(options);
        Resolve();
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Gets the product family this section entry for.
    /// </summary>
    public SerialProductFamily Family { get; }

    /// <summary>
    /// Gets the section's device groups, one per variant entered.
    /// </summary>
    public ObservableCollection<DeviceGroupViewModel> Groups { get; } = [];

    /// <summary>
    /// Gets the variant picker's items, built once rather than on every bind.
    /// </summary>
    public IReadOnlyList<PickerOption> VariantOptions { get; }

    /// <summary>
    /// Gets the product's name.
    /// </summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the product's kind.
    /// </summary>
    public string Kind { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the fold control's name, a switch button's label that changes with the section state.
    /// </summary>
    public string FoldName { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the row hint's variant command text.
    /// </summary>
    public string AnotherVariantLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the section's remove command name.
    /// </summary>
    public string RemoveName { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the ready-state text shown beside the folded header.
    /// </summary>
    public string ReadyText { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the header's total-devices text, switching between the plain and cost count.
    /// </summary>
    public string TotalText { get; private set; } = string.Empty;

    /// <summary>
    /// Gets the secondary header text shown when folded: the names of the product's own variants.
    /// </summary>
    public string FoldedNames { get; private set; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether the body is shown (not folded).
    /// </summary>
    public bool IsOpen => !isFolded;

    /// <summary>
    /// Gets a value indicating whether the section is folded.
    /// </summary>
    public bool IsFolded => isFolded;

    /// <summary>
    /// Gets a value indicating whether the product has a named kind.
    /// </summary>
    public bool HasKind => Kind.Length > 0;

    /// <summary>
    /// Gets a value indicating whether another variant can be added.
    /// </summary>
    public bool CanAddVariant => Family.HasVariants;

    /// <summary>
    /// Gets a value indicating whether the open section shows its another-variant button.
    /// </summary>
    public bool ShowsAnotherVariant => CanAddVariant && !isFolded;

    /// <summary>
    /// Gets the section's device count, used for its banner total even while the section is folded.
    /// </summary>
    public int DeviceCount => Groups.Sum(static group => group.ListedCount);

    /// <summary>
    /// Gets how many of the product's variants have at least one listed device.
    /// </summary>
    public int VariantsWithDevices => Groups.Count(static group => group.ListedCount > 0);

    /// <summary>
    /// Gets a value indicating whether the folded names line has anything to show.
    /// </summary>
    public bool HasFoldedNames => FoldedNames.Length > 0;

    /// <summary>
    /// Gets a value indicating whether the folded state shows the ready check in the banner.
    /// </summary>
    public bool ShowsReady => isFolded && IsReady;

    /// <summary>
    /// Gets a value indicating whether every row in the section reads as ready or already received.
    /// </summary>
    public bool IsReady
    {
        get
        {
            var any = false;
            // Only listed rows count. ReceivedAgain is treated as ready, and a section with no
            // listed rows is not ready, so an empty section never shows the ready check.
            foreach (var row in Groups.SelectMany(static group => group.Rows).Where(static row => row.IsListed))
            {
                any = true;
                var state = row.State;
                if (state is not DeviceRowState.Ready and not DeviceRowState.ReceivedAgain)
                {
                    return false;
                }
            }

            return any;
        }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the total shown in the header is a count and a
    /// cost, rather than only a count.
    /// </summary>
    internal bool ShowsCostInHeader
    {
        get => showsCost;
        set
        {
            if (showsCost != value)
            {
                showsCost = value;
                Refresh();
            }
        }
    }

    /// <summary>
    /// Switches between folded and open.
    /// </summary>
    public void ToggleFold()
        => SetFolded(!isFolded);

    /// <summary>
    /// Opens the section so the row wanted next is on screen.
    /// </summary>
    public void Unfold()
        => SetFolded(false);

    /// <summary>
    /// Totals what the listed devices in the section cost the shop, counting only those with a
    /// cost. Reads the underlying rows rather than the formatted group totals.
    /// </summary>
    /// <param name="currency">The business currency the section is shown in.</param>
    /// <returns>The summed cost.</returns>
    internal Money CostTotal(Currency currency)
    {
        var total = Money.Zero(currency);
        foreach (var group in Groups)
        {
            foreach (var row in group.Rows.Where(static row => row.IsListed))
            {
                // Rows without a cost are skipped rather than counted as zero, so the total covers
                // only the priced rows. With no priced rows it is zero in the given currency.
                if (group.CostOf(row, currency) is { } cost)
                {
                    total += cost;
                }
            }
        }

        return total;
    }

    internal void Resolve()
    {
        Title = Family.Name;
        Kind = KindOf(Family);
        AnotherVariantLabel = localiser.Text(AddDevicesStringKeys.AnotherVariant);
        ReadyText = localiser.Text(AddDevicesStringKeys.StatusReady);
        RemoveName = localiser.Text(AddDevicesStringKeys.SectionRemove, Product());
        Refresh();
        Notify(nameof(Title));
        Notify(nameof(Kind));
        Notify(nameof(HasKind));
        Notify(nameof(AnotherVariantLabel));
        Notify(nameof(ReadyText));
        Notify(nameof(RemoveName));
    }

    internal void Refresh()
    {
        // The currency comes from the formatter profile each time the header is refreshed. The
        // plural form is chosen by the device count, and the cost form appears only when
        // ShowsCostInHeader is set.
        var currency = formatter.Profile.Currency;
        var count = DeviceCount;
        var countText = formatter.Count(count);
        TotalText = showsCost
            ? localiser.Plural(AddDevicesStringKeys.SectionDevicesCost, count, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = countText,
                ["cost"] = formatter.Amount(CostTotal(currency)),
            })
            : localiser.Plural(AddDevicesStringKeys.SectionDevices, count, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = countText,
            });
        // Variant names are worked out only while folded. When the section is open, FoldedNames is
        // empty and HasFoldedNames is false.
        FoldedNames = isFolded ? NamesOfVariants() : string.Empty;
        FoldName = localiser.Text(
            isFolded ? AddDevicesStringKeys.SectionOpen : AddDevicesStringKeys.SectionFold,
            Product());
        Notify(nameof(DeviceCount));
        Notify(nameof(TotalText));
        Notify(nameof(FoldedNames));
        Notify(nameof(HasFoldedNames));
        Notify(nameof(FoldName));
        Notify(nameof(IsReady));
        Notify(nameof(ShowsReady));
    }

    private void SetFolded(bool value)
    {
        // Nothing changes if the state is already the one asked for, so repeated Unfold calls do
        // not raise any notifications.
        if (isFolded == value)
        {
            return;
        }

        isFolded = value;
        Notify(nameof(IsFolded));
        Notify(nameof(IsOpen));
        Notify(nameof(ShowsAnotherVariant));
        Refresh();
    }

    private Dictionary<string, string> Product()
        => new(StringComparer.Ordinal)
        {
            ["product"] = Family.Name,
        };

    private string NamesOfVariants()
    {
        if (!Family.HasVariants)
        {
            return string.Empty;
        }

        // Names come from groups that have listed devices. If none have any, every group is used,
        // so a folded section still names the variants it was opened with.
        var named = Groups.Where(static group => group.ListedCount > 0);
        if (!named.Any())
        {
            named = Groups;
        }

        // Groups with no selected variant or with an empty title drop out, and repeated titles are
        // shown once. If nothing is left, the folded line is hidden.
        var names = named
            .Select(static group => group.SelectedVariant?.Title ?? string.Empty)
            .Where(static name => name.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (names.Count == 0)
        {
            return string.Empty;
        }

        if (names.Count == 1)
        {
            return names[0];
        }

        if (names.Count > MaxFoldedNames)
        {
            return localiser.Text(AddDevicesStringKeys.NamesMore, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["list"] = Join(names.Take(MaxFoldedNames).ToList()),
                ["count"] = formatter.Count(names.Count - MaxFoldedNames),
            });
        }

        // For two to four names, all but the last are joined by the localised separator and the
        // last is given separately. With A, B and C, the list is "A, B" and the last is "C",
        // assuming the separator is ", ".
        return localiser.Text(AddDevicesStringKeys.NamesLast, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["list"] = Join(names.Take(names.Count - 1).ToList()),
            ["last"] = names[^1],
        });
    }

    private string KindOf(SerialProductFamily shown)
    {
        // An accessory without variants shows no kind, so HasKind is false and the kind label is
        // hidden. Other types always name their device type.
        if (shown.DeviceType == DeviceType.None)
        {
            return shown.HasVariants
                ? localiser.Plural(AddDevicesStringKeys.HintVariantsOnly, shown.Variants.Count, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = formatter.Count(shown.Variants.Count),
                })
                : string.Empty;
        }

        if (!shown.HasVariants)
        {
            return localiser.Text(DeviceStringKeys.OfType(shown.DeviceType));
        }

        return localiser.Plural(
            AddDevicesStringKeys.HintProductVariants,
            shown.Variants.Count,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["type"] = localiser.Text(DeviceStringKeys.OfType(shown.DeviceType)),
                ["count"] = formatter.Count(shown.Variants.Count),
            });
    }

    private void Notify(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private string Join(IReadOnlyList<string> head)
        => string.Join(localiser.Text(AddDevicesStringKeys.NamesSeparator), head);
}
