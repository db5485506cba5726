using System.IO;
using System.Security.Cryptography;
using TalroVia.Application.Security;

namespace TalroVia.Persistence.Keyring;

/// <summary>
/// A keyring file whose body is followed by the device keyring's tag over it, so a file copied
/// from another machine or edited in place reads as unreadable rather than as this device's own.
/// Written to a temporary file and moved into place.
/// </summary>
internal static class KeyringFile
{
    /// <summary>Writes <paramref name="body"/> and its tag under <paramref name="purpose"/>.</summary>
    internal static void Write(string path, string purpose, ReadOnlySpan<byte> body, IDeviceKeyring keyring)
    {
        var sealedBody = new byte[body.Length + IDeviceKeyring.TagLength];
        body.CopyTo(sealedBody);
        keyring.Mac(purpose, body, sealedBody.AsSpan(body.Length));
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var temporary = path + ".tmp";
        File.WriteAllBytes(temporary, sealedBody);
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// The body when the file exists and its tag verifies; <see cref="DeviceKeyProbe.Absent"/> with
    /// no file; <see cref="DeviceKeyProbe.Unreadable"/> when it cannot be read or does not verify.
    /// </summary>
    internal static (DeviceKeyProbe Probe, byte[]? Body) Read(string path, string purpose, IDeviceKeyring keyring)
    {
        byte[] stored;
        try
        {
            if (!File.Exists(path))
            {
                return (DeviceKeyProbe.Absent, null);
            }

            stored = File.ReadAllBytes(path);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return (DeviceKeyProbe.Unreadable, null);
        }

        if (stored.Length <= IDeviceKeyring.TagLength)
        {
            return (DeviceKeyProbe.Unreadable, null);
        }

        var body = stored.AsSpan(0, stored.Length - IDeviceKeyring.TagLength);
        Span<byte> expected = stackalloc byte[IDeviceKeyring.TagLength];
        try
        {
            keyring.Mac(purpose, body, expected);
        }
        catch (InvalidOperationException)
        {
            return (DeviceKeyProbe.Unreadable, null);
        }

        return CryptographicOperations.FixedTimeEquals(expected, stored.AsSpan(body.Length))
            ? (DeviceKeyProbe.Readable, body.ToArray())
            : (DeviceKeyProbe.Unreadable, null);
    }
}
