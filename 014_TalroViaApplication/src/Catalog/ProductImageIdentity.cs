using System.Buffers.Binary;
using System.Security.Cryptography;

namespace TalroVia.Application.Catalog;

public static class ProductImageIdentity
{
	public const int MaximumBytes = 49152;
	public const int MaximumEdge = 512;
	public const int HashLength = 64;

	// Lower-case hex so a picture hashes the same on every build of this software.
	public static string Compute(ReadOnlySpan<byte> bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

	// Read the first 16 bytes of a hash as a big-endian UUID.
	public static Guid UidOf(string hash)
	{
		if (!IsHash(hash))
		{
			throw new ArgumentException("A picture hash is 64 lower-case hex characters.", nameof(hash));
		}
		// 32 hex characters are the first 16 bytes; bigEndian keeps the Guid's printed form in the
		// same byte order as the hash.
		return new Guid(Convert.FromHexString(hash.AsSpan(0, 32)), bigEndian: true);
	}

	// The first 8 bytes of a hash as a signed big-endian integer.
	public static long ManifestHashOf(string hash)
	{
		if (!IsHash(hash))
		{
			throw new ArgumentException("A picture hash is 64 lower-case hex characters.", nameof(hash));
		}
		// 16 hex characters give 8 bytes, so a hash beginning with "8" or higher yields a negative
		// value.
		return BinaryPrimitives.ReadInt64BigEndian(Convert.FromHexString(hash.AsSpan(0, 16)));
	}

	public static bool IsHash(string? value)
	{
		if (value is null || value.Length != HashLength)
		{
			return false;
		}
		foreach (var c in value)
		{
			// Upper-case hex is refused, so a hash only matches the exact string Compute returns.
			if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
			{
				return false;
			}
		}
		return true;
	}

	static ReadOnlySpan<byte> PngSignature => [137, 80, 78, 71, 13, 10, 26, 10];

	public static bool IsStorableMediaType(string? mediaType) =>
		string.Equals(mediaType, "image/png", StringComparison.Ordinal)
		|| string.Equals(mediaType, "image/jpeg", StringComparison.Ordinal);

	// What the signature says the bytes are. null for anything else.
	public static string? MediaTypeOf(ReadOnlySpan<byte> bytes)
	{
		// The slice happens only after the length check, so input shorter than the signature
		// returns null instead of throwing.
		if (bytes.Length >= PngSignature.Length && bytes[..PngSignature.Length].SequenceEqual(PngSignature))
		{
			return "image/png";
		}
		// A JPEG is known by its first three bytes alone; bytes shorter than three give null.
		return bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF
			? "image/jpeg"
			: null;
	}

	// Never a full digest.
	public static string ForAudit(string? hash) => string.IsNullOrEmpty(hash) ? "none" : hash[..Math.Min(12, hash.Length)];
}
