using System.Security.Cryptography;
using System.Text;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Network;

[EditionFeature(Feature.BranchNetwork)]
public sealed record PairingSessionRecord(
    Guid Uid,
    Guid BranchUid,
    byte[] Salt,
    byte[] Digest,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    PairingState State,
    int Attempts,
    Guid? ClaimedByDeviceUid);

[EditionFeature(Feature.BranchNetwork)]
public sealed record PairingOffer(Guid SessionUid, string Code, DateTimeOffset ExpiresAtUtc);

[EditionFeature(Feature.BranchNetwork)]
public readonly record struct PairingOutcome(PairingVerdict Verdict, PairingGrant? Grant);

[EditionFeature(Feature.BranchNetwork)]
public static class PairingStateMachine
{
    public static PairingVerdict Evaluate(
        PairingSessionRecord session,
        Guid claimedBranchUid,
        DateTimeOffset now,
        ReadOnlySpan<byte> presentedProof,
        ReadOnlySpan<byte> expectedProof)
    {
        ArgumentNullException.ThrowIfNull(session);
        if (session.BranchUid != claimedBranchUid)
            return PairingVerdict.RefusedNotOffered;
        // A claimed session answers "not offered" rather than naming its state, so a second till
        // learns nothing about the first. An expired one says so.
        if (session.State is PairingState.Claimed or PairingState.Expired)
        {
            return session.State == PairingState.Expired
                ? PairingVerdict.RefusedExpired : PairingVerdict.RefusedNotOffered;
        }
        // This check comes before the clock and the proof. Once five wrong codes have been
        // counted, even the right code is refused, and the count stops rising.
        if (session.State == PairingState.Closed || session.Attempts >= 5)
            return PairingVerdict.RefusedTooManyAttempts;
        // Expiry is tested only after the state checks. A session already marked Closed keeps
        // reporting too many attempts, even after its time has run out.
        if (now >= session.ExpiresAtUtc)
            return PairingVerdict.RefusedExpired;
        // The proof is compared last, so only a live, offered, unexhausted session can yield
        // RefusedCodeWrong. That is the only verdict that adds to Attempts.
        if (!PairingProtocol.ProofMatches(presentedProof, expectedProof))
            return PairingVerdict.RefusedCodeWrong;
        return PairingVerdict.Granted;
    }

    public static PairingSessionRecord Advance(
        PairingSessionRecord session,
        PairingVerdict verdict,
        Guid? deviceUid)
    {
        ArgumentNullException.ThrowIfNull(session);
        // The caller must store the returned record. Records are immutable, so the session passed
        // in is left unchanged.
        return verdict switch
        {
            PairingVerdict.Granted => session with
            {
                State = PairingState.Claimed, ClaimedByDeviceUid = deviceUid,
            },
            PairingVerdict.RefusedCodeWrong => session with
            {
                Attempts = session.Attempts + 1,
                State = session.Attempts + 1 >= 5
                    ? PairingState.Closed : session.State,
            },
            PairingVerdict.RefusedExpired => session with
            {
                State = PairingState.Expired,
            },
            _ => session,
        };
    }
}

[EditionFeature(Feature.BranchNetwork)]
public static class PairingWire
{
    public const int HeaderLength = 5;
    public const int MaximumPayload = 16 * 1024;

    /// <summary>Octet of the claim that asks the seller's master for a licence (#0329).</summary>
    public const byte ClaimAsksForMasterLicence = 1;

    public static void WriteHeader(Span<byte> destination, PairingMessageKind kind, int payloadLength) =>
        BranchFrame.WriteHeader(destination, (byte)kind, payloadLength, MaximumPayload);

    public static bool TryReadHeader(ReadOnlySpan<byte> source, out PairingMessageKind kind, out int payloadLength)
    {
        kind = default;
        payloadLength = 0;
        if (!BranchFrame.TryReadHeader(source, MaximumPayload, out var raw, out var length))
            return false;
        // A value outside this enumeration is not a pairing message: refusing it keeps a peer
        // that sent a record for another channel from being mistaken for one.
        if (raw is < 1 or > 3)
            return false;
        kind = (PairingMessageKind)raw;
        payloadLength = length;
        return true;
    }

    public static byte[] Encode(PairingClaim claim)
    {
        ArgumentNullException.ThrowIfNull(claim);
        var name = Encoding.UTF8.GetBytes(claim.DeviceName ?? string.Empty);
        // For a name of 4 UTF-8 bytes, a 65-byte key and a 32-byte proof, the payload is 32 + 8 +
        // 65 + 4 + 32 + 4 = 145 bytes. It is 146 when the flag octet is present.
        var payload = new byte[32 + 4 + name.Length + 4 + claim.DevicePublicKey.Length
            + 4 + claim.Proof.Length + (claim.RequestsMasterLicence ? 1 : 0)];
        Core.Identity.Uuid7Storage.WriteBytes(claim.BranchUid, payload.AsSpan(0, 16));
        Core.Identity.Uuid7Storage.WriteBytes(claim.DeviceUid, payload.AsSpan(16, 16));
        var offset = 32;
        offset += WriteBlock(payload.AsSpan(offset), name);
        offset += WriteBlock(payload.AsSpan(offset), claim.DevicePublicKey);
        offset += WriteBlock(payload.AsSpan(offset), claim.Proof);
        // The flag is written only when true. A claim that does not ask for a licence ends after
        // the proof block.
        if (claim.RequestsMasterLicence)
            payload[offset] = ClaimAsksForMasterLicence;
        return payload;
    }

    /// <summary>Version octet of the relayed licence entry (#0329).</summary>
    public const byte MasterLicenceRelayVersion = 1;

    /// <summary>Encodes the master's signed licence entry onto the branch wire.</summary>
    public static byte[] EncodeRelay(MasterLicenceRelay relay)
    {
        ArgumentNullException.ThrowIfNull(relay);
        ArgumentNullException.ThrowIfNull(relay.Token);
        ArgumentOutOfRangeException.ThrowIfZero(relay.Token.Length);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(relay.Token.Length, 4096);
        ArgumentOutOfRangeException.ThrowIfNegative(relay.RevocationEpoch);

        // The layout is version(1), state(1), business uid(16), epoch(8), then the token block (4
        // + n). A 100-byte token gives 130 bytes.
        var payload = new byte[1 + 1 + 16 + 8 + 4 + relay.Token.Length];
        payload[0] = MasterLicenceRelayVersion;
        // 1 means in force and 2 means not. Zero is left out, so an all-zero buffer does not read
        // as a relay.
        payload[1] = (byte)(relay.InForce ? 1 : 2);
        Core.Identity.Uuid7Storage.WriteBytes(relay.BusinessUid, payload.AsSpan(2, 16));
        System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(payload.AsSpan(18, 8), relay.RevocationEpoch);
        WriteBlock(payload.AsSpan(26), relay.Token);
        return payload;
    }

    /// <summary>
    /// Decodes one relay from the front of <paramref name="source"/> and drops it from there, for
    /// the grant's trailing section. False when the bytes are not a relay at all.
    /// </summary>
    public static bool TryReadRelay(ref ReadOnlySpan<byte> source, out MasterLicenceRelay? relay)
    {
        relay = null;
        // The 26 bytes are the fixed part. The token block's own length prefix is checked by
        // TryReadBlock.
        if (source.Length < 26 || source[0] != MasterLicenceRelayVersion
            || (source[1] != 1 && source[1] != 2))
            return false;
        var inForce = source[1] == 1;
        var business = Core.Identity.Uuid7Storage.FromBytes(source.Slice(2, 16));
        var epoch = System.Buffers.Binary.BinaryPrimitives.ReadInt64BigEndian(source.Slice(18, 8));
        var rest = source[26..];
        if (!TryReadBlock(ref rest, out var token) || token.Length == 0
            || token.Length > 4096 || business == Guid.Empty || epoch < 0)
        {
            return false;
        }
        relay = new MasterLicenceRelay(business, token.ToArray(), inForce, epoch);
        // The caller's span moves past the relay only on success. On false it is left where it
        // was.
        source = rest;
        return true;
    }

    public static bool TryDecodeClaim(ReadOnlySpan<byte> source, out PairingClaim? claim)
    {
        claim = null;
        // At least both uids; anything shorter is incomplete.
        if (source.Length < 32)
            return false;
        var branch = Core.Identity.Uuid7Storage.FromBytes(source[..16]);
        var device = Core.Identity.Uuid7Storage.FromBytes(source.Slice(16, 16));
        var rest = source[32..];
        // Each block is a 4-byte big-endian length followed by that many bytes, read in the order
        // the encoder wrote them.
        if (!TryReadBlock(ref rest, out var name)
            || !TryReadBlock(ref rest, out var publicKey)
            || !TryReadBlock(ref rest, out var proof))
        {
            return false;
        }
        // An absent octet (a claim from before it existed) means no.
        var asksForMasterLicence = false;
        if (rest.Length != 0)
        {
            // Any trailing bytes other than the single flag octet make the claim invalid, rather
            // than being ignored.
            if (rest.Length != 1 || rest[0] != ClaimAsksForMasterLicence)
                return false;
            asksForMasterLicence = true;
        }
        // The proof must be exactly 32 bytes. The key must be 1 to 256 bytes. The name may be
        // empty.
        if (proof.Length != 32 || publicKey.Length == 0
            || publicKey.Length > 256)
            return false;
        string text;
        try
        {
            // A strict decoder rejects malformed sequences instead of turning them into U+FFFD,
            // so a claim that does not decode is refused rather than stored under a different name.
            text = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(name);
        }
        catch (DecoderFallbackException)
        {
            return false;
        }
        claim = new PairingClaim(branch, device, text, publicKey.ToArray(), proof.ToArray(),
            asksForMasterLicence);
        return true;
    }

    public static byte[] Encode(PairingGrant grant)
    {
        ArgumentNullException.ThrowIfNull(grant);
        // A grant a branch wrote before the pair first met the seller carried no salt; an empty
        // block round-trips that exactly, where a two-shape encoding would not.
        var pinSalt = grant.PinSalt ?? Array.Empty<byte>();
        var receiptKeys = grant.ReceiptQrKeys ?? Array.Empty<BranchReceiptKey>();
        var size = 16 + 4 + 4 + grant.AuthorityCertificate.Length + 4 + grant.DeviceCertificate.Length
            + 4 + pinSalt.Length + 4;
        foreach (var key in receiptKeys)
            size += 16 + 4 + 1 + 4 + key.Material.Length;
        // #0329: the branch's master relay is the last, conditional section. A grant whose branch
        // holds no licence ends where the receipt keys end, exactly as a branch written before the
        // section existed would have written it; the absence is what the reader is told.
        var masterLicence = grant.MasterLicence;
        var masterBytes = masterLicence is not null ? EncodeRelay(masterLicence) : Array.Empty<byte>();
        size += masterBytes.Length;
        var payload = new byte[size];
        Core.Identity.Uuid7Storage.WriteBytes(grant.BranchUid, payload.AsSpan(0, 16));
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(16, 4), grant.Ordinal);
        var offset = 20;
        offset += WriteBlock(payload.AsSpan(offset), grant.AuthorityCertificate);
        offset += WriteBlock(payload.AsSpan(offset), grant.DeviceCertificate);
        offset += WriteBlock(payload.AsSpan(offset), pinSalt);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(offset, 4), receiptKeys.Count);
        offset += 4;
        foreach (var key in receiptKeys)
        {
            Core.Identity.Uuid7Storage.WriteBytes(key.Uid, payload.AsSpan(offset, 16));
            offset += 16;
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(payload.AsSpan(offset, 4), key.Generation);
            offset += 4;
            payload[offset] = (byte)(key.IsCurrent ? 1 : 0);
            offset += 1;
            offset += WriteBlock(payload.AsSpan(offset), key.Material);
        }
        // An empty relay copies nothing, so the grant ends exactly after the last key.
        masterBytes.CopyTo(payload.AsSpan(offset));
        return payload;
    }

    public static bool TryDecodeGrant(ReadOnlySpan<byte> source, out PairingGrant? grant)
    {
        grant = null;
        // A grant from before receipt keys existed ends after the seller certificate; one written
        // by a branch whose owner has no receipts yet carries no keys. Both decode.
        if (source.Length < 20)
            return false;
        var branch = Core.Identity.Uuid7Storage.FromBytes(source[..16]);
        var ordinal = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(source.Slice(16, 4));
        var rest = source[20..];
        if (!TryReadBlock(ref rest, out var authority) || !TryReadBlock(ref rest, out var device))
            return false;
        // The ordinal starts at 1. Empty certificates are refused.
        if (ordinal < 1 || authority.Length == 0 || device.Length == 0)
            return false;
        // A grant written before keys existed, or before the salt existed, ends where the certificate
        // does; these are the two absences a branch may legitimately write.
        if (rest.Length == 0)
        {
            grant = new PairingGrant(branch, ordinal, authority.ToArray(), device.ToArray(), null, null, null);
            return true;
        }
        // Once anything follows the certificates, the salt block and the key count are both
        // required.
        if (!TryReadBlock(ref rest, out var pinSalt) || rest.Length < 4)
            return false;
        var count = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(rest[..4]);
        rest = rest[4..];
        // The count is capped at 64 before it sizes the list, so a hostile count cannot force a
        // large allocation.
        if (count is < 0 or > 64)
            return false;
        var keys = new List<BranchReceiptKey>(count);
        for (var i = 0; i < count; i++)
        {
            // Each entry: uid(16) + generation(4) + current(1) + material block(4 + n).
            if (rest.Length < 16 + 4 + 1)
                return false;
            var uid = Core.Identity.Uuid7Storage.FromBytes(rest[..16]);
            var generation = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(rest.Slice(16, 4));
            var flag = rest[20];
            rest = rest[21..];
            if (!TryReadBlock(ref rest, out var material))
                return false;
            // Only 0 and 1 are accepted as the current flag.
            if (generation < 1 || flag > 1 || material.Length != 32)
                return false;
            keys.Add(new BranchReceiptKey(uid, generation, material.ToArray(), flag == 1));
        }
        MasterLicenceRelay? masterLicence = null;
        if (rest.Length != 0)
        {
            // Whatever follows the keys must be exactly one relay, with nothing left after it.
            if (!TryReadRelay(ref rest, out masterLicence) || rest.Length != 0)
                return false;
        }
        grant = new PairingGrant(branch, ordinal, authority.ToArray(), device.ToArray(),
            pinSalt.ToArray(), keys, masterLicence);
        return true;
    }

    public static byte[] Encode(PairingVerdict verdict) => new[] { (byte)verdict };

    public static bool TryDecodeRefusal(ReadOnlySpan<byte> source, out PairingVerdict verdict)
    {
        verdict = default;
        // The byte must map to a defined verdict. A payload of any other length is refused.
        if (source.Length != 1 || !Enum.IsDefined((PairingVerdict)source[0]))
            return false;
        verdict = (PairingVerdict)source[0];
        return true;
    }

    private static int WriteBlock(Span<byte> destination, ReadOnlySpan<byte> value)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(destination, value.Length);
        value.CopyTo(destination[4..]);
        return 4 + value.Length;
    }

    private static bool TryReadBlock(ref ReadOnlySpan<byte> source, out ReadOnlySpan<byte> value)
    {
        value = default;
        if (source.Length < 4)
            return false;
        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(source);
        // The length is compared against source.Length - 4 rather than 4 + length, so a length
        // near int.MaxValue cannot overflow the sum.
        if (length < 0 || length > source.Length - 4)
            return false;
        value = source.Slice(4, length);
        // Source moves past the block only on success.
        source = source[(4 + length)..];
        return true;
    }
}
