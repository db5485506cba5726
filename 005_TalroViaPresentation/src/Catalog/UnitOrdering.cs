/*
 * Orders unit lists so the "piece" unit, matched exactly and case-sensitively, comes first, or
 * picks that unit out of a list.
 */
using System;
using System.Collections.Generic;

namespace TalroVia.Presentation.Catalog;

public static class UnitOrdering
{
    /// <summary>
    /// Only the first piece is moved; everything else keeps its order, so [kg, piece, box, piece]
    /// becomes [piece, kg, box, piece].
    /// </summary>
    public static List<T> PieceFirst<T>(IEnumerable<T> units, Func<T, string> codeOf)
    {
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(codeOf);
        var rest = new List<T>();
        var first = new List<T>();
        foreach (var unit in units)
            if (first.Count == 0 && IsPiece(codeOf(unit))) first.Add(unit);
            else rest.Add(unit);
        first.AddRange(rest);
        return first;
    }

    public static List<string> PieceFirst(IEnumerable<string> codes) => PieceFirst(codes, code => code);

    public static bool IsPiece(string? code) => string.Equals(code, "piece", StringComparison.Ordinal);

    /// <summary>
    /// Returns the first piece, or the given fallback when there is none.
    /// </summary>
    public static T PieceOr<T>(IEnumerable<T> units, Func<T, string> codeOf, T fallback)
    {
        ArgumentNullException.ThrowIfNull(units);
        ArgumentNullException.ThrowIfNull(codeOf);
        foreach (var unit in units) if (IsPiece(codeOf(unit))) return unit;
        return fallback;
    }
}
