namespace TalroVia.Application.Reporting;

/// <summary>
/// How a sheet request ended (§30.14.8).
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum ReportRunVerdict
{
    /// <summary>The run is true: data, counts and columns delivered together (§5.5.3).</summary>
    Produced = 1,

    /// <summary>The definition was not this runner's — the defensive dispatch check.</summary>
    Refused = 2,

    /// <summary>
    /// A selected subject no granted row projects (§31.10): answered with every figure absent, never an
    /// error.
    /// </summary>
    UnavailableByConstruction = 3,

    /// <summary>
    /// The data the report needs has not been projected here yet (§30.14.2).
    /// </summary>
    NotProjectedYet = 4,
}
