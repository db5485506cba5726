/*
 * Composes the first-run access flow and hands its result to the first signed-in session. The
 * finishing step records which administrator the new shop names in firstAdministratorHandOff.
 * EnterAfterSetup then consumes that value once and signs in only a matching, active
 * administrator. The setup checklist is rebuilt on each read, trimmed to rows that this build's
 * edition includes and that the user's navigation can reach. Licence acceptance is composed lazily
 * on first use. Registration with the cloud is started as background work, once per host, and
 * telephone setup can finish a shop before the cloud answers.
 */
using System.Threading;
using Avalonia.Controls;
using TalroVia.Adapters.Cloud;
using TalroVia.Application.Licensing;
using TalroVia.Application.Numbering;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Auditing;
using TalroVia.Core.Editions;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Access;
using TalroVia.Presentation.Access.Finishing;
using TalroVia.Presentation.Features.Lan;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Navigation;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Builds the access pages with a finishing page and a connect-to-master-PC page. The finishing
    /// session's callbacks route the administrator to Sales or Products, open checklist rows, and
    /// record rows on the live checklist.
    /// </summary>
    private AccessPageHostView ComposeAccessFlowScreen(Action<Control> show)
    {
        var session = new FinishingSession(
            ReadyFactsNow,
            administrator => EnterAfterSetup(administrator, NavigationDestination.Sales, show),
            administrator => EnterAfterSetup(administrator, NavigationDestination.Products, show),
            (row, administrator) => OpenChecklistRow(row, administrator, show),
            row => SetupChecklistNow.Record(row));
        OfferTelephoneSetup(session);
        var finishing = new FinishingPageProvider(InterfaceLanguages, AccessFinishing, session, FormatterNow,
            TimeProvider.System,
            new AvaloniaExternalLauncher(() => MainWindow()),
            new AvaloniaClipboardWriter(() => MainWindow()),
            EditionFeatures.Has(Feature.RemoteSupport), EditionFeatures.Has(Feature.CloudServices));
        var providers = new List<IAccessPageProvider> { finishing };
        // The view model exists only after ComposeAccessPages returns, so the connect action reads
        // it through a closure. If connect is invoked before it is assigned below, it does
        // nothing.
        AccessPageHostViewModel composed = null;
        Action connect = null;
        // This must run before ComposeAccessPages, because it adds the page provider to the list
        // and fills in the connect action that the pages receive.
        OfferConnectToMasterPc(providers, show, () => composed, ref connect);
        var (viewModel, view) = ComposeAccessPages(AccessCloud, AccessIdentifyRequests, connect, providers);
        composed = viewModel;
        return view;
    }

    /// <summary>
    /// Adds the master-PC connection page. Completing that page makes this computer a master-PC
    /// client. Afterwards the window shows the restart notice if a restart is needed, otherwise the
    /// sign-in or locked-out screen.
    /// </summary>
    private void OfferConnectToMasterPc(List<IAccessPageProvider> providers, Action<Control> show,
        Func<AccessPageHostViewModel> host, ref Action connect)
    {
        providers.Add(new ConnectToMasterPcPageProvider(InterfaceLanguages, MasterPcConnector, TimeProvider.System,
            (_, _) =>
            {
                CompleteAsMasterPcClient();
                return Task.CompletedTask;
            },
            () => show(RestartNeededAfterConnect()
                ? ComposeRestartAfterConnectNotice()
                : ComposeSignInOrLockedOut(show, null))));
        // The null-conditional call keeps the action harmless while the host view model has not
        // yet been composed.
        connect = () => host()?.Apply(new AccessFlowEvent.ConnectToMasterPcChosen());
    }

    /// <summary>
    /// Returns true only when the administrator was signed in and the destination was reached.
    /// Every refusal replaces the window content through show and returns false.
    /// </summary>
    private bool EnterAfterSetup(Guid? administrator, NavigationDestination destination, Action<Control> show)
    {
        if (CurrencyChangedSinceLaunch())
        {
            show(ComposeCurrencyRestartNotice());
            return false;
        }
        // The hand-off is cleared before it is checked, so it can be used at most once, even when
        // the checks below fail.
        var handOff = firstAdministratorHandOff;
        firstAdministratorHandOff = null;
        // For example, if the finishing step handed off administrator A and A is passed here as an
        // active administrator, sign-in proceeds. A second call finds the hand-off null and falls
        // back to the sign-in screen.
        if (administrator is not { } administratorUid
            || handOff != administratorUid
            || Users.Find(administratorUid) is not { IsAdministrator: true, Status: UserStatus.Active } user)
        {
            show(ComposeSignInOrLockedOut(show, null));
            return false;
        }
        // The login audit entry is awaited synchronously, so it has been written before the
        // session is applied.
        Permissions.SignIn(administratorUid);
        Audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.Login,
            EntityType = AuditEntityType.User,
            EntityUid = administratorUid,
            ActorUid = administratorUid,
            AfterValue = AuditValue.FromText(user.Username.Display),
            Reason = "access-setup-completed",
            BranchUid = BranchUid,
            RegisterUid = RegisterUid,
            OnlineState = AuditOnlineState.Unknown,
        }, CancellationToken.None).GetAwaiter().GetResult();
        // When the branch record has no name or is missing, the business name from the profile
        // stands in.
        var branchName = Branches.Find(BranchUid)?.Name ?? BusinessNameOf(BusinessProfiles.Read());
        // With no register configured, the register name stays null.
        var registerName = RegisterUid is { } registerUid ? Registers.Find(registerUid)?.Name : null;
        ApplySignedInSession(administratorUid, false, branchName, registerName, show);
        // Sale needs no navigation after the session is applied; any other destination returns
        // whatever NavigateTo reports, and a sales-only shell's refusal is said on the till.
        if (destination == NavigationDestination.Sales || ComposeShell().NavigateTo(destination))
            return true;
        if (ComposeShell().IsSalesOnly)
            AnnounceLockedDestination();
        return false;
    }

    /// <summary>
    /// A new checklist is built on every read, so each caller sees the current state. The
    /// backup-location check passes only when the backup folder is not on the system drive.
    /// </summary>
    private SetupChecklist SetupChecklistNow => new(Products, Users, Printers, DeviceOrdinal, OnboardingState,
        EditionFeatures.Has(Feature.StaffAdmin), ChecklistBuildHas,
        () => BackupHistory.LastVerified() is not null,
        () => !BackupFolderChoice.IsOnSystemDrive(BackupFolder));

    /// <summary>
    /// Rows not tied to an edition feature fall to true. For example, Products, Printer, Staff and
    /// PaymentMethods are always included.
    /// </summary>
    private static bool ChecklistBuildHas(SetupChecklistRow row) => row switch
    {
        SetupChecklistRow.StaffPermissions or SetupChecklistRow.Approvals => EditionFeatures.Has(Feature.StaffAdmin),
        SetupChecklistRow.Backup or SetupChecklistRow.BackupLocation => EditionFeatures.Has(Feature.Backup),
        SetupChecklistRow.PointOfSaleRules or SetupChecklistRow.Returns or SetupChecklistRow.DayStart => EditionFeatures.Has(Feature.PosSettings),
        SetupChecklistRow.CreditSales => EditionFeatures.Has(Feature.Credit),
        SetupChecklistRow.ReceiptDesign => EditionFeatures.Has(Feature.ReceiptSettings),
        SetupChecklistRow.Numbering => EditionFeatures.Has(Feature.Numbering),
        SetupChecklistRow.LowStock => EditionFeatures.Has(Feature.Reorder),
        SetupChecklistRow.Devices => EditionFeatures.Has(Feature.Serials),
        SetupChecklistRow.SecondComputer => EditionFeatures.Has(Feature.Lan),
        SetupChecklistRow.PriceLists => EditionFeatures.Has(Feature.PriceLists),
        SetupChecklistRow.CustomerGroups => EditionFeatures.Has(Feature.CustomerGroups),
        SetupChecklistRow.AttendanceAndPay => EditionFeatures.Has(Feature.StaffPay),
        _ => true,
    };

    /// <summary>
    /// Gives each row the screen where it is reviewed. A row mapped to null can never count as
    /// reachable in SetupChecklistForThisUser.
    /// </summary>
    private static NavigationDestination? ReviewDestinationOf(SetupChecklistRow row) => row switch
    {
        SetupChecklistRow.Products => NavigationDestination.Products,
        SetupChecklistRow.Printer => NavigationDestination.SetupHardware,
        SetupChecklistRow.PaymentMethods => NavigationDestination.MoneyAccounts,
        SetupChecklistRow.Staff => NavigationDestination.StaffMembers,
        SetupChecklistRow.Returns => NavigationDestination.SetupReturns,
        SetupChecklistRow.StaffPermissions => NavigationDestination.StaffRoles,
        SetupChecklistRow.Approvals => NavigationDestination.StaffRoles,
        SetupChecklistRow.Backup => NavigationDestination.SetupBackup,
        SetupChecklistRow.BackupLocation => NavigationDestination.SetupBackup,
        SetupChecklistRow.TaxNumbers => NavigationDestination.SetupBusiness,
        SetupChecklistRow.PointOfSaleRules => NavigationDestination.SetupPointOfSale,
        SetupChecklistRow.CreditSales => NavigationDestination.SetupPointOfSale,
        SetupChecklistRow.OpeningBalances => NavigationDestination.MoneyAccounts,
        SetupChecklistRow.DayStart => NavigationDestination.SetupBusiness,
        SetupChecklistRow.ReceiptDesign => NavigationDestination.SetupReceiptDesign,
        SetupChecklistRow.Numbering => NavigationDestination.SetupNumbering,
        SetupChecklistRow.LowStock => NavigationDestination.StockReorder,
        SetupChecklistRow.Alerts => NavigationDestination.SetupAlerts,
        SetupChecklistRow.Devices => NavigationDestination.ProductsDevices,
        SetupChecklistRow.SecondComputer => NavigationDestination.SetupNetwork,
        SetupChecklistRow.PriceLists => NavigationDestination.ProductsPriceLists,
        SetupChecklistRow.CustomerGroups => NavigationDestination.CustomerGroups,
        SetupChecklistRow.AttendanceAndPay => NavigationDestination.StaffPay,
        _ => null,
    };

    private IReadOnlyList<SetupChecklistItem> SetupChecklistForThisUser()
    {
        // The set of destinations that the current permissions expose in navigation is used to
        // decide which rows this user can reach.
        var reachable = NavigationGenerator.Generate(Permissions, true)
            .Select(entry => entry.Destination)
            .ToHashSet();
        var reach = new SetupChecklistReach(
            reachable.Contains(NavigationDestination.Settings),
            WriteOwnership.Read().ThisTerminalOriginates,
            reachable.Contains(NavigationDestination.Products),
            reachable.Contains(NavigationDestination.StaffMembers),
            reachable.Contains(NavigationDestination.MoneyAccounts),
            Enum.GetValues<SetupChecklistRow>()
                .Where(row => ReviewDestinationOf(row) is { } destination && reachable.Contains(destination))
                .ToHashSet());
        // Without access to Settings, the user sees no checklist at all. SetupChecklistLeftNow
        // then counts 0.
        if (!reach.SettingsReachable) return Array.Empty<SetupChecklistItem>();
        return reach.Filter(SetupChecklistNow.Read());
    }

    private int SetupChecklistLeftNow() => SetupChecklistForThisUser().Count(item => !item.Done);

    /// <summary>
    /// Called by the finishing session when a checklist row is chosen on the finishing page.
    /// </summary>
    private void OpenChecklistRow(SetupChecklistRow row, Guid? administrator, Action<Control> show)
    {
        // Only the four first-run rows open a screen from here; any other row throws, so a new row
        // that can be opened this way has to be added.
        var destination = row switch
        {
            SetupChecklistRow.Products => NavigationDestination.Products,
            SetupChecklistRow.Printer => NavigationDestination.SetupHardware,
            SetupChecklistRow.PaymentMethods => NavigationDestination.MoneyAccounts,
            SetupChecklistRow.Staff => NavigationDestination.StaffMembers,
            _ => throw new ArgumentOutOfRangeException(nameof(row), row, "A checklist row with no destination."),
        };
        // Only the Printer row is recorded, and only once entry actually succeeds; a refused
        // entry records nothing.
        if (EnterAfterSetup(administrator, destination, show) && row == SetupChecklistRow.Printer)
            SetupChecklistNow.Record(row);
    }

    private ReadyFacts ReadyFactsNow()
    {
        // Takes the next number of the first sales-invoice series that has no fault. When no such
        // series exists, an empty string is used.
        var nextReceiptNumber = NumberingQueries.List(BusinessCalendar())
            .FirstOrDefault(preview => preview.Definition.DocumentType == NumberedDocumentType.SalesInvoice
                && preview.Fault == NumberingSeriesFault.None)
            ?.NextDocumentNumber ?? string.Empty;
        // Only enabled, unarchived, non-internal methods count. For example, four methods with one
        // archived and one internal give 2.
        var paymentMethodCount = PaymentMethods.List().Count(method =>
            method.IsEnabled && !method.IsArchived && method.BehaviourClass != PaymentBehaviourClass.Internal);
        return new ReadyFacts(nextReceiptNumber, paymentMethodCount, SetupChecklistNow.ReadFirstRun());
    }

    /// <summary>
    /// Uses the onboarding progress from the startup snapshot when one is given, otherwise reads
    /// the store. Completion is recorded only when it is missing or incomplete, so repeated calls
    /// add nothing.
    /// </summary>
    private void EnsureWizardCompletionRecorded(StartupFacts facts = null)
    {
        var progress = facts is not null ? facts.Onboarding : OnboardingState.Read();
        if (progress is null || !progress.IsComplete)
            OnboardingState.RecordCompletion(Clock.Effective);
    }

    private void StartLiteRegistration()
    {
        // Starts at most once per host, and only when both cloud access and device facts are
        // available.
        if (liteRegistration is not null || AccessCloud is not { } cloud || AccessDeviceFacts is not { } device) return;
        liteRegistration = new LiteRegistrationRetry(cloud, device, AccessSetupStore, DatastoreSeal, IssuedLicence, Clock,
            BuildEditionOrBasic);
        // The lambdas capture this local copy, so the immediate run and the periodic runs use the
        // same retry object. They do so even if the field is later changed.
        var retry = liteRegistration;
        // One attempt runs at once. The periodic schedule below then repeats attempts at
        // LiteRegistrationRetry.Every, and its handle is kept in schedules.
        Scheduler.Run(token => retry.TryAsync(token), CancellationToken.None);
        schedules.Add(Scheduler.SchedulePeriodic(LiteRegistrationRetry.Every, token => retry.TryAsync(token),
            CancellationToken.None));
    }

    /// <summary>
    /// Backing field for IssuedLicence; it stays null until the property is first read.
    /// </summary>
    private IIssuedLicenceAcceptor? issuedLicence;

    /// <summary>The acceptor of a licence the cloud issues with a setup or onboarding answer, composed on first use.</summary>
    private IIssuedLicenceAcceptor IssuedLicence
    {
        get
        {
            // The acceptor is composed only on the first read and reused afterwards.
            if (issuedLicence is null)
                ComposeIssuedLicenceAcceptor(ref issuedLicence!);
            return issuedLicence;
        }
    }

    private void ComposeIssuedLicenceAcceptor(ref IIssuedLicenceAcceptor acceptor)
    {
        // The acceptor receives three callbacks. The first is the licence-acceptance method. The
        // second records the managed licence binding at the effective clock time through a store
        // over writer. The third reads the business id from the current licence token, and it
        // yields null when there is no token.
        acceptor = new IssuedLicenceAcceptor(
            AcceptIssuedLicence,
            () => new SqliteLicenceBindingStore(writer).RecordManaged(Clock.Effective),
            () => LicenceState.Token?.Claims.BusinessId);
    }

    private void OfferTelephoneSetup(FinishingSession session)
    {
        // Phone setup stays available while the setup ticket's phone window is open, or while a
        // phone trial grant is live.
        session.TelephoneSetupOpen = () =>
            TelephoneSetupWindow.IsOpen(AccessSetup.Current.Ticket, Clock.Effective)
            || TelephoneStore.ReadLive() is { Kind: TelephoneGrantKind.Trial };
        // The finishing page opens telephone setup through this factory.
        session.SetUpByPhone = SetUpByTelephone;
    }

    private void StartTelephoneRegistration()
    {
        // Like the lite registration, this starts at most once and needs both cloud access and
        // device facts.
        if (telephoneRegistration is not null || AccessCloud is not { } cloud || AccessDeviceFacts is not { } device) return;
        var registration = ComposeTicketlessRegistration(cloud,
            async token =>
            {
                var state = AccessSetupStore.Read()?.State;
                // Without a stored setup state carrying an idempotency key, no request is built.
                if (state?.IdempotencyKey is not { } key) return null;
                var facts = await device.ReadAsync(token).ConfigureAwait(false);
                return AccessFinishingService.BusinessRequest(state, key, facts, BuildEditionOrBasic);
            },
            (created, _) => Task.FromResult(AcceptTelephoneRegistration(created)));
        // The registration runs once as background work; RunTelephoneRegistrationIfNeededAsync
        // decides whether it has anything to do.
        Scheduler.Run(token => RunTelephoneRegistrationIfNeededAsync(registration, token), CancellationToken.None);
    }

    /// <summary>
    /// Replaces refusal only when the data seal and the licence both carry a business id and the
    /// two differ. In every other case refusal is left as passed in. For example, seal business X
    /// with licence business Y yields the foreign-data notice, while a missing seal changes
    /// nothing.
    /// </summary>
    private void RefuseForeignLicence(StartupFacts facts, ref Control refusal)
    {
        var seal = facts is not null ? facts.Seal : DatastoreSeal.Read();
        if (seal?.BusinessId is { } sealedBusiness
            && LicenceState.Token?.Claims.BusinessId is { } licensedBusiness
            && licensedBusiness != sealedBusiness)
            refusal = ComposeForeignDataNotice();
    }

    /// <summary>
    /// The monitor is created on first read and then reused.
    /// </summary>
    public IConnectivityMonitor Connectivity => connectivity ??= new NetworkChangeConnectivityMonitor();

    /// <summary>
    /// The finishing step of the access flow: the shop is made (seeded, sealed, registered), and the administrator
    /// it names is handed to the first sign-in after setup.
    /// </summary>
    private IAccessFinishing AccessFinishing => new HandOffFinishing(NewAccessFinishingService(),
        shop => firstAdministratorHandOff = shop.AdministratorUid);

    /// <summary>The finishing service over this computer's cloud access, setup record, seal and first-run seeding.</summary>
    private AccessFinishingService NewAccessFinishingService() => new(
        AccessCloud!, AccessDeviceFacts!, AccessSetupStore, DatastoreSeal, FirstRunSeeder,
        TalroVia.Core.Localisation.CountryPresets.Shipped, new TalroVia.Persistence.Device.PlatformSystemRegion(),
        AccountLink, IssuedLicence, new CompletionHooks(RunFirstRunCompletionHooks), OnboardingState, Audit, Clock,
        new AccessFinishingOptions(EditionFeatures.Has(Feature.Licence), BuildEditionOrBasic, BranchUid));

    /// <summary>
    /// The telephone setup page the finishing step opens: once a trial is granted by phone the shop is finished
    /// without the cloud's answer (its seal pending), and the finished shop goes back to the finishing page.
    /// </summary>
    private object SetUpByTelephone(TelephoneSetupRequest request)
    {
        // The telephone setup page reads the stored setup state and this device's id when needed.
        // Its completion finishes the pending shop with the telephone-setup seal source and no
        // cloud answer.
        var (_, view) = ComposeTelephoneSetup(
            () => AccessSetupStore.Read()?.State,
            () => Launch.DeviceUid,
            new TelephoneSetupCompletion(async (_, token) =>
            {
                // ConfigureAwait(true) resumes on the captured context, so the steps below, which
                // hand the shop back to the page, run there.
                var outcome = await NewAccessFinishingService()
                    .FinishPendingAsync(DatastoreSealSource.TelephoneSetup, null, token).ConfigureAwait(true);
                // A shop that is finished, or finished with registration still pending, counts as
                // success. Any other result, or a missing shop, reports failure and leaves the
                // hand-off as it was.
                if (outcome.Result is not (AccessFinishingResult.Finished or AccessFinishingResult.FinishedRegistrationPending)
                    || outcome.Shop is not { } shop)
                {
                    return false;
                }

                // The hand-off is set before the page is told, so a later EnterAfterSetup for this
                // administrator matches it.
                firstAdministratorHandOff = shop.AdministratorUid;
                request.Finished(shop);
                return true;
            }),
            text => Notifier.Info(text),
            request.Back);
        // The page view is returned as an object for the finishing session to display.
        return view;
    }

    /// <summary>The full-window notice that this data folder belongs to another business than the licence names.</summary>
    private ForeignDataNoticeView ComposeForeignDataNotice() => new(new ForeignDataNoticeViewModel(
        InterfaceLanguages,
        new AvaloniaExternalLauncher(() => MainWindow()),
        new AvaloniaClipboardWriter(() => MainWindow()),
        text => Notifier.Info(text)));
}
