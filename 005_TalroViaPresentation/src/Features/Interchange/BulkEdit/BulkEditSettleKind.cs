using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>Why a bulk-edit change did not settle as it was made.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public enum BulkEditSettleKind
{
    /// <summary>Conflict.</summary>
    Conflict,

    /// <summary>Refused.</summary>
    Refused,

    /// <summary>StockMoved.</summary>
    StockMoved,
}
