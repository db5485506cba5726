using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.ReceiptSettings;

/// <summary>Why a receipt test print did not go out.</summary>
[EditionFeature(Feature.ReceiptDesign)]
public enum ReceiptTestKind
{
    /// <summary>NoPrinter.</summary>
    NoPrinter,

    /// <summary>Refused.</summary>
    Refused,

    /// <summary>Printed.</summary>
    Printed,
}
