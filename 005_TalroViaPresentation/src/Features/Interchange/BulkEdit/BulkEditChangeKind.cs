using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Features.Interchange.BulkEdit;

/// <summary>What kind of value a column's change-selected dialog changes.</summary>
[EditionFeature(Feature.BulkProductEdit)]
public enum BulkEditChangeKind
{
    /// <summary>Text.</summary>
    Text,

    /// <summary>Money.</summary>
    Money,

    /// <summary>Quantity.</summary>
    Quantity,

    /// <summary>Choice.</summary>
    Choice,

    /// <summary>Flag.</summary>
    Flag,
}
