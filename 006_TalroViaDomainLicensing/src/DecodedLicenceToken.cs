namespace TalroVia.Domain.Licensing;

/// <summary>A parsable token: claims plus the exact bytes that the 64-byte signature protects.</summary>
public sealed record DecodedLicenceToken(LicenceTokenClaims Claims, byte[] Signature, byte[] SignedBytes, byte[] TokenBytes);
