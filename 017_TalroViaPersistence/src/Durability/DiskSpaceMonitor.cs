using TalroVia.Core.Capabilities;

namespace TalroVia.Persistence.Durability;

/// <summary>
/// Reads free space on the volume that holds the datastore and names the state to the
/// register; it never destroys work itself.
/// </summary>
/// <remarks>
/// <para>
/// <b>Every probe goes through the register's clock</b>; the embedding decides how often
/// it looks.
/// </para>
/// <para>
/// <b>A figure that cannot be read is reported as pressure</b>, not as fine and not as
/// exhaustion.
/// </para>
/// <para>
/// The floor and warning values are configurable; a deployment with a larger volume sets
/// its own.
/// </para>
/// </remarks>
public sealed class DiskSpaceMonitor
{
    /// <summary>The default one-GiB floor.</summary>
    public const long DefaultFloorBytes = 1024L * 1024 * 1024;

    /// <summary>The default four-GiB warning threshold.</summary>
    public const long DefaultWarningBytes = 4L * 1024 * 1024 * 1024;

    /// <summary>
    /// Five minutes: the default interval between probes.
    /// </summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromMinutes(5);

    private readonly Func<string, long> freeBytesOf;
    private readonly string folder;
    private readonly long floorBytes;
    private readonly long warningBytes;

    public DiskSpaceMonitor(string folder, long? floorBytes = null, long? warningBytes = null)
        : this(folder, FreeBytesFromPlatform, floorBytes, warningBytes)
    {
    }

    public DiskSpaceMonitor(string folder, Func<string, long> freeBytesOf, long? floorBytes = null, long? warningBytes = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentNullException.ThrowIfNull(freeBytesOf);

        // Defaults: a 1 GiB floor and a 4 GiB warning threshold.
        var floor = floorBytes ?? DefaultFloorBytes;
        var warning = warningBytes ?? DefaultWarningBytes;
        if (floor <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(floorBytes), floor, "The free-space floor must be positive.");
        }

        // The warning threshold must be strictly above the floor, so the Warning band is never
        // empty; for example, the defaults leave 1 GiB to 4 GiB.
        if (warning <= floor)
        {
            throw new ArgumentOutOfRangeException(
                nameof(warningBytes), warning, "The warning threshold must be above the floor, or it warns too late to be a warning.");
        }

        this.folder = folder;
        this.freeBytesOf = freeBytesOf;
        this.floorBytes = floor;
        this.warningBytes = warning;
    }

    /// <summary>
    /// Reads the volume's free space once. An unreadable figure is reported as
    /// <see cref="DiskSpaceLevel.Warning"/>.
    /// </summary>
    public DiskSpaceReading Read()
    {
        var free = this.freeBytesOf(this.folder);
        // A negative figure means it could not be read, and it is reported as Warning, so it
        // neither blocks finalisation nor looks healthy.
        if (free < 0)
        {
            return new DiskSpaceReading(DiskSpaceLevel.Warning, free, this.floorBytes, this.warningBytes);
        }

        // Bounds are inclusive: exactly zero is Exhausted, 1 GiB free with the defaults is
        // AtFloor, 4 GiB is Warning, and anything above that is Comfortable.
        var level = free == 0 ? DiskSpaceLevel.Exhausted
            : free <= this.floorBytes ? DiskSpaceLevel.AtFloor
            : free <= this.warningBytes ? DiskSpaceLevel.Warning
            : DiskSpaceLevel.Comfortable;

        return new DiskSpaceReading(level, free, this.floorBytes, this.warningBytes);
    }

    /// <summary>
    /// Ticks on the register's clock and publishes a reading after every tick.
    /// </summary>
    public IAsyncDisposable Start(IScheduler scheduler, Action<DiskSpaceReading> onReading, TimeSpan? interval = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scheduler);
        ArgumentNullException.ThrowIfNull(onReading);

        return scheduler.SchedulePeriodic(
            interval ?? DefaultInterval,
            _ =>
            {
                // The probe is synchronous and ignores the token, so one reading is taken per
                // tick.
                onReading(this.Read());
                return Task.CompletedTask;
            },
            cancellationToken);
    }

    /// <summary>The free space of the folder's drive, or <c>-1</c> on any failure.</summary>
    internal static long FreeBytesFromPlatform(string folder)
    {
        try
        {
            // The path is made absolute first so a relative folder still yields a drive root; an
            // empty root returns -1 instead of throwing.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return string.IsNullOrEmpty(root) ? -1 : new DriveInfo(root).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException)
        {
            return -1;
        }
    }
}
