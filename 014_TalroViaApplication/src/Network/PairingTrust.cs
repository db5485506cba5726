using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Network;

// The two sides of Master-PC pairing over an authenticated session: the
// admitting PC's offer of its database content, and its consumption of what a
// foreign server returns.

/// <summary>
/// One server answering a discovery greeting, as a client sees it.
///
/// The shop name is carried so users choose by a useful label rather than by
/// protocol identifier; everything else traveled inside the exchange.
/// </summary>
[EditionFeature(Feature.MasterPcPairing)]
public sealed record MasterPcFound(UnpairedPeer Peer, string ShopName, long InstallEpoch = 1);

/// <summary>
/// What a client made of one pairing attempt: the verdict, and on success the
/// licence verdict it received.
/// </summary>
[EditionFeature(Feature.MasterPcPairing)]
public sealed record MasterPcConnectOutcome(
    MasterPcConnectResult Result,
    MasterLicenceVerdict? Licence = null);

/// <summary>
/// The licence this PC received from its Master PC (Package 4 port), carrying
/// the provenance it needs to stay usable on its own.
///
/// WHY it stores the Master device's identity, name and binding: the
/// licence says <i>which</i> PC the floor is for, but two PCs can present the
/// same UID (clone, restore, virtual machine — SupportType's posture). Without
/// the binding a relayed licence alone would answer <i>licensed</i> on an
/// impostor, and port 4's own invariant (divergent path refuses) would fail.
/// </summary>
[EditionFeature(Feature.MasterPcPairing)]
public sealed record HeldMasterLicence(
    Guid MasterDeviceUid, Guid MasterBranchUid, string MasterName,
    byte[] MasterBinding, MasterLicenceRelay Relay, long KnownRevocationEpoch)
{
    /// <summary>
    /// Leading byte of every encoded row; TryDecode rejects any row whose first byte differs, so a
    /// layout change needs a new value here.
    /// </summary>
    public const byte FormatVersion = 1;

    /// <summary>
    /// Judged offline, exactly as first receipt judged it — the same transform,
    /// run against a grace that has kept elapsing since.
    ///
    /// The binding rechecks here, not only at receipt: a restored disk or a
    /// promoted clone keeps this device's identity and loses this device's
    /// unit (port 4 review), and receipt-only checking left that path licensed
    /// forever.
    /// </summary>
    public MasterLicenceJudgement Judge(
        Guid? sealedBusiness, ILicenceVerificationKeyResolver keys, DateTimeOffset effectiveNow)
        => MasterLicenceCheck.Judge(
            Relay, MasterDeviceUid, MasterBinding, sealedBusiness, KnownRevocationEpoch, keys, effectiveNow);

    /// <summary>
    /// A newer relay, only accepted by a caller that has already raised the
    /// revocation watermark (<see cref="MasterLicenceDelivery"/>) — the two are
    /// one delivery seam, which is why there is no quieter way to write.
    /// </summary>
    public HeldMasterLicence With(MasterLicenceRelay relay)
    {
        // A null relay would only fail later inside the wire encoder; refusing it here keeps the
        // held record always encodable.
        ArgumentNullException.ThrowIfNull(relay);
        // The watermark only ever rises. Taking the max means an older relay with a lower epoch
        // cannot lower the stored value and reopen a revoked window.
        return this with
        {
            Relay = relay,
            KnownRevocationEpoch = Math.Max(KnownRevocationEpoch, relay.RevocationEpoch),
        };
    }

    public byte[] Encode()
    {
        // A null name encodes as zero bytes and decodes back as an empty string, so null does not
        // survive a round trip.
        var name = Encoding.UTF8.GetBytes(MasterName ?? string.Empty);
        var relay = PairingWire.EncodeRelay(Relay);
        // Both lengths are checked before any allocation. The name length must fit the two-byte
        // length field, and the binding must be exactly 32 bytes because its slot is fixed-width.
        if (name.Length > ushort.MaxValue || MasterBinding is not { Length: 32 })
            throw new ArgumentOutOfRangeException(nameof(MasterName));

        // Fixed 75-byte header: version 1, device 16, branch 16, binding 32, epoch 8, name length
        // 2. The name follows, then the relay fills the rest. A 10-byte name with a 200-byte relay
        // gives 285 bytes.
        var buffer = new byte[1 + 16 + 16 + 32 + 8 + 2 + name.Length + relay.Length];
        buffer[0] = FormatVersion;
        Uuid7Storage.WriteBytes(MasterDeviceUid, buffer.AsSpan(1, 16));
        Uuid7Storage.WriteBytes(MasterBranchUid, buffer.AsSpan(17, 16));
        MasterBinding.CopyTo(buffer.AsSpan(33, 32));
        // Integers are written big-endian so the stored bytes do not depend on the host's byte
        // order.
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(buffer.AsSpan(65, 8), KnownRevocationEpoch);
        System.Buffers.Binary.BinaryPrimitives.WriteUInt16BigEndian(buffer.AsSpan(73, 2), (ushort)name.Length);
        name.CopyTo(buffer.AsSpan(75));
        // The relay has no length prefix of its own here; it runs to the end of the buffer, which
        // is why decoding requires nothing left over.
        relay.CopyTo(buffer.AsSpan(75 + name.Length));
        return buffer;
    }

    /// <summary>
    /// Private storage only: it carries this device's name for the master and
    /// so must never cross the single connected-device listener. The
    /// single relayed licence authorises this data, whereas this field stores
    /// the counterparty name rather than authority.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> source, out HeldMasterLicence? held)
    {
        held = null;
        // 75 is the fixed header size. A shorter buffer cannot hold even an empty name, and an
        // unknown version byte is refused rather than guessed at.
        if (source.Length < 75 || source[0] != FormatVersion) return false;

        int nameLength = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(source.Slice(73, 2));
        // The declared name length is checked against the bytes actually present before slicing,
        // so a corrupt length field yields false instead of an exception.
        if (source.Length < 75 + nameLength) return false;

        string name;
        // Strict decoding throws on malformed UTF-8 instead of substituting replacement
        // characters. A damaged name therefore makes the whole row unreadable rather than silently
        // altering it.
        try { name = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true).GetString(source.Slice(75, nameLength)); }
        catch (DecoderFallbackException) { return false; }

        var rest = source[(75 + nameLength)..];
        long known = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(source.Slice(65, 8));
        // Any bytes left after the relay, or a negative watermark, mark the row as damaged. Encode
        // never writes either, because Math.Max with a non-negative relay epoch keeps the stored
        // value from going negative.
        if (!PairingWire.TryReadRelay(ref rest, out var relay) || relay is null || rest.Length != 0 || known < 0)
            return false;

        held = new HeldMasterLicence(
            Uuid7Storage.FromBytes(source.Slice(1, 16)),
            Uuid7Storage.FromBytes(source.Slice(17, 16)),
            name,
            source.Slice(33, 32).ToArray(),
            relay,
            known);
        // The binding is copied out of the source span, so the record does not alias the caller's
        // buffer.
        return true;
    }
}

/// <summary>
/// Reading the held licence back out of private storage.
///
/// WHY two fields rather than a nullable licence: a row that exists but will
/// not decode must be distinguishable from one that was never written.
/// </summary>
/// <param name="Present">False only when no row was ever written here.</param>
/// <param name="Held">The held licence; null when no row was written, or when
/// a written row could not be decoded.</param>
[EditionFeature(Feature.MasterPcPairing)]
public readonly record struct MasterLicenceHolding(bool Present, HeldMasterLicence? Held)
{
    /// <summary>A written row whose body no longer decodes.</summary>
    public bool IsUnreadable => Present && Held is null;
}
