using System.Linq.Expressions;
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using FluentIcons.Common;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

public sealed partial class BulkEditGridViewModel : LocalisedViewModel, IColumnChooserHost
{
    /// <summary>
    /// A tax value entered as a number: the tax group carrying that rate, or a provisional group for the rate where none does.
    /// A blank value is no group; a value that is not a rate is refused.
    /// </summary>
    BulkEditCellEdit ParseTax(int r, int s, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return new BulkEditCellEdit(r, s, BulkEditValue.OfReference(null), null, null);
        if (!BulkEditTaxRate.TryRead(text, out var rate))
            return new BulkEditCellEdit(r, s, null, text, BulkEditRefusalReason.TaxPercentInvalid);
        // A rate no group carries still yields a reference, a provisional group, so the edit is
        // accepted; ProvisionalTaxRates later lists such rates.
        return new BulkEditCellEdit(r, s, BulkEditValue.OfReference(taxRates?.FindGroup(rate)
            ?? BulkEditTaxRate.ProvisionalFor(rate)));
    }

    /// <summary>The tax rates currently tried here that are provisional, each once, in order.</summary>
    public IReadOnlyList<decimal> ProvisionalTaxRates()
    {
        // The set removes rates repeated across rows, and sorting afterwards gives a stable
        // ascending order.
        var rates = new HashSet<decimal>();
        int s = SpecOf(BulkEditColumn.TaxGroup);
        if (s < 0) return [];
        for (int r = 0; r < rows.Length; r++)
        {
            // Only cells whose edited value is a provisional group count; existing groups and
            // blank cells are ignored.
            if (cells[r * specCount + s] is { After.Reference: { } group }
                && BulkEditTaxRate.IsProvisional(group, out decimal rate)) rates.Add(rate);
        }
        return [.. rates.Order()];
    }

    /// <summary>The markup a line works out from its cost and its effective price, to one decimal; <c>null</c> without a positive cost and a price.</summary>
    internal BulkEditValue? ComputedMarkup(int r)
    {
        var effective = EffectiveOf(r);
        // Cost must be strictly positive because it is the divisor; a zero or negative cost gives
        // no markup. Example: cost 80, price 100 gives (100 - 80) / 80 * 100 = 25.0.
        if (effective.TryGetValue(new(BulkEditColumn.Cost), out var cost) && cost.Money is { IsZero: false, IsNegative: false }
          && effective.TryGetValue(new(BulkEditColumn.SalePrice), out var price) && price.Money is { } sell)
            return BulkEditValue.OfPercent(decimal.Round((sell.ToDecimal() - cost.Money.Value.ToDecimal()) / cost.Money.Value.ToDecimal() * 100m, 1));
        return null;
    }

    /// <summary>Whether a markup cannot move this line's price: there is no price or no cost column, or the price is locked.</summary>
    private bool MarkupIsBlocked(int r)
    {
        int priceS = SpecOf(BulkEditColumn.SalePrice), costS = SpecOf(BulkEditColumn.Cost);
        return priceS < 0 || costS < 0 || IsLocked(r, priceS);
    }

    /// <summary>
    /// Turns each markup in the batch into the selling price it sets. A markup the line already has is dropped, one that
    /// cannot set a price is refused, and one on a line whose price a markup cannot move is left out.
    /// </summary>
    private List<BulkEditCellEdit> PriceEditsForMarkup(List<BulkEditCellEdit> requested)
    {
        int markup = SpecOf(BulkEditColumn.Markup);
        // Without a markup column or any markup edit, the batch is returned as the same list, not
        // a copy.
        if (markup < 0 || !requested.Exists(edit => edit.Spec == markup)) return requested;
        int price = SpecOf(BulkEditColumn.SalePrice);
        var edits = new List<BulkEditCellEdit>(requested.Count);
        foreach (var edit in requested)
        {
            // Edits to other columns and markups already refused pass through in their original
            // order.
            if (edit.Spec != markup || edit.Error is not null) { edits.Add(edit); continue; }
            // A markup edit with no percent value, such as a blank cell, is dropped rather than
            // passed on, since it sets no price.
            if (edit.Value?.Percent is not { } percent) continue;
            // A markup moves a price only where both price and cost columns exist and the price is
            // unlocked; otherwise the markup edit is dropped silently, neither applied nor
            // refused.
            if (price >= 0 && !MarkupIsBlocked(edit.Row))
            {
                // A markup the line already computes shifts nothing
                if (ComputedMarkup(edit.Row) is { Percent: { } computed } && computed == percent) continue;
                var written = BulkEditOperations.ApplyMoney(rows[edit.Row], EffectiveOf(edit.Row), new(BulkEditColumn.SalePrice),
                    new(BulkMoneyOperation.MarkupOnCost, percent, null, BulkPriceRounding.None, RoundOffDirection.Nearest, MrpOverflow.LeaveUnchanged), set!.Lookups, currency);
                if (!written.Skipped && written.Value is { } sell)
                {
                    // A price the operation leaves as it was refuses the markup
                    if (written.LeftUnchanged) edits.Add(new(edit.Row, markup, null, PercentWords(percent), BulkEditRefusalReason.AboveMrp));
                    else edits.Add(new(edit.Row, price, BulkEditValue.OfMoney(sell)));
                    continue;
                }
                // Reached when the money operation skips the line or yields no value, so the user
                // sees why the typed markup had no effect.
                edits.Add(new(edit.Row, markup, null, PercentWords(percent), BulkEditRefusalReason.MandatoryEmpty));
            }
        }
        return edits;
    }

    /// <summary>
    /// A new in-store EAN-13, checked against the barcodes already chosen, those being typed, and every barcode the catalogue already
    /// holds. Null if none is free after 200 tries.
    /// </summary>
    internal string? NewBarcode(HashSet<string> chosen)
    {
        ArgumentNullException.ThrowIfNull(chosen);
        var owners = set?.Lookups.BarcodeOwners;
        var pending = PendingBarcodes();
        // Bounded so a nearly full prefix space cannot loop forever; the caller must handle null.
        for (int guard = 0; guard < 200; guard++)
        {
            var candidate = RandomEan13();
            if (owners is not null && owners.ContainsKey(candidate)) continue;
            if (pending.Contains(candidate)) continue;
            // Add both checks and records the candidate, so repeated calls with the same set never
            // return a duplicate.
            if (chosen.Add(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>The barcodes being typed right now, so a generated number cannot match one of them.</summary>
    private HashSet<string> PendingBarcodes()
    {
        var pending = new HashSet<string>(StringComparer.Ordinal);
        int s = SpecOf(BulkEditColumn.Barcode);
        if (s < 0) return pending;
        for (int r = 0; r < rows.Length; r++)
            if (cells[r * specCount + s] is { After.Text: { Length: > 0 } text })
                pending.Add(text.Trim());
        return pending;
    }

    /// <summary>
    /// Twelve digits — the in-store prefix, then random ones — followed by their EAN-13 check digit.
    /// </summary>
    internal static string RandomEan13()
    {
        // Only twelve positions: the thirteenth is the check digit computed from them. The prefix
        // must be shorter than twelve characters to leave random digits.
        var digits = new char[12];
        for (int i = 0; i < digits.Length; i++)
            digits[i] = i < InStoreBarcodePrefix.Length ? InStoreBarcodePrefix[i]
                : (char)('0' + System.Security.Cryptography.RandomNumberGenerator.GetInt32(10));
        var code = new string(digits);
        return code + BarcodeGenerator.Ean13CheckDigit(code);
    }

    // ------------------------------------------------------------------
    // Lots
    // ------------------------------------------------------------------

    /// <summary>The panel showing one row's lots, made on first use.</summary>
    public BulkEditLotModel LotPopover => lotPopover ??= new(this);

    /// <summary>
    /// Whether this cell opens the lots rather than being typed into: the on-hand column on a lot-tracked row without options that is
    /// not locked.
    /// </summary>
    public bool IsLotCell(int visibleRow, int column)
        => onHandSpec >= 0 && SpecOfColumn(column) == onHandSpec && ResolveRow(visibleRow, out var r)
           && rows[r].Facts.LotTracked && optionsOf[r].Length == 0 && !IsLocked(r, onHandSpec);

    /// <summary>
    /// The row of the lot popover, with the product and location whose lots it reads.
    /// <c>false</c> where there is no set, no such row, no on-hand column, no lot tracking, or the on-hand is locked.
    /// </summary>
    internal bool TryLotRow(int visibleRow, out int r, out Guid product, out Guid location)
    {
        product = Guid.Empty;
        // Location is set even on failure so the out values are always assigned; product stays
        // empty unless the method returns true.
        location = set?.LocationUid ?? Guid.Empty;
        r = -1;
        if (set is null || !ResolveRow(visibleRow, out r)) return false;
        // Unlike IsLotCell, this does not check options, so a row with options can still resolve
        // here.
        if (onHandSpec < 0 || !rows[r].Facts.LotTracked || IsLocked(r, onHandSpec)) return false;
        product = rows[r].ProductUid;
        return true;
    }

    internal IReadOnlyList<BulkEditLot> ReadLots(Guid product, Guid location) => lotsOf(product, location);

    internal string LotTitle(int r)
        => localiser.Text(BulkEditGridStringKeys.StockLotTitle, new Dictionary<string, string>
        {
            ["product"] = rows[r].Name, ["location"] = set?.LocationName ?? string.Empty,
        });

    /// <summary>The reason the row's stock changes are recorded against, the first change's; the batch's default where the row has none.</summary>
    internal MovementReason StockReasonOf(int r) => stock[r] is { Count: > 0 } s ? s[0].Reason : StockReason;

    /// <summary>Whether that reason was chosen rather than defaulted.</summary>
    internal bool StockReasonPickedOf(int r) => stock[r] is { Count: > 0 } s ? s[0].ReasonPicked : stockReasonPicked;

    internal string LotName(BulkEditLot lot) => lot.ExpiresOn is { } date
        ? localiser.Text(BulkEditGridStringKeys.StockExpires, new Dictionary<string, string> { ["date"] = formatter.BusinessDate(date) })
        : localiser.Text(BulkEditGridStringKeys.StockNoExpiry);

    internal string LotDetail(BulkEditLot lot)
    {
        if (lot.ExpiresOn is not { } date) return string.Empty;
        // Days are counted against today's UTC date, so near midnight the count can differ from
        // the local calendar by one.
        int daysLeft = date.DayNumber - DateOnly.FromDateTime(clock.GetUtcNow().UtcDateTime).DayNumber;
        // Zero days left still reads as days left; only a date already passed reads as expired.
        return daysLeft >= 0
            ? localiser.Plural(BulkEditGridStringKeys.StockDaysLeft, daysLeft, new Dictionary<string, string> { ["count"] = formatter.Count(daysLeft) })
            : localiser.Text(BulkEditGridStringKeys.StockExpired);
    }

    internal string QuantityText(Quantity quantity) => formatter.QuantityPlain(quantity) + " " + quantity.Unit.Code;

    /// <summary>A lot's quantity as the lot panel offers it for typing.</summary>
    internal string EditableQuantity(Quantity quantity) => formatter.Editable(quantity);

    /// <summary>A lot's count with the row's pending changes to that lot applied.</summary>
    internal Quantity PendingLotCount(int r, BulkEditLot lot)
    {
        long delta = 0;
        if (stock[r] is { } pending)
            foreach (var entry in pending)
                if (entry.Batch == lot.BatchUid) delta += entry.Delta.ScaledUnits;
        // Adds scaled units directly, assuming pending deltas share the lot's unit.
        return Quantity.FromScaledUnits(lot.OnHand.ScaledUnits + delta, lot.OnHand.Unit);
    }

    /// <summary>A typed lot count, read as the on-hand column reads it, in the lot's unit; <c>null</c> where it is unreadable or negative.</summary>
    internal Quantity? ParseLotCount(int visibleRow, string text, BulkEditLot lot)
    {
        if (!ResolveRow(visibleRow, out var r) || set is null || onHandSpec < 0) return null;
        var edit = ParseEdit(r, onHandSpec, text);
        // An unspecified or negative quantity is rejected; zero is accepted as an empty lot.
        if (edit.Value?.Quantity is not { IsSpecified: true, IsNegative: false } q) return null;
        // Keeps the scaled amount but takes the lot's unit, so the lot count is in the lot's unit
        // whatever the column parsed.
        return Quantity.FromScaledUnits(q.ScaledUnits, lot.OnHand.Unit);
    }

    /// <summary>The row's loaded on-hand before and after a change of <paramref name="delta"/>; empty where no on-hand is loaded.</summary>
    internal string LotSummary(int visibleRow, long delta)
    {
        if (!ResolveRow(visibleRow, out var r) || LoadedOnHand(r) is not { } before) return string.Empty;
        var after = Quantity.FromScaledUnits(before.ScaledUnits + delta, before.Unit);
        var change = Quantity.FromScaledUnits(Math.Abs(delta), before.Unit);
        // A zero change shows no delta, and the sign is shown separately from the magnitude.
        string sign = delta == 0 ? string.Empty : (delta < 0 ? "−" : "+") + formatter.QuantityPlain(change);
        return localiser.Text(BulkEditGridStringKeys.StockChange, new Dictionary<string, string>
        {
            ["before"] = formatter.QuantityPlain(before), ["after"] = formatter.QuantityPlain(after),
            ["unit"] = before.Unit.Code, ["delta"] = sign,
        });
    }

    /// <summary>One batch's worth of lot changes on a row, recorded as one undoable step; <paramref name="picked"/> false where the reason is not chosen and each change takes its own default.</summary>
    internal void SetLotStock(int r, IReadOnlyList<(BulkEditLot Lot, Quantity To)> changes, MovementReason reasonChosen, bool picked = true)
    {
        var step = new BulkEditUndoStep();
        // The prior entries are cloned so later edits to the row cannot alter what undo restores.
        var before = stock[r] is { } existing ? Clone(existing) : null;
        var entries = new List<BulkEditStockEntry>();
        foreach (var (lot, to) in changes)
        {
            // Delta is measured from the lot's loaded on-hand, not from pending changes, so each
            // call replaces the row's earlier entries rather than stacking on them.
            var delta = Quantity.FromScaledUnits(to.ScaledUnits - lot.OnHand.ScaledUnits, lot.OnHand.Unit);
            if (!delta.IsZero) entries.Add(new(lot.BatchUid, lot.OnHand, delta,
                picked ? reasonChosen : ReasonForNewChange(delta), null, picked));
        }
        // Nothing is recorded when there was nothing before and nothing changes, keeping empty
        // steps out of undo history.
        if (before is null && entries.Count == 0) return;
        // An empty change list clears the row's stock entries rather than storing an empty list.
        SetStock(r, entries.Count == 0 ? null : entries);
        // The after state is cloned from stock after SetStock, capturing what was actually stored.
        step.Stock.Add(new(r, before, stock[r] is { } after ? Clone(after) : null));
        FinishStep(step, [r]);
    }

    static readonly Guid CartonQualifier = BulkEditPackPriceKey.QualifierOf("carton");
    static readonly Guid BoxQualifier = BulkEditPackPriceKey.QualifierOf("box");
    static readonly Guid StripQualifier = BulkEditPackPriceKey.QualifierOf("strip");
    static readonly ProductType[] KindTypes = [ProductType.Stocked, ProductType.Service, ProductType.NonStocked];

    bool HasReferenceSpec(string name) => ReferenceSpec(name) >= 0;

    sealed record FormulaProblem(FormulaProblemKind Kind, string Name);
    sealed record FormulaPlan(List<BulkEditCellEdit> Edits, FormulaProblem? Problem);

    sealed class BulkEditFormulaHelp(BulkEditGridViewModel owner) : ISheetFormulaHelp
    {
        public SheetFormulaState Check(int column, string? text, int caret) => owner.CheckFormulaText(column, text, caret);
        public SheetSuggestions Suggest(int column, string? text, int caret) => owner.SuggestFormulaNames(column, text, caret);
    }

    // ------------------------------------------------------------------
    // The grid's source
    // ------------------------------------------------------------------

    /// <summary>What the sheet reads from this batch. Every identifier is the <em>visible</em> row's.</summary>
    sealed partial class BulkEditSheetSource(BulkEditGridViewModel owner) : ISheetSource
    {
        public event EventHandler? Invalidated;
        public event EventHandler? Reset;
        public int RowCount => owner.visible.Length;
        public IReadOnlyList<SheetColumn> Columns => owner.sheetColumns;
        public int FrozenColumns => owner.frozenColumns;
        public string TitleHeader => owner.localiser.Text(BulkEditGridStringKeys.GridTitleHeader);
        public SheetRowKind RowKind(int row) => owner.kinds[row];
        public string RowTitle(int row) => owner.TitleOf(owner.visible[row]);
        public SheetBadge? RowBadge(int row)
        {
            int r = owner.visible[row];
            var line = owner.rows[r];
            // The badge shows when the row has options loaded here or the line reports an option
            // count.
            return owner.optionsOf[r].Length > 0 || line.OptionCount > 0 ? new SheetBadge(owner.OptionBadge(r), SheetBadgeTone.Info) : null;
        }
        public bool TitleRefused(int row) => owner.TitleNeedsValue(owner.visible[row]);
        public bool RowTicked(int row) => owner.ticked[owner.visible[row]];
        /// <summary>
        /// Without a name column the title counts as locked.
        /// </summary>
        public bool TitleLocked(int row) { int r = owner.visible[row]; return owner.nameSpec < 0 || owner.IsLocked(r, owner.nameSpec); }
        public SheetCell Cell(int row, int column) => owner.CellAt(row, column);
        /// <summary>An empty cell's placeholder opens as an empty editor, as it copies.</summary>
        public string EditText(int row, int column) => owner.CopyText(row, column);
        public bool TitleCapitalisesWords => true;
        public void RaiseInvalidated() => Invalidated?.Invoke(this, EventArgs.Empty);
    }
}
