#nullable enable
using TalroVia.Core.Editions;

namespace TalroVia.Application.Sync;

/// <summary>A single cell inside a row whose shape comes from a register row rather than from the runtime schema.</summary>
/// <remarks>Editions tier: Enterprise (First). A typed variant rather than object: the wire decoder reads the declared column kind at that column index, so no dapper round trip or class-name switch stands between a BLOB coordinate and its ordinal equality key.
/// This is the value the whole capture layer speaks.</remarks>
[EditionFeature(Feature.Sync)]
public readonly struct DocumentValue : IEquatable<DocumentValue>
{
  /// <summary>SQL NULL. The value an imported document relabels as sqlite_null, never fabricating a typed zero.</summary>
  public static DocumentValue Null { get; } = new(DocumentValueKind.Null, 0, null, ReadOnlyMemory<byte>.Empty);

  /// <summary>
  /// All values are built through this constructor. The factories keep the unused slots at zero,
  /// null or empty, which is what lets Equals compare every slot without looking at Kind first.
  /// </summary>
  private DocumentValue(DocumentValueKind kind, long number, string? text, ReadOnlyMemory<byte> bytes)
  {
    // Kind alone decides which slot is meaningful. The other three slots still take part in
    // equality and hashing.
    Kind = kind;
    Number = number;
    Text = text;
    Bytes = bytes;
  }

  /// <summary>Which kind of value this cell holds.</summary>
  public DocumentValueKind Kind { get; }

  /// <summary>The integer. Zero unless Kind is Number.</summary>
  public long Number { get; }

  /// <summary>The text. Null unless Kind is Text.</summary>
  public string? Text { get; }

  /// <summary>The bytes. Empty unless Kind is Blob.</summary>
  public ReadOnlyMemory<byte> Bytes { get; }

  /// <summary>An integer cell.</summary>
  public static DocumentValue Of(long number) => new(DocumentValueKind.Number, number, null, ReadOnlyMemory<byte>.Empty);

  /// <summary>A text cell.</summary>
  public static DocumentValue Of(string text)
  {
    // A null string would give a Text-kind cell that holds no text. A missing value has to be
    // spelled DocumentValue.Null instead.
    ArgumentNullException.ThrowIfNull(text);
    return new DocumentValue(DocumentValueKind.Text, 0, text, ReadOnlyMemory<byte>.Empty);
  }

  /// <summary>A bytes cell. The bytes are not copied: callers pass memory no one else writes.</summary>
  public static DocumentValue Of(ReadOnlyMemory<byte> bytes) => new(DocumentValueKind.Blob, 0, null, bytes);

  /// <summary>Compares two cells by what they hold.</summary>
  /// <remarks>Stated rather than derived, because the default comparison of the bytes is reference-based.</remarks>
  public bool Equals(DocumentValue other)
  {
    // Every field is compared whatever the Kind. Two Null cells are equal, Text of "" is not equal
    // to Null because the kinds differ, and Number 0 is not equal to Null for the same reason.
    return Kind == other.Kind
      && Number == other.Number
      && string.Equals(Text, other.Text, StringComparison.Ordinal)
      && Bytes.Span.SequenceEqual(other.Bytes.Span);
  }

  /// <inheritdoc />
  public override bool Equals(object? obj) => obj is DocumentValue other && Equals(other);

  /// <inheritdoc />
  public override int GetHashCode()
  {
    // The hash mirrors Equals. It uses an ordinal hash of the text and hashes the byte content
    // rather than the memory reference, so equal cells always hash alike.
    var hash = new HashCode();
    hash.Add(Kind);
    hash.Add(Number);
    hash.Add(Text, StringComparer.Ordinal);
    // Hashing the content costs time proportional to the blob's length on every hash.
    hash.AddBytes(Bytes.Span);
    return hash.ToHashCode();
  }

  /// <summary>Whether two cells hold the same value.</summary>
  public static bool operator ==(DocumentValue left, DocumentValue right) => left.Equals(right);

  /// <summary>Whether two cells hold different values.</summary>
  public static bool operator !=(DocumentValue left, DocumentValue right) => !left.Equals(right);
}

/// <summary>One row of one register table carried inside a document.</summary>
/// <remarks>Editions tier: Enterprise (First). A value rather than a persisted entity: a document is a picture of a subtree, so the row it carries needs no identity of its own. Each field is aligned with one register column.</remarks>
[EditionFeature(Feature.Sync)]
public sealed record DocumentRow
{
  /// <summary>Which table this row is a row of.</summary>
  public DocumentTable Table { get; }

  /// <summary>The row's cells, aligned one to one with the table's register columns in register order.</summary>
  public IReadOnlyList<DocumentValue?> Fields { get; }

  /// <summary>Builds a row over fields already in register order.</summary>
  public DocumentRow(DocumentTable table, IReadOnlyList<DocumentValue?> fields)
  {
    // The table argument is not checked here. DocumentTables.Of decides what an unknown table
    // does.
    ArgumentNullException.ThrowIfNull(fields);
    var descriptor = DocumentTables.Of(table);
    // Only the count is checked against the register. Cell kinds are not matched to column types,
    // and a null entry in fields is allowed.
    if (fields.Count != descriptor.Columns.Count)
      throw new ArgumentException(
        FormattableString.Invariant($"A '{descriptor.Name}' row has {descriptor.Columns.Count} columns and this one carries {fields.Count} fields."),
        nameof(fields));

    // The list is kept as given, not copied.
    Table = table;
    // Record equality compares Fields through the list's own Equals. Two rows built over different
    // list instances therefore compare by reference, not by cell content.
    Fields = fields;
  }

  /// <summary>One field read by its column's name rather than its position -- the other access path a self-describing value offers. Throws when the register has no such column.</summary>
  public DocumentValue? Field(string column)
  {
    // The lookup is ordinal and case-sensitive. A column name that differs only in case is treated
    // as missing and throws.
    var index = IndexOf(column);
    if (index >= 0)
      return Fields[index];

    // This throws rather than returning null, because null is already a legitimate field value. A
    // caller that needs to probe should use IndexOf.
    throw new ArgumentOutOfRangeException(nameof(column), column, "That column is not in this table's register.");
  }

  /// <summary>The position of a named column within this row, or -1 when the register has no such column.</summary>
  public int IndexOf(string column)
  {
    // The search is a linear scan of the register for each call, and the first match wins.
    var names = DocumentTables.Of(Table).Columns;
    for (var i = 0; i < names.Count; i++)
    {
      if (string.Equals(names[i], column, StringComparison.Ordinal))
        return i;
    }

    // -1 is the only not-found signal. Field depends on it to choose between returning a value and
    // throwing.
    return -1;
  }
}

/// <summary>A captured subtree: one sale, read or applied as a whole.</summary>
/// <remarks>Editions tier: Enterprise (First). The receiver-facing name for what SaleDocumentReader and SaleDocumentApplier read and write. A subtree rather than a whole domain: one arrived document never starts a second generation of anything.</remarks>
[EditionFeature(Feature.Sync)]
public sealed record SaleDocument(Guid SaleUid, IReadOnlyList<DocumentRow> Rows)
{
  /// <summary>Every row of one register table, in the order the document lists them. Empty rather than null for a table the subtree holds none of: the answer "0 rows" and the answer "not attempted" must not share an encoding.</summary>
  public IReadOnlyList<DocumentRow> Of(DocumentTable table) => [.. Rows.Where(row => row.Table == table)];
}
