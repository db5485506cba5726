using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using ColumnKind = TalroVia.Application.Interchange.BulkCreate.BulkCreateCellKind;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>The Bulk Create screen — the register's spreadsheet hung on a catalogue's categories,
/// brands, units, rules-engine taxes and attribute names. Carries
/// <see cref="IColumnChooserHost"/> and <see cref="IBulkCreateOptionsHost"/>.</summary>
public sealed partial class BulkCreateGridViewModel : LocalisedViewModel, IColumnChooserHost, IBulkCreateOptionsHost
{
    /// <summary>Everything type-specific Bulk Edit asks of its host (see
    /// <see cref="IChangeSelectedHost"/>), wired to this screen: which columns live here, the
    /// per-catalogue lists, how a re-price's money is worked out, and the shared Change toast.</summary>
    private sealed partial class ChangeHost : IChangeSelectedHost
    {
        private readonly BulkCreateGridViewModel owner;

        public ChangeHost(BulkCreateGridViewModel owner) => this.owner = owner;

        public ILocaliser Localiser => owner.localiser;

        public IValueFormatter Formatter => owner.formatter;

        /// <summary>The same threshold as the bulk-edit grid: from this many cells on, the plan is worked out off the screen's thread.</summary>
        public int AsyncThreshold => 2000;

        public bool TryTargets(out List<(int Row, int Spec)> found, out int rowsSelected)
        {
            found = [];
            rowsSelected = 0;
            SheetRange range = owner.selection;

            // The column the user actually means: their selection's active column; off the grid
            // falls back to the left one. Derived values never take a Change.
            int active = owner.activeColumn >= range.Left && owner.activeColumn <= range.Right
                ? owner.activeColumn : range.Left;
            int primary = owner.SpecOfSheetColumn(active);
            // With no spec or a derived one under the cursor, nothing is offered, even when other
            // selected columns could take a Change.
            if (primary < 0 || owner.specs[primary].Derived)
            {
                return false;
            }

            var role = FamilyOf(owner.specs[primary]);
            for (int visible = range.Top; visible <= range.Bottom; visible++)
            {
                int row = owner.DataIndex(visible);
                // A visible position with no data row behind it is neither counted nor targeted.
                if (row < 0)
                {
                    continue;
                }

                // Blank rows still count as selected, so the dialog can report them, but they
                // never receive a target.
                rowsSelected++;
                if (owner.rows[row].IsBlank)
                {
                    continue;
                }

                for (int sheetColumn = range.Left; sheetColumn <= range.Right; sheetColumn++)
                {
                    int spec = owner.SpecOfSheetColumn(sheetColumn);
                    // Each cell is checked against the row's own edit rules, so a mixed selection
                    // keeps only the cells this row permits.
                    if (spec < 0 || owner.specs[spec].Derived ||
                        !owner.MayEditPlace(owner.rows[row], owner.placeOfSpec[spec]))
                    {
                        continue;
                    }

                    var theirs = FamilyOf(owner.specs[spec]);
                    // Choice and barcode columns match only the same column id, so a Change never
                    // spreads a category into a brand or one barcode column into another. Every
                    // other kind carries an empty list, so it matches any column of the same kind.
                    if (theirs.Kind == role.Kind && theirs.List == role.List)
                    {
                        found.Add((row, spec));
                    }
                }
            }

            // The column in hand first: the dialog titles itself with it.
            int first = found.FindIndex(target => target.Spec == primary);
            // Only a move is needed when the primary column sits further down the list. At index 0
            // it is already first. At -1 no row allowed an edit in the primary column, and the
            // order is left as found.
            if (first > 0)
            {
                var pick = found[first];
                found.RemoveAt(first);
                found.Insert(0, pick);
            }

            return found.Count > 0;
        }

        public ChangeColumnFacts Describe(int spec)
        {
            BulkCreateColumn column = owner.specs[spec];
            string heading = owner.ColumnTitle(column.Id);
            BulkEditChangeKind kind = KindOf(column);
            bool barcode = IsBarcode(column);
            bool price = column.Id is "price" or "box_price" or "carton_price" or "strip_price";
            return new ChangeColumnFacts(heading, kind, barcode, price);
        }

        public IReadOnlyList<BulkEditChangeOption> MoneySources(int excludingSpec)
        {
            var sources = new List<BulkEditChangeOption>();
            for (int i = 0; i < owner.specs.Count; i++)
            {
                BulkCreateColumn column = owner.specs[i];
                // The column being changed is left out, as are derived columns, so a re-price can
                // never take itself or a computed value as its source.
                if (column.Kind == ColumnKind.Amount && !column.Derived && i != excludingSpec)
                {
                    sources.Add(new BulkEditChangeOption(i, owner.ColumnTitle(column.Id)));
                }
            }

            return sources;
        }

        /// <summary>Which column a spec's Change writes (and so which lock answers for it).</summary>
        public BulkEditColumnKey KeyOf(int spec) => KeyOfColumn(owner.specs[spec].Id);

        /// <summary>No free additions to a Create file's lists — every entry is a catalogue
        /// row and renders the catalogue's noun (category / brand / unit).</summary>
        public IEnumerable<BulkEditChoiceItem> ChoicesFor(int spec)
        {
            var listed = new ChoiceListContent();
            owner.BuildListItems(owner.specs[spec].Id, listed);
            return listed.Items;
        }

        public BulkEditValue? ValueOfCell(int row, int spec)
        {
            BulkCreateColumn column = owner.specs[spec];
            string text = owner.EffectiveText(owner.rows[row], owner.placeOfSpec[spec]);
            return column.Kind switch
            {
                ColumnKind.Amount => BulkEditValue.OfMoney(owner.MoneyOf(text)),
                ColumnKind.Tick => BulkEditValue.OfFlag(owner.IsOn(column, text)),
                _ => BulkEditValue.OfText(text),
            };
        }

        public BulkMoneyResult WorkOutMoney(int row, int spec, BulkMoneyRequest request)
        {
            var data = owner.rows[row];
            var values = EffectiveOf(data);
            var rates = owner.RatesOf(data);
            // The row facts are neutral: an empty name, a stocked product type and every flag
            // off. Only the pack list comes from this row, so money that depends on packs still
            // sees the row's box, carton and strip sizes.
            var facts = new BulkEditRowFacts(string.Empty, 0, ProductType.Stocked, false, false, false, false, false, false, null, PacksOf(data), 1, false, false);
            var key = KeyOfColumn(owner.specs[spec].Id);
            var editRow = new BulkEditRow(Guid.Empty, null, 0,
                data.Cells[BulkCreateGridViewModel.PlaceOf["name"]], null,
                values,
                new Dictionary<BulkEditColumnKey, BulkEditLockReason>(), facts);
            // Every catalogue list is empty. The rate callback ignores its arguments and always
            // answers with this row's own rates.
            var lookups = new BulkEditLookups([], [], [], [], [], [], [], [], [], new Dictionary<string, Guid>(), new Dictionary<Guid, IReadOnlyList<TaxRate>>(),
                (_, _) => rates);

            // The money is worked out on a throwaway edit row built from the grid's effective
            // values, so nothing here writes to the sheet.
            return BulkEditOperations.ApplyMoney(editRow, values, key, request, lookups, owner.currency);
        }

        public BulkEditValue ParseTyped(int row, int spec, string text) =>
            // The grid's own pure read: the shape-and-clamp normalisation (a "1.,2" price becomes
            // 1.20); the catalogue's configured money format settles the number later.
            BulkEditValue.OfText(BulkCreateCellText.Normalise(owner.specs[spec].Kind, text, owner.currency));

        public string? NewBarcode(HashSet<string> chosen)
        {
            ArgumentNullException.ThrowIfNull(chosen);
            // Codes are compared ordinally after trimming, so surrounding spaces in a cell do not
            // hide a clash. Empty cells reserve nothing.
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var data in owner.rows)
            {
                foreach (string barcode in new[] { "barcode", "box_barcode", "carton_barcode", "strip_barcode" })
                {
                    string text = data.Cells[BulkCreateGridViewModel.PlaceOf[barcode]].Trim();
                    if (text.Length > 0)
                    {
                        used.Add(text);
                    }
                }
            }

            // The attempts are capped at 200. A candidate must be free in every barcode column of
            // the sheet and also new to the chosen set. Because that set is shared across calls,
            // one pass never hands out the same code twice.
            for (int i = 0; i < 200; i++)
            {
                string candidate = BulkEditGridViewModel.RandomEan13();
                if (!used.Contains(candidate) && chosen.Add(candidate))
                {
                    return candidate;
                }
            }

            return null;     // 200 straight collisions — do not spin forever
        }

        public bool SameValue(BulkEditValue left, BulkEditValue right) => BulkEditGridViewModel.SameValue(left, right);

        public string NameOf(int row)
        {
            string name = owner.rows[row].Cells[BulkCreateGridViewModel.PlaceOf["name"]];
            // A nameless row is titled with its one-based number, so data row 0 shows as 1.
            return name.Length > 0 ? name : owner.localiser.Text(BulkCreateStringKeys.RowNumber, new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = owner.formatter.Count(row + 1) });
        }

        public string LoadedText(int row, int spec)
        {
            BulkEditValue? value = ValueOfCell(row, spec);
            // A cell that yields no value previews as empty text.
            return value is null ? string.Empty : PreviewText(row, spec, value);
        }

        public string PreviewText(int row, int spec, BulkEditValue value) => value.Kind switch
        {
            BulkEditValueKind.Money => value.Money is { } money ? owner.formatter.AmountPlain(money) : string.Empty,
            BulkEditValueKind.Flag => owner.localiser.Text((value.Flag ?? false) ? BulkEditGridStringKeys.ChangeOn : BulkEditGridStringKeys.ChangeOff),
            _ => value.Text ?? string.Empty,
        };

        public void ApplyChange(List<BulkEditCellEdit> edits)
        {
            // Every edit runs through the grid's own commit pipeline — validation, logging, the undo
            // snapshot and the repaint — with one undo record for the whole pass.
            var writes = new List<(int Row, int Spec, string Text)>(edits.Count);
            foreach (var edit in edits)
            {
                BulkEditValue? value = edit.Value;
                // An edit with no value is dropped and leaves its cell as it is.
                if (value is not null)
                {
                    writes.Add((edit.Row, edit.Spec, TextOf(value)));
                }
            }

            // All writes go through in one call, so the whole pass keeps a single undo record.
            owner.ApplyCellTexts(writes);
        }

        public void ToastChange(int count) =>
            owner.notifier?.Info(owner.localiser.Plural(BulkEditGridStringKeys.ChangeToast, count,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = owner.formatter.Count(count) }));

        /// <summary>A dialog value back in cell form: machine-written decimals for Money (the
        /// same normalisation paste uses), the tick marks for Toggle, raw text otherwise.</summary>
        private static string TextOf(BulkEditValue value) => value.Kind switch
        {
            BulkEditValueKind.Money => value.Money is { } money ? BulkCreateCellText.MachineAmount(money) : string.Empty,
            BulkEditValueKind.Flag => (value.Flag ?? false) ? DefaultTick : DefaultNo,
            _ => value.Text ?? string.Empty,
        };

        private static BulkEditChangeKind KindOf(BulkCreateColumn column)
        {
            // These ids are checked before the cell kind, so a choice column is always treated as
            // Choice whatever kind its cell holds.
            if (column.Id is "category" or "brand" or "unit" or "type" or "device_type")
            {
                return BulkEditChangeKind.Choice;
            }

            return column.Kind switch
            {
                ColumnKind.Amount => BulkEditChangeKind.Money,
                ColumnKind.Tick => BulkEditChangeKind.Flag,
                ColumnKind.WholeNumber or ColumnKind.Quantity or ColumnKind.Percent => BulkEditChangeKind.Quantity,
                _ => BulkEditChangeKind.Text,
            };
        }

        private static bool IsBarcode(BulkCreateColumn column) =>
            column.Id is "barcode" or "box_barcode" or "carton_barcode" or "strip_barcode";

        private static (BulkEditChangeKind Kind, string List) FamilyOf(BulkCreateColumn column)
        {
            var kind = KindOf(column);
            return (kind, kind == BulkEditChangeKind.Choice || IsBarcode(column) ? column.Id : string.Empty);
        }

        private static BulkEditColumnKey KeyOfColumn(string id) => id switch
        {
            "price" => new BulkEditColumnKey(BulkEditColumn.SalePrice),
            "cost" => new BulkEditColumnKey(BulkEditColumn.Cost),
            _ when id == BulkCreateGridViewModel.MinPriceId => new BulkEditColumnKey(BulkEditColumn.MinPrice),
            _ when id == BulkCreateGridViewModel.MrpId => new BulkEditColumnKey(BulkEditColumn.Mrp),
            "box_price" => BulkEditPackPriceKey.KeyOf("box"),
            "carton_price" => BulkEditPackPriceKey.KeyOf("carton"),
            "strip_price" => BulkEditPackPriceKey.KeyOf("strip"),
            _ => new BulkEditColumnKey(BulkEditColumn.Name),
        };

        private Dictionary<BulkEditColumnKey, BulkEditValue> EffectiveOf(BulkCreateRow data)
        {
            var values = new Dictionary<BulkEditColumnKey, BulkEditValue>();
            AddMoney(values, data, "price");
            AddMoney(values, data, "cost");
            AddMoney(values, data, BulkCreateGridViewModel.MinPriceId);
            AddMoney(values, data, BulkCreateGridViewModel.MrpId);
            AddMoney(values, data, "box_price");
            AddMoney(values, data, "carton_price");
            AddMoney(values, data, "strip_price");
            var taxIn = BulkCreateColumns.Find("price_tax_inclusive");
            // The tax-inclusive flag is added only when it is on. A missing key stands for off,
            // matching how money entries are left out when a cell does not parse.
            if (owner.IsOn(taxIn, owner.EffectiveText(data, BulkCreateGridViewModel.PlaceOf["price_tax_inclusive"])))
            {
                values[new BulkEditColumnKey(BulkEditColumn.PriceIncludesTax)] = BulkEditValue.OfFlag(true);
            }

            return values;
        }

        private void AddMoney(Dictionary<BulkEditColumnKey, BulkEditValue> values, BulkCreateRow data, string id)
        {
            // A price cell that does not read as money adds no entry, so the calculation sees that
            // price as absent rather than zero.
            if (owner.MoneyOf(owner.EffectiveText(data, BulkCreateGridViewModel.PlaceOf[id])) is { } money)
            {
                values[KeyOfColumn(id)] = BulkEditValue.OfMoney(money);
            }
        }

        private List<BulkEditPackFact> PacksOf(BulkCreateRow data)
        {
            var packs = new List<BulkEditPackFact>();
            AddPack(packs, data, "box", "box_size", "box_price");
            AddPack(packs, data, "carton", "carton_size", "carton_price");
            AddPack(packs, data, "strip", "strip_size", "strip_price");
            return packs;
        }

        private void AddPack(List<BulkEditPackFact> packs, BulkCreateRow data, string unit, string sizeId, string priceId)
        {
            string text = BulkCreateCellText.Normalise(ColumnKind.WholeNumber, owner.SizeInPieces(data, sizeId), owner.currency);
            // NumberStyles.None rejects signs, spaces and group separators. A size that is empty,
            // zero or unparsable adds no pack. For example, "12" gives a pack of 12, while "0"
            // gives none.
            if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long size) && size >= 1)
            {
                packs.Add(new BulkEditPackFact(Guid.Empty, BulkEditPackPriceKey.QualifierOf(unit), unit, unit, size,
                    true, owner.MoneyOf(data.Cells[BulkCreateGridViewModel.PlaceOf[priceId]]), false));
            }
        }
    }

    /// <summary>The chooser's callbacks belonging to THIS screen: which sheet headings wear
    /// the arrows, and how a list verb is written to its cell.</summary>
    private sealed class ChoiceHost : IChoiceListHost
    {
        private readonly BulkCreateGridViewModel owner;

        public ChoiceHost(BulkCreateGridViewModel owner) => this.owner = owner;

        public ILocaliser Localiser => owner.localiser;

        public IValueFormatter Formatter => owner.formatter;

        public bool TryBuild(int row, int sheetColumn, ChoiceListContent content)
        {
            // A stale address (the grid rebuilt the visible range under it) opens nothing.
            if (owner.RowAt(row) is null || sheetColumn < 0 || sheetColumn >= owner.slots.Length)
            {
                return false;
            }

            var column = owner.specs[owner.slots[sheetColumn]];
            // Derived columns, cells this row may not edit, and columns with no list all refuse
            // the chooser.
            if (column.Derived || !owner.MayEditPlace(owner.RowAt(row), owner.placeOfSpec[owner.slots[sheetColumn]]) ||
                !owner.BuildListItems(column.Id, content))
            {
                return false;
            }

            content.ColumnTitle = owner.ColumnTitle(column.Id);
            return true;
        }

        /// <summary>
        /// A null text writes an empty cell.
        /// </summary>
        public void ChooseValue(int row, int sheetColumn, BulkEditValue value) =>
            owner.CommitText(row, sheetColumn, value.Text ?? string.Empty, null);

        public void ChooseReason(int row, MovementReason reason)
        {
            // No stock movement in Bulk Create — the reason arrow is not served here.
        }
    }

    /// <summary>The adapter between the shared sheet canvas and this catalogue's rows
    /// (<see cref="ISheetSource"/>). Titles, badges, ticks and locks come from the model;
    /// row creation is the model's Add-row path.</summary>
    private sealed class BulkCreateSheetSource : ISheetSource
    {
        private readonly BulkCreateGridViewModel owner;

        public BulkCreateSheetSource(BulkCreateGridViewModel owner) => this.owner = owner;

        public int RowCount => owner.VisibleCount;

        public IReadOnlyList<SheetColumn> Columns => owner.sheetColumns;

        public int FrozenColumns => owner.frozenColumns;

        public string TitleHeader => owner.localiser.Text(BulkEditGridStringKeys.GridTitleHeader);

        public SheetRowKind RowKind(int row) => owner.KindAt(row);

        public string RowTitle(int row) => owner.TitleAt(row);

        public SheetBadge? RowBadge(int row) => owner.BadgeAt(row);

        public bool RowTicked(int row) => owner.IsTicked(row);

        public bool TitleLocked(int row) => owner.TitleLockedAt(row);

        public bool TitleRefused(int row) => owner.TitleRefusedAt(row);

        public SheetCell Cell(int row, int column) => owner.CellAt(row, column);

        public bool TitleCapitalisesWords => true;

        public bool TryAddRow() => owner.AddRowsAtEnd();

        public void RaiseInvalidated() => Invalidated?.Invoke(this, EventArgs.Empty);

        public void RaiseReset() => Reset?.Invoke(this, EventArgs.Empty);

        public event EventHandler? Invalidated;

        public event EventHandler? Reset;
    }

    private readonly partial record struct CellState(string Text, bool Filled, bool Cleared, bool Typed);
}
