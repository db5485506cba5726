using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TalroVia.Application.Security;

namespace TalroVia.Persistence.Keyring;

/// <summary>
/// The device keyring: one random 32-byte key in the keyring folder (<c>device.key</c>) that
/// authenticates what this machine writes for itself. On Windows the key is sealed with DPAPI in
/// the machine scope, with per-install entropy kept beside it (<c>device.entropy</c>); elsewhere
/// there is no platform protector, the key is kept as plain bytes and the keyring says so
/// (<see cref="DeviceKeyProtection.None"/>), so callers that need a protected key treat it as absent.
/// </summary>
public sealed class DpapiDeviceKeyring : IDeviceKeyring
{
    private const string KeyFileName = "device.key";
    private const string EntropyFileName = "device.entropy";
    private const int KeyLength = 32;

    private readonly string keyringFolder;
    private readonly Lock gate = new();
    private byte[]? key;

    /// <summary>The keyring kept in <paramref name="keyringFolder"/>.</summary>
    public DpapiDeviceKeyring(string keyringFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyringFolder);
        this.keyringFolder = keyringFolder;
    }

    /// <inheritdoc />
    public DeviceKeyProtection Protection =>
        OperatingSystem.IsWindows() ? DeviceKeyProtection.DpapiMachineWithUserEntropy : DeviceKeyProtection.None;

    /// <inheritdoc />
    public bool PlatformCryptoProviderPresent => OperatingSystem.IsWindows();

    /// <inheritdoc />
    /// <exception cref="InvalidOperationException">The key file exists but cannot be unsealed.</exception>
    public void Mac(string purpose, ReadOnlySpan<byte> message, Span<byte> destination)
    {
        ArgumentException.ThrowIfNullOrEmpty(purpose);
        // The purpose is bound into the key, so a tag made for one purpose never verifies another.
        var purposeKey = HMACSHA256.HashData(Key(), System.Text.Encoding.UTF8.GetBytes(purpose));
        HMACSHA256.HashData(purposeKey, message, destination[..IDeviceKeyring.TagLength]);
    }

    private byte[] Key()
    {
        lock (gate)
        {
            return key ??= LoadOrCreate();
        }
    }

    private byte[] LoadOrCreate()
    {
        Directory.CreateDirectory(keyringFolder);
        var keyPath = Path.Combine(keyringFolder, KeyFileName);
        var entropy = OperatingSystem.IsWindows() ? LoadOrCreateEntropy() : [];
        if (File.Exists(keyPath))
        {
            var stored = File.ReadAllBytes(keyPath);
            var opened = OperatingSystem.IsWindows() ? Unprotect(stored, entropy) : stored;
            if (opened.Length != KeyLength)
            {
                throw new InvalidOperationException("The device key in the keyring is damaged.");
            }

            return opened;
        }

        var fresh = RandomNumberGenerator.GetBytes(KeyLength);
        var sealedKey = OperatingSystem.IsWindows() ? Protect(fresh, entropy) : fresh;
        var temporary = keyPath + ".tmp";
        File.WriteAllBytes(temporary, sealedKey);
        File.Move(temporary, keyPath, overwrite: false);
        return fresh;
    }

    private byte[] LoadOrCreateEntropy()
    {
        var path = Path.Combine(keyringFolder, EntropyFileName);
        if (File.Exists(path))
        {
            return File.ReadAllBytes(path);
        }

        var entropy = RandomNumberGenerator.GetBytes(16);
        File.WriteAllBytes(path, entropy);
        return entropy;
    }

    private static byte[] Protect(byte[] data, byte[] entropy) => Crypt(data, entropy, protect: true);

    private static byte[] Unprotect(byte[] data, byte[] entropy) => Crypt(data, entropy, protect: false);

    /// <summary>DPAPI through crypt32, machine scope, no UI.</summary>
    private static byte[] Crypt(byte[] data, byte[] entropy, bool protect)
    {
        const int UiForbidden = 0x1;
        const int LocalMachine = 0x4;
        var input = GCHandle.Alloc(data, GCHandleType.Pinned);
        var salt = GCHandle.Alloc(entropy, GCHandleType.Pinned);
        try
        {
            var inBlob = new DataBlob(data.Length, input.AddrOfPinnedObject());
            var saltBlob = new DataBlob(entropy.Length, salt.AddrOfPinnedObject());
            DataBlob outBlob;
            bool ok;
            if (protect)
            {
                ok = CryptProtectData(ref inBlob, null, ref saltBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden | LocalMachine, out outBlob);
            }
            else
            {
                ok = CryptUnprotectData(ref inBlob, IntPtr.Zero, ref saltBlob, IntPtr.Zero, IntPtr.Zero, UiForbidden, out outBlob);
            }

            if (!ok)
            {
                throw new InvalidOperationException(
                    "The device key could not be " + (protect ? "sealed" : "unsealed") + ".",
                    new Win32Exception(Marshal.GetLastWin32Error()));
            }

            try
            {
                var result = new byte[outBlob.Length];
                Marshal.Copy(outBlob.Data, result, 0, outBlob.Length);
                return result;
            }
            finally
            {
                LocalFree(outBlob.Data);
            }
        }
        finally
        {
            input.Free();
            salt.Free();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob(int length, IntPtr data)
    {
        public int Length = length;
        public IntPtr Data = data;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptProtectData(ref DataBlob dataIn, string? description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("crypt32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CryptUnprotectData(ref DataBlob dataIn, IntPtr description, ref DataBlob entropy,
        IntPtr reserved, IntPtr prompt, int flags, out DataBlob dataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr memory);
}
