using System.Diagnostics.CodeAnalysis;

namespace TalroVia.Core.Security;

/// <summary>
/// The cost at which a secret is turned into something that can be stored
/// instead of the secret itself.
/// </summary>
/// <remarks>
/// These accompany every stored verifier rather than being a constant baked
/// into the KDF adapter. A password and a card PIN have different entropy,
/// and their work factors are chosen from measured hardware limits rather than
/// assumed, so the parameters used matter exactly as much as the hash function.
/// The API stores one catalogue mapping, secret purpose, version, algorithm and
/// these parameters to the minimum acceptable; the client carries them so that
/// the offline pass costs the same work the server charged.
/// <para>
/// Any change to these values changes every derived verifier, so they are
/// versioned data rather than a setting on the KDF instance.
/// </para>
/// </remarks>
public readonly record struct Argon2idParameters(
	int MemoryKibibytes,
	int Iterations,
	int Parallelism)
{
	/// <summary>
	/// The point at which an Android 11 device is the constraint rather than
	/// the server. Derived once per secret and decision, never per query.
	/// </summary>
	public static Argon2idParameters Adr0020 { get; } = new(
		MemoryKibibytes: 48 * 1024,
		Iterations: 3,
		Parallelism: 1);

	/// <summary>
	/// Rejects parameters the adapter cannot satisfy, so a misconfigured policy
	/// fails when it is loaded rather than when somebody first tries to log in.
	/// </summary>
	public void Validate()
	{
		// Each of the three must be at least one; no upper bound is checked here, so a huge memory
		// cost passes validation.
		ArgumentOutOfRangeException.ThrowIfLessThan(MemoryKibibytes, 1);
		ArgumentOutOfRangeException.ThrowIfLessThan(Iterations, 1);
		ArgumentOutOfRangeException.ThrowIfLessThan(Parallelism, 1);
	}
}
