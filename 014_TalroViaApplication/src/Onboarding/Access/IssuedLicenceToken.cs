namespace TalroVia.Application.Onboarding.Access;

using TalroVia.Core.Editions;

/// <summary>The trial licence token the cloud signed, returned to the caller to carry to the machine. v1 has
/// NO refresh endpoint: the desktop installs whatever it receives.</summary>
/// <param name="Token">The signed token string (<c>base64url(payload).base64url(signature)</c>).</param>
/// <param name="TokenKeyId">The key id of the signing key — the verifier picks the key by it.</param>
/// <param name="TokenId">The token id — the revoke/disable targeting key and the renewal-linkage key.</param>
/// <param name="SchemaVersion">The default-INTERPRETATION selector the verifier branches on.</param>
/// <param name="Kind">Trial or Licence (always Trial from this endpoint).</param>
/// <param name="IssuedAtUtc">When it was signed.</param>
/// <param name="Edition">The edition the token was signed for.</param>
public sealed record IssuedLicenceToken(
    string Token,
    string TokenKeyId,
    Guid TokenId,
    int SchemaVersion,
    LicenceTokenKind Kind,
    DateTimeOffset IssuedAtUtc,
    ProductEdition? Edition);
