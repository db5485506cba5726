using System.IO;
using TalroVia.Application.Onboarding.Access;

namespace TalroVia.Persistence.Device;

/// <summary>
/// This computer's machine signals, hashed by the <see cref="MachineSignalHash"/> contract: the
/// installation id from the readings, the hardware's own id and the system disk's id. On Linux the
/// hardware id is the firmware's product uuid and the disk id the uuid of the filesystem the system
/// runs from; a signal the machine does not offer (or lets this user read) is sent as none.
/// </summary>
public sealed class PlatformMachineSignalSource : IMachineSignalSource
{
    private readonly IPlatformReadings readings;

    public PlatformMachineSignalSource(IPlatformReadings readings) =>
        this.readings = readings ?? throw new ArgumentNullException(nameof(readings));

    public MachineSignalHashes Read()
    {
        var linux = readings.Platform == AccessPlatform.Linux;
        return new MachineSignalHashes(
            readings.Platform,
            Hash(MachineSignalHash.InstallationId, readings.InstallationId),
            Hash(MachineSignalHash.HardwareId, linux ? PlatformReadings.FirstLine("/sys/class/dmi/id/product_uuid") : null),
            Hash(MachineSignalHash.SystemDiskId, linux ? RootFilesystemUuid() : null));
    }

    private ReadOnlyMemory<byte>? Hash(string signal, string? raw) =>
        MachineSignalHash.Compute(readings.Platform, signal, raw) is { } hash ? hash : null;

    /// <summary>The uuid of the filesystem mounted at <c>/</c>, from <c>/dev/disk/by-uuid</c>; null when none names it.</summary>
    private static string? RootFilesystemUuid()
    {
        try
        {
            const string mounts = "/proc/self/mounts";
            const string byUuid = "/dev/disk/by-uuid";
            if (!File.Exists(mounts) || !Directory.Exists(byUuid))
            {
                return null;
            }

            var source = File.ReadLines(mounts)
                .Select(line => line.Split(' '))
                .Where(fields => fields.Length > 1 && fields[1] == "/")
                .Select(fields => fields[0])
                .LastOrDefault();
            if (source is null || !source.StartsWith("/dev/", StringComparison.Ordinal))
            {
                return null;
            }

            var device = Path.GetFullPath(new FileInfo(source).ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? source);
            foreach (var link in new DirectoryInfo(byUuid).EnumerateFileSystemInfos())
            {
                if (link.ResolveLinkTarget(returnFinalTarget: true) is { } target
                    && string.Equals(Path.GetFullPath(target.FullName), device, StringComparison.Ordinal))
                {
                    return link.Name;
                }
            }

            return null;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
