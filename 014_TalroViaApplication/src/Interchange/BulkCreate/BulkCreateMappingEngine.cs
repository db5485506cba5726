using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// What one BulkCreate entry (a row, or a parent header) carries, keyed by
/// column id. Whitespace <see cref="Cells"/> stay as written: a cell is
/// data, never a clever shortcut.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateEntry(
    int RowKey,
    IReadOnlyDictionary<string, string> Cells,
    /// <summary>
    /// Non-null when this entry carries another entity-kind's cells
    /// (customer/supplier) — <see cref="BulkCreateEntryFamily"/>. Null on
    /// every product entry (header or row). Such an entry is never
    /// treated as blank.
    /// </summary>
    BulkCreateEntryFamily? Family = null)
{
    /// <summary>
    /// Set through init only, so it is fixed once the entry is built; records compare it along with
    /// the constructor values.
    /// </summary>
    public BulkCreateNearChoice NearChoice { get; init; }

    /// <summary>
    /// Never returns null: a missing column and a stored null value both read as an empty string,
    /// so callers can compare or trim without checks.
    /// </summary>
    public string Cell(string id) =>
        Cells.TryGetValue(id, out var value) ? value ?? string.Empty : string.Empty;

    // A pure-continuation menu row carries Options=1 plus the row defaults
    // — and nothing else. That is no content, so it counts as blank and
    // skips like a fully blank row.
    public bool IsBlank =>
        Family is null && Cells.All(pair =>
            BulkCreateColumns.IsDefaultOnly(pair.Key) || string.IsNullOrWhiteSpace(pair.Value));
}

/// <summary>How one cell resolved for one row.</summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateCellVerdict(
    string ColumnId,
    string ProblemKey,
    BulkCreateCellSeverity Severity,
    string Typed,
    /// <summary>Verbatim tokens, for the exact detail lines a report prints.</summary>
    IReadOnlyList<string>? Detail = null,
    int? ClashRowKey = null)
{
    /// <summary>Verbatim tokens, for the exact detail lines a report prints; empty when a cell has none.</summary>
    public IReadOnlyList<string> Detail { get; init; } = Detail ?? [];
}

/// <summary>
/// One row's overall class together with the per-cell results that produced it, matched to its
/// entry by RowKey.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateRowVerdict(
    int RowKey,
    BulkCreateRowClass Class,
    IReadOnlyList<BulkCreateCellVerdict> Cells);

/// <summary>A distinct not-yet-catalogued name, tied to its rows.</summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateNewName(string Name, int Rows);

/// <summary>A distinct not-yet-catalogued variation value, under its attribute, tied to its rows.</summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateNewValue(string Attribute, string Value, int Options);

/// <summary>One option row's price, stock and value.</summary>
[EditionFeature(Feature.BulkCreate)]
public sealed record BulkCreateOptionPrice(
    int RowKey,
    IReadOnlyList<BulkCreateCoordinate> Coordinates,
    decimal? Price,
    bool OwnPrice,
    decimal Stock,
    decimal Value);
