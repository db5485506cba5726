using TalroVia.Core.Editions;
using TalroVia.Core.Quantities;

namespace TalroVia.Application.Inventory;

/// <summary>One resolved count row, ready for the domain.</summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct CountImportLine(
    Guid ProductUid,
    Quantity Counted,
    Guid? BatchUid = null);

/// <summary>
/// One filled-in sheet, presented for import: the count, the catch-up key
/// stopping a resend recording twice, and a hash of the file the storekeeper filled in.
/// </summary>
[EditionFeature(Feature.Inventory)]
public sealed record CountSheetImport(
    Guid CountUid,
    string OperationKey,
    string FileHash,
    IReadOnlyList<CountImportLine> Lines,
    Guid ActorUid);

/// <summary>
/// The exported text with its line count and whether figures were disclosed, or the verdict that
/// refused it.
/// </summary>
[EditionFeature(Feature.Inventory)]
public readonly record struct CountExportOutcome(
    CountExportVerdict Verdict,
    string Text,
    int Lines,
    bool Disclosed)
{
    /// <summary>
    /// A refused export carries no text, zero lines and is never disclosed.
    /// </summary>
    public static CountExportOutcome Refused(CountExportVerdict verdict)
        => new(verdict, string.Empty, 0, false);
}

[EditionFeature(Feature.Inventory)]
public readonly record struct CountImportOutcome(
    CountImportVerdict Verdict,
    int Rows,
    int RowNumber,
    string Code)
{
    /// <summary>
    /// A refusal records zero rows; row number and code default to 0 and empty when the refusal is
    /// not tied to a row.
    /// </summary>
    public static CountImportOutcome Refused(
        CountImportVerdict verdict, int rowNumber = 0, string code = "")
        => new(verdict, 0, rowNumber, code);

    /// <summary>
    /// True only for the Imported verdict, so any other verdict means nothing was recorded.
    /// </summary>
    public bool Wrote { get => Verdict == CountImportVerdict.Imported; }
}
