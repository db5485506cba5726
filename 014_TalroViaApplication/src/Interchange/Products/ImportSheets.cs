using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// Joins the logical sheets of a source workbook into one sheet the import reads as usual.
///
/// A sheet whose columns do not match the first sheet's does not join the combined sheet in the
/// wrong columns; its name is listed for the caller. A sheet with a header row alone is skipped.
/// </summary>
[EditionFeature(Feature.Interchange)]
public static class ImportSheets
{
    /// <summary>
    /// Combines the sheets: the first sheet with any rows supplies the header, and every other
    /// sheet with data whose headers match it contributes its rows rearranged into that order,
    /// with matching headers accepted in any order and duplicated ones matching one for one in
    /// file order.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="sheets"/> is null.</exception>
    public static CombinedSheets Combine(IReadOnlyList<TabularSheet> sheets)
    {
        ArgumentNullException.ThrowIfNull(sheets);

        var stem = sheets.FirstOrDefault(sheet => sheet.Rows.Count > 0);
        // When there are no sheets, or every sheet is empty, the result is empty and no sheet is
        // reported as incompatible.
        if (stem is null) return new CombinedSheets([], [], []);

        var stemHeader = stem.Rows[0] ?? [];
        var rows = new List<IReadOnlyList<string>>(stem.Rows.Count);
        var origins = new List<RowOrigin>(stem.Rows.Count);
        for (var index = 0; index < stem.Rows.Count; index++)
            origins.Add(new RowOrigin(stem.Name, index + 1));
        rows.AddRange(stem.Rows);

        var incompatible = new List<string>();
        var stemColumns = NormalisedHeaders(stemHeader);

        foreach (var sheet in sheets)
        {
            // A header-only sheet is skipped before header matching, so even a sheet with
            // mismatched headers is not reported when it holds no data.
            if (ReferenceEquals(sheet, stem) || sheet.Rows.Count < 2) continue;   // a header alone says nothing

            var source = SourceColumns(stemColumns, NormalisedHeaders(sheet.Rows[0] ?? []));
            if (source is null)
            {
                incompatible.Add(sheet.Name);
                continue;
            }

            var sheetHeader = sheet.Rows[0] ?? [];
            // A secondary row keeps its own list only when each column maps to itself and the
            // header widths match. A longer data row keeps its extra cells in that case, while
            // Reorder would trim them to the header width.
            var identity = IsIdentity(source) && sheetHeader.Count == stemHeader.Count;
            for (var index = 1; index < sheet.Rows.Count; index++)
            {
                var rowValues = sheet.Rows[index] ?? [];
                // Header rows of secondary sheets are dropped, which is why the loop starts at
                // index 1; the stem header stands for them all.
                rows.Add(identity ? rowValues : Reorder(rowValues, source));
                origins.Add(new RowOrigin(sheet.Name, index + 1));
            }
        }

        // When nothing was appended, the stem's own row list is returned rather than the copy.
        return new CombinedSheets(rows.Count == stem.Rows.Count ? stem.Rows : rows, origins, incompatible);
    }

    private static string[] NormalisedHeaders(IReadOnlyList<string> header)
    {
        var normalised = new string[header.Count];
        for (var index = 0; index < normalised.Length; index++)
            normalised[index] = ProductImportMapping.NormaliseHeader(header[index] ?? string.Empty);
        return normalised;
    }

    /// <summary>
    /// Which column of a secondary sheet each wanted column is taken from, by normalised header
    /// name consumed in order of appearance; null when any wanted header has no match or the
    /// sheet has named columns left over. Several columns that normalise to one name line up in
    /// the order they appear on both sheets.
    /// </summary>
    private static int[]? SourceColumns(string[] wanted, string[] available)
    {
        var queues = new Dictionary<string, Queue<int>>(StringComparer.Ordinal);
        for (var index = 0; index < available.Length; index++)
        {
            // Unnamed columns are never matched, so a blank-headed column on a secondary sheet is
            // dropped rather than counted as left over.
            if (available[index].Length == 0) continue;
            if (!queues.TryGetValue(available[index], out var queue))
            {
                queue = new Queue<int>();
                queues[available[index]] = queue;
            }
            queue.Enqueue(index);
        }

        var source = new int[wanted.Length];
        for (var index = 0; index < wanted.Length; index++)
        {
            if (wanted[index].Length == 0)
            {
                source[index] = -1;   // no header: a column nothing could name, left empty
                continue;
            }
            // Queues pair repeated names in order. For example, two "price" columns at stem
            // positions 2 and 5 take a secondary sheet's first and second "price" columns.
            if (!queues.TryGetValue(wanted[index], out var queue) || queue.Count == 0) return null;
            source[index] = queue.Dequeue();
        }

        // A sheet with named columns the first sheet does not have does not match.
        if (queues.Values.Any(queue => queue.Count > 0)) return null;

        return source;
    }

    private static bool IsIdentity(int[] source)
    {
        for (var index = 0; index < source.Length; index++)
            if (source[index] != index && source[index] != -1) return false;
        return true;
    }

    /// <summary>
    /// Rearranges one row of a matching secondary sheet into the first sheet's column order; a
    /// column the row has nothing under comes out empty.
    /// </summary>
    private static string[] Reorder(IReadOnlyList<string> row, int[] source)
    {
        var result = new string[source.Length];
        for (var index = 0; index < result.Length; index++)
        {
            var column = source[index];
            // A row shorter than its header, or a column with no header, comes out as an empty
            // cell rather than failing.
            result[index] = column < 0 || column >= row.Count ? string.Empty : row[column] ?? string.Empty;
        }
        return result;
    }
}
