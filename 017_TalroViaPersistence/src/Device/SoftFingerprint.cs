using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace TalroVia.Persistence.Device;

/// <summary>
/// The soft fingerprint a device registers with: a SHA-256 over the machine facts that change
/// only when the hardware or the operating system does. It recognises the same machine again;
/// it proves nothing, which is what the device key pair is for.
/// </summary>
public static class SoftFingerprint
{
    /// <summary>The fingerprint of the machine <paramref name="facts"/> describe.</summary>
    public static byte[] Compute(IMachineFacts facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Memory is rounded to whole GiB, so the few megabytes a firmware update reserves do not
        // read as another machine.
        var memoryGib = (facts.TotalMemoryBytes + (1L << 29)) >> 30;
        var canonical = string.Join(
            '\n',
            "cpu=" + facts.ProcessorCount.ToString(CultureInfo.InvariantCulture),
            "mem_gib=" + memoryGib.ToString(CultureInfo.InvariantCulture),
            "os_major=" + facts.OperatingSystemMajorVersion.ToString(CultureInfo.InvariantCulture),
            "arch=" + facts.ProcessArchitecture);
        return SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
    }
}
