/*
 * Builds the Setup pages and the settings search index for the host. Each Compose method leaves
 * the caller's screen untouched when no user is signed in. Otherwise it builds a view model,
 * passing host services mostly as delegates so that values are read when the page uses them rather
 * than at build time, starts LoadAsync without awaiting it, and assigns the view to screen. Each
 * Add…Search method registers one page's tabs and setting specs in a SettingsSearchCatalogue, and
 * some skip registration when this terminal does not originate writes or when an edition feature
 * is present. BuildSetupSearchIndex runs every Add method and wraps the result. SetupNavigation is
 * created lazily and calls ComposeShell only when a navigation actually happens.
 */
using Avalonia.Controls;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Printing;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Persistence.Device;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation;
using TalroVia.Presentation.Features.Interchange;
using TalroVia.Presentation.Features.Labels;
using TalroVia.Presentation.Features.Lan;
using TalroVia.Presentation.Features.ReceiptSettings;
using TalroVia.Presentation.Help;
using TalroVia.Presentation.Integrations;
using TalroVia.Presentation.Invoicing;
using TalroVia.Presentation.Licensing;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Presentation.Theme;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost
{
    /// <summary>The setup navigator; wired to the shell once it exists.</summary>
    internal SetupNavigator SetupNavigation => setupNavigation
        ??= new SetupNavigator(destination => ComposeShell().NavigateTo(destination), Notifier);

    /// <summary>
    /// screen is passed by ref so the method can replace it; on the early return the caller keeps
    /// whatever control it passed in.
    /// </summary>
    private void ComposeSetupImportExportPage(ref Control screen)
    {
        // Reading history is recorded against a person, so it has to be somebody.
        if (!Permissions.UserUid.HasValue)
        {
            return;
        }

        // One history instance is created per composition and captured by the History delegate, so
        // every history request from this page reads through it, passing the actor and a fixed
        // argument of 100 to Recent.
        var history = NewInterchangeHistory();
        // FormatterNow() is called once here and its result is passed as a value, unlike the
        // licence page, which passes FormatterNow as a delegate. Actor, Now, Folder and the
        // product-import delegates are evaluated on each call, so clock, backup folder and
        // navigation permission are current when used.
        var model = new ImportExportPageViewModel(new ImportExportServices(
            InterfaceLanguages,
            FormatterNow(),
            SetupNavigation,
            Permissions,
            Actor: () => Permissions.BeginActionAs(),
            Import: ImportData,
            Export: ExportData,
            ExportTable: ExportListAsync,
            History: actor => history.Recent(actor, 100),
            NameOf: productUid => DisplayNameOf(productUid),
            Folder: () => BackupFolder,
            Now: () => Clock.Effective,
            CanOpenProductImport: () => ComposeShell().CanNavigateTo(TalroVia.Presentation.Navigation.NavigationDestination.ProductsImport),
            OpenProductImport: () => ComposeShell().NavigateTo(TalroVia.Presentation.Navigation.NavigationDestination.ProductsImport)));

        // The task returned by LoadAsync is not awaited, so screen is assigned before loading has
        // finished.
        model.LoadAsync();
        screen = new SettingsPageHost { DataContext = model, Content = new ImportExportPageView(model) };
    }

    /// <summary>Compose the Licence screen, wired to the client's real renewal state and the access-code store.</summary>
    private void ComposeSetupLicencePage(ref Control screen)
    {
        if (!Permissions.UserUid.HasValue)
        {
            return;
        }

        // The main window is resolved through a delegate when a link is launched, not when the
        // page is composed.
        var launcher = new AvaloniaExternalLauncher(() => MainWindow());
        // These locals are captured by the lambdas passed to the view model. readStores fills
        // them in, and the getters return null until it has done so.
        string? account = null;
        DateTimeOffset? lastCheck = null;
        string? computerName = null;
        string? deviceCode = null;
        string? computerCode = null;
        // The licence facts get a getter rather than a value for the computer name, so they see
        // the name once readStores sets it.
        var model = new LicencePageViewModel(
            InterfaceLanguages,
            SetupNavigation,
            ComposeLicenceFacts(() => computerName),
            standing: () => LicenceGate.Current,
            now: () => EntitlementTime.Effective,
            formatter: FormatterNow,
            ownerAccount: () => account ?? string.Empty,
            lastCheck: () => lastCheck,
            issuedOn: () => LicenceState.Token?.Claims.IssuedAt,
            activate: () => OpenActivateLicence(LicenceGate.Current),
            openLink: launcher.LaunchAsync,
            openChat: TryOpenWhatsAppAsync,
            readStores: async () =>
            {
                // ConfigureAwait(false) lets the rest of this lambda continue without returning to
                // the captured context, so the locals below may be written from a different thread
                // than the one that built the page.
                var link = await AccountLink.ReadAsync(default).ConfigureAwait(false);
                account = link?.Email;
                lastCheck = CheckInStore.Read()?.LastCheckInUtc;
                computerName = AccessSetupStore.Read()?.State.ComputerName;
                // When Launch.DeviceUid has no value, deviceCode is set back to null and the
                // device getter returns null.
                deviceCode = Launch.DeviceUid is { } device
                    ? ComputerIdentityCode.ForDevice(device)
                    : null;
                // The hardware-fingerprint grade needs a business this terminal names.
                if (computerCode is null
                    && new SqliteLicenceBindingStore(writer).Read()?.BusinessUid is { } business)
                {
                    // Because of the null check on computerCode, machine signals are read only
                    // until one hardware code has been produced; later runs of readStores keep
                    // that code and skip the probe. If no business is bound, the code stays null
                    // and the probe is tried again on the next run.
                    var signals = new PlatformMachineSignalSource(PlatformReadings.ForThisComputer()).Read();
                    computerCode = ComputerIdentityCode.ForHardware(business, signals.Platform, signals.HardwareId);
                }
            },
            deviceCode: () => deviceCode,
            computerCode: () => computerCode);

        // As with the other pages, loading is started but not awaited; the getters return null or
        // empty values until readStores has run.
        model.LoadAsync();
        screen = new SettingsPageHost { DataContext = model, Content = new LicencePageView(model) };
    }

    /// <summary>Compose the Receipt Settings page.</summary>
    private void ComposeSetupReceiptDesignPage(ref Control screen)
    {
        if (!Permissions.UserUid.HasValue)
        {
            return;
        }

        // The actor delegate checks the signed-in user on every call and returns null when there
        // is none, whereas the import/export page calls BeginActionAs without that check.
        var model = new ReceiptDesignPageViewModel(
            InterfaceLanguages,
            new ReceiptDesignContext(this),
            SettingsAdministration,
            actor: () => Permissions.UserUid is null ? null : Permissions.BeginActionAs(),
            navigator: SetupNavigation);

        model.LoadAsync();
        // This view is assigned directly, without the SettingsPageHost wrapper used by the
        // import/export, licence and integrations pages.
        screen = new ReceiptDesignPageView(model);
    }

    /// <summary>Compose Invoice Design (3a2.4).</summary>
    private void ComposeSetupInvoiceDesignPage(ref Control screen)
    {
        if (!Permissions.UserUid.HasValue)
        {
            return;
        }

        // The scope carries branch and register but no user, so settings, previews and samples on
        // this page resolve at the branch and register level.
        var scope = new SettingScopeContext(BranchUid, RegisterUid, UserUid: null);

        // In both preview and openSample, a true compact flag selects InvoiceDesigns.Compact and
        // false selects InvoiceMetrics.Standard. hasLogo is false when the profile or its logo is
        // null or the logo has zero length.
        var model = new InvoiceDesignPageViewModel(
            InterfaceLanguages,
            Settings,
            SettingsAdministration,
            scope,
            actor: () => Permissions.UserUid is null ? null : Permissions.BeginActionAs(),
            hasLogo: () => BusinessProfiles.Read()?.Logo is { Length: > 0 },
            preview: (compact, showLogo) => DrawSampleInvoice(
                scope,
                compact ? InvoiceDesigns.Compact : InvoiceMetrics.Standard,
                showLogo),
            openSample: (compact, showLogo) => OpenSampleInvoiceAsync(
                scope,
                compact ? InvoiceDesigns.Compact : InvoiceMetrics.Standard,
                showLogo),
            returnTo: SetupNavigation,
            folder: HostCompletionDocuments.ShippedInvoiceFolder());

        // The page can still be opened on a computer that does not originate writes, but the view
        // model gets the notice to show there. originates is a delegate, so ownership is read again
        // each time instead of once at build time.
        model.RequireMasterPc(
            originates: () => WriteOwnership.Read().ThisTerminalOriginates,
            notice: new SetupClientNotice(
                FluentIcons.Common.Symbol.Settings,
                InterfaceLanguages.Text(SetupNavStringKeys.MenuInvoiceDesign),
                InterfaceLanguages.Text(SetupInvoiceStringKeys.NotMainComputer)));

        // The invoice view is given both a design section and a comparison view built on the same
        // model.
        model.LoadAsync();
        screen = new InvoicePageView(
            model,
            new InvoiceDesignSection(model),
            new InvoiceDesignCompareView(model));
    }

    /// <summary>Compose Basic Invoice (A4).</summary>
    private void ComposeSetupA4InvoicePage(ref Control screen)
    {
        // The page is composed only when the edition lacks Feature.BasicInvoice and a user is
        // signed in; if either condition fails, screen stays as the caller passed it.
        if (EditionFeatures.Has(Feature.BasicInvoice) || !Permissions.UserUid.HasValue)
        {
            return;
        }

        var scope = new SettingScopeContext(BranchUid, RegisterUid, UserUid: null);

        // The sample uses the stored metrics and logo choice, unlike the design page, which passes
        // the chosen values explicitly.
        var model = new A4InvoicePageViewModel(
            InterfaceLanguages,
            Settings,
            SettingsAdministration,
            scope,
            actor: () => Permissions.BeginActionAs(),
            hasLogo: () => BusinessProfiles.Read()?.Logo is { Length: > 0 },
            preview: () =>
            {
                // The stored design is read again on every preview, so the preview follows
                // settings saved after the page was composed.
                var (design, showLogo) = StoredInvoiceDesign(scope);
                return DrawSampleInvoice(scope, design, showLogo);
            },
            openSample: () =>
            {
                var (design, showLogo) = StoredInvoiceDesign(scope);
                return OpenSampleInvoiceAsync(scope, design, showLogo);
            },
            returnTo: SetupNavigation,
            folder: HostCompletionDocuments.ShippedInvoiceFolder());

        // Ownership is read through a delegate each time, as on the design page, so the notice
        // follows the current write ownership.
        model.RequireMasterPc(
            originates: () => WriteOwnership.Read().ThisTerminalOriginates,
            notice: new SetupClientNotice(
                FluentIcons.Common.Symbol.Settings,
                InterfaceLanguages.Text(SetupInvoiceBasicStringKeys.RowLabel),
                InterfaceLanguages.Text(SetupInvoiceStringKeys.NotMainComputer)));

        model.LoadAsync();
        // No comparison view is passed for this page.
        screen = new InvoicePageView(
            model,
            new A4InvoiceDesignSection(model),
            compareView: null);
    }

    /// <summary>The stored invoice layout and logo switch at <paramref name="scope"/>: the standard metrics and a shown
    /// logo where the edition has no layout picker.</summary>
    private (InvoiceMetrics Design, bool ShowLogo) StoredInvoiceDesign(SettingScopeContext scope)
    {
        // These defaults are returned unchanged unless ReadInvoiceDesign overwrites them through
        // the refs.
        var design = InvoiceMetrics.Standard;
        var showLogo = true;
        ReadInvoiceDesign(scope, ref design, ref showLogo);
        return (design, showLogo);
    }

    /// <summary>Compose Appearance (3a2.8) for this computer.</summary>
    private void ComposeSetupAppearancePage(ref Control screen)
    {
        if (!Permissions.UserUid.HasValue)
        {
            return;
        }

        // The theme is loaded and saved through App.ThemeFile, and App.RequestRestart is handed
        // over as a method group so the page can request a restart.
        var model = new AppearancePageViewModel(
            InterfaceLanguages,
            readTheme: () => UiTheme.Load(App.ThemeFile),
            saveTheme: theme => UiTheme.Save(App.ThemeFile, theme),
            restart: App.RequestRestart,
            navigator: SetupNavigation);

        model.LoadAsync();
        screen = new AppearancePageView(model);
    }

    /// <summary>
    /// The licence page is added to search on every terminal, with no ownership check.
    /// </summary>
    private void AddSetupLicenceSearch(SettingsSearchCatalogue catalogue) =>
        catalogue.AddPage(NavigationDestination.SetupLicence, LicencePageViewModel.TabSpecs, LicencePageViewModel.Specs);

    private void AddSetupReceiptDesignSearch(SettingsSearchCatalogue catalogue)
    {
        // The specs are copied into a new list so that appending the drug-licence spec does not
        // change the shared ReceiptDesignPageViewModel.Specs list.
        var styleSpecs = new List<SettingSpec>(ReceiptDesignPageViewModel.Specs);
        // For a business type where ShowsPharmacyFields is true, DrugLicenceSpec is appended; for
        // any other type only the base specs are indexed.
        if (BusinessTypes.ShowsPharmacyFields(CurrentBusinessType()))
        {
            styleSpecs.Add(ReceiptDesignPageViewModel.DrugLicenceSpec);
        }

        catalogue.AddPage(NavigationDestination.SetupReceiptDesign, tabs: [], styleSpecs);
    }

    private void AddSetupInvoiceDesignSearch(SettingsSearchCatalogue catalogue)
    {
        // The page itself still opens on a non-originating computer with a notice, but its
        // settings are left out of search there.
        if (!WriteOwnership.Read().ThisTerminalOriginates)
        {
            return;
        }

        catalogue.AddPage(
            NavigationDestination.SetupInvoiceDesign, tabs: [], InvoiceDesignPageViewModel.Specs);
    }

    /// <summary>The A4's search, absent on the edition that withholds the page.</summary>
    private void AddSetupA4InvoiceSearch(SettingsSearchCatalogue catalogue)
    {
        // This follows the page's own edition test. The page also needs write ownership here,
        // while page composition needs a signed-in user.
        if (EditionFeatures.Has(Feature.BasicInvoice) || !WriteOwnership.Read().ThisTerminalOriginates)
        {
            return;
        }

        // The A4 specs are registered under the SetupInvoiceDesign destination.
        catalogue.AddPage(NavigationDestination.SetupInvoiceDesign, tabs: [], A4InvoicePageViewModel.Specs);
    }

    /// <summary>Compose Connected Services (3a2.5): what this computer talks to outside the business.</summary>
    private void ComposeSetupIntegrationsPage(ref Control screen)
    {
        if (!Permissions.UserUid.HasValue)
        {
            return;
        }

        // OffersPraCard is passed as a delegate, so the page evaluates the capability itself
        // instead of receiving a fixed value.
        var model = new IntegrationsPageViewModel(
            InterfaceLanguages,
            readOffersPra: OffersPraCard,
            navigator: SetupNavigation);

        model.LoadAsync();
        screen = new SettingsPageHost { DataContext = model, Content = new IntegrationsPageView(model) };
    }

    private void AddSetupIntegrationsSearch(SettingsSearchCatalogue catalogue)
    {
        // The PRA credential rows ride the national-compliance group like the spec
        // they edit, so the catalogue matches the page's visibility rule: holding
        // the capability, catalogue includes them; lacking it, they never existed.
        catalogue.AddPage(
            NavigationDestination.SetupIntegrations, tabs: [], IntegrationsPageViewModel.SpecsFor(OffersPraCard()));
    }

    /// <summary>
    /// The checklist, network, import/export, numbering and hardware pages are indexed
    /// unconditionally.
    /// </summary>
    private void AddSetupChecklistSearch(SettingsSearchCatalogue catalogue) =>
        catalogue.AddPage(NavigationDestination.SetupChecklist, tabs: [], SetupChecklistPageViewModel.Specs);

    private void AddSetupNetworkSearch(SettingsSearchCatalogue catalogue) =>
        catalogue.AddPage(
            NavigationDestination.SetupNetwork,
            NetworkSetupPageViewModel.TabSpecs,
            NetworkSetupPageViewModel.Specs);

    private void AddSetupAlertsSearch(SettingsSearchCatalogue catalogue)
    {
        // Alerts settings are searchable only on the terminal that originates writes.
        if (!WriteOwnership.Read().ThisTerminalOriginates)
        {
            return;
        }

        catalogue.AddPage(NavigationDestination.SetupAlerts, tabs: [], AlertsPageViewModel.Specs);
    }

    /// <summary>
    /// This method is static because it reads only static specs.
    /// </summary>
    private static void AddSetupAppearanceSearch(SettingsSearchCatalogue catalogue) =>
        catalogue.AddPage(
            NavigationDestination.SetupAppearance, tabs: [], AppearancePageViewModel.Specs);

    /// <summary>Index what Settings can currently edit for the operator, as search results follow visibility.</summary>
    public ISettingsSearchIndex BuildSetupSearchIndex()
    {
        // Ownership, edition, business type and country are read once while the catalogue is
        // built, so the index reflects the state at that moment and has to be rebuilt to pick up
        // later changes. Pages are added in this fixed order.
        var catalogue = new SettingsSearchCatalogue();

        AddSetupBusinessSearch(catalogue);
        AddSetupPointOfSaleSearch(catalogue);
        AddSetupReturnsSearch(catalogue);
        AddSetupNumberingSearch(catalogue);
        AddSetupHardwareSearch(catalogue);
        AddSetupBackupSearch(catalogue);
        AddSetupImportExportSearch(catalogue);
        AddProductsImportSearch(catalogue);
        AddBarcodeLabelsSearch(catalogue);
        AddSetupLicenceSearch(catalogue);
        AddSetupReceiptDesignSearch(catalogue);
        AddSetupInvoiceDesignSearch(catalogue);
        AddSetupA4InvoiceSearch(catalogue);
        AddSetupIntegrationsSearch(catalogue);
        AddSetupChecklistSearch(catalogue);
        AddSetupNetworkSearch(catalogue);
        AddSetupAlertsSearch(catalogue);
        AddSetupAppearanceSearch(catalogue);

        // Permissions and languages are passed to the index together with the catalogue.
        return new SettingsSearchIndex(catalogue, Permissions, InterfaceLanguages);
    }

    private void AddSetupBusinessSearch(SettingsSearchCatalogue catalogue)
    {
        if (!WriteOwnership.Read().ThisTerminalOriginates)
        {
            return;
        }

        // Unlike the invoice scope, this scope includes the current user. The resolved country
        // decides whether sales-tax specs are indexed.
        var country = Settings.Effective(
            SettingsCatalog.BusinessCountry,
            new SettingScopeContext(BranchUid, RegisterUid, Permissions.UserUid)).Value;

        // showType is read once and drives the tabs, the specs and the pages flag. Pages are
        // indexed only when showType is true and at least one hidden page is offered; with
        // showType false there are no pages even if some are offered. Document language is indexed
        // only when more than one catalog language is available.
        var showType = BusinessProfileShowsType;
        catalogue.AddPage(
            NavigationDestination.SetupBusiness,
            BusinessProfileSpecs.Tabs(showType),
            BusinessProfileSpecs.For(
                showType,
                showsLogo: BusinessProfileShowsLogo,
                showsSalesTax: BusinessFacts.AsksForSalesTax(country),
                showsDocumentLanguage: EmbeddedCatalogs.AvailableLanguages().Count > 1,
                showsDrugLicence: BusinessTypes.ShowsPharmacyFields(CurrentBusinessType()),
                showsPages: showType && HiddenPages.Offered().Count > 0));
    }

    private void AddSetupPointOfSaleSearch(SettingsSearchCatalogue catalogue)
    {
        // The shared PointOfSaleSettings.All list is copied before the section specs are appended
        // to it.
        var specs = new List<SettingSpec>(PointOfSaleSettings.All);
        AddPointOfSaleSectionSpecs(specs);

        catalogue.AddPage(NavigationDestination.SetupPointOfSale, PointOfSaleSettings.Tabs, specs);
    }

    private void AddSetupReturnsSearch(SettingsSearchCatalogue catalogue)
    {
        // Returns settings are indexed only on the terminal that originates writes.
        if (!WriteOwnership.Read().ThisTerminalOriginates)
        {
            return;
        }

        catalogue.AddPage(
            NavigationDestination.SetupReturns,
            ReturnsPageViewModel.TabSpecs,
            ReturnsPageViewModel.Specs);
    }

    private void AddSetupNumberingSearch(SettingsSearchCatalogue catalogue) =>
        catalogue.AddPage(
            NavigationDestination.SetupNumbering,
            NumberingPageViewModel.SearchTabs,
            NumberingPageViewModel.Specs);

    private void AddSetupHardwareSearch(SettingsSearchCatalogue catalogue) =>
        catalogue.AddPage(
            NavigationDestination.SetupHardware,
            HardwarePageViewModel.TabSpecs,
            HardwarePageViewModel.Specs);

    private void AddSetupBackupSearch(SettingsSearchCatalogue catalogue)
    {
        // The backup setup specs are always added. When the edition lacks SettingsBackup,
        // NotBackedUp specs are also registered under SetupBackup.
        AddBackupSetupSearch(catalogue);

        if (!EditionFeatures.Has(Feature.SettingsBackup))
        {
            catalogue.AddPage(
                NavigationDestination.SetupBackup,
                tabs: [],
                NotBackedUpPageViewModel.Specs);
        }
    }

    private void AddSetupImportExportSearch(SettingsSearchCatalogue catalogue) =>
        catalogue.AddPage(
            NavigationDestination.SetupImportExport, ImportExportPageViewModel.TabSpecs, ImportExportPageViewModel.Specs);

    /// <summary>
    /// Product import is indexed under its own products destination rather than a setup one.
    /// </summary>
    private void AddProductsImportSearch(SettingsSearchCatalogue catalogue) =>
        catalogue.AddPage(
            NavigationDestination.ProductsImport, tabs: [], ProductsImportPageViewModel.Specs);

    private void AddBarcodeLabelsSearch(SettingsSearchCatalogue catalogue)
    {
        // One method registers two pages: label printing and label designs, each with its own spec
        // list and no tabs.
        catalogue.AddPage(
            NavigationDestination.ProductsBarcodeLabels,
            tabs: [],
            BarcodeLabelsSearch.PrintSpecs);

        catalogue.AddPage(
            NavigationDestination.ProductsBarcodeDesigns,
            tabs: [],
            BarcodeLabelsSearch.DesignSpecs);
    }
}
