using System;
using System.Diagnostics;

namespace TalroVia.Adapters.Updates;

/// <summary>
/// Test seams for the live <see cref="NetSparkleUpdateCheck"/>.
/// </summary>
public sealed class UpdateClientHooks
{
    /// <summary>
    /// Maps the download address (the appcast entry's URL) to the address actually downloaded from.
    /// </summary>
    public Func<string, string>? ResolveDownloadAddress { get; init; }

    /// <summary>
    /// Free bytes on the volume containing the given path.
    /// </summary>
    public Func<string, long>? FreeBytesOf { get; init; }

    /// <summary>
    /// Starts the external installer process.
    /// </summary>
    public Func<ProcessStartInfo, IDisposable?>? StartProcess { get; init; }
}
