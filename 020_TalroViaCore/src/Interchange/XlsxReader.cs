using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Xml;

namespace TalroVia.Core.Interchange;

/// <summary>
/// Reads the values of an <c>.xlsx</c> workbook: every sheet's cells as the text they hold, in
/// tab order, with the hidden tabs marked. Formulas are read as their last calculated value;
/// numbers as invariant digits; styles, dates' formats and everything else are not read.
/// <para>
/// The file is bounded before it is trusted: its size, what its parts expand to, its rows, its
/// columns and its cells all stop at <see cref="TabularFile"/>'s documented limits, and a refusal
/// names the limit that was passed.
/// </para>
/// </summary>
internal static class XlsxReader
{
    private const string MainNamespace = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private const string StrictMainNamespace = "http://purl.oclc.org/ooxml/spreadsheetml/main";
    private const string RelationshipNamespace = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private const string StrictRelationshipNamespace = "http://purl.oclc.org/ooxml/officeDocument/relationships";

    /// <summary>Reads a workbook's bytes, or refuses them with the reason and the limit involved.</summary>
    internal static TabularFileResult Read(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.Length == 0)
        {
            return TabularFile.Refused(TabularRefusal.Unreadable, 0);
        }

        if (bytes.Length > TabularFile.MaximumBytes)
        {
            return TabularFile.Refused(TabularRefusal.TooLarge, (int)TabularFile.MaximumBytes);
        }

        ZipArchive package;
        try
        {
            package = new ZipArchive(new MemoryStream(bytes.ToArray(), writable: false), ZipArchiveMode.Read);
        }
        catch (InvalidDataException)
        {
            // Not a zip at all: whatever the name says, it is no workbook.
            return TabularFile.Refused(TabularRefusal.NotWorkbook, 0);
        }

        using (package)
        {
            // The declared sizes are checked first, so an obvious bomb is refused unopened; the
            // budget below still counts what really comes out, since a declared size can lie.
            var budget = new ExpansionBudget((long)bytes.Length * TabularFile.MaximumExpansionRatio);
            long declared = 0;
            foreach (var entry in package.Entries)
            {
                declared += entry.Length;
            }

            if (declared > budget.Remaining)
            {
                return TabularFile.Refused(TabularRefusal.TooLarge, TabularFile.MaximumExpansionRatio);
            }

            try
            {
                return ReadPackage(package, budget);
            }
            catch (ExpansionExceededException)
            {
                return TabularFile.Refused(TabularRefusal.TooLarge, TabularFile.MaximumExpansionRatio);
            }
            catch (Exception exception) when (exception is XmlException or InvalidDataException or FormatException or OverflowException)
            {
                return TabularFile.Refused(TabularRefusal.Unreadable, 0);
            }
        }
    }

    private static TabularFileResult ReadPackage(ZipArchive package, ExpansionBudget budget)
    {
        var workbookPath = OfficeDocumentPath(package, budget);
        var workbookEntry = workbookPath is null ? null : package.GetEntry(workbookPath);
        if (workbookEntry is null)
        {
            return TabularFile.Refused(TabularRefusal.NotWorkbook, 0);
        }

        var relationships = Relationships(package, RelationshipsPathOf(workbookPath!), budget);
        var sheets = WorkbookSheets(workbookEntry, budget);

        string[] shared = [];
        var cells = 0L;
        var sharedPath = relationships.Values
            .Where(each => each.Type.EndsWith("/sharedStrings", StringComparison.Ordinal))
            .Select(each => Resolve(workbookPath!, each.Target))
            .FirstOrDefault();
        if (sharedPath is not null && package.GetEntry(sharedPath) is { } sharedEntry)
        {
            var strings = SharedStrings(sharedEntry, budget);
            if (strings is null)
            {
                return TabularFile.Refused(TabularRefusal.TooLarge, TabularFile.MaximumCells);
            }

            shared = strings;
            cells = shared.Length;
        }

        var result = new List<TabularSheet>(sheets.Count);
        var rowsLeft = TabularFile.MaximumRows;
        foreach (var (name, hidden, relationshipId) in sheets)
        {
            if (!relationships.TryGetValue(relationshipId, out var relationship)
                || !relationship.Type.EndsWith("/worksheet", StringComparison.Ordinal))
            {
                // A chart sheet or a dialog sheet holds no cells to read.
                continue;
            }

            var entry = package.GetEntry(Resolve(workbookPath!, relationship.Target));
            if (entry is null)
            {
                return TabularFile.Refused(TabularRefusal.Unreadable, 0);
            }

            var read = Worksheet(entry, shared, budget, rowsLeft, cells);
            if (read.Refusal != TabularRefusal.None)
            {
                return TabularFile.Refused(read.Refusal, read.Limit);
            }

            cells = read.Cells;
            rowsLeft -= read.Rows.Count;
            result.Add(new TabularSheet(name, hidden, read.Rows));
        }

        return new TabularFileResult(result, TabularRefusal.None, 0);
    }

    /// <summary>The workbook part the package's own relationships name, <c>xl/workbook.xml</c> when they name none.</summary>
    private static string? OfficeDocumentPath(ZipArchive package, ExpansionBudget budget)
    {
        var root = Relationships(package, "_rels/.rels", budget);
        var office = root.Values.FirstOrDefault(each => each.Type.EndsWith("/officeDocument", StringComparison.Ordinal));
        if (office is not null)
        {
            return Resolve(string.Empty, office.Target);
        }

        return package.GetEntry("xl/workbook.xml") is null ? null : "xl/workbook.xml";
    }

    private static Dictionary<string, PackageRelationship> Relationships(ZipArchive package, string path, ExpansionBudget budget)
    {
        var relationships = new Dictionary<string, PackageRelationship>(StringComparer.Ordinal);
        var entry = package.GetEntry(path);
        if (entry is null)
        {
            return relationships;
        }

        using var reader = Open(entry, budget);
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "Relationship"
                && reader.GetAttribute("Id") is { } id
                && reader.GetAttribute("Target") is { } target)
            {
                // External targets (links to other files) are not parts of this package.
                if (!string.Equals(reader.GetAttribute("TargetMode"), "External", StringComparison.Ordinal))
                {
                    relationships[id] = new PackageRelationship(reader.GetAttribute("Type") ?? string.Empty, target);
                }
            }
        }

        return relationships;
    }

    private static List<(string Name, bool Hidden, string RelationshipId)> WorkbookSheets(ZipArchiveEntry entry, ExpansionBudget budget)
    {
        var sheets = new List<(string, bool, string)>();
        using var reader = Open(entry, budget);
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "sheet" && IsMain(reader.NamespaceURI))
            {
                var id = reader.GetAttribute("id", RelationshipNamespace)
                    ?? reader.GetAttribute("id", StrictRelationshipNamespace)
                    ?? string.Empty;
                var state = reader.GetAttribute("state");
                sheets.Add((reader.GetAttribute("name") ?? string.Empty, state is "hidden" or "veryHidden", id));
            }
        }

        return sheets;
    }

    /// <summary>The shared strings, or <c>null</c> when there are more than the cell limit.</summary>
    private static string[]? SharedStrings(ZipArchiveEntry entry, ExpansionBudget budget)
    {
        var strings = new List<string>();
        using var reader = Open(entry, budget);
        reader.MoveToContent();
        while (reader.Read())
        {
            if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "si" && IsMain(reader.NamespaceURI))
            {
                if (strings.Count >= TabularFile.MaximumCells)
                {
                    return null;
                }

                strings.Add(RichText(reader));
            }
        }

        return [.. strings];
    }

    private static WorksheetRead Worksheet(ZipArchiveEntry entry, string[] shared, ExpansionBudget budget, int rowsLeft, long cells)
    {
        // Cells are placed where their references say, so a row or column left empty in the sheet
        // stays empty here and row numbers match what the person sees.
        var rows = new List<List<string>>();
        var rowIndex = -1;
        using var reader = Open(entry, budget);
        while (reader.Read())
        {
            if (reader.NodeType != XmlNodeType.Element || !IsMain(reader.NamespaceURI))
            {
                continue;
            }

            if (reader.LocalName == "row")
            {
                rowIndex = reader.GetAttribute("r") is { } number
                    ? int.Parse(number, NumberStyles.None, CultureInfo.InvariantCulture) - 1
                    : rowIndex + 1;
                continue;
            }

            if (reader.LocalName != "c")
            {
                continue;
            }

            var reference = reader.GetAttribute("r");
            var type = reader.GetAttribute("t");
            var (row, column) = reference is null ? (Math.Max(rowIndex, 0), NextColumn(rows, Math.Max(rowIndex, 0))) : CellAt(reference);
            var (value, inline) = CellValue(reader, type, shared);
            if (inline)
            {
                cells++;
                if (cells > TabularFile.MaximumCells)
                {
                    return WorksheetRead.Refuse(TabularRefusal.TooLarge, TabularFile.MaximumCells);
                }
            }

            if (value.Length == 0)
            {
                // A cell that holds only a style says nothing, and does not stretch the sheet.
                continue;
            }

            if (row >= rowsLeft)
            {
                return WorksheetRead.Refuse(TabularRefusal.TooManyRows, TabularFile.MaximumRows);
            }

            if (column >= TabularFile.MaximumColumns)
            {
                return WorksheetRead.Refuse(TabularRefusal.TooManyColumns, TabularFile.MaximumColumns);
            }

            while (rows.Count <= row)
            {
                rows.Add([]);
            }

            var cellsOfRow = rows[row];
            while (cellsOfRow.Count <= column)
            {
                cellsOfRow.Add(string.Empty);
            }

            cellsOfRow[column] = value;
        }

        return new WorksheetRead([.. rows.Select(each => (IReadOnlyList<string>)each.ToArray())], cells, TabularRefusal.None, 0);
    }

    /// <summary>The column after the last filled one of a row, for a cell written without its reference.</summary>
    private static int NextColumn(List<List<string>> rows, int row) => row < rows.Count ? rows[row].Count : 0;

    /// <summary>
    /// A cell's value as text, and whether it was an inline string (which counts toward the cell limit).
    /// The reader is left on the cell's end.
    /// </summary>
    private static (string Value, bool Inline) CellValue(XmlReader reader, string? type, string[] shared)
    {
        string? raw = null;
        string? inline = null;
        using (var cell = reader.ReadSubtree())
        {
            cell.Read();
            cell.Read();
            while (!cell.EOF)
            {
                if (cell.NodeType == XmlNodeType.Element && cell.LocalName == "v")
                {
                    raw = cell.ReadElementContentAsString();
                    continue;
                }

                if (cell.NodeType == XmlNodeType.Element && cell.LocalName == "is")
                {
                    inline = RichText(cell);
                }

                cell.Read();
            }
        }

        return type switch
        {
            "s" => (SharedAt(shared, raw), false),
            "inlineStr" => (inline ?? raw ?? string.Empty, inline is not null),
            "b" => (raw is null ? string.Empty : raw.Trim() == "1" ? "TRUE" : "FALSE", false),
            "str" or "e" => (raw ?? string.Empty, false),
            _ => (raw is null ? string.Empty : Number(raw), false),
        };
    }

    private static string SharedAt(string[] shared, string? raw)
    {
        if (raw is null)
        {
            return string.Empty;
        }

        var index = int.Parse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture);
        return index < shared.Length ? shared[index] : throw new InvalidDataException("A cell names a shared string the workbook does not hold.");
    }

    /// <summary>
    /// A stored number in the digits a person typed: the binary float a spreadsheet keeps is brought
    /// back to fifteen significant digits, so 0.1 stays 0.1 and 1E-3 reads 0.001.
    /// </summary>
    private static string Number(string raw)
    {
        var text = raw.Trim();
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && double.IsFinite(value)
            && Math.Abs(value) < 7.9e28)
        {
            return ((decimal)value).ToString(CultureInfo.InvariantCulture);
        }

        return text;
    }

    /// <summary>
    /// The text of a string item: its plain text, or its runs joined; phonetic guides are not read.
    /// The reader is left on the item's end.
    /// </summary>
    private static string RichText(XmlReader reader)
    {
        var text = new StringBuilder();
        using var item = reader.ReadSubtree();
        item.Read();
        item.Read();
        while (!item.EOF)
        {
            if (item.NodeType == XmlNodeType.Element && item.LocalName == "rPh")
            {
                item.Skip();
                continue;
            }

            if (item.NodeType == XmlNodeType.Element && item.LocalName == "t")
            {
                text.Append(item.ReadElementContentAsString());
                continue;
            }

            item.Read();
        }

        return text.ToString();
    }

    /// <summary>The zero-based row and column of a reference such as <c>AB12</c>.</summary>
    private static (int Row, int Column) CellAt(string reference)
    {
        var column = 0;
        var index = 0;
        while (index < reference.Length && char.IsAsciiLetter(reference[index]))
        {
            column = checked(column * 26 + (char.ToUpperInvariant(reference[index]) - 'A' + 1));
            index++;
        }

        if (index == 0 || index == reference.Length)
        {
            throw new FormatException($"'{reference}' is not a cell reference.");
        }

        var row = int.Parse(reference.AsSpan(index), NumberStyles.None, CultureInfo.InvariantCulture);
        return (row - 1, column - 1);
    }

    /// <summary>A relationship target resolved against the part it belongs to, as a package entry name.</summary>
    private static string Resolve(string sourcePart, string target)
    {
        if (target.StartsWith('/'))
        {
            return target[1..];
        }

        var slash = sourcePart.LastIndexOf('/');
        var folder = slash < 0 ? new List<string>() : sourcePart[..slash].Split('/').ToList();
        foreach (var segment in target.Split('/'))
        {
            if (segment == "..")
            {
                if (folder.Count > 0) folder.RemoveAt(folder.Count - 1);
            }
            else if (segment.Length > 0 && segment != ".")
            {
                folder.Add(segment);
            }
        }

        return string.Join('/', folder);
    }

    /// <summary>The relationships part of a part: <c>xl/workbook.xml</c> has <c>xl/_rels/workbook.xml.rels</c>.</summary>
    private static string RelationshipsPathOf(string part)
    {
        var slash = part.LastIndexOf('/');
        return slash < 0 ? "_rels/" + part + ".rels" : part[..slash] + "/_rels/" + part[(slash + 1)..] + ".rels";
    }

    private static bool IsMain(string namespaceUri) =>
        namespaceUri is MainNamespace or StrictMainNamespace;

    private static XmlReader Open(ZipArchiveEntry entry, ExpansionBudget budget)
    {
        var settings = new XmlReaderSettings
        {
            // No document type, and so no entity expansion, is ever read from a customer's file.
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            CloseInput = true,
        };
        return XmlReader.Create(new BudgetedStream(entry.Open(), budget), settings);
    }

    private sealed record PackageRelationship(string Type, string Target);

    private sealed record WorksheetRead(IReadOnlyList<IReadOnlyList<string>> Rows, long Cells, TabularRefusal Refusal, int Limit)
    {
        internal static WorksheetRead Refuse(TabularRefusal refusal, int limit) => new([], 0, refusal, limit);
    }

    /// <summary>How many more decompressed bytes the whole package may yield.</summary>
    private sealed class ExpansionBudget(long total)
    {
        internal long Remaining { get; private set; } = total;

        internal void Spend(int count)
        {
            Remaining -= count;
            if (Remaining < 0)
            {
                throw new ExpansionExceededException();
            }
        }
    }

    private sealed class ExpansionExceededException : Exception;

    /// <summary>A read-only stream that charges every byte it yields to the package's budget.</summary>
    private sealed class BudgetedStream(Stream inner, ExpansionBudget budget) : Stream
    {
        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = inner.Read(buffer, offset, count);
            budget.Spend(read);
            return read;
        }

        public override int Read(Span<byte> buffer)
        {
            var read = inner.Read(buffer);
            budget.Spend(read);
            return read;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
