using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Security;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Variants;

/// <summary>
/// The Units mode of the page: the saved units, their class filter and search, and the
/// add/edit panel.
/// </summary>
public sealed partial class VariantsPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle
{
    /// <summary>How many unit rows one page of the list holds.</summary>
    public const int PageSize = 11;
    /// <summary>
    /// Chip keys, matched against KeyOf and ClassOf; "all" also shows in unitClassKey.
    /// </summary>
    private const string ClassAllKey = "all";
    private const string ClassCountableKey = "countable";
    private const string ClassMeasurableKey = "measurable";
    private const string ClassTimeBasedKey = "time_based";
    /// <summary>
    /// The price in the example receipt line, in the shop's currency.
    /// </summary>
    private const decimal ReceiptExamplePrice = 1450m;

    private IReadOnlyList<UnitSummary> unitSummaries = Array.Empty<UnitSummary>();
    private string unitSearch = string.Empty;
    private string unitClassKey = ClassAllKey;
    private IReadOnlyList<UnitSummary> unitsShown = Array.Empty<UnitSummary>();
    /// <summary>
    /// Bumped by each units read and by Dispose, so a stale read drops its result.
    /// </summary>
    private int unitsGeneration;
    private bool showArchivedUnits;
    private int unitPageIndex;
    /// <summary>
    /// Both chips are set before first use: the units chip by the constructor's rebuild, the class
    /// choice by ReconcileClassChoices.
    /// </summary>
    private ChipOption selectedUnitChip = null!;
    private bool reconcilingUnitChips;
    private bool isUnitPanelOpen;
    private UnitSummary? editingUnit;
    private ChipOption selectedClassChoice = null!;
    private UnitClass selectedClass = UnitClass.Countable;
    private bool reconcilingClass;
    private string unitBanner = string.Empty;
    public event System.EventHandler? UnitPanelOpened;

    /// <summary>
    /// The unit's name.
    /// </summary>
    public InputField UnitNameField { get; }

    /// <summary>The unit's short name.</summary>
    public InputField UnitShortField { get; }

    /// <summary>The unit's code.</summary>
    public InputField UnitCodeField { get; }

    /// <summary>
    /// How many decimal places the unit is measured to, from 0 to 6.
    /// </summary>
    public InputField UnitDecimalsField { get; }

    public BatchCollection<UnitRowViewModel> UnitRows { get; } = new();

    public ObservableCollection<ChipOption> UnitChips { get; } = new();

    public ObservableCollection<ChipOption> ClassChoices { get; } = new();

    public string UnitEmptyText { get; private set; } = string.Empty;

    public string UnitPanelTitle { get; private set; } = string.Empty;

    public string LockText { get; private set; } = string.Empty;

    public string CodeHint { get; private set; } = string.Empty;

    public string ShortHint { get; private set; } = string.Empty;

    public string CounterAdding { get; private set; } = string.Empty;

    public string CounterAddsValue { get; private set; } = string.Empty;

    public string CounterQuantityValue { get; private set; } = string.Empty;

    public string CounterReceiptValue { get; private set; } = string.Empty;

    /// <summary>
    /// The search over the units' names, short names and codes.
    /// </summary>
    public string UnitSearchText
    {
        get => unitSearch;
        set
        {
            var next = value ?? string.Empty;
            if (unitSearch == next) return;
            unitSearch = next;
            // A new search starts from the first page.
            unitPageIndex = 0;
            Notify(nameof(UnitSearchText));
            RebuildUnits();
        }
    }

    /// <summary>
    /// Whether archived units are read too.
    /// </summary>
    public bool ShowArchivedUnits
    {
        get => showArchivedUnits;
        set
        {
            if (showArchivedUnits == value) return;
            showArchivedUnits = value;
            Notify(nameof(ShowArchivedUnits));
            // Archived units are filtered when read, so the tick starts a fresh read; it is not
            // awaited.
            _ = ReadUnitsAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Which class the list shows.
    /// </summary>
    public ChipOption SelectedUnitChip
    {
        get => selectedUnitChip;
        set
        {
            // Ignores null and the selection changes made while the chips are rebuilt.
            if (value is null || reconcilingUnitChips || Equals(value, selectedUnitChip)) return;
            selectedUnitChip = value;
            unitClassKey = value.Key;
            unitPageIndex = 0;
            RebuildUnits();
        }
    }

    /// <summary>The units page on screen, zero-based.</summary>
    public int UnitPageIndex
    {
        get => unitPageIndex;
        set
        {
            // Clamped to the pages there are; with 23 rows and 11 per page, 5 becomes 2.
            var next = Math.Clamp(value, 0, Math.Max(0, UnitPageCount - 1));
            if (next == unitPageIndex) return;
            unitPageIndex = next;
            RebuildUnits();
        }
    }

    /// <summary>Every unit the search and class chip let through, not how many are on this page.</summary>
    public int UnitTotalRows => unitsShown.Count;

    /// <summary>How many pages that is; zero rows is one page, not none.</summary>
    public int UnitPageCount => Math.Max(1, (UnitTotalRows + PageSize - 1) / PageSize);

    /// <summary>
    /// Whether the add/edit panel is on screen.
    /// </summary>
    public bool IsUnitPanelOpen => isUnitPanelOpen;

    /// <summary>True for the add panel, false while a saved unit is being edited.</summary>
    public bool IsNewUnit => editingUnit is null;

    /// <summary>
    /// The panel's message, or empty while it has nothing to say.
    /// </summary>
    public string UnitBanner => unitBanner;

    /// <summary>True when there is something to say.</summary>
    public bool HasUnitBanner => unitBanner.Length > 0;

    /// <summary>
    /// The class the panel's unit is saved with. Not changeable while the unit's shape is locked.
    /// </summary>
    public ChipOption SelectedClassChoice
    {
        get => selectedClassChoice;
        set
        {
            // A locked unit keeps its class, so the choice is ignored while it is locked.
            if (value is null || reconcilingClass || IsShapeLocked || Equals(value, selectedClassChoice)) return;
            selectedClassChoice = value;
            selectedClass = ClassOf(value.Key);
            RefreshCounter();
        }
    }

    /// <summary>True when the unit being edited is locked, so its class and precision are kept.</summary>
    public bool IsShapeLocked => editingUnit is { IsLocked: true };

    /// <summary>
    /// True when the lock message applies.
    /// </summary>
    public bool HasLock => IsShapeLocked;

    /// <summary>True when the code is fixed: a unit already saved keeps its code.</summary>
    public bool IsCodeLocked => editingUnit is not null;

    /// <summary>True when Archive may be offered: editing a unit not already archived.</summary>
    public bool CanArchiveUnit => CanManage && editingUnit is { Unit: { IsArchived: false } };

    /// <summary>True when Restore may be offered: editing an archived unit.</summary>
    public bool CanRestoreUnit => CanManage && editingUnit is { Unit.IsArchived: true };

    /// <summary>True when save-and-another is offered: only on the add panel.</summary>
    public bool CanSaveAnother => editingUnit is null;

    /// <summary>
    /// Opens the panel for a new unit.
    /// </summary>
    public void BeginNewUnit()
    {
        if (!CanManage || disposed) return;
        // Cleared before opening so the panel fills as a new unit, not the one last edited.
        editingUnit = null;
        OpenUnitPanel();
    }

    /// <summary>
    /// Opens the panel filled with a saved unit, so it can be edited rather than added a second time.
    /// </summary>
    public void BeginEditUnit(Guid unitUid)
    {
        if (!CanManage || disposed) return;
        var chosen = unitSummaries.FirstOrDefault(each => each.Unit.Uid == unitUid);
        if (chosen is null) return;
        editingUnit = chosen;
        OpenUnitPanel();
    }

    /// <summary>
    /// Abandons the panel without saving anything.
    /// </summary>
    public void CloseUnitPanel()
    {
        if (!isUnitPanelOpen) return;
        isUnitPanelOpen = false;
        NotifyState();
    }

    /// <summary>Saves the panel's unit; with <paramref name="addAnother"/> on a new unit, reopens an empty panel afterwards.</summary>
    /// <returns>True when the unit was saved; false when it was refused, the fields are invalid, or the page is busy.</returns>
    public async Task<bool> SaveUnitAsync(bool addAnother = false)
    {
        if (!isUnitPanelOpen || isSaving || disposed) return false;
        unitBanner = string.Empty;
        if (!InputForm.Check(UnitNameField, UnitShortField, UnitCodeField, UnitDecimalsField))
        {
            NotifyState();
            return false;
        }
        // The field rules already check the range; this repeats the check on the parsed number, so
        // 2.5 or 7 never reaches the cast below.
        if (!UnitDecimalsField.TryGetNumber(out var places) || places != decimal.Truncate(places) || places < 0 || places > 6)
        {
            UnitDecimalsField.Refuse(localiser.Text(VariantsPageStringKeys.ErrorDecimals));
            NotifyState();
            return false;
        }
        var who = actor();
        if (who is null)
        {
            unitBanner = localiser.Text(VariantsPageStringKeys.NotPermitted);
            NotifyState();
            return false;
        }
        var name = UnitNameField.Text.Trim();
        // An edited unit sends its saved Uid and code; a locked one also keeps its decimals and
        // class, whatever the fields say.
        var request = new UnitEdit(editingUnit?.Unit.Uid ?? Guid.Empty,
            editingUnit?.Unit.Code ?? UnitCodeField.Text.Trim(),
            name,
            UnitShortField.Text.Trim(),
            IsShapeLocked ? editingUnit!.Unit.DecimalPlaces : (int)places,
            IsShapeLocked ? editingUnit!.Unit.Class : selectedClass);
        isSaving = true;
        NotifyState();
        try
        {
            var outcome = await Task.Run(() => catalogue.SaveUnit.InvokeAsync(who, request)).ConfigureAwait(true);
            if (disposed) return false;
            if (outcome.Verdict == GuardVerdict.Executed &&
                outcome.Result.Verdict is UnitVerdict.Applied or UnitVerdict.NoChange)
            {
                // A save that changed nothing is still a success but gets no toast.
                if (outcome.Result.Verdict == UnitVerdict.Applied)
                    notifier.Info(localiser.Text(VariantsPageStringKeys.ToastUnitSaved, Args(("name", name))));
                // Save-and-another applies only to a new unit; an edit always closes.
                var another = addAnother && editingUnit is null;
                isSaving = false;
                await ReadUnitsAsync(CancellationToken.None).ConfigureAwait(true);
                if (another)
                {
                    OpenUnitPanel();
                }
                else
                {
                    isUnitPanelOpen = false;
                    NotifyState();
                }
                return true;
            }
            ShowUnitRefusal(outcome);
            return false;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            unitBanner = localiser.Text(VariantsPageStringKeys.ActionFailed);
            return false;
        }
        finally
        {
            isSaving = false;
            if (!disposed) NotifyState();
        }
    }

    /// <summary>Archives or restores the unit being edited. Returns true only when the change committed.</summary>
    public async Task<bool> SetUnitArchivedAsync(bool archive)
    {
        if (!isUnitPanelOpen || isSaving || disposed) return false;
        if (editingUnit is not { } unit || !CanManage) return false;
        if (actor() is not { } who) return false;
        unitBanner = string.Empty;
        isSaving = true;
        NotifyState();
        try
        {
            var outcome = await Task.Run(() => catalogue.ArchiveUnit.InvokeAsync(who, (unit.Unit.Uid, archive))).ConfigureAwait(true);
            if (disposed) return false;
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict is UnitVerdict.Applied or UnitVerdict.NoChange)
            {
                notifier.Info(localiser.Text(archive ? VariantsPageStringKeys.ToastUnitArchived : VariantsPageStringKeys.ToastUnitRestored, Args(("name", unit.Unit.Name))));
                isSaving = false;
                // The panel closes before the read, so the rebuild already sees it closed.
                isUnitPanelOpen = false;
                await ReadUnitsAsync(CancellationToken.None).ConfigureAwait(true);
                return true;
            }
            ShowUnitRefusal(outcome);
            return false;
        }
        catch (Exception e) when (e is not OutOfMemoryException) { unitBanner = localiser.Text(VariantsPageStringKeys.ActionFailed); return false; }
        finally { isSaving = false; if (!disposed) NotifyState(); }
    }

    /// <summary>
    /// Reads the units, guarded, off the calling thread, and publishes them - or a refusal.
    /// </summary>
    private async Task ReadUnitsAsync(CancellationToken cancellationToken)
    {
        int generation;
        // This read's generation; a later read or Dispose makes it stale.
        unitsGeneration = generation = unitsGeneration + 1;
        isBusy = true;
        NotifyState();
        try
        {
            var who = actor();
            if (who is null) { RefuseNobodySignedIn(); return; }
            // Copied before the background call, so a change in the tick during the read starts a
            // new read.
            var includeArchived = showArchivedUnits;
            var outcome = await Task.Run(() => catalogue.UnitSummaries.InvokeAsync(who, includeArchived, cancellationToken), cancellationToken).ConfigureAwait(true);
            // A stale read publishes nothing and leaves busy and notify to the newer read.
            if (disposed || generation != unitsGeneration) return;
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
            {
                Refuse(outcome.Verdict);
                return;
            }
            refusal = string.Empty;
            notice = string.Empty;
            unitSummaries = outcome.Result;
            RebuildUnits();
        }
        catch (OperationCanceledException) { /* leaving before the read returned */ }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            if (!disposed && generation == unitsGeneration)
            {
                // A failed read shows an empty list with a notice, not a refusal.
                unitSummaries = Array.Empty<UnitSummary>();
                notice = localiser.Text(VariantsPageStringKeys.Failed);
                RebuildUnits();
            }
        }
        finally
        {
            // Only the newest read clears busy.
            if (!disposed && generation == unitsGeneration)
            {
                isBusy = false;
                NotifyState();
            }
        }
    }

    /// <summary>Maps a refused save's outcome to the one message that names it, on the field the refusal
    /// is about where there is one.</summary>
    private void ShowUnitRefusal(GuardedOutcome<UnitOutcome> outcome)
    {
        if (outcome.Verdict != GuardVerdict.Executed) { unitBanner = RefusedText(outcome.Verdict); return; }
        switch (outcome.Result.Verdict)
        {
            case UnitVerdict.NameRequired:
                UnitNameField.Refuse(localiser.Text(VariantsPageStringKeys.ErrorUnitName));
                return;
            case UnitVerdict.CodeInvalid:
                UnitCodeField.Refuse(localiser.Text(VariantsPageStringKeys.ErrorUnitCodeInvalid));
                return;
            case UnitVerdict.DuplicateCode:
                UnitCodeField.Refuse(localiser.Text(VariantsPageStringKeys.ErrorUnitCodeTaken, Args(("code", outcome.Result.Code))));
                return;
            case UnitVerdict.ClassInvalid:
                // An invalid class is reported on the decimals field, as an out-of-range number of
                // places.
                UnitDecimalsField.Refuse(localiser.Text(VariantsPageStringKeys.ErrorDecimals));
                return;
            case UnitVerdict.InUseLocked:
                unitBanner = localiser.Plural(VariantsPageStringKeys.ErrorInUseLocked, outcome.Result.ProductCount, CountArg(outcome.Result.ProductCount));
                return;
            case UnitVerdict.ShippedLocked:
                unitBanner = localiser.Text(VariantsPageStringKeys.ErrorShippedLocked);
                return;
            case UnitVerdict.CodeLocked:
                unitBanner = localiser.Text(VariantsPageStringKeys.ErrorCodeLocked);
                return;
            case UnitVerdict.ArchiveBlockedInUse:
                unitBanner = localiser.Plural(VariantsPageStringKeys.ErrorArchiveBlocked, outcome.Result.ProductCount, CountArg(outcome.Result.ProductCount));
                return;
            case UnitVerdict.DefaultUnit:
                unitBanner = localiser.Text(VariantsPageStringKeys.ErrorDefaultUnit);
                return;
            case UnitVerdict.Unknown:
                unitBanner = localiser.Text(VariantsPageStringKeys.ErrorUnitUnknown);
                return;
            default:
                unitBanner = localiser.Text(VariantsPageStringKeys.ActionFailed);
                return;
        }
    }

    /// <summary>Fills the panel from the unit being edited, or empties it for a new one, and shows it.</summary>
    private void OpenUnitPanel()
    {
        // Clearing first means a field the unit leaves empty does not keep the last panel's text.
        UnitNameField.Clear();
        UnitShortField.Clear();
        UnitCodeField.Clear();
        UnitDecimalsField.Clear();
        unitBanner = string.Empty;
        if (editingUnit is { } editing)
        {
            UnitNameField.Text = editing.Unit.Name;
            UnitShortField.Text = editing.Unit.Abbreviation;
            UnitCodeField.Text = editing.Unit.Code;
            // Decimals are written in the shop's number format so the field's own parsing reads
            // them back.
            UnitDecimalsField.Text = formatter.Count(editing.Unit.DecimalPlaces);
            selectedClass = editing.Unit.Class;
        }
        else
        {
            UnitDecimalsField.Text = formatter.Count(0);
            // A new unit starts countable with 0 places.
            selectedClass = UnitClass.Countable;
        }
        // Marked open before the words are resolved, so the example lines refresh from the filled
        // fields.
        isUnitPanelOpen = true;
        ResolveUnits();
        NotifyState();
        UnitPanelOpened?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Refills the list from the current read - the class chips, the rows of the page, and the
    /// message when nothing is shown.
    /// </summary>
    private void RebuildUnits()
    {
        ReconcileUnitChips();
        // "all" lets every class through; otherwise a unit's class key must match the chip.
        var selected = unitSummaries.Where(each => unitClassKey == ClassAllKey || KeyOf(each.Unit.Class) == unitClassKey);
        var term = unitSearch.Trim();
        if (term.Length > 0)
            selected = selected.Where(each =>
                each.Unit.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                each.Unit.Abbreviation.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                each.Unit.Code.Contains(term, StringComparison.OrdinalIgnoreCase));
        unitsShown = [.. selected];
        // The page is clamped again, since a smaller result can leave it past the end.
        unitPageIndex = Math.Clamp(unitPageIndex, 0, Math.Max(0, UnitPageCount - 1));
        // Only the rows of this page are swapped in at once: page 1 of 11 per page shows rows 11
        // to 21.
        UnitRows.ReplaceAll(unitsShown.Skip(unitPageIndex * PageSize).Take(PageSize).Select(ToRow));
        UnitEmptyText = unitsShown.Count > 0 ? string.Empty : term.Length > 0
            ? localiser.Text(VariantsPageStringKeys.UnitEmptySearch, Args(("term", term)))
            : localiser.Text(VariantsPageStringKeys.UnitEmpty);
        NotifyState();
    }

    private UnitRowViewModel ToRow(UnitSummary each) => new(
        each.Unit.Uid,
        each.Unit.Name,
        each.Unit.Abbreviation,
        ClassText(each.Unit.Class),
        each.Unit.Class == UnitClass.Countable ? StatusTone.Info
            : each.Unit.Class == UnitClass.Measurable ? StatusTone.Positive : StatusTone.Neutral,
        QuantitiesText(each.Unit.DecimalPlaces),
        each.ProductCount > 0 ? formatter.Count(each.ProductCount) : localiser.Text(VariantsPageStringKeys.UsedNone),
        !each.IsShipped,
        each.Unit.IsArchived,
        localiser.Text(VariantsPageStringKeys.UnitYours),
        localiser.Text(VariantsPageStringKeys.Archived));

    /// <summary>
    /// The class chips with their counts; the time-based chip only when such units exist.
    /// </summary>
    private void ReconcileUnitChips()
    {
        reconcilingUnitChips = true;
        try
        {
            UnitChips.Clear();
            UnitChips.Add(new ChipOption(ClassAllKey, localiser.Text(VariantsPageStringKeys.ChipAll), formatter.Count(unitSummaries.Count), StatTone.Neutral));
            UnitChips.Add(new ChipOption(ClassCountableKey, ClassText(UnitClass.Countable), formatter.Count(CountOf(UnitClass.Countable)), StatTone.Neutral));
            UnitChips.Add(new ChipOption(ClassMeasurableKey, ClassText(UnitClass.Measurable), formatter.Count(CountOf(UnitClass.Measurable)), StatTone.Neutral));
            if (CountOf(UnitClass.TimeBased) > 0)
                UnitChips.Add(new ChipOption(ClassTimeBasedKey, ClassText(UnitClass.TimeBased), formatter.Count(CountOf(UnitClass.TimeBased)), StatTone.Neutral));
            // If the chosen class chip is gone, as the time-based one is once no such units
            // remain, the list falls back to all.
            if (UnitChips.All(chip => chip.Key != unitClassKey)) unitClassKey = ClassAllKey;
            // Set on the field, not the setter, so the rebuild neither resets the page nor
            // rebuilds again.
            selectedUnitChip = UnitChips.First(chip => chip.Key == unitClassKey);
        }
        finally
        {
            reconcilingUnitChips = false;
        }
        Notify(nameof(SelectedUnitChip));
    }

    /// <summary>
    /// Fills the panel's words for the unit it is open for: its title, the code hint, and why
    /// the unit is locked - shipped first, then in use.
    /// </summary>
    private void ResolveUnits()
    {
        UnitPanelTitle = editingUnit is { } editing
            ? localiser.Text(VariantsPageStringKeys.PanelEditTitle, Args(("name", editing.Unit.Name)))
            : localiser.Text(VariantsPageStringKeys.PanelNewTitle);
        CodeHint = localiser.Text(editingUnit is null ? VariantsPageStringKeys.FieldUnitCodeAdding : VariantsPageStringKeys.FieldUnitCodeLocked);
        // Shipped wins over in use when a unit is both.
        LockText = editingUnit is { IsShipped: true } shipped
            ? localiser.Text(VariantsPageStringKeys.LockShipped, Args(("name", shipped.Unit.Name)))
            : editingUnit is { IsLocked: true } locked
                ? localiser.Plural(VariantsPageStringKeys.LockInUse, locked.ProductCount, Args(("count", formatter.Count(locked.ProductCount)), ("name", locked.Unit.Name)))
                : string.Empty;
        ReconcileClassChoices();
        RebuildUnits();
        RefreshCounter();
    }

    /// <summary>
    /// Refills the example lines from the fields the operator has typed so far.
    /// </summary>
    private void RefreshCounter()
    {
        var typed = UnitNameField.Text.Trim().ToLowerInvariant();
        var name = typed.Length > 0 ? typed : localiser.Text(VariantsPageStringKeys.CounterUnnamed);
        // A locked unit's example uses its saved places; a missing or out-of-range typed number
        // counts as 0.
        var places = editingUnit is { IsLocked: true } locked
            ? locked.Unit.DecimalPlaces
            : UnitDecimalsField.TryGetNumber(out var typedPlaces) && typedPlaces == decimal.Truncate(typedPlaces) && typedPlaces >= 0 && typedPlaces <= 6
                ? (int)typedPlaces
                : 0;
        // The example unit is the short name when typed, then a saved unit's code, then the
        // lower-cased name.
        var abbreviation = UnitShortField.Text.Trim().Length > 0 ? UnitShortField.Text.Trim() : editingUnit?.Unit.Code ?? name;
        // Countable or whole units show 2; others show 2.5, written to the unit's places, for
        // example 2.500 for three.
        var quantity = selectedClass == UnitClass.Countable || places == 0 ? 2m : 2.5m;
        var quantityText = formatter.Number(quantity, places);
        CounterAdding = localiser.Text(VariantsPageStringKeys.CounterAdding, Args(("unit", name)));
        CounterAddsValue = localiser.Text(selectedClass == UnitClass.Countable ? VariantsPageStringKeys.CounterAddsOne : VariantsPageStringKeys.CounterAsks);
        CounterQuantityValue = places == 0
            ? localiser.Text(VariantsPageStringKeys.CounterQuantityWhole)
            : localiser.Plural(VariantsPageStringKeys.CounterQuantityPlaces, places, CountArg(places));
        CounterReceiptValue = localiser.Text(VariantsPageStringKeys.CounterReceiptExample, Args(
            ("quantity", quantityText),
            ("unit", abbreviation),
            ("price", formatter.AmountPlain(TalroVia.Core.Monetary.Money.FromDecimal(ReceiptExamplePrice, formatter.Profile.Currency)))));
        ShortHint = localiser.Text(VariantsPageStringKeys.FieldShortHint, Args(("example", localiser.Text(VariantsPageStringKeys.FieldShortExample, Args(("quantity", formatter.Count(2)), ("unit", abbreviation))))));
        Notify(nameof(CounterAdding));
        Notify(nameof(CounterAddsValue));
        Notify(nameof(CounterQuantityValue));
        Notify(nameof(CounterReceiptValue));
        Notify(nameof(ShortHint));
    }

    /// <summary>
    /// Re-runs the example lines as each field that feeds them changes.
    /// </summary>
    private void OnUnitFieldChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Field changes while the panel is shut, such as its clearing, do not rebuild the example
        // lines.
        if (e.PropertyName != nameof(InputField.Text) || !isUnitPanelOpen) return;
        RefreshCounter();
    }

    /// <summary>
    /// The word a unit's class is shown as.
    /// </summary>
    private string ClassText(UnitClass unitClass) => unitClass switch
    {
        UnitClass.Countable => localiser.Text(VariantsPageStringKeys.ClassCountable),
        UnitClass.Measurable => localiser.Text(VariantsPageStringKeys.ClassMeasurable),
        _ => localiser.Text(VariantsPageStringKeys.ClassTimeBased),
    };

    /// <summary>
    /// The precision a unit is measured to, in words.
    /// </summary>
    private string QuantitiesText(int places) => places == 0
        ? localiser.Text(VariantsPageStringKeys.QuantityWhole)
        : localiser.Plural(VariantsPageStringKeys.QuantityPlaces, places, CountArg(places));

    /// <summary>
    /// The chip key a unit's class is filtered under.
    /// </summary>
    private static string KeyOf(UnitClass unitClass) => unitClass switch
    {
        UnitClass.Countable => ClassCountableKey,
        UnitClass.Measurable => ClassMeasurableKey,
        _ => ClassTimeBasedKey,
    };

    /// <summary>
    /// The class a chip key stands for.
    /// </summary>
    private static UnitClass ClassOf(string key) => key switch
    {
        ClassMeasurableKey => UnitClass.Measurable,
        ClassTimeBasedKey => UnitClass.TimeBased,
        _ => UnitClass.Countable,
    };

    /// <summary>
    /// How many read units have a class, for a chip's count.
    /// </summary>
    private int CountOf(UnitClass kind)
        => unitSummaries.Count(each => each.Unit.Class == kind);

    /// <summary>
    /// The panel's class choices in the current language, with the class the panel's unit is set
    /// to chosen; set on the field under reconcilingClass, so a rebuild never re-chooses.
    /// </summary>
    private void ReconcileClassChoices()
    {
        reconcilingClass = true;
        try
        {
            ClassChoices.Clear();
            foreach (var kind in new[] { UnitClass.Countable, UnitClass.Measurable, UnitClass.TimeBased })
                ClassChoices.Add(new ChipOption(KeyOf(kind), ClassText(kind), string.Empty, StatTone.Neutral));
            selectedClassChoice = ClassChoices.First(Ticked);
        }
        finally
        {
            reconcilingClass = false;
        }
        Notify(nameof(SelectedClassChoice));
    }

    /// <summary>
    /// Whether a class chip is the class the panel's unit is set to.
    /// </summary>
    private bool Ticked(ChipOption choice) => ClassOf(choice.Key) == selectedClass;
}
