/*
 * Drives the small dialog for editing the lot counts of one product at one location. OpenAsync
 * asks the grid whether a shown row opens a lot list, seeds the title and reason from that row,
 * reads the lots on a pool thread and adds a BulkEditLotLine per lot. Typing in any line calls
 * Recompute, which parses every line through the grid, sums the change, sets CanApply and the
 * summary, and greys reasons that contradict the changes. A generation counter makes a slow lot
 * read drop its results once the dialog was cancelled, applied or reopened. Apply passes only the
 * changed lots to the grid's SetLotStock.
 */
namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;

/// <summary>
/// One lot line in the list, with the count as it is being typed.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed class BulkEditLotLine : INotifyPropertyChanged
{
    /// <summary>
    /// Back-reference to the dialog, so an edit in one line recomputes the whole dialog.
    /// </summary>
    private readonly BulkEditLotModel owner;
    private string newText;

    internal BulkEditLotLine(BulkEditLotModel owner, BulkEditLot lot, string title, string detail, string now, string newText)
    {
        this.owner = owner;
        Lot = lot;
        Title = title;
        Detail = detail;
        Now = now;
        this.newText = newText;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public BulkEditLot Lot { get; }

    public string Title { get; }

    public string Detail { get; }

    public string CameIn
    {
        get { return Lot.CameIn ?? string.Empty; }
    }

    public string Now { get; }

    public string NewText
    {
        get { return newText; }
        set
        {
            // A null text is stored as empty, and the dialog is recomputed after the change is
            // raised.
            newText = value ?? string.Empty;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NewText)));
            owner.Recompute();
        }
    }

    /// <summary>
    /// Written only by the owner's Recompute; null while the typed text does not parse.
    /// </summary>
    internal Quantity? NewCount { get; set; }
}

/// <summary>
/// One reason in the dialog's list. A reason that does not fit the changes typed is greyed, with the
/// why on the hint.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed class BulkEditLotReasonChoice : INotifyPropertyChanged
{
    private bool isChoosable = true;
    private string hint = string.Empty;

    internal BulkEditLotReasonChoice(MovementReason value, string title)
    {
        Value = value;
        Title = title;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public MovementReason Value { get; }

    public string Title { get; }

    public bool IsChoosable { get { return isChoosable; } }

    public string Hint { get { return hint; } }

    public bool HasHint { get { return hint.Length > 0; } }

    internal void Set(bool choosable, string words)
    {
        // Nothing is raised when neither the flag nor the hint text (compared ordinally) changes.
        if (choosable == isChoosable && string.Equals(words, hint, StringComparison.Ordinal))
        {
            return;
        }

        isChoosable = choosable;
        hint = words;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChoosable)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Hint)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasHint)));
    }
}

/// <summary>
/// The small dialog over the grid for the lots of one product at one location: each lot's count as it
/// is, a new count per lot, and the reason for the change.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public sealed class BulkEditLotModel : INotifyPropertyChanged
{
    private readonly BulkEditGridViewModel grid;
    private bool isOpen;
    private bool isLoading;
    private bool canApply;
    private MovementReason reason;
    private bool reasonPicked;
    /// <summary>
    /// Bumped by each open, cancel and apply; a lot read compares it with the value it captured to
    /// tell whether its results still belong to the open dialog.
    /// </summary>
    private int generation;
    private IReadOnlyList<BulkEditReasonChoice>? reasonSource;
    /// <summary>
    /// Stays -1 until the first successful open.
    /// </summary>
    private int row = -1;
    private string title = string.Empty;
    private string summary = string.Empty;
    private IReadOnlyList<BulkEditLotReasonChoice> reasonChoices = Array.Empty<BulkEditLotReasonChoice>();

    public ObservableCollection<BulkEditLotLine> Lines { get; } = new();

    public BulkEditLotModel(BulkEditGridViewModel grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        this.grid = grid;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsOpen { get { return isOpen; } }

    public bool IsLoading { get { return isLoading; } }

    public int VisibleRow { get { return row; } }

    public string Title { get { return title; } }

    public bool HasNoLots { get { return !isLoading && Lines.Count == 0; } }

    public string Summary { get { return summary; } }

    public bool CanApply { get { return canApply; } }

    public IReadOnlyList<BulkEditLotReasonChoice> ReasonChoices
    {
        get
        {
            EnsureReasonChoices();
            return reasonChoices;
        }
    }

    public BulkEditLotReasonChoice? SelectedReason
    {
        // Null when the current reason is not among the choices.
        get { return ReasonChoices.FirstOrDefault(choice => choice.Value == reason); }
        set
        {
            // Null or the same reason leaves reasonPicked alone, so it turns true only on a real
            // change of reason here or when seeded from the grid's row.
            if (value is not null && value.Value != reason)
            {
                reason = value.Value;
                reasonPicked = true;
                Raise(nameof(SelectedReason));
            }
        }
    }

    /// <summary>The words this screen shows, by key.</summary>
    public IReadOnlyDictionary<string, string> Words
    {
        get
        {
            // A new dictionary is built on each read.
            return new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["lot"] = grid.Localiser.Text(BulkEditGridStringKeys.StockLot),
                ["came_in"] = grid.Localiser.Text(BulkEditGridStringKeys.StockCameIn),
                ["now"] = grid.Localiser.Text(BulkEditGridStringKeys.StockNow),
                ["new"] = grid.Localiser.Text(BulkEditGridStringKeys.StockNew),
                ["reason"] = grid.Localiser.Text(BulkEditGridStringKeys.StockReason),
                ["apply"] = grid.Localiser.Text(BulkEditGridStringKeys.StockApply),
                ["cancel"] = grid.Localiser.Text(BulkEditGridStringKeys.StockCancel),
                ["loading"] = grid.Localiser.Text(BulkEditGridStringKeys.StockLoading),
                ["none"] = grid.Localiser.Text(BulkEditGridStringKeys.StockNone),
            };
        }
    }

    /// <summary>Opens the list for a shown row that opens a lot list, reading the lots on a pool thread.</summary>
    public async Task<bool> OpenAsync(int visibleRow)
    {
        if (!grid.TryLotRow(visibleRow, out var model, out var product, out var location))
        {
            return false;
        }

        // Captured before the await so the read can be matched against later opens or closes.
        var mine = ++generation;
        row = visibleRow;
        isOpen = true;
        isLoading = true;
        title = grid.LotTitle(model);
        reason = grid.StockReasonOf(model);
        reasonPicked = grid.StockReasonPickedOf(model);
        Lines.Clear();
        // Lines were just cleared, so no deltas exist and every reason comes out choosable; the
        // choices list is raised only if marking built a new one from a changed grid list.
        var oldChoices = reasonChoices;
        MarkReasonsThatFit();
        if (!ReferenceEquals(oldChoices, reasonChoices))
        {
            Raise(nameof(ReasonChoices));
        }

        RaiseAll();
        // ConfigureAwait(true) resumes on the caller's context, so the observable Lines are filled
        // there and not on the pool thread.
        var lots = await Task.Run(() => grid.ReadLots(product, location)).ConfigureAwait(true);
        // A stale read is dropped, but the open itself did happen, so this still returns true.
        if (mine != generation || !isOpen)
        {
            return true;
        }

        foreach (var lot in lots)
        {
            var onHand = lot.OnHand;
            // A count edited earlier on the grid's row shows as the starting new text.
            var edited = grid.PendingLotCount(model, lot);
            Lines.Add(
                new BulkEditLotLine(
                    this,
                    lot,
                    grid.LotName(lot),
                    grid.LotDetail(lot),
                    grid.QuantityText(onHand),
                    grid.EditableQuantity(edited)));
        }

        isLoading = false;
        // Called after isLoading is cleared, since CanApply stays false while loading.
        Recompute();
        RaiseAll();
        return true;
    }

    /// <summary>Closes the list without touching the grid.</summary>
    public void Cancel()
    {
        if (!isOpen)
        {
            return;
        }

        // Invalidates any lot read still in flight.
        ++generation;
        isOpen = false;
        isLoading = false;
        RaiseAll();
    }

    /// <summary>Hands the changed counts and the reason to the grid's row, then closes.</summary>
    public void Apply()
    {
        if (!isOpen || !canApply)
        {
            return;
        }

        var target = row;
        var lines = new List<(BulkEditLot Lot, Quantity NewCount)>();
        foreach (var line in Lines)
        {
            // Only lines whose parsed count differs from the on-hand count are handed on; with no
            // lots, or no changes, the list is empty.
            if (line.NewCount is { } count && count != line.Lot.OnHand)
            {
                lines.Add((line.Lot, count));
            }
        }

        // Row, reason and picked flag are read before closing and raising, so the grid gets the
        // values shown at apply time even if a PropertyChanged handler opens another row.
        var newReason = reason;
        var picked = reasonPicked;
        ++generation;
        isOpen = false;
        RaiseAll();
        grid.SetLotStock(target, lines, newReason, picked);
    }

    internal void Recompute()
    {
        var allParsed = true;
        long delta = 0;
        foreach (var line in Lines)
        {
            // Every line is reparsed, not just the edited one, since parsing takes the row as well
            // as the lot.
            line.NewCount = grid.ParseLotCount(row, line.NewText, line.Lot);
            if (line.NewCount is not { } count)
            {
                allParsed = false;
                continue;
            }

            // For example, on hand 10 scaled units and new 7 adds -3; lines are summed in a long.
            delta += count.ScaledUnits - line.Lot.OnHand.ScaledUnits;
        }

        // One unparsed line blocks Apply; an empty list counts as all parsed.
        canApply = allParsed && !isLoading;
        summary = grid.LotSummary(row, delta);
        MarkReasonsThatFit();
        Raise(nameof(CanApply));
        Raise(nameof(Summary));
    }

    /// <summary>Builds the reason choices from the grid's, again only when the grid's list changes.</summary>
    private void EnsureReasonChoices()
    {
        // Rebuilt only when the grid hands out a different list instance.
        if (ReferenceEquals(reasonSource, grid.StockReasonChoices))
        {
            return;
        }

        reasonSource = grid.StockReasonChoices;
        // The new choice objects start choosable; MarkReasonsThatFit, which calls this first, then
        // regreys them.
        reasonChoices = [.. reasonSource.Select(choice => new BulkEditLotReasonChoice(choice.Value, choice.Title))];
    }

    /// <summary>
    /// A reason that contradicts the direction a changed lot moves in is greyed, with a hint saying
    /// which way it goes.
    /// </summary>
    private void MarkReasonsThatFit()
    {
        EnsureReasonChoices();
        var deltas = new List<Quantity>();
        foreach (var line in Lines)
        {
            if (line.NewCount is { } count && count != line.Lot.OnHand)
            {
                // The delta takes the on-hand unit; on hand 5 and new 8 gives +3.
                deltas.Add(Quantity.FromScaledUnits(count.ScaledUnits - line.Lot.OnHand.ScaledUnits, line.Lot.OnHand.Unit));
            }
        }

        foreach (var choice in reasonChoices)
        {
            // TrueForAll holds on an empty list, so with no changed lots every reason is
            // choosable.
            var choosable = deltas.TrueForAll(
                delta => !BulkEditStockReasonRules.Contradicts(choice.Value, delta));
            // The hint follows the reason's own direction: a decreasing reason is told it only
            // lowers, any other that it only adds.
            var words = choosable
                ? string.Empty
                : grid.Localiser.Text(
                    MovementReasons.DirectionOf(choice.Value) == MovementDirection.Decrease
                        ? BulkEditGridStringKeys.ChoiceReasonOnlyLowers
                        : BulkEditGridStringKeys.ChoiceReasonOnlyAdds);
            choice.Set(choosable, words);
        }
    }

    private void RaiseAll()
    {
        Raise(nameof(IsOpen));
        Raise(nameof(IsLoading));
        Raise(nameof(Title));
        Raise(nameof(HasNoLots));
        Raise(nameof(SelectedReason));
        Raise(nameof(Summary));
        Raise(nameof(CanApply));
    }

    /// <summary>
    /// Callers pass nameof explicitly; the caller-name default applies only when no name is given.
    /// </summary>
    private void Raise([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
