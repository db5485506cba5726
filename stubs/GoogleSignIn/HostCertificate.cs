// Stand-in for Google's sign-in: the self-signed certificate its loopback HTTPS listener presents.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace GoogleSignInStandIn;

/// <summary>
/// A fresh self-signed certificate for the Google host names TalroVia's sign-in calls, 127.0.0.1 and localhost,
/// made at each start. Its PEM is written out so a client can trust it (for example through <c>SSL_CERT_FILE</c>).
/// </summary>
public static class HostCertificate
{
    /// <summary>The consent page's, the token endpoint's and the key set's host names.</summary>
    public static readonly string[] GoogleHosts = ["accounts.google.com", "oauth2.googleapis.com", "www.googleapis.com"];

    /// <summary>Makes the certificate and writes its public PEM to <paramref name="pemPath"/>.</summary>
    public static X509Certificate2 Create(string pemPath)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=Google sign-in stand-in", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in GoogleHosts)
        {
            names.AddDnsName(host);
        }
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyCertSign, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(pemPath, made.ExportCertificatePem() + "\n");
        // Re-imported from PKCS#12 so the private key is one the TLS stack can use on every platform.
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    }
}
