using System;
using System.Collections.Generic;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

public sealed partial class BulkEditGridViewModel : LocalisedViewModel, IColumnChooserHost
{
  /// <summary>
  /// The On hand cell: the product's total on hand, with the pending stock change trailing
  /// behind it as a muted signed figure.
  /// </summary>
  SheetCell OnHandCell(int r, SheetCellFlags flags)
  {
    BulkEditRow row = rows[r];
    int[] grouped = optionsOf[r];

    // Expanded, the sheet shows the family: every option's on-hand added into the picker
    // row's single On hand cell, in the first known option's unit.
    if (grouped.Length > 0)
    {
      // Scaled units from options in different units are added as they stand; the sum takes only
      // the first known option's unit.
      long sum = 0;
      Unit? resultUnit = null;
      foreach (int o in grouped)
        if (TotalOnHand(o) is { } value)
        {
          sum += value.ScaledUnits;
          // Options with no known total are skipped, and the first option that has one fixes the
          // unit.
          resultUnit ??= value.Unit;
        }

      // With no option total known at all, the cell falls back to the row's own loaded value
      // rather than showing zero.
      return resultUnit is not null
          ? new(this.formatter.QuantityPlain(Quantity.FromScaledUnits(sum, resultUnit)),
                flags, resultUnit.Code)
          : this.Format(row, specs[this.onHandSpec],
              this.LoadedValueOf(r, this.onHandSpec), flags);
    }

    // The product's total on hand, and the pending stock change's net figure trailing
    // behind it as a muted signed figure.
    Quantity? total = this.TotalOnHand(r);
    if (total is not { } value2)

      // No total known yet: an empty, muted cell.
      return new(this.wordEmpty, flags | SheetCellFlags.Muted, null);

    string text = this.formatter.QuantityPlain(value2);
    List<BulkEditStockEntry>? entries = this.stock[r];
    if (entries is not { Count: > 0 })
      return new(text, flags, value2.Unit.Code);

    // The net of all pending entries, so +5 and −3 show as +2; a net of zero still shows, as "+0".
    long change = 0;
    foreach (BulkEditStockEntry entry in entries)
      change += entry.Delta.ScaledUnits;

    // The sign is written apart from the figure, so the magnitude is formatted unsigned and the
    // minus is the typographic "−", not a hyphen.
    Quantity magnitude = Quantity.FromScaledUnits(Math.Abs(change), value2.Unit);
    string pending = (change < 0 ? "−" : "+")
        + this.formatter.QuantityPlain(magnitude);

    SheetCellFlags style = flags | SheetCellFlags.Muted
        | (change < 0 ? SheetCellFlags.ToneNegative : SheetCellFlags.TonePositive);
    // One refused entry marks the whole cell refused, even when the others pass.
    if (entries.Exists(entry => entry.Verdict.Kind == BulkEditVerdictKind.Refused))
      style |= SheetCellFlags.Refused;
    // The pending figure rides in the suffix after the unit code, so the main text stays the plain
    // total.
    return new(text, style, value2.Unit.Code + " " + pending);
  }

  /// <summary>
  /// Clipboard text for a grid cell: the row's title for the left rail, a switch's Yes/No,
  /// the cell's own text otherwise — and an empty cell copies as empty.
  /// </summary>
  private string CopyText(int visibleRow, int column)
  {
    // Column -1 is the left rail, which holds the row title rather than a cell.
    if (column == -1)
      return this.TitleOf(this.visible[visibleRow]);
    if (column < 0 || column >= this.slots.Length)
      return string.Empty;
    SheetCell cell = this.CellAt(visibleRow, column);
    int spec = this.slots[column];
    // A switch copies as the words Yes or No, not as its drawn tick.
    if (spec >= 0 && this.specs[spec].Kind == BulkEditValueKind.Flag)
      return (cell.Flags & SheetCellFlags.TickOn) != 0 ? this.wordYes : this.wordNo;
    // The muted placeholder for an empty cell is display only; copied, it becomes an empty string.
    return cell.Text == this.wordEmpty ? string.Empty : cell.Text;
  }

  /// <summary>Whether the focused cell has pending changes, for the Clear button.</summary>
  private bool ActiveCellHasChange()
  {

    if (!this.ResolveRow(this.activeRow, out int r))
      return false;
    int spec = this.SpecOfColumn(this.activeColumn);
    // On hand keeps its pending change in the stock list, not in the cell store, so its Clear
    // state is read from there.
    return spec >= 0
        ? (spec != this.onHandSpec
            ? this.cells[r * this.specCount + spec] is not null
            : this.stock[r] is not null)
        : false;
  }

  /// <summary>The focused cell's loaded value — or, pending, the pending text, for the cell
  /// bar beside the changing cell.</summary>
  private string ActiveCellText(bool pending)
  {
    if (!this.ResolveRow(this.activeRow, out int r))
      return string.Empty;
    if (this.activeColumn == -1)
      return pending ? this.TitleOf(r) : this.rows[r].Name;
    int spec = this.SpecOfColumn(this.activeColumn);
    // A column with no spec is either the reason column, which shows the reason cell's text, or
    // lies past the last slot, which shows nothing.
    if (spec < 0)
      return this.activeColumn >= this.slots.Length ? string.Empty : this.ReasonCell(r).Text;
    if (pending)
    {
      // The pending view is drawn from the visible cell, which already holds any pending change,
      // so it matches what the grid shows.
      SheetCell pendingCell = this.CellAt(this.activeRow, this.activeColumn);
      return pendingCell.Text + (pendingCell.Suffix is { Length: > 0 } s ? " " + s : string.Empty);
    }

    // On hand reads its loaded quantity directly, so the bar shows the stored count with no
    // pending change trailing.
    if (spec == this.onHandSpec)
      return this.LoadedValueOf(r, spec).Quantity is { IsSpecified: true } quantity
          ? this.formatter.QuantityPlain(quantity) + " " + quantity.Unit.Code
          : string.Empty;
    SheetCell cell = this.Format(this.rows[r], this.specs[spec], this.LoadedValueOf(r, spec), SheetCellFlags.None);
    return cell.Text + (cell.Suffix is { Length: > 0 } s2 ? " " + s2 : string.Empty);
  }

  /// <summary>The focused cell's rule line for the cell bar: a verdict while pending, then a
  /// missing value, a lock, or an informational note, else nothing.</summary>
  private (string text, BulkEditRuleTone tone) ActiveRule()
  {
    if (!this.ResolveRow(this.activeRow, out int r))
      return (string.Empty, BulkEditRuleTone.None);
    int spec = this.SpecOfColumn(this.activeColumn);
    bool reasonColumn = spec < 0 && this.IsReasonColumn(this.activeColumn);
    if (spec < 0 && !reasonColumn)
      return (string.Empty, BulkEditRuleTone.None);

    // Pending verdicts in the focused cell state. The stock columns read the verdict
    // recorded at pending-stock time instead.
    BulkEditVerdict pending = BulkEditVerdict.Ok;
    MovementReason? pendingReason = null;
    if (reasonColumn || spec == this.onHandSpec)
    {
      List<BulkEditStockEntry>? moves = this.stock[r];
      if (moves is { Count: > 0 })
      {
        BulkEditStockEntry shown = RefusedOrFirst(moves);
        pending = shown.Verdict;
        pendingReason = shown.Reason;
      }
    }
    else if (this.cells[(r * this.specCount) + spec] is { } cell)
      pending = cell.Verdict;

    // An Ok verdict never shows a rule here, and neither does a non-Ok verdict that carries no
    // reason; both fall through to the missing-value and lock checks below.
    if (pending.Kind != BulkEditVerdictKind.Ok
        && pending.Reason is { } refusal)
      return (this.RuleText(refusal, pending.Limit, pendingReason),
          pending.Kind == BulkEditVerdictKind.Refused ? BulkEditRuleTone.Refused : BulkEditRuleTone.Advisory);

    // The reason column has no spec, so nothing after this point applies to it; once its verdict
    // is shown or found Ok, the line stays empty.
    if (reasonColumn)
      return (string.Empty, BulkEditRuleTone.None);

    // A missing required field shows the same red notice the post-Save check shows.
    Need need = this.activeColumn == -1
        ? Need.None : this.NeedOf(r, spec);
    if (need != Need.None)
      return (this.NeedText(need), BulkEditRuleTone.Refused);

    if (this.activeColumn == -1 && this.TitleNeedsValue(r))
      return (this.localiser.Text(BulkEditGridStringKeys.RuleNeedsAttention),
          BulkEditRuleTone.Refused);

    // Read before the row's own locks, so a row outside the list always names that lock, even
    // where a column lock would also apply.
    if (this.IsOutsideLock(r))
      return (this.localiser.Text(BulkEditGridStringKeys.LockOutsideList), BulkEditRuleTone.Lock);

    // A lock entry of None counts as unlocked, the same as a column with no entry at all.
    if (rows[r].Locks.TryGetValue(specs[spec].Key, out BulkEditLockReason reason)
        && reason != BulkEditLockReason.None)
      // The medicine column locked by the device names the device nature itself.
      return (this.specs[spec].Key.Column == BulkEditColumn.Medicine && reason == BulkEditLockReason.DeviceTracked
          ? this.localiser.Text(BulkEditGridStringKeys.LockKindDevice) : this.LockText(reason),
          BulkEditRuleTone.Lock);

    // The lot note comes after the locks, so a locked On hand cell names its lock rather than the
    // lot.
    if (spec == this.onHandSpec && rows[r].Facts.LotTracked)
      return (this.localiser.Text(BulkEditGridStringKeys.GridBarLot), BulkEditRuleTone.Info);

    // Expanded and shared across the family: descriptive, never a refusal.
    if (this.optionsOf[r].Length > 0 && BulkEditColumns.IsFamilyShared(this.specs[spec].Key.Column))
      return (this.localiser.Text(BulkEditGridStringKeys.GridBarFamily), BulkEditRuleTone.Info);

    // A composed size column shown in pieces names its pieces figure.
    if (this.optionsOf[r].Length == 0
        && this.IsComposedSize(spec) && this.ComposedShownInPieces(r, spec)
        && this.ComposedPiecesOf(r, spec) is { } total)
      return (this.localiser.Text(this.IsCartonSize(spec)
              ? BulkEditGridStringKeys.GridBarCartonInPieces : BulkEditGridStringKeys.GridBarBoxInPieces,
          new Dictionary<string, string> { ["pieces"] = this.formatter.QuantityPlain(
            BulkEditPackStock.ValueOfCount(total).Quantity!.Value) }), BulkEditRuleTone.Info);

    // The Box cell shown in strips: the number of whole strips, the pieces in each, and
    // the pieces in all.
    if (this.optionsOf[r].Length == 0 && this.BoxShownInStrips(r, spec)
       && this.ComposedPiecesOf(r, spec) is { } boxTotal
       && this.BelowPiecesOf(r, spec, true) is { } perBox)
    {
      return (this.localiser.Text(BulkEditGridStringKeys.GridBarBoxInStrips,
          new Dictionary<string, string>
          {
            ["strips"] = this.formatter.Count(boxTotal / perBox),
            ["each"] = this.formatter.QuantityPlain(BulkEditPackStock.ValueOfCount(perBox).Quantity!.Value),
            ["pieces"] = this.formatter.QuantityPlain(
              BulkEditPackStock.ValueOfCount(boxTotal).Quantity!.Value),
          }), BulkEditRuleTone.Info);
    }

    // A derived pair: a typed markup is written as the price it implies.
    if (specs[spec].Key.Column == BulkEditColumn.Markup)
      return (this.localiser.Text(BulkEditGridStringKeys.GridBarKeepTyped), BulkEditRuleTone.Info);

    BulkEditColumn column = specs[spec].Key.Column;
    if (column == BulkEditColumn.Medicine)
      return (this.localiser.Text(BulkEditGridStringKeys.GridBarMedicine), BulkEditRuleTone.Info);

    return (string.Empty, BulkEditRuleTone.None);
  }

  /// <summary>The rule line's wording for a verdict's reason, with the limit and the movement
  /// reason named where the line carries them.</summary>
  internal string RuleText(BulkEditRefusalReason reason, Money? limit,
      MovementReason? stockReason = null)
  {
    // Both arguments are always present, even when empty, so any wording may name the limit or the
    // reason without a missing key.
    var args = new Dictionary<string, string>
    {
      ["limit"] = limit is { } limitValue ? this.formatter.AmountPlain(limitValue) : string.Empty,
      ["reason"] = stockReason is { } held ? this.ReasonTitle(held) : string.Empty,
    };
    return this.localiser.Text(reason switch
    {
      BulkEditRefusalReason.AboveMrp => BulkEditGridStringKeys.RuleAboveMrp,
      BulkEditRefusalReason.BelowMinimum => BulkEditGridStringKeys.RuleBelowMinimum,
      BulkEditRefusalReason.SkuTaken => BulkEditGridStringKeys.RuleSkuTaken,
      BulkEditRefusalReason.BarcodeTaken => BulkEditGridStringKeys.RuleBarcodeTaken,
      BulkEditRefusalReason.BarcodeInvalid => BulkEditGridStringKeys.RuleBarcodeInvalid,
      BulkEditRefusalReason.BarcodeCheckDigit => BulkEditGridStringKeys.RuleBarcodeCheckDigit,
      BulkEditRefusalReason.TaxPercentInvalid => BulkEditGridStringKeys.RuleTaxPercentInvalid,
      BulkEditRefusalReason.UnitLockedByStock => BulkEditGridStringKeys.RuleUnitLocked,
      BulkEditRefusalReason.PacksBlockChange => BulkEditGridStringKeys.RulePacksBlock,
      BulkEditRefusalReason.KindLockedByStock => BulkEditGridStringKeys.RuleKindLockedByStock,
      BulkEditRefusalReason.KindHoldsStockChange => BulkEditGridStringKeys.RuleKindHoldsStockChange,
      BulkEditRefusalReason.KindLockedByDevice => BulkEditGridStringKeys.RuleKindLockedByDevice,
      BulkEditRefusalReason.KindStillTracked => BulkEditGridStringKeys.RuleKindStillTracked,
      BulkEditRefusalReason.VariantArchivedAlone => BulkEditGridStringKeys.RuleVariantArchivedAlone,
      BulkEditRefusalReason.VariantNameComposed => BulkEditGridStringKeys.RuleVariantNameComposed,
      BulkEditRefusalReason.MedicineDetailsPresent => ProductsPageStringKeys.MedicineUntickRefused,
      BulkEditRefusalReason.MedicineAndSerialExclusive => BulkEditGridStringKeys.RuleMedicineAndSerial,
      BulkEditRefusalReason.TrackingFlagLocked => BulkEditGridStringKeys.RuleTrackingLocked,
      BulkEditRefusalReason.UnknownReference => BulkEditGridStringKeys.RuleUnknownReference,
      BulkEditRefusalReason.MandatoryEmpty => BulkEditGridStringKeys.RuleMandatory,
      BulkEditRefusalReason.Negative => BulkEditGridStringKeys.RuleNegative,
      BulkEditRefusalReason.NotPermitted => BulkEditGridStringKeys.RuleNotPermitted,
      BulkEditRefusalReason.NewCategoryNameTaken => BulkEditGridStringKeys.RuleNewCategoryNameTaken,
      BulkEditRefusalReason.NewCategoryTooDeep => BulkEditGridStringKeys.RuleNewCategoryTooDeep,
      BulkEditRefusalReason.NewCategoryArchived => BulkEditGridStringKeys.RuleNewCategoryArchived,
      BulkEditRefusalReason.NotEditable => BulkEditGridStringKeys.RuleNotEditable,
      BulkEditRefusalReason.TooManyDecimals => BulkEditGridStringKeys.RuleTooManyDecimals,
      BulkEditRefusalReason.NotANumber => BulkEditGridStringKeys.RuleNotANumber,
      BulkEditRefusalReason.PriceBelowCost => BulkEditGridStringKeys.RulePriceBelowCost,
      BulkEditRefusalReason.ArchivedWithStock => BulkEditGridStringKeys.RuleArchivedWithStock,
      BulkEditRefusalReason.ZeroPrice => BulkEditGridStringKeys.RuleZeroPrice,
      BulkEditRefusalReason.PackPriceZero => BulkEditGridStringKeys.RulePackPriceZero,
      BulkEditRefusalReason.PackInUse => BulkEditGridStringKeys.RulePackInUse,
      BulkEditRefusalReason.PackSizeOutOfRange => BulkEditGridStringKeys.RulePackSizeOutOfRange,
      BulkEditRefusalReason.PackSizeAlreadyHeld => BulkEditGridStringKeys.RulePackSizeAlreadyHeld,
      // A carton never held without its box, nor a box without its strip.
      BulkEditRefusalReason.CartonNotInBoxes => BulkEditGridStringKeys.RuleCartonNotInBoxes,
      BulkEditRefusalReason.BoxNotInStrips => BulkEditGridStringKeys.RuleBoxNotInStrips,
      BulkEditRefusalReason.PackStockTooLarge => BulkEditGridStringKeys.RulePackStockTooLarge,
      // A cost formula naming its own column is the loop; named so, instead of "can't save".
      BulkEditRefusalReason.FormulaNamesItself => BulkEditGridStringKeys.RuleFormulaNamesItself,
      // The reason's direction against the change's sign.
      BulkEditRefusalReason.StockReasonContradictsCount
          => stockReason is { } given && MovementReasons.DirectionOf(given) == MovementDirection.Decrease
              ? BulkEditGridStringKeys.RuleReasonLowersCountAdds
              : BulkEditGridStringKeys.RuleReasonAddsCountLowers,
      BulkEditRefusalReason.ValueTooLong => BulkEditGridStringKeys.RuleTooLong,

      // The live count moved since it was loaded.
      BulkEditRefusalReason.Conflict => BulkEditGridStringKeys.RuleStockMoved,
      _ => BulkEditGridStringKeys.RuleGeneric,
    }, args);
  }

  /// <summary>Why a cell's column is locked, worded for a reader rather than the enum.</summary>
  internal string LockText(BulkEditLockReason reason) => this.localiser.Text(reason switch
  {
    BulkEditLockReason.NoPermission => BulkEditGridStringKeys.LockNoPermission,
    BulkEditLockReason.FamilySumOfOptions => BulkEditGridStringKeys.LockFamilySum,
    BulkEditLockReason.SetOnEachOption => BulkEditGridStringKeys.LockEachOption,
    BulkEditLockReason.StockHasMoved => BulkEditGridStringKeys.LockStockMoved,
    BulkEditLockReason.PackLevelsExist => BulkEditGridStringKeys.LockPacks,
    BulkEditLockReason.DeviceTracked => BulkEditGridStringKeys.LockDevice,
    BulkEditLockReason.NotStocked => BulkEditGridStringKeys.LockNotStocked,
    BulkEditLockReason.Derived => BulkEditGridStringKeys.LockDerived,
    BulkEditLockReason.NoSuchPack => BulkEditGridStringKeys.LockNoSuchPack,
    BulkEditLockReason.PackInUse => BulkEditGridStringKeys.LockPackInUse,
    BulkEditLockReason.TrackedByLot => BulkEditGridStringKeys.LockTrackedByLot,
    BulkEditLockReason.VariantNameComposed => BulkEditGridStringKeys.LockVariantName,
    _ => BulkEditGridStringKeys.LockClient,
  });
  /// <summary>Notifies every property of the cell bar and the footer.</summary>
  private void NotifyCellBar()
  {
    this.Notify(nameof(this.ActiveColumnTitle));
    this.Notify(nameof(this.ActiveRowTitle));
    this.Notify(nameof(this.ActiveValueText));
    this.Notify(nameof(this.ActiveWasText));
    this.Notify(nameof(this.ActiveRuleText));
    this.Notify(nameof(this.ActiveRuleTone));
    this.Notify(nameof(this.IsRuleRefused));
    this.Notify(nameof(this.IsRuleAdvisory));
    this.Notify(nameof(this.IsRuleNeutral));
    this.Notify(nameof(this.HasWasText));
    this.Notify(nameof(this.FooterSelection));
    this.Notify(nameof(this.CanArchiveSelection));
    this.Notify(nameof(this.ArchiveWhyNot));
  }

  /// <summary>A parent's "(N)" expansion badge — built once per row from the larger of the
  /// row's option count and its expanded options.</summary>
  private string OptionBadge(int r)
  {
    int options = Math.Max(this.rows[r].OptionCount, this.optionsOf[r].Length);
    // Cached for each row on first use; a later change to either count leaves the stored badge as
    // it was.
    return this.optionBadges[r] ??= this.localiser.Plural(
      BulkEditGridStringKeys.GridOptions, options,
      new Dictionary<string, string> { ["count"] = this.formatter.Count(options) });
  }

  /// <summary>The logical column spec for a wire column, or -1.</summary>
  private int SpecOf(BulkEditColumn column) =>
      this.specIndex.TryGetValue(new BulkEditColumnKey(column), out int spec) ? spec : -1;

  /// <summary>A tax category's effective percent as words — the grid's own "10 %" form.</summary>
  internal string? TaxRateText(System.Guid uid) =>
      BulkEditTaxRate.IsProvisional(uid, out decimal provisional) ? this.PercentWords(provisional)
          : this.taxRates?.RateOf(uid) is { IsPlain: true } rate ? this.PercentWords(rate.Percent) : null;

  /// <summary>A percent in the grid's fixed "10 %" form.</summary>
  private string PercentWords(decimal percent) => this.localiser.Text(
      BulkEditGridStringKeys.GridPercent,
      new Dictionary<string, string> { ["value"] = ProductPricingMath.PercentText(percent) });
}
