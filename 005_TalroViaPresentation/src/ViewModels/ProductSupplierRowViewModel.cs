using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using TalroVia.Application.Procurement;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Procurement;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One supplier row of the product editor's suppliers tab:
/// either an existing link (<see cref="Read"/>) or a blank row. Every change
/// to the code, the agreed cost, the unit or the preferred flag fires
/// <c>changed</c>.</summary>
[TalroVia.Core.Editions.EditionFeature(Feature.Procurement)]
public sealed class ProductSupplierRowViewModel : INotifyPropertyChanged
{
    private readonly Action changed;
    private readonly Action<ProductSupplierRowViewModel> preferredChosen;
    private string code;
    private string agreedText;
    private CostUnitChoice? unit;
    private bool isPreferred;
    private bool showsHistory;

    internal ProductSupplierRowViewModel(ProductSuppliersTabViewModel tab, Guid supplierUid, string name, bool archived,
        ProductSupplierLine? read, IReadOnlyList<CostUnitChoice> units, ILocaliser localiser,
        IValueFormatter formatter, Action changed, Action<ProductSupplierRowViewModel> preferredChosen)
    {
        Tab = tab;
        SupplierUid = supplierUid;
        SupplierName = name;
        Archived = archived;
        Read = read;
        Units = units;
        this.changed = changed;
        this.preferredChosen = preferredChosen;
        code = read?.SupplierCode ?? string.Empty;
        isPreferred = read?.IsPreferred ?? false;
        // The unit is the one matching the agreed quote's factor and pack; with no quote it is the
        // base unit (factor 1, no pack); otherwise the first unit, or null when there are no
        // units.
        unit = units.FirstOrDefault(each => read?.Agreed?.Quoted is { } quoted && each.RootFactor == quoted.RootFactor && each.PackUid == quoted.PackUid)
            ?? units.FirstOrDefault(each => read?.Agreed is { Quoted: null } && each.RootFactor is 1 && each.PackUid is null)
            ?? (units.Count > 0 ? units[0] : null);
        // The agreed cost is shown in the chosen unit: with a per-base cost of 2.00 and a CTN of
        // 12 the field opens on 24.00. With no agreement or no unit it opens empty.
        agreedText = read?.Agreed is { } agreed && unit is { } current
            ? formatter.Editable(agreed.CostFor(current.RootFactor))
            : string.Empty;

        // Ordinal keys so the "supplier" placeholder matches exactly regardless of culture.
        Dictionary<string, string> names = new(StringComparer.Ordinal) { ["supplier"] = name };
        CodeName = localiser.Text(ProductSuppliersStringKeys.CodeName, names);
        CostName = localiser.Text(ProductSuppliersStringKeys.CostName, names);
        UnitName = localiser.Text(ProductSuppliersStringKeys.UnitName, names);
        PreferredName = localiser.Text(ProductSuppliersStringKeys.PreferredName, names);
        RemoveName = localiser.Text(ProductSuppliersStringKeys.RemoveName, names);
        HistoryName = localiser.Text(ProductSuppliersStringKeys.HistoryName, names);
        DisplayName = archived
            ? name + " (" + localiser.Text(ProductSuppliersStringKeys.Archived) + ")"
            : name;
        AgreedFrom = read?.Agreed is { } agreement
            ? localiser.Text(ProductSuppliersStringKeys.AgreedFrom, new Dictionary<string, string>(StringComparer.Ordinal) { ["date"] = formatter.BusinessDate(agreement.EffectiveDay) })
            : localiser.Text(ProductSuppliersStringKeys.NoAgreed);
        // The last price is shown only when both the cost and the purchase time are known; either
        // alone reads as never bought.
        LastPaid = read?.LastCost is { } billed && read.LastBoughtAtUtc is { } when
            ? localiser.Text(ProductSuppliersStringKeys.LastPaid, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["amount"] = formatter.AmountPlain(billed),
                    ["date"] = formatter.DateOf(when)
                })
            : localiser.Text(ProductSuppliersStringKeys.NeverBought);
        Moved = MovedText(read, localiser, formatter);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>The tab this row belongs to.</summary>
    public ProductSuppliersTabViewModel Tab { get; }

    /// <summary>The supplier's record id.</summary>
    public Guid SupplierUid { get; }

    /// <summary>The supplier's name as it stands.</summary>
    public string SupplierName { get; }

    /// <summary>What the picker and the row read — the plain name, with
    /// " (archived)" after it where the supplier is archived.</summary>
    public string DisplayName { get; }

    /// <summary>Whether the supplier is archived.</summary>
    public bool Archived { get; }

    /// <summary>The persisted link behind a loaded row; <see langword="null"/>
    /// on a blank one.</summary>
    internal ProductSupplierLine? Read { get; }

    /// <summary>Whether this is a blank row with no persisted link yet.</summary>
    public bool IsNewRow => Read is null;

    /// <summary>The units the cost can be stated against.</summary>
    public IReadOnlyList<CostUnitChoice> Units { get; }

    /// <summary>Whether the unit picker earns its screen space — more than one
    /// unit to choose between.</summary>
    public bool ShowsUnitPicker => Units.Count > 1;

    // The row's spoken names, each naming the supplier.

    /// <summary>The code field's own spoken name.</summary>
    public string CodeName { get; }

    /// <summary>The agreed-cost field's spoken name.</summary>
    public string CostName { get; }

    /// <summary>The unit picker's spoken name.</summary>
    public string UnitName { get; }

    /// <summary>The preferred toggle's spoken name.</summary>
    public string PreferredName { get; }

    /// <summary>The row's remove button's spoken name.</summary>
    public string RemoveName { get; }

    /// <summary>The row's history button's spoken name.</summary>
    public string HistoryName { get; }

    /// <summary>Since when the agreed cost holds, or the words for no agreed
    /// cost yet.</summary>
    public string AgreedFrom { get; }

    /// <summary>The last delivery's price and date, or the words for a row
    /// that was never bought from.</summary>
    public string LastPaid { get; }

    /// <summary>The last delivery's cost against the agreed cost per base
    /// unit — the same, higher or lower by an amount. Empty where either of
    /// the two is missing.</summary>
    public string Moved { get; }

    /// <summary>Whether <see cref="Moved"/> carries words.</summary>
    public bool HasMoved => Moved.Length > 0;

    /// <summary>Whether this row has the lowest agreed cost among the tab's
    /// rows; set by the tab.</summary>
    public bool IsLowest { get; internal set; }

    /// <summary>The supplier's own code for this item.</summary>
    public string Code
    {
        get => code;
        set => Set(ref code, value ?? string.Empty, nameof(Code));
    }

    /// <summary>The agreed cost in <see cref="SelectedUnit"/>, edited as
    /// text.</summary>
    public string AgreedText
    {
        get => agreedText;
        set => Set(ref agreedText, value ?? string.Empty, nameof(AgreedText));
    }

    /// <summary>The unit the agreed amount is stated in.</summary>
    public CostUnitChoice? SelectedUnit
    {
        get => unit;
        set
        {
            // Reassigning the same unit is a no-op so changed does not fire; Equals compares the
            // record by value, so an equal copy counts as the same unit.
            if (Equals(value, unit))
            {
                return;
            }

            unit = value;
            changed();
            Raise(nameof(SelectedUnit));
        }
    }

    /// <summary>The preferred flag. Marking this row preferred also hands it
    /// to the tab, which unmarks the rest.</summary>
    public bool IsPreferred
    {
        get => isPreferred;
        set
        {
            if (value == isPreferred)
            {
                return;
            }

            // The flag and its notice come before preferredChosen, so the tab sees this row
            // already marked when it unmarks the rest.
            isPreferred = value;
            Raise(nameof(IsPreferred));
            changed();

            // Unmarking hands nothing to the tab; the tab is only asked to act when a row becomes
            // preferred.
            if (value)
            {
                preferredChosen(this);
            }
        }
    }

    /// <summary>Whether the cost history is shown for this row — a pure
    /// presentation toggle that does not fire <c>changed</c>.</summary>
    public bool ShowsHistory
    {
        get => showsHistory;
        set => Set(ref showsHistory, value, nameof(ShowsHistory), notifyChange: false);
    }

    /// <summary>The cost-history lines shown for this row.</summary>
    public ObservableCollection<string> HistoryLines { get; } = [];

    /// <summary>Whether this row's history has been loaded.</summary>
    public bool HistoryLoaded { get; internal set; }

    /// <summary>Sets the preferred flag without raising <see cref="changed"/>
    /// or handing the row to the tab.</summary>
    internal void SetPreferred(bool value)
    {
        // Used by the tab when it unmarks rows; going through IsPreferred instead would fire
        // changed again and hand each row back to the tab.
        if (value == isPreferred)
        {
            return;
        }

        isPreferred = value;
        Raise(nameof(IsPreferred));
    }

    /// <summary>Raises the change of <see cref="IsLowest"/>.</summary>
    internal void RaiseLowest() => Raise(nameof(IsLowest));

    private static string MovedText(ProductSupplierLine? read, ILocaliser localiser, IValueFormatter formatter)
    {
        // Both the agreed cost and the last cost are needed for the line.
        if (read?.Agreed is { } agreed && read.LastCost is { } paid)
        {
            // Both sides are per base unit, so the quoted unit plays no part. The amount is always
            // the positive gap: last 2.30 against agreed 2.00 reads as up by 0.30.
            return paid == agreed.PerBaseUnit
                ? localiser.Text(ProductSuppliersStringKeys.MovedSame)
                : localiser.Text(
                    paid > agreed.PerBaseUnit ? ProductSuppliersStringKeys.MovedUp : ProductSuppliersStringKeys.MovedDown,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["amount"] = formatter.AmountPlain(paid > agreed.PerBaseUnit ? paid - agreed.PerBaseUnit : agreed.PerBaseUnit - paid)
                    });
        }

        return string.Empty;
    }

    private void Set(ref string field, string value, string name)
    {
        // Equal text is ignored so rebinding the same value never fires changed and never marks
        // the row as altered.
        if (field == value)
        {
            return;
        }

        field = value;
        changed();
        Raise(name);
    }

    private void Set(ref bool field, bool value, string name, bool notifyChange)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        // Presentation-only toggles pass false so they raise their notice without counting as a
        // change to the row.
        if (notifyChange)
        {
            changed();
        }
        Raise(name);
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
