/*
 * Builds a signed appcast on disk with a freshly generated Ed25519 key and runs one update check
 * from a local folder through download and installer handoff. The same key signs the installer
 * bytes, whose signature goes in the enclosure, and the appcast bytes, whose signature goes in a
 * detached file beside it. Hooks point the download at the local installer and capture the process
 * start instead of launching anything. Editing the appcast afterwards without re-signing must make
 * the next check untrusted.
 */
using System.Diagnostics;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Updates;
using TalroVia.Core.Editions;

namespace TalroVia.Application.Tests.Adapters;

public sealed class UpdateCheckTests
{
    /// <summary>
    /// Signs the bytes with the private key and returns the signature as Base64, the form this test
    /// puts in both the enclosure attribute and the detached file.
    /// </summary>
    private static string Sign(Ed25519PrivateKeyParameters key, byte[] data)
    {
        Ed25519Signer signer = new();
        signer.Init(true, key);
        signer.BlockUpdate(data, 0, data.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    [Fact]
    public async Task A_signed_appcast_offers_the_newer_release_whose_download_verifies_and_a_tampered_one_is_untrusted()
    {
        // A uniquely named temp folder keeps parallel runs apart; the finally block removes it.
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-update-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            Ed25519PrivateKeyParameters key = new(new SecureRandom());
            byte[] publicKey = key.GeneratePublicKey().GetEncoded();
            // The trusted key set holds only this key, under an id derived from its public bytes.
            UpdateSigningKeys keys = new([new UpdateSigningKey(UpdateSigningKey.DeriveId(publicKey), Convert.ToBase64String(publicKey))]);

            byte[] installer = Encoding.ASCII.GetBytes("MZ installer for 1.3.0");
            string installerFile = Path.Combine(folder, "setup-1.3.0.exe");
            await File.WriteAllBytesAsync(installerFile, installer);
            string appcast = Path.Combine(folder, "appcast.xml");
            // The enclosure length is the installer's byte count and its signature covers those
            // exact bytes.
            string xml = $"""
                <rss version="2.0" xmlns:sparkle="http://www.andymatuschak.org/xml-namespaces/sparkle">
                  <channel><item><description>Faster checkout</description>
                    <enclosure url="https://dl.vendor.example/basic/stable/TalroVia-1.3.0-setup.exe" length="{installer.Length}"
                      sparkle:version="1.3.0" sparkle:signature="{Sign(key, installer)}" />
                  </item></channel>
                </rss>
                """;
            await File.WriteAllTextAsync(appcast, xml);
            // The detached signature covers the exact UTF-8 bytes written, so any later change to
            // the file breaks it.
            await File.WriteAllTextAsync(appcast + NetSparkleUpdateCheck.SignatureFileExtension, Sign(key, Encoding.UTF8.GetBytes(xml)));

            ProcessStartInfo? started = null;
            // The running version is 1.2.0, so the 1.3.0 item counts as newer.
            NetSparkleUpdateCheck check = new(keys, "1.2.0", Path.Combine(folder, "staging"), new UpdateChannel(ProductEdition.Basic),
                appcastUrl: appcast, hooks: new UpdateClientHooks
                {
                    ResolveDownloadAddress = _ => new Uri(installerFile).AbsoluteUri,
                    StartProcess = info => { started = info; return new MemoryStream(); },
                });

            UpdateCheckReport report = await check.CheckAsync();
            Assert.Equal(UpdateCheckVerdict.UpdateAvailable, report.Verdict);
            Assert.Equal("1.3.0", report.Offer!.Version);

            UpdateDownload download = await check.DownloadAsync(report.Offer, null);
            Assert.Equal(UpdateDownloadVerdict.Downloaded, download.Verdict);
            // The downloaded file must match the installer byte for byte.
            Assert.Equal(installer, await File.ReadAllBytesAsync(download.Path!));
            Assert.Equal(UpdateHandoffVerdict.Started, check.StartInstaller(download, Path.Combine(folder, "install.log")).Verdict);
            // The captured start info shows the handoff launches the file that was downloaded.
            Assert.Equal(download.Path, started?.FileName);

            // Only the appcast text changes, not its detached signature, so the check must refuse
            // it even though 9.9.0 would be newer.
            await File.WriteAllTextAsync(appcast, xml.Replace("1.3.0", "9.9.0"));
            Assert.Equal(UpdateCheckVerdict.Untrusted, (await check.CheckAsync()).Verdict);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
