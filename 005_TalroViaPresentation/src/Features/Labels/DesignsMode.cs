using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>What the designs page shows: the list, or a step of the design editor.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public enum DesignsMode
{
    /// <summary>List.</summary>
    List,

    /// <summary>Format.</summary>
    Format,

    /// <summary>Paper.</summary>
    Paper,

    /// <summary>Editor.</summary>
    Editor,
}
