using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// What a row's purchase is worth to read: the bought quantity and the cost of each unit.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
internal readonly record struct BulkCreateBoughtReading(decimal Quantity, decimal Cost)
{
    /// <summary>
    /// What this much was bought at, rounded to four places with midpoints away from zero.
    /// </summary>
    internal decimal Value => decimal.Round(Quantity * Cost, 4, MidpointRounding.AwayFromZero);
}
