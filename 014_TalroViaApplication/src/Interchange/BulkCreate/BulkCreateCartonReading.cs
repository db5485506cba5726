using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// A carton reading: its state and the pieces text.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
internal readonly record struct BulkCreateCartonReading(
    BulkCreateCartonState State, string Pieces);
