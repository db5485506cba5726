using System.Globalization;
using Avalonia;

using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Identity;
using TalroVia.Core.Support;
using TalroVia.Core.Time;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Backup.FactoryReset;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Diagnostics;
using TalroVia.Persistence.Keyring;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Migrations;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Training;
using TalroVia.Presentation;
using TalroVia.Presentation.Fonts;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>
/// The real entry point. Windows launches here, and the composition-root
/// rule says only this project gathers implementations under their
/// contracts. Start-up runs on a worker thread once the application asks
/// for it.
/// </summary>
public static class Program
{
    private static ApplicationHost? host;
    private static LaunchNoticeViewModel? notice;
    private static LaunchResult? launched;
    private static FileLog? diagnostics;

    [STAThread]
    public static void Main(string[] args)
    {
        var monotonic = new SystemMonotonicTime();
        var clock = new SystemClock(monotonic, SystemIdentity.PlausibilityFloor);
        var ids = new Uuid7Generator(clock, new SystemRandom());
        var scheduler = new BackgroundScheduler(monotonic);

        // Faults go to the null log until launch opens the diagnostic log.
        FaultTrap.Install(() => diagnostics ?? (ILog)NullLog.Instance);
        try
        {
            // The launch runs on a worker thread through Task.Run so the UI thread stays free to
            // draw the splash while the data store is checked.
            App.RunLaunchAsync = () =>
                Task.Run(() => ComposeForLaunch(clock, monotonic, ids, scheduler, args));

            BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);

            // A fault captured during start-up is rethrown here, so it
            // does not vanish as if the window had closed cleanly.
            if (App.Fault is { } startupFault)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(startupFault).Throw();
        }
        finally
        {
            // Host and launched are disposed before the scheduler and log, and each field is
            // nulled so the fault trap's log lookup sees nothing stale.
            host?.Dispose();
            host = null;
            launched?.Dispose();
            launched = null;
            // The log is disposed last - scheduler, host and launched
            // may still write to it.
            scheduler.Dispose();
            diagnostics?.Dispose();
            diagnostics = null;
        }

        // Restart runs only after the finally block, so the data store, log and scheduler are
        // already released before the new process opens them.
        if (App.RestartRequested) StartAgain(args);

        // A failed hand-off falls back to starting the host alone.
        if (App.UpdateRequested && !App.HandOverToInstaller()) StartAgain(args);
    }

    /// <summary>
    /// Starts the host again with the arguments it was first launched
    /// with.
    /// </summary>
    private static void StartAgain(string[] args)
    {
        // When launched via dotnet, repeat its first argument, the
        // application itself.
        try
        {
            // Environment.ProcessPath can be null or empty, for example when the host cannot
            // determine its own executable; restart is then silently skipped.
            var executable = Environment.ProcessPath;
            if (string.IsNullOrEmpty(executable)) return;
            // UseShellExecute is false so ArgumentList passes each argument as its own item,
            // quoted by the runtime, instead of being parsed as one command string.
            var info = new System.Diagnostics.ProcessStartInfo(executable) { UseShellExecute = false };
            if (string.Equals(
                    Path.GetFileNameWithoutExtension(executable), "dotnet",
                    StringComparison.OrdinalIgnoreCase))
            {
                // GetCommandLineArgs()[0] is the application path that dotnet was given, which is
                // what a relaunch via dotnet must repeat before the original args.
                var commandLine = Environment.GetCommandLineArgs();
                if (commandLine is { Length: > 0 })
                    info.ArgumentList.Add(commandLine[0]);
            }
            foreach (var argument in args) info.ArgumentList.Add(argument);
            // The Process handle is disposed at once; the new instance runs on without this one
            // waiting for it.
            using var _ = System.Diagnostics.Process.Start(info);
        }
        // Restart must not crash the host.
        catch (Exception exception) when (
            exception is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
        }
    }

    /// <summary>
    /// Shows the search rebuild's progress on the splash while it runs.
    /// </summary>
    private static void ShowSearchRebuildOnSplash(ApplicationHost host)
    {
        // A rebuild finishing inside MinimumBeforeProgressShows never
        // shows.
        var startedAt = host.Monotonic.Read().Elapsed;
        // Changed may fire from any thread; progress is read fresh on each event rather than
        // captured once.
        host.SearchRebuild.Changed += (_, _) =>
        {
            var progress = host.SearchRebuild.Progress;
            // An empty label clears the splash line once the rebuild stops, whether or not
            // progress was ever shown.
            if (!host.SearchRebuild.IsRunning)
            {
                App.ReportLaunchProgress(string.Empty);
                return;
            }
            // For example, a rebuild that started 150 ms ago stays silent, while one at 250 ms
            // shows "done of total".
            if (host.Monotonic.Read().Elapsed - startedAt < MinimumBeforeProgressShows) return;

            // Total picks the plural form, so a count of one and a count of many use different
            // wording.
            var label = host.InterfaceLanguages.Plural(
                SearchRebuildStringKeys.Progress,
                progress.Total,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["done"] = progress.Done.ToString(CultureInfo.InvariantCulture),
                    ["total"] = progress.Total.ToString(CultureInfo.InvariantCulture)
                });
            App.ReportLaunchProgress(label);
        };
    }

    // Runs the launch, then composes either the host or the refusal
    // screens for the application to show.
    private static void ComposeForLaunch(
        SystemClock clock,
        SystemMonotonicTime monotonic,
        Uuid7Generator ids,
        BackgroundScheduler scheduler,
        string[] args)
    {
        var launch = RunLaunch(clock, monotonic, ids);
        // Stored before anything else can throw, so the finally block in Main still disposes the
        // launch result.
        launched = launch;
        // The diagnostic log can only be opened after the launch, because the log folder comes
        // from the launch's resolved location; until then FaultTrap writes to NullLog.
        diagnostics = LaunchLog.Open(launch.Location, clock, launch.DeviceOrdinal, LogLevel.Information);
        LaunchLog.Write(diagnostics ?? (ILog)NullLog.Instance, launch);
        FaultTrap.Announce(launch.Location?.LogFolder);

        // A refused launch never binds the host; it writes what audit rows it can and leaves only
        // refusal screens to compose.
        if (!launch.Started)
        {
            AuditRefusal(clock, ids, launch);
            PrepareRefusal(launch, clock);
            return;
        }

        DispatcherThreadObserver? uiThread = null;
        // The UI-thread observer is attached only when the launch opened a writer; host.Reads then
        // gets the same observer, or null when there is none.
        if (launch.Writer is { } writer)
        {
            uiThread = new DispatcherThreadObserver(diagnostics ?? (ILog)NullLog.Instance);
            writer.Observer = uiThread;
        }
        host = ApplicationHost.Bind(
            clock, monotonic, ids, scheduler, launch, new LaunchAlertSink(), log: diagnostics ?? (ILog)NullLog.Instance);
        host.Reads.Observer = uiThread;
        host.PictureRenderer = new TalroVia.Presentation.Catalog.AvaloniaPictureRenderer();
        ShowSearchRebuildOnSplash(host);
        host.Prepare();
        // Blocks the worker thread until the factory-reset audit finishes; it never throws, so the
        // later steps always run.
        SeedForDevelopmentAsync(host, launch, args, diagnostics ?? (ILog)NullLog.Instance).GetAwaiter().GetResult();
        host.StartBranchNetworkAsync();
        // Launch and restore audit rows are written after Prepare and the branch-network start, so
        // host.Audit and host.BranchUid are available.
        LaunchAudit.TryWrite(host.Audit, launch, SystemIdentity.SystemActorUid, host.BranchUid);
        RestoreAudit.TryWrite(host.Audit, launch, SystemIdentity.SystemActorUid, host.BranchUid);
        var marker = InstallerMarker.Read(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData));
        host.Diagnostics.Write(
            LogLevel.Information, "install", "installer_marker",
            [
                LogField.Text("state", marker.State.ToString()),
                LogField.Text("mode", marker.Mode.ToString()),
                LogField.Text("firewall", marker.Firewall.ToString()),
                LogField.Text("writeCache", marker.WriteCache.ToString()),
                LogField.Text("edition", marker.Edition?.ToString() ?? "unrecorded"),
                LogField.Text("detail", marker.Detail)
            ]);
        notice = LaunchNotices.Recovery(host.InterfaceLanguages, launch, host.AlwaysPrintsReceipts, marker);
        host.CaptureStartupFacts();
        // These hooks are set last, so the application composes the shell only once every start-up
        // step on this thread has finished.
        App.ComposeShell = host.ComposeShell;
        App.ComposeNotice = () => notice;
        App.ComposeStartupScreen = host.ComposeStartupScreen;
    }

    /// <summary>
    /// The Avalonia builder for the executable.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        FontBootstrap.WithBundledFonts(AppBuilder.Configure<App>()
            .UsePlatformDetect()
            // The receipt's own face (ReceiptTypefaces.TalroViaLine, "fonts:Inter") comes from Avalonia.Fonts.Inter.
            .WithInterFont()
            .With(new Win32PlatformOptions { OverlayPopups = true })
            .With(new AvaloniaNativePlatformOptions { OverlayPopups = true })
            .With(new X11PlatformOptions { OverlayPopups = true }))
        .AfterSetup(_ =>
        {
            // The builder has created Dispatcher.UIThread by now.
            FaultTrap.HookDispatcher();
        });

    /// <summary>
    /// Every phase of the launch sequence, but nothing that touches the
    /// user interface.
    /// </summary>
    private static LaunchResult RunLaunch(SystemClock clock, SystemMonotonicTime monotonic, Uuid7Generator ids)
    {
        var configured = DataFolderFromEnvironment();

        // Training mode redirects to its own folder.
        var resolved = DataLocationResolver.ForThisMachine().Resolve(configured);
        // The training check uses the resolved folder, but when training is off the raw configured
        // value, possibly null, is passed on so the launch guard resolves it itself.
        var folder = TrainingMode.IsRequested(resolved.Folder)
            ? TrainingMode.FolderFor(resolved.Folder)
            : configured;

        var options = new LaunchOptions
        {
            LocationGuard = DataLocationGuard.ForThisMachine(),
            ConfiguredDataFolder = folder,
            Migrations = P0Migrations.All(),
            Clock = clock,
            Monotonic = monotonic,
            Ids = ids,
            AnchorEffectiveTime = clock.Anchor,
            PlausibilityFloor = SystemIdentity.PlausibilityFloor,
            DeviceMaterial = location => new DeviceMaterial(
                new DeviceKeyPairStore(
                    location.KeyringFolder,
                    new DpapiDeviceKeyring(location.KeyringFolder)).LoadOrCreatePublicKey(),
                SoftFingerprint.Compute(new EnvironmentMachineFacts())),
            DefaultDeviceName = DefaultDeviceNameSource(),
            PerUserFolder = ApplicationHost.PerUserFolder(),
            FactoryResetStarting = ShowClearingOnSplash,
            AppVersion = SystemIdentity.AppVersion,
            SystemActorUid = SystemIdentity.SystemActorUid,
            SystemBranchUid = SystemIdentity.UnconfiguredBranchUid,
            BackUpBeforeMigration = cancellationToken =>
                PreMigrationBackupAsync(folder, monotonic, cancellationToken)
        };

        return new LaunchSequence(options).RunAsync().GetAwaiter().GetResult();
    }

    private static Task<bool> PreMigrationBackupAsync(
        string configuredFolder,
        IMonotonicTime monotonic,
        CancellationToken cancellationToken)
    {
        // A cancelled token throws before any file work, so cancellation surfaces as a faulted
        // task rather than as false.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var location = DataLocationGuard.ForThisMachine().Resolve(configuredFolder);
            var result = PreChangeBackup.TakeBeforeMigration(
                location, monotonic, DateTimeOffset.UtcNow);
            return Task.FromResult(result.Succeeded);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // IO and access failures report false instead of throwing, leaving the launch sequence
            // to decide what a failed backup means.
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// The name a fresh installation names itself with, in English, when
    /// the edition has the feature; otherwise none.
    /// </summary>
    private static Func<string>? DefaultDeviceNameSource()
        => EditionFeatures.Has(Feature.AuthFressonary)
            ? () => EmbeddedCatalogs.LoadEnglish().TryGet(
                    SetupNetworkStringKeys.DefaultMasterName, out var resource)
                && !resource.IsPlural
                ? resource.Text
                : string.Empty
            : null;

    private static string? DataFolderFromEnvironment()
        => System.Environment.GetEnvironmentVariable("TALROVIA_DATA_FOLDER");

    /// <summary>
    /// The refused start's launch and device audit rows, when the
    /// datastore is open and the launch can record them.
    /// </summary>
    private static void AuditRefusal(
        SystemClock clock,
        Uuid7Generator ids,
        LaunchResult launch)
    {
        // Audit rows need both an open writer and a clock monitor; a refusal before the store
        // opens writes nothing.
        if (launch.Writer is not { } writer || launch.ClockMonitor is not { } monitor) return;
        if (!LaunchAudit.CanRecord(launch)) return;

        using var writer2 = new TalroVia.Persistence.Audit.AuditWriterService(
            writer, clock, ids, new LaunchAlertSink(),
            () => monitor.CurrentConfidence
                ?? launch.ClockAtStart?.Clock.Confidence
                ?? TimeConfidence.Unknown,
            new TalroVia.Persistence.Audit.AuditTerminal(launch.DeviceOrdinal, SystemIdentity.AppVersion));
        // A refused start has no configured branch, so rows are recorded under the unconfigured
        // branch identifier.
        LaunchAudit.TryWrite(writer2, launch, SystemIdentity.SystemActorUid, SystemIdentity.UnconfiguredBranchUid);
        DeviceAudit.TryWrite(writer2, launch, SystemIdentity.SystemActorUid, SystemIdentity.UnconfiguredBranchUid);
    }

    /// <summary>
    /// Writes a pending factory reset's audit row.
    /// </summary>
    private static async Task SeedForDevelopmentAsync(
        ApplicationHost host, LaunchResult launch, string[] args, ILog log)
    {
        await RaiseFactoryResetAuditAsync(host, launch, log).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes the factory-reset audit row when one is due. Never throws:
    /// a failure is written to the diagnostic log.
    /// </summary>
    private static async Task RaiseFactoryResetAuditAsync(
        ApplicationHost host, LaunchResult launch, ILog log)
    {
        try
        {
            var rows = await FactoryResetAudit.TryWriteAsync(
                host.Audit, launch, SystemIdentity.SystemActorUid, host.BranchUid).ConfigureAwait(false);
            if (rows > 0) log.Write(LogLevel.Information, "persistence.launch", "factory_reset_audited",
                [LogField.Number("rows", rows)]);
        }
        catch (Exception exception)
        {
            log.Write(LogLevel.Error, "persistence.launch", "factory_reset_audit_failed",
                [LogField.Text("type", exception.GetType().FullName),
                 LogField.Text("message", exception.Message)]);
        }
    }

    /// <summary>
    /// Reports a starting factory reset on the splash, in the language
    /// the reset request names.
    /// </summary>
    private static void ShowClearingOnSplash(FactoryResetRequest request)
    {
        var language = LaunchLanguage(request.LanguageCode);
        App.ReportLaunchProgress(language.Text(FactoryResetLaunchStringKeys.Clearing));
    }

    /// <summary>
    /// An interface language for the splash and the refusals, switched to
    /// the given language code when it is recognised.
    /// </summary>
    private static InterfaceLanguage LaunchLanguage(string? languageCode)
    {
        // A fresh in-memory language store is used so the splash and refusals work without reading
        // settings from the refused data store.
        var language = new InterfaceLanguage(
            new EmbeddedCatalogSource(), new InMemoryInterfaceLanguageStore(), MissingResourcePolicy.ReportAndMark);
        if (!string.IsNullOrWhiteSpace(languageCode))
        {
            // An unrecognised code leaves the default language in place rather than stopping the
            // refusal screen.
            try { language.SelectLanguage(LanguageTag.For(languageCode)); }
            catch (Exception) { /* the default language stays */ }
        }
        return language;
    }

    /// <summary>
    /// Prepares the refusal notice, the newer-data refusal when it can be
    /// composed, and the incomplete factory reset screen when that is the
    /// refusal.
    /// </summary>
    private static void PrepareRefusal(LaunchResult launch, IClock clock)
    {
        var language = LaunchLanguage(launch.FactoryReset?.LanguageCode);
        notice = LaunchNotices.Refusal(language, launch);
        // Clearing ComposeShell keeps the main screen from being built over data the launch
        // refused.
        App.ComposeShell = null;
        App.ComposeNotice = () => notice;
        NewerDataRefusalViewModel? newer;
        try
        {
            // IO and access failures while composing the newer-data refusal just leave that screen
            // out; the general refusal notice still shows.
            newer = NewerDataRefusal.TryCompose(language, launch, App.RequestRestart, clock);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            newer = null;
        }
        App.ComposeNewerDataRefusal = newer is null ? null : () => newer;
        // The factory-reset screen is offered only when the refusal reason is
        // FactoryResetIncomplete; any other refusal leaves it null.
        App.ComposeFactoryResetIncomplete = launch.Refusal is
            { Refusal: LaunchRefusal.FactoryResetIncomplete }
            ? () => new FactoryResetIncompleteViewModel(
                language, TelmeZoSupport.Grouped("+15550100123"), App.RequestRestart)
            : null;
    }

    private static readonly TimeSpan MinimumBeforeProgressShows =
        TimeSpan.FromMilliseconds(200);
}
