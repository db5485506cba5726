using System.Runtime.InteropServices;

namespace TalroVia.Persistence.Device;

/// <summary>
/// The machine facts the .NET runtime reports on every platform: processor count, the memory
/// the runtime sees, the operating system's major version and the process architecture.
/// </summary>
public sealed class EnvironmentMachineFacts : IMachineFacts
{
    /// <inheritdoc />
    public int ProcessorCount => Environment.ProcessorCount;

    /// <inheritdoc />
    public long TotalMemoryBytes => GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;

    /// <inheritdoc />
    public int OperatingSystemMajorVersion => Environment.OSVersion.Version.Major;

    /// <inheritdoc />
    public string ProcessArchitecture => RuntimeInformation.ProcessArchitecture.ToString();
}
