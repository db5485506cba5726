using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Domain.Inventory;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>The paste preview: each copied column is mapped to a grid column or skipped, and the rows show what
/// the paste would change. The first column is the product code the row is found by when pasting by code.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed partial class BulkEditPasteModel : INotifyPropertyChanged
{
    /// <summary>
    /// Upper bound on the rows the preview samples.
    /// </summary>
    private const int PreviewRows = 60;

    private readonly BulkEditGridViewModel grid;
    private IReadOnlyList<string>? heading;
    private bool isOpen;
    private bool canApply;
    private int cells, products, leftOut;
    // Row/column wrappers persist across Recompute; ReplaceAll diffs by reference.
    private readonly List<BulkEditPastePreviewRow> rowPool = new();
    private readonly List<BulkEditPasteColumn> columnPool = new();
    private BulkEditCodeBook codes = BulkEditCodeBook.Empty;
    private IReadOnlyList<BulkEditPasteMapChoice> keptOptions = Array.Empty<BulkEditPasteMapChoice>();
    private IReadOnlyList<IReadOnlyList<string>> block = Array.Empty<IReadOnlyList<string>>();
    private bool byCode = true;
    private string title = string.Empty, lead = string.Empty, summary = string.Empty, applyText = string.Empty;

    /// <summary>One entry per block column; the wrapper is reused, only its Selected is updated.</summary>
    public BatchCollection<BulkEditPasteColumn> Columns { get; } = new();

    /// <summary>The preview rows, one per previewed product.</summary>
    public BatchCollection<BulkEditPastePreviewRow> Rows { get; } = new();

    public BulkEditPasteModel(BulkEditGridViewModel grid)
    {
        ArgumentNullException.ThrowIfNull(grid);
        this.grid = grid;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsOpen => isOpen;
    /// <summary>
    /// Switching mode reruns the preview, since found and left-out rows differ between the two
    /// modes.
    /// </summary>
    public bool ByCode { get => byCode; set { if (byCode == value) return; byCode = value; Raise(); Raise(nameof(ByHere)); Recompute(); } }
    public bool ByHere { get => !byCode; set => ByCode = !value; }
    public string Title => title;
    public string Lead => lead;
    public string Summary => summary;
    public string ApplyText => applyText;
    public bool CanApply => canApply;
    public int CellCount => cells;
    public int ProductCount => products;
    public int LeftOutCount => leftOut;

    public string EscKey => grid.Localiser.Text(BulkEditGridStringKeys.KeysEsc);
    public string EnterKey => grid.Localiser.Text(BulkEditGridStringKeys.KeysEnter);

    /// <summary>
    /// A new dictionary is built on every read, so each binding sees the texts of the current
    /// localiser.
    /// </summary>
    public IReadOnlyDictionary<string, string> Words => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["by_code"] = grid.Localiser.Text(BulkEditGridStringKeys.PasteByCode),
        ["by_code_detail"] = grid.Localiser.Text(BulkEditGridStringKeys.PasteByCodeDetail),
        ["here"] = grid.Localiser.Text(BulkEditGridStringKeys.PasteHere),
        ["here_detail"] = grid.Localiser.Text(BulkEditGridStringKeys.PasteHereDetail),
        ["find_by"] = grid.Localiser.Text(BulkEditGridStringKeys.PasteFindBy),
        ["map_note"] = grid.Localiser.Text(BulkEditGridStringKeys.PasteMapNote),
        ["cancel"] = grid.Localiser.Text(BulkEditGridStringKeys.PasteCancel),
    };

    /// <summary>Shows the preview for a parsed copy. <paramref name="heading"/> is the copy's own header row, if it
    /// had one, and names each block column.</summary>
    public void Open(IReadOnlyList<IReadOnlyList<string>> copied, IReadOnlyList<string>? heading = null)
        => Open(copied, heading, null);

    /// <summary>Opens with the code book already read, or reads it from the copy when none is given.</summary>
    internal void Open(IReadOnlyList<IReadOnlyList<string>> copied, IReadOnlyList<string>? heading, BulkEditCodeBook? found)
    {
        ArgumentNullException.ThrowIfNull(copied);
        // The columns panel is closed first so only one panel is open over the grid at a time.
        grid.ColumnsPanel.Close();
        // A code book passed in is used as is; otherwise the codes are read from the copied rows.
        codes = found ?? grid.ReadCodes(copied);
        block = copied;
        this.heading = heading;
        // Every open starts in by-code mode, whatever mode the last paste used.
        byCode = true;
        isOpen = true;
        BuildColumns();
        Recompute();
        Raise(nameof(IsOpen));
        Raise(nameof(ByCode));
        Raise(nameof(ByHere));
    }

    public void Cancel()
    {
        if (!isOpen) return;
        isOpen = false;
        Raise(nameof(IsOpen));
    }

    public void Apply()
    {
        if (!isOpen || !canApply) return;
        // The panel closes before the edits are applied, so the apply cannot run twice from the
        // same open preview.
        isOpen = false;
        Raise(nameof(IsOpen));
        BulkEditEditOutcome outcome;
        if (byCode)
        {
            var edits = new List<BulkEditCellEdit>();
            int left = 0;
            foreach (var row in block)
            {
                // A row whose code is unknown or whose product is not in the current set is
                // counted as left out and contributes no edits.
                if (!TryRow(row, out int r, out _)) left++;
                else foreach (var column in Columns)
                    if (column.Selected.Spec != -1 && column.Index < row.Count)
                        edits.Add(grid.ParsePasteEdit(r, column.Selected.Spec, row[column.Index]));
            }
            // The left-out count travels in the outcome so the toast can report it beside the
            // applied edits.
            outcome = grid.ApplyEdits(edits, new BulkEditEditOutcome { RowsLeft = left }, true, true);
        }
        else outcome = grid.PasteBlock(block);
        grid.ToastPaste(outcome, block);
    }

    private bool TryRow(IReadOnlyList<string> row, out int r, out string? note)
    {
        r = -1;
        // An empty row has no code, so the lookup runs on an empty string and the row is reported
        // as unknown.
        string code = row.Count > 0 ? row[0].Trim() : string.Empty;
        if (codes.Find(code) is not { } id) { note = grid.Localiser.Text(BulkEditGridStringKeys.PasteUnknown); return false; }
        // A known product can still be absent from the rows the grid holds; that case gets its own
        // note.
        if (!grid.TryRowOfProduct(id, out r)) { note = grid.Localiser.Text(BulkEditGridStringKeys.PasteNotInSet); return false; }
        note = null;
        return true;
    }

    /// <summary>Reruns the preview: the rows the paste finds, what each mapped column makes of
    /// them, and the counts, words and Apply state that follow.</summary>
    internal void Recompute()
    {
        var preview = new List<(string Code, string Product, string? Note, List<BulkEditPastePreviewCell> Cells)>();
        int cellCount = 0, productCount = 0, left = 0;
        if (byCode)
        {
            var found = new HashSet<int>();
            foreach (var row in block)
            {
                string code = row.Count > 0 ? row[0].Trim() : string.Empty;
                var previewCells = new List<BulkEditPastePreviewCell>();
                if (!TryRow(row, out int r, out string? note))
                {
                    left++;
                }
                else
                {
                    found.Add(r);
                    foreach (var column in Columns)
                    {
                        int spec = column.Selected.Spec;
                        // A skipped column, or a short line that does not reach it, changes nothing.
                        if (spec == -1 || column.Index >= row.Count)
                        {
                            previewCells.Add(new BulkEditPastePreviewCell(string.Empty, string.Empty, false, true));
                            continue;
                        }
                        cellCount++;
                        previewCells.Add(PreviewCell(r, spec, row[column.Index]));
                    }
                }
                if (preview.Count < PreviewRows)
                    preview.Add((code, r >= 0 ? grid.NameOf(r) : string.Empty, note, previewCells));
            }
            productCount = found.Count;
        }
        else
        {
            // Here: the block lands from the selection's corner, row by row, as the grid plans it.
            var (edits, rowsLeft) = grid.PlanPasteHere(block);
            left = rowsLeft;
            cellCount = edits.Count;
            var byRow = edits.GroupBy(edit => edit.Row).ToList();
            productCount = byRow.Count;
            foreach (var group in byRow.Take(PreviewRows))
            {
                var previewCells = group.Select(edit => PreviewCell(edit.Row, edit.Spec, edit.Raw ?? string.Empty)).ToList();
                preview.Add((string.Empty, grid.NameOf(group.Key), null, previewCells));
            }
        }

        ShowPreview(preview);
        cells = cellCount;
        products = productCount;
        leftOut = left;
        canApply = cellCount > 0;
        var counts = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["cells"] = grid.Formatter.Count(cellCount),
            ["products"] = grid.Formatter.Count(productCount),
            ["count"] = grid.Formatter.Count(left),
        };
        title = grid.Localiser.Text(BulkEditGridStringKeys.PasteTitle);
        lead = grid.Localiser.Text(byCode ? BulkEditGridStringKeys.PasteByCodeDetail : BulkEditGridStringKeys.PasteHereDetail);
        summary = cellCount == 0 ? grid.Localiser.Text(BulkEditGridStringKeys.PasteNothing)
            : grid.Localiser.Text(left > 0 ? BulkEditGridStringKeys.PasteSummarySkipped : BulkEditGridStringKeys.PasteSummary, counts);
        applyText = grid.Localiser.Text(BulkEditGridStringKeys.PasteApply, counts);
        foreach (var name in new[] { nameof(Title), nameof(Lead), nameof(Summary), nameof(ApplyText), nameof(CanApply),
                     nameof(CellCount), nameof(ProductCount), nameof(LeftOutCount) })
            Raise(name);
    }

    /// <summary>One preview cell: the value now, and what the pasted text makes of it.</summary>
    private BulkEditPastePreviewCell PreviewCell(int r, int spec, string text)
    {
        string now = grid.LoadedText(r, spec);
        if (spec == -2)
            return new BulkEditPastePreviewCell(now, grid.PreviewReason(r, text, out bool reasonRefused), reasonRefused, false);
        var edit = grid.ParsePasteEdit(r, spec, text);
        string after = edit.Error is null && edit.Value is not null ? grid.PreviewText(r, spec, edit.Value) : text;
        return new BulkEditPastePreviewCell(now, after, edit.Error is not null, false);
    }

    /// <summary>Shows the sample, keeping the preview rows alive across rerenders.</summary>
    private void ShowPreview(List<(string Code, string Product, string? Note, List<BulkEditPastePreviewCell> Cells)> preview)
    {
        for (int i = 0; i < preview.Count; i++)
        {
            var (code, product, note, cells) = preview[i];
            // Pooled rows are updated in place so their bindings stay; the pool only grows, and
            // Rows is trimmed to the preview size instead.
            if (i < rowPool.Count) rowPool[i].Update(code, product, note, cells);
            else rowPool.Add(new BulkEditPastePreviewRow(code, product, note, cells));
        }
        while (Rows.Count > preview.Count) Rows.RemoveAt(Rows.Count - 1);
        while (Rows.Count < preview.Count) Rows.Add(rowPool[Rows.Count]);
    }

    /// <summary>Maps each copied column after the first to a grid column: by the copy's header word where there is
    /// a heading, else in grid order from the active column, else Skip.</summary>
    private void BuildColumns()
    {
        int width = block.Count == 0 ? 0 : block.Max(row => row.Count);
        var specs = grid.MappableSpecs();
        var skip = new BulkEditPasteMapChoice(-1, grid.Localiser.Text(BulkEditGridStringKeys.PasteSkip));
        var options = new List<BulkEditPasteMapChoice> { skip };
        options.AddRange(specs.Select(s => new BulkEditPasteMapChoice(s, grid.PasteTitleOf(s))));
        // The option list is replaced only when its content differs, so unchanged options keep the
        // same list instance across reopenings.
        if (!keptOptions.SequenceEqual(options)) keptOptions = options;
        var withSkip = keptOptions;

        // An active column that is not mappable yields -1 from IndexOf; clamping to 0 starts the
        // defaults at the first mappable column.
        int first = Math.Max(0, specs.IndexOf(grid.PasteSpecOfColumn(grid.ActiveColumn)));
        // Column 0 is the product code and gets no mapping entry, so a block 5 wide shows 4
        // mapping columns; an empty block shows none.
        int kept = Math.Max(0, width - 1);

        // Defaults: the grid column order from the active column, else Skip; a heading names the column instead.
        for (int c = 1; c < width; c++)
        {
            // Block column c maps to spec index first + c - 1, which is entry first + c in the
            // options because Skip sits at 0; with first 2, column 1 takes option 3. Columns past
            // the last spec fall back to Skip.
            var fallback = first + c - 1 < specs.Count ? withSkip[first + c] : withSkip[0];
            if (heading != null && c < heading.Count)
            {
                int named = grid.SpecByTitle(heading[c]);
                // A heading word that names no grid column maps to Skip rather than to the
                // positional default, so a named copy never lands in a column it did not name.
                fallback = withSkip.FirstOrDefault(option => option.Spec == named && named != -1) ?? withSkip[0];
            }

            // The same shape on the same column keeps its wrapper, so the row keeps its binding.
            if (c - 1 < columnPool.Count && columnPool[c - 1].Index == c) columnPool[c - 1].Reset(withSkip, fallback);
            else if (c - 1 < columnPool.Count) columnPool[c - 1] = new BulkEditPasteColumn(this, c, withSkip, fallback);
            else columnPool.Add(new BulkEditPasteColumn(this, c, withSkip, fallback));
        }

        // ReplaceAll's unchanged-by-reference case leaves the row bound to a removed wrapper: truncate first.
        while (Columns.Count > kept) Columns.RemoveAt(Columns.Count - 1);
        for (int i = 0; i < kept; i++)
        {
            if (i < Columns.Count)
            {
                if (!ReferenceEquals(Columns[i], columnPool[i])) Columns[i] = columnPool[i];
            }
            else Columns.Add(columnPool[i]);
        }
    }
    private void Raise([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>A Show option with its display title.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditShowChoice(BulkEditShow Value, string Title);

/// <summary>A stock movement reason with its display title.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditReasonChoice(MovementReason Value, string Title);

/// <summary>One cell of a preview row: the value now, the value after the paste, and whether the paste is refused
/// or the column skipped.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed record BulkEditPastePreviewCell(string Old, string New, bool Refused, bool Skipped)
{
    /// <summary>Whether the old value is worth showing: not for a skipped column or an unchanged value.</summary>
    public bool ShowsOld => !Skipped && Old != New;
}

/// <summary>One product row of the preview: its code, its name, then what each pasted column makes of it.
/// <see cref="Note"/> is set when the row is left out.</summary>
[EditionFeature(Feature.BulkEdit)]
public sealed class BulkEditPastePreviewRow : INotifyPropertyChanged
{
    public BatchCollection<BulkEditPastePreviewCell> Cells { get; } = new();

    internal BulkEditPastePreviewRow(string code, string name, string? note, IReadOnlyList<BulkEditPastePreviewCell> cells)
    {
        Code = code;
        Name = name;
        Note = note;
        Cells.ReplaceAll(cells);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Code { get; private set; }
    public string Name { get; private set; }
    public string? Note { get; private set; }
    public bool IsLeftOut => Note is not null;

    internal void Update(string code, string name, string? note, IReadOnlyList<BulkEditPastePreviewCell> cells)
    {
        if (Code != code) { Code = code; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Code))); }
        if (Name != name) { Name = name; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); }
        // IsLeftOut follows Note, so it is raised only when Note changes.
        if (Note != note) { Note = note; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Note))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLeftOut))); }
        Cells.ReplaceAll(cells);
    }
}
