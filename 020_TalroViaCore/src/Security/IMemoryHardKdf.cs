namespace TalroVia.Core.Security;

/// <summary>
/// A memory-hard key derivation function — Argon2id — behind a seam, so Core names the work
/// without carrying the implementation.
/// </summary>
/// <remarks>
/// The cost travels with each call as <see cref="Argon2idParameters"/>, because it is stored with
/// every verifier rather than being a setting of the function.
/// </remarks>
public interface IMemoryHardKdf
{
	/// <summary>
	/// Derives <paramref name="destination"/>.Length bytes from <paramref name="secret"/> and
	/// <paramref name="salt"/> at the cost <paramref name="parameters"/> sets.
	/// </summary>
	void Derive(ReadOnlySpan<byte> secret, ReadOnlySpan<byte> salt,
				Argon2idParameters parameters, Span<byte> destination);
}
