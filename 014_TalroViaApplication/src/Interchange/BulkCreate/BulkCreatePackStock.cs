using System.Globalization;

using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>What to write, and to which grid — invariant strings, ready to assign.</summary>
/// <remarks>
/// A <c>null</c> field means that grid is left as it is.
/// </remarks>
[EditionFeature(Feature.Wholesale)]
public sealed record BulkCreateStockResult(string? OpeningStock, string? BoxCount, string? CartonCount, string? StripCount = null);

/// <summary>
/// The pack stock's input: which cell was typed, what it reads, and what the others hold.
/// </summary>
/// <remarks>
/// Opening stock is pieces, box count is boxes, carton count is cartons and strip count is strips.
/// Every shell gets its reading from <see cref="BulkCreatePackStock"/> instead of rolling its own division.
/// </remarks>
[EditionFeature(Feature.Wholesale)]
public sealed record BulkCreateStockInput(
    BulkCreateStockEdit Edited,
    string OpeningStock,
    string BoxSize,
    string BoxCount,
    string CartonSize,
    string CartonCount,
    bool BoxCountTyped,
    bool CartonCountTyped,
    string StripSize = "",
    string StripCount = "",
    bool StripCountTyped = false);

/// <summary>
/// Recalculates the pack stock from the one cell the user typed — opening stock in pieces, or the
/// pack counts — so the figures always agree.
/// </summary>
/// <remarks>
/// Each size is turned into pieces through <see cref="BulkEditPackStock.TryRootSize"/>; an unreadable
/// size counts as none.
/// </remarks>
[EditionFeature(Feature.Wholesale)]
public static class BulkCreatePackStock
{
    /// <summary>
    /// Piece totals are held in millionths so a fractional opening stock can be compared with whole
    /// pack counts.
    /// </summary>
    private const long Scale = 1_000_000L;

    /// <summary>The recalculated counts, or <c>null</c> when the input does not reconcile.</summary>
    /// <remarks>
    /// <para>
    /// When opening stock was edited, the pack counts the user typed stand and the rest of the total is
    /// split over the untyped ones (<see cref="SplitOpening"/>).
    /// </para>
    /// <para>
    /// Otherwise the pack counts are totalled into opening stock. No readable count, a count with no
    /// size behind it, or a total that is not a whole number of pieces gives <c>null</c>.
    /// </para>
    /// </remarks>
    public static BulkCreateStockResult? Recalculate(BulkCreateStockInput input)
    {
        ArgumentNullException.ThrowIfNull(input);

        long boxSize = SizeOf(input.BoxSize);
        long cartonSize = SizeOf(input.CartonSize);
        long stripSize = SizeOf(input.StripSize);

        if (input.Edited == BulkCreateStockEdit.OpeningStock)
        {
            return SplitOpening(input, boxSize, cartonSize, stripSize);
        }

        // Blank or unreadable counts read as zero, so they add nothing to the total.
        bool boxesRead = TryWhole(input.BoxCount, out long boxes);
        bool cartonsRead = TryWhole(input.CartonCount, out long cartons);
        bool stripsRead = TryWhole(input.StripCount, out long strips);

        if (!boxesRead && !cartonsRead && !stripsRead)
        {
            return null;
        }

        // A count typed with no size behind it cannot convert.
        if ((boxes > 0 && boxSize < 1) || (cartons > 0 && cartonSize < 1) || (strips > 0 && stripSize < 1))
        {
            return null;
        }

        // Any fractional part left in the scaled total means no whole number of pieces, so there
        // is no result.
        if (!BulkEditPackStock.TryTotal(new long[] { boxSize, cartonSize, stripSize }, new long[] { boxes, cartons, strips }, 0, out long total) || total % Scale != 0)
        {
            return null;
        }

        // Only opening stock is written; the pack counts the user typed stay as they are.
        return new BulkCreateStockResult(((decimal)(total / Scale)).ToString(CultureInfo.InvariantCulture), null, null, null);
    }

    /// <summary>
    /// Opening stock was edited: the typed pack counts stand exactly as typed and the remainder is
    /// split over the untyped ones by <see cref="BulkEditPackStock.Split"/>. <c>null</c> when the
    /// opening stock is unreadable or the typed counts exceed it.
    /// </summary>
    private static BulkCreateStockResult? SplitOpening(BulkCreateStockInput input, long boxSize, long cartonSize, long stripSize)
    {
        if (!TryScaled(input.OpeningStock, out long total))
        {
            return null;
        }

        long remaining = total;
        foreach ((bool typed, string text, long pieces) in new (bool Typed, string Text, long Pieces)[]
        {
            (input.BoxCountTyped, input.BoxCount, boxSize),
            (input.CartonCountTyped, input.CartonCount, cartonSize),
            (input.StripCountTyped, input.StripCount, stripSize),
        })
        {
            // A typed count that does not read, or has no size, takes nothing from the total and
            // is still left as typed.
            if (typed && TryWhole(text, out long count) && pieces >= 1)
            {
                // The typed count, in pieces, at the same scale as the opening stock.
                checked
                {
                    try
                    {
                        // The scaled product can overflow before the subtraction, so any overflow
                        // turns into no result rather than a wrong figure.
                        remaining -= count * pieces * Scale;
                    }
                    catch (OverflowException)
                    {
                        return null;
                    }
                }
            }
        }

        // Typed counts worth more pieces than the opening stock cannot be reconciled.
        if (remaining < 0)
        {
            return null;
        }

        // A typed pack gets size 0 here so Split puts nothing in it; its count is not overwritten.
        BulkEditPackSplit split = BulkEditPackStock.Split(remaining, new long[] { input.BoxCountTyped ? 0 : boxSize, input.CartonCountTyped ? 0 : cartonSize, input.StripCountTyped ? 0 : stripSize });
        // Typed counts come back null so those grids are left as the user typed them.
        return new BulkCreateStockResult(null, input.BoxCountTyped ? null : Say(split.Counts[0]), input.CartonCountTyped ? null : Say(split.Counts[1]), input.StripCountTyped ? null : Say(split.Counts[2]));
    }

    /// <summary>
    /// A blank, unreadable or rejected size reads as 0, which the callers treat as no size.
    /// </summary>
    private static long SizeOf(string text) => TryWhole(text, out long size) && BulkEditPackStock.TryRootSize(size, 1L, out long pieces) ? pieces : 0;

    private static bool TryWhole(string text, out long value)
    {
        value = 0;
        // NumberStyles.None rejects signs, separators and decimal points, so only plain digits
        // read.
        return !string.IsNullOrWhiteSpace(text) && long.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out value);
    }

    private static bool TryScaled(string text, out long scaled)
    {
        scaled = 0;
        // The upper bound keeps value times Scale inside a long, about 9.2 trillion pieces.
        if (string.IsNullOrWhiteSpace(text) || !decimal.TryParse(text.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value) || value < 0 || value > 9_223_372_036_854L)
        {
            return false;
        }

        // The cast truncates any digits past the sixth decimal place.
        scaled = (long)(value * Scale);
        return true;
    }

    /// <summary>
    /// A zero count is written as an empty cell rather than "0".
    /// </summary>
    private static string Say(long count) => count == 0 ? string.Empty : count.ToString(CultureInfo.InvariantCulture);
}

/// <summary>One entry's place and the pack unit it refers to.</summary>
[EditionFeature(Feature.Wholesale)]
internal sealed record BulkCreateLine(int Entry, string PackUnit);
