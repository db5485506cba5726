using System;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Tax;

namespace TalroVia.Application.Sales;

/// <summary>The persisted value of a <see cref="TaxRate"/>: its exact scaled hundredths.</summary>
public readonly record struct StoredSaleTax(long ScaledRate);

/// <summary>A stored sale's applied line promotion as plain primitives.</summary>
public sealed record StoredLinePromotion(Guid Uid, string Name, int Kind, long ValueScaled, int EndsDay, long? FloorScaled)
{
    /// <summary>Rebuilds the stored domain line from these values.</summary>
    public LinePromotion ToLine(Currency currency) => Kind == 1
        ? LinePromotion.OfPercentage(Uid, Name, ValueScaled, DateOnly.FromDayNumber(EndsDay))
        : LinePromotion.OfAmount(Uid, Name, Money.FromScaledUnits(ValueScaled, currency), DateOnly.FromDayNumber(EndsDay));
}
