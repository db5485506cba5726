using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Lan;

/// <summary>How the last network check came out.</summary>
[EditionFeature(Feature.Lan)]
public enum NetworkCheckResult
{
    /// <summary>Unknown.</summary>
    Unknown,

    /// <summary>Passed.</summary>
    Passed,

    /// <summary>Failed.</summary>
    Failed,
}
