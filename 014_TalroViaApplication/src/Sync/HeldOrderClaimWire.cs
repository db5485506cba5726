using System.Buffers.Binary;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;

namespace TalroVia.Application.Sync;

/// <summary>
/// The CLAIM / CLAIM-RESULT exchange's wire bytes. Kept apart from the coordinator (channel semantics,
/// held at Internal) and the broker (supervision) so the codec is deterministic-tested on its own —
/// and kept in Application's sync wire namespace beside the journal's codec, not splintered from it.
/// </summary>
/// <remarks>
/// REQUEST (44 bytes): held-order UUID v7 raw (16) | claimant user UUID v7 raw (16) |
/// claimant DeviceOrdinal (int32 BE) | claimant InstallEpoch (int64 BE). RESULT (37 bytes):
/// verdict (1) | the holder's DeviceOrdinal (int32 BE, 0 = vacant) | the holder's InstallEpoch
/// (int64 BE) | the holder's UserUid (UUID v7 raw, 16 bytes, empty GUID when vacant) | the
/// arbitrating lease's Fence (int64 BE) — carried last so the answer stays the same length for
/// every verdict.
/// Every UUID travels as its raw 16 bytes, never the canonical text: the bytes are the storage form,
/// and `Uuid7Storage`'s fail-fast read/write API guards codec boundaries.
/// </remarks>
[EditionFeature(Feature.BeApp)]
public static class HeldOrderClaimWire
{
    /// <summary>
    /// Held-order UUID (16) + claimant user UUID (16) + ordinal (4) + epoch (8) = 44 bytes; decode
    /// rejects any other length.
    /// </summary>
    public const int RequestLength = 16 + 16 + 4 + 8;

    /// <summary>
    /// Verdict byte (1) + ordinal (4) + epoch (8) + holder UUID (16) + fence (8) = 37 bytes, the
    /// same for every verdict.
    /// </summary>
    public const int VerdictLength = 1 + 4 + 8 + 16 + 8;

    public static byte[] Encode(ClaimRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        var bytes = new byte[RequestLength];
        Uuid7Storage.WriteBytes(request.HeldOrderUid, bytes.AsSpan(0, 16));
        Uuid7Storage.WriteBytes(request.UserUid, bytes.AsSpan(16, 16));
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(32, 4), request.DeviceOrdinal);
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(36, 8), request.InstallEpoch);
        return bytes;
    }

    /// <returns>False when the payload is malformed — wrong length, empty GUID, non-positive ordinal or epoch.</returns>
    public static bool TryDecodeRequest(ReadOnlySpan<byte> source, out ClaimRequest? request)
    {
        request = null;
        if (source.Length != RequestLength) return false;

        // Ordinal and epoch are validated before the UUIDs are read, so a malformed payload fails
        // without touching the held-order bytes.
        var ordinal = BinaryPrimitives.ReadInt32BigEndian(source.Slice(32, 4));
        var installEpoch = BinaryPrimitives.ReadInt64BigEndian(source.Slice(36, 8));
        if (ordinal < 1 || installEpoch < 1) return false;
        var heldOrderUid = Uuid7Storage.FromBytes(source.Slice(0, 16));
        if (heldOrderUid == Guid.Empty) return false;

        // Only the held-order UUID is checked against empty; an empty claimant user UUID still
        // decodes.
        request = new ClaimRequest(
            heldOrderUid,
            ordinal,
            Uuid7Storage.FromBytes(source.Slice(16, 16)),
            installEpoch);
        return true;
    }

    public static byte[] Encode(ClaimOutcome outcome)
    {
        ArgumentNullException.ThrowIfNull(outcome);
        var bytes = new byte[VerdictLength];
        bytes[0] = (byte)outcome.Verdict;
        // A vacant answer has no holder ordinal, so 0 is written; decode maps 0 back to null, so 0
        // can never stand for a real holder.
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(1, 4), outcome.HolderDeviceOrdinal ?? 0);
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(5, 8), outcome.HolderInstallEpoch);
        // Empty GUID marks "no holder user"; decode turns it back into null, so the round trip
        // keeps nullability.
        Uuid7Storage.WriteBytes(outcome.HolderUserUid ?? Guid.Empty, bytes.AsSpan(13, 16));
        BinaryPrimitives.WriteInt64BigEndian(bytes.AsSpan(29, 8), outcome.Fence);
        return bytes;
    }

    public static bool TryDecodeVerdict(ReadOnlySpan<byte> source, out ClaimOutcome? outcome)
    {
        outcome = null;
        if (source.Length != VerdictLength) return false;
        // Unknown verdict bytes are rejected before the cast, so an out-of-range byte never
        // becomes a ClaimVerdict value.
        if (source[0] is not ((byte)ClaimVerdict.Granted or (byte)ClaimVerdict.AlreadyHeld
            or (byte)ClaimVerdict.HeldByAnother or (byte)ClaimVerdict.CoordinatorUnreachable)) return false;

        var verdict = (ClaimVerdict)source[0];
        var holderDeviceOrdinal = BinaryPrimitives.ReadInt32BigEndian(source.Slice(1, 4));
        var fence = BinaryPrimitives.ReadInt64BigEndian(source.Slice(29, 8));
        // Only Granted and AlreadyHeld (a lease this claimant now holds) must carry a positive
        // fence; HeldByAnother and CoordinatorUnreachable may carry 0 or less.
        if (verdict is ClaimVerdict.Granted or ClaimVerdict.AlreadyHeld && fence < 1) return false;
        var holderUserUid = Uuid7Storage.FromBytes(source.Slice(13, 16));

        outcome = new ClaimOutcome(
            verdict,
            holderDeviceOrdinal != 0 ? holderDeviceOrdinal : null,
            holderUserUid != Guid.Empty ? holderUserUid : null,
            fence,
            BinaryPrimitives.ReadInt64BigEndian(source.Slice(5, 8)));
        return true;
    }
}
