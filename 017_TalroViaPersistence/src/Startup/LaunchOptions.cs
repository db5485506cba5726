using TalroVia.Core.Capabilities;
using TalroVia.Core.Time;
using TalroVia.Persistence.Backup.FactoryReset;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;

namespace TalroVia.Persistence.Startup;

/// <summary>
/// The seams startup reaches the environment through, all of them passed in rather than grabbed
/// from a static, so a test can drive each one.
/// </summary>
public sealed record LaunchOptions
{
    /// <summary>Whether either executable may use the folder the registry names.</summary>
    public required DataLocationGuard LocationGuard { get; init; }

    /// <summary>What the registry names, or null where the platform has no registry.</summary>
    public string? ConfiguredDataFolder { get; init; }

    /// <summary>The ordered migration sequence.</summary>
    public required IReadOnlyList<Migration> Migrations { get; init; }

    /// <summary>Wall time, kept on the local machine.</summary>
    public required IClock Clock { get; init; }

    /// <summary>Elapsed time.</summary>
    public required IMonotonicTime Monotonic { get; init; }

    /// <summary>Draws the identities of the rows startup creates.</summary>
    public required IIdGenerator Ids { get; init; }

    /// <summary>
    /// Where an effective moment that outran the clock's own reading is remembered between
    /// processes, so another boot cannot lose it.
    /// </summary>
    public required Action<HighWaterMark> AnchorEffectiveTime { get; init; }

    /// <summary>The earliest moment a clock reading is accepted as plausible.</summary>
    public required DateTimeOffset PlausibilityFloor { get; init; }

    /// <summary>
    /// The bounds a provisional clock is admitted within.
    ///
    /// <para>
    /// Unset takes <see cref="ClockPlausibilityPolicy.ProvisionalDefault"/>.
    /// </para>
    /// </summary>
    public ClockPlausibilityPolicy ClockPolicy { get; init; } = ClockPlausibilityPolicy.ProvisionalDefault;

    /// <summary>Produces the device material for a data location, where one is supplied.</summary>
    public Func<DataLocation, DeviceMaterial>? DeviceMaterial { get; init; }

    /// <summary>Produces the default device name at creation time rather than on every launch.</summary>
    public Func<string>? DefaultDeviceName { get; init; }

    /// <summary>The build's version.</summary>
    public required string AppVersion { get; init; }

    /// <summary>
    /// Who ensure rows, recovery placeholders and restore backfills are attributed to.
    ///
    /// <para>
    /// Passed rather than invented, so the value is one the caller chose and one that exists.
    /// </para>
    /// </summary>
    public required Guid SystemActorUid { get; init; }

    /// <summary>Where the same system rows are attributed.</summary>
    public required Guid SystemBranchUid { get; init; }

    /// <summary>Receives migration progress.</summary>
    public IProgress<MigrationProgress>? MigrationProgress { get; init; }

    /// <summary>
    /// The size the data folder's own drive must not fall below, in bytes.
    ///
    /// <para>
    /// Unset takes <see cref="DiskSpacePolicy.DefaultFloorBytes"/>.
    /// </para>
    /// </summary>
    public long? DiskFloorBytes { get; init; }

    /// <summary>
    /// The size at or under which the notice is raised, in bytes.
    ///
    /// <para>
    /// Unset takes <see cref="DiskSpacePolicy.DefaultWarningBytes"/>.
    /// </para>
    /// </summary>
    public long? DiskWarningBytes { get; init; }

    /// <summary>
    /// The space reading, injectable so a test need not engineer a real drive's capacity.
    /// </summary>
    public Func<string, long>? FreeBytesOf { get; init; }

    /// <summary>
    /// Backs the database up before a pending migration, and answers <see langword="true"/> only
    /// when that backup succeeded.
    ///
    /// <para>
    /// Supplied by the caller so this layer stays free of the backup service. Left unset,
    /// migrations run without an automatic backup.
    /// </para>
    /// </summary>
    public Func<CancellationToken, Task<bool>>? BackUpBeforeMigration { get; init; }

    /// <summary>
    /// Where a per-machine install keeps this person's installation identity, their settings and
    /// their logs.
    /// </summary>
    public string? PerUserFolder { get; init; }

    /// <summary>
    /// Consulted once, before anything is opened, to finish a factory reset a process stopped
    /// partway through.
    /// </summary>
    public FactoryResetRetry FactoryResetRetry { get; init; }

    /// <summary>
    /// The first committing act of a factory reset: the request is in place and will survive any
    /// failure, so an interruption from here on is finished at the next launch.
    /// </summary>
    public Action<FactoryResetRequest>? FactoryResetStarting { get; init; }
}
