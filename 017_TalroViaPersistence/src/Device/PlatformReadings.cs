/*
 * Gathers this computer's platform, installation id, operating system, processor, memory and
 * maker/model once, in ForThisComputer, and holds them as immutable properties. The installation
 * id, processor model, maker and model come from system files only when the platform is Linux;
 * elsewhere they are empty strings. Memory is the total available to the garbage collector, not a
 * hardware query. FirstLine is internal so the machine-signal source can read the firmware product
 * uuid the same way, with the same empty-on-failure rule.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Persistence.Device;

/// <summary>
/// This computer's readings, taken once from the runtime and, on Linux, from the files the system
/// publishes them in (<c>/etc/machine-id</c>, <c>/proc/cpuinfo</c>, <c>/sys/class/dmi/id</c>). A
/// reading the machine does not offer is the empty string.
/// </summary>
public sealed class PlatformReadings : IPlatformReadings
{
    /// <summary>
    /// Private, so ForThisComputer is the only way to obtain readings.
    /// </summary>
    private PlatformReadings(AccessPlatform platform, string installationId, string osVersion, string processorModel,
        int processorCores, long installedMemoryBytes, string systemManufacturer, string systemModel)
    {
        Platform = platform;
        InstallationId = installationId;
        OsVersion = osVersion;
        ProcessorModel = processorModel;
        ProcessorCores = processorCores;
        InstalledMemoryBytes = installedMemoryBytes;
        SystemManufacturer = systemManufacturer;
        SystemModel = systemModel;
    }

    public AccessPlatform Platform { get; }

    public string InstallationId { get; }

    public string OsVersion { get; }

    public string ProcessorModel { get; }

    public int ProcessorCores { get; }

    public long InstalledMemoryBytes { get; }

    public string SystemManufacturer { get; }

    public string SystemModel { get; }

    /// <summary>Reads this computer.</summary>
    public static PlatformReadings ForThisComputer()
    {
        // Any platform that is neither Windows nor macOS is treated as Linux, so the Linux files
        // are tried there too and simply read as empty when absent.
        var platform = OperatingSystem.IsWindows() ? AccessPlatform.Windows
            : OperatingSystem.IsMacOS() ? AccessPlatform.MacOs
            : AccessPlatform.Linux;
        var linux = platform == AccessPlatform.Linux;
        return new PlatformReadings(
            platform,
            linux ? FirstLine("/etc/machine-id") : string.Empty,
            RuntimeInformation.OSDescription.Trim(),
            linux ? CpuModel() : string.Empty,
            Environment.ProcessorCount,
            GC.GetGCMemoryInfo().TotalAvailableMemoryBytes,
            linux ? FirstLine("/sys/class/dmi/id/sys_vendor") : string.Empty,
            linux ? FirstLine("/sys/class/dmi/id/product_name") : string.Empty);
    }

    /// <summary>The file's first line, trimmed; empty when it can't be read.</summary>
    internal static string FirstLine(string path)
    {
        try
        {
            // A missing file and an empty file both give the empty string; FirstOrDefault returns
            // null for a file with no lines, and that null is replaced before Trim.
            return File.Exists(path) ? (File.ReadLines(path).FirstOrDefault() ?? string.Empty).Trim() : string.Empty;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // Only I/O and permission failures are absorbed; any other exception propagates to
            // ForThisComputer's caller.
            return string.Empty;
        }
    }

    private static string CpuModel()
    {
        try
        {
            const string path = "/proc/cpuinfo";
            if (!File.Exists(path))
            {
                return string.Empty;
            }

            // Takes the first line starting with "model name", compared case-insensitively, which
            // on a multi-processor listing is the first processor's entry.
            var line = File.ReadLines(path).FirstOrDefault(text =>
                text.StartsWith("model name", true, CultureInfo.InvariantCulture));
            var colon = line?.IndexOf(':', StringComparison.Ordinal) ?? -1;
            // Everything after the first colon, trimmed; for example "model name\t: Example CPU
            // 3.0GHz" gives "Example CPU 3.0GHz". A matching line without a colon gives the empty
            // string.
            return line is null || colon < 0 ? string.Empty : line[(colon + 1)..].Trim();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return string.Empty;
        }
    }
}
