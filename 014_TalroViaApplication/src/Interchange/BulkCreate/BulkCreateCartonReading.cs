using TalroVia.Core.Catalog;
using TalroVia.Core.Editions;
using TalroVia.Core.Intake;
using TalroVia.Core.Monetary;
using TalroVia.Core.Text;

namespace TalroVia.Application.Interchange.BulkCreate;

/// <summary>
/// A carton reading: its state and the pieces text.
/// </summary>
[EditionFeature(Feature.BulkCreate)]
internal readonly record struct BulkCreateCartonReading(
    BulkCreateCartonState State, string Pieces);
