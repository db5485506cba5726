/*
 * Supplies the small private callbacks that the host hands to other components: permission checks,
 * library calls reshaped into LibraryCall results, clock and business-day readings, settings
 * lookups scoped to the current branch and register, the acting user, navigation checks, and
 * sample receipt data for previews. Nearly every method reads shared host state (Permissions,
 * Clock, Settings, BranchUid, RegisterUid, ComposeShell()) at the moment it is called rather than
 * capturing it. Because of that, each call reflects whoever is signed in and whatever the clock
 * and settings say at that moment. Several numbered methods have identical bodies, so a change to
 * one reading, such as how the first day of the week is resolved, has to be repeated in every
 * copy.
 */
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Presentation.Features.Interchange.BulkEdit;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Printing;
using TalroVia.Application.SalespersonCommission;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Tax;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Backup;
using TalroVia.Presentation.Catalog;
using TalroVia.Presentation.Features.Interchange;
using TalroVia.Presentation.Features.Interchange.Library;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SecurityPermissions = TalroVia.Application.Security.Permissions;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private bool CanCreateProducts()
    {
        return Permissions.Has(SecurityPermissions.ProductCreate);
    }

    private bool CanEditProducts()
    {
        return Permissions.Has(SecurityPermissions.ProductEdit);
    }

    private bool CanOpenProductImport()
    {
        // Opening the import screen needs both the import permission and a shell that currently
        // allows the route. CanImportProducts below checks only the permission, so the two can
        // disagree.
        return Permissions.Has(SecurityPermissions.ProductImport) && ComposeShell().CanNavigateTo(NavigationDestination.ProductsImport);
    }

    private bool CanImportProducts()
    {
        return Permissions.Has(SecurityPermissions.ProductImport);
    }

    private bool CanBulkEditProducts()
    {
        // Bulk edit needs the edit permission and whatever CanOpenBulkEdit requires; either one
        // failing hides it.
        return Permissions.Has(SecurityPermissions.ProductEdit) && CanOpenBulkEdit();
    }

    private async Task<LibraryCall<IReadOnlyList<LibraryItem>>> SearchLibraryAsync(LibrarySearchRequest request, CancellationToken token)
    {
        // Task.Run moves the selection onto the thread pool, and the actor is taken inside the
        // lambda, on that thread. The token is given both to Task.Run, so a cancelled token stops
        // it before it starts, and to the invocation itself. Only Verdict and Result are carried
        // into the LibraryCall.
        var outcome = await Task.Run(() => SelectLibraryMatches.InvokeAsync(Permissions.BeginActionAs(), request, token), token);
        return new LibraryCall<IReadOnlyList<LibraryItem>>(outcome.Verdict, outcome.Result);
    }

    private async Task<LibraryCall<AddFromLibraryOutcome>> AddAllFromLibraryAsync(AddAllFromLibraryRequest request, CancellationToken token)
    {
        // Unlike the search, this invocation runs on the caller's context without Task.Run.
        var outcome = await AddAllFromLibrary.InvokeAsync(Permissions.BeginActionAs(), request, token);
        return new LibraryCall<AddFromLibraryOutcome>(outcome.Verdict, outcome.Result);
    }

    private async Task<LibraryCall<DeleteLibraryItemsOutcome>> DeleteLibraryItemsAsync(DeleteLibraryItemsRequest request, CancellationToken token)
    {
        var outcome = await DeleteLibraryItems.InvokeAsync(Permissions.BeginActionAs(), request, token);
        return new LibraryCall<DeleteLibraryItemsOutcome>(outcome.Verdict, outcome.Result);
    }

    private Task<int> CountShopProductsAsync(CancellationToken token)
    {
        // A user without the create permission gets 0 rather than an error. The store count itself
        // is read on the thread pool.
        return Task.Run(() => Permissions.Has(SecurityPermissions.ProductCreate) ? libraryStore.ShopProductCount() : 0, token);
    }

    private void OpenProductImport()
    {
        ComposeShell().NavigateTo(NavigationDestination.ProductsImport);
    }

    private void ShowImportRecordProducts(Guid recordUid)
    {
        ShowProductsOfImportRecord(recordUid);
    }

    private bool OpenImportRecordInBulkEdit(Guid recordUid)
    {
        // Wraps the record uid in an import-record document intent and returns whatever
        // RouteToBulkEdit reports.
        return RouteToBulkEdit(BulkEditIntent.Document(BulkEditDocumentKind.ImportRecord, recordUid));
    }

    private string BusinessCountry1()
    {
        // Scope is the current branch and register with the third component left null, so the
        // effective value reflects overrides for this branch and register.
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        return Settings.Effective(SettingsCatalog.BusinessCountry, in scope).Value;
    }

    private bool IsTaxRegistered()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        return TaxRegistrationDeclaration.IsRegistered(Settings, in scope);
    }

    private PackUnitNames? PackUnitNamesOf(string code)
    {
        return purchaseUnitNames.NamesOf(code);
    }

    private DateOnly Today1()
    {
        // The day comes from BusinessCalendar() applied to the effective clock, not from the
        // instant's own date component.
        return BusinessCalendar().DayOf(Clock.Effective);
    }

    private DateTimeOffset Now1()
    {
        return Clock.Effective;
    }

    private bool CanNavigate1(NavigationDestination target)
    {
        return ComposeShell().CanNavigateTo(target);
    }

    private DayOfWeek FirstDayOfWeek1()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        // The stored value is cast straight to DayOfWeek, where 0 is Sunday. A stored 1, for
        // example, yields Monday.
        return (DayOfWeek)Settings.Effective(SettingsCatalog.FirstDayOfWeek, in scope).Value;
    }

    private UserActor? ActingUser1()
    {
        // Returns null when nobody is signed in instead of calling BeginActionAs, so callers must
        // handle a missing actor.
        if (!Permissions.UserUid.HasValue) { return null; }
        return Permissions.BeginActionAs();
    }

    private DateTimeOffset Now2()
    {
        return Clock.Effective;
    }

    private DateTimeOffset Now3()
    {
        return Clock.Effective;
    }

    private DateOnly Today2()
    {
        return BusinessCalendar().DayOf(Clock.Effective);
    }

    private DayOfWeek FirstDayOfWeek2()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        return (DayOfWeek)Settings.Effective(SettingsCatalog.FirstDayOfWeek, in scope).Value;
    }

    private bool CanNavigate2(NavigationDestination target)
    {
        return ComposeShell().CanNavigateTo(target);
    }

    private bool CanNavigate3(NavigationDestination target)
    {
        return ComposeShell().CanNavigateTo(target);
    }

    private DateOnly Today3()
    {
        return BusinessCalendar().DayOf(Clock.Effective);
    }

    private void OnStatusStripTick(object? sender, EventArgs e)
    {
        // The refresh task is not awaited, so the tick handler returns at once while the refresh
        // continues.
        RefreshStatusStripAsync();
    }

    private Task RefreshStatusStripScheduledAsync(CancellationToken c)
    {
        // Adapts the refresh to a callback shape that takes a token; the token is not passed on.
        return RefreshStatusStripAsync();
    }

    private DateTimeOffset Now4()
    {
        return Clock.Effective;
    }

    private DayOfWeek FirstDayOfWeek3()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        return (DayOfWeek)Settings.Effective(SettingsCatalog.FirstDayOfWeek, in scope).Value;
    }

    private DateTimeOffset Now5()
    {
        return Clock.Effective;
    }

    private DateOnly Today4()
    {
        return BusinessCalendar().DayOf(Clock.Effective);
    }

    private DayOfWeek FirstDayOfWeek4()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        return (DayOfWeek)Settings.Effective(SettingsCatalog.FirstDayOfWeek, in scope).Value;
    }

    private bool CanNavigate4(NavigationDestination target)
    {
        return ComposeShell().CanNavigateTo(target);
    }

    private bool CanNavigate5(NavigationDestination target)
    {
        return ComposeShell().CanNavigateTo(target);
    }

    private UserActor? ActingUser2()
    {
        if (!Permissions.UserUid.HasValue) { return null; }
        return Permissions.BeginActionAs();
    }

    private DateTimeOffset Now6()
    {
        return Clock.Effective;
    }

    private DateTimeOffset Now7()
    {
        return Clock.Effective;
    }

    private bool CanNavigate6(NavigationDestination target)
    {
        return ComposeShell().CanNavigateTo(target);
    }

    private DayOfWeek FirstDayOfWeek5()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        return (DayOfWeek)Settings.Effective(SettingsCatalog.FirstDayOfWeek, in scope).Value;
    }

    private IReadOnlyList<PickerOption> SearchCustomerOptions(string term)
    {
        // Asks for up to 20 matches, with a null term treated as empty. Walk-in customers are
        // dropped after that limit, so fewer than 20 options may come back. The label falls back
        // to the primary phone's typed text when the name is empty. A nameless customer with phone
        // "0712", for example, shows "0712" as both label and detail, and with no phone both are
        // empty.
        return
        [
            .. Customers.List(term ?? string.Empty, true, 20)
                .Where(customer => !customer.IsWalkIn)
                .Select(customer => new PickerOption(
                    customer.Uid,
                    customer.Name.Length > 0 ? customer.Name : customer.PrimaryPhone?.Typed ?? string.Empty,
                    customer.PrimaryPhone?.Typed ?? string.Empty,
                    null,
                    "",
                    false,
                    false,
                    "",
                    StatusTone.Neutral,
                    false))
        ];
    }

    private string RegisterName(Guid register)
    {
        // An unknown register gives an empty name rather than null.
        return Registers.Find(register)?.Name ?? string.Empty;
    }

    private UserActor? SaleHistoryActor()
    {
        if (!Permissions.UserUid.HasValue) { return null; }
        return Permissions.BeginActionAs();
    }

    private DateOnly SaleHistoryToday()
    {
        return BusinessCalendar().DayOf(Clock.Effective);
    }

    private DayOfWeek SaleHistoryFirstDayOfWeek()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        return (DayOfWeek)Settings.Effective(SettingsCatalog.FirstDayOfWeek, in scope).Value;
    }

    private DateOnly? EarliestSaleHistoryDay()
    {
        // Null while no sale-history window exists, as well as when the window itself returns
        // null.
        return saleHistoryWindow?.EarliestBusinessDay();
    }

    private string SalespersonName(Guid uid)
    {
        var user = Users.Find(uid);
        // An unknown user id yields an empty name.
        if (user is null) { return string.Empty; }
        return SalespersonNames.Of(user);
    }

    private UserActor? BackupActor()
    {
        if (!Permissions.UserUid.HasValue) { return null; }
        return Permissions.BeginActionAs();
    }

    private string BackupFolderPath()
    {
        return BackupFolder;
    }

    private long? CountDatastoreSales()
    {
        // Counts sales straight from the datastore file at DatastorePath.
        return DatastoreRestore.CountSales(DatastorePath);
    }

    private bool HasPermission(PermissionKey permission)
    {
        return Permissions.Has(permission);
    }

    private UserActor? ActingUser3()
    {
        if (!Permissions.UserUid.HasValue) { return null; }
        return Permissions.BeginActionAs();
    }

    private bool OriginatesWrites1()
    {
        // Ownership is read fresh on each call. IsFollower below returns the negation of the same
        // flag.
        return WriteOwnership.Read().ThisTerminalOriginates;
    }

    private UserActor? ActingUser4()
    {
        if (!Permissions.UserUid.HasValue) { return null; }
        return Permissions.BeginActionAs();
    }

    private DateTimeOffset Now8()
    {
        return Clock.Effective;
    }

    private UserActor? PrintingActor()
    {
        if (!Permissions.UserUid.HasValue) { return null; }
        return Permissions.BeginActionAs();
    }

    private Task<PrinterSurvey> SurveyPrintersAsync(CancellationToken cancellationToken)
    {
        // Discovery is synchronous, so it is wrapped in Task.FromResult and run through Scheduler
        // to give callers a task.
        return Scheduler.Run<PrinterSurvey>(_ => Task.FromResult(PrinterDiscovery.Discover()), cancellationToken);
    }

    private async Task<bool?> OpenNoSaleDrawerAsync(string reason)
    {
        // Null means either that no user is signed in or that the guarded action was not executed.
        // Otherwise the action's own bool result is returned. CancellationToken.None means the
        // drawer request cannot be cancelled from here.
        UserActor? actor = PrintingActor();
        if (actor is null) { return null; }
        var outcome = await NoSaleDrawer.InvokeAsync(actor, new NoSaleDrawerRequest(reason), CancellationToken.None);
        if (outcome.Verdict != GuardVerdict.Executed) { return null; }
        return outcome.Result;
    }

    private int PendingJobCount(string name)
    {
        // Matching is ordinal and case-sensitive, so jobs for "front" are not counted for "Front".
        return PrintJobs.Pending().Count(job => string.Equals(job.TargetName, name, StringComparison.Ordinal));
    }

    private void OpenPrinterSettings()
    {
        ComposeShell().NavigateTo(NavigationDestination.SetupHardware);
    }

    private IReadOnlyList<PaymentMethod> ListPaymentMethods()
    {
        return PaymentMethods.List();
    }

    private UserActor? PaymentActor()
    {
        if (!Permissions.UserUid.HasValue) { return null; }
        return Permissions.BeginActionAs();
    }

    private bool RecordSetupRow(SetupChecklistRow row)
    {
        return SetupChecklistNow.Record(row);
    }

    private void RefreshShellSetupBadge()
    {
        ComposeShell().RefreshSetupBadge();
    }

    private bool IsFollower()
    {
        // True when this terminal does not originate writes.
        return !WriteOwnership.Read().ThisTerminalOriginates;
    }

    private DiscoveryStartVerdict? BranchNetworkVerdict()
    {
        return BranchNetwork;
    }

    private Guid? ProvenCoordinator()
    {
        return ProvenCoordinatorUid;
    }

    private UserActor? NetworkActor()
    {
        if (!Permissions.UserUid.HasValue) { return null; }
        return Permissions.BeginActionAs();
    }

    private DateTimeOffset SystemUtcNow()
    {
        // Reads clock.SystemUtc, the system UTC time, not the Clock.Effective value that the other
        // time methods return.
        return clock.SystemUtc;
    }

    private UserActor? ActingUser5()
    {
        if (!Permissions.UserUid.HasValue) { return null; }
        return Permissions.BeginActionAs();
    }

    private bool CanNavigate7(NavigationDestination destination)
    {
        return ComposeShell().CanNavigateTo(destination);
    }

    private bool OriginatesWrites2()
    {
        return WriteOwnership.Read().ThisTerminalOriginates;
    }

    private DateOnly AdjustmentToday()
    {
        return BusinessCalendar().DayOf(Clock.Effective);
    }

    private DayOfWeek AdjustmentFirstDayOfWeek()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        return (DayOfWeek)Settings.Effective(SettingsCatalog.FirstDayOfWeek, in scope).Value;
    }

    private long ValueAdjustment(NewAdjustment request)
    {
        // Returns the adjustment's value in scaled units as a long, computed from stocked
        // products, stock positions and the base currency.
        return AdjustmentValuation.ValueScaledUnits(StockedProducts, StockPositions, request, BaseCurrency);
    }

    private DayOfWeek FirstDayOfWeek6()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        return (DayOfWeek)Settings.Effective(SettingsCatalog.FirstDayOfWeek, in scope).Value;
    }

    private string BusinessCountry2()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        return Settings.Effective(SettingsCatalog.BusinessCountry, in scope).Value;
    }

    private string BusinessCountry3()
    {
        SettingScopeContext scope = new(BranchUid, RegisterUid, null);
        return Settings.Effective(SettingsCatalog.BusinessCountry, in scope).Value;
    }

    private bool CanInstallUpdates()
    {
        return Permissions.Has(SecurityPermissions.UpdateInstall);
    }

    private Guid? CurrentRegisterUid()
    {
        return RegisterUid;
    }

    private bool HasOpenSale()
    {
        // A missing cart and an empty cart both count as no open sale.
        return salesCart != null && !salesCart.IsEmpty;
    }

    private bool HasOpenSession()
    {
        // Guid.Empty from OpenSessionUid() stands for no open session.
        return OpenSessionUid() != Guid.Empty;
    }

    private void OnReportChecksChanged(object? sender, EventArgs e)
    {
        UpdateFlow.RefreshReportChecks();
    }

    private Money SampleMoney(decimal amount, Currency currency)
    {
        // The sample helpers build fixed preview data from decimals rather than real sale records.
        return Money.FromDecimal(amount, currency);
    }

    private FinalisedReceiptLine SampleReceiptLine(ResourceKey name, int quantity, decimal price, Unit unit,
        string sku, Currency currency, string serial = "", int? warranty = null)
    {
        // The name is resolved through InterfaceLanguages.Text at call time, so the sample follows
        // the current interface language. The line total is price times quantity: quantity 3 at
        // 2.50 gives 7.50.
        return new FinalisedReceiptLine(
            InterfaceLanguages.Text(name), null, Quantity.FromDecimal(quantity, unit), SampleMoney(price, currency), SampleMoney(price * quantity, currency), "", sku, serial, "", warranty);
    }

    private (Money, IReadOnlyList<SaleLineTaxFact>) SampleTaxedAmount(decimal gross, decimal rate, decimal taxable, decimal tax, Currency currency)
    {
        // Builds a single tax fact. Gross, taxable and tax are passed in separately and are not
        // checked against each other. Typical inputs would be gross 115, rate 15, taxable 100 and
        // tax 15.
        return (SampleMoney(gross, currency), new[]
        {
            new SaleLineTaxFact("", TaxRate.FromPercent(rate), SampleMoney(taxable, currency), SampleMoney(tax, currency))
        });
    }
}
