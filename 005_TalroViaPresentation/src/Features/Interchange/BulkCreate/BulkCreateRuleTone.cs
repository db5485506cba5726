using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>How a bulk-create cell rule is shown: not at all, as a note, as advice or as a refusal.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public enum BulkCreateRuleTone
{
    /// <summary>None.</summary>
    None,

    /// <summary>Info.</summary>
    Info,

    /// <summary>Advisory.</summary>
    Advisory,

    /// <summary>Refused.</summary>
    Refused,
}
