using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TalroVia.Adapters.Hardware.Queue;
using TalroVia.Application.Customers;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Engine;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Parties;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

/// <summary>
/// The composition root: builds every concrete adapter and wires it into the application layer.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    private IReadOnlyList<PrinterConfiguration> ReceiptPrintersIfOn()
    {
        if (!ReceiptPrintingOn()) { return []; }
        var console = Printers.ForDevice(DeviceOrdinal);
        var usual = console.FirstOrDefault(printer => printer.IsDefault && printer.IsActive);
        // No default active ESC/POS printer means no receipt targets at all, even when other
        // ESC/POS printers on this device would qualify.
        if (usual?.Profile is not { Language: PrinterLanguage.EscPos } || !PrintTargetKinds.IsEscPos(usual.Target)) { return []; }
        var targets = new List<PrinterConfiguration> { usual };
        // Further targets must be active ESC/POS printers whose profile is not a three-inch slip
        // width; the default printer is excluded by uid, so it is never listed twice and always
        // comes first.
        targets.AddRange(console.Where(printer => printer.Uid != usual.Uid && printer.IsActive && PrintTargetKinds.IsEscPos(printer.Target) && printer.Profile.Language == PrinterLanguage.EscPos && printer.Profile.Width != PaperWidth.Mm80));
        return targets;
    }
    private IReceiptSpooler ReceiptSpoolerFor(PrinterConfiguration printer)
    {
        IReceiptSpooler spooler = new ReceiptSpooler(PrintJobs, Ids, () => printer) { FallbackFolder = Path.Combine(Location.Folder, ReceiptFolderName) };
        return IsTrainingSession ? new TrainingReceiptSpooler(spooler, () => InterfaceLanguages.Text(TrainingStringKeys.ReceiptBand)) : spooler;
    }

    private bool IsHeldByPrintingOff(PrintJob job)
    {
        if (ReceiptPrintingOn()) { return false; }
        var usual = DefaultPrinter();
        // A job is held only while receipt printing is off, and only when it targets the default
        // printer by kind and by name, compared without regard to case; jobs for any other printer
        // are not held.
        return usual is not null && usual.Target == job.Target && string.Equals(usual.Name, job.TargetName, StringComparison.OrdinalIgnoreCase);
    }

    private static string PlaceOf(BusinessProfile? profile) => profile is null
        ? string.Empty
        : string.Join(", ", new[] { profile.Address.Trim(), profile.City.Trim() }.Where(part => part.Length > 0));

    private bool PriceIsTaxInclusiveByConvention() =>
        Settings.Effective(SettingsCatalog.TaxInclusivePricing, new(BranchUid, RegisterUid, Permissions.UserUid)).Value;

    private bool OtherItemsAreOffered() =>
        Settings.Effective(SettingsCatalog.OtherItemEnabled, new(BranchUid, RegisterUid, null)).Value;

    private PaymentTenderConfiguration ReadTenderConfiguration()
    {
        // The whole tender configuration is read at one scope, including the signed-in user, so
        // every value resolves for the same branch, register and user.
        var scope = new SettingScopeContext(BranchUid, RegisterUid, Permissions.UserUid);
        var change = ChangeRoundingSettings.Resolve(
            Settings.Effective(SettingsCatalog.ChangeRoundingStep, scope).Value,
            Settings.Effective(SettingsCatalog.ChangeRoundingDirection, scope).Value,
            Settings.Effective(SettingsCatalog.ChangeRoundingMaximumScaledUnits, scope).Value,
            BaseCurrency);
        // An unrecognised rounding setting is reported once under a fixed key rather than on every
        // read, and the policy returned is still used as it stands.
        if (!change.IsRecognised)
        {
            Faults.ReportOnce(new InvalidOperationException(
                "A change-rounding setting was not understood, so change is being given exactly."),
                "ApplicationHost.ChangeRoundingNotApplying");
        }

        return new PaymentTenderConfiguration(
            change.Policy,
            QuickTenderSettings.Parse(Settings.Effective(SettingsCatalog.QuickTenderSteps, scope).Value),
            QuickTenderSettings.Parse(Settings.Effective(SettingsCatalog.QuickTenderDenominations, scope).Value),
            false,
            OpenSessionUid() != Guid.Empty,
            Settings.Effective(SettingsCatalog.TenderPrefilled, scope).Value);
    }

    private static string BusinessNameOf(BusinessProfile? profile) =>
        profile is null ? string.Empty
        : profile.TradingName is { Length: > 0 } trading ? trading
        : profile.LegalName is { Length: > 0 } legal ? legal : string.Empty;

    /// <summary>The business's printed name: the profile's if one has been entered, else the name the copy was licensed to.</summary>
    private string PrintedBusinessNameOf(BusinessProfile? profile)
    {
        var named = BusinessNameOf(profile);
        if (!string.IsNullOrWhiteSpace(named)) { return named; }
        string? licensed = null;
        ReadLicensedBusinessName(ref licensed);
        // Falls back to the profile-derived name, which here is empty or whitespace, when no
        // licensed name was keyed either.
        return string.IsNullOrWhiteSpace(licensed) ? named : licensed;
    }

    /// <summary>The name the copy was licensed to, read on its own; <c>null</c> when nothing was keyed.</summary>
    private string? LicensedBusinessName()
    {
        string? named = null;
        ReadLicensedBusinessName(ref named);
        return string.IsNullOrWhiteSpace(named) ? null : named;
    }

    private static string ReceiptReferenceOf(string businessName)
    {
        // The reference is at most eight characters: the first eight ASCII letters or digits,
        // upper-cased, with everything else skipped. For example "Ann's Café 24/7" gives
        // "ANNSCAF2"; a name with no ASCII letters or digits gives an empty string.
        Span<char> letters = stackalloc char[8];
        var count = 0;
        foreach (var character in businessName)
        {
            if (count == letters.Length) { break; }
            if (char.IsAsciiLetterOrDigit(character)) { letters[count++] = char.ToUpperInvariant(character); }
        }
        return new string(letters[..count]);
    }

    private EffectivePermissionSet ResolvePermissions(Guid userUid)
    {
        // Re-evaluated now, not what the user held when they signed in.
        var user = Users.Find(userUid);
        // A missing or inactive user gets no permissions at all, whatever roles are still recorded
        // against them.
        return user is null || user.Status != UserStatus.Active
            ? EffectivePermissionSet.None
            : PermissionResolver.Resolve(user.IsAdministrator, UserRoles.RolesOf(userUid));
    }

    private string DisplayNameOf(Guid userUid)
    {
        var user = Users.Find(userUid);
        // Prefers the display name, then a non-empty full name, then the username's display form;
        // an unknown user gives an empty string.
        return user is null ? string.Empty : string.IsNullOrEmpty(user.DisplayName) ? user.FullName is { Length: > 0 } full ? full : user.Username.Display : user.DisplayName;
    }

    private void ApplyBusinessLanguage()
    {
        var language = BusinessLanguage();
        // Selecting the language only when it differs avoids reselecting the current one.
        if (InterfaceLanguages.Language != language)
        {
            InterfaceLanguages.SelectLanguage(language);
        }
    }

    /// <summary>
    /// The language the business's setting names, held to what this copy carries: an unrecognised tag, or one this copy holds no catalogue for, is
    /// English rather than an exception.
    /// </summary>
    private LanguageTag BusinessLanguage()
    {
        var tag = LanguageTag.For(Settings.Effective(SettingsCatalog.InterfaceLanguage, new(BranchUid, RegisterUid, null)).Value);
        return InterfaceLanguages.AvailableLanguages.Any(choice => choice.Language == tag) ? tag : LanguageTag.English;
    }

    public bool CurrencyChangedSinceLaunch() =>
        FormatProfileResolver.ResolveCurrency(Settings, new(BranchUid, RegisterUid, null)) != BaseCurrency;

    /// <summary>
    /// The formatter a receipt is composed with: the operator's own profile made fit for a 7-bit printer, with the on-screen
    /// formatter's time zone, calendar and numerals: <see cref="FormatProfile.ForSevenBitPrinter"/>.
    /// </summary>
    private ValueFormatter ReceiptFormatterFor(SettingScopeContext scope)
    {
        var onScreen = FormatterFor(scope);
        // Only the profile is adapted for the 7-bit printer; time zone, calendar and numerals are
        // kept from the on-screen formatter so receipts match the screen.
        return new ValueFormatter(onScreen.Profile.ForSevenBitPrinter(), onScreen.TimeZone, onScreen.Calendar, onScreen.Numerals);
    }

    /// <summary>
    /// The restart the saved currency is waiting on, for the money strip to hold while the old one stays in
    /// force until then. Closes rather than reopens.
    /// </summary>
    public Control ComposeCurrencyRestartNotice()
    {
        var currency = FormatProfileResolver.ResolveCurrency(Settings, new(BranchUid, RegisterUid, null));
        var button = new Button { Content = InterfaceLanguages.Text(CurrencyStringKeys.RestartClose) };
        button.Classes.Add("primary");
        button.Click += (_, _) =>
        {
            // Only a classic desktop lifetime can be shut down here; under any other lifetime the
            // button does nothing.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
        };
        var stack = new StackPanel();
        stack.Children.Add(button);
        return new NoticePage
        {
            Tone = NoticeTone.Brand,
            Glyph = FluentIcons.Common.Symbol.Options,
            Heading = InterfaceLanguages.Text(CurrencyStringKeys.RestartHeading),
            Body = InterfaceLanguages.Text(
                CurrencyStringKeys.RestartBody,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["currency"] = currency.Code }),
            Content = stack
        };
    }

    /// <summary>The history reads, shared between the list's select path and every view that opens a history over the same session.</summary>
    public ICustomerHistoryReads CustomerHistoryReads => customerHistoryReads ??= new SqliteCustomerHistoryReads(writer, BaseCurrency);

    /// <summary>As <see cref="customerSales"/>: one view counts itself, and the list and the customers page's own select path both view a customer.</summary>
    public OpenCustomerHistoryOperation OpenCustomerHistory =>
        openCustomerHistory ??= new OpenCustomerHistoryOperation(Customers, partyLinkStore, Audit, BranchUid, () => RegisterUid);

    /// <summary>Shared across every select path: one view counts itself, not once per route it is opened by.</summary>
    public ViewCustomerSalesOperation CustomerSales =>
        customerSales ??= new ViewCustomerSalesOperation(SaleList, CustomerHistoryReads, Audit, BranchUid, () => RegisterUid);

    /// <summary>As <see cref="CustomerSales"/>.</summary>
    public ViewCustomerReturnsOperation CustomerReturns =>
        customerReturns ??= new ViewCustomerReturnsOperation(ReturnList, CustomerHistoryReads, Audit, BranchUid, () => RegisterUid);

    private void AttachBoughtFromTab(CustomerHistoryViewModel model, Func<Guid, bool>? openBill) => model.UseTab(
        new CustomerHistoryBoughtTab(InterfaceLanguages, FormatterNow(), Permissions, Notifier, Billing.CustomerBills, Billing.Bill, () => Clock.Effective, openBill));
    private void AttachDevicesTab(CustomerHistoryViewModel model, Func<Guid, bool>? openDevice) => model.UseTab(
        new CustomerHistoryDevicesTab(InterfaceLanguages, FormatterNow(), Permissions, Notifier, CustomerDevices, openDevice));

    private bool CanOfferCustomerHistory() =>
        Permissions.Has(TalroVia.Application.Security.Permissions.CustomerView) && OpenCustomerHistoryOperation.TabsFor(Permissions) != 0;

    /// <summary>
    /// The caller decides whether to build it at all.
    /// </summary>
    private CustomerHistoryViewModel BuildCustomerHistory(PageKeys keys)
    {
        var shell = ComposeShell();
        // Each navigation callback is passed as null when the shell cannot reach its destination,
        // so the tab offers no link the operator could not follow.
        var model = new CustomerHistoryViewModel(InterfaceLanguages, FormatterNow(), OpenCustomerHistory, Permissions, keys, () => BusinessCalendar().DayOf(Clock.Effective), () => FirstDayOfWeek(), shell.CanNavigateTo(NavigationDestination.CustomerStatements) ? (customerUid, from, to) => RouteToCustomerPage(CustomerIntent.Statement(customerUid, from, to)) : null);
        model.UseTab(new CustomerHistorySalesTab(InterfaceLanguages, FormatterNow(), Permissions, Notifier, CustomerSales, SaleDetails, shell.CanNavigateTo(NavigationDestination.SalesHistory) ? RouteToSale : null));
        model.UseTab(new CustomerHistoryReturnsTab(InterfaceLanguages, FormatterNow(), Permissions, Notifier, CustomerReturns, ReturnDetails, shell.CanNavigateTo(NavigationDestination.Returns) ? RouteToReturn : null));
        AttachBoughtFromTab(model, shell.CanNavigateTo(NavigationDestination.PurchasesBills) ? uid => RouteToPurchasesPage(PurchasesIntent.Bill(uid)) : null);
        AttachDevicesTab(model, shell.CanNavigateTo(NavigationDestination.ProductsDevices) ? uid => RouteToStockPage(StockIntent.Serial(uid)) : null);
        return model;
    }

    /// <summary>The master-data operations and the customer filter query the register reads.</summary>
    public CustomerBookQuery CustomerBook =>
        customerBook ??= new CustomerBookQuery(new SqliteCustomerBookStore(writer, BaseCurrency), Audit, BranchUid, RegisterUid);

    private CustomersView ComposeCustomerList()
    {
        var model = new CustomersViewModel(InterfaceLanguages, FormatterNow(), CustomerBook, CustomerAdmin, Customers, Permissions, Permissions, BaseCurrency, WriteOwnership, Notifier, DraftLeave);
        // A linked supplier opens on the purchasing page, at that supplier.
        model.UsePartyLink(new PartyLinkViewModel(InterfaceLanguages, FormatterNow(), PartyLinkSide.Customer, PartyLinks, Permissions, Permissions, Notifier, supplierUid => RouteToPurchasesPage(PurchasesIntent.Supplier(supplierUid))));
        // The pay action routes to the settlement page addressed at this party, and only where
        // this operator may reach it — the guard opens nothing they could then not act on.
        var shell = ComposeShell();
        model.UseCustomerSeller(new CustomerSellerViewModel(InterfaceLanguages, FormatterNow(), PartyLinks.CustomerSellers, Permissions, Permissions, Notifier, shell.CanNavigateTo(NavigationDestination.PurchasesPayments) ? supplierUid => RouteToPurchasesPage(PurchasesIntent.Pay(supplierUid)) : null));
        AttachCredit(model);
        AttachCustomerGroups(model);
        // The history builder is handed over only when allowed, so the list never offers history
        // to an operator who would get no tabs.
        if (CanOfferCustomerHistory())
        {
            model.UseHistory(BuildCustomerHistory);
        }

        // A pending customer intent opens, edits or shows the history of the customer it names.
        var intent = TakeCustomerIntent(NavigationDestination.CustomerList);
        if (intent is not null)
        {
            // Opening is started without awaiting it; the view is returned while the customer
            // loads.
            if (intent.Kind == CustomerIntentKind.OpenAccount) { model.OpenCustomerAsync(intent.Uid); }
            else if (intent.Kind == CustomerIntentKind.OpenDetails) { model.BeginEdit(intent.Uid); }
            else if (intent.Kind == CustomerIntentKind.OpenHistory) { model.OpenHistoryFor(intent.Uid); }
        }

        return new(model);
    }

    /// <summary>Holds a customer destination across its own first compose, if it is the page being shown.</summary>
    internal bool RouteToCustomerPage(CustomerIntent intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        pendingCustomerIntent = intent;
        // The intent is stored before navigating because composing the page claims it through
        // TakeCustomerIntent; if navigation is refused it is cleared, so a later compose of the
        // customers page does not pick up an intent nobody is waiting on.
        if (ComposeShell().NavigateTo(intent.Target))
        {
            return true;
        }

        pendingCustomerIntent = null;
        return false;
    }

    /// <summary>Claims a pending intent for its page and clears it, so a rebuild after a dispose-and-recompose starts without one.</summary>
    private CustomerIntent? TakeCustomerIntent(NavigationDestination page)
    {
        var intent = pendingCustomerIntent;
        // An intent aimed at another page is left in place for that page rather than dropped.
        if (intent is null || intent.Target != page)
        {
            return null;
        }

        pendingCustomerIntent = null;
        return intent;
    }

    /// <summary>A supplier's name, marked as also a customer exactly when the party is also a customer.</summary>
    internal string SupplierLabel(Supplier supplier)
    {
        ArgumentNullException.ThrowIfNull(supplier);
        return supplier.CustomerSeller
            ? InterfaceLanguages.Text(CustomerSellerStringKeys.NameAsCustomer, new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = supplier.DisplayName })
            : supplier.DisplayName;
    }

    /// <summary>Observes the thread the datastore writer's connection is used on.</summary>
    public IDatastoreThreadObserver? DatastoreObserver
    {
        get => writer.Observer;
        set => writer.Observer = value;
    }

    private static void OutgoingLabelDesignPresetCodes(BusinessType outgoing, BusinessType incoming, List<string> presetCodes)
    {
        foreach (var (wasEnabledOutgoing, generated) in new (Func<BusinessType, bool> IsEnabled, IReadOnlyList<LabelDesign> Designs)[]
        {
            (BusinessTypes.SeedsSizeLabels, ShippedLabelDesigns.ForApparel()),
            (BusinessTypes.SellsDevices, ShippedLabelDesigns.ForElectronics()),
            (BusinessTypes.SeedsWeighedLabels, ShippedLabelDesigns.ForWeighed()),
            (BusinessTypes.SeedsBatchLabels, ShippedLabelDesigns.ForBatches())
        })
        {
            // Collects preset codes only for label families the outgoing business type enabled and
            // the incoming type does not.
            if (wasEnabledOutgoing(outgoing) && !wasEnabledOutgoing(incoming))
            {
                presetCodes.AddRange(generated.Select(design => design.PresetCode));
            }
        }
    }
}
