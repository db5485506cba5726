/*
 * Composes the host's first-run access portal, the account-funding entry, card-settlement sweeps,
 * catalogue operations, cloud access, attendance pay settings and backup operations, mostly as
 * lazily built or once-assigned members of the partial host. Several members are built on first
 * use under a gate, so concurrent first callers share one instance. ComposeCloudAccess must run
 * before AccessCloud, AccessIdentifyRequests and AccessDeviceFacts are non-null. ConstructBackup
 * must run before StartBackupSchedule, which reads the BackupSchedule it assigns. Card-settlement
 * sweeps run from a timer or on demand, but at most one at a time and only on a coordinator
 * branch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>Builds the first-run portal and returns it for the window to show.</summary>
    public (TalroVia.Presentation.Access.AccessPageHostViewModel Model, TalroVia.Presentation.Access.AccessPageHostView View) ComposeAccessPages(
        TalroVia.Application.Onboarding.Access.IAccessCloudClient cloud,
        TalroVia.Application.Onboarding.Access.IIdentifyRequestFactory requests,
        Action? connectToMasterPc = null,
        IEnumerable<TalroVia.Presentation.Access.IAccessPageProvider>? pageProviders = null)
    {
        // Only the cloud client and the request factory are required; the Master PC action and the
        // extra page providers may be null.
        ArgumentNullException.ThrowIfNull(cloud);
        ArgumentNullException.ThrowIfNull(requests);

        // The launcher and clipboard writer take a function rather than a window, so the main
        // window is looked up each time they are used, not now.
        var launcher = new TalroVia.Presentation.Help.AvaloniaExternalLauncher(() => MainWindow());
        var clipboard = new TalroVia.Presentation.Help.AvaloniaClipboardWriter(() => MainWindow());
        // One sign-in object is shared by the sign-up page and the trial-used page.
        var signIn = new TalroVia.Application.Onboarding.Access.AccessSignIn(
            AccessGoogleSignIn,
            AccessPendingSignInLink,
            requests,
            new TalroVia.Application.Onboarding.Access.AccessIdentifier(cloud, TimeProvider.System));
        // spare stays null unless a Master PC action was supplied, and the sign-up provider then
        // gets no corner action.
        TalroVia.Presentation.Access.CornerAction? spare = null;
        OfferMasterPcCorner(connectToMasterPc, ref spare);
        var region = new TalroVia.Persistence.Device.PlatformSystemRegion();
        List<TalroVia.Presentation.Access.IAccessPageProvider> providers =
        [
            new TalroVia.Presentation.Access.SignUpPageProvider(InterfaceLanguages, signIn, Connectivity, launcher, clipboard, region,
                FormatterNow(), TimeProvider.System, spare),
        ];
        // Pages are listed in the order sign-up, onboarding, trial-used, then any caller-supplied
        // providers; the onboarding page is told this computer holds no licence.
        providers.Add(new TalroVia.Presentation.Access.Onboarding.OnboardingPageProvider(InterfaceLanguages, TalroVia.Core.Localisation.CountryPresets.Shipped,
            region, FormatterNow(), () => Clock.Effective, new TalroVia.Application.Onboarding.Access.AccessCredentials(UserAdministration),
            Ids, licenceHeldByThisComputer: false,
            support: new TalroVia.Application.Onboarding.Access.SupportContact("+15550100100", "+15550100100"),
            launcher, clipboard));
        // Adds the trial-used page after onboarding, reusing the same sign-in and launcher.
        AddTrialUsedPage(providers, signIn, launcher);
        // A null pageProviders adds nothing.
        providers.AddRange(pageProviders ?? []);
        // The page host drives account set-up through AccessSetup, which reads and writes the
        // stored set-up record.
        var model = new TalroVia.Presentation.Access.AccessPageHostViewModel(AccessSetup, providers);
        // Attached before Start, so anything the session announces from then on reaches the
        // notifier.
        model.Session.Announced += (_, text) => Notifier.Info(text);
        // Status slot 0 is set from the current connectivity at once, so it is correct before the
        // first change event arrives.
        ComposeShell().Status[0].Update(Connectivity.IsOnline ? TalroVia.Presentation.Status.StatusState.Ok : TalroVia.Presentation.Status.StatusState.Degraded,
            Connectivity.IsOnline ? TalroVia.Presentation.Localisation.StringKeys.ConnectivityOnline : TalroVia.Presentation.Localisation.StringKeys.ConnectivityOffline);
        // Each connectivity change queues the same update on the UI thread through Post; the
        // handler stays subscribed for the host's lifetime.
        Connectivity.Changed += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            ComposeShell().Status[0].Update(Connectivity.IsOnline ? TalroVia.Presentation.Status.StatusState.Ok : TalroVia.Presentation.Status.StatusState.Degraded,
                Connectivity.IsOnline ? TalroVia.Presentation.Localisation.StringKeys.ConnectivityOnline : TalroVia.Presentation.Localisation.StringKeys.ConnectivityOffline));
        // Start runs only after every provider and handler is in place.
        model.Start();
        return (model, new TalroVia.Presentation.Access.AccessPageHostView(model));
    }

    private void OfferMasterPcCorner(Action? connect, ref TalroVia.Presentation.Access.CornerAction? corner)
    {
        // With no action, the corner passed in by reference is left as it was.
        if (connect is null) return;
        corner = TalroVia.Presentation.Features.Lan.MasterPcCorner.Create(InterfaceLanguages, connect);
    }

    private void AddTrialUsedPage(List<TalroVia.Presentation.Access.IAccessPageProvider> providers,
        TalroVia.Application.Onboarding.Access.AccessSignIn signIn, TalroVia.Presentation.Help.IExternalLauncher launcher) =>
        providers.Add(new TalroVia.Presentation.Licensing.TrialAlreadyUsedPageProvider(InterfaceLanguages, signIn, launcher));

    /// <summary>The one record's store — durable across steps and across runs.</summary>
    public TalroVia.Application.Onboarding.Access.IAccessSetupStore AccessSetupStore =>
        accessSetupStore ?? (accessSetupStore = new TalroVia.Persistence.Stores.SqliteAccessSetupStore(writer));

    /// <summary>The datastore seal's store.</summary>
    public TalroVia.Application.Onboarding.Access.IDatastoreSealStore DatastoreSeal =>
        datastoreSealStore ?? (datastoreSealStore = new TalroVia.Persistence.Stores.SqliteDatastoreSealStore(writer));

    /// <summary>Account set-up over the one record.</summary>
    public TalroVia.Application.Onboarding.Access.AccessSetupFlow AccessSetup =>
        accessSetup ??= new TalroVia.Application.Onboarding.Access.AccessSetupFlow(
            new TalroVia.Application.Onboarding.Access.AccessFlowNavigator(TalroVia.Core.Editions.EditionFeatures.Has(TalroVia.Core.Editions.Feature.Datastore)),
            AccessSetupStore, new TalroVia.Application.Onboarding.Access.AccessCredentials(UserAdministration), Ids, Clock);

    /// <summary>The Accounts funding entry, composed on first use.</summary>
    internal TalroVia.Presentation.IMoneyAccountFunding AccountFunding
    {
        get
        {
            // The gate is held for the whole getter, so two threads asking at once compose one
            // funding entry.
            using var guard = accountFundingGate.EnterScope();
            return accountFunding ??= ComposeAccountFunding();
        }
    }

    /// <summary>What the Accounts folder shows, prepared alongside the entry.</summary>
    public TalroVia.Presentation.ViewModels.MoneyAccountFundingViewModel AccountFundingModel
    {
        get
        {
            // Reading AccountFunding runs ComposeAccountFunding on first use, which sets
            // accountFundingModel as a side effect; this is what makes the null-forgiving read
            // below hold.
            _ = AccountFunding;
            return accountFundingModel!;
        }
    }

    private TalroVia.Presentation.MoneyAccountFunding ComposeAccountFunding()
    {
        // The store is bound to this device's ordinal, base currency and branch, and its writes go
        // through the audit wrapper.
        var store = new TalroVia.Persistence.Finance.SqliteAccountFundingStore(writer, Clock, clockConfidence, DeviceOrdinal,
            BaseCurrency, BranchUid, WithinAudit(Ids));
        // The operation resolves the business day from the effective clock each time it runs, not
        // once at composition.
        var operation = new TalroVia.Application.Finance.FundAccountOperation(Accounts, store, Ids, Audit, Clock,
            () => BusinessCalendar().DayOf(Clock.Effective), BranchUid, RegisterUid, new TalroVia.Application.Security.BranchRoleSource(token => BranchRole.CurrentAsync(token)));
        // The model is stored in the field in the same step as it is built, so AccountFundingModel
        // can return it. The lookup yields null for an unknown account id; otherwise it gives the
        // account's uid, name, current balance and active flag.
        var viewModel = accountFundingModel = new TalroVia.Presentation.ViewModels.MoneyAccountFundingViewModel(
            InterfaceLanguages, FormatterNow, Permissions, operation,
            accountId => Accounts.Find(accountId) is { } account
                ? new TalroVia.Presentation.ViewModels.FundingAccountView(account.Uid, account.Name, Accounts.BalanceOf(account), account.IsActive)
                : null,
            () => BusinessCalendar().DayOf(Clock.Effective), Ids, WriteOwnership, Notifier);
        // The window is cast with as, so the entry gets null whenever the main window is not a
        // ShellWindow.
        return new TalroVia.Presentation.MoneyAccountFunding(() => MainWindow() as TalroVia.Presentation.ShellWindow, viewModel);
    }

    /// <summary>
    /// Applies the payment presets for the current business type, acting as the system actor below
    /// rather than as a signed-in user.
    /// </summary>
    private Task<TalroVia.Application.Settings.PaymentPresetOutcome> ApplyBusinessTypePaymentsAsync(CancellationToken cancellationToken) =>
        new TalroVia.Application.Settings.BusinessTypePaymentApplier(PaymentMethods, ConfigurePaymentMethod, SaveRefundPolicy, RefundPolicySource)
            .ApplyAsync(PaymentPresetActor(), CurrentBusinessType(), cancellationToken);

    /// <summary>
    /// The system actor holds exactly two permissions, finance account management and settings
    /// management, both with unbounded limits.
    /// </summary>
    private static TalroVia.Application.Security.UserActor PaymentPresetActor() => new(SystemIdentity.SystemActorUid,
        TalroVia.Application.Security.EffectivePermissionSet.Of(new KeyValuePair<TalroVia.Application.Security.PermissionKey, TalroVia.Application.Security.PermissionLimit>[]
        {
            new(TalroVia.Application.Security.Permissions.FinanceAccountManage, TalroVia.Application.Security.PermissionLimit.Unbounded),
            new(TalroVia.Application.Security.Permissions.SettingsManage, TalroVia.Application.Security.PermissionLimit.Unbounded),
        }));

    // ---- Card-settlement accounts ----

    /// <summary>The one card-settlement ledger, composed on first use.</summary>
    internal TalroVia.Application.Finance.ICardSettlementStore CardSettlements
    {
        get
        {
            // Shares the gate with StartCardSettlements, so the ledger is created once even when
            // the timer and a caller race.
            using var guard = cardSettlementGate.EnterScope();
            return cardSettlementStore ??= new TalroVia.Persistence.Finance.SqliteCardSettlementStore(writer, Clock, clockConfidence, DeviceOrdinal, BaseCurrency, BranchUid);
        }
    }

    /// <summary>A transfer store wired for sequence allocation; shared by the picker and the poster.</summary>
    internal TalroVia.Persistence.Finance.SqliteTransferStore NewTransferStore() => new(writer, NumberingSeries, Clock,
        clockConfidence, BusinessCalendar(), BaseCurrency, BranchUid, DeviceOrdinal, Operations, oplog, Ids,
        WithinAudit(Ids), BelowZeroPolicyNow);

    /// <summary>The posting primitive, available the moment the host is composed.</summary>
    internal TalroVia.Application.Finance.CardSettlementPoster NewCardSettlementPoster() =>
        new(Accounts, CardSettlements, NewTransferStore(), Ids, Audit, BranchUid);

    /// <summary>Sweeps after a first delay and thereafter at a fixed interval.</summary>
    private void StartCardSettlements()
    {
        // The gate together with the null check means a second call returns without creating a
        // second timer.
        using var guard = cardSettlementGate.EnterScope();
        if (cardSettlementTimer is not null) return;
        // The static callback gets the host through the state argument instead of a capture; the
        // Task from the sweep is not awaited, so the timer thread does not wait for it.
        cardSettlementTimer = TimeProvider.System.CreateTimer(static state =>
        {
            ((ApplicationHost)state!).RunCardSettlementsGuardedAsync();
        }, this, CardSettlementFirstDelay, CardSettlementEvery);
    }

    /// <summary>Right after the slip saves, the company account should already show the card net.</summary>
    internal void RunCardSettlementsSoon() => Task.Run(RunCardSettlementsGuardedAsync);

    /// <summary>Sweeps unless the previous sweep is still running.</summary>
    private async Task RunCardSettlementsGuardedAsync()
    {
        // The flag moves from 0 to 1 only if no sweep holds it; when a sweep is already running
        // this call returns at once, and since that return is before the try, it leaves the flag
        // alone.
        if (Interlocked.CompareExchange(ref cardSettlementRunning, 1, 0) != 0) return;
        try
        {
            // Only the coordinator branch posts settlements; any other role returns here, and the
            // finally still clears the flag.
            if (await BranchRole.CurrentAsync().ConfigureAwait(false) != TalroVia.Application.Network.BranchRole.Coordinator) return;
            // A fresh runner and poster, and with it a fresh transfer store, are built for each
            // sweep; the run acts as the system actor and cannot be cancelled.
            var run = await new TalroVia.Application.Finance.CardSettlementRunner(Accounts, CardSettlements, NewCardSettlementPoster(),
                Ids, () => BusinessCalendar().DayOf(Clock.Effective), BranchUid, SystemIdentity.SystemActorUid, BaseCurrency)
                .RunAsync(CancellationToken.None).ConfigureAwait(false);
            // A run that only has waiting items logs nothing: prepared 0, posted 0, waiting 3
            // writes no line, while prepared 1 logs all three counts.
            if (run.Prepared > 0 || run.Posted > 0)
                Diagnostics.Write(TalroVia.Core.Diagnostics.LogLevel.Information, "card_settlement", "run",
                    TalroVia.Core.Diagnostics.LogField.Number("prepared", run.Prepared),
                    TalroVia.Core.Diagnostics.LogField.Number("posted", run.Posted),
                    TalroVia.Core.Diagnostics.LogField.Number("waiting", run.Waiting));
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            // Cancellation is not caught here and propagates; any other failure is logged by its
            // type name only, without its message.
            Diagnostics.Write(TalroVia.Core.Diagnostics.LogLevel.Error, "card_settlement", "run_failed",
                TalroVia.Core.Diagnostics.LogField.Text("failure", error.GetType().Name));
        }
        finally { Volatile.Write(ref cardSettlementRunning, 0); }
    }

    // ---- Catalogue operations ----

    /// <summary>Catalogue management over units, categories, brands and products.</summary>
    public TalroVia.Application.Catalog.CatalogueOperations CatalogueOps { get; private set; } = null!;

    private void ConstructCatalogueOperations(TalroVia.Core.Capabilities.IIdGenerator ids, TalroVia.Application.Security.BranchRoleSource branchRole)
    {
        // CatalogueOps must be assigned before the attribute summaries are composed, because they
        // are handed this same instance.
        CatalogueOps = new(Units, Categories, Brands, Products,
            new TalroVia.Persistence.Stores.SqliteCatalogueCountSource(writer), ids, audit,
            BranchUid, RegisterUid, branchRole);
        // Attribute summaries compose over the same operations.
        ComposeAttributeSummaries(CatalogueOps);
    }

    // ---- Cloud-backed access ----

    /// <summary>
    /// Connects the client to the cloud service: the one long-lived HTTP client, with its recycling lifetime and
    /// its 30-second timeout, a device-authenticated transport signed with the device's own key, and an
    /// access device over this computer's readings. When the device has a UID, an endpoint override is set and
    /// a public key exists, telemetry rides along on the same authenticated transport.
    /// </summary>
    private void ComposeCloudAccess(TalroVia.Persistence.Location.DataLocation location, TalroVia.Persistence.Startup.LaunchResult launch, TalroVia.Core.Diagnostics.ILog log)
    {
        // The key pair store reads from the keyring folder; the transport, access device and
        // telemetry check below all use it.
        var deviceKeyPair = new TalroVia.Persistence.Keyring.DeviceKeyPairStore(location.KeyringFolder, DeviceKeyring);
        var cloudOverride = CloudEndpointOverride.Read();
        // The base address comes from the configured cloud URL, adjusted by any endpoint override
        // read from local settings.
        var cloudBase = TalroVia.Adapters.Cloud.CloudEndpoint.Resolve(SystemIdentity.CloudApiBaseUrl, cloudOverride);
        // Pooled connections are recycled after two minutes, so a long-lived client still reopens
        // connections and picks up address changes.
        cloudHttpClient = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(2) }) { Timeout = TimeSpan.FromSeconds(30) };
        var deviceUid = launch.DeviceUid;
        // Without a device UID the transport gets Guid.Empty, and its private-key loader returns
        // null instead of reading the keyring; the clock is read on every request.
        var deviceHttp = new TalroVia.Adapters.Cloud.FlsDeviceHttpTransport(cloudHttpClient, deviceUid ?? Guid.Empty,
            () => deviceUid is null ? null : deviceKeyPair.LoadPrivateKey(), () => clock.SystemUtc);
        var readings = TalroVia.Persistence.Device.PlatformReadings.ForThisComputer();
        // The access device takes the UID through a function, and the same readings instance also
        // feeds the signal and fingerprint sources.
        var accessDevice = new TalroVia.Persistence.Device.PlatformAccessDevice(() => deviceUid, deviceKeyPair.LoadOrCreatePublicKey,
            new TalroVia.Persistence.Keyring.CloudRecoverySecretStore(location.KeyringFolder, DeviceKeyring), readings,
            new TalroVia.Persistence.Device.PlatformMachineSignalSource(readings), new TalroVia.Persistence.Device.PlatformSoftFingerprintSource(readings),
            SystemIdentity.AppVersion, BuildEditionOrBasic);
        // accessDevice is passed twice, once as the identify-request factory and once as the
        // device facts.
        ComposeAccessCloud(new TalroVia.Adapters.Cloud.AccessCloudHttpClient(cloudHttpClient, deviceHttp, cloudBase, () => clock.SystemUtc, log),
            accessDevice, accessDevice);
        // Google sign-in for the access pages, composed only where a client secret is configured.
        ComposeGoogleSignIn(clock);
        // The licence check-in rides the same client: scheduled once the interface has started, and asked by "check now".
        checkInService = new TalroVia.Application.Licensing.DeviceCheckInService(AccessCloud, CheckInStore,
            new TalroVia.Persistence.Device.PlatformSoftFingerprintSource(readings), TokenId, AcceptCheckInToken, LicenceStanding, clock,
            SystemIdentity.AppVersion, BuildEditionOrBasic, TelephoneStore, audit, SystemIdentity.SystemActorUid, Branch,
            new TalroVia.Persistence.Device.PlatformMachineSignalSource(readings).Read);
        // Telemetry needs all three conditions; because of short-circuit evaluation,
        // LoadOrCreatePublicKey is only called once the UID and the override are both present.
        if (deviceUid is not null && TalroVia.Adapters.Cloud.CloudEndpoint.Override(cloudOverride) is not null
            && deviceKeyPair.LoadOrCreatePublicKey() is not null)
            CloudTelemetry = new TalroVia.Application.Telemetry.CloudTelemetryService(
                new TalroVia.Persistence.Stores.SqliteCloudTelemetryStore(writer),
                new TalroVia.Adapters.Cloud.CloudTelemetryHttpClient(deviceHttp, cloudBase), Ids, clock, SystemIdentity.AppVersion);
    }

    /// <summary>The cloud access client; null until <see cref="ComposeCloudAccess"/> has run.</summary>
    public TalroVia.Application.Onboarding.Access.IAccessCloudClient? AccessCloud { get; private set; }

    /// <summary>Builds the identify request this computer sends with a Google sign-in.</summary>
    public TalroVia.Application.Onboarding.Access.IIdentifyRequestFactory? AccessIdentifyRequests { get; private set; }

    /// <summary>This computer's device facts, as registration sends them.</summary>
    public TalroVia.Application.Onboarding.Access.IAccessDeviceFacts? AccessDeviceFacts { get; private set; }

    /// <summary>Publishes the cloud client and this computer's access device for the access pages and registration.</summary>
    private void ComposeAccessCloud(TalroVia.Application.Onboarding.Access.IAccessCloudClient cloud,
        TalroVia.Application.Onboarding.Access.IIdentifyRequestFactory requests, TalroVia.Application.Onboarding.Access.IAccessDeviceFacts device)
    {
        // Until this runs, all three properties stay null.
        AccessCloud = cloud;
        AccessIdentifyRequests = requests;
        AccessDeviceFacts = device;
    }

    // ---- DataPurge and DataAudit ----

    /// <summary>The one reading seam.</summary>
    public TalroVia.Persistence.Engine.DatastoreReads Reads { get; }

    // ---- StaffPay: the rules behind an attendance row's pay ----

    /// <summary>
    /// The attendance settings carry the pay configuration for an actor who may set up pay. Availability is
    /// read each time it is asked, so it follows whether this terminal originates writes without restarting.
    /// </summary>
    private void ComposeAttendancePaySettings(Func<TalroVia.Application.Security.UserActor?> actor,
        ref Func<Avalonia.Controls.Control>? build, ref Func<bool>? available)
    {
        // The actor is asked once, when composing; without an actor or the PaySetup permission,
        // build and available keep whatever the caller passed in.
        var asker = actor();
        if (asker is null || !asker.Permissions.Has(TalroVia.Application.Security.Permissions.PaySetup)) return;
        // The write-ownership read runs on each call, not once here.
        available = () => WriteOwnership.Read().ThisTerminalOriginates;
        build = () =>
        {
            // StaffPay is only resolved when the settings view is built, not when this method
            // runs.
            var operations = StaffPay;
            var viewModel = new TalroVia.Presentation.Features.StaffPay.AttendancePaySettingsViewModel(
                new TalroVia.Presentation.Features.StaffPay.StaffSetupServices(operations.PayRules, operations.SetRules,
                    operations.NewHoliday, operations.DropHoliday, actor, InterfaceLanguages, FormatterNow(), BaseCurrency,
                    () => BusinessCalendar().DayOf(Clock.Effective), () => Ids.NewId(),
                    uid => Users.Find(uid) is { } user ? TalroVia.Application.StaffPay.PayInputBuilder.NameOf(user) : string.Empty)
                { Notifier = Notifier, DraftLeave = DraftLeave });
            // Loading starts before the view is returned, so the view binds to a model that is
            // still filling.
            viewModel.LoadAsync();
            return new TalroVia.Presentation.Views.AttendancePaySettingsView { DataContext = viewModel };
        };
    }

    // ---- Backup ----

    private void ConstructBackup(TalroVia.Core.Capabilities.IIdGenerator ids, TalroVia.Core.Capabilities.IMonotonicTime monotonic,
        TalroVia.Application.Settings.SettingScopeContext scope, TalroVia.Persistence.Location.DataLocation location,
        TalroVia.Application.Sync.ICostFoldRunner costFoldRunner)
    {
        // BackupHistory comes first because verification, taking, scheduling, preview and purge
        // all read it.
        BackupHistory = new TalroVia.Persistence.Stores.SqliteBackupHistoryStore(writer, DeviceOrdinal);
        Backups = new TalroVia.Application.Backup.RecordedBackupVerification(BackupHistory);
        // A live session also knows where the practice copy lives, so that copy can be archived and guarded
        // on restore; a training session has no separate practice copy.
        var isLiveSession = !TalroVia.Persistence.Training.TrainingMode.IsTrainingFolder(location.Folder);
        // The practice datastore path is only used in a live session; in a training session the
        // practice source is null, and the restore guard tests isLiveSession before it touches the
        // path.
        var practiceDatastorePath = isLiveSession ? Path.Combine(TalroVia.Persistence.Training.TrainingMode.FolderFor(location.Folder), "talrovia.db") : string.Empty;
        // The practice source tells whether training mode is requested and whether the practice
        // file exists, and archives that file with its own archiver.
        var practiceSource = isLiveSession
            ? new TalroVia.Application.Backup.PracticeBackupSource(() => TalroVia.Persistence.Training.TrainingMode.IsRequested(location.Folder),
                () => File.Exists(practiceDatastorePath),
                new TalroVia.Persistence.Backup.DatastoreArchiver(practiceDatastorePath, monotonic, TalroVia.Persistence.Migrations.P0Migrations.All().Max(m => m.Version)))
            : null;
        // Each archiver, like the restore adapter, is given the highest version in the migration
        // list; with versions 1 to 12 that is 12.
        TakeBackup = new TalroVia.Application.Backup.TakeBackupOperation(BackupHistory,
            new TalroVia.Persistence.Backup.DatastoreArchiver(location.DatastorePath, monotonic, TalroVia.Persistence.Migrations.P0Migrations.All().Max(m => m.Version)),
            ids, clock, () => location.BackupFolder,
            audit, BranchUid, RegisterUid, practiceSource);
        ChangeBackupFolder = new TalroVia.Application.Backup.ChangeBackupFolderOperation(() => location.BackupFolder,
            () => location.Folder, location.UseBackupFolder,
            audit, BranchUid, RegisterUid);
        // Scheduled backups reuse TakeBackup and run as the system actor.
        BackupSchedule = new TalroVia.Application.Backup.ScheduledBackup(BackupHistory, TakeBackup, clock, SystemIdentity.SystemActorUid);
        // Staged restores pass through PagesDroppedWhenStaged with ClearPages, take backups with
        // TakeBackup, and the guard reports the practice copy's last write time (weekday, day,
        // month, year, 12-hour time) in the current culture.
        RestoreDatastore = new TalroVia.Application.Backup.RestoreFromBackupOperation(
            new PagesDroppedWhenStaged(new TalroVia.Persistence.Backup.StagedRestoreAdapter(location.Folder, TalroVia.Persistence.Migrations.P0Migrations.All().Max(m => m.Version),
                NewerDataRefusal.RunningVersion(SystemIdentity.AppVersion), () => clock.SystemUtc), ClearPages),
            TakeBackup, audit, BranchUid, RegisterUid,
            new TalroVia.Application.Backup.PracticeArtifactGuard(() => isLiveSession && File.Exists(practiceDatastorePath),
                () => File.GetLastWriteTimeUtc(practiceDatastorePath).ToString("ddd, d MMM yyyy, h:mm tt")));
        // Purges run inside a maintenance guard scope on the same writer.
        HistoryPurgeStore = new TalroVia.Persistence.Backup.DataPurge.SqliteHistoryPurgeStore(writer,
            new TalroVia.Persistence.Audit.MaintenanceGuardScope(writer, clock, ids, clockConfidence), clock, ids,
            DeviceOrdinal, BranchUid, SystemIdentity.AppVersion, BaseCurrency);
        // Preview and purge share the purge store and backup history; only the purge step needs
        // approver verification and the cost-fold runner.
        PreviewHistoryPurge = new TalroVia.Application.Backup.PreviewHistoryPurgeOperation(HistoryPurgeStore, BackupHistory, clock, audit, BranchUid, RegisterUid);
        PurgeHistory = new TalroVia.Application.Backup.PurgeHistoryOperation(HistoryPurgeStore, BackupHistory, approverVerification,
            clock, BusinessDayNow, audit, BranchUid, RegisterUid, costFoldRunner);
    }

    /// <summary>Starts the scheduled backup on the host's scheduler.</summary>
    private void StartBackupSchedule()
    {
        // The handle returned by Start is kept in schedules; BackupSchedule is null until
        // ConstructBackup has run.
        schedules.Add(BackupSchedule.Start(Scheduler));
    }

}
