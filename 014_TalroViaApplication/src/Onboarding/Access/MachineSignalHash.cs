using System.Security.Cryptography;

using TalroVia.Domain.Licensing;

namespace TalroVia.Application.Onboarding.Access;

/// <summary>The <c>MachineSignals</c> hashing contract: how a machine signal becomes the 32 bytes that bind this install to a machine.</summary>
/// <remarks>
/// <para>The derivation is <c>SHA-256</c> over the UTF-8 bytes of the domain separator, the platform, the signal name and the normalised value, joined by NUL characters, where the platform is <c>windows</c>, <c>macos</c> or <c>linux</c>. <b>The constants below are a wire format</b> — changing one orphans every binding computed under it rather than migrating anything. That is why they are named here, and why nothing else in the client spells them.</para>
/// <para>Normalisation is trim then upper-case, nothing else. Where a machine reports nothing for a signal there are no bytes at all.</para>
/// <para>Nothing here reads the clock, a counter, or anything else that shifts between two runs, so the same inputs give the same bytes every time.</para>
/// </remarks>
public static class MachineSignalHash
{
	/// <summary>The name of the per-install software signal; the name goes into the hashed string, so per-install identities on one machine stay distinct.</summary>
	public const string InstallationId = "installation_id";

	/// <summary>The name of the machine's hardware signal.</summary>
	public const string HardwareId = "hardware_id";

	/// <summary>The name of the system disk's signal.</summary>
	public const string SystemDiskId = "system_disk_id";

	/// <summary>The domain separator. The <c>v1</c> is what lets it be changed later — a new constant, a new hash, old bindings keep hashing exactly as they did.</summary>
	private const string Domain = "brarivan-t3-v1";

	/// <summary>Hashes one signal, or returns null when the machine reported nothing for it.</summary>
	/// <param name="platform">The platform the signal was read on. Part of the hashed string, so the same serial on two operating systems is two identities.</param>
	/// <param name="signalName">One of the names above.</param>
	/// <param name="rawValue">The serial exactly as the machine reported it. Null, empty and all-whitespace all mean the machine reported nothing.</param>
	public static byte[]? Compute(AccessPlatform platform, string signalName, string? rawValue)
	{
		// A missing signal name is a caller error, not a machine that reported nothing, so it
		// throws rather than returning null.
		ArgumentException.ThrowIfNullOrEmpty(signalName);

		// Trim, then invariant upper-case, so " ab12cd " and "AB12CD" hash the same. An invariant
		// culture keeps the bytes independent of the machine's language.
		string? normalised = rawValue?.Trim().ToUpperInvariant();

		// An all-whitespace value trims to empty and lands here too, so "nothing reported" never
		// becomes the hash of an empty serial.
		if (string.IsNullOrEmpty(normalised))
		{
			return null;
		}

		// The order is part of the wire format: domain, platform, name, value. Swapping any two
		// gives different bytes for every existing binding.
		Span<string> parts = [Domain, WireName(platform), signalName, normalised];

		// The NUL joiner keeps the fields apart, so a name ending where a value begins cannot read
		// as a different pair. The result is always 32 bytes.
		return SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(string.Join('\0', parts)));
	}

	/// <summary>The hash as text, in the licence token transport's encoding.</summary>
	public static string ToWire(ReadOnlySpan<byte> hash) => LicenceTokenTransport.Encode(hash);

	/// <summary>The platform as the contract names it; a platform that is not one of the three is an error.</summary>
	public static string WireName(AccessPlatform platform) => platform switch
	{
		AccessPlatform.Windows => "windows",
		AccessPlatform.MacOs => "macos",
		AccessPlatform.Linux => "linux",
		_ => throw new ArgumentOutOfRangeException(nameof(platform), platform, "The contract names three platforms; a fourth is a new value by CR."),
	};
}
