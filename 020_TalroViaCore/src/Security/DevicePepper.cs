using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using static System.FormattableString;

namespace TalroVia.Core.Security;

/// <summary>
/// The secret that binds a device to a shop's own credentials, and the
/// identifier that says which device a session or grant belongs to.
/// </summary>
/// <remarks>
/// The pepper is what stops a stolen or copied device, or a device that has
/// been sold on, from working without its originating server. A copy of the
/// database file is not a copy of the device, because the pepper and its
/// destruction state live in platform secure storage rather than in that file.
/// Destroying the pepper invalidates every verifier peppered with it at once.
/// </remarks>
public sealed class DevicePepper
{
	/// <summary>
	/// Both the key and every peppered output are 32 bytes, the HMAC-SHA256 width, so the same
	/// constant checks each.
	/// </summary>
	public const int Length = 32;

	/// <summary>
	/// A fixed label distinct from the credential info strings, so the identifier is not the same
	/// value as any peppered verifier.
	/// </summary>
	private static readonly byte[] IdentifierInfo = "talrovia/v1/pepper-id"u8.ToArray();

	private readonly byte[] key;
	private readonly byte[] identifier;

	private DevicePepper(byte[] key)
	{
		this.key = key;
		// The first 16 of the 32 HMAC bytes; since the identifier comes from a one-way HMAC of the
		// key, showing it does not expose the key.
		identifier = HMACSHA256.HashData(key, IdentifierInfo)[..IdentifierLength];
	}

	/// <summary>Length of the device-visible identifier.</summary>
	/// <remarks>
	/// Long enough to name a device across every device a shop holds, and the
	/// same width it has wherever it appears on the wire.
	/// </remarks>
	public const int IdentifierLength = 16;

	/// <summary>
	/// Names this device without ever showing its pepper. Transmitted and
	/// stored in the clear, so the client recomputes it rather than carrying it
	/// from the site that stored it.
	/// </summary>
	public ReadOnlySpan<byte> Identifier => identifier;

	/// <summary>
	/// A candidate of the wrong length is refused before the constant-time compare, which would
	/// otherwise just return false.
	/// </summary>
	public bool IsNamedBy(ReadOnlySpan<byte> candidate) =>
		candidate.Length == IdentifierLength && CryptographicOperations.FixedTimeEquals(identifier, candidate);

	/// <summary>
	/// Reconstitutes the pepper this device holds from a copy of its material.
	/// </summary>
	public static DevicePepper FromBytes(ReadOnlySpan<byte> material)
	{
		if (material.Length != Length)
		{
			throw new ArgumentException(
				Invariant($"A device pepper is exactly {Length} bytes; {material.Length} were supplied."),
				nameof(material));
		}

		// The material is copied, so the caller may wipe its span after this returns.
		return new DevicePepper(material.ToArray());
	}

	/// <summary>
	/// Generates fresh pepper material, for the platform storage layer to
	/// persist. The storage layer owns hardware-backed protection; this method
	/// deliberately does not pretend to.
	/// </summary>
	public static DevicePepper Generate()
	{
		var material = new byte[Length];
		RandomNumberGenerator.Fill(material);

		// The array is handed over without a copy; this instance becomes its sole owner.
		return new DevicePepper(material);
	}

	public void Apply(ReadOnlySpan<byte> offlineVerifier, Span<byte> destination)
	{
		if (destination.Length != Length)
		{
			throw new ArgumentException(
				Invariant($"A peppered verifier is exactly {Length} bytes."),
				nameof(destination));
		}

		// HMAC of the offline verifier under the pepper key; the input length is not checked here,
		// only the output width.
		HMACSHA256.HashData(key, offlineVerifier, destination);
	}

	/// <summary>
	/// Writes the raw pepper for persistence into platform secure storage.
	/// This method does not persist anything and does not claim to.
	/// </summary>
	public void CopyTo(Span<byte> destination)
	{
		if (destination.Length != Length)
		{
			throw new ArgumentException(
				Invariant($"A device pepper is exactly {Length} bytes."),
				nameof(destination));
		}

		// This exposes the raw key; whatever receives it carries the whole strength of every
		// verifier this pepper made.
		key.CopyTo(destination);
	}
}
