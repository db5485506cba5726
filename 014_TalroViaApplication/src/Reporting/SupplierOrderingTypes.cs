using System.Collections.Generic;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Reporting;

/// <summary>
/// A sparse set of figures — only the keys a report carries appear in it. Money amounts and plain
/// counts are held side by side.
/// </summary>
[EditionFeature(Feature.SupplierOrdering)]
public sealed class SupplierFigures
{
    private readonly Dictionary<SupplierFigure, Money> amounts = new();
    /// <summary>
    /// Counts are keyed apart from amounts, so one key can carry both a money figure and a count.
    /// Has is true when either is present.
    /// </summary>
    private readonly Dictionary<SupplierFigure, long> counts = new();

    /// <summary>No figures at all.</summary>
    public static SupplierFigures None { get; } = new();

    /// <summary>Carries a money figure; returns this so lines build as one expression.</summary>
    public SupplierFigures With(SupplierFigure key, Money amount)
    {
        // Writing a key again replaces its earlier amount rather than adding to it. The set is
        // changed in place and no copy is made, so every holder of this instance sees the new
        // figure; only the shared None stays empty and yields a fresh set instead.
        if (ReferenceEquals(this, None)) return new SupplierFigures().With(key, amount);
        amounts[key] = amount;
        return this;
    }

    /// <summary>Carries a count; returns this so lines build as one expression.</summary>
    public SupplierFigures With(SupplierFigure key, long count)
    {
        // Like the money overload, a repeated key overwrites the earlier count in place.
        if (ReferenceEquals(this, None)) return new SupplierFigures().With(key, count);
        counts[key] = count;
        return this;
    }

    /// <summary>Whether this set carries the figure at all — a zero point is still a carried point.</summary>
    public bool Has(SupplierFigure key) => amounts.ContainsKey(key) || counts.ContainsKey(key);

    /// <summary>The money figure, or zero in the currency the caller supplies when the key was never carried.</summary>
    /// <param name="currency">The currency the zero is expressed in when the key was never carried.</param>
    public Money Amount(SupplierFigure key, Currency currency) =>
        amounts.TryGetValue(key, out var amount) ? amount : Money.Zero(currency);

    /// <summary>The integer-valued figure, or zero when the key was never carried.</summary>
    public long Count(SupplierFigure key) => counts.TryGetValue(key, out var count) ? count : 0L;
}
