using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Security;

namespace TalroVia.Application.Network;

/// <summary>
///     The body of a branch credential sync, and of the request that asks
///     for one.
///     <para>
///         A pure codec over <see cref="BranchCredentialSet" /> — no socket, so the
///         leader and the client exercise the same bytes.  Verifiers travel as
///         their raw bytes, with the Argon2id parameters as plain integers
///         rather than as PHC strings.
///     </para>
///     <para>
///         The peppers are sent in the clear.  Each row names the pepper it was
///         verified under by that pepper's index in the set.
///     </para>
///     <para>
///         <c>Version 1.
///         1  version
///         16 branchUid              (UUIDv7)
///         1  pepper count
///         n × 32 peppers            (peppers are sent in the clear)
///         4  credential count
///         per credential:
///         16 userUid
///         1  method
///         8  version
///         4  verifier version
///         4  memory  (KiB)
///         4  iterations
///         4  parallelism
///         1  salt length
///         n  salt
///         32 verifier
///         1  must change            (0 or 1)
///         1  has expiry             (0 or 1)
///         8  expiry, UTC ms         (only when has expiry)
///         1  pepper index
///         </c>
///     </para>
/// </summary>
[EditionFeature(Feature.BranchConfiguration)]
public static class BranchCredentialWire
{
    /// <summary>Format version; unknown versions are refused rather than guessed at.</summary>
    public const byte Version = 1;

    /// <summary>
    ///     Enough peppers for a rotation in flight.
    /// </summary>
    public const int MaximumPeppers = 4;

    /// <summary>
    ///     The most credentials one reply may carry.  The bound exists to
    ///     refuse a length field that lies.
    /// </summary>
    public const int MaximumCredentials = 4096;

    /// <summary>A salt is at least sixteen octets and at most sixty-four.</summary>
    public const int MaximumSaltLength = 64;

    /// <summary>The largest encoded body, one MiB.</summary>
    public const int MaximumPayload = 1048576;

    /// <summary>The request payload: the 16-octet branch uid.</summary>
    public static byte[] EncodeRequest(Guid branchUid)
    {
        var payload = new byte[16];
        Uuid7Storage.WriteBytes(branchUid, payload);
        return payload;
    }

    /// <summary>Decodes a request payload into its branch uid.</summary>
    public static bool TryDecodeRequest(ReadOnlySpan<byte> source, out Guid branchUid)
    {
        branchUid = Guid.Empty;
        if (source.Length != 16) return false;

        branchUid = Uuid7Storage.FromBytes(source);
        return branchUid != Guid.Empty;
    }

    /// <summary>Encodes the set, throwing when it breaks a bound.</summary>
    public static byte[] Encode(BranchCredentialSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        // A set with no peppers could name no pepper for any row, so it is refused up front.
        ArgumentOutOfRangeException.ThrowIfZero(set.Peppers.Count, nameof(set));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(set.Peppers.Count, MaximumPeppers, nameof(set));
        ArgumentOutOfRangeException.ThrowIfGreaterThan(set.Credentials.Count, MaximumCredentials, nameof(set));

        using var ms = new MemoryStream();

        ms.WriteByte(Version);

        Span<byte> scratch = stackalloc byte[16];
        Uuid7Storage.WriteBytes(set.BranchUid, scratch);
        ms.Write(scratch);

        // The cast is exact because the count was bounded to four above.
        ms.WriteByte((byte)set.Peppers.Count);
        var octets = new byte[32];
        try
        {
            foreach (var pepper in set.Peppers)
            {
                pepper.CopyTo(octets);
                ms.Write(octets);
            }
        }
        finally
        {
            // A pepper is a secret: a heap copy left behind would be
            // recoverable from a memory dump.
            CryptographicOperations.ZeroMemory(octets);
        }

        WriteInt32(ms, set.Credentials.Count);
        foreach (var credential in set.Credentials)
        {
            // Each row carries its pepper as an index into the set, so a row whose pepper is not
            // in the set cannot be encoded.
            var index = IndexOf(set.Peppers, credential.PepperId);
            ArgumentOutOfRangeException.ThrowIfNegative(index, nameof(set));

            var salt = credential.Verifier.Salt;
            // The decoder refuses salts over sixty-four octets, and the length must fit in one
            // octet.
            ArgumentOutOfRangeException.ThrowIfGreaterThan(salt.Length, MaximumSaltLength, nameof(set));

            Uuid7Storage.WriteBytes(credential.UserUid, scratch);
            ms.Write(scratch);

            ms.WriteByte((byte)credential.Method);
            WriteInt64(ms, credential.Version);
            WriteInt32(ms, credential.Verifier.Version);
            WriteInt32(ms, credential.Verifier.Parameters.MemoryKibibytes);
            WriteInt32(ms, credential.Verifier.Parameters.Iterations);
            WriteInt32(ms, credential.Verifier.Parameters.Parallelism);
            ms.WriteByte((byte)salt.Length);
            ms.Write(salt);
            ms.Write(credential.Verifier.Value);
            ms.WriteByte(credential.MustChange ? (byte)1 : (byte)0);

            if (credential.ExpiresAtEffectiveUtc is { } expiry)
            {
                ms.WriteByte(1);
                WriteInt64(ms, expiry.ToUnixTimeMilliseconds());
            }
            else ms.WriteByte(0);

            // The index is below four here, so the cast is exact.
            ms.WriteByte((byte)index);
        }

        // The size is only known after writing, so the bound is checked last; for example, 4096
        // rows with 64-octet salts come to about 600 KiB, under the limit.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(ms.Length, MaximumPayload, nameof(set));
        return ms.ToArray();
    }

    /// <summary>
    ///     Decodes a set, refusing any structural fault rather than throwing —
    ///     the peer is a device that has not yet proved who it is.
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> source, out BranchCredentialSet? set)
    {
        set = null;
        // Eighteen octets is the shortest prefix that holds the version, the branch uid and the
        // pepper count; the credential count is checked separately once the peppers are read.
        if (source.Length < 1 + 16 + 1) return false;
        if (source[0] != Version) return false;

        var branchUid = Uuid7Storage.FromBytes(source.Slice(1, 16));
        var peperCount = source[17];
        var rest = source.Slice(18);

        // An empty branch uid is refused, as in the request decoder, and a pepper count outside
        // one to four is refused before it sizes the pepper array.
        if (branchUid == Guid.Empty || peperCount is < 1 or > MaximumPeppers) return false;
        // The count is at most four here, so the product is at most 128 and cannot overflow.
        if (rest.Length < peperCount * 32) return false;

        var peppers = new DevicePepper[peperCount];
        for (var i = 0; i < peperCount; i++)
            peppers[i] = DevicePepper.FromBytes(rest.Slice(i * 32, 32));

        rest = rest.Slice(peperCount * 32);

        if (!TryReadInt32(ref rest, out var count)) return false;
        // A negative or oversized count is refused before it sizes the list, so a lying length
        // field cannot force a large allocation.
        if (count < 0 || count > MaximumCredentials) return false;

        var credentials = new List<ReplicatedCredential>(count);
        for (var i = 0; i < count; i++)
        {
            // Any faulty row fails the whole set; no partial set is ever returned.
            if (!TryReadRow(ref rest, peppers, out var credential) || credential is null) return false;
            credentials.Add(credential);
        }

        // Trailing octets mean the body disagrees with its own counts, so the set is refused
        // instead of ignoring them.
        if (!rest.IsEmpty) return false;

        set = new BranchCredentialSet(branchUid, peppers, credentials);
        return true;
    }

    private static bool TryReadRow(ref ReadOnlySpan<byte> rest, DevicePepper[] peppers, out ReplicatedCredential? row)
    {
        row = null;

        // uid 16 + method 1 + version 8 + verifier version 4 + 3 x 4 + salt length 1
        const int fixedHead = 16 + 1 + 8 + 4 + 12 + 1;
        if (rest.Length < fixedHead) return false;

        var userUid = Uuid7Storage.FromBytes(rest.Slice(0, 16));
        var method = rest[16];
        var version = BinaryPrimitives.ReadInt64BigEndian(rest.Slice(17, 8));
        var verifierVersion = BinaryPrimitives.ReadInt32BigEndian(rest.Slice(25, 4));
        var memory = BinaryPrimitives.ReadInt32BigEndian(rest.Slice(29, 4));
        var iterations = BinaryPrimitives.ReadInt32BigEndian(rest.Slice(33, 4));
        var parallelism = BinaryPrimitives.ReadInt32BigEndian(rest.Slice(37, 4));
        var saltLength = rest[41];
        rest = rest.Slice(fixedHead);

        // Only methods 1 and 2 are accepted, and versions start at 1.
        if (userUid == Guid.Empty || method is not (1 or 2) || version < 1) return false;
        if (saltLength is < 16 or > MaximumSaltLength) return false;
        // Salt, 32-octet verifier and the two flag octets must all be present before any is
        // sliced; the optional expiry and the pepper index are checked later.
        if (rest.Length < saltLength + 32 + 2) return false;

        var salt = rest.Slice(0, saltLength);
        var verifierBytes = rest.Slice(saltLength, 32);
        rest = rest.Slice(saltLength + 32);

        var mustChange = rest[0];
        var hasExpiry = rest[1];
        rest = rest.Slice(2);

        // Flags are strictly 0 or 1, so each row has exactly one encoding.
        if (mustChange > 1 || hasExpiry > 1) return false;

        DateTimeOffset? expiry = null;
        if (hasExpiry == 1)
        {
            if (rest.Length < 8) return false;

            var milliseconds = BinaryPrimitives.ReadInt64BigEndian(rest.Slice(0, 8));
            rest = rest.Slice(8);

            // Out-of-range milliseconds would make FromUnixTimeMilliseconds throw; refusing them
            // here keeps decoding throw-free.
            if (milliseconds < DateTimeOffset.MinValue.ToUnixTimeMilliseconds()
                || milliseconds > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
                return false;

            expiry = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
        }

        // The index must name one of the peppers decoded for this set.
        if (rest.IsEmpty || rest[0] >= peppers.Length) return false;
        var pepper = peppers[rest[0]];
        rest = rest.Slice(1);

        // Restore and the constructors can reject values such as Argon2id parameters; their
        // ArgumentException becomes a refusal rather than escaping to the caller.
        try
        {
            var verifier = CredentialVerifier.Restore(verifierBytes, salt, verifierVersion,
                new Argon2idParameters(memory, iterations, parallelism));
            row = new ReplicatedCredential(userUid, (CredentialMethod)method, version, verifier,
                mustChange == 1, expiry, pepper.Identifier.ToArray());
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static int IndexOf(IReadOnlyList<DevicePepper> peppers, byte[] identifier)
    {
        for (var i = 0; i < peppers.Count; i++)
            if (peppers[i].IsNamedBy(identifier)) return i;

        return -1;
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, value);
        stream.Write(buffer);
    }

    private static void WriteInt64(Stream stream, long value)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(buffer, value);
        stream.Write(buffer);
    }

    /// <summary>
    /// Advances the span past the four octets only when they were all present; on failure it is
    /// left unchanged.
    /// </summary>
    private static bool TryReadInt32(scoped ref ReadOnlySpan<byte> source, out int value)
    {
        value = 0;
        if (source.Length < 4) return false;

        value = BinaryPrimitives.ReadInt32BigEndian(source.Slice(0, 4));
        source = source.Slice(4);
        return true;
    }
}
