using TalroVia.Core.Editions;

namespace TalroVia.Application.Inventory;

/// <summary>
/// Audit identity and outbox payload for a device repair/model correction.
/// Changing a SKU is not STOCK_OUT∞/STOCK_IN∞: stock ignores serials and a
/// model move decreases the lot counters it incremented at receipt. The
/// document is deliberately not Sales or Purchasing; it is products custody.
/// </summary>
[EditionFeature(Feature.BrarivanRetail)]
public sealed record DeviceVariantChoice(Guid ProductUid, string Label);

/// <summary>
/// ClientKey is carried with the move; Note defaults to empty rather than null.
/// </summary>
[EditionFeature(Feature.BrarivanRetail)]
public sealed record DeviceVariantMove(Guid SerialUid, Guid ToProductUid, Guid ClientKey, string Note = "");

/// <summary>
/// Only Verdict is required; the document identity, number, replay flag and both product ids
/// default when no document is produced.
/// </summary>
[EditionFeature(Feature.BrarivanRetail)]
public readonly record struct DeviceVariantWrite
    ( DeviceVariantVerdict Verdict, Guid DocumentUid = default
    , string DocumentNumber = "", bool Replayed = false
    , Guid FromProductUid = default, Guid ToProductUid = default)
{
    /// <summary>
    /// True only for the Changed verdict; a replay reports through Replayed, not here.
    /// </summary>
    public bool Changed => Verdict == DeviceVariantVerdict.Changed;
}
