using System.Globalization;
using System.Security.Principal;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using FluentIcons.Common;
using TalroVia.Adapters.Hardware.Queue;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Core.Auditing;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;
using TalroVia.Persistence;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Durability;
using TalroVia.Persistence.Engine;
using TalroVia.Presentation;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.CustomerDisplay;
using TalroVia.Presentation.Features.Interchange;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Reporting;
using TalroVia.Sync;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private void ComposeSetupPage(
        TalroVia.Presentation.Navigation.NavigationDestination destination,
        ref Avalonia.Controls.Control screen)
    {
        switch (destination)
        {
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupBusiness:
                this.ComposeSetupBusinessPage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupPointOfSale:
                this.ComposeSetupPointOfSalePage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupReturns:
                this.ComposeSetupReturnsPage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupNumbering:
                this.ComposeSetupNumberingPage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupHardware:
                this.ComposeSetupHardwarePage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupBackup:
                this.ComposeSetupBackupPage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupImportExport:
                this.ComposeSetupImportExportPage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupLicence:
                this.ComposeSetupLicencePage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupReceiptDesign:
                this.ComposeSetupReceiptDesignPage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupInvoiceDesign:
                this.ComposeSetupInvoiceDesignPage(ref screen);
                // The fallback runs only when the invoice-design composer left the screen null.
                if (screen is null)
                {
                    this.ComposeSetupA4InvoicePage(ref screen);
                }

                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupIntegrations:
                this.ComposeSetupIntegrationsPage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupChecklist:
                this.ComposeSetupChecklistPage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupNetwork:
                this.ComposeSetupNetworkPage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupAlerts:
                this.ComposeSetupAlertsPage(ref screen);
                break;
            case TalroVia.Presentation.Navigation.NavigationDestination.SetupAppearance:
                this.ComposeSetupAppearancePage(ref screen);
                break;
            // Destinations outside setup return without touching the screen, so the placeholder
            // below is applied only to setup destinations.
            default:
                return;
        }

        // Any setup case that still left the screen null gets the placeholder page, so a setup
        // destination never yields a null screen.
        screen ??= SetupPlaceholderPage.Create(this.InterfaceLanguages);
    }

    /// <summary>The Hardware set-up page: this computer's printers (survey, configure, test, archive, the print queue and the
    /// cash drawer) and the page's hardware settings.</summary>
    private void ComposeSetupHardwarePage(ref Avalonia.Controls.Control screen)
    {
        var scope = new TalroVia.Application.Settings.SettingScopeContext(this.BranchUid, this.RegisterUid, this.Permissions.UserUid);
        var hardware = new TalroVia.Presentation.ViewModels.HardwareSettingsViewModel(
            this.InterfaceLanguages,
            this.Printers,
            this.ConfigurePrinter,
            this.TestPrint,
            this.SurveyPrintersAsync,
            () => this.Permissions.UserUid is not null ? this.Permissions.BeginActionAs() : null,
            token => this.DrainPrintQueueAsync(token),
            this.OpenNoSaleDrawerAsync,
            OpenBluetoothSettings,
            this.DeviceOrdinal,
            new TalroVia.Application.Printing.ArchivePrinterOperation(this.Printers, this.DeviceOrdinal, this.Audit, this.BranchUid, this.RegisterUid),
            this.PendingJobCount);
        var page = new TalroVia.Presentation.Setup.HardwarePageViewModel(
            this.InterfaceLanguages,
            this.SetupNavigation,
            hardware,
            this.Settings,
            this.SettingsAdministration,
            scope,
            () => this.Permissions.BeginActionAs(),
            this.FormatterNow(),
            this.BaseCurrency,
            key => this.Permissions.Has(key),
            () => this.ComposeShell().NavigateTo(TalroVia.Presentation.Navigation.NavigationDestination.MoneyAccounts),
            () => this.PaymentMethods.List());
        var view = new TalroVia.Presentation.Setup.HardwarePageView(page);
        // The customer display and label printer tabs stand only where the edition declares them.
        if (TalroVia.Core.Editions.EditionFeatures.Has(TalroVia.Core.Editions.Feature.CustomerDisplay))
            this.AttachSetupCustomerDisplayTab(page, view, scope);
        if (TalroVia.Core.Editions.EditionFeatures.Has(TalroVia.Core.Editions.Feature.LabelPrinting))
            this.AttachSetupLabelPrinterTab(page, view);
        screen = view;
        // Loading is started and not awaited, so the page shows at once and fills in as data arrives.
        _ = page.LoadAsync();
    }

    /// <summary>Opens the system's Bluetooth settings where the system has such a page (Windows); elsewhere reports that it
    /// could not.</summary>
    private static bool OpenBluetoothSettings()
    {
        if (!System.OperatingSystem.IsWindows()) return false;
        try
        {
            using var settings = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:bluetooth") { UseShellExecute = true });
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>The set-up checklist page: this user's rows, each opening its page; a row recorded or looked at refreshes the
    /// set-up badge.</summary>
    private void ComposeSetupChecklistPage(ref Avalonia.Controls.Control screen)
    {
        var checklist = new TalroVia.Presentation.Setup.SetupChecklistViewModel(
            this.InterfaceLanguages,
            this.SetupChecklistForThisUser,
            this.OpenChecklistRowFromSetupPage,
            row => this.SetupChecklistNow.Record(row),
            () => this.ComposeShell().RefreshSetupBadge(),
            isClientComputer: !this.WriteOwnership.Read().ThisTerminalOriginates);
        screen = new TalroVia.Presentation.Setup.SetupChecklistPage(
            new TalroVia.Presentation.Setup.SetupChecklistPageViewModel(this.InterfaceLanguages, this.SetupNavigation, checklist));
    }

    /// <summary>The alerts set-up page over the governed settings, with the alert evaluation, the audience of each alert and
    /// the edition's features.</summary>
    private void ComposeSetupAlertsPage(ref Avalonia.Controls.Control screen)
    {
        var scope = new TalroVia.Application.Settings.SettingScopeContext(this.BranchUid, this.RegisterUid, this.Permissions.UserUid);
        var page = new TalroVia.Presentation.Setup.AlertsPageViewModel(
            this.InterfaceLanguages,
            new TalroVia.Presentation.Setup.AlertsPageServices(
                this.Settings,
                this.SettingsAdministration,
                () => this.Permissions.BeginActionAs(),
                scope,
                this.FormatterNow(),
                this.EvaluateAlertsForSetupAsync,
                key => this.Permissions.Has(key),
                this.AlertAudience(),
                target => this.ComposeShell().CanNavigateTo(target),
                feature => feature is not { } named || TalroVia.Core.Editions.EditionFeatures.Has(named)),
            this.SetupNavigation);
        screen = new TalroVia.Presentation.Setup.AlertsPageView(page);
    }

    /// <summary>Wires the settings search box into the shell header's setup-search slot. The index is taken fresh through
    /// <see cref="BuildSetupSearchIndex"/>.</summary>
    private void ComposeSetupSearch(TalroVia.Presentation.ViewModels.ShellViewModel shell)
    {
        var search = new TalroVia.Presentation.Setup.SettingsSearchViewModel(
            this.InterfaceLanguages,
            this.BuildSetupSearchIndex,
            this.SetupNavigation,
            this.InterfaceLanguages);

        shell.SetupSearchSlot = new TalroVia.Presentation.Setup.SettingsSearchView(search);

        // The last seen HasSetupSearchSlot value is captured here, so the handler reacts only to
        // real changes of the flag.
        var inSetup = shell.HasSetupSearchSlot;
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(TalroVia.Presentation.ViewModels.ShellViewModel.HasSetupSearchSlot)
                || shell.HasSetupSearchSlot == inSetup)
            {
                return;
            }

            inSetup = shell.HasSetupSearchSlot;
            // The query is cleared on every entry and every exit. The index is invalidated only on
            // entry, so it is rebuilt from current settings the next time setup is opened.
            search.Clear();
            if (inSetup)
            {
                search.Invalidate();
            }
        };
    }

    /// <summary>The folder the "Bulk editing" card remembers for the user.</summary>
    public string BulkEditUserFolder { get; set; }

    /// <summary>Takes the pre-sign-in startup facts: the store's seal, the access-setup record, the wizard's saved progress and,
    /// where the route leads to sign-in, the sign-in screen's display values.</summary>
    public void CaptureStartupFacts()
    {
        // Throws once the host is disposed. Store failures below are caught, but this check is
        // not.
        System.ObjectDisposedException.ThrowIf(this.disposed, this);

        try
        {
            var seal = this.DatastoreSeal.Read();
            var access = this.AccessSetupStore.Read();
            var progress = this.OnboardingState.Read();

            // A legacy-upgrade device has no control record of its own; its route is decided from its users and business.
            IReadOnlyList<TalroVia.Domain.Security.User>? allUsers = null;
            BusinessProfile? documentedBusiness = null;
            // With an access record, sign-in comes next only when that record is complete. Without
            // one, the legacy routing decides from progress, users and business.
            var signInNext = access is not null && access.IsComplete;
            if (access is null)
            {
                allUsers = this.Users.List();
                documentedBusiness = this.BusinessProfiles.Read();
                signInNext = LegacyOnboardingRouting.Decide(
                    progress,
                    allUsers,
                    documentedBusiness).Route == LegacyOnboardingRoute.Grandfathered;
            }

            // Lockout facts are captured before the snapshot is built. If anything in the try
            // throws, the snapshot is null and callers fall back to live reads.
            this.CaptureLockoutFacts();
            this.startupFacts = new StartupFacts(
                seal,
                access,
                progress,
                allUsers,
                documentedBusiness,
                signInNext ? this.ReadSignInStartupFacts() : null);
        }
        catch (System.Exception)
        {
            // The facts stay uncaptured; the first reads this replaces try again against whatever is true by then.
            this.startupFacts = null;
        }
    }

    /// <summary>Takes the snapshot out, at most once. Null when none was captured — never captured, already taken, or the
    /// capture failed — which the caller treats as "fall back to the live reads".</summary>
    private StartupFacts? TakeStartupFacts() => System.Threading.Interlocked.Exchange(ref this.startupFacts, null);

    /// <summary>Reads the sign-in screen's display values: the business, branch and register names and the sign-in
    /// candidates.</summary>
    private SignInStartupFacts ReadSignInStartupFacts()
    {
        var businessName = BusinessNameOf(this.BusinessProfiles.Read());
        // When the branch cannot be found or has no name, the business name stands in for it.
        var branchName = this.Branches.Find(this.BranchUid)?.Name ?? businessName;
        var registerUid = this.RegisterUid;
        // Without a register uid, or with one no longer found, the register name is null.
        var registerName = registerUid is not null ? this.Registers.Find(registerUid.Value)?.Name : null;
        var candidates = new SignInDirectory(this.Users, this.Credentials, this.UserRoles).Candidates();
        return new SignInStartupFacts(businessName, branchName, registerName, candidates);
    }

    /// <summary>Whether the signed-in user may see the books check: a signed-in user holding both the balance-sheet and the
    /// profit-report permission.</summary>
    private bool MayReadBooksCheck() => this.Permissions.UserUid.HasValue
        && this.Permissions.Has(TalroVia.Application.Security.Permissions.FinanceViewBalanceSheet)
        && this.Permissions.Has(TalroVia.Application.Security.Permissions.ReportViewProfit);

    /// <summary>Registers the sync chip's own source.</summary>
    private void AddSyncStatusChips(List<IStatusChipSource> sources, ShellViewModel shell)
    {
        // The shell parameter is unused here but kept so that all Add…StatusChips helpers share
        // one shape.
        sources.Add(new SyncStatusChipSource(this));
    }

    /// <summary>Registers the backup chip's own source, beside the sync one.</summary>
    private void AddBackupStatusChips(List<IStatusChipSource> sources, ShellViewModel shell)
    {
        sources.Add(new BackupStatusChipSource(this, shell));
    }

    /// <summary>Registers the background picture import's own reporting, beside the sync and backup ones, and watches the
    /// import once for the strip.</summary>
    private void AddPictureImportStatusChips(List<IStatusChipSource> sources, ShellViewModel shell)
    {
        sources.Add(new PictureImportChipSource(
            this.PictureImport,
            this.InterfaceLanguages,
            () => shell.NavigateTo(TalroVia.Presentation.Navigation.NavigationDestination.SetupImportExport)));
        // The strip handler is subscribed once per host, even if the chips are composed again.
        // Later calls only add the new source.
        if (!this.pictureStripWatched)
        {
            this.pictureStripWatched = true;
            this.PictureImport.Changed += this.OnPictureImportChangedForStrip;
        }
    }

    /// <summary>Registers the customer display's chip, which navigates to the display's tab on the Hardware page.</summary>
    private void AddCustomerDisplayStatusChips(List<IStatusChipSource> sources, ShellViewModel shell)
    {
        sources.Add(new CustomerDisplayChipSource(
            this.InterfaceLanguages,
            this.CustomerDisplayStandingNow,
            () => this.SetupNavigation.NavigateTo(
                TalroVia.Presentation.Navigation.NavigationDestination.SetupHardware,
                "display",
                null),
            () => shell.CanNavigateTo(TalroVia.Presentation.Navigation.NavigationDestination.SetupHardware)));
    }

    /// <summary>The live status strip: the database, clock, books check, data integrity and update chips, then the sync,
    /// backup, picture import and customer display chips. The strip refreshes on request, on an update notice change and
    /// every <see cref="StatusStripTick"/>.</summary>
    private void ComposeStatusChips(ShellViewModel shell)
    {
        // The order of this list is the order of the chips in the strip. The sources added below
        // come after these five.
        List<IStatusChipSource> sources =
        [
            new DelegateChipSource(
                DatabaseChipKey,
                CanActivate: true,
                this.ReadDatabaseChip,
                this.ActivateDatabaseChipAsync),

            new DelegateChipSource(ClockChipKey, CanActivate: false, this.ReadClockChip, null),
            new BooksCheckChipSource(this, shell),
            new DataIntegrityChipSource(this, shell),
            this.ComposeUpdateChip(shell),
        ];
        this.AddSyncStatusChips(sources, shell);
        this.AddBackupStatusChips(sources, shell);
        this.AddPictureImportStatusChips(sources, shell);
        this.AddCustomerDisplayStatusChips(sources, shell);

        this.statusChipSources = sources;
        this.statusStripShell = shell;
        shell.UseStatusChips(sources);
        // A refresh is started and not awaited. Refreshes from a request, an update notice change
        // and the periodic tick can overlap.
        shell.ChipsRefreshRequested += (_, _) => this.RefreshStatusStripAsync();
        this.WatchUpdateNotice();
        this.RefreshStatusStripAsync();
        // The schedule is kept in schedules, so it can be released along with the host's other
        // periodic jobs.
        this.schedules.Add(this.Scheduler.SchedulePeriodic(StatusStripTick,
            _ => this.RefreshStatusStripAsync()));
    }

    /// <summary>Reads every chip on a background job, then applies the readings on the UI thread.</summary>
    private System.Threading.Tasks.Task RefreshStatusStripAsync()
    {
        // Both are set together in ComposeStatusChips; until the strip is composed, a refresh
        // request (from the update notice or the scheduler) does nothing and completes at once.
        if (this.statusStripShell is not { } composed || this.statusChipSources is not { } sources)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        // The chip reads may block, the database chip even waits on a write probe, so they run off
        // the UI thread and only the finished dictionary crosses back.
        return this.Scheduler.Run(token =>
        {
            var readings = new Dictionary<string, StatusChipReading>(StringComparer.Ordinal);
            foreach (var source in sources)
            {
                // Cancellation is checked between sources, not inside one, so a slow source still
                // runs to its end before the job stops.
                token.ThrowIfCancellationRequested();
                try
                {
                    // The dictionary is keyed by source key with ordinal comparison; two sources
                    // sharing a key would leave only the later reading.
                    readings[source.Key] = source.Read();
                }
                catch (Exception ex) when (ex is not OutOfMemoryException and not OperationCanceledException)
                {
                    this.Diagnostics.Write(
                        TalroVia.Core.Diagnostics.LogLevel.Error,
                        "status_strip",
                        "source_failed",
                        [
                            TalroVia.Core.Diagnostics.LogField.Text("source", source.Key),
                            TalroVia.Core.Diagnostics.LogField.Text("error", ex.GetType().Name),
                        ]);
                }
            }

            // ApplyChipReadings runs on the UI thread after the background job has built the whole
            // dictionary, so the strip never sees a half-filled set.
            Dispatcher.UIThread.Post(() => composed.ApplyChipReadings(readings));
            // Each refresh also gives the update announcer a chance to report, so a report missed
            // on a Changed event is picked up within one tick.
            this.updateAnnouncer?.TryAnnounce();
            return System.Threading.Tasks.Task.CompletedTask;
        });
    }

    /// <summary>Returns the localised refusal line while the checkout must not settle: the write head blocks selling, or the
    /// watcher's last sample refuses finalisation. Null otherwise.</summary>
    private string? PaymentBlockedReason()
    {
        // Either condition alone blocks payment: a write head that blocks selling, or a disk
        // sample that refuses finalisation.
        if (!this.writer.Health.BlocksSelling && !this.LatestDiskSpace.ShouldRefuseFinalisation)
        {
            return null;
        }

        return this.InterfaceLanguages.Text(StatusChipStringKeys.DatabaseBlocksPayment);
    }

    /// <summary>The status strip key of the database chip.</summary>
    private const string DatabaseChipKey = "database";

    /// <summary>The status strip key of the clock chip.</summary>
    private const string ClockChipKey = "clock";

    /// <summary>The database chip's reading: a red chip for a store fault, an amber or red one for low disk space, hidden
    /// otherwise.</summary>
    private StatusChipReading ReadDatabaseChip()
    {
        var fault = this.writer.Health.Fault;
        var disk = this.LatestDiskSpace;

        // A full disk or a read-only store is cleared only by a successful write probe, and only while the disk is not
        // fully blocked. The probe reads no data, so an unreadable or corrupt store waits for the operator's retry.
        if (fault is StoreFault.DiskFull or StoreFault.ReadOnly
            && disk.Level != DiskSpaceLevel.Exhausted
            && this.writer.ProbeWriteAsync(default).GetAwaiter().GetResult())
        {
            this.writer.Health.Clear();
            fault = StoreFault.None;
        }

        // A fully blocked disk names the space failure.
        if (fault is StoreFault.None or StoreFault.Busy && disk.Level == DiskSpaceLevel.Exhausted)
        {
            fault = StoreFault.DiskFull;
        }

        // Busy has no case of its own and falls through to the disk-space check; a plain
        // Busy head with enough space shows as hidden or as the low-space chip.
        switch (fault)
        {
            case StoreFault.DiskFull:
                return DatabaseFault(
                    StatusChipStringKeys.DatabaseDiskFull,
                    StatusChipStringKeys.DatabaseDiskFullTip);
            case StoreFault.Unreadable:
                return DatabaseFault(
                    StatusChipStringKeys.DatabaseUnreadable,
                    StatusChipStringKeys.DatabaseUnreadableTip);
            case StoreFault.ReadOnly:
                return DatabaseFault(
                    StatusChipStringKeys.DatabaseReadOnly,
                    StatusChipStringKeys.DatabaseReadOnlyTip);
            case StoreFault.Corrupt:
                return DatabaseFault(
                    StatusChipStringKeys.DatabaseCorrupt,
                    StatusChipStringKeys.DatabaseCorruptTip);
        }

        // Only reached with no named fault. AtFloor gives a red chip and Warning an amber one;
        // Exhausted was already turned into DiskFull above.
        if (disk.Level is DiskSpaceLevel.Warning or DiskSpaceLevel.AtFloor)
        {
            var text = this.InterfaceLanguages.Text(StatusChipStringKeys.DatabaseLowSpace);
            var tip = this.InterfaceLanguages.Text(
                StatusChipStringKeys.DatabaseLowSpaceTip,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["free"] = FormatBytes(disk.FreeBytes),
                });

            return new StatusChipReading(
                Visible: true,
                Symbol.HardDrive,
                text,
                tip,
                disk.Level == DiskSpaceLevel.AtFloor ? StatusChipTone.Problem : StatusChipTone.Warning);
        }

        return StatusChipReading.Hidden;

        StatusChipReading DatabaseFault(ResourceKey textKey, ResourceKey tipKey) => new(
            Visible: true,
            Symbol.DatabaseWarning,
            this.InterfaceLanguages.Text(textKey),
            this.InterfaceLanguages.Text(tipKey),
            StatusChipTone.Problem);
    }

    /// <summary>Explicit activation for the red database chip: probes a write and re-reads the disk; when both are fine the
    /// head is cleared, otherwise the failure is reported.</summary>
    private async System.Threading.Tasks.Task ActivateDatabaseChipAsync(System.Threading.CancellationToken cancellationToken)
    {
        // ConfigureAwait(true) keeps the rest of this method on the caller's context, so the
        // notifier and LatestDiskSpace are touched where the activation started.
        var writeOk = await this.writer.ProbeWriteAsync(cancellationToken).ConfigureAwait(true);
        // The disk is read fresh here rather than taken from LatestDiskSpace, and the new sample
        // is stored, so the next chip read and PaymentBlockedReason see it too.
        var disk = this.DiskSpace.Read();
        this.LatestDiskSpace = disk;
        var spaceOk = disk.Level != DiskSpaceLevel.Exhausted;

        // The head is cleared only when both checks pass. A good write on a fully blocked disk
        // still reports failure and leaves the fault in place.
        if (writeOk && spaceOk)
        {
            this.writer.Health.Clear();
            this.Notifier.Info(this.InterfaceLanguages.Text(StatusChipStringKeys.DatabaseRetryOk));
            return;
        }

        this.Notifier.Danger(this.InterfaceLanguages.Text(StatusChipStringKeys.DatabaseRetryFailed));
    }

    /// <summary>The clock chip's reading: shown while the clock assessment is implausible and either a mark is established or
    /// the time confidence is tainted.</summary>
    private StatusChipReading ReadClockChip()
    {
        var assessment = ClockPlausibility.Assess(this.clock.Mark, this.clock.SystemUtc, this.clock.Monotonic, this.clockMonitor.Policy);
        // Hidden when plausible, and also when no mark has been established yet and confidence is
        // not tainted. An implausible clock on a fresh device without taint therefore raises no
        // chip.
        if (assessment.IsPlausible || (!assessment.HasEstablishedMark && assessment.Confidence != TimeConfidence.Tainted))
        {
            return StatusChipReading.Hidden;
        }

        return new StatusChipReading(
            Visible: true,
            Symbol.CalendarClock,
            this.InterfaceLanguages.Text(StatusChipStringKeys.ClockWrong),
            this.InterfaceLanguages.Text(StatusChipStringKeys.ClockWrongTip),
            StatusChipTone.Warning);
    }

    /// <summary>Formats a byte count: a round megabyte count below a gigabyte, gigabytes with one decimal above it, under the
    /// current culture. A negative count gives an empty string.</summary>
    private static string FormatBytes(long bytes)
    {
        // A negative count is treated as unknown, so the low-space tip shows an empty free value
        // instead of a negative size.
        if (bytes < 0L)
        {
            return string.Empty;
        }

        // 1 GiB is 1 073 741 824 bytes. Below that, 524 288 000 bytes shows as "500 MB". At or
        // above it, 1 610 612 736 bytes shows as "1.5 GB", and exactly 2 GiB as "2 GB" because
        // "0.#" drops a zero decimal.
        return bytes < 1_073_741_824L
            ? string.Create(CultureInfo.CurrentCulture, $"{bytes / 1_048_576.0:0} MB")
            : string.Create(CultureInfo.CurrentCulture, $"{bytes / 1_073_741_824.0:0.#} GB");
    }

    private UpdateChipSource ComposeUpdateChip(ShellViewModel shell)
    {
        return new UpdateChipSource(this.UpdateFlow, this.InterfaceLanguages, () => this.OpenUpdateCard(shell));
    }

    /// <summary>Navigates to the help screen and, when that succeeds, shows its about section with the update card.</summary>
    private bool OpenUpdateCard(ShellViewModel shell)
    {
        // The flag is raised only for the duration of the navigation and is always lowered again
        // in finally, even if NavigateTo throws.
        this.openHelpOnAbout = true;
        try
        {
            var opened = shell.NavigateTo(TalroVia.Presentation.Navigation.NavigationDestination.Help);
            if (opened)
            {
                // The about section is shown only after a successful navigation; a refused
                // navigation leaves the help screen as it was.
                this.helpScreen?.ShowAbout();
            }

            return opened;
        }
        finally
        {
            this.openHelpOnAbout = false;
        }
    }

    /// <summary>Redraws the strip when the update notice appears or disappears, and wires the update report announcer to the
    /// same signal.</summary>
    private void WatchUpdateNotice()
    {
        this.UpdateFlow.Changed += OnUpdateFlowChangedForStrip;
        var announcer = new UpdateReportAnnouncer(
            this.UpdateFlow,
            this.InterfaceLanguages,
            this.Notifier,
            action => Dispatcher.UIThread.Post(action));
        this.updateAnnouncer = announcer;
        // The announcer gets its own handler beside the strip one, so it is tried on every change
        // even when the notice visibility stays the same.
        this.UpdateFlow.Changed += (_, _) => announcer.TryAnnounce();
    }

    private void OnUpdateFlowChangedForStrip(object? sender, EventArgs e)
    {
        // updateNoticeDrawn holds 1 or 0 for the last drawn notice state. The exchange makes the
        // strip refresh only when visibility flips, not on every Changed event.
        var visible = this.UpdateFlow.ShouldShowNotice() ? 1 : 0;
        if (Interlocked.Exchange(ref this.updateNoticeDrawn, visible) != visible)
        {
            this.RefreshStatusStripAsync();
        }
    }

    /// <summary>The shared adjustment-line operation a picked line is resolved through. Built once, on first use.</summary>
    internal ViewAdjustmentLineOperation AdjustmentLines => this.adjustmentLines ??= new ViewAdjustmentLineOperation(
        this.StockedProducts,
        this.StockNames,
        this.StockPositions,
        this.BatchRecords,
        this.BatchPositions,
        this.SerialRecords,
        TalroVia.Core.Editions.EditionFeatures.Has(TalroVia.Core.Editions.Feature.LotTracking),
        TalroVia.Core.Editions.EditionFeatures.Has(TalroVia.Core.Editions.Feature.SerialNumberTracking),
        this.Audit,
        this.BranchUid,
        this.RegisterUid);

    /// <summary>The shared adjustment-document read — the same shape as <see cref="AdjustmentLines"/>, built once on first
    /// use.</summary>
    internal ViewAdjustmentDocumentOperation AdjustmentDocument =>
        this.adjustmentDocument ??= new ViewAdjustmentDocumentOperation(
            new TalroVia.Persistence.Inventory.SqliteAdjustmentListSource(this.writer, this.BaseCurrency),
            this.StockLedger,
            this.StockNames,
            this.BatchRecords,
            this.SerialRecords,
            this.Audit,
            this.BranchUid,
            this.RegisterUid);
}
