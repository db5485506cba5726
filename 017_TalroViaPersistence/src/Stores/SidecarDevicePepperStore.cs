using System.Security.Cryptography;
using TalroVia.Application.Security;
using TalroVia.Core.Security;

namespace TalroVia.Persistence.Stores;

/// <summary>The device-pepper sidecar.</summary>
/// <remarks>
/// The pepper is the device's secret half of every at-rest hash. It lives in an
/// application-local file beside the datastore — the same place as the OS-machine key — and
/// <c>DevicePepperService</c> reads it once at start-up and never again.
/// <para>
/// First run generates one; every later run reads it back. The file is 32 raw bytes: the
/// <c>DevicePepper</c> value itself, no header, nothing else in it.
/// </para>
/// </remarks>
public sealed class SidecarDevicePepperStore : IDevicePepperStore
{
    private readonly string path;

    public SidecarDevicePepperStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        this.path = path;
    }

    public DevicePepper Read()
    {
        // An existing file is read back as is; nothing here checks its length, so any size rule is
        // whatever DevicePepper.FromBytes enforces.
        if (File.Exists(path))
        {
            return DevicePepper.FromBytes(File.ReadAllBytes(path));
        }

        var pepper = DevicePepper.Generate();
        var material = new byte[32];
        try
        {
            pepper.CopyTo(material);

            // The directory is application-local and excluded from sync by construction; create it if the
            // very first run happens before anything else has.
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            // Writing happens before the pepper is returned, so a run that fails to save throws
            // rather than handing out a pepper the next start would not reproduce.
            File.WriteAllBytes(path, material);
        }
        finally
        {
            // The buffer is wiped even when directory creation or the write throws, so the raw
            // bytes do not linger in memory.
            CryptographicOperations.ZeroMemory(material);
        }

        return pepper;
    }
}
