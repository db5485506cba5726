using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>Which dialog the designs page has open.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public enum DesignsDialog
{
    /// <summary>None.</summary>
    None,

    /// <summary>AddSize.</summary>
    AddSize,

    /// <summary>Rename.</summary>
    Rename,

    /// <summary>ArchiveDesign.</summary>
    ArchiveDesign,

    /// <summary>ArchiveSize.</summary>
    ArchiveSize,

    /// <summary>Categories.</summary>
    Categories,

    /// <summary>Leave.</summary>
    Leave,
}
