using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Products;

/// <summary>The receipt's two extra columns, named once so the preview and the Excel file cannot drift apart.</summary>
[EditionFeature(Feature.Import)]
public static class ProblemRowsReport
{
    /// <summary>Why the row is being left out.</summary>
    public const string ProblemColumn = "problem";

    /// <summary>What an offered replacement would have made the value.</summary>
    public const string WillBecomeColumn = "will_become";

    /// <summary>
    /// The receipt: the source row as staff wrote it, plus any left-out row and any offered replacement.
    /// Staff use this to fix the file themselves.
    /// </summary>
    /// <param name="plan">What the file became.</param>
    /// <param name="mode">The mode the import will run in.</param>
    /// <param name="selection">The choices the server will act on.</param>
    public static ProblemRowsTable Build(ImportPlan plan, ProductImportMode mode, ImportSelection selection)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(selection);

        // The header is the view's columns in the order For returns them, then problem and
        // will_become, so every row below must add its cells in that same order.
        IReadOnlyList<ProductImportColumn> columns = ProductImportColumns.For(plan.View);
        var header = new List<string>(columns.Count + 2);
        header.AddRange(columns.Select(column => column.Name));
        header.Add(ProblemColumn);
        header.Add(WillBecomeColumn);

        // Keyed by spreadsheet line; if two planned rows share a line, the later one wins.
        var sourceRows = new Dictionary<int, PlannedRow>();
        foreach (PlannedRow row in plan.Rows)
        {
            sourceRows[row.Line] = row;
        }

        // Replacements appear in the receipt only in FixWithDefaults mode; in any other mode the
        // will_become column stays empty.
        IReadOnlyList<ImportSubstitution> used =
            mode == ProductImportMode.FixWithDefaults ? selection.Substitutions : [];

        ILookup<int, ImportSubstitution> substitutionsByLine =
            used.ToLookup(substitution => substitution.Line);

        // A sorted set keeps the receipt in spreadsheet order and lists a line once even when it
        // is both left out and substituted.
        var lines = new SortedSet<int>();
        var problemsByLine = new Dictionary<int, List<string>>();

        foreach (ImportLeftOut left in selection.LeftOut)
        {
            lines.Add(left.Line);
            AddKeys(problemsByLine, left.Line, left.ProblemKeys);
        }

        foreach (ImportSubstitution substitution in used)
        {
            lines.Add(substitution.Line);
            AddKeys(problemsByLine, substitution.Line, [substitution.ProblemKey]);
        }

        var resultRows = new List<IReadOnlyList<string>>(lines.Count);
        var resultLines = new List<int>(lines.Count);
        foreach (int line in lines)
        {
            // A line named by the selection but absent from the plan has no source cells to show,
            // so it is dropped rather than printed blank.
            if (!sourceRows.TryGetValue(line, out PlannedRow? source))
            {
                continue;
            }

            var cells = new List<string>(header.Count);
            foreach (ProductImportColumn column in columns)
            {
                // A short row gets empty cells for its missing trailing columns, so every row
                // still lines up with the header.
                cells.Add(source.Typed.RawCells.Count > column.Ordinal
                    ? source.Typed.RawCells[column.Ordinal]
                    : string.Empty);
            }

            // Problem keys are joined in first-seen order, left-out keys before substitution keys,
            // with duplicates removed.
            cells.Add(problemsByLine.TryGetValue(line, out List<string>? keys) ? string.Join("; ", keys) : string.Empty);
            // A lookup returns an empty sequence for a line with no substitutions, so this yields
            // an empty cell, not an error.
            cells.Add(string.Join(
                "; ",
                substitutionsByLine[line].Select(
                    substitution => $"{substitution.Column}: '{substitution.Typed}' → '{substitution.Used}'")));

            resultRows.Add(cells);
            resultLines.Add(line);
        }

        return new ProblemRowsTable(header, resultRows, resultLines);
    }

    /// <summary>
    /// Creates the line's list on first use and appends only keys it does not already hold.
    /// </summary>
    private static void AddKeys(Dictionary<int, List<string>> keysByLine, int line, IReadOnlyList<string> keys)
    {
        if (!keysByLine.TryGetValue(line, out List<string>? existing))
        {
            existing = [];
            keysByLine[line] = existing;
        }

        foreach (string key in keys)
        {
            if (!existing.Contains(key))
            {
                existing.Add(key);
            }
        }
    }
}
