using System.Buffers.Binary;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;

namespace TalroVia.Application.Sync;

/// <summary>
/// The nonce a coordinator sends to learn whether a second device has signed what it would sign.
/// </summary>
/// <remarks>
/// Sixty-four bytes: the branch, the asking device and a fresh nonce per ask.
/// </remarks>
[EditionFeature(Feature.SyncOrigin)]
public readonly record struct CoordinatorClaimChallenge(Guid BranchUid, Guid AskerDeviceUid, byte[] Nonce)
{
    /// <summary>The nonce's length.</summary>
    public const int NonceLength = 32;

    /// <summary>The full length when every field is fixed: two UUIDs and <see cref="NonceLength"/>.</summary>
    public const int Length = 2 * Uuid7Storage.Length + NonceLength;
}

/// <summary>
/// Encoding for the coordinator signature challenge/response.
/// </summary>
[EditionFeature(Feature.SyncOrigin)]
public static class CoordinatorClaim
{
    /// <summary>
    /// The label signed and verified, and changed when the payload changes.
    /// </summary>
    public static ReadOnlySpan<byte> Label => "talrovia.coordinator-claim.v1"u8;

    /// <summary>The message a device signs to answer a claim, and the message <see cref="Label"/> covers.</summary>
    /// <exception cref="ArgumentException"><paramref name="challenge"/>'s nonce is not 32 bytes.</exception>
    public static byte[] PayloadFor(CoordinatorClaimChallenge challenge)
    {
        // A default struct carries a null nonce, so it is refused before its length is read.
        ArgumentNullException.ThrowIfNull(challenge.Nonce);
        if (challenge.Nonce.Length != CoordinatorClaimChallenge.NonceLength)
        {
            throw new ArgumentException(
                FormattableString.Invariant(
                    $"A coordinator claim nonce is {CoordinatorClaimChallenge.NonceLength} bytes and this one is {challenge.Nonce.Length}. A short nonce repeats, and a repeated nonce makes a proof reusable for ever."),
                nameof(challenge));
        }

        // Label followed by the fixed 64-byte challenge. With a 16-byte storage form per UUID: 16
        // + 16 + 32 = 64.
        var payload = new byte[Label.Length + CoordinatorClaimChallenge.Length];
        var offset = 0;

        // The label comes first so a signature over this payload cannot be replayed as a signature
        // over another message type with the same fields.
        Label.CopyTo(payload.AsSpan(offset));
        offset += Label.Length;

        Uuid7Storage.WriteBytes(challenge.BranchUid, payload.AsSpan(offset, Uuid7Storage.Length));
        offset += Uuid7Storage.Length;

        Uuid7Storage.WriteBytes(challenge.AskerDeviceUid, payload.AsSpan(offset, Uuid7Storage.Length));
        offset += Uuid7Storage.Length;

        challenge.Nonce.CopyTo(payload.AsSpan(offset, CoordinatorClaimChallenge.NonceLength));

        return payload;
    }

    /// <summary>The form a challenge travels in - its fields, without <see cref="Label"/>, which is fixed in both ends.</summary>
    public static byte[] Encode(CoordinatorClaimChallenge challenge) =>
        PayloadFor(challenge)[Label.Length..];

    /// <summary>
    /// Decodes a challenge, refusing anything that is not exactly one.
    /// </summary>
    /// <remarks>
    /// Both UUIDs refuse the empty value rather than decoding it to one.
    /// </remarks>
    public static bool TryDecodeChallenge(ReadOnlySpan<byte> source, out CoordinatorClaimChallenge challenge)
    {
        challenge = default;
        // Only the exact length is accepted, so neither a truncated nor a padded challenge
        // decodes.
        if (source.Length != CoordinatorClaimChallenge.Length)
        {
            return false;
        }

        var branchUid = Uuid7Storage.FromBytes(source[..Uuid7Storage.Length]);
        var askerUid = Uuid7Storage.FromBytes(source.Slice(Uuid7Storage.Length, Uuid7Storage.Length));
        // An empty UUID is refused so a zeroed buffer never passes as a real branch or device.
        if (branchUid == Guid.Empty || askerUid == Guid.Empty)
        {
            return false;
        }

        // The remaining bytes are exactly NonceLength, given the length check above; they are
        // copied so the challenge owns its nonce.
        challenge = new CoordinatorClaimChallenge(
            branchUid,
            askerUid,
            source[(2 * Uuid7Storage.Length)..].ToArray());
        return true;
    }

    /// <summary>
    /// A proof, in the bounded form a frame body carries: the signature, length-prefixed.
    /// </summary>
    public static byte[] Encode(ReadOnlySpan<byte> signature)
    {
        // The 16-bit prefix caps a signature at 65535 bytes; the cast truncates anything longer.
        var payload = new byte[sizeof(ushort) + signature.Length];
        BinaryPrimitives.WriteUInt16BigEndian(payload, (ushort)signature.Length);
        signature.CopyTo(payload.AsSpan(sizeof(ushort)));
        return payload;
    }

    /// <summary>
    /// Decodes a proof, refusing one whose claimed length does not fit the bytes it rode in on.
    /// </summary>
    public static bool TryDecodeProof(ReadOnlySpan<byte> source, out byte[] signature)
    {
        signature = [];

        // Too short to hold even the length prefix.
        if (source.Length < sizeof(ushort))
        {
            return false;
        }

        var claimed = BinaryPrimitives.ReadUInt16BigEndian(source);
        // Exact match, not at-least: trailing bytes are refused as well as missing ones. For
        // example, prefix 64 needs exactly 66 bytes.
        if (source.Length != sizeof(ushort) + claimed)
        {
            return false;
        }

        // A zero-length proof decodes to an empty signature, which then has to fail verification
        // rather than decoding.
        signature = claimed == 0 ? [] : source[sizeof(ushort)..].ToArray();
        return true;
    }

    /// <summary>
    /// How many distinct devices proved the same coordinator.
    /// </summary>
    /// <param name="proved">Distinct devices whose signature verified.</param>
    /// <remarks>
    /// Zero proves nobody, so it is the absence of a claim.
    /// </remarks>
    public static CoordinatorClaimOutcome Decide(int proved) => proved switch
    {
        0 => CoordinatorClaimOutcome.NoCoordinatorReachable,
        1 => CoordinatorClaimOutcome.One,
        _ => CoordinatorClaimOutcome.Contested,
    };
}
