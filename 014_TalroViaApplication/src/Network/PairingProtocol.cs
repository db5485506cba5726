using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;

namespace TalroVia.Application.Network;

/// <summary>
///   The byte string both sides hash to prove they hold the same pairing code — factored out
///   so the server and the dialling client cannot drift apart on a detail whose whole purpose
///   is that neither end transmits.
/// </summary>
[EditionFeature(Feature.LocalNetwork)]
public static class PairingProtocol
{
    public const string Label = "talrovia/v1/pairing";

    public const int ProofLength = 32;

    /// <summary>HMAC-keyed by <see cref="PairingCode.Key" /> over length-prefixed fields, so no two (code, branch, device, key, certificate-hash) tuples can collide by moving bytes between adjacent fields.</summary>
    public static byte[] Proof(
        string code,
        Guid branchUid,
        Guid deviceUid,
        ReadOnlySpan<byte> devicePublicKey,
        ReadOnlySpan<byte> serverCertificateHash)
    {
        ArgumentNullException.ThrowIfNull(code);

        var key = PairingCode.Key(code);
        try
        {
            var label = Encoding.UTF8.GetBytes(Label);
            // Each of the five fields carries a four-byte big-endian length; the two sixteen-byte
            // blocks are the branch and device identifiers.
            var buffer = new byte[4 + label.Length + 4 + 16 + 4 + 16 + 4 + devicePublicKey.Length + 4 + serverCertificateHash.Length];
            var offset = 0;

            offset += WriteBlock(buffer.AsSpan(offset), label);

            Span<byte> uid = stackalloc byte[16];
            // Both identifiers pass through Uuid7Storage so each end writes the same sixteen-byte
            // layout.
            Uuid7Storage.WriteBytes(branchUid, uid);
            offset += WriteBlock(buffer.AsSpan(offset), uid);
            Uuid7Storage.WriteBytes(deviceUid, uid);
            offset += WriteBlock(buffer.AsSpan(offset), uid);

            offset += WriteBlock(buffer.AsSpan(offset), devicePublicKey);
            // The offset is not advanced after the last block because the buffer was sized to end
            // exactly here.
            WriteBlock(buffer.AsSpan(offset), serverCertificateHash);

            return HMACSHA256.HashData(key, buffer);
        }
        finally
        {
            // The derived HMAC key is wiped even when buffer writing throws.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static bool ProofMatches(ReadOnlySpan<byte> presented, ReadOnlySpan<byte> expected)
        => presented.Length == expected.Length && CryptographicOperations.FixedTimeEquals(presented, expected);

    private static int WriteBlock(Span<byte> destination, ReadOnlySpan<byte> value)
    {
        BinaryPrimitives.WriteInt32BigEndian(destination, value.Length);
        value.CopyTo(destination[4..]);
        return 4 + value.Length;
    }
}
