using TalroVia.Core.Editions;

namespace TalroVia.Application.Interchange.Library;

/// <summary>Which stage an Add from Library run has reached.</summary>
[EditionFeature(Feature.JsonImportExport)]
public enum AddLibraryPhase
{
    /// <summary>
    /// Starts at 1, so a default of 0 names no stage.
    /// </summary>
    Preparing = 1,
    Creating,
    Finishing,
}
