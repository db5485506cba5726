using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using TalroVia.Application.Sync;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Security;

/// <summary>
/// Resolves <em>who may hold coordinator authority</em> against a trust anchor
/// supplied as a DER X.509 certificate.
///
/// <para>The public key is derived from the certificate on each call and never
/// handed back to the caller; it is reached only through
/// <see cref="ICoordinatorClaimVerifier.Verifies"/>. Supplying no anchor leaves
/// <see cref="ICoordinatorClaimVerifier.Verifies"/> returning <c>false</c>.</para>
/// </summary>
[EditionFeature(Feature.MultiBranch)]
public sealed class BranchAuthorityClaimVerifier : ICoordinatorClaimVerifier
{
	private readonly Func<ECDsa?> anchor;

	/// <summary>The anchor from a supplier derivation — tests and composition.</summary>
	public BranchAuthorityClaimVerifier(Func<ECDsa?> anchor)
	{
		ArgumentNullException.ThrowIfNull(anchor);
		this.anchor = anchor;
	}

	/// <summary>
	/// The live key inside <paramref name="certificate"/> (DER X.509); holds no
	/// authority until <see cref="Verifies"/> is asked, which disposes it again.
	/// </summary>
	public static BranchAuthorityClaimVerifier Anchored(byte[] certificate)
	{
		return new BranchAuthorityClaimVerifier(() => Read(certificate));
	}

	/// <inheritdoc />
	public bool Verifies(ReadOnlySpan<byte> payload, ReadOnlySpan<byte> signature)
	{
		using ECDsa? key = anchor();
		return key is not null && signature.Length > 0 && key.VerifyData(payload.ToArray(), signature.ToArray(), HashAlgorithmName.SHA256);
	}

	private static ECDsa? Read(byte[] certificate)
	{
		if (certificate is null || certificate.Length == 0) {
			return null;
		}
		try {
			using X509Certificate2 cert = X509CertificateLoader.LoadCertificate(certificate);
			ECDsa key = ECDsa.Create();
			try {
				key.ImportSubjectPublicKeyInfo(cert.PublicKey.ExportSubjectPublicKeyInfo(), out _);
			}
			catch {
				key.Dispose();
				throw;
			}
			return key;
		}
		catch (CryptographicException) {
			return null;
		}
	}
}
