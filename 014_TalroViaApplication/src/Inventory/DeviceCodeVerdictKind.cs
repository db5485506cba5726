using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Whether one code may be planted on a unit, before it is — shared by the
/// plant and the movement, which owe the same answer to a code the shape of
/// the shop cannot keep one way only.
/// </summary>
[EditionFeature(Feature.DeviceHistory)]
public enum DeviceCodeVerdictKind
{
    /// <summary>No held code with the same value, and not repeated in the batch.</summary>
    New = 1,

    /// <summary>Another row of the same batch already takes it — refused named, not taken wrongly.</summary>
    RepeatedInBatch,

    /// <summary>A live unit of the same product holds it — refused in every edition, because the shop never said it might.</summary>
    Held,

    /// <summary>Only a sold or written-off unit holds it — a code is not an identity, so a past one takes no part.</summary>
    Left
}
