/*
 * Brings a data store up for use by running six launch phases in a fixed order: resolve and create
 * the data folder, open the datastore, apply migrations, establish effective time, run startup
 * recovery and read free disk space. RunAsync walks LaunchPhases.Ordered, RunPhaseAsync times each
 * phase with the monotonic clock and turns any uncaught exception into an unclassified refusal,
 * and the loop stops after the first refusal. Phases share state through instance fields, so each
 * phase depends on the ones before it: the open datastore needs the location, and effective time
 * and recovery need the device resolved during migrations. Whatever was produced up to the
 * stopping point goes back in one LaunchResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Identity;
using TalroVia.Core.Time;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Backup.FactoryReset;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Durability;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Recovery;
using TalroVia.Persistence.Stores;

namespace TalroVia.Persistence.Startup;

/// <summary>
/// Runs the launch phases in order (data location, datastore, migrations,
/// effective time, recovery, disk space), timing each one and stopping at the
/// first phase that refuses, so a slow or failed launch can be traced to the
/// phase responsible.
/// </summary>
public sealed class LaunchSequence
{
    private readonly LaunchOptions options;

    // Everything the phases produce. Null until the phase that creates it
    // has run.
    private DataLocation? location;
    private DatastoreWriter? writer;
    private TalroVia.Persistence.Device.DeviceRecord? device;
    private ShutdownKind? previousShutdown;
    private DateTimeOffset? interruptedSessionOpenedAtUtc;
    private StartupRecoveryResult? recovery;
    private DiskSpaceReading? diskSpace;
    private PreservedDatastore? preserved;
    private SessionStartAssessment? clockAtStart;
    private ClockIntegrityMonitor? clockMonitor;
    private IHighWaterMarkStore? highWaterMarks;

    /// <summary>
    /// Falls back to ordinal 1 until ResolveDeviceAsync has set the device. RunAsync does not clear
    /// the device, so a later run on the same instance starts from the previous run's ordinal.
    /// </summary>
    private int DeviceOrdinal => device?.Ordinal ?? 1;

    /// <summary>
    /// Holds the install epoch the device had before ReconcileInstallEpochAsync raised it; it stays
    /// null when no raise was needed.
    /// </summary>
    private long? DeviceEpochAdvancedFrom { get; set; }

    /// <summary>
    /// True only when this run inserted the device's own registry row rather than finding one
    /// already there.
    /// </summary>
    private bool DeviceRegistered { get; set; }

    private IReadOnlyList<Migration> applied = [];
    private IReadOnlyList<CorruptionOffer> corruptionOffers = [];

    public LaunchSequence(LaunchOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        this.options = options;
        // Reads the ordered phase list once and discards it, so whatever its first access
        // evaluates runs during construction rather than during the first launch.
        _ = LaunchPhases.Ordered;
    }

    public async Task<LaunchResult> RunAsync(CancellationToken cancellationToken = default)
    {
        // Every phase output is cleared first so a second run on the same instance never reports a
        // previous run's state; device and DeviceRegistered are not cleared here.
        location = null;
        writer = null;
        applied = [];
        previousShutdown = null;
        recovery = null;
        diskSpace = null;
        preserved = null;
        corruptionOffers = [];
        clockAtStart = null;
        clockMonitor = null;
        highWaterMarks = null;
        FactoryReset = null;
        FactoryResetOrigin = null;
        RestoreApplied = null;
        RestoreOrigin = null;
        PreMigrationBackup = null;
        DeviceEpochAdvancedFrom = null;
        DeviceCarryResult = DeviceCarryOutcome.NoCarry;

        // Gets one verdict per phase that ran, up to and including the first refusal, so the last
        // entry is the phase that stopped the launch.
        var verdicts = new List<LaunchVerdict>(LaunchPhases.Ordered.Count);
        foreach (LaunchPhase phase in LaunchPhases.Ordered)
        {
            LaunchVerdict verdict = await RunPhaseAsync(phase, cancellationToken).ConfigureAwait(false);
            verdicts.Add(verdict);
            if (!verdict.Proceeded)
            {
                break;
            }
        }

        // The result is built even after a refusal, so it carries every output produced before the
        // stop and null or empty for the rest.
        return new LaunchResult(
            verdicts,
            location,
            writer,
            applied,
            previousShutdown,
            recovery,
            diskSpace,
            preserved,
            corruptionOffers,
            clockAtStart,
            clockMonitor,
            highWaterMarks,
            RestoreApplied,
            PreMigrationBackup,
            DeviceOrdinal,
            DeviceRegistered,
            DeviceEpochAdvancedFrom,
            device?.Uid,
            device?.InstallEpoch,
            options.SystemBranchUid,
            RestoreOrigin,
            FactoryReset,
            FactoryResetOrigin,
            DeviceCarryResult);
    }

    /// <summary>
    /// Phase methods report TimeSpan.Zero as their elapsed time, and the measured duration replaces
    /// it here. Because the call to ExecuteAsync sits inside the try, a synchronous phase that
    /// throws is caught just like an asynchronous one.
    /// </summary>
    private async Task<LaunchVerdict> RunPhaseAsync(LaunchPhase phase, CancellationToken cancellationToken)
    {
        MonotonicReading started = options.Monotonic.Read();
        LaunchVerdict verdict;
        try
        {
            verdict = await ExecuteAsync(phase, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Any exception a phase does not handle itself, including the
            // ArgumentOutOfRangeException from RefusalOf or ExecuteAsync, becomes a refusal that
            // asks the user to contact support.
            verdict = LaunchVerdict.Refuse(
                phase,
                LaunchRefusal.Unclassified,
                LaunchOffer.ContactSupport,
                Describe(exception),
                Elapsed(started, phase));
        }

        // If Elapsed throws because the boot session changed, the exception is not caught here and
        // escapes RunAsync instead of becoming a verdict.
        return verdict with { Elapsed = Elapsed(started, phase) };
    }

    private TimeSpan Elapsed(MonotonicReading started, LaunchPhase phase)
    {
        // Since returns null when the two readings cannot be compared, which the message below
        // ties to a change of boot session. Such a phase has no usable duration.
        TimeSpan? elapsed = options.Monotonic.Read().Since(started);
        if (elapsed is null)
        {
            throw new InvalidOperationException(FormattableString.Invariant(
                $"The boot session changed while launch phase {phase} was running, so its duration cannot be known. Reporting it as zero would falsify the NFR-PERF-001 evidence."));
        }

        return elapsed.Value;
    }

    /// <summary>
    /// The three synchronous phases are wrapped in completed tasks so every phase can be awaited
    /// the same way.
    /// </summary>
    private Task<LaunchVerdict> ExecuteAsync(LaunchPhase phase, CancellationToken cancellationToken) => phase switch
    {
        LaunchPhase.ResolveDataLocation => Task.FromResult(ResolveDataLocation()),
        LaunchPhase.OpenDatastore => Task.FromResult(OpenDatastore()),
        LaunchPhase.ApplyMigrations => ApplyMigrationsAsync(cancellationToken),
        LaunchPhase.EstablishEffectiveTime => EstablishEffectiveTimeAsync(cancellationToken),
        LaunchPhase.RunRecovery => RunRecoveryAsync(cancellationToken),
        LaunchPhase.EvaluateDiskSpace => Task.FromResult(EvaluateDiskSpace()),
        _ => throw new ArgumentOutOfRangeException(
            nameof(phase),
            phase,
            "The launch sequence has no implementation for this phase."),
    };

    /// <summary>
    /// Stays null when no backup was attempted. It becomes true or false only when
    /// ApplyMigrationsAsync called the backup callback.
    /// </summary>
    public bool? PreMigrationBackup { get; private set; }

    public RestoreVerdict? RestoreApplied { get; private set; }

    public RestoreOrigin? RestoreOrigin { get; private set; }

    public FactoryResetOutcome? FactoryReset { get; private set; }

    public FactoryResetOrigin? FactoryResetOrigin { get; private set; }

    public DeviceCarryOutcome DeviceCarryResult { get; private set; } =
        DeviceCarryOutcome.NoCarry;

    /// <summary>
    /// Only guard refusals and argument errors are mapped to the choose-another-folder offer. Any
    /// other exception from Resolve reaches RunPhaseAsync as an unclassified refusal.
    /// </summary>
    private LaunchVerdict ResolveDataLocation()
    {
        DataLocation resolved;
        try
        {
            resolved = options.LocationGuard.Resolve(options.ConfiguredDataFolder);
        }
        catch (DataLocationRefusedException refused)
        {
            // The refusal's detail is the folder that was refused, not an exception message.
            return LaunchVerdict.Refuse(
                LaunchPhase.ResolveDataLocation,
                RefusalOf(refused.Refusal),
                LaunchOffer.ChooseAnotherDataFolder,
                refused.Folder,
                TimeSpan.Zero);
        }
        catch (ArgumentException invalid)
        {
            return LaunchVerdict.Refuse(
                LaunchPhase.ResolveDataLocation,
                LaunchRefusal.DataLocationUnusable,
                LaunchOffer.ChooseAnotherDataFolder,
                invalid.Message,
                TimeSpan.Zero);
        }

        try
        {
            // The folder is created here so that later phases can rely on it existing; the
            // location is stored only after this succeeds.
            Directory.CreateDirectory(resolved.Folder);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return LaunchVerdict.Refuse(
                LaunchPhase.ResolveDataLocation,
                LaunchRefusal.DataLocationUnusable,
                LaunchOffer.ChooseAnotherDataFolder,
                FormattableString.Invariant($"{resolved.Folder}: {exception.Message}"),
                TimeSpan.Zero);
        }

        location = resolved;
        return LaunchVerdict.Proceed(LaunchPhase.ResolveDataLocation, TimeSpan.Zero, resolved.Folder);
    }

    private LaunchVerdict OpenDatastore()
    {
        // The null-forgiving operator is justified by the phase order: the loop only reaches this
        // phase after ResolveDataLocation proceeded and set location.
        string path = location!.DatastorePath;

        // A staged factory reset is taken before a staged restore, and both are taken before the
        // writer opens the file, because either one may replace the datastore on disk.
        FactoryResetOutcome reset = StagedFactoryReset.TakeIfPending(
            location,
            options.PerUserFolder,
            options.Clock.SystemUtc,
            options.FactoryResetRetry,
            options.FactoryResetStarting);
        FactoryReset = reset;
        if (reset.RefusesTheLaunch)
        {
            return LaunchVerdict.Refuse(
                LaunchPhase.OpenDatastore,
                LaunchRefusal.FactoryResetIncomplete,
                LaunchOffer.Retry,
                reset.Detail,
                TimeSpan.Zero);
        }

        FactoryResetOrigin = FactoryResetOriginNote.Read(location.Folder);

        // Takes the version of the last entry in options.Migrations, or 0 when there are none, and
        // passes it to the staged restore.
        int newestVersion = options.Migrations.Count != 0 ? options.Migrations[^1].Version : 0;
        RestoreApplied = StagedRestore.TakeIfPending(location.Folder, path, newestVersion);
        // The restore origin note is read only when a staged restore was actually applied;
        // otherwise it stays null.
        RestoreOrigin = RestoreApplied == RestoreVerdict.Staged
            ? RestoreOriginNote.Read(location.Folder)
            : null;

        try
        {
            writer = DatastoreWriter.Start(path);
            return LaunchVerdict.Proceed(LaunchPhase.OpenDatastore, TimeSpan.Zero, path);
        }
        catch (DatastorePragmaException pragma)
        {
            return LaunchVerdict.Refuse(
                LaunchPhase.OpenDatastore,
                LaunchRefusal.DurabilityNotInForce,
                LaunchOffer.ContactSupport,
                pragma.Message,
                TimeSpan.Zero);
        }
        catch (SqliteOperationException failure)
        {
            // Corruption moves the damaged file aside. Busy or locked maps to DatastoreInUse, and
            // any other SQLite failure maps to DatastoreUnopenable; both of those offer a retry.
            if (CorruptionHandler.IsCorruption(failure))
            {
                return PreserveAndRefuse(LaunchPhase.OpenDatastore, path, failure);
            }

            return LaunchVerdict.Refuse(
                LaunchPhase.OpenDatastore,
                IsInUse(failure) ? LaunchRefusal.DatastoreInUse : LaunchRefusal.DatastoreUnopenable,
                LaunchOffer.Retry,
                failure.Message,
                TimeSpan.Zero);
        }
    }

    // SQLITE_BUSY (5) or SQLITE_LOCKED (6).
    private static bool IsInUse(SqliteOperationException failure) =>
        failure.ResultCode is SQLitePCL.raw.SQLITE_BUSY or SQLitePCL.raw.SQLITE_LOCKED;

    private async Task<LaunchVerdict> ApplyMigrationsAsync(CancellationToken cancellationToken)
    {
        var runner = new MigrationRunner(writer!, options.Clock, options.Migrations);

        // Versions recorded in the datastore but absent from this build mean a newer build wrote
        // it, so the phase refuses before any migration runs.
        IReadOnlyList<int> unknown = await runner.UnknownAppliedVersionsAsync(cancellationToken).ConfigureAwait(false);
        if (unknown.Count > 0)
        {
            int newest = options.Migrations.Count == 0 ? 0 : options.Migrations.Max(migration => migration.Version);
            // Only the restore-from-verified-backup offers are kept, because the datastore is
            // intact and just ahead of this build.
            corruptionOffers =
            [
                .. CorruptionHandler.Offers(location?.BackupFolder, newest)
                    .Where(offer => offer.Response == CorruptionResponse.RestoreFromVerifiedBackup),
            ];
            return LaunchVerdict.Refuse(
                LaunchPhase.ApplyMigrations,
                LaunchRefusal.DatastoreFromNewerVersion,
                LaunchOffer.ReinstallOrRestoreBackup,
                FormattableString.Invariant(
                    $"The datastore has {unknown.Count} applied migration(s) this build does not contain, the newest being {unknown[^1]}; this build's newest is {newest}. Nothing has been changed."),
                TimeSpan.Zero);
        }

        IReadOnlyList<Migration> pending = await runner.PendingAsync(cancellationToken).ConfigureAwait(false);
        // A backup is taken only when the store already had some migrations applied, at least one
        // pending migration is Heavy and a callback is configured. Example: with 5 known
        // migrations and 2 pending, one of them Heavy, the backup runs; with all 5 pending (a new
        // store) or 0 pending it does not.
        if (pending.Count != options.Migrations.Count
            && pending.Any(migration => migration.Classification == MigrationClassification.Heavy)
            && options.BackUpBeforeMigration is { } backUp)
        {
            PreMigrationBackup = await backUp(cancellationToken).ConfigureAwait(false);
            // Only an explicit false refuses the launch; when the backup succeeds the migrations
            // go ahead.
            if (PreMigrationBackup == false)
            {
                return LaunchVerdict.Refuse(
                    LaunchPhase.ApplyMigrations,
                    LaunchRefusal.MigrationFailed,
                    LaunchOffer.Retry,
                    "A backup could not be taken before this update, and it changes data that already exists. Nothing has been changed.",
                    TimeSpan.Zero);
            }
        }

        // SQLite failures that are neither corruption nor busy or locked are not caught here, so
        // RunPhaseAsync reports them as unclassified.
        try
        {
            applied = await runner.ApplyAsync(options.MigrationProgress, cancellationToken).ConfigureAwait(false);
        }
        catch (MigrationFailedException failed)
        {
            return LaunchVerdict.Refuse(
                LaunchPhase.ApplyMigrations,
                LaunchRefusal.MigrationFailed,
                LaunchOffer.Retry,
                failed.Message,
                TimeSpan.Zero);
        }
        catch (SqliteOperationException corrupt) when (CorruptionHandler.IsCorruption(corrupt))
        {
            return PreserveAndRefuse(LaunchPhase.ApplyMigrations, location!.DatastorePath, corrupt);
        }
        catch (SqliteOperationException inUse) when (IsInUse(inUse))
        {
            return LaunchVerdict.Refuse(
                LaunchPhase.ApplyMigrations,
                LaunchRefusal.DatastoreInUse,
                LaunchOffer.Retry,
                inUse.Message,
                TimeSpan.Zero);
        }

        // The device is resolved only after migrations, since the registry tables it uses may come
        // from them. The safety backup is recorded after that, because it stamps the device
        // ordinal.
        await ResolveDeviceAsync(cancellationToken).ConfigureAwait(false);
        await RecordSafetyBackupAsync(cancellationToken).ConfigureAwait(false);

        return LaunchVerdict.Proceed(
            LaunchPhase.ApplyMigrations,
            TimeSpan.Zero,
            FormattableString.Invariant($"applied {applied.Count}"));
    }

    /// <summary>
    /// Writes the history row of the safety backup that a staged restore took, and finishes it from
    /// the displaced file if that file is still present. The method does nothing when there was no
    /// restore origin, no safety-backup facts or no open writer.
    /// </summary>
    private async Task RecordSafetyBackupAsync(CancellationToken cancellationToken)
    {
        RestoreOrigin? origin = RestoreOrigin;
        SafetyBackupFacts? safety = origin?.SafetyBackup;
        if (safety is null || writer is null)
        {
            return;
        }

        // The ordinal and the person are captured before the closure, so the submitted work does
        // not read instance state.
        int ordinal = DeviceOrdinal;
        Guid? person = origin!.SignedInUid;
        try
        {
            string displaced = Path.Combine(location!.Folder, StagedRestore.DisplacedFileName);
            await writer.Submit(connection =>
            {
                SafetyBackupHistory.Record(connection, safety, person, ordinal);
                if (File.Exists(displaced)) SafetyBackupHistory.FinishFrom(connection, displaced);
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            Faults.Report(exception, "LaunchSequence.SafetyBackupHistory");
        }
    }

    private async Task ResolveDeviceAsync(CancellationToken cancellationToken)
    {
        // The anchor is read before registration so that a new device row starts one past the
        // recorded epoch. Example: an anchor holding 3 registers epoch 4, and a missing anchor
        // registers epoch 1.
        InstallEpochAnchor? anchor = location is { } current ? new InstallEpochAnchor(current.KeyringFolder) : null;
        long? recorded = anchor?.Read();
        bool registered = false;
        DeviceCarryOutcome carryOutcome = DeviceCarryOutcome.NoCarry;

        // The closure runs on the writer and assigns the registered and carryOutcome locals. They
        // are read only after the await returns.
        TalroVia.Persistence.Device.DeviceRecord self = await writer!.Submit(connection =>
        {
            var registry = new DeviceRegistry(connection);
            TalroVia.Persistence.Device.DeviceRecord? existing = registry.ReadSelf();
            if (existing is not null)
            {
                // An already registered device ignores any carry file: its own row wins, and the
                // file is still deleted below.
                carryOutcome = location is { } here && DeviceCarry.Exists(here.KeyringFolder)
                    ? DeviceCarryOutcome.SelfRowWon
                    : DeviceCarryOutcome.NoCarry;
                return existing;
            }

            // Device material is needed only for a new registration. Without a callback, or when
            // it returns null, DeviceMaterial.None is used.
            DeviceMaterial material = options.DeviceMaterial?.Invoke(location) ?? DeviceMaterial.None;
            registered = true;

            Guid uid;
            // A carry file that exists supplies the device id. If it exists but cannot be read, a
            // new id is generated and the Unreadable outcome is recorded.
            if (location is { } target && DeviceCarry.Exists(target.KeyringFolder))
            {
                if (DeviceCarry.TryRead(target.KeyringFolder, out Guid carried))
                {
                    uid = carried;
                    carryOutcome = DeviceCarryOutcome.Adopted;
                }
                else
                {
                    uid = options.Ids.NewId();
                    carryOutcome = DeviceCarryOutcome.Unreadable;
                }
            }
            else
            {
                uid = options.Ids.NewId();
            }

            return registry.RegisterSelf(
                uid,
                options.DefaultDeviceName?.Invoke() ?? string.Empty,
                material.PublicKey,
                material.SoftFingerprint,
                options.SystemBranchUid,
                (recorded ?? 0) + 1,
                options.AppVersion,
                options.Clock,
                () => TimeConfidence.Low);
        }, cancellationToken).ConfigureAwait(false);

        device = self;
        DeviceRegistered = registered;
        DeviceCarryResult = carryOutcome;

        // The carry file is deleted whenever one was seen: adopted, unreadable or overridden by an
        // existing row. Deletion is skipped only when no carry file was found.
        if (carryOutcome != DeviceCarryOutcome.NoCarry && location is { } folder)
        {
            try
            {
                DeviceCarry.Delete(folder.KeyringFolder);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A carry file that cannot be deleted does not stop the launch.
            }
        }

        await ReconcileInstallEpochAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the keyring anchor with the device row's install epoch. An equal anchor changes
    /// nothing. A row exactly one ahead of the anchor (a new registration) only moves the anchor
    /// up. Any other mismatch raises both past the larger of the two.
    /// </summary>
    private async Task ReconcileInstallEpochAsync(CancellationToken cancellationToken)
    {
        TalroVia.Persistence.Device.DeviceRecord? self = device;
        if (self is null || location is not { } current)
        {
            return;
        }

        var anchor = new InstallEpochAnchor(current.KeyringFolder);
        long? recorded = anchor.Read();
        if (recorded == self.InstallEpoch)
        {
            return;
        }

        // Example: an anchor of 7 and a row epoch of 4 give 8. A missing anchor with a row epoch
        // of 3 also lands here (0 + 1 is not 3) and gives 4.
        long advanced = Math.Max(recorded ?? 0, self.InstallEpoch) + 1;
        if (self.InstallEpoch == (recorded ?? 0) + 1)
        {
            anchor.Write(self.InstallEpoch);
            return;
        }

        // The anchor is written before the row. If the row update fails, the next launch sees the
        // anchor ahead of the row and advances both again.
        anchor.Write(advanced);
        await writer!.Submit(connection =>
        {
            new DeviceRegistry(connection).RecordSelfEpoch(advanced);
            return 0;
        }, cancellationToken).ConfigureAwait(false);

        DeviceEpochAdvancedFrom = self.InstallEpoch;
        // The in-memory record is replaced so that LaunchResult reports the advanced epoch.
        device = self with { InstallEpoch = advanced };
    }

    private async Task<LaunchVerdict> EstablishEffectiveTimeAsync(CancellationToken cancellationToken)
    {
        // The high-water marks are kept per device ordinal, so this phase must follow device
        // resolution in ApplyMigrationsAsync.
        var marks = new SqliteHighWaterMarkStore(writer!, DeviceOrdinal);
        highWaterMarks = marks;

        HighWaterMark stored = marks.Read();
        bool establishing = !stored.IsEstablished;
        // When no mark exists yet, a starting mark is built in memory from the plausibility floor
        // and the current monotonic reading. It is persisted only after the session assessment
        // below.
        if (establishing)
        {
            stored = stored.Offer(
                options.PlausibilityFloor,
                options.Monotonic.Read(),
                TrustedTimeSource.PlausibilityFloor,
                null).Mark;
        }

        DateTimeOffset systemUtc = options.Clock.SystemUtc;
        MonotonicReading reading = options.Monotonic.Read();

        // The clock monitor is built inside the submitted work because its correction journal
        // wraps that writer connection.
        SessionStartAssessment assessment = await writer!.Submit(connection =>
        {
            var journal = new SqliteClockCorrectionJournal(connection);
            clockMonitor = new ClockIntegrityMonitor(journal, DeviceOrdinal, options.ClockPolicy);
            return clockMonitor.BeginSession(stored, systemUtc, reading);
        }, cancellationToken).ConfigureAwait(false);

        clockAtStart = assessment;
        // Effective time is anchored to the assessed mark before that mark is stored, and later
        // phases read options.Clock.Effective.
        options.AnchorEffectiveTime(assessment.Mark);
        marks.Write(assessment.Mark);

        return LaunchVerdict.Proceed(
            LaunchPhase.EstablishEffectiveTime,
            TimeSpan.Zero,
            establishing ? "established" : "reanchored");
    }

    private async Task<LaunchVerdict> RunRecoveryAsync(CancellationToken cancellationToken)
    {
        var actor = new RecoveryActor(
            ToStorage(options.SystemActorUid),
            ToStorage(options.SystemBranchUid),
            DeviceOrdinal,
            options.AppVersion);

        try
        {
            // Clock.Effective depends on the anchor set by EstablishEffectiveTimeAsync, so this
            // phase must run after it.
            DateTimeOffset opened = options.Clock.Effective;
            BootSessionId session = options.Monotonic.Read().Session;

            (ShutdownKind Shutdown, DateTimeOffset? InterruptedOpenedAt) previous = await writer!.Submit(connection =>
            {
                // The prior session marker is read before MarkOpen overwrites it, inside a single
                // submission, so the previous session's opened time is not lost.
                DatastoreSession? prior = DatastoreSessionMarker.Read(connection);
                return (DatastoreSessionMarker.MarkOpen(connection, session, opened), prior?.OpenedAtEffectiveUtc);
            }, cancellationToken).ConfigureAwait(false);

            // A restored store holds the marker of the run its backup was copied from, still open;
            // the run before this one was the one that staged the restore and closed for it.
            previousShutdown = RestoreApplied == RestoreVerdict.Staged ? ShutdownKind.Clean : previous.Shutdown;
            interruptedSessionOpenedAtUtc = previous.InterruptedOpenedAt;

            var pass = new RecoveryPass(writer, options.Monotonic, options.Clock, options.Ids, actor, null);
            // previousShutdown has just been assigned, so its Value is always present here.
            recovery = await pass.RunStartupAsync(
                previousShutdown.Value,
                interruptedSessionOpenedAtUtc,
                cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteOperationException corrupt) when (CorruptionHandler.IsCorruption(corrupt))
        {
            return PreserveAndRefuse(LaunchPhase.RunRecovery, location!.DatastorePath, corrupt);
        }
        catch (SqliteOperationException inUse) when (IsInUse(inUse))
        {
            return LaunchVerdict.Refuse(
                LaunchPhase.RunRecovery,
                LaunchRefusal.DatastoreInUse,
                LaunchOffer.Retry,
                inUse.Message,
                TimeSpan.Zero);
        }
        catch (Exception exception) when (exception is InvalidOperationException or DatastoreSessionCorruptException or SqliteOperationException)
        {
            return LaunchVerdict.Refuse(
                LaunchPhase.RunRecovery,
                LaunchRefusal.RecoveryFailed,
                LaunchOffer.ContactSupport,
                Describe(exception),
                TimeSpan.Zero);
        }

        return LaunchVerdict.Proceed(
            LaunchPhase.RunRecovery,
            TimeSpan.Zero,
            FormattableString.Invariant($"{previousShutdown}"));
    }

    /// <summary>
    /// This phase always proceeds. The detail reports the disk level, and a low reading does not
    /// refuse the launch.
    /// </summary>
    private LaunchVerdict EvaluateDiskSpace()
    {
        // An injected free-bytes function takes priority; without one, the monitor's own
        // constructor for the folder is used.
        DiskSpaceMonitor monitor = options.FreeBytesOf is { } freeBytesOf
            ? new DiskSpaceMonitor(location!.Folder, freeBytesOf, options.DiskFloorBytes, options.DiskWarningBytes)
            : new DiskSpaceMonitor(location!.Folder, options.DiskFloorBytes, options.DiskWarningBytes);

        diskSpace = monitor.Read();
        return LaunchVerdict.Proceed(
            LaunchPhase.EvaluateDiskSpace,
            TimeSpan.Zero,
            FormattableString.Invariant($"{diskSpace.Level}"));
    }

    private LaunchVerdict PreserveAndRefuse(LaunchPhase phase, string path, Exception cause)
    {
        // The writer is disposed and cleared before the file is moved aside, so no connection
        // holds the file open. The result then carries no writer.
        writer?.Dispose();
        writer = null;

        string detail = Describe(cause);
        try
        {
            preserved = DatastorePreservation.MoveAside(path, options.Clock.Effective);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed move is added to the detail, and the launch is still refused as corrupt.
            detail = FormattableString.Invariant($"{detail}; preservation failed: {exception.Message}");
        }

        // Unlike the newer-version case in ApplyMigrationsAsync, every corruption offer is kept
        // here. They are built against the highest known migration version.
        corruptionOffers = CorruptionHandler.Offers(
            location?.BackupFolder,
            options.Migrations.Count == 0 ? 0 : options.Migrations.Max(migration => migration.Version));

        return LaunchVerdict.Refuse(
            phase,
            LaunchRefusal.DatastoreCorrupt,
            LaunchOffer.RepairOrExport,
            detail,
            TimeSpan.Zero);
    }

    /// <summary>
    /// Data-location refusals with no matching launch refusal throw, and RunPhaseAsync then reports
    /// that throw as unclassified.
    /// </summary>
    private static LaunchRefusal RefusalOf(DataLocationRefusal refusal) => refusal switch
    {
        DataLocationRefusal.UniversalNamingConvention => LaunchRefusal.DataLocationIsNetworkPath,
        DataLocationRefusal.MappedNetworkDrive => LaunchRefusal.DataLocationIsMappedDrive,
        DataLocationRefusal.CloudSyncFolder => LaunchRefusal.DataLocationIsCloudSynced,
        _ => throw new ArgumentOutOfRangeException(
            nameof(refusal),
            refusal,
            "No launch refusal is defined for this data-location refusal, and borrowing another one would send the shopkeeper to the wrong action."),
    };

    /// <summary>
    /// Converts the id into a new 16-byte buffer in the layout Uuid7Storage writes, as
    /// RecoveryActor expects.
    /// </summary>
    private static byte[] ToStorage(Guid id)
    {
        byte[] bytes = new byte[16];
        Uuid7Storage.WriteBytes(id, bytes);
        return bytes;
    }

    /// <summary>
    /// Prefixes the message with the exception's type name, so refusal details keep the kind of
    /// failure.
    /// </summary>
    private static string Describe(Exception exception) =>
        FormattableString.Invariant($"{exception.GetType().Name}: {exception.Message}");
}
