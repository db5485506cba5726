using System.Text;

namespace TalroVia.Application.Interchange.Products;

/// <summary>
/// How a file's headers map onto the catalogue. Case, spaces and hyphens do not
/// matter; display order does not matter either — a column is found by its header, never by where it
/// sits. A tenant may delete any column they do not want.
/// </summary>
/// <param name="indexByOrdinal">The column index in the file, by <see cref="ProductImportColumn.Ordinal"/>, or −1 when absent or not usable in this file.</param>
/// <param name="headerWidth">How many headers the file has.</param>
/// <param name="unknownHeaders">Headers that name no column at all (not addressable). Ignored, and reported.</param>
/// <param name="notInThisEdition">Headers that name a real column the entitlements hold back here. Ignored, and reported.</param>
/// <param name="duplicateHeaders">Repeat appearances of a header already used — only the first is read.</param>
/// <param name="missing">Name<c>, </c>Price : an import without a chosen selling price creates nothing.</param>
[TalroVia.Core.Editions.EditionFeature(Core.Editions.Feature.ProductImport)]
public sealed class ProductImportMap
{
    /// <summary>
    /// Holds one slot per catalogue column, indexed by ordinal. Each slot holds the header position
    /// in the file, or −1. It has exactly ProductImportColumns.All.Count entries, so any ordinal
    /// from that list is in range.
    /// </summary>
    private readonly int[] indexByOrdinal;

    internal ProductImportMap(int[] indexByOrdinal, int headerWidth, List<string> unknownHeaders, List<string> notInThisEdition, List<string> duplicateHeaders, List<string> missing)
    {
        this.indexByOrdinal = indexByOrdinal;
        HeaderWidth = headerWidth;
        UnknownHeaders = unknownHeaders;
        NotInThisEdition = notInThisEdition;
        DuplicateHeaders = duplicateHeaders;
        Missing = missing;

        // Mapped is built by walking the catalogue rather than the file, so it keeps catalogue
        // order whatever order the file's headers come in. For example, a file laid out Price,
        // Name still yields Name before Price if the catalogue lists Name first.
        List<ProductImportColumn> mapped = new List<ProductImportColumn>();
        foreach (ProductImportColumn column in ProductImportColumns.All)
        {
            if (indexByOrdinal[column.Ordinal] >= 0) mapped.Add(column);
        }
        Mapped = mapped;
    }

    /// <summary>How many headers the file has.</summary>
    public int HeaderWidth { get; }

    /// <summary>The catalogue columns actually read, in catalogue order.</summary>
    public IReadOnlyList<ProductImportColumn> Mapped { get; }

    /// <summary>Headers that name no column at all. Original text, trimmed.</summary>
    public IReadOnlyList<string> UnknownHeaders { get; }

    /// <summary>Headers that name a real column the entitlements hold back in this run. Original text, trimmed.</summary>
    public IReadOnlyList<string> NotInThisEdition { get; }

    /// <summary>Repeat appearances of a header. Original text, trimmed.</summary>
    public IReadOnlyList<string> DuplicateHeaders { get; }

    /// <summary><c>Name</c> and/or <c>Price</c> where those columns are absent — the import then creates nothing.</summary>
    public IReadOnlyList<string> Missing { get; }

    /// <summary>Every header the import will not read: unknown, held back, and repeated.</summary>
    public IReadOnlyList<string> IgnoredHeaders
    {
        get
        {
            IReadOnlyList<string> unknown = UnknownHeaders;
            IReadOnlyList<string> held = NotInThisEdition;
            IReadOnlyList<string> repeated = DuplicateHeaders;

            // The result is a fresh array on each call, ordered unknown, then held back, then
            // repeated. Each group keeps the order in which its headers appeared in the file.
            int j = 0;
            string[] all = new string[unknown.Count + held.Count + repeated.Count];
            foreach (string header in unknown) all[j++] = header;
            foreach (string header in held) all[j++] = header;
            foreach (string header in repeated) all[j++] = header;
            return Array.AsReadOnly(all);
        }
    }

    /// <summary>True when the import may run — both required columns are present.</summary>
    public bool IsUsable => Missing.Count == 0;

    /// <summary>
    /// The index of the named column in the file, or −1 when absent or not usable in this edition.
    /// </summary>
    public int IndexOf(string columnName)
    {
        ArgumentNullException.ThrowIfNull(columnName);
        ProductImportColumn? column = ProductImportColumns.Find(columnName);
        // An unknown column name gives −1, the same as an absent column, so a caller cannot tell a
        // typo from a column the file lacks.
        return column is null ? -1 : indexByOrdinal[column.Ordinal];
    }

    /// <summary>The index of the column in the file, or −1 when absent or not usable in this edition.</summary>
    public int IndexOf(ProductImportColumn column)
    {
        ArgumentNullException.ThrowIfNull(column);
        // There is no range check on the ordinal. A column that does not come from
        // ProductImportColumns.All can throw IndexOutOfRangeException here.
        return indexByOrdinal[column.Ordinal];
    }

    /// <summary>True when the named column is present and usable.</summary>
    public bool Has(string columnName) => IndexOf(columnName) >= 0;

    /// <summary>For the preview worker — reads a row's fields without building a dictionary per row.</summary>
    internal int IndexOfOrdinal(int ordinal) => indexByOrdinal[ordinal];
}

/// <summary>
/// Reads a file's header row against <see cref="ProductImportColumns"/>.
/// "Accept unknown columns and report them" is the stated rule — an unknown header is reported,
/// never fatal.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(Core.Editions.Feature.ProductImport)]
public static class ProductImportMapping
{
    /// <summary>
    /// Maps a file header onto the catalogue. The header is read exactly as the file has it.
    /// </summary>
    public static ProductImportMap Map(IReadOnlyList<string> header, ImportEditionView view)
    {
        ArgumentNullException.ThrowIfNull(header);

        // Every slot starts at −1, meaning not mapped. The duplicate check further down depends on
        // that starting value.
        int[] indexByOrdinal = new int[ProductImportColumns.All.Count];
        Array.Fill(indexByOrdinal, -1);

        List<string> unknown = new List<string>();
        List<string> held = new List<string>();
        List<string> repeated = new List<string>();

        for (int i = 0; i < header.Count; i++)
        {
            // The reported text is trimmed, has a leading byte-order mark removed, and is trimmed
            // again, so a mark that sits after leading spaces is still removed. Matching, however,
            // uses the normalised form, not this text.
            string original = (header[i] ?? string.Empty).Trim().TrimStart('\uFEFF').Trim();
            string heading = NormaliseHeader(header[i] ?? string.Empty);

            // This check runs before the lookup, so a header made only of spaces, hyphens or
            // underscores is skipped silently and is not reported as unknown.
            if (heading.Length == 0) continue; // a blank header cell reads no column

            ProductImportColumn? column = ProductImportColumns.FindByHeader(heading);
            if (column is null) { unknown.Add(original); continue; }
            // A held-back header never takes the slot. If the same column appears again later,
            // that copy is also reported as held back, not as repeated.
            if (!column.IsAvailableIn(view)) { held.Add(original); continue; }

            // An earlier header already holds this column's slot, so this later copy is reported
            // and not read.
            if (indexByOrdinal[column.Ordinal] >= 0) { repeated.Add(original); continue; } // first wins

            indexByOrdinal[column.Ordinal] = i;
        }

        List<string> missing = new List<string>();
        foreach (ProductImportColumn column in ProductImportColumns.All)
        {
            // Missing is filled in catalogue order, and only with columns marked Required. An
            // empty header row therefore lists every required column.
            if (column.Required && indexByOrdinal[column.Ordinal] < 0) missing.Add(column.Name);
        }

        // The header count includes blank, unknown and repeated cells, so HeaderWidth can be
        // larger than Mapped.Count.
        return new ProductImportMap(indexByOrdinal, header.Count, unknown, held, repeated, missing);
    }

    /// <summary>
    /// Case, spaces and hyphens do not matter. Underscores join words and stay.
    /// Exposed because the header row must not disagree with another surface about what a header is.
    /// </summary>
    public static string NormaliseHeader(string header)
    {
        ArgumentNullException.ThrowIfNull(header);

        StringBuilder builder = new StringBuilder(header.Length);
        // A separator is written only when a word follows it. Because of this, leading and
        // trailing separators disappear, and a run of separators collapses into one underscore.
        // For example, " Sale - Price " becomes "sale_price", and "Sale_Price" gives the same
        // result.
        bool pendingWord = false;

        foreach (char character in header)
        {
            if (character == '\uFEFF') continue; // BOM — never part of the text
            if (char.IsWhiteSpace(character) || character is '-' or '_')
            {
                // This is false while nothing has been written yet, which is what drops leading
                // separators.
                pendingWord = builder.Length > 0;
                continue;
            }

            if (pendingWord)
            {
                builder.Append('_');
                pendingWord = false;
            }

            // Lowercasing uses the invariant culture, so the result does not depend on the current
            // culture.
            builder.Append(char.ToLowerInvariant(character));
        }

        return builder.ToString();
    }
}
