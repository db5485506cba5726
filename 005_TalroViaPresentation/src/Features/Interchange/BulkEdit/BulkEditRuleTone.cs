using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>How a bulk-edit cell rule is shown: not at all, as a note, as advice, as a lock or as a refusal.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public enum BulkEditRuleTone
{
    /// <summary>None.</summary>
    None,

    /// <summary>Info.</summary>
    Info,

    /// <summary>Advisory.</summary>
    Advisory,

    /// <summary>Lock.</summary>
    Lock,

    /// <summary>Refused.</summary>
    Refused,
}
