using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using static System.FormattableString;

namespace TalroVia.Core.Security;

/// <summary>
/// How anything that authenticates is reached.
/// </summary>
/// <remarks>
/// Every secret is derived by the same method and then split into two
/// independent values. The split is what allows a terminal to prove it knows a
/// credential without ever storing something that would let it sign in: the
/// half sent to the server is useless for signing in if a terminal is stolen,
/// and the half stored locally is useless to the server. The info strings keep
/// the two roles distinct cryptographically, so a value captured for one use
/// cannot be replayed for the other.
/// </remarks>
public static class CredentialDerivation
{
	/// <summary>Length of each derived half.</summary>
	public const int VerifierLength = 32;

	/// <summary>Length of a credential salt. RFC 9106's minimum.</summary>
	public const int SaltLength = 16;

	/// <summary>
	/// How the information string is built. Changing this value changes every
	/// verifier and every server authenticator, and nothing records which rule
	/// produced a given one, so it belongs with the design record rather than being
	/// revised alongside the code.
	/// </summary>
	public const int CurrentVersion = 1;

	/// <summary>
	/// The prefix is part of the HKDF input, so editing either string changes every derived value
	/// just as a CurrentVersion change would.
	/// </summary>
	private const string ServerAuthInfo = "talrovia/v1/server-auth";
	private const string OfflineVerifyInfo = "talrovia/v1/offline-verify";

	/// <summary>A salt that is stored beside the verifier and is harmless to expose.</summary>
	public static byte[] GenerateSalt()
	{
		// Sixteen random bytes; it is stored beside the verifier and must be kept, because the
		// same salt is needed to recompute it.
		var salt = new byte[SaltLength];
		RandomNumberGenerator.Fill(salt);
		return salt;
	}

	/// <summary>
	/// Derives the offline verifier, which is then peppered with the device
	/// pepper. This half never leaves the device and is never sent to the
	/// server.
	/// </summary>
	public static void DeriveOfflineVerifier(
		IMemoryHardKdf kdf,
		ReadOnlySpan<char> secret,
		ReadOnlySpan<byte> salt,
		Argon2idParameters parameters,
		Span<byte> destination)
	{
		// Both halves run the full Argon2id pass from the same secret and salt and differ only in
		// the info string given to HKDF.
		Derive(kdf, secret, salt, parameters, OfflineVerifyInfo, destination);
	}

	/// <summary>
	/// Derives the value a terminal sends with its identity challenge.
	/// The server stores only this, so even a full copy of its database does not
	/// yield a credential that can be presented.
	/// </summary>
	public static void DeriveServerAuthenticator(
		IMemoryHardKdf kdf,
		ReadOnlySpan<char> secret,
		ReadOnlySpan<byte> salt,
		Argon2idParameters parameters,
		Span<byte> destination)
	{
		Derive(kdf, secret, salt, parameters, ServerAuthInfo, destination);
	}

	private static void Derive(
		IMemoryHardKdf kdf,
		ReadOnlySpan<char> secret,
		ReadOnlySpan<byte> salt,
		Argon2idParameters parameters,
		string info,
		Span<byte> destination)
	{
		// Parameters are checked before any buffer is allocated, so a bad policy throws without
		// touching the secret.
		ArgumentNullException.ThrowIfNull(kdf);
		parameters.Validate();

		// The output length is fixed to the verifier width rather than taken
		// from the caller, so the verifier length cannot vary with which
		// half is being derived or where this was called from.
		if (destination.Length != VerifierLength)
		{
			throw new ArgumentException(
				Invariant($"A derived credential value is exactly {VerifierLength} bytes."),
				nameof(destination));
		}

		// A longer salt is accepted; only a shorter one is refused.
		if (salt.Length < SaltLength)
		{
			throw new ArgumentException(
				Invariant($"A credential salt is at least {SaltLength} bytes."),
				nameof(salt));
		}

		// The secret is copied into a separately sized array so the finally block can wipe exactly
		// those bytes.
		var secretBytes = new byte[Encoding.UTF8.GetByteCount(secret)];
		var hardened = new byte[VerifierLength];

		try
		{
			// UTF-8 fixes the byte form of the secret; encoding it any other way would produce
			// different verifiers for the same typed secret.
			Encoding.UTF8.GetBytes(secret, secretBytes);
			kdf.Derive(secretBytes, salt, parameters, hardened);

			// Expanding rather than truncating takes the Argon2id output further
			// and means the two halves are not bit-identical, which is the whole
			// point of having two independent uses.
			HKDF.Expand(
				HashAlgorithmName.SHA256,
				hardened,
				destination,
				Encoding.UTF8.GetBytes(info));
		}
		finally
		{
			// Both intermediates are wiped even when the KDF or HKDF throws; the caller's
			// destination is left as written.
			CryptographicOperations.ZeroMemory(hardened);
			CryptographicOperations.ZeroMemory(secretBytes);
		}
	}
}
