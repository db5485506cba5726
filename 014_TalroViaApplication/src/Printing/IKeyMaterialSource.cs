namespace TalroVia.Application.Printing;

/// <summary>
/// Where receipt-signing key material comes from.
/// <para>
/// Injected rather than read from the operating system, so the key stays testable:
/// the real source draws on the operating system's own generator and lives in System.Security. A
/// cryptographic random number generator is part of the platform, not a service answered over the network; nothing here
/// declares an allow-listed hostname and nothing sends a byte.
/// </para>
/// </summary>
public interface IKeyMaterialSource
{
    /// <summary>Fills <paramref name="destination"/> with random bytes.</summary>
    void Fill(Span<byte> destination);
}
