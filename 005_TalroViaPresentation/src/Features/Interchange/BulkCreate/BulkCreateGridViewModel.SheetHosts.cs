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
        private readonly BulkCreateGridViewModel qxn;

        public ChangeHost(BulkCreateGridViewModel owner) => this.qxn = owner;

        public ILocaliser Localiser => qxn.localiser;

        public IValueFormatter Formatter => qxn.formatter;

        /// <summary>The same threshold as the bulk-edit grid: from this many cells on, the plan is worked out off the screen's thread.</summary>
        public int AsyncThreshold => 2000;

        public bool TryTargets(out List<(int Row, int Spec)> found, out int rowsSelected)
        {
            found = [];
            rowsSelected = 0;
            SheetRange range = qxn.selection;

            // The column the user actually means: their selection's active column; off the grid
            // falls back to the left one. Derived values never take a Change.
            int active = qxn.activeColumn >= range.Left && qxn.activeColumn <= range.Right
                ? qxn.activeColumn : range.Left;
            int primary = qxn.SpecOfSheetColumn(active);
            // With no spec or a derived one under the cursor, nothing is offered, even when other
            // selected columns could take a Change.
            if (primary < 0 || qxn.specs[primary].Derived)
            {
                return false;
            }

            var role = FamilyOf(qxn.specs[primary]);
            for (int visible = range.Top; visible <= range.Bottom; visible++)
            {
                int row = qxn.DataIndex(visible);
                // A visible position with no data row behind it is neither counted nor targeted.
                if (row < 0)
                {
                    continue;
                }

                // Blank rows still count as selected, so the dialog can report them, but they
                // never receive a target.
                rowsSelected++;
                if (qxn.rows[row].IsBlank)
                {
                    continue;
                }

                for (int sheetColumn = range.Left; sheetColumn <= range.Right; sheetColumn++)
                {
                    int spec = qxn.SpecOfSheetColumn(sheetColumn);
                    // Each cell is checked against the row's own edit rules, so a mixed selection
                    // keeps only the cells this row permits.
                    if (spec < 0 || qxn.specs[spec].Derived ||
                        !qxn.MayEditPlace(qxn.rows[row], qxn.placeOfSpec[spec]))
                    {
                        continue;
                    }

                    var theirs = FamilyOf(qxn.specs[spec]);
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
            BulkCreateColumn column = qxn.specs[spec];
            string heading = qxn.ColumnTitle(column.Id);
            BulkEditChangeKind kind = KindOf(column);
            bool barcode = IsBarcode(column);
            bool price = column.Id is "price" or "box_price" or "carton_price" or "strip_price";
            return new ChangeColumnFacts(heading, kind, barcode, price);
        }

        public IReadOnlyList<BulkEditChangeOption> MoneySources(int excludingSpec)
        {
            var sources = new List<BulkEditChangeOption>();
            for (int i = 0; i < qxn.specs.Count; i++)
            {
                BulkCreateColumn column = qxn.specs[i];
                // The column being changed is left out, as are derived columns, so a re-price can
                // never take itself or a computed value as its source.
                if (column.Kind == ColumnKind.Amount && !column.Derived && i != excludingSpec)
                {
                    sources.Add(new BulkEditChangeOption(i, qxn.ColumnTitle(column.Id)));
                }
            }

            return sources;
        }

        /// <summary>Which column a spec's Change writes (and so which lock answers for it).</summary>
        public BulkEditColumnKey KeyOf(int spec) => KeyOfColumn(qxn.specs[spec].Id);

        /// <summary>No free additions to a Create file's lists — every entry is a catalogue
        /// row and renders the catalogue's noun (category / brand / unit).</summary>
        public IEnumerable<BulkEditChoiceItem> ChoicesFor(int spec)
        {
            var listed = new ChoiceListContent();
            qxn.BuildListItems(qxn.specs[spec].Id, listed);
            return listed.Items;
        }

        public BulkEditValue? ValueOfCell(int row, int spec)
        {
            BulkCreateColumn column = qxn.specs[spec];
            string text = qxn.EffectiveText(qxn.rows[row], qxn.placeOfSpec[spec]);
            return column.Kind switch
            {
                ColumnKind.Amount => BulkEditValue.OfMoney(qxn.MoneyOf(text)),
                ColumnKind.Tick => BulkEditValue.OfFlag(qxn.IsOn(column, text)),
                _ => BulkEditValue.OfText(text),
            };
        }

        public BulkMoneyResult WorkOutMoney(int row, int spec, BulkMoneyRequest request)
        {
            var data = qxn.rows[row];
            var values = EffectiveOf(data);
            var rates = qxn.RatesOf(data);
            // The row facts are neutral: an empty name, a stocked product type and every flag
            // off. Only the pack list comes from this row, so money that depends on packs still
            // sees the row's box, carton and strip sizes.
            var facts = new BulkEditRowFacts(string.Empty, 0, ProductType.Stocked, false, false, false, false, false, false, null, PacksOf(data), 1, false, false);
            var key = KeyOfColumn(qxn.specs[spec].Id);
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
            return BulkEditOperations.ApplyMoney(editRow, values, key, request, lookups, qxn.currency);
        }

        public BulkEditValue ParseTyped(int row, int spec, string text) =>
            // The grid's own pure read: the shape-and-clamp normalisation (a "1.,2" price becomes
            // 1.20, §147.15.5); the catalogue's configured money format settles the number later.
            BulkEditValue.OfText(BulkCreateCellText.Normalise(qxn.specs[spec].Kind, text, qxn.currency));

        public string? NewBarcode(HashSet<string> chosen)
        {
            ArgumentNullException.ThrowIfNull(chosen);
            // Codes are compared ordinally after trimming, so surrounding spaces in a cell do not
            // hide a clash. Empty cells reserve nothing.
            var used = new HashSet<string>(StringComparer.Ordinal);
            foreach (var data in qxn.rows)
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
            string name = qxn.rows[row].Cells[BulkCreateGridViewModel.PlaceOf["name"]];
            // A nameless row is titled with its one-based number, so data row 0 shows as 1.
            return name.Length > 0 ? name : qxn.localiser.Text(BulkCreateStringKeys.RowNumber, new Dictionary<string, string>(StringComparer.Ordinal) { ["number"] = qxn.formatter.Count(row + 1) });
        }

        public string LoadedText(int row, int spec)
        {
            BulkEditValue? value = ValueOfCell(row, spec);
            // A cell that yields no value previews as empty text.
            return value is null ? string.Empty : PreviewText(row, spec, value);
        }

        public string PreviewText(int row, int spec, BulkEditValue value) => value.Kind switch
        {
            BulkEditValueKind.Money => value.Money is { } money ? qxn.formatter.AmountPlain(money) : string.Empty,
            BulkEditValueKind.Flag => qxn.localiser.Text((value.Flag ?? false) ? BulkEditGridStringKeys.ChangeOn : BulkEditGridStringKeys.ChangeOff),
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
            qxn.ApplyCellTexts(writes);
        }

        public void ToastChange(int count) =>
            qxn.notifier?.Info(qxn.localiser.Plural(BulkEditGridStringKeys.ChangeToast, count,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["count"] = qxn.formatter.Count(count) }));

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
            if (qxn.IsOn(taxIn, qxn.EffectiveText(data, BulkCreateGridViewModel.PlaceOf["price_tax_inclusive"])))
            {
                values[new BulkEditColumnKey(BulkEditColumn.PriceIncludesTax)] = BulkEditValue.OfFlag(true);
            }

            return values;
        }

        private void AddMoney(Dictionary<BulkEditColumnKey, BulkEditValue> values, BulkCreateRow data, string id)
        {
            // A price cell that does not read as money adds no entry, so the calculation sees that
            // price as absent rather than zero.
            if (qxn.MoneyOf(qxn.EffectiveText(data, BulkCreateGridViewModel.PlaceOf[id])) is { } money)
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
            string text = BulkCreateCellText.Normalise(ColumnKind.WholeNumber, qxn.SizeInPieces(data, sizeId), qxn.currency);
            // NumberStyles.None rejects signs, spaces and group separators. A size that is empty,
            // zero or unparsable adds no pack. For example, "12" gives a pack of 12, while "0"
            // gives none.
            if (long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long size) && size >= 1)
            {
                packs.Add(new BulkEditPackFact(Guid.Empty, BulkEditPackPriceKey.QualifierOf(unit), unit, unit, size,
                    true, qxn.MoneyOf(data.Cells[BulkCreateGridViewModel.PlaceOf[priceId]]), false));
            }
        }
    }

    /// <summary>The chooser's callbacks belonging to THIS screen: which sheet headings wear
    /// the arrows, and how a list verb is written to its cell.</summary>
    private sealed class ChoiceHost : IChoiceListHost
    {
        private readonly BulkCreateGridViewModel qxq;

        public ChoiceHost(BulkCreateGridViewModel owner) => this.qxq = owner;

        public ILocaliser Localiser => qxq.localiser;

        public IValueFormatter Formatter => qxq.formatter;

        public bool TryBuild(int row, int sheetColumn, ChoiceListContent content)
        {
            // A stale address (the grid rebuilt the visible range under it) opens nothing.
            if (qxq.RowAt(row) is null || sheetColumn < 0 || sheetColumn >= qxq.slots.Length)
            {
                return false;
            }

            var column = qxq.specs[qxq.slots[sheetColumn]];
            // Derived columns, cells this row may not edit, and columns with no list all refuse
            // the chooser.
            if (column.Derived || !qxq.MayEditPlace(qxq.RowAt(row), qxq.placeOfSpec[qxq.slots[sheetColumn]]) ||
                !qxq.BuildListItems(column.Id, content))
            {
                return false;
            }

            content.ColumnTitle = qxq.ColumnTitle(column.Id);
            return true;
        }

        /// <summary>
        /// A null text writes an empty cell.
        /// </summary>
        public void ChooseValue(int row, int sheetColumn, BulkEditValue value) =>
            qxq.CommitText(row, sheetColumn, value.Text ?? string.Empty, null);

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
        private readonly BulkCreateGridViewModel qxr;

        public BulkCreateSheetSource(BulkCreateGridViewModel owner) => this.qxr = owner;

        public int RowCount => qxr.VisibleCount;

        public IReadOnlyList<SheetColumn> Columns => qxr.sheetColumns;

        public int FrozenColumns => qxr.frozenColumns;

        public string TitleHeader => qxr.localiser.Text(BulkEditGridStringKeys.GridTitleHeader);

        public SheetRowKind RowKind(int row) => qxr.KindAt(row);

        public string RowTitle(int row) => qxr.TitleAt(row);

        public SheetBadge? RowBadge(int row) => qxr.BadgeAt(row);

        public bool RowTicked(int row) => qxr.IsTicked(row);

        public bool TitleLocked(int row) => qxr.TitleLockedAt(row);

        public bool TitleRefused(int row) => qxr.TitleRefusedAt(row);

        public SheetCell Cell(int row, int column) => qxr.CellAt(row, column);

        public bool TitleCapitalisesWords => true;

        public bool TryAddRow() => qxr.AddRowsAtEnd();

        public void RaiseInvalidated() => Invalidated?.Invoke(this, EventArgs.Empty);

        public void RaiseReset() => Reset?.Invoke(this, EventArgs.Empty);

        public event EventHandler? Invalidated;

        public event EventHandler? Reset;
    }

    private readonly partial record struct CellState(string Text, bool Filled, bool Cleared, bool Typed);
}
