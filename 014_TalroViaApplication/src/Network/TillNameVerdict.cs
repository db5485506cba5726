using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

/// <summary>
/// Both values are outcomes; neither is an error.
/// </summary>
[EditionFeature(Feature.LanSync)]
public enum TillNameVerdict
{
    /// <summary>
    /// A new name was saved. Blank input never reaches this, it falls back instead.
    /// </summary>
    Applied = 1,

    /// <summary>Nothing used, or what is already set - not an error.</summary>
    Unchanged,
}
