namespace TalroVia.Domain.Licensing;

/// <summary>Format failure raised while encoding or decoding a licence token.</summary>
public sealed class LicenceTokenCodecException(LicenceTokenDecodeError error)
    : Exception($"Licence token {error.ToString().ToLowerInvariant()}.")
{
    /// <summary>
    /// Callers should branch on this value, not on the message text derived from it.
    /// </summary>
    public LicenceTokenDecodeError Error { get; } = error;
}
