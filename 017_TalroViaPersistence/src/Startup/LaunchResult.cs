using System;
using System.Collections.Generic;
using TalroVia.Core.Time;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Backup.FactoryReset;
using TalroVia.Persistence.Durability;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Recovery;

namespace TalroVia.Persistence.Startup;

/// <summary>
/// What a launch hands back.
/// </summary>
public sealed class LaunchResult : IDisposable
{
    /// <summary>
    /// Only the launch sequence builds this. The trailing optional parameters default to "did not
    /// run", so a launch that never reached restore, factory reset or device carry can omit them.
    /// </summary>
    internal LaunchResult(
        IReadOnlyList<LaunchVerdict> verdicts,
        DataLocation? location,
        DatastoreWriter? writer,
        IReadOnlyList<Migration> appliedMigrations,
        ShutdownKind? previousShutdown,
        StartupRecoveryResult? recovery,
        DiskSpaceReading? diskSpace,
        PreservedDatastore? preserved,
        IReadOnlyList<CorruptionOffer> corruptionOffers,
        SessionStartAssessment? clockAtStart,
        ClockIntegrityMonitor? clockMonitor,
        IHighWaterMarkStore? highWaterMarks,
        RestoreVerdict? restoreApplied,
        bool? preMigrationBackup,
        int deviceOrdinal,
        bool deviceRegistered,
        long? deviceEpochAdvancedFrom,
        Guid? deviceUid,
        long? deviceInstallEpoch,
        Guid systemBranchUid,
        RestoreOrigin? restoreOrigin = null,
        FactoryResetOutcome? factoryReset = null,
        FactoryResetOrigin? factoryResetOrigin = null,
        DeviceCarryOutcome deviceCarry = DeviceCarryOutcome.NoCarry)
    {
        DeviceCarryResult = deviceCarry;
        FactoryReset = factoryReset;
        FactoryResetOrigin = factoryResetOrigin;
        RestoreOrigin = restoreOrigin;
        SystemBranchUid = systemBranchUid;
        DeviceOrdinal = deviceOrdinal;
        DeviceRegistered = deviceRegistered;
        DeviceEpochAdvancedFrom = deviceEpochAdvancedFrom;
        DeviceUid = deviceUid;
        DeviceInstallEpoch = deviceInstallEpoch;
        Verdicts = verdicts;
        Location = location;
        this.writer = writer;
        AppliedMigrations = appliedMigrations;
        PreviousShutdown = previousShutdown;
        Recovery = recovery;
        DiskSpace = diskSpace;
        Preserved = preserved;
        CorruptionOffers = corruptionOffers;
        ClockAtStart = clockAtStart;
        ClockMonitor = clockMonitor;
        HighWaterMarks = highWaterMarks;
        RestoreApplied = restoreApplied;
        PreMigrationBackup = preMigrationBackup;
    }

    /// <summary>
    /// What the 'restore database from backup' procedure did, or null when it did not run — no request was
    /// made, or the launch refused earlier.
    /// </summary>
    public RestoreVerdict? RestoreApplied { get; }

    /// <summary>
    /// How a restore arrived, or null when no restore was requested.
    /// </summary>
    public RestoreOrigin? RestoreOrigin { get; }

    /// <summary>
    /// What the Factory Reset wizard's restore-backup step did, or null when the step did not run.
    /// </summary>
    public FactoryResetOutcome? FactoryReset { get; }

    /// <summary>How a seed backup arrived, or null when no restore-backup step ran.</summary>
    public FactoryResetOrigin? FactoryResetOrigin { get; }

    /// <summary>What the device-identity carry did. <see cref="DeviceCarryOutcome.NoCarry"/> by default.</summary>
    public DeviceCarryOutcome DeviceCarryResult { get; }

    /// <summary>
    /// Whether the pre-migration backup completed before a migration changed anything, or null when no
    /// pre-migration step ran.
    /// </summary>
    public bool? PreMigrationBackup { get; }

    /// <summary>Every phase that ran, in order, with its elapsed time.</summary>
    public IReadOnlyList<LaunchVerdict> Verdicts { get; }

    /// <summary>True when no phase refused.</summary>
    public bool Started => Refusal == null;

    /// <summary>
    /// The first phase that did not proceed, or null when all did. Verdicts holds phases in run
    /// order, so this is the phase that stopped the launch; later entries, if any, are not
    /// consulted.
    /// </summary>
    public LaunchVerdict? Refusal
    {
        get
        {
            foreach (var verdict in Verdicts)
            {
                if (!verdict.Proceeded)
                {
                    return verdict;
                }
            }

            return null;
        }
    }

    public DataLocation? Location { get; }

    /// <summary>The single writer. Null when the launch refused before the datastore opened.</summary>
    public DatastoreWriter? Writer => writer;

    /// <summary>What the migrations applied this launch. Empty when the file was already current.</summary>
    public IReadOnlyList<Migration> AppliedMigrations { get; }

    /// <summary>The classification of the previous ending, or null when it was not read.</summary>
    public ShutdownKind? PreviousShutdown { get; }

    /// <summary>The recovery pass findings. Null when it did not run.</summary>
    public StartupRecoveryResult? Recovery { get; }

    /// <summary>The recovery pass summary, or null when there is none.</summary>
    public RecoverySummary? RecoverySummary => Recovery?.Summary;

    /// <summary>
    /// The free-space reading from the last phase; null when the launch stopped before it.
    /// </summary>
    public DiskSpaceReading? DiskSpace { get; }

    /// <summary>Found when the database file failed to open. The file is untouched.</summary>
    public PreservedDatastore? Preserved { get; }

    /// <summary>What a caller can offer when the file would not open.</summary>
    public IReadOnlyList<CorruptionOffer> CorruptionOffers { get; }

    /// <summary>The clock assessment at session start, or null when none was made.</summary>
    public SessionStartAssessment? ClockAtStart { get; }

    /// <summary>Null when the launch refused before the high-water marks were read.</summary>
    public ClockIntegrityMonitor? ClockMonitor { get; }

    /// <summary>
    /// The one store the whole process must share, or null when the launch refused before the clock stage.
    /// </summary>
    public IHighWaterMarkStore? HighWaterMarks { get; }

    /// <summary>This device's single control-plane branch.</summary>
    public Guid SystemBranchUid { get; }

    /// <summary>
    /// This device's ordinal.
    /// </summary>
    public int DeviceOrdinal { get; }

    /// <summary>True when this file's device row was registered during this launch.</summary>
    public bool DeviceRegistered { get; }

    /// <summary>The epoch this launch superseded, or null when none was.</summary>
    public long? DeviceEpochAdvancedFrom { get; }

    /// <summary>This file's device UID, or null when it is not known.</summary>
    public Guid? DeviceUid { get; }

    /// <summary>This file's install epoch, or null when it is not known.</summary>
    public long? DeviceInstallEpoch { get; }

    /// <summary>
    /// Time spent from the first phase to the last. Includes a refused launch.
    /// </summary>
    public TimeSpan Elapsed
    {
        // Sums the per-phase times rather than measuring wall time, so time spent between phases
        // is not counted. With verdicts of 120 ms, 40 ms and 15 ms this gives 175 ms.
        get
        {
            var total = TimeSpan.Zero;
            foreach (var verdict in Verdicts)
            {
                total += verdict.Elapsed;
            }

            return total;
        }
    }

    private DatastoreWriter? writer;
    private bool disposed;

    /// <summary>
    /// Disposes the writer only while this result still holds it. After DetachWriter the field is
    /// null and the caller owns the writer, so disposing this result leaves it open.
    /// </summary>
    public void Dispose()
    {
        // A second Dispose does nothing, so the writer is never disposed twice through this
        // result.
        if (disposed)
        {
            return;
        }

        disposed = true;
        writer?.Dispose();
        // Clearing the field makes Writer and DetachWriter return null after disposal, so no
        // caller receives a disposed writer.
        writer = null;
    }

    /// <summary>
    /// Gives up the writer to the caller, who then owns it. Null when the launch refused or the writer was
    /// already detached.
    /// </summary>
    public DatastoreWriter? DetachWriter()
    {
        // Hands over the reference and clears the field in one step, so only one caller ever
        // receives the writer; a second call returns null. Works after Dispose too, returning
        // null.
        var detached = writer;
        writer = null;
        return detached;
    }
}
