using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Persistence.Diagnostics;
using TalroVia.Persistence.Location;

namespace TalroVia.Persistence.Startup;

/// <summary>
/// One place every executable opens its log, so the boot, the launch path and every window record
/// into the same files rather than each inventing a folder of their own.
///
/// <para>
/// The file rotates by size, at 8 MiB, so it cannot fill the disk.
/// </para>
/// </summary>
public static class LaunchLog
{
    /// <summary>
    /// The area name records from the launch path are written under.
    /// </summary>
    public const string Area = "persistence.launch";

    /// <summary>The file log configured the way every executable in this family configures one.</summary>
    public static FileLog Open(DataLocation location, IClock clock, int deviceOrdinal,
        LogLevel minimum = LogLevel.Information)
    {
        // The clock is checked before the location, so a null clock throws even when there is no
        // location.
        ArgumentNullException.ThrowIfNull(clock);

        // Without a location there is no folder to write to, and none is invented.
        if (location is null) { return null!; }

        // 8L forces long arithmetic: 8 × 1024 × 1024 = 8,388,608 bytes per file before rotation.
        return new FileLog(new LogFile(location.LogFolder, 8L * 1024 * 1024), clock, deviceOrdinal, minimum);
    }

    /// <summary>
    /// Records how the launch went: one line per phase that ran, in order, with its elapsed time
    /// and, for the phase that stopped the launch, the refusal and the offer. The phase's own
    /// diagnostic text can name folders, so it is left out.
    /// </summary>
    public static void Write(ILog log, LaunchResult result)
    {
        ArgumentNullException.ThrowIfNull(log);
        ArgumentNullException.ThrowIfNull(result);
        foreach (var verdict in result.Verdicts)
        {
            log.Write(
                verdict.Proceeded ? LogLevel.Information : LogLevel.Error,
                Area,
                verdict.Proceeded ? "launch_phase_proceeded" : "launch_phase_refused",
                LogField.Text("phase", verdict.Phase.ToString()),
                LogField.Number("elapsed_ms", (long)verdict.Elapsed.TotalMilliseconds),
                LogField.Text("refusal", verdict.Refusal?.ToString() ?? string.Empty),
                LogField.Text("offer", verdict.Offer?.ToString() ?? string.Empty));
        }

        log.Write(
            result.Started ? LogLevel.Information : LogLevel.Error,
            Area,
            result.Started ? "launch_started" : "launch_refused",
            LogField.Number("elapsed_ms", (long)result.Elapsed.TotalMilliseconds),
            LogField.Number("device_ordinal", result.DeviceOrdinal),
            LogField.Flag("device_registered", result.DeviceRegistered));
    }
}
