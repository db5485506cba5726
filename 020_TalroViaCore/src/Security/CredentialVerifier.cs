using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using static System.FormattableString;

namespace TalroVia.Core.Security;

/// <summary>
/// A stored proof of a credential.
/// </summary>
/// <remarks>
/// <para>
/// This is what allows a shop to authorise a refund or remove a stock line
/// with no network, while ensuring that nothing recoverable from the device's
/// own storage is sufficient on its own: a backup of this database does not
/// contain the device pepper, and a backup of the pepper does not contain the
/// database. Destroying the pepper hardware-side makes every verifier it
/// peppered useless at once, which is how a device is retired.
/// </para>
/// </remarks>
public sealed class CredentialVerifier
{
	/// <summary>
	/// Both arrays are private copies, so a caller mutating its own span after Create or Restore
	/// cannot alter a stored verifier.
	/// </summary>
	private readonly byte[] verifier;
	private readonly byte[] salt;

	private CredentialVerifier(byte[] verifier, byte[] salt, int version, Argon2idParameters parameters)
	{
		this.verifier = verifier;
		this.salt = salt;
		Version = version;
		Parameters = parameters;
	}

	/// <summary>Which derivation rule produced this, so a later change cannot strand it.</summary>
	public int Version { get; }

	/// <summary>
	/// These are the cost the verifier was made with; Matches recomputes with them, never with the
	/// current default.
	/// </summary>
	public Argon2idParameters Parameters { get; }

	public ReadOnlySpan<byte> Value => verifier;

	public ReadOnlySpan<byte> Salt => salt;

	/// <summary>
	/// Derives a verifier from a credential in this device's context.
	/// </summary>
	public static CredentialVerifier Create(
		IMemoryHardKdf kdf,
		DevicePepper pepper,
		ReadOnlySpan<char> secret,
		Argon2idParameters parameters)
	{
		ArgumentNullException.ThrowIfNull(kdf);
		ArgumentNullException.ThrowIfNull(pepper);

		// A new random salt is drawn on every call, so two verifiers for the same secret never
		// compare equal; use the overload taking a salt when they must.
		var salt = CredentialDerivation.GenerateSalt();
		return Create(kdf, pepper, secret, salt, parameters);
	}

	/// <summary>
	/// Derives a verifier with a caller-supplied salt.
	/// </summary>
	/// <remarks>
	/// A stable salt per identity is what makes the derived credential
	/// comparable across sessions and devices.
	/// </remarks>
	public static CredentialVerifier Create(
		IMemoryHardKdf kdf,
		DevicePepper pepper,
		ReadOnlySpan<char> secret,
		ReadOnlySpan<byte> salt,
		Argon2idParameters parameters)
	{
		ArgumentNullException.ThrowIfNull(kdf);
		ArgumentNullException.ThrowIfNull(pepper);

		// The unpeppered value lives only here and is wiped; only the peppered result outlives the
		// call.
		var hardened = new byte[CredentialDerivation.VerifierLength];
		var peppered = new byte[CredentialDerivation.VerifierLength];

		try
		{
			CredentialDerivation.DeriveOfflineVerifier(kdf, secret, salt, parameters, hardened);
			pepper.Apply(hardened, peppered);
		}
		finally
		{
			CryptographicOperations.ZeroMemory(hardened);
		}

		// Always stamped with the current version, so a freshly created verifier passes the
		// version check in Matches.
		return new CredentialVerifier(peppered, salt.ToArray(), CredentialDerivation.CurrentVersion, parameters);
	}

	/// <summary>
	/// Derives the same stored credential for each supplied device pepper.
	/// </summary>
	public static IReadOnlyList<CredentialVerifier> CreateForEach(
		IMemoryHardKdf kdf,
		IReadOnlyList<DevicePepper> peppers,
		ReadOnlySpan<char> secret,
		ReadOnlySpan<byte> salt,
		Argon2idParameters parameters)
	{
		ArgumentNullException.ThrowIfNull(kdf);
		ArgumentNullException.ThrowIfNull(peppers);

		// The expensive Argon2id pass runs once and only the cheap HMAC runs per pepper, so
		// enrolling several devices costs one derivation.
		var hardened = new byte[CredentialDerivation.VerifierLength];
		var results = new List<CredentialVerifier>(peppers.Count);

		try
		{
			CredentialDerivation.DeriveOfflineVerifier(kdf, secret, salt, parameters, hardened);

			foreach (var pepper in peppers)
			{
				// Each verifier gets its own array, so results never share a buffer.
				var peppered = new byte[CredentialDerivation.VerifierLength];
				pepper.Apply(hardened, peppered);
				// Every result gets its own copy of the salt.
				results.Add(new CredentialVerifier(
					peppered,
					salt.ToArray(),
					CredentialDerivation.CurrentVersion,
					parameters));
			}
		}
		finally
		{
			// If a pepper throws part way, the results gathered so far are discarded along with
			// the wiped intermediate.
			CryptographicOperations.ZeroMemory(hardened);
		}

		return results;
	}

	/// <summary>
	/// Restores a verifier that was previously stored.
	/// </summary>
	public static CredentialVerifier Restore(
		ReadOnlySpan<byte> verifier,
		ReadOnlySpan<byte> salt,
		int version,
		Argon2idParameters parameters)
	{
		// Length rules are checked on restore as they are on create, so a truncated row fails here
		// rather than as a mismatch at sign-in.
		if (verifier.Length != CredentialDerivation.VerifierLength)
		{
			throw new ArgumentException(
				Invariant($"A stored verifier is exactly {CredentialDerivation.VerifierLength} bytes; the row holds {verifier.Length}."),
				nameof(verifier));
		}

		if (salt.Length < CredentialDerivation.SaltLength)
		{
			throw new ArgumentException(
				Invariant($"A stored salt is at least {CredentialDerivation.SaltLength} bytes; the row holds {salt.Length}."),
				nameof(salt));
		}

		// Versions below one are refused, but a version newer than this build is accepted here and
		// fails only when Matches is called.
		ArgumentOutOfRangeException.ThrowIfLessThan(version, 1);
		parameters.Validate();

		return new CredentialVerifier(verifier.ToArray(), salt.ToArray(), version, parameters);
	}

	/// <returns>
	/// False for a wrong secret and for a verifier peppered with a different
	/// device's key, which is the behaviour that ties authorisation to this
	/// particular install.
	/// </returns>
	public bool Matches(IMemoryHardKdf kdf, DevicePepper pepper, ReadOnlySpan<char> secret)
	{
		ArgumentNullException.ThrowIfNull(kdf);
		ArgumentNullException.ThrowIfNull(pepper);

		// A verifier written by a later rule is not merely wrong, it cannot be
		// recomputed here at all. Failing loudly is better than reporting a
		// wrong credential and locking somebody out of their own shop.
		if (Version != CredentialDerivation.CurrentVersion)
		{
			throw new NotSupportedException(
				Invariant($"Credential derivation version {Version} cannot be reproduced by this build, which writes version {CredentialDerivation.CurrentVersion}."));
		}

		// Recomputation uses the stored salt and parameters, so a change to the default cost does
		// not break existing verifiers.
		var recomputed = Create(kdf, pepper, secret, salt, Parameters);

		// A constant-time comparison, so response timing does not reveal how many leading bytes
		// matched.
		return CryptographicOperations.FixedTimeEquals(verifier, recomputed.verifier);
	}
}
