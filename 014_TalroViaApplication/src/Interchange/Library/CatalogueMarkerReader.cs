using TalroVia.Core.Editions;
using TalroVia.Core.Interchange;

namespace TalroVia.Application.Interchange.Library;

/// <summary>
/// Reads and writes the marker a workbook carries about itself.
/// </summary>
/// <remarks>
/// <para>
/// A file without the marker is not refused, it is simply not one the shop has marked.
/// </para>
/// </remarks>
[EditionFeature(Feature.ProductImportExport)]
public static class CatalogueMarkerReader
{
    /// <summary>The marker a workbook carries, or <c>null</c> when it carries none.</summary>
    public static CatalogueMarker? TryRead(IReadOnlyList<TabularSheet> sheets)
    {
        ArgumentNullException.ThrowIfNull(sheets);

        // The sheet name is matched regardless of case, so "talrovia-CATALOGUE" is read too; only
        // the first match counts.
        var sheet = sheets.FirstOrDefault(each =>
            string.Equals(each.Name, CatalogueMarker.SheetName, StringComparison.OrdinalIgnoreCase));
        // A header row alone carries no values, so a sheet with fewer than two rows is treated as
        // no marker at all.
        if (sheet is null || sheet.Rows.Count < 2)
        {
            return null;
        }

        // A null row reads as empty, which makes every value empty and the marker absent instead
        // of throwing.
        var header = sheet.Rows[0] ?? Array.Empty<string>();
        var values = sheet.Rows[1] ?? Array.Empty<string>();

        var id = Value(header, values, "id");
        var name = Value(header, values, "name");

        // An id the writer never wrote, or a name nobody can show, is not a marker.
        if (id.Length == 0 || name.Length == 0)
        {
            return null;
        }

        return new CatalogueMarker(
            id,
            name,
            Value(header, values, "version"),
            Value(header, values, "country"));
    }

    /// <summary>The two rows a marker travels as, header first.</summary>
    public static IReadOnlyList<IReadOnlyList<string>> Rows(CatalogueMarker marker)
    {
        ArgumentNullException.ThrowIfNull(marker);

        // The header names must stay the ones TryRead looks up, or a written marker will not read
        // back.
        return
        [
            ["id", "name", "version", "country"],
            [marker.Id, marker.Name, marker.Version, marker.Country]
        ];
    }

    private static string Value(IReadOnlyList<string> header, IReadOnlyList<string> values, string column)
    {
        // Columns are matched by name, not position, so their order may change; a header with no
        // value beside it reads as empty.
        for (var index = 0; index < header.Count && index < values.Count; index++)
        {
            // A spreadsheet exported as UTF-8 may start with a byte order mark, which is no part of the name.
            if (string.Equals((header[index] ?? string.Empty).Trim().TrimStart('\uFEFF'), column, StringComparison.OrdinalIgnoreCase))
            {
                // Values are trimmed, so a value of only spaces counts as empty and an id like
                // that is refused.
                return (values[index] ?? string.Empty).Trim();
            }
        }

        return string.Empty;
    }
}
