using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Interchange;
using TalroVia.Application.Licensing;
using TalroVia.Application.Security;
using TalroVia.Core.Auditing;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Licensing;
using TalroVia.Persistence.Location;
using TalroVia.Persistence.Reporting;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Licensing;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>
/// Constructs every running collaborator exactly once (the composition root).
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    private void ConstructInterchange()
    {
        ComposeBulkEdit();
        ExportSource = new CatalogueExportSource(
            Products, Barcodes, Customers, Suppliers);
        var writeFile = new Func<string, string, Task>((path, text) =>
        {
            // File.WriteAllTextAsync does not create a missing target directory.
            var folder = Path.GetDirectoryName(path);
            // Path.GetDirectoryName returns null or empty for a bare file name or a root. In that
            // case no folder is created and the file is written relative to the current directory.
            if (folder is not null && folder.Length > 0)
            {
                Directory.CreateDirectory(folder);
            }

            // The text carries its own byte-order mark, so the encoding adds none.
            return File.WriteAllTextAsync(path, text, new System.Text.UTF8Encoding(false));
        });
        ExportData = DataClasses.All.ToDictionary(
            each => each,
            each => new ExportDataOperation(each, ExportSource, writeFile, audit,
                BranchUid, RegisterUid));
        TableExportRenderers = new[]
        {
            (ITableExportRenderer)new TalroVia.Adapters.Hardware.Pdf.PdfTableRenderer(),
            new XlsxTableRenderer(),
            new CsvTableRenderer(),
        };
        // This is captured in a local so each export-table operation gets the renderer array as it
        // was at construction.
        var tableRenderers = TableExportRenderers;
        // The register uid is passed as a function, so each export reads it when it runs, unlike
        // the data operations above, which take its value now.
        ExportTable = permission => new ExportTableOperation(permission, tableRenderers, audit,
            BranchUid, () => RegisterUid);
        ImportSink = new CatalogueImportSink(
            CustomerAdmin, Procurement.Administration, Customers, Suppliers);

        ImportData = DataClasses.All.ToDictionary(
            each => each,
            each => new ImportDataOperation(each, ImportSink, audit,
                BranchUid, RegisterUid));

        ConstructProductsImportRuns();
    }

    /// <summary>
    /// Replaces the caller's perform-and-print with one that closes the prompt, holds the current
    /// basket under the prompt's name and, once held, prints and shows its unpaid bill.
    /// </summary>
    private void OfferUnpaidBillOnHold(
        SalesViewModel screen,
        TalroVia.Application.Sales.SalesCart cart,
        ref Func<Task> performAndPrint)
    {
        performAndPrint = async () =>
        {
            // The prompt's name and the bill are read before the prompt is closed, since closing
            // it may clear them. With no prompt, an empty name is used.
            var name = screen.Confirm.Prompt?.Name ?? string.Empty;
            var bill = BuildUnpaidBill(cart);
            var customer = cart.CustomerUid;
            screen.Confirm.Close();
            // The bill is shown only when holding succeeds. A failed hold leaves the basket in
            // place with no bill shown.
            if (await ParkCartAsync(cart, screen, name, false).ConfigureAwait(true))
            {
                ShowUnpaidBill(screen, bill, customer, heldSale: true, printNow: true);
            }
        };
    }

    /// <summary>
    /// The live availability resolver that every sale-list membership consults.
    /// </summary>
    internal IProductAvailability ProductAvailability { get; }

    private void ConstructLicenceMemory(DataLocation location)
    {
        // The platform copy always lives in the computer's store: no setting or variable moves it into
        // process memory, where a restart would forget it.
        ILicenceMemoryPlatformStore platformStore = LicenceMemoryPlatformStores.ForThisComputer();
        var memory = new LicenceMemory(new[]
        {
            (ILicenceMemoryCopy)
            new KeyringLicenceMemoryCopy(location.KeyringFolder, DeviceKeyring),
            new PlatformLicenceMemoryCopy(
                platformStore,
                LicenceMemoryScope.For(location.KeyringFolder),
                DeviceKeyring),
            new SqliteLicenceMemoryCopy(
                writer,
                () => Clock.Effective),
        },
            new LicenceTokenSignatureVerifier(LicenceKeys),
            new SystemTickSource(),
            OsLogonSessions.ForThisComputer(),
            () => new SqliteDatastoreSealStore(writer).Read()?.BusinessId,
            () => Clock.Effective,
            () => LicenceState.Token?.Claims.BusinessId);
        // A copy rejected before start has been reached is queued, and the queue is drained once it has.
        memory.CopyRejected += (_, rejection) =>
        {
            // The rejection is always queued first and drained later, so a rejection raised before
            // start is kept rather than dropped. After start, each rejection schedules its own
            // drain.
            pendingMemoryRejections.Enqueue(rejection);
            if (licenceStartReached)
            {
                _ = Scheduler.Run(token => DrainLicenceMemoryRejectionsAsync());
            }
        };
        // Copies are loaded before the evidence reader is built, because the evidence reader asks
        // whether any copy is present.
        memory.Load();
        var evidence = new LicenceEvidenceReader(
            writer,
            location.KeyringFolder,
            () => memory.AnyCopyPresent);
        evidence.Refresh();
        licenceMemory = memory;
        licenceEvidence = evidence;
        entitlementClock = new TalroVia.Application.Licensing.EntitlementClock(Clock, memory);
    }

    private void CaptureLockoutFacts()
    {
        // Lockout facts are captured only when a licence memory exists and the current standing is
        // already locked out.
        if (licenceMemory is not null && LicenceGate.Current.IsLockedOut)
        {
            lockoutFacts = ReadLockoutFacts(LockoutRunsOnClient);
        }
    }

    private void RefuseLockedOut(Action<Control> show, ref Control? lockScreen)
    {
        // Nothing is refused until the licence has been judged at least once.
        if (!licenceJudgedOnce || !LicenceGate.Current.IsLockedOut)
        {
            return;
        }

        StartTelephoneRegistration();

        // Facts captured at start are preferred. The memory is read only when none were captured.
        var facts = lockoutFacts ?? FactsFromWhatIsInMemory();
        lockScreen = ComposeLockedOutScreen(show, facts);
        // Keep the product off other screens while this one stands.
        navigationHeldByLockout = true;

        // The lockout start is audited once per host, however many times the lock screen is
        // composed.
        if (!lockoutStartAudited)
        {
            lockoutStartAudited = true;
            var reason = facts.Reason;
            _ = Scheduler.Run(async token =>
            {
                // A failure of this write is silent: it is a record, not a claim that should stop anything.
                try
                {
                    await audit.WriteAsync(new AuditEvent
                    {
                        Action = AuditAction.LicenceLockedOutStart,
                        EntityType = AuditEntityType.Licence,
                        ActorUid = Permissions.UserUid ?? SystemIdentity.SystemActorUid,
                        AfterValue = AuditValue.FromText(
                            $$"""{"at":{{JsonSerializer.Serialize(Clock.Effective)}},"reason":"{{reason}}"}"""),
                        Reason = "Licence lockout started",
                        BranchUid = BranchUid,
                        RegisterUid = RegisterUid,
                    }, token).ConfigureAwait(false);
                }
                catch (Exception error) when (error is not OutOfMemoryException)
                {
                    // Never propagated: a recording that failed must not be what stops a product whose whole point is to stop.
                }
            });
        }
    }

    /// <summary>The log area of the licence lockout.</summary>
    private const string LockoutLogArea = "licence.lockout";

    /// <summary>
    /// The lock screen's facts from the current standing and the licence memory alone; nothing is
    /// read from the datastore, so this can run on the UI thread.
    /// </summary>
    private LicenceLockedOutFacts FactsFromWhatIsInMemory()
    {
        var standing = LicenceGate.Current;
        var view = licenceMemory?.GetView();
        return new LicenceLockedOutFacts(
            standing.BusinessName ?? LicenceState.Token?.Claims.BusinessName ?? string.Empty,
            view?.BusinessUid,
            view?.TrialEnd ?? standing.TrialEnds,
            standing.LocksOutFrom,
            ReasonOf(view),
            standing.SupportWhatsApp ?? string.Empty,
            standing.MasterPcName,
            // A LAN client takes its licence from its master PC, so only a computer that holds its
            // own licence is offered activation by telephone.
            !standing.IsLanClient && Launch.DeviceUid is not null);
    }

    /// <summary>
    /// The lock screen's facts, completed from the datastore: the shop's printed name and place and
    /// its sealed business. On a LAN client the master PC is named and no telephone activation is
    /// offered. Reads the datastore, so it is run off the UI thread.
    /// </summary>
    private LicenceLockedOutFacts ReadLockoutFacts(bool onClient)
    {
        var facts = FactsFromWhatIsInMemory();
        var profile = BusinessProfiles.Read();
        return facts with
        {
            ShopName = facts.ShopName.Length > 0 ? facts.ShopName : PrintedBusinessNameOf(profile),
            ShopUid = facts.ShopUid ?? DatastoreSeal.Read()?.BusinessId,
            MasterPcName = onClient ? facts.MasterPcName ?? string.Empty : null,
            CanActivateByPhone = !onClient && facts.CanActivateByPhone,
            LocationLine = PlaceOf(profile),
        };
    }

    /// <summary>
    /// Lands the lockout: the facts are read off the UI thread, then the lock screen takes the window
    /// and holds navigation. <paramref name="how"/> names how it landed, for the log. One landing at a
    /// time; a lockout already holding the window is left as it is.
    /// </summary>
    private async Task LandLockoutAsync(string how)
    {
        if (lockoutLanding || navigationHeldByLockout || showScreen is not { } show)
        {
            return;
        }

        lockoutLanding = true;
        try
        {
            var onClient = LockoutRunsOnClient;
            var facts = lockoutFacts ?? await Task.Run(() => ReadLockoutFacts(onClient)).ConfigureAwait(true);
            lockoutFacts = facts;
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (disposed || navigationHeldByLockout)
                {
                    return;
                }

                lockoutDeferred = false;
                Control? lockScreen = null;
                RefuseLockedOut(show, ref lockScreen);
                if (lockScreen is not null)
                {
                    show(lockScreen);
                    Diagnostics.Write(TalroVia.Core.Diagnostics.LogLevel.Information, LockoutLogArea, "lockout_landed",
                        TalroVia.Core.Diagnostics.LogField.Text("how", how));
                }
            });
        }
        finally
        {
            lockoutLanding = false;
        }
    }

    private void RefuseSessionWhenLockedOut(Action<Control> show, ref bool refused)
    {
        if (!licenceJudgedOnce)
        {
            return;
        }

        // Sign-in always triggers a fresh judgement, not the cached standing.
        if (!JudgeLicence(LicenceBoundary.SignIn).IsLockedOut)
        {
            return;
        }

        // A sale in progress is left for the lockout timer to land once the till is idle.
        if (SaleInProgress())
        {
            return;
        }

        // The refused flag is set before landing begins, so the caller can stop the session.
        refused = true;
        _ = LandLockoutAsync("landed-immediately");
    }

    /// <remarks>
    /// Run on the timer's thread.
    /// </remarks>
    private void TickLicenceLockout()
    {
        if (disposed || shell is null || showScreen is null)
        {
            return;
        }
        var show = showScreen;

        HookWindowInput();

        var standing = LicenceGate.Current;

        // A lockout that has lifted is released at once rather than at the next restart.
        if (navigationHeldByLockout && !standing.IsLockedOut)
        {
            // Releasing the lockout returns at once, so the same tick never goes on to judge or
            // land a new lockout.
            ReleaseLockout(show);
            return;
        }

        // While a lockout is landing or already holds navigation, the tick does nothing further.
        // This keeps a second landing from starting on a later tick.
        if (lockoutLanding || navigationHeldByLockout)
        {
            return;
        }

        if (!standing.IsLockedOut)
        {
            // Remembered so a later judgement knows what the product was running on before a lockout.
            lastKindBeforeLockout = standing.Kind;

            // A standing that locks out by now is judged again, unless a judgement is already running.
            if (standing.LocksOutAt(EntitlementTime.Effective) && !rejudgeInFlight)
            {
                // The rejudge-in-flight flag stops repeated ticks from piling up concurrent
                // judgements while one is still running.
                RejudgeForLockout();
            }
            return;
        }

        // The lockout facts are read once, off the timer's thread.
        lockoutFactsRead ??= System.Threading.Tasks.Task.Run(
            () => lockoutFacts ??= ReadLockoutFacts(LockoutRunsOnClient));

        // A sale in progress defers landing until input has been idle for the hold.
        var inSale = SaleInProgress();
        // Ticks elapsed on the monotonic clock since the last recorded input. This is read with
        // Interlocked because input is recorded on another thread while this runs on the timer's
        // thread. For example, 900,000,000 ticks now against 600,000,000 at the last key gives
        // 300,000,000 ticks, which is 30 seconds idle.
        var idle = Clock.Monotonic.Elapsed.Ticks - Interlocked.Read(ref lastInputTicks);
        // A sale in progress that has been idle for less than the hold only marks the lockout as
        // deferred and lands nothing. Once the hold passes, the landing goes ahead even mid-sale.
        if (inSale && idle < LicenceLockoutIdleHold.Ticks)
        {
            lockoutDeferred = true;
            return;
        }

        // The reason records how the lockout landed. A sale still open after the hold gives
        // "landed-after-idle-hold". A lockout deferred earlier whose sale has since ended gives
        // "landed-after-sale". Anything else gives "landed-immediately".
        _ = LandLockoutAsync(inSale
            ? "landed-after-idle-hold"
            : lockoutDeferred ? "landed-after-sale" : "landed-immediately");
    }

    /// <remarks>
    /// Judges the licence at start without telephoning. Memory rejections queued before start
    /// are drained once start has been reached.
    /// </remarks>
    private void JudgeLicenceAtStart()
    {
        WireLicenceMemory();
        // Recorded only when a datastore of the earlier edition is opened by a build of a later one.
        if (PreviousDatastoreEdition is ProductEdition.Lite
            && (BuildEdition is ProductEdition.Premises or ProductEdition.Network))
        {
            // The managed binding is recorded on every start that finds this edition pair.
            new SqliteLicenceBindingStore(writer)
                .RecordManaged(Clock.Effective);
        }
        // Start is noted in licence memory before the licence is judged at the start boundary.
        licenceMemory?.NoteStart(EntitlementTime.Effective);
        JudgeLicence(LicenceBoundary.Start);
        // This is set only after the start judgement, so rejections raised during that judgement
        // stay queued. The drain below then picks them up.
        licenceStartReached = true;
        // This catches rejections queued before the flag was set, which no handler scheduled a
        // drain for.
        if (!pendingMemoryRejections.IsEmpty)
        {
            _ = Scheduler.Run(token => DrainLicenceMemoryRejectionsAsync());
        }
        licenceMemory?.Flush();
    }

    /// <remarks>
    /// Judges the licence again while the login screen is showing, so a licence that lapsed
    /// while nobody was watching is not honoured.
    /// </remarks>
    private void JudgeLicenceAtSignIn()
    {
        // The login screen is no navigation destination.
        licenceShownDestination = null;
        JudgeLicence(LicenceBoundary.SignIn);
    }

    /// <remarks>
    /// The operator's acceptance on the licence screen is itself a boundary at which the licence is judged.
    /// </remarks>
    private void LicenceAccepted()
    {
        JudgeLicence(LicenceBoundary.LicenceCheck);
    }

    /// <remarks>
    /// Decides whether a destination may be shown under the current licence standing.
    /// </remarks>
    private void RefuseLockedDestination(NavigationDestination destination, ref bool refused)
    {
        // The licence screen, where the product is relicensed, is never refused.
        if (destination is NavigationDestination.SetupLicence)
        {
            licenceShownDestination = destination;
            return;
        }

        if (!licenceJudgedOnce)
        {
            // Before any judgement has run, the first navigation triggers one and uses its locked
            // verdict.
            refused = JudgeLicence(LicenceBoundary.BlockedAction).IsLocked;
        }
        else
        {
            // Once the licence has been judged, the decision uses the current standing at the
            // effective entitlement time. A fresh judgement runs afterwards, so this navigation is
            // decided without waiting for it.
            refused = LicenceGate.Current.LocksAt(EntitlementTime.Effective);
            if (refused)
            {
                shell?.RestrictToSales(true);
            }
            RejudgeLicence();
        }
        if (refused)
        {
            AnnounceLockedDestination();
        }
        // A refused destination is recorded as the licence screen, because that is what is shown
        // in its place.
        licenceShownDestination = refused ? NavigationDestination.SetupLicence : destination;
    }

    /// <remarks>
    /// The licensed business name from the accepted token or, on a LAN client, from the served
    /// shop's standing once the licence has been judged.
    /// </remarks>
    private void ReadLicensedBusinessName(ref string? name)
    {
        var businessName = LicenceState.Token?.Claims.BusinessName;
        if (businessName is not null && !string.IsNullOrWhiteSpace(businessName))
        {
            name = businessName;
            return;
        }

        if (!licenceJudgedOnce)
        {
            return;
        }

        if (LicenceGate.Current is { IsLanClient: true } served
            && served.BusinessName is { } name2)
        {
            name = name2;
        }
    }

    /// <remarks>
    /// The licence is judged each time a locked action is attempted rather than remembered.
    /// </remarks>
    private void GuardSalesScreen(SalesViewModel screen)
    {
        screen.LockedActionGuard = _ => JudgeLicence(LicenceBoundary.BlockedAction).IsLocked;
    }

    /// <remarks>
    /// Validates a scanned store-credit voucher: the code's signature, the issuing shop, the issue
    /// being known and spendable at this instant, and a remaining balance left on it.
    /// </remarks>
    private void ReadTenderVoucher(string scanned, ref VoucherScanOutcome? outcome)
    {
        var currency = BaseCurrency;
        var zero = Money.Zero(currency);
        VoucherScanOutcome Refuse(ResourceKey key) =>
            VoucherScanOutcome.Refused(InterfaceLanguages.Text(key), zero);

        if (!TalroVia.Application.Printing.StoreCreditVoucherCode.Looks(scanned))
        {
            outcome = Refuse(StoreCreditStringKeys.VoucherScanNotVerified);
            return;
        }

        // The shop's own business-number prefix, taken from the business profile like the
        // receipt's reference. A profile naming no business number yields no prefix, and the
        // code is then not verified.
        var shopPrefix = ReceiptReferenceOf(PrintedBusinessNameOf(BusinessProfiles.Read()));
        // With no shop prefix, verification is skipped and the code is treated as not official,
        // which ends in the not-verified refusal.
        var verification = shopPrefix.Length == 0
            ? new TalroVia.Application.Printing.ReceiptQrVerification(
                TalroVia.Application.Printing.ReceiptQrVerdict.Malformed, null)
            : TalroVia.Application.Printing.StoreCreditVoucherCode.Verify(
                scanned, shopPrefix, ReceiptQrKeys.All());
        // A code signed for another shop gets its own message, checked before the general
        // not-verified case.
        if (verification.Verdict == TalroVia.Application.Printing.ReceiptQrVerdict.OtherBusiness)
        {
            outcome = Refuse(StoreCreditStringKeys.VoucherScanOtherShop);
            return;
        }

        // A verified verdict without a payload is refused the same way as an unverified one.
        if (verification.Verdict != TalroVia.Application.Printing.ReceiptQrVerdict.Verified
            || verification.Payload is not { } framed)
        {
            outcome = Refuse(StoreCreditStringKeys.VoucherScanNotVerified);
            return;
        }

        // The framed document number, not a number typed at the till, identifies the paper.
        var issue = StoreCredits.FindIssued(framed.BusinessNumber);
        // An issue found with no voucher attached is reported as unknown, just like a document
        // number that is not found.
        var voucher = issue is null ? null : StoreCredits.VoucherOf(issue.Uid);
        if (voucher is null)
        {
            outcome = Refuse(StoreCreditStringKeys.VoucherScanUnknown);
            return;
        }

        if (!voucher.IsSpendableAt(Clock.Effective))
        {
            // A voucher that is not spendable, spent or past its expiry, is refused as spent.
            outcome = Refuse(StoreCreditStringKeys.VoucherScanSpent);
            return;
        }

        outcome = new VoucherScanOutcome(
            Applied: true,
            Message: string.Empty,
            IssueUid: voucher.IssueUid,
            Number: voucher.DocumentNumber,
            Remaining: voucher.Left)
        {
            Issued = voucher.Issued,
            // The last spendable day is the one holding the final instant before expiry.
            LastDay = voucher.ExpiresAtUtc is { } exclusive
                ? BusinessCalendar().DayOf(exclusive.AddTicks(-1))
                : null,
        };
    }

    private void ComposeEntitlementLock(ref IEntitlementLock? entitlementLock)
    {
        entitlementLock = new HostEntitlementLock(this);
    }

    private void ComposeLicenceCondition(ShellViewModel composed)
    {
        ApplyLicenceToShell(composed, LicenceGate.Current, LicenceGate.Current.IsLocked);
    }

    private void TickLicenceCondition()
    {
        shell?.RefreshLicenceCondition();
    }

    private void StartLicenceCheck()
    {
        licenceCheckStarted = true;
        // The memory flush is scheduled on every call, even when the timer already exists.
        ScheduleLicenceMemoryFlush();

        // Scheduled once.
        if (licenceCheckTimer is not null)
        {
            return;
        }
        // A LAN client never starts its own check-in timer.
        if (ClientStanding() is not null)
        {
            return;   // A LAN client's standing comes from its hub.
        }

        if (checkInService is not null)
        {
            // The first automatic check-in waits until the interface has started.
            licenceCheckTimer = new System.Threading.Timer(
                _ => _ = ScheduledCheckInAsync(),
                null,
                DeviceCheckInService.FirstAfterStart,
                System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    private void StopLicenceCheck()
    {
        // Stopping without disposal only drops the timer. The memory and the check-in service stay
        // in place for a later start.
        licenceCheckTimer?.Dispose();
        licenceCheckTimer = null;
        // Only disposal flushes the licence memory and releases the check-in service.
        if (disposed)
        {
            FlushLicenceMemoryAtDispose();
            checkInService?.Dispose();
            checkInService = null;
        }
    }

    private static void ComposeLicenceFit(
        string keyringFolder, ref ILicenceTokenStore aside, ref Func<TalroVia.Domain.Licensing.LicenceTokenClaims, bool> fits)
    {
        var build = BuildEdition;
        aside = new FileLicenceTokenStore(keyringFolder, "licence.aside.token");
        // The edition is captured once, so every claim is judged against the same build edition.
        fits = claims => EditionLicence.Judge(claims, build) == EditionFit.Fits;
    }

    private void ConstructDashboardLayouts()
    {
        DashboardLayouts = new TalroVia.Application.Reporting.DashboardLayoutService(
            Settings, SettingsAdministration);
    }

    private void ConstructSalesReports()
    {
        // Composed once and reused: the summary screen and the dashboard read the
        // same store through their own narrow queries.
        SalesReports = new SqliteSalesReportStore(writer, clock, BaseCurrency);
        SalesSummaries = new TalroVia.Application.Reporting.ViewSalesSummaryOperation(
            SalesReports, audit, BranchUid, RegisterUid);
    }

    private void ConstructDashboard()
    {
        // Each figure is read through the operation that guards it.
        Dashboard = new TalroVia.Application.Reporting.DashboardQuery(
            SalesSummaries, MoneyPosition,
            Inventory.ShopValue, Khata.Receivables, Inventory.LowStock,
            SellableLocationUid, BaseCurrency, Statements.ProfitAndLoss);
    }
}
