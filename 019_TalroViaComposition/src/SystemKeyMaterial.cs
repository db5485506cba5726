using System.Security.Cryptography;
using TalroVia.Application.Printing;

namespace TalroVia.Composition;

/// <summary>
/// Key material from the operating system's cryptographic generator, for the sign-in's PKCE
/// verifier and the branch secrets.
/// </summary>
public sealed class SystemKeyMaterial : IKeyMaterialSource
{
    /// <inheritdoc />
    public void Fill(Span<byte> destination) => RandomNumberGenerator.Fill(destination);
}
