using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>Which dialog the barcode labels print tab has open.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public enum BarcodeLabelsDialog
{
    /// <summary>None.</summary>
    None,

    /// <summary>ChooseDevices.</summary>
    ChooseDevices,

    /// <summary>Sending.</summary>
    Sending,

    /// <summary>Sent.</summary>
    Sent,

    /// <summary>NotSent.</summary>
    NotSent,
}
