/*
 * Runs the host's start-up work and builds its first screens. Prepare seeds stored data, claims a
 * register for this device and starts the background schedules, keeping each handle in schedules;
 * RepairHighWaterMarkAsync can later take the clock upkeep out of that list. ComposeShell builds
 * one shell and caches it in a field; the leave guards and ComposeStartupScreen reach it through
 * that method. ComposeStartupScreen wires the shell's navigation events to a show callback, then
 * picks the first screen in a fixed order: a foreign-licence refusal, then a lockout refusal, then
 * access setup or sign-in. The counter customer methods build picker rows, and their balance
 * columns depend on the edition and the signed-in user's permission.
 */
using System.Globalization;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TalroVia.Application.Catalog;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Customers;
using TalroVia.Application.Payments;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Tax;
using TalroVia.Core.Auditing;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Tax;
using TalroVia.Persistence.Device;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using SecurityPermissions = TalroVia.Application.Security.Permissions;

namespace TalroVia.Composition;

/// <summary>Start-up seeding, the register claim, the shell and its navigation, the counter customer lookup,
/// and the Profile and Help screens.</summary>
public sealed partial class ApplicationHost
{
    /// <summary>Claims one of the branch's registers for this device; when another device holds it, the holder is logged.</summary>
    private RegisterClaimOutcome ClaimOwnRegister(Guid? branch = null)
    {
        // A null branch means this host's own BranchUid.
        IReadOnlyList<Register> registers = Registers.ListOf(branch ?? BranchUid);
        // The register ids are sorted, so the claim gets the same candidate order whatever order
        // the list came back in.
        Guid[] candidates = registers.Select(register => register.Uid).Order().ToArray();
        // The claim runs inside writer.Submit on its connection, and GetAwaiter().GetResult()
        // blocks the calling thread until it finishes.
        RegisterClaimOutcome outcome = writer.Submit<RegisterClaimOutcome>(
            connection => RegisterClaim.Claim(new DeviceRegistry(connection), candidates)).GetAwaiter().GetResult();
        // Only a successful claim changes registerUid. A failed claim leaves the value from any
        // earlier claim in place.
        if (outcome.RegisterUid is { } claimed)
        {
            registerUid = claimed;
        }
        else if (outcome.HeldByAnother is { } holder)
        {
            // Only the holding device's ordinal is logged, as a warning. An outcome with neither a
            // claim nor a holder logs nothing.
            Diagnostics.Write(
                LogLevel.Warning,
                "composition.register_claim",
                "register_held_by_another_device",
                LogField.Number("holder_ordinal", holder.Ordinal));
        }
        // The outcome goes back to the caller whether or not a register was claimed. Prepare
        // stores it in RegisterClaimed.
        return outcome;
    }

    /// <summary>Seeds roles, content, payment methods, label designs and tax groups, claims the register and starts
    /// the background schedules.</summary>
    public HostSeedResult Prepare()
    {
        // Calling Prepare on a disposed host throws ObjectDisposedException.
        ObjectDisposedException.ThrowIf(disposed, this);
        // The money scale is passed as a delegate, so Settings is read only when the seeder asks
        // for the scale.
        RoleSeedResult roles = new RoleSeeder(
            Roles,
            PermissionCatalogVersions,
            ShippedRoleGrants,
            Audit,
            SystemIdentity.SystemActorUid,
            BranchUid,
            () => ShopMoneyScale.ScaleOf(Settings),
            RoleMergeAudit).Seed();
        // Blocks until the business-type content is seeded.
        UnitSeedResult units = SeedBusinessTypeContentAsync().GetAwaiter().GetResult();
        SearchIndexCheck searchIndex = new SearchIndexVersionGuard(SearchIndex).Check();
        // A rebuild starts only on the ReindexRequired verdict. Any other verdict leaves the index
        // as it is.
        bool rebuildStarted = searchIndex.Verdict == SearchIndexVerdict.ReindexRequired;
        if (rebuildStarted)
        {
            // searchRebuild is marked as begun before the task is scheduled, so its state already
            // shows a rebuild in progress when Prepare returns. Prepare does not wait for the
            // rebuild; the running task is kept in rebuild.
            searchRebuild.Begin();
            rebuild = Scheduler.Run(_ => RunSearchRebuildAsync(searchIndex));
        }
        IReadOnlyList<PaymentMethod> paymentMethods = new PaymentMethodSeeder(PaymentMethods, Ids).Seed();
        int labelDesigns = 0;
        SeedLabelDesigns(ref labelDesigns);
        TaxSeedResult taxes = new TaxGroupSeeder(TaxGroups, Audit, BranchUid, SystemIdentity.SystemActorUid).Seed();
        // Blocks on the adjustment-series seeding and keeps whether it converged in
        // TrainingSeriesConverged.
        TrainingSeriesConverged = SeedAdjustmentSeriesAsync().GetAwaiter().GetResult();
        CustomerAdmin.Seeding.Seed();
        FinanceSeeder.Seed(BranchUid);
        EnsureBranchAuthority();
        // The register claim comes after all seeding and after EnsureBranchAuthority.
        RegisterClaimed = ClaimOwnRegister();
        // The flag stops a repeated Prepare from subscribing OnBranchNetworkSettingChanged a
        // second time.
        if (!followingBranchNetworkSetting)
        {
            followingBranchNetworkSetting = true;
            Settings.SettingChanged += OnBranchNetworkSettingChanged;
        }
        FollowScanInputSettings();
        // The tax catalogue is rebuilt after TaxGroupSeeder has run, so newly seeded groups are
        // part of it.
        RebuildTaxCatalogue();
        // Each started schedule handle goes into schedules. The clock upkeep is also kept in
        // clockUpkeep so it can be stopped on its own.
        schedules.Add(DiskSpace.Start(Scheduler, reading => LatestDiskSpace = reading));
        schedules.Add(printWorker.Start(Scheduler));
        clockUpkeep = StartClockUpkeep();
        schedules.Add(clockUpkeep);
        schedules.Add(walCeiling.Start(Scheduler, result => LatestWalCheckpoint = result));
        StartBackupSchedule();
        JudgeLicenceAtStart();
        StartLicenceCheck();
        schedules.Add(costFold.Start(Scheduler));
        // Only roles, units, the search check, the rebuild flag, payment methods and taxes go into
        // the result.
        return new HostSeedResult(roles, units, searchIndex, rebuildStarted, paymentMethods, taxes);
    }

    /// <summary>Creates the demo catalogue once; returns how many products were created.</summary>
    public async Task<int> SeedDemoCatalogueAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // An existing product with this SKU is taken to mean the demo catalogue was already
        // created, and nothing more is added.
        if (Products.FindBySku("RICE-BAS") is not null)
        {
            return 0;
        }
        // The system actor holds only an unbounded ProductCreate permission, which is what the
        // Create guard is asked to allow.
        var actor = new UserActor(
            SystemIdentity.SystemActorUid,
            EffectivePermissionSet.Of([new KeyValuePair<PermissionKey, PermissionLimit>(SecurityPermissions.ProductCreate, PermissionLimit.Unbounded)]),
            null);
        int created = 0;
        foreach (DemoProduct product in DemoCatalogue.Products)
        {
            GuardedOutcome<CatalogEditOutcome> outcome = await Catalog.Create
                .InvokeAsync(actor, DemoCatalogue.RequestFor(product, BaseCurrency), cancellationToken)
                .ConfigureAwait(false);
            // A product counts only when the guard executed and the edit was applied. Refused
            // products are skipped and the loop goes on.
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied)
            {
                created++;
            }
        }
        return created;
    }

    /// <summary>Rebuilds the tax catalogue from the tax groups and the categories' default groups.</summary>
    public void RebuildTaxCatalogue()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        IReadOnlyList<Category> categories = Categories.List();
        IReadOnlyList<TaxGroup> groups = TaxGroups.ListGroups();
        // Maps each category to its default tax group. Categories without a default are left out:
        // category A with group G1 and category B with none give {A: G1}.
        var defaults = new Dictionary<Guid, Guid>();
        foreach (Category category in categories)
        {
            if (category.DefaultTaxGroupUid is { } groupUid)
            {
                defaults[category.Uid] = groupUid;
            }
        }
        // The catalogue and productTaxRates are rebuilt from the same two lists, so they stay in
        // step.
        taxCatalogue = TaxGroupCatalogue.Build(groups, defaults);
        productTaxRates.Refresh(groups, categories);
    }

    private async Task RunSearchRebuildAsync(SearchIndexCheck check)
    {
        // Any exception from the reindex, from writing the version or from the success audit lands
        // in catch. It is then audited as a failure with a count of 0.
        bool failed = false;
        try
        {
            // The reindex receives CancellationToken.None, so once started it cannot be cancelled
            // from here.
            int rebuilt = Products.ReindexSearchTerms(searchRebuild, CancellationToken.None);
            // The expected normaliser version is written only after the reindex returns. A failed
            // reindex therefore never records the new version.
            SearchIndex.WriteNormaliserVersion(check.ExpectedVersion);
            await WriteSearchRebuildAuditAsync(check, rebuilt, false).ConfigureAwait(false);
        }
        catch (Exception)
        {
            failed = true;
            await WriteSearchRebuildAuditAsync(check, 0, true).ConfigureAwait(false);
        }
        finally
        {
            // Finish runs in finally, so searchRebuild leaves its running state even when the
            // failure audit itself throws.
            searchRebuild.Finish(failed);
        }
    }

    private Task WriteSearchRebuildAuditAsync(SearchIndexCheck check, int rebuilt, bool failed)
    {
        // Traced: a completed rebuild of 120 products from stored version 3 to expected 4 writes
        // "outcome=completed; products=120; from_version=3; to_version=4". With no stored version,
        // from_version reads "none".
        string storedVersion = check.StoredVersion?.ToString(CultureInfo.InvariantCulture) ?? "none";
        return Audit.WriteAsync(new AuditEvent
        {
            Action = AuditAction.SearchIndexRebuilt,
            EntityType = AuditEntityType.Product,
            EntityUid = null,
            ActorUid = SystemIdentity.SystemActorUid,
            BeforeValue = AuditValue.Absent,
            AfterValue = AuditValue.FromText(FormattableString.Invariant(
                $"outcome={(failed ? "failed" : "completed")}; products={rebuilt}; from_version={storedVersion}; to_version={check.ExpectedVersion}")),
            Reason = string.Empty,
            BranchUid = BranchUid,
            RegisterUid = null,
            OnlineState = AuditOnlineState.Unknown,
        });
    }

    /// <summary>Corrects the clock's high-water mark; once applied, the periodic clock upkeep stops.</summary>
    public async Task<HighWaterMarkCorrectionResult> RepairHighWaterMarkAsync(DateTimeOffset correctedInstantUtc, string reason)
    {
        // The plausibility assessment is taken from the current mark, system time and monotonic
        // reading under the monitor's policy. Its timestamps and the plausibility floor bound the
        // correction.
        ClockAssessment assessment = ClockPlausibility.Assess(clock.Mark, clock.SystemUtc, clock.Monotonic, clockMonitor.Policy);
        HighWaterMarkCorrectionResult result = markCorrection.Apply(
            DeviceOrdinal, correctedInstantUtc, reason, assessment.Timestamps, clock.PlausibilityFloor);
        // When the correction is not applied, markRepaired stays unchanged and the clock upkeep
        // keeps running.
        if (!result.Applied)
        {
            return result;
        }
        markRepaired = true;
        // clockUpkeep is cleared before the await, so a second repair finds nothing to stop. The
        // handle is also removed from schedules so that list no longer holds it.
        if (clockUpkeep is { } upkeep)
        {
            clockUpkeep = null;
            schedules.Remove(upkeep);
            await upkeep.DisposeAsync().ConfigureAwait(false);
        }
        return result;
    }

    /// <summary>
    /// On each interval tick the effective time is recorded first. The monitor's observation is
    /// then submitted through writer with the tick's token.
    /// </summary>
    private IAsyncDisposable StartClockUpkeep() =>
        Scheduler.SchedulePeriodic(EffectiveTimeRecorder.DefaultInterval, async token =>
        {
            effectiveTime.Record();
            await writer.Submit(_ => clockMonitor.Observe(clock.Mark, clock.SystemUtc, clock.Monotonic), token).ConfigureAwait(false);
        });

    /// <summary>The application shell, built once with its commands and navigation guards.</summary>
    public ShellViewModel ComposeShell()
    {
        // The shell is built on the first call; every later call returns the same instance.
        if (shell is not null)
        {
            return shell;
        }
        // The action-actor delegate gives null while nobody is signed in.
        shell = new ShellViewModel(
            InterfaceLanguages,
            Permissions,
            IsTrainingSession,
            alertTally,
            () => Permissions.UserUid.HasValue ? Permissions.BeginActionAs() : null,
            BusinessDayNow);
        shell.PropertyChanged += OnShellChangedForPages;
        // Write ownership is read each time the shell asks, not once at build time.
        shell.OnMainComputer = () => WriteOwnership.Read().ThisTerminalOriginates;
        shell.PagesHiddenFromMenu = PagesHiddenFromMenu;
        shell.ScanBeep = ScanBeep;
        shell.Funds = FundsGuidance;
        ComposeLicenceCondition(shell);
        ComposeStatusChips(shell);
        // Lock, sign-out and shut-down requests start their async work without awaiting it in the
        // handler.
        shell.LockRequested += (_, _) => LockTerminalAsync();
        shell.SignOutRequested += (_, _) => SignOutAsync();
        shell.ShutDownRequested += (_, _) => ShutDownAsync();
        shell.UseSetupCount(SetupChecklistLeftNow);
        // Navigation goes ahead only when the setup, product and draft guards all agree. The &&
        // stops at the first refusal, so later guards are not asked. The rail's foot (Profile,
        // Help) waits for a sign-in, as the menu's OpenProfile and OpenHelp do.
        shell.NavigationGuard = destination =>
            (Permissions.UserUid is not null || !shell.Foot.Any(item => item.Destination == destination))
            && SetupNavigation.MayLeaveFor(destination)
            && ProductLeave.MayLeaveFor(destination)
            && DraftLeave.MayLeaveFor(destination);
        ComposeSetupSearch(shell);
        return shell;
    }

    /// <summary>
    /// Built on first use. The guard's callbacks go through ComposeShell when they are invoked, so
    /// the guard can exist before the shell does.
    /// </summary>
    internal ProductLeaveGuard ProductLeave =>
        productLeave ??= new ProductLeaveGuard(
            destination => ComposeShell().NavigateTo(destination),
            () => ComposeShell().Selected?.Destination);

    /// <summary>
    /// Built on first use, like ProductLeave; it navigates through the cached shell.
    /// </summary>
    internal DraftLeaveGuard DraftLeave =>
        draftLeave ??= new DraftLeaveGuard(destination => ComposeShell().NavigateTo(destination));

    /// <summary>Wires navigation to <paramref name="show"/> and returns the first screen: a refusal when the licence
    /// is foreign or the terminal is locked out, otherwise the access start-up.</summary>
    public Control ComposeStartupScreen(Action<Control> show)
    {
        ArgumentNullException.ThrowIfNull(show);
        ObjectDisposedException.ThrowIf(disposed, this);
        // Each handler drops requests while navigationHeldByLockout is set, so no screen is shown
        // during a lockout.
        ComposeShell().NavigationRequested += (_, destination) =>
        {
            if (!navigationHeldByLockout)
            {
                show(ComposeDestination(destination));
            }
        };
        StartStatusClock();
        StartAlertRefresh();
        ComposeShell().NavigationRequestedWithIntent += (_, request) =>
        {
            if (!navigationHeldByLockout)
            {
                show(ComposeDestination(request.Destination, request.Intent));
            }
        };
        // showScreen keeps the callback for navigation done outside these handlers.
        showScreen = show;
        // The start-up facts are read once here and passed to each check that follows.
        StartupFacts facts = TakeStartupFacts();
        Control? refusal = null;
        // The foreign-licence refusal is checked before the lockout, and either refusal wins over
        // the access start-up.
        RefuseForeignLicence(facts, ref refusal);
        if (refusal is not null)
        {
            return refusal;
        }
        RefuseLockedOut(show, ref refusal);
        if (refusal is not null)
        {
            return refusal;
        }
        return ComposeAccessStartup(show, facts);
    }

    /// <summary>
    /// The first screen after the refusals: the access setup while this installation has not been
    /// through it, otherwise the sign-in screen. An installation with no access setup row yet is
    /// routed by what it already holds, so one with users or a finished wizard goes to sign-in.
    /// </summary>
    private Control ComposeAccessStartup(Action<Control> show, StartupFacts? facts)
    {
        // Without facts, the access setup, onboarding state, users and profile are read from their
        // stores directly.
        StoredAccessSetup? access = facts is not null ? facts.Access : AccessSetupStore.Read();
        if (access is { IsComplete: true })
        {
            return ComposeSignInScreenFor(show, null, facts?.SignIn);
        }
        // An access row that exists but is not complete skips the legacy routing and goes straight
        // to the access flow.
        if (access is null)
        {
            LegacyOnboardingDecision decision = LegacyOnboardingRouting.Decide(
                facts is not null ? facts.Onboarding : OnboardingState.Read(),
                facts is not null ? facts.Users : Users.List(),
                facts is not null ? facts.Profile : BusinessProfiles.Read());
            // A grandfathered installation goes to sign-in, after first recording wizard
            // completion when the decision asks for it. Every other route falls through to the
            // access flow.
            if (decision.Route == LegacyOnboardingRoute.Grandfathered)
            {
                if (decision.MarkWizardComplete)
                {
                    EnsureWizardCompletionRecorded(facts);
                }
                return ComposeSignInScreenFor(show, null, facts?.SignIn);
            }
        }
        return ComposeAccessFlowScreen(show);
    }

    /// <summary>
    /// The shell's shut-down: a signed-in session is ended first, holding its basket, and a refused
    /// hold keeps the program running; then the desktop lifetime closes.
    /// </summary>
    private async Task ShutDownAsync()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        // ConfigureAwait(true) resumes on the captured context, so Notifier and the lifetime
        // shutdown run there.
        if (Permissions.UserUid is not null && !await EndSessionAsync().ConfigureAwait(true))
        {
            Notifier.Danger(InterfaceLanguages.Text(SessionStringKeys.SignOutRefusedHold));
            return;
        }
        // Under any lifetime other than the classic desktop one, nothing is shut down.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            lifetime.Shutdown();
        }
    }

    /// <summary>
    /// Adds a customer from the counter's quick-add row and hands back its counter row; a refusal
    /// is told to the screen and gives null.
    /// </summary>
    private async Task<CounterCustomerViewModel?> QuickAddCustomerAsync(SalesViewModel screen, string name, string phone,
        Guid? groupUid)
    {
        // Name and phone are trimmed before the create request is built.
        GuardedOutcome<CustomerOutcome> guarded = await CustomerAdmin.Create.InvokeAsync(
            Permissions.BeginActionAs(),
            new CustomerEdit { Name = name.Trim(), Phone = phone.Trim(), GroupUid = groupUid },
            CancellationToken.None).ConfigureAwait(true);
        // A licence lock gets its own message. Any other guard refusal gets the generic denied
        // text.
        if (guarded.Verdict != GuardVerdict.Executed)
        {
            screen.ReportCustomerQuickAddRefusal(InterfaceLanguages.Text(
                guarded.Verdict == GuardVerdict.LicenceLocked
                    ? AccessStringKeys.LockedBackOffice
                    : QuickPurchaseStringKeys.NcVDenied));
            return null;
        }
        CustomerOutcome outcome = guarded.Result;
        if (outcome.Verdict != CustomerVerdict.Applied)
        {
            // A missing name and phone and a duplicate phone get specific sentences. Every other
            // refusal verdict gets the generic failure text.
            screen.ReportCustomerQuickAddRefusal(outcome.Verdict switch
            {
                CustomerVerdict.NameOrPhoneRequired => InterfaceLanguages.Text(CustomersStringKeys.RefusedNameOrPhone),
                CustomerVerdict.DuplicatePhone => DuplicatePhoneSentence(outcome.Candidates),
                _ => InterfaceLanguages.Text(QuickPurchaseStringKeys.NcVFailed),
            });
            return null;
        }
        IReadOnlyDictionary<Guid, CustomerGroup> groups = CustomerGroups.List().ToDictionary(group => group.Uid);
        // The created customer is read back to build its row. If it cannot be found, the result is
        // null even though the create was applied.
        return Customers.Find(outcome.Uid) is { } created ? CounterRow(created, groups, ShowsBalancesAtCounter()) : null;
    }

    /// <summary>Up to three named customers matching the term, as counter rows.</summary>
    private IReadOnlyList<CounterCustomerViewModel> FindCountertopCustomers(string term, int limit)
    {
        IReadOnlyDictionary<Guid, CustomerGroup> groups = CustomerGroups.List().ToDictionary(group => group.Uid);
        bool balances = ShowsBalancesAtCounter();
        // The store is asked for up to limit matches, then walk-ins are dropped and at most three
        // remain. With limit 5 and two walk-ins among the matches, three rows come back; with
        // limit 2, at most two. A null term searches with an empty string.
        return
        [
            .. Customers.List(term ?? string.Empty, false, limit)
                .Where(customer => !customer.IsWalkIn)
                .Take(3)
                .Select(customer => CounterRow(customer, groups, balances)),
        ];
    }

    /// <summary>
    /// The edition check comes first, so the permission is not asked for when the feature is
    /// absent.
    /// </summary>
    private bool ShowsBalancesAtCounter() =>
        EditionFeatures.Has(Feature.CustomerAccounts)
        && Permissions.BeginActionAs().Permissions.Has(SecurityPermissions.CustomerViewBalance);

    private CounterCustomerViewModel CounterRow(Customer customer, IReadOnlyDictionary<Guid, CustomerGroup> groups, bool withBalance)
    {
        // A missing group id, or one not in the dictionary, gives no group, and the row's group
        // name and colour are empty.
        CustomerGroup? group = customer.GroupUid is { } groupUid && groups.TryGetValue(groupUid, out CustomerGroup? found)
            ? found
            : null;
        string balanceText = string.Empty;
        CounterBalanceKind balanceKind = CounterBalanceKind.None;
        if (withBalance)
        {
            LedgerBalance balance = CustomerLedger.BalanceOf(customer.Uid, PartyKind.Customer);
            // Only an owed balance or a credit shows text. Any other direction leaves the text
            // empty and the kind None.
            if (balance.Direction is TalroVia.Domain.Customers.BalanceDirection.CustomerOwes
                or TalroVia.Domain.Customers.BalanceDirection.ShopOwes)
            {
                bool owes = balance.Direction == TalroVia.Domain.Customers.BalanceDirection.CustomerOwes;
                balanceKind = owes ? CounterBalanceKind.Owed : CounterBalanceKind.Credit;
                // The amount is negated for a customer who owes: an owed 25 is formatted from -25,
                // and a credit of 10 from 10.
                balanceText = FormatterNow().Amount(owes ? -balance.Amount : balance.Amount);
            }
        }
        // A customer without a name is shown by the typed primary phone, or by an empty string
        // when there is none.
        string name = customer.Name.Length > 0 ? customer.Name : customer.PrimaryPhone?.Typed ?? string.Empty;
        string phone = customer.PrimaryPhone?.Typed ?? string.Empty;
        return new CounterCustomerViewModel(
            customer.Uid,
            name,
            phone,
            customer.Note,
            customer.IsCreditBlocked,
            group?.Name ?? string.Empty,
            group?.Colour ?? string.Empty,
            balanceText,
            balanceKind);
    }

    private void OpenCounterCustomerPicker(SalesViewModel screen, Action<CounterCustomerViewModel>? chosen = null)
    {
        Func<IReadOnlyList<PickerOption>>? groupChoices = null;
        // groupChoices stays null unless CounterCustomerGroupChoices sets it. The picker then gets
        // no group choices.
        CounterCustomerGroupChoices(ref groupChoices);
        // A typed phone counts as valid when it normalises to at least one character.
        screen.OpenCustomerPicker(
            FindCountertopCustomers,
            (name, phone, groupUid) => QuickAddCustomerAsync(screen, name, phone, groupUid),
            typed => CustomerIdentifiers.NormalisePhone(typed).Length > 0,
            groupChoices,
            chosen);
    }

    /// <summary>The refusal sentence for a duplicate phone, naming the customer who already holds it.</summary>
    private string DuplicatePhoneSentence(IReadOnlyList<DuplicateCandidate> candidates)
    {
        // With no candidates, the plain duplicate-phone sentence is used without a name.
        if (candidates.Count == 0)
        {
            return InterfaceLanguages.Text(CustomersStringKeys.RefusedDuplicatePhone);
        }
        // Only the first candidate is named.
        Customer existing = candidates[0].Existing;
        // The holder is named by the trimmed name, else the typed phone, else the customer code.
        string holder = existing.Name.Trim().Length > 0
            ? existing.Name.Trim()
            : existing.PrimaryPhone?.Typed ?? existing.Code;
        return InterfaceLanguages.Text(
            CustomersStringKeys.RefusedDuplicatePhoneHeldBy,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["holder"] = holder });
    }

    /// <summary>
    /// Plain navigation carries the NotClickable report intent.
    /// </summary>
    private Control ComposeDestination(NavigationDestination destination) =>
        ComposeDestination(destination, ReportIntent.NotClickable);

    /// <summary>The screen for a destination; a locked destination falls back to Sales, and the visible sales
    /// screen is reused when Sales is asked for again.</summary>
    private Control ComposeDestination(NavigationDestination destination, ReportIntent intent)
    {
        // A locked destination is replaced by Sales, and its intent is reset to NotClickable.
        bool locked = false;
        RefuseLockedDestination(destination, ref locked);
        if (locked)
        {
            destination = NavigationDestination.Sales;
            intent = ReportIntent.NotClickable;
        }
        OnDestinationForCustomerDisplay(destination);
        // The cash screen is kept only while Cash Management is the destination. Stock approvals
        // are dropped on every navigation.
        if (destination != NavigationDestination.CashManagement)
        {
            cashScreen = null;
        }
        stockApprovals = null;
        // A Sales request while a sales screen is current reuses that screen and clears the stock
        // advisor's memory instead of building a new screen.
        if (destination == NavigationDestination.Sales && CurrentSalesScreen() is { } current)
        {
            stockAdvisor?.Forget();
            return current;
        }
        return ComposeKeptOrFresh(destination, intent);
    }

    private ProfileView ComposeProfileScreen()
    {
        var profile = new ProfileViewModel(InterfaceLanguages, UserAdministration, Users, Credentials, Permissions, UserRoles);
        // LoadAsync is not awaited, so the view is returned while the profile is still loading.
        profile.LoadAsync();
        return new ProfileView(profile);
    }

    /// <summary>The Help screen: support contacts, the about facts and the update view.</summary>
    private HelpView ComposeHelpScreen()
    {
        // The branch, register and signed-in user scope the formatters used by the About and
        // update views.
        var scope = new SettingScopeContext(BranchUid, RegisterUid, Permissions.UserUid);
        // Immediate supplies the version and device identifier that the support view shows at
        // once.
        var aboutFacts = new CompositionAboutFactsSource(InformationalVersion(), DatastorePath, DeviceKeyring, BackupHistory, RecordCounts, scheduler);
        AboutFacts facts = aboutFacts.Immediate();
        // The launcher and clipboard look up the main window each time they are used, not when the
        // Help screen is built.
        var launcher = new AvaloniaExternalLauncher(() => MainWindow());
        var clipboard = new AvaloniaClipboardWriter(() => MainWindow());
        // updateScreen is created on the first Help visit and reused on later ones;
        // PrepareUpdateScreen runs on every visit.
        var help = new HelpViewModel(
            new SupportViewModel(
                InterfaceLanguages,
                launcher,
                clipboard,
                "support@pos-vendor.example",
                "+00 00 0000 0000",
                facts.Version,
                facts.DeviceIdentifier ?? string.Empty),
            new AboutViewModel(InterfaceLanguages, aboutFacts, clipboard, FormatterFor(scope)),
            PrepareUpdateScreen(updateScreen ??= new UpdateViewModel(InterfaceLanguages, UpdateFlow, null), FormatterFor(scope)),
            InterfaceLanguages);
        // The Help view model is kept in helpScreen, and opens on About when openHelpOnAbout is
        // set.
        helpScreen = help;
        if (openHelpOnAbout)
        {
            help.ShowAbout();
        }
        return new HelpView { DataContext = help };
    }

    /// <summary>
    /// Null when the application has no classic desktop lifetime or no current application.
    /// </summary>
    private static Window? MainWindow() =>
        Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
            ? desktop.MainWindow
            : null;

    /// <summary>
    /// The informational version is used when it is present and not blank. Otherwise the assembly
    /// version is used, and "0.0.0" when that is missing too.
    /// </summary>
    private static string InformationalVersion()
    {
        Assembly assembly = typeof(ApplicationHost).Assembly;
        string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(version))
        {
            return version;
        }
        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }
}
