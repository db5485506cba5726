using TalroVia.Core.Editions;

namespace TalroVia.Application.Numbering;

/// <summary>
/// What <see cref="NumberingSeriesManagerViewModel.RestoreSuppliedDefaults"/>
/// did. No confirmation card backs this one: it returns the whole numbering
/// screen to what was shipped, and what it needs to present is only whether
/// anything was outside that set and what came of putting it back.
/// </summary>
[EditionFeature(Feature.NumberingSeries)]
public enum RestoreShippedVerdict
{
    /// <summary>Everything shipped is back, and the set is what ships.</summary>
    Applied = 1,

    /// <summary>
    /// Every shipped series was already verbatim *and* the set was reported as
    /// what ships. Only this leaves
    /// <see cref="Core.Configuration.SuppliedDefaults.ProvenanceDone"/> latched:
    /// a screen reporting on nothing must not latch off the back of reporting.
    /// </summary>
    NoChange = 2,

    /// <summary>
    /// This edition has no supplied numbering set: there is nothing that was
    /// ever shipped to put back. Waterfall's shipped set is the franchise
    /// <c>001</c>; until then a Waterfall database carries only what its
    /// operator created, and that is a legitimate shape rather than a fault.
    /// </summary>
    NoShippedNumbering = 4,

    /// <summary>Protection number 8: the shipped set is intact, so refusal is the whole answer.</summary>
    Invalid = 5,

    /// <summary>Unreachable with a fixed shipped set; kept so the outcome type stays closed.</summary>
    UnknownSeries = 3,
}
