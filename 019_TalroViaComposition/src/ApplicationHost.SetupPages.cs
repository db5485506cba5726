using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using FluentIcons.Common;
using TalroVia.Adapters.Hardware.Audio;
using TalroVia.Application.Network;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Sync;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Network;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Keeps the sales screen alive for the user who is signed in, so what they typed survives a
    /// page switch. Without a screen or a signed-in user the screen is released instead.
    /// </summary>
    private SalesView KeepSalesScreen(SalesView screen)
    {
        // Both a screen and a signed-in user are needed. Otherwise any screen kept for an earlier
        // user is released, and the given screen, possibly null, is returned unkept.
        if (screen is null || Permissions.UserUid is not { } u)
        {
            ReleaseSalesScreen();
            return screen;
        }

        // Records whose screen is kept, so a rebuild for someone else can release it.
        salesKeptFor = u;
        return screen;
    }

    /// <summary>
    /// Releases the screen unless this rebuild is for the user who kept it.
    /// </summary>
    private void ReleaseSalesScreenUnlessKeptFor(Guid? now)
    {
        // Nothing is released when no screen is kept, or when the rebuild is for the same user. A
        // sign-out, where now is null, keeps the screen until someone else signs in.
        if (salesKeptFor is { } held && now is { } person && held != person)
            ReleaseSalesScreen();
    }

    /// <summary>
    /// Lets the sales screen go, so nothing of the previous person's work is kept for the next one.
    /// </summary>
    private void ReleaseSalesScreen()
    {
        // Cleared even when there is no screen to unpin, so the next keep starts fresh. The screen's
        // model leaves what it listens to, and the next ask composes a fresh screen.
        salesKeptFor = null;
        salesScreen?.Dispose();
        salesView = null;
    }

    /// <summary>
    /// Releases the sales screen for a different user on the UI thread — inline when already there,
    /// otherwise posted to the dispatcher.
    /// </summary>
    private void ReleaseSalesScreenForAnotherPerson()
    {
        // Inline when already on the UI thread. Otherwise the current user is read again when the
        // posted call runs, not when it is posted.
        if (Dispatcher.UIThread.CheckAccess())
            ReleaseSalesScreenUnlessKeptFor(Permissions.UserUid);
        else
            Dispatcher.UIThread.Post(() => ReleaseSalesScreenUnlessKeptFor(Permissions.UserUid));
    }

    // scanSound / scanBeep are LAZY: built on first touch rather than at startup, so the sound
    // chain only exists once something actually asks for it.

    /// <summary>
    /// Pushes the current effective scan-input settings — read for this terminal's branch and
    /// register — into the decoder.
    /// </summary>
    private void RefreshScanInput()
    {
        // No user in the scope: scan strips are per branch and register, the same for whoever is
        // signed in.
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        // Refreshed together with the strips, so a branch or register change also reaches the
        // scan-sound and ask-quantity reads.
        RefreshScanSoundScope();
        scanInput.Update(
            Settings.Effective(SettingsCatalog.ScanPrefixStrip, ref scope).Value,
            Settings.Effective(SettingsCatalog.ScanSuffixStrip, ref scope).Value,
            30);
    }

    private void OnScanInputSettingChanged(object? sender, SettingChangedEventArgs args)
    {
        // A change raised while the host is being torn down is ignored.
        if (disposed)
            return;

        string id = args.Definition.Id;
        // Only the two strip settings trigger a refresh. Ordinal comparison keeps ids exact.
        if (string.Equals(id, SettingsCatalog.ScanPrefixStrip.Id, StringComparison.Ordinal)
            || string.Equals(id, SettingsCatalog.ScanSuffixStrip.Id, StringComparison.Ordinal))
        {
            RefreshScanInput();
        }
    }

    /// <summary>
    /// Keeps the scan-input strips current with the settings: applied once now, then re-read on
    /// each change of either strip.
    /// </summary>
    private void FollowScanInputSettings()
    {
        // Guards against a second subscription, which would refresh twice per change.
        if (followingScanInputSettings)
            return;

        followingScanInputSettings = true;
        RefreshScanInput();
        Settings.SettingChanged += OnScanInputSettingChanged;
    }

    /// <summary>Leaves the catalogue's change notifications — called before the host's services can be disposed.</summary>
    private void StopFollowingScanInputSettings()
    {
        // Safe to call more than once. Only a live subscription is removed.
        if (!followingScanInputSettings)
            return;

        followingScanInputSettings = false;
        Settings.SettingChanged -= OnScanInputSettingChanged;
    }

    /// <summary>
    /// Built on first use. Building it also assigns it as the scan input's sound.
    /// </summary>
    private ScanSoundCoordinator ScanSounds => scanSound ??= CreateScanSound();

    /// <summary>
    /// Touching this also builds the sound coordinator through ScanSounds.
    /// </summary>
    private ScanBeepListener ScanBeep => scanBeep ??= new ScanBeepListener(scanInput, ScanSounds, null, null);

    /// <summary>
    /// Builds the scan sound coordinator, whose feedback asks <see cref="ScanSoundIsOn"/> before
    /// each clip, and hands it to the scan input.
    /// </summary>
    private ScanSoundCoordinator CreateScanSound()
    {
        // The sound feedback reads the cached scope on whatever thread draws a clip. The scope is
        // filled here first, so ScanSoundIsOn never dereferences a null.
        if (Volatile.Read(in scanSoundScope) is null)
            RefreshScanSoundScope();

        ScanSoundCoordinator coordinator = new(
            new SystemScanFeedback(ScanSoundIsOn),
            null,
            null);
        scanInput.Sound = coordinator;
        return coordinator;
    }

    /// <summary>
    /// Whether the scan sound is on, read fresh at the moment a clip is drawn — a settings change
    /// reaches the very next draw.
    /// </summary>
    private bool ScanSoundIsOn()
    {
        // Read from a non-UI thread, so the cached scope is used rather than BranchUid and
        // RegisterUid directly. A copy is taken because Effective takes the scope by ref.
        SettingScopeContext scope = Volatile.Read(in scanSoundScope)!.Scope;
        return Settings.Effective(SettingsCatalog.ScanSound, ref scope).Value;
    }

    /// <summary>
    /// Whether adding a product asks for its quantity first. An unsaved scope value yields the
    /// setting's shipped default, the same as any other read.
    /// </summary>
    private bool AskQuantityOnAddIsOn()
    {
        // The scope may not have been cached yet if no scan-input refresh or sound has run.
        // Filling it here lets the null-forgiving read below hold.
        if (Volatile.Read(in scanSoundScope) is null)
            RefreshScanSoundScope();
        SettingScopeContext scope = Volatile.Read(in scanSoundScope)!.Scope;
        return Settings.Effective(SettingsCatalog.AskQuantityOnAdd, ref scope).Value;
    }

    /// <summary>Caches this terminal's branch and register scope for reads from other threads.</summary>
    private void RefreshScanSoundScope() =>
        Volatile.Write(ref scanSoundScope, new ScanSoundScope(new SettingScopeContext(BranchUid, RegisterUid, null)));

    private void DisposeScanSound()
    {
        // The listener is disposed before the coordinator it was given. Either may still be null
        // if never touched.
        scanBeep?.Dispose();
        scanSound?.Dispose();
    }

    /// <summary>
    /// Joins this terminal to the LAN: adopts legacy product pictures in the background, then
    /// starts discovery.
    /// Returns whether discovery was started.
    /// </summary>
    public async Task<bool> StartBranchNetworkAsync(CancellationToken cancellationToken = default)
    {
        // Each public entry point refuses to run after disposal.
        ObjectDisposedException.ThrowIf(disposed, this);

        // Runs in the background; a failure is observed and dropped.
        _ = AdoptLegacyProductPicturesAsync(cancellationToken)
            .ContinueWith(static _ => { },
                TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously);

        // A null verdict counts as not started, the same as any verdict other than Started.
        DiscoveryStartVerdict? start = await StartLanNetworkAsync(cancellationToken).ConfigureAwait(false);
        return start == DiscoveryStartVerdict.Started;
    }

    private void ComposeBackupSetupPage(ref Control? screen)
    {
        BackupSettingsViewModel model = new(
            InterfaceLanguages,
            SetupNavigation,
            FormatterNow(),
            BackupHistory!,
            TakeBackup,
            RestoreDatastore,
            path => ReadRestorePreview(path) ?? RestorePreviewInfo.Refused(RestoreRefusal.Unreadable),
            () => Permissions.UserUid.HasValue ? Permissions.BeginActionAs() : null,
            () => BackupFolder, () => ProbeBackupFolder(), () => DatastoreRestore.CountSales(DatastorePath),
            changeFolder: ChangeBackupFolder,
            previewPurge: PreviewHistoryPurge,
            purgeHistory: PurgeHistory,
            today: BusinessDayNow,
            holds: key => Permissions.Has(key),
            afterPurge: () => AfterHistoryPurge(),
            notifier: Notifier,
            startOver: ComposeStartOverPanel(),
            restart: TalroVia.Presentation.App.RequestRestart);
        // Loading is started and not awaited, so the page shows at once and fills in as data
        // arrives.
        _ = model.LoadAsync();
        screen = new BackupSettingsView(model);
    }

    private static void AddBackupSetupSearch(SettingsSearchCatalogue catalogue) =>
        catalogue.AddPage(
            NavigationDestination.SetupBackup,
            BackupSettingsViewModel.TabSpecs,
            BackupSettingsViewModel.Specs);

    /// <summary>Whether the shop-profile card shows the business type field.</summary>
    private static bool BusinessProfileShowsType => EditionFeatures.Has(Feature.BusinessFacts);

    /// <summary>The shop-profile card's logo row's single view-visibility gate.</summary>
    private static bool BusinessProfileShowsLogo => EditionFeatures.Has(Feature.LogoPreview);

    /// <summary>A fresh preset applier — each caller composes one the same way.</summary>
    private BusinessTypeCatalogueApplier NewBusinessTypeCatalogueApplier() => new(
            Categories, Brands, CatalogGroups.SaveCategory, CatalogGroups.SaveBrand);

    /// <summary>
    /// Opens the page behind a set-up checklist row; where the row is recorded as done or looked at,
    /// the set-up badge is refreshed.
    /// </summary>
    private void OpenChecklistRowFromSetupPage(SetupChecklistRow row)
    {
        // Only the review rows mark progress. The other fixed rows just navigate, and leave the
        // checklist as it was.
        switch (row)
        {
            case SetupChecklistRow.Backup:
                ComposeShell().NavigateTo(NavigationDestination.SetupBackup);
                return;
            case SetupChecklistRow.Staff:
                ComposeShell().NavigateTo(NavigationDestination.StaffMembers);
                return;
            default:
                // Rows with no review page, or whose navigation fails, leave the checklist and
                // badge unchanged.
                if (ReviewDestinationOf(row) is { } reviewPage
                    && ComposeShell().NavigateTo(reviewPage))
                {
                    SetupChecklistNow.RecordLook(row);
                    ComposeShell().RefreshSetupBadge();
                }

                return;
        }
    }

    /// <summary>The Google account this copy was signed up with; empty when none is stored.</summary>
    private string LicensedEmail() => AccessSetupStore.Read().State.GoogleEmail ?? string.Empty;

    /// <summary>Redraws the shell's session banner with the business, register and user names as they now stand.</summary>
    private void RefreshAllTerminalBanners()
    {
        if (shell is not { } current || Permissions.UserUid is not { } userUid) return;
        var terminalName = Branches.Find(BranchUid)?.Name ?? BusinessNameOf(BusinessProfiles.Read());
        var registerName = RegisterUid is { } registerUid ? Registers.Find(registerUid)?.Name ?? string.Empty : string.Empty;
        var userName = DisplayNameOf(userUid);
        Dispatcher.UIThread.Post(() => current.ApplySession(terminalName, registerName, userName));
    }

    private void ComposeSetupBusinessPage(ref Control? screen)
    {
        // The page is only composed for a signed-in user.
        if (!Permissions.UserUid.HasValue)
            return;
        // Scoped to the signed-in user as well as branch and register, unlike the scan and refund
        // reads.
        SettingScopeContext scope = new(BranchUid, RegisterUid, Permissions.UserUid);

        Func<UserActor> shopActor = () => Permissions.BeginActionAs();
        ShopSettingsViewModel shop = new(
            InterfaceLanguages, BusinessProfiles, Branches, BusinessConfiguration,
            new BusinessTypePresetApplier(Settings, SettingsAdministration, BranchUid),
            businessTypeVocabulary,
            shopActor,
            BranchUid,
            LicensedBusinessName,
            LicensedEmail,
            () => EditionFeatures.Has(Feature.Multibranch),
            NewBusinessTypeCatalogueApplier());
        // Profile edits change what the terminal banners show, so all of them are redrawn.
        shop.Edited += (_, _) => RefreshAllTerminalBanners();
        FormatSettingsViewModel formats = new(
            InterfaceLanguages, Settings, SettingsAdministration, shopActor, scope,
            FormatterNow().TimeZone);
        BusinessFacts businessFacts = new(
            InterfaceLanguages, Settings, SettingsAdministration, shopActor, scope,
            TalroVia.Core.Localisation.CountryPresets.Shipped,
            everyBranchSetHere: () => EditionFeatures.Has(Feature.Multibranch));
        RoundingSettingsViewModel roundingSettings = new(
            InterfaceLanguages, Settings, SettingsAdministration, shopActor, scope,
            FormatterNow);
        CountrySettingViewModel countrySetting = new(
            InterfaceLanguages, ChangeBusinessCountry,
            new BusinessCountryPlanner(TalroVia.Core.Localisation.CountryPresets.Shipped, Settings,
                BusinessHistory),
            TalroVia.Core.Localisation.CountryPresets.Shipped, Settings, shopActor, WriteOwnership,
            Notifier);
        BusinessProfileSetupPageViewModel model = new(
            InterfaceLanguages, SetupNavigation, shop, formats, businessFacts, roundingSettings,
            countrySetting,
            showsType: BusinessProfileShowsType,
            showsLogo: BusinessProfileShowsLogo,
            new PagesInMenuViewModel(InterfaceLanguages, Settings, SettingsAdministration,
                () => Permissions.BeginActionAs(), scope));
        // Only the terminal that originates writes edits these details; any other one shows a notice.
        model.RequireMasterPc(
            () => WriteOwnership.Read().ThisTerminalOriginates,
            new SetupClientNotice(
                Symbol.Desktop,
                InterfaceLanguages.Text(SetupBusinessStringKeys.ClientTitle),
                InterfaceLanguages.Text(SetupBusinessStringKeys.ClientText)));
        _ = model.LoadAsync();
        screen = new BusinessProfileSetupPageView(model);
    }

    private void ComposeSetupPointOfSalePage(ref Control? screen)
    {
        if (!Permissions.UserUid.HasValue)
            return;
        SettingScopeContext posScope = new(BranchUid, RegisterUid, Permissions.UserUid);
        // Tabs keep the order they were added in. Shortcuts always comes first, and pay and more
        // are added only when their composers give a page.
        Dictionary<string, Func<Control>> composes = new(StringComparer.Ordinal)
        {
            ["shortcuts"] = () => ComposeShortcutSettings(),
        };
        Func<Control>? payComposed = null;
        Func<bool>? payAvailable = null;
        // Leaves both outputs null when the edition offers no pay tab.
        ComposeAttendancePaySettings(() => Permissions.BeginActionAs(), ref payComposed, ref payAvailable);
        if (payComposed is not null)
            composes["pay"] = payComposed;
        Func<Control>? moreComposed = null;
        ComposeLocationSettings(() => Permissions.BeginActionAs(), ref moreComposed);
        if (moreComposed is not null)
            composes["more"] = moreComposed;
        string[] given = composes.Keys.ToArray();
        string[] withoutPay = given.Where(static t => t != "pay").ToArray();
        // Null when pay has no availability check, so the page keeps the full tab list. Otherwise
        // pay is dropped whenever it is not available at that moment, for example given as
        // shortcuts, pay and more becomes shortcuts and more.
        Func<IReadOnlyCollection<string>>? liveTabs =
            payAvailable is null ? null : () => payAvailable() ? given : withoutPay;

        var sections = new List<IPointOfSaleSection>();
        AddPointOfSaleSections(sections);

        PointOfSalePageViewModel model = new(
            InterfaceLanguages,
            SetupNavigation,
            Settings,
            SettingsAdministration,
            () => Permissions.BeginActionAs(),
            posScope,
            RegisterUid,
            FormatterNow(),
            given,
            liveTabs,
            sections);
        PointOfSalePageView host = new() { DataContext = model };
        // Each tab gets a factory, not a built control, so a tab's content is composed only when
        // the host asks for it.
        foreach ((string tab, Func<Control> compose) in composes)
            host.HostTab(tab, compose);
        _ = model.LoadAsync();
        screen = host;
    }

    /// <summary>
    /// Setup › refunds: whether and how a refund is available, read and saved for this terminal's
    /// branch and register.
    /// </summary>
    private void ComposeSetupReturnsPage(ref Control? screen)
    {
        if (!Permissions.UserUid.HasValue)
            return;
        ReturnsPageViewModel page = new(
            InterfaceLanguages,
            RefundPolicySource,
            SaveRefundPolicy,
            Settings,
            SettingsAdministration,
            new(BranchUid, RegisterUid, null),
            FormatterNow(),
            () => Permissions.UserUid.HasValue ? Permissions.BeginActionAs() : null,
            EditionFeatures.Has(Feature.SaleExchange),
            EditionFeatures.Has(Feature.CollectEncryption),
            SetupNavigation);
        // Only the terminal that originates writes changes the refund policy; any other one shows a notice.
        page.RequireMasterPc(
            () => WriteOwnership.Read().ThisTerminalOriginates,
            new SetupClientNotice(
                Symbol.ArrowSwap,
                InterfaceLanguages.Text(SetupStringKeys.MenuReturns),
                InterfaceLanguages.Text(RefundsStringKeys.RefusedNotCoordinator)));
        _ = page.LoadAsync();
        screen = new ReturnsPageView(page);
    }

    private void ComposeSetupNumberingPage(ref Control? screen)
    {
        if (!Permissions.UserUid.HasValue)
            return;

        // One formatter is shared by the fiscal rows and the page, so both format with the same
        // settings.
        ValueFormatter numberingFormatter = FormatterNow();
        NumberingSettingsViewModel fiscalRows = new(
            InterfaceLanguages,
            NumberingQueries,
            BusinessCalendar(),
            NumberingAdministration,
            () => Permissions.BeginActionAs(),
            numberingFormatter)
        {
            // The audit rows of the applied "next number" saves read "next=322" before and "next=400" after, newest
            // first. A save made while the counter stood where the save before it put it reaches back to that one's before.
            NextNumberSet = uid =>
            {
                static long Next(byte[] value) => long.Parse(System.Text.Encoding.UTF8.GetString(value).Split('=')[^1], System.Globalization.CultureInfo.InvariantCulture);
                var saves = new Persistence.Audit.AuditQueryStore(auditReader).Query(new Persistence.Audit.AuditQuery
                {
                    EntityType = TalroVia.Core.Auditing.AuditEntityType.NumberingSeries, EntityUid = uid, ReasonPrefix = TalroVia.Application.Numbering.SaveNextNumberOperation.AuditReason,
                });
                if (saves.Count == 0) return null;
                long givenNext = Next(saves[0].BeforeValue);
                foreach (var earlier in saves.Skip(1))
                {
                    if (Next(earlier.AfterValue) != givenNext) break;
                    givenNext = Next(earlier.BeforeValue);
                }

                return (Next(saves[0].AfterValue), givenNext);
            },
        };
        NumberingPageViewModel page = new(
            InterfaceLanguages,
            SetupNavigation,
            fiscalRows,
            SaveNextNumberOp,
            NextNumberFloorReaderOp,
            RestoreShippedNumberingOp,
            GapReportOp,
            () => Permissions.BeginActionAs(),
            () => Clock.Effective,
            BusinessCalendar(),
            numberingFormatter);
        _ = page.LoadAsync();
        screen = new NumberingPageView(page);
    }

    /// <summary>
    /// The backup setup page for a signed-in user. When no backup page was composed, and the edition
    /// does not have the feature, the not-backed-up page is shown instead.
    /// </summary>
    private void ComposeSetupBackupPage(ref Control? screen)
    {
        if (!Permissions.UserUid.HasValue)
            return;

        ComposeBackupSetupPage(ref screen);

        if (screen is null && !EditionFeatures.Has(Feature.NotBackedUpWarning))
        {
            NotBackedUpPageViewModel notBackedUpModel = new(
                InterfaceLanguages,
                SetupNavigation,
                Path.GetDirectoryName(DatastorePath) ?? DatastorePath,
                new AvaloniaClipboardWriter(() => MainWindow()),
                ComposeStartOverPanel());
            // StartOver may be null. Its load is then skipped.
            _ = notBackedUpModel.StartOver?.LoadAsync(false);
            screen = new NotBackedUpPage(notBackedUpModel);
        }
    }
}
