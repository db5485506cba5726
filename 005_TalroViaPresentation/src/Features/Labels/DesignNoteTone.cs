using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>How a design note is shown.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public enum DesignNoteTone
{
    /// <summary>Info.</summary>
    Info,

    /// <summary>Ok.</summary>
    Ok,

    /// <summary>Warning.</summary>
    Warning,
}
