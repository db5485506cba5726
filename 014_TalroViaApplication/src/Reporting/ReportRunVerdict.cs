namespace TalroVia.Application.Reporting;

/// <summary>
/// How a sheet request ended.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.Reports)]
public enum ReportRunVerdict
{
    /// <summary>The run is true: data, counts and columns delivered together.</summary>
    Produced = 1,

    /// <summary>The definition was not this runner's — the defensive dispatch check.</summary>
    Refused = 2,

    /// <summary>
    /// A selected subject no granted row projects: answered with every figure absent, never an
    /// error.
    /// </summary>
    UnavailableByConstruction = 3,

    /// <summary>
    /// The data the report needs has not been projected here yet.
    /// </summary>
    NotProjectedYet = 4,
}
