using System.Security.Cryptography;

namespace TalroVia.Domain.Licensing;

/// <summary>Activation-time validation plus one coherent design's binding formula.</summary>
public static class DeviceIdentity
{
    /// <summary>Validates the P-256 key and returns its canonical DER encoding.</summary>
    public static byte[] CanonicalSpki(ReadOnlySpan<byte> spki)
    {
        // Parse failures surface as CryptographicException, so callers catch one exception type
        // for every bad key.
        try
        {
            using var device = ECDsa.Create();
            device.ImportSubjectPublicKeyInfo(spki, out _);
            // Only the P-256 named curve is accepted; a valid key on any other curve is refused
            // here.
            if (device.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            { throw new CryptographicException("The device key is not P-256."); }
            var canonical = device.ExportSubjectPublicKeyInfo();
            // Re-exporting and comparing byte for byte rejects any other encoding of the same key,
            // so one device key always yields exactly one SPKI and one binding hash.
            if (!canonical.AsSpan().SequenceEqual(spki))
            { throw new CryptographicException("The public key is not canonical DER SPKI."); }
            return canonical;
        }
        catch (CryptographicException) { throw; }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        { throw new CryptographicException("The public key is not a valid P-256 SPKI.", ex); }
    }

    /// <summary>Returns the SHA-256 of one canonical P-256 SPKI.</summary>
    public static byte[] BindingFromSpki(ReadOnlySpan<byte> spki) =>
        SHA256.HashData(CanonicalSpki(spki));
}
