using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;

namespace TalroVia.Application.Interchange.BulkEdit;

/// <summary>
/// The pack-priced cells a stock page carries, and the single seam that turns a pack level's unit code
/// into the <see cref="BulkEditColumnKey.Qualifier"/> one column of that kind is addressed by:
/// <code>
/// BulkEditColumnKey(Column, Guid?) { Qualifier }
/// BulkEditColumnKey.PackPrice  -&gt;  BulkEditColumn.PackPrice  +  a stable key
/// BulkEditColumnKey.PackSize   -&gt;  BulkEditColumn.PackSize   +  a stable key
/// </code>
/// The qualifier is a deterministic fingerprint of the unit code, never the pack level's Uid, so a
/// level archived and re-created with the same code is still reached through the same cell.
/// </summary>
[EditionFeature(Feature.BulkEdit)]
public static class BulkEditPackPriceKey
{
    /// <summary>
    /// The deterministic qualifier for a unit code: the first sixteen bytes of the SHA-256 of
    /// <c>brarivan.bulk-edit.pack-price:</c> followed by the code — one qualifier per level, shared by the
    /// level's price, size and stock columns.
    /// </summary>
    public static Guid QualifierOf(string unitCode)
    {
        ArgumentNullException.ThrowIfNull(unitCode);
        // The prefix and the code are hashed together as UTF-8, so the qualifier depends on the
        // exact code. Codes differing only in case, or in Unicode normalisation form, give
        // different qualifiers and therefore different columns.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes("brarivan.bulk-edit.pack-price:" + unitCode));
        // Changing the prefix string or the byte count changes every qualifier, and saved keys
        // would no longer reach their cells.
        return new Guid(digest.AsSpan(0, 16));
    }

    /// <summary>The price column for the given unit code.</summary>
    public static BulkEditColumnKey KeyOf(string unitCode) =>
        new(BulkEditColumn.PackPrice, QualifierOf(unitCode));

    /// <summary>The pack-size column for the given unit code — how many pieces one pack holds.</summary>
    public static BulkEditColumnKey SizeKeyOf(string unitCode) =>
        new(BulkEditColumn.PackSize, QualifierOf(unitCode));

    /// <summary>The pack-stock column for the given unit code — the stock the level holds, in packs.</summary>
    public static BulkEditColumnKey StockKeyOf(string unitCode) =>
        new(BulkEditColumn.PackStock, QualifierOf(unitCode));

    /// <summary>A column's pack-size twin — same level, same stable qualifier, different column.</summary>
    public static BulkEditColumnKey SizeKeyFor(BulkEditColumnKey key) => new(BulkEditColumn.PackSize, key.Qualifier);

    /// <summary>A column's pack-price twin — same level, same stable qualifier, different column.</summary>
    public static BulkEditColumnKey PriceKeyFor(BulkEditColumnKey key) => new(BulkEditColumn.PackPrice, key.Qualifier);

    public static bool IsPackColumn(BulkEditColumn column) =>
        column is BulkEditColumn.PackPrice or BulkEditColumn.PackSize or BulkEditColumn.PackStock;

    /// <summary>The pack level a key is qualified to, among a row's packs, or null.</summary>
    public static BulkEditPackFact? FindIn(IReadOnlyList<BulkEditPackFact>? packs, BulkEditColumnKey key)
    {
        // Only pack columns carry a level qualifier; any other column, or an unqualified key,
        // never matches a pack even if a qualifier happens to be present.
        if (packs is null || !IsPackColumn(key.Column) || key.Qualifier is not { } qualifier)
            return null;
        // The first pack with a matching qualifier wins; two packs sharing a unit code cannot be
        // told apart.
        foreach (var pack in packs)
            if (pack.Qualifier == qualifier)
                return pack;
        return null;
    }

    /// <summary>
    /// The live pack level whose unit code yields the given qualifier among a level list, or null.
    /// Archived levels are never matched.
    /// </summary>
    public static PackLevel? FindIn(IReadOnlyList<PackLevel>? levels, Guid? qualifier)
    {
        // Unlike the pack-fact overload, a null level list throws rather than returning null.
        ArgumentNullException.ThrowIfNull(levels);
        if (qualifier is not { } wanted)
            return null;
        foreach (var level in levels)
            if (!level.IsArchived && QualifierOf(level.UnitCode) == wanted)
                return level;
        return null;
    }

    /// <summary>
    /// The pack's price at its current factor: <c>price × factor</c>. Computed on demand, never
    /// cached — a factor edited between opening and copying picks up the change. Null when the
    /// multiply overflows, which a row skips rather than faults on.
    /// </summary>
    public static Money? Suggest(Money piecePrice, long factor)
    {
        try
        {
            // Only overflow is caught; every other failure of Multiply still propagates to the
            // caller.
            return piecePrice.Multiply(factor, TalroVia.Core.Monetary.RoundingMode.AwayFromZero);
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// The pack price a piece price yields at a pack size: <c>piece × size</c>, rounded half away from
    /// zero to the currency's minor unit. Null when the piece price is absent or not positive, the size
    /// is below one, or the multiply overflows.
    /// </summary>
    public static Money? PriceFromPiece(Money? piecePrice, long packSize)
    {
        // Zero counts as no price here as well as in IsEmptyPrice, so an unpriced piece never
        // seeds a zero pack price.
        if (piecePrice is not { ScaledUnits: > 0 } || packSize < 1)
            return null;
        if (Suggest(piecePrice.Value, packSize) is not { } product)
            return null;
        var places = product.Currency.DecimalPlaces;
        // Suggest keeps the Multiply result's scale; rounding here trims it to the currency's
        // places. For example, 2.50 × 12 gives 30.00.
        return Money.FromDecimal(
            decimal.Round(product.ToDecimal(), places, MidpointRounding.AwayFromZero),
            product.Currency
        );
    }

    /// <summary>Whether a cell's money reads as <b>no price entered</b> — absent or zero.</summary>
    public static bool IsEmptyPrice(Money? price) => price is null || price.Value.ScaledUnits == 0;
}
