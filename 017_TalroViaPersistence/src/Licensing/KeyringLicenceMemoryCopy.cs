using TalroVia.Application.Licensing;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;

namespace TalroVia.Persistence.Licensing;

/// <summary>
/// The copy of the licence memory kept beside the device keyring, under the device key.
/// </summary>
/// <remarks>
/// Protected by the machine, which is the point: a folder copied to another machine opens
/// nothing there, so copying the folder is not how the memory travels. On a machine with
/// no user account the key is not there to protect with, and the copy is not authenticated.
/// </remarks>
[EditionFeature(Feature.Licensing)]
public sealed class KeyringLicenceMemoryCopy : ILicenceMemoryCopy
{
    /// <summary>Where the copy lives, beside the keyring file.</summary>
    public const string FileName = "licence.memory";
    
    private readonly string path;
    private readonly IDeviceKeyring keyring;
    
    public KeyringLicenceMemoryCopy(
        string keyringFolder,
        IDeviceKeyring keyring)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        this.keyring = keyring ?? throw new ArgumentNullException(nameof(keyring));
        path = Path.Combine(keyringFolder, FileName);
    }

    public string Name => "keyring";

    /// <summary>
    /// This is unauthenticated exactly when the envelope is written without a tag.
    /// </summary>
    public bool Authenticated => keyring.Protection !=
        DeviceKeyProtection.None;

    public LicenceMemoryCopyAnswer Read()
    {
        byte[] stored;
        try
        {
            // A missing file is unavailable, not forged, so a first run reads as empty.
            if (!File.Exists(path))
            {
                return new LicenceMemoryCopyAnswer(
                    LicenceMemoryCopyStatus.Absent, 
                    null);
            }

            stored = File.ReadAllBytes(path);
        }
        catch (IOException)
        {
            return new LicenceMemoryCopyAnswer(
                LicenceMemoryCopyStatus.Unreadable, 
                null);
        }
        catch (UnauthorizedAccessException)
        {
            return new LicenceMemoryCopyAnswer(
                LicenceMemoryCopyStatus.Unreadable, 
                null);
        }

        // An unreadable file is unavailable, while a file that opens wrongly is decided by the
        // envelope.
        var answer = LicenceMemoryEnvelope.Open(stored, keyring);
        
        // A copy this key cannot open is set aside, so it neither stands in the way of
        // the next write nor keeps being read as forged.
        if (answer.Status == LicenceMemoryCopyStatus.Unreadable && 
            keyring.Protection != DeviceKeyProtection.None)
        {
            SetAside();
        }

        return answer;
    }

    public bool Write(ReadOnlySpan<byte> body)
    {
        try
        {
            // The folder may not exist yet on a fresh install.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            
            // A temporary beside the file, written whole, and only then put in place,
            // so an interrupted write never leaves a half-written copy.
            var temporary = path + ".tmp";
            
            using (var stream = new FileStream(
                temporary, 
                FileMode.Create, 
                FileAccess.Write, 
                FileShare.None))
            {
                stream.Write(LicenceMemoryEnvelope.Seal(body, keyring));
                // The bytes reach the disk before the rename, so the renamed file is never empty
                // after a crash.
                stream.Flush(flushToDisk: true);
            }

            // The rename replaces any older copy in one step.
            File.Move(temporary, path, overwrite: true);
            return true;
        }
        catch (IOException)
        {
            // A failed write returns false rather than throwing, so one failing copy need not stop
            // the others.
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Moves an unreadable copy aside under a random suffix.</summary>
    private void SetAside()
    {
        try
        {
            // Four random bytes give eight hex characters, so copies set aside several times
            // rarely collide.
            var bytes = new byte[4];
            System.Security.Cryptography
                .RandomNumberGenerator.Fill(bytes);
            
            // Overwrite is off so an earlier rejected copy is kept; if the move fails the copy
            // stays where it is.
            File.Move(
                path, 
                path + ".rejected-" + Convert.ToHexString(bytes), 
                overwrite: false);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
