using System.Globalization;

using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// How one entry reads the two columns that stack up — pure, no session — and how it judges them.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description><b>A carton is a whole number of boxes</b> — its rung is the box size in pieces times the typed count, and it is rejected when the box size cannot say.</description></item>
/// <item><description><b>A box is a whole number of strips</b> — with the strip column shown, its rung is read against the strip size.</description></item>
/// <item><description><b>The box on the screen is the box as filled.</b> With the strip column hidden it is taken as typed; with it shown, it is derived here to re-check.</description></item>
/// </list>
/// <para>
/// The reading carries no session and no culture: it takes strings and reads them invariantly,
/// so every shell reaches the same verdict.
/// </para>
/// </remarks>
[EditionFeature(Feature.Wholesale)]
public static class BulkCreatePackRules
{
    /// <summary>True for the strip column's four ids.</summary>
    public static bool IsStripColumn(string id) =>
        id is BulkCreateColumns.StripSize
            or BulkCreateColumns.StripPrice
            or BulkCreateColumns.StripBarcode
            or BulkCreateColumns.StripStock;

    /// <summary>True for a carton's four ids.</summary>
    public static bool IsCartonColumn(string id) =>
        id is BulkCreateColumns.CartonSize
            or BulkCreateColumns.CartonPrice
            or BulkCreateColumns.CartonBarcode
            or BulkCreateColumns.CartonStock;

    /// <summary>
    /// The carton's whole rung in the box's own pieces for its unit cell, or empty when there is none.
    /// </summary>
    public static string CartonPieces(string boxSizeText, string boxesText)
    {
        // Empty, unreadable, missing-box and out-of-range readings all give an empty cell, so the
        // unit cell shows a figure only for a whole rung.
        var reading = ReadCarton(boxSizeText, boxesText);
        return reading.State == BulkCreateCartonState.Pieces ? reading.Pieces : string.Empty;
    }

    /// <summary>
    /// The box as filled, in pieces, from its two columns.
    /// </summary>
    /// <param name="stripSizeText">The strip size, e.g. <c>"20"</c> for 20 pieces per strip.</param>
    /// <param name="boxText">The box size column's figure.</param>
    /// <param name="stripColumnShown">
    /// The strip column is on screen, so <paramref name="boxText"/> is read against the strip size.
    /// When off, the figure is already pieces and is returned trimmed.
    /// </param>
    public static string BoxSizeInPieces(string stripSizeText, string boxText, bool stripColumnShown)
    {
        if (!stripColumnShown)
        {
            // With no strip column the box figure is already pieces; it is passed through trimmed,
            // even when it does not parse.
            return (boxText ?? string.Empty).Trim();
        }

        // Under a shown strip the box figure is a count of strips, converted exactly as a carton
        // is against its box.
        var reading = ReadBox(stripSizeText, boxText);
        return reading.State == BulkCreateCartonState.Pieces ? reading.Pieces : string.Empty;
    }

    /// <summary>
    /// Reads a carton against its box: its whole rung in the box's own pieces, or why there is none.
    /// </summary>
    internal static BulkCreateCartonReading ReadCarton(string boxSizeText, string boxesText)
    {
        // A null count reads as empty, so a blank carton is never marked.
        string text = (boxesText ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            return new BulkCreateCartonReading(BulkCreateCartonState.Empty, string.Empty);
        }

        // Boxes, not pieces — the quantity a carton is typed in.
        if (!long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out long boxes))
        {
            // The trimmed text is carried back so the caller can show what was typed.
            return new BulkCreateCartonReading(BulkCreateCartonState.Unreadable, text);
        }

        // Pieces per box. No readable box size means nothing to convert against: the box must be typed first.
        if (!long.TryParse((boxSizeText ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out long boxSize)
            || !BulkEditPackStock.TryRootSize(boxSize, 1L, out long boxPieces))
        {
            // Returned before the product is formed, so a missing box size is reported on its own
            // rather than as out of range.
            return new BulkCreateCartonReading(BulkCreateCartonState.NeedsBox, string.Empty);
        }

        // Pieces in the carton — a whole multiple of the box's own rung.
        if (!PackLadder.TryComposeFactor(boxes, boxPieces, out long pieces))
        {
            // The product of boxes and box pieces did not fit, or was rejected by the ladder; no
            // figure is offered.
            return new BulkCreateCartonReading(BulkCreateCartonState.OutOfRange, string.Empty);
        }

        return new BulkCreateCartonReading(BulkCreateCartonState.Pieces, pieces.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Reads a box against its strip, the same way a carton is read against its box.
    /// </summary>
    internal static BulkCreateCartonReading ReadBox(string stripSizeText, string boxText) =>
        ReadCarton(stripSizeText, boxText);

    /// <summary>
    /// Marks what cannot stand beside the other columns: strip and carton columns filled on one
    /// product, and a shown carton or box that carries no whole rung.
    /// </summary>
    /// <remarks>
    /// Empty for a product that is not stocked at all.
    /// </remarks>
    internal static IReadOnlyList<BulkCreateCellVerdict> Judge(BulkCreateEntry entry, IReadOnlySet<string> chosen, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(chosen);

        // A product that holds no stock has no pack ladder to judge.
        if (BulkCreateColumns.IsNotStocked(entry.Cell(BulkCreateColumns.Type)))
        {
            return Array.Empty<BulkCreateCellVerdict>();
        }

        var verdicts = new List<BulkCreateCellVerdict>();

        // A strip and a carton cannot both be filled on one product: both are marked on their typed text.
        string? strip = FirstFilled(entry, chosen, StripIds, currency);
        string? carton = FirstFilled(entry, chosen, CartonIds, currency);
        if (strip is not null && carton is not null)
        {
            verdicts.Add(new BulkCreateCellVerdict(
                strip, "bulk-create.pack.ladder", BulkCreateCellSeverity.Error, Typed(entry, strip)));
            verdicts.Add(new BulkCreateCellVerdict(
                carton, "bulk-create.pack.ladder", BulkCreateCellSeverity.Error, Typed(entry, carton)));
        }

        // Whether the strip column is shown decides how the box figure is read everywhere below.
        bool strips = chosen.Contains(BulkCreateColumns.StripSize);
        // Left empty when strips are hidden; it is then never read, because BoxSizeInPieces passes
        // the box through.
        string? stripSize = strips
            ? BulkCreateCellText.Normalise(BulkCreateCellKind.WholeNumber, entry.Cell(BulkCreateColumns.StripSize), currency)
            : string.Empty;

        // The box is only marked for its stack-up under a shown strip.
        if (strips && chosen.Contains(BulkCreateColumns.BoxSize))
        {
            string box = BulkCreateCellText.Normalise(BulkCreateCellKind.WholeNumber, entry.Cell(BulkCreateColumns.BoxSize), currency);
            var reading = ReadBox(stripSize!, box);
            // Empty and unreadable boxes are left to the cell's own checks, so they are not marked
            // twice here.
            if (reading.State is BulkCreateCartonState.NeedsBox or BulkCreateCartonState.OutOfRange)
            {
                string slug = reading.State == BulkCreateCartonState.NeedsBox
                    ? "bulk-create.pack.box-needs-strip"
                    : "bulk-create.pack.box-out-of-range";
                verdicts.Add(new BulkCreateCellVerdict(
                    BulkCreateColumns.BoxSize, slug, BulkCreateCellSeverity.Error, box));
            }
        }

        if (chosen.Contains(BulkCreateColumns.CartonSize))
        {
            string cartonText = BulkCreateCellText.Normalise(BulkCreateCellKind.WholeNumber, entry.Cell(BulkCreateColumns.CartonSize), currency);
            // The carton is read against the box in pieces, so under a shown strip a box of 5
            // strips of 20 makes a carton of 3 worth 300 pieces.
            var reading = ReadCarton(BoxSizeInPieces(stripSize!,
                                                     BulkCreateCellText.Normalise(BulkCreateCellKind.WholeNumber, entry.Cell(BulkCreateColumns.BoxSize), currency),
                                                     strips), cartonText);
            // As with the box, only a missing box or an out-of-range product is marked.
            if (reading.State is BulkCreateCartonState.NeedsBox or BulkCreateCartonState.OutOfRange)
            {
                string slug = reading.State == BulkCreateCartonState.NeedsBox
                    ? "bulk-create.pack.carton-needs-box"
                    : "bulk-create.pack.carton-out-of-range";
                verdicts.Add(new BulkCreateCellVerdict(BulkCreateColumns.CartonSize, slug, BulkCreateCellSeverity.Error, cartonText));
            }
        }

        return verdicts;
    }

    private static string? FirstFilled(BulkCreateEntry entry, IReadOnlySet<string> chosen, string[] ids, Currency currency)
    {
        foreach (string id in ids)
        {
            // A cell counts as filled only after normalising for its own column kind, so blank or
            // whitespace text is ignored.
            if (chosen.Contains(id) && BulkCreateCellText.Normalise(BulkCreateColumns.Find(id).Kind, entry.Cell(id), currency).Length > 0)
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// The raw typed text, trimmed, is what the verdict carries, not the normalised form.
    /// </summary>
    private static string Typed(BulkCreateEntry entry, string id) => entry.Cell(id).Trim();

    private static readonly string[] StripIds =
    [
        BulkCreateColumns.StripSize,
        BulkCreateColumns.StripPrice,
        BulkCreateColumns.StripBarcode,
        BulkCreateColumns.StripStock,
    ];

    private static readonly string[] CartonIds =
    [
        BulkCreateColumns.CartonSize,
        BulkCreateColumns.CartonPrice,
        BulkCreateColumns.CartonBarcode,
        BulkCreateColumns.CartonStock,
    ];

}
