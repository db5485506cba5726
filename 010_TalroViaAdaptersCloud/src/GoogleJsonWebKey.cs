namespace TalroVia.Adapters.Cloud;

/// <summary>One published signing key: its name, type, algorithm and, for RSA, the base64url modulus and exponent.</summary>
public sealed record GoogleJsonWebKey(string KeyId, string? KeyType, string? Algorithm, string? Modulus, string? Exponent);
