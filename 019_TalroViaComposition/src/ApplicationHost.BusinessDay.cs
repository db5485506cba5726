using System.Threading;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Inventory;
using TalroVia.Application.Network;
using TalroVia.Application.Numbering;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.StaffPay;
using TalroVia.Application.Training;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Payments;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Training;
using TalroVia.Presentation.Features.Interchange.Library;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

/// <summary>
/// Composition root. Wires every unit of work into one object graph and exposes the components the
/// UI shell and the workflows consume. The only place that names concrete adapter and persistence types.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>The shop's business "today", from the governed clock and business calendar.</summary>
    private DateOnly BusinessTodayByClock()
        => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>
    /// The role is read from BranchRole on every call, not held. A role change between screens is
    /// seen on the next read.
    /// </summary>
    private Task<BranchRole> BranchRoleCurrentAsync(CancellationToken token) => BranchRole.CurrentAsync(token);

    /// <summary>
    /// Ids are taken from the host's Ids source rather than Guid.NewGuid. Anything that replaces
    /// Ids controls every uid minted here.
    /// </summary>
    private Guid NewGuid() => Ids.NewId();

    /// <summary>
    /// The day comes from the business calendar, not the machine's local date. Near midnight the
    /// two can differ when the business timezone is not the station's.
    /// </summary>
    private DateOnly CurrentBusinessDay() => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>The Branch role, read before a save.</summary>
    private Task<BranchRole> BranchSaveRoleAsync(CancellationToken token) => BranchRole.CurrentAsync(token);

    /// <summary>
    /// This is the same source as the save-time read. Read and save checks cannot disagree except
    /// through a change made between the two calls.
    /// </summary>
    private Task<BranchRole> BranchReadRoleAsync(CancellationToken token) => BranchRole.CurrentAsync(token);

    /// <summary>The current instant: the clock the terminal's time-stamped writes read.</summary>
    private DateTimeOffset ClockNowByOffset() => Clock.Effective;

    /// <summary>The business's "today", from the business timezone down to the day.</summary>
    private DateOnly BusinessTodayByZone()
        => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>The business day an instant falls in, from the business timezone.</summary>
    private DateOnly BusinessDayByInstant(DateTimeOffset instant)
        => BusinessCalendar().DayOf(instant);

    /// <summary>The signed-in actor's stamp for a created-at adjustment; null when nobody is signed in.</summary>
    private UserActor? AdjuserCreatedAtActor() => Permissions.UserUid is { } adjuserActor ? Permissions.BeginActionAs() : null;

    /// <summary>Today's business day, from the engine's clock and business timezone.</summary>
    private DateOnly BusinessTodayByEngine()
        => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>The first day of the business week, from the locale setting (0 = Sunday).</summary>
    private DayOfWeek BusinessWeekFirstDayOf()
    {
        // The setting resolves through Branch, then Register; a null RegisterUid is passed as it
        // stands.
        var weekStart = Settings.Effective(SettingsCatalog.FirstDayOfWeek, new SettingScopeContext(BranchUid, RegisterUid, null));
        // The setting holds the day as a number and the cast maps it straight onto DayOfWeek,
        // where 0 is Sunday and 1 is Monday. So a stored 1 gives Monday. The cast does not check
        // the range, so a value outside 0 to 6 passes through unchanged.
        return (DayOfWeek)(int)weekStart.Value;
    }

    /// <summary>The business day an instant falls in, from the business timezone down to the day.</summary>
    private DateOnly BusinessDayByTimeZoneInstant(DateTimeOffset instant)
        => BusinessCalendar().DayOf(instant);

    /// <summary>The engine clock instant every refund stamps.</summary>
    private DateTimeOffset ClockInstantEffective() => Clock.Effective;

    /// <summary>The business "today" the refund-check screen orders relative to.</summary>
    private DateOnly BusinessTodayByDay()
        => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>A business day's window as a pair of instants: the first day's start through the last day's end.</summary>
    private (DateTimeOffset Start, DateTimeOffset EndExclusive) BusinessDayWindow(DateOnly first, DateOnly last)
    {
        // The calendar turns the inclusive day range into a half-open window of instants. Passing
        // the same day as first and last yields exactly that one business day. The window ends
        // where the next day starts, so consumers must compare with < against the end.
        var bounds = BusinessCalendar().Bounds(first, last);
        // Only the two UTC instants are kept; any other data on the bounds is dropped.
        return (bounds.StartUtc, bounds.EndUtcExclusive);
    }

    /// <summary>The business day containing the instant just before another — the last day the seed covers.</summary>
    private DateOnly BusinessDayEndingAt(DateTimeOffset instant)
        => BusinessCalendar().DayOf(instant.AddTicks(-1));

    /// <summary>Where the half-close seed's window ends: the day after the last covered day, as an instant.</summary>
    private DateTimeOffset HalfCloseEndInstant(DateOnly lastDay)
        => BusinessCalendar().Bounds(lastDay).EndUtcExclusive;

    /// <summary>Prints the voucher for its holder.</summary>
    private Task<string> ShareOnceReceiptPrintedAsync(StoreCreditVoucher voucher, VoucherHolder holder, CancellationToken cancellationToken)
        => PrintVoucherAsync(voucher, holder);

    /// <summary>Shares the voucher with its holder.</summary>
    private Task<string> ShareVoucherOnceItIsPrintedAsync(StoreCreditVoucher voucher, VoucherHolder holder, CancellationToken cancellationToken)
        => ShareVoucherAsync(voucher, holder);

    /// <summary>The signed-in actor's stamp for an adjustment save; null when nobody is signed in.</summary>
    private UserActor? ActionActor() => Permissions.UserUid is { } activeActor ? Permissions.BeginActionAs() : null;

    /// <summary>Today's business day, from the installation clock and business timezone.</summary>
    private DateOnly BusinessTodayByNow()
        => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>The station's offset, in whole minutes east of UTC, at the effective instant.</summary>
    private int StationOffsetMinutes()
        => (int)BusinessCalendar().TimeZone.ToBusinessLocal(Clock.Effective).Offset.TotalMinutes;

    /// <summary>The printed business name, from the Business profile.</summary>
    private string ShopNameForPrint()
        => PrintedBusinessNameOf(BusinessProfiles.Read());

    /// <summary>The signed-in actor, for the orders-menu tiles; null when nobody is signed in.</summary>
    private UserActor? TenderActor() => Permissions.UserUid is { } tenderActor ? Permissions.BeginActionAs() : null;

    /// <summary>Routes to the count-accuracy report on the Reports page.</summary>
    private bool RouteToCountAccuracyReport()
        => RouteToReportsPage(
            ReportsIntent.Report(NavigationDestination.Reports, "count-accuracy"));

    /// <summary>The Branch's Locations, for the transfer destination picker.</summary>
    private IReadOnlyList<Location> ActiveToLocations() => Locations.ListOf(BranchUid);

    /// <summary>Today's business day, from the engine's clock and business timezone.</summary>
    private DateOnly BusinessTodayForTransfers()
        => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>The business day an instant falls in, from the business timezone.</summary>
    private DateOnly BusinessDayByZone(DateTimeOffset instant)
        => BusinessCalendar().DayOf(instant);

    /// <summary>A Location's printed name from its uid; empty where the uid names none.</summary>
    private string TransferLocationNameOf(Guid uid) => Locations.Find(uid)?.Name ?? string.Empty;

    /// <summary>The shop name printed on a transfer note.</summary>
    private string ShopNameForPrintBox() => PrintedBusinessNameOf(BusinessProfiles.Read());

    /// <summary>A serial record's printed serial number; empty where the uid names none.</summary>
    private string VariantCoordinateBoxSourceId(Guid uid) => SerialRecords.Find(uid)?.SerialNo ?? string.Empty;

    /// <summary>Today's business day, from the engine's clock and business timezone.</summary>
    private DateOnly SaveBusinessDay() => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>Navigates the shell to Settings.</summary>
    private bool HideForInspect()
    {
        // The shell is obtained through ComposeShell on every call, so navigation always targets
        // the current shell instance.
        var shell = ComposeShell();
        // The bool comes from the shell's NavigateTo. False means the shell did not move to
        // Settings.
        return shell.NavigateTo(NavigationDestination.Settings);
    }

    /// <summary>This terminal's Write ownership of the Branch: true where its facts may land.</summary>
    private bool IsThisTerminalOriginating() => WriteOwnership.Read().ThisTerminalOriginates;

    /// <summary>Today's business day, from the engine's clock and business timezone.</summary>
    private DateOnly BusinessTodayByEffective()
        => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>The shell's destination-admission question, as this composition answers it.</summary>
    private bool ShellAdmitsDestination(NavigationDestination target) => ComposeShell().CanNavigateTo(target);

    /// <summary>The Stock Adjustment Write adapter.</summary>
    private StockAdjustmentService BuildStockAdjustment() => AdjustmentWriter;

    /// <summary>Replaces a Product's Variant coordinates within one write.</summary>
    private void ReplaceVariantCoordinates(Guid productUid, IReadOnlyList<VariantCoordinate> coordinates)
        => writer.Submit(connection =>
            SqliteVariantStore.WriteCoordinates(connection, productUid, coordinates)).GetAwaiter().GetResult();

    /// <summary>The Catalog's read of whether new Products begin in the pharmacy aisle.</summary>
    private bool CatalogNewProductsAs() => Catalog.NewProductsStartAsMedicine();

    /// <summary>The Catalog's read of whether new Products may change in price.</summary>
    private bool CatalogNewProductsPriceChange() => Catalog.NewProductsAllowPriceChange();

    /// <summary>The effective business-country code, from the locale family on Branch → Register → built-in.</summary>
    private string BusinessCountryOfNew()
    {
        // The value is the raw country code string as the setting holds it. It is not validated
        // here.
        var vatCountry = Settings.Effective(SettingsCatalog.BusinessCountry, new SettingScopeContext(BranchUid, RegisterUid, null));
        return vatCountry.Value;
    }

    /// <summary>The stock reader the quantity-adjustment window shows its effect against.</summary>
    private IAdjustmentWriter AdjustmentStockReader() => AdjustmentWriter;

    /// <summary>The effective business-country code, from the locale family on Branch → Register → built-in.</summary>
    private string BusinessCountryEffective()
    {
        // This resolves with the same scope as the other country reads, so every screen sees one
        // country for the same Branch and Register.
        var vatCountry = Settings.Effective(SettingsCatalog.BusinessCountry, new SettingScopeContext(BranchUid, RegisterUid, null));
        return vatCountry.Value;
    }

    /// <summary>The Staff Pay document-reference view.</summary>
    private ViewPayDocumentRefsOperation StaffPayDocumentRefs() => StaffPayDocuments.Documents;

    /// <summary>Leaves training mode for the given folder.</summary>
    internal static TrainingEntryResult LeaveTrainingFolder(string folder)
    {
        // Leaving is done by TrainingMode for the named folder before the result is returned.
        TrainingMode.Leave(folder);
        return TrainingEntryResult.Entered;
    }

    /// <summary>A Customer's name from its uid; empty where the uid names none.</summary>
    private string CustomerNameOf(Guid uid) => Customers.Find(uid)?.Name ?? string.Empty;

    /// <summary>The cash a Session's drawer is expected to hold, in the base currency.</summary>
    private Money ExpectedCashOf(Guid session) => SessionTotals.Read(session, BaseCurrency).ExpectedCash;

    /// <summary>The Branch's bound numbering series and its uid; an empty uid and no series where none is bound or it fails to build.</summary>
    private (Guid Uid, NumberingSeries? Series) SaleReturnNumbering()
    {
        // The series is looked up by its binding to the SaleReturn document type on this Branch,
        // not by uid.
        var definition = NumberingSeries.FindByBinding(NumberedDocumentType.SaleReturn, BranchUid, null);
        // The build error is discarded. A missing binding and a definition that fails to build
        // both end up as the same empty result, so callers cannot tell them apart.
        if (definition is null || !definition.TryBuild(out var series, out _))
        {
            // Guid.Empty always comes paired with a null series. Callers can test either one, but
            // the series is the one that is typed as nullable.
            return (Guid.Empty, null);
        }

        // The uid returned is the definition's own uid, so a caller can record which series
        // numbered the document.
        return (definition.Uid, series);
    }

    /// <summary>The effective sale-return reasons setting.</summary>
    private string SaleReturnReasons()
    {
        // The reasons are returned as the stored text, unparsed. The cash reason reads below parse
        // theirs into a list.
        var reasons = Settings.Effective(SettingsCatalog.SaleReturnReasons, new SettingScopeContext(BranchUid, RegisterUid, null));
        return reasons.Value;
    }

    /// <summary>Today's business day, from the engine's clock and business timezone.</summary>
    private DateOnly BusinessTodayForSession()
        => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>This terminal's Register uid, else <see cref="Guid.Empty"/> where none is recorded.</summary>
    private Guid RegisterUidOrEmpty() => RegisterUid ?? Guid.Empty;

    /// <summary>Whether the drawer count is blind, from the effective setting.</summary>
    private bool SessionBlindCount()
    {
        // The setting is typed as bool, so no conversion is needed.
        var blindCount = Settings.Effective(SettingsCatalog.SessionBlindCount, new SettingScopeContext(BranchUid, RegisterUid, null));
        return blindCount.Value;
    }

    /// <summary>The effective cash-in reasons.</summary>
    private IReadOnlyList<string> CashInReasons()
    {
        // The stored text is parsed on every call, so an edit to the setting is seen without a
        // restart.
        var reasons = Settings.Effective(SettingsCatalog.CashInReasons, new SettingScopeContext(BranchUid, RegisterUid, null));
        // The parsing rules, including how empty text is handled, belong to CashReasons.Parse.
        return CashReasons.Parse(reasons.Value);
    }

    /// <summary>The effective cash-out reasons.</summary>
    private IReadOnlyList<string> CashOutReasons()
    {
        // This is the same scope and parsing as the cash-in reasons, applied to a separate
        // setting.
        var reasons = Settings.Effective(SettingsCatalog.CashOutReasons, new SettingScopeContext(BranchUid, RegisterUid, null));
        return CashReasons.Parse(reasons.Value);
    }

    /// <summary>The printed business name, from the Business profile.</summary>
    private string ShopNameForCash() => PrintedBusinessNameOf(BusinessProfiles.Read());

    /// <summary>Today's business day, from the engine's clock and business timezone.</summary>
    private DateOnly BusinessTodayForCash()
        => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>The first day of the business week, from the locale setting (0 = Sunday).</summary>
    private DayOfWeek CashWeekFirstDay()
    {
        // This is the same conversion as the other week-start reads; all of them must agree, or
        // screens will start weeks on different days.
        var weekStart = Settings.Effective(SettingsCatalog.FirstDayOfWeek, new SettingScopeContext(BranchUid, RegisterUid, null));
        return (DayOfWeek)(int)weekStart.Value;
    }

    /// <summary>The Users as named choices: the display name, else the full name.</summary>
    private IReadOnlyList<CashNamedChoiceViewModel> UserChoices()
        => [.. Users.List().Select(each =>
            new CashNamedChoiceViewModel(each.Uid, each.DisplayName.Length > 0 ? each.DisplayName : each.FullName))];

    /// <summary>The Branch's Registers as named choices.</summary>
    private IReadOnlyList<CashNamedChoiceViewModel> RegisterChoices()
        => [.. Registers.ListOf(BranchUid).Select(each => new CashNamedChoiceViewModel(each.Uid, each.Name))];


    /// <summary>Requests the business-alerts bell re-read its counts; the host composes the shell first.</summary>
    private void HostAlertsRefreshSubscriber(object? sender, EventArgs e)
        => ComposeShell().RequestAlertsRefresh();

    /// <summary>The first day of the business week, from the locale setting (0 = Sunday).</summary>
    private DayOfWeek BusinessWeekFirstDayByLocale()
    {
        // This uses the same scope and cast as every other week-start read.
        var weekStart = Settings.Effective(SettingsCatalog.FirstDayOfWeek, new SettingScopeContext(BranchUid, RegisterUid, null));
        return (DayOfWeek)(int)weekStart.Value;
    }

    /// <summary>The system clock's current UTC instant.</summary>
    private DateTimeOffset OccurredSystemNow() => clock.SystemUtc;

    /// <summary>The interface language's code.</summary>
    private string InvariantEffective() => InterfaceLanguages.Language.Value;

    /// <summary>Whether another running instance holds the per-installation lock (the default reads the installation's lock file; a test replaces it on <see cref="AnotherInstanceProbe"/>).</summary>
    private bool AnotherInstanceHoldsTheLock()
        => (AnotherInstanceProbe ?? TalroVia.Persistence.Backup.FactoryReset.FactoryResetPreflight.AnotherInstanceRunning)();

    /// <summary>
    /// Whether this terminal may originate Catalog writes: the Product-create grant and Write ownership.
    /// </summary>
    private bool IsCatalogWriteAllowed() =>
        Permissions.Has(TalroVia.Application.Security.Permissions.ProductCreate) && WriteOwnership.Read().ThisTerminalOriginates;

    /// <summary>
    /// Runs the make-library-product operation as the signed-in actor; the guarded verdict and result
    /// ride back as a library call.
    /// </summary>
    private async Task<LibraryCall<MakeLibraryProductOutcome>> MakeLibraryProductFlowAsync(
        MakeLibraryProductRequest request,
        CancellationToken cancellationToken)
    {
        // A fresh actor snapshot is taken at call time and never cached. A sign-out between two
        // calls is therefore reflected in the next one.
        var guarded = await MakeLibraryProduct.InvokeAsync(
            Permissions.BeginActionAs(), request, cancellationToken);
        // Verdict and result are carried over unchanged. A refusal surfaces as the verdict, not as
        // an exception.
        return new LibraryCall<MakeLibraryProductOutcome>(guarded.Verdict, guarded.Result);
    }

    /// <summary>The first day of the business week, read from the settings store (0 = Sunday).</summary>
    private DayOfWeek FirstDayOfWeekSetting()
    {
        // The same number-to-DayOfWeek mapping applies, with 0 meaning Sunday.
        var weekStart = Settings.Effective(SettingsCatalog.FirstDayOfWeek, new SettingScopeContext(BranchUid, RegisterUid, null));
        return (DayOfWeek)(int)weekStart.Value;
    }

    /// <summary>The snapshot actor for an Inventory Settings action; null where nobody is signed in.</summary>
    private UserActor? TheStrayInventoryHandle() => Permissions.UserUid is { } inventoryActor ? Permissions.BeginActionAs() : null;

    /// <summary>Today's business day for the inventory month picker, from the business calendar.</summary>
    private DateOnly InventoryTodayByCalendar()
        => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>The first day of the business week, from the locale setting (0 = Sunday).</summary>
    private DayOfWeek InventoryWeekFirstDay()
    {
        // The inventory month picker uses the same week-start resolution as the cash and dashboard
        // screens.
        var weekStart = Settings.Effective(SettingsCatalog.FirstDayOfWeek, new SettingScopeContext(BranchUid, RegisterUid, null));
        return (DayOfWeek)(int)weekStart.Value;
    }

    /// <summary>The retention horizon's business day, else <c>null</c> where no history is held (absence, not a guess).</summary>
    private DateOnly? RetentionFloorAsOf() => saleHistoryWindow?.EarliestBusinessDay();

    /// <summary>The clock's current instant, for the sale-return write's occurred-at stamp.</summary>
    private DateTimeOffset ClockNowAsInstant() => Clock.Effective;

    /// <summary>The shell's destination-admission question, as this composition answers it.</summary>
    private bool ShellAdmitsRouted(NavigationDestination target) => ComposeShell().CanNavigateTo(target);

    /// <summary>The shell's navigation register: the destination's home page becomes the displayed presentation.</summary>
    private bool ShellNavigatesTo(NavigationDestination target) => ComposeShell().NavigateTo(target);

    /// <summary>The mounted user's identity for a guarded Credit Note void; null where nobody is signed in.</summary>
    private UserActor? CreditNoteVoidUser()
        => Permissions.UserUid is { } cnVoider ? Permissions.BeginActionAs() : null;

    /// <summary>The effective business-country code, from the locale family on Branch → Register → built-in.</summary>
    private string LineVatCountry()
    {
        // The code is read inline and returned as the raw string. Tax lines use the same scope as
        // the reports and sale-return reads.
        var vatCode = Settings.Effective(
                SettingsCatalog.BusinessCountry,
                new SettingScopeContext(BranchUid, RegisterUid, null))
            .Value;
        return vatCode;
    }

    /// <summary>The shell's destination-admission question, as this composition answers it.</summary>
    private bool ShellAdmitsForLines(NavigationDestination target) => ComposeShell().CanNavigateTo(target);

    /// <summary>The decomposed Tax facts of a gross line price, from the Product's resolved Tax Group; <c>null</c> for a rate-free Product.</summary>
    private TaxComponents? DecomposeTaxFacts(Guid? taxGroup, Guid? category, Money gross)
    {
        // Rates are resolved at the effective clock instant, truncated to whole Unix seconds. A
        // scheduled rate change therefore applies from the second it starts, and lines priced
        // either side of that second decompose differently.
        var outcome = TaxResolver.Resolve(taxGroup, category, Clock.Effective.ToUnixTimeSeconds());
        // This pattern treats a null rate list and an empty one the same way. Both mean the
        // Product is rate-free, and no breakdown is produced.
        if (outcome.Rates is not { Count: > 0 })
        {
            // Null here means "no tax", not a zero-tax breakdown. Callers must not read it as a
            // failed resolve.
            return null;
        }

        // Only the components element of the returned tuple is kept; the other elements are
        // dropped. The gross amount is split against every resolved rate at once.
        return TaxInclusivePrice.DecomposeComponents(gross, outcome.Rates.ToArray()).Item1;
    }

    /// <summary>The business's calendar date at the shipped engine clock; independent of a till session being open.</summary>
    private DateOnly BusinessTodayOn()
        => BusinessCalendar().DayOf(Clock.Effective);

    /// <summary>The business week's first day from Settings (0 = Sunday) for line charts on the shell seam.</summary>
    private DayOfWeek BusinessWeekStartForDashboard()
    {
        // The dashboard line charts group their weeks from this same setting.
        var weekStart = Settings.Effective(
            SettingsCatalog.FirstDayOfWeek,
            new SettingScopeContext(BranchUid, RegisterUid, null));
        // A stored 0 gives Sunday and a stored 6 gives Saturday.
        return (DayOfWeek)(int)weekStart.Value;
    }

    /// <summary>The shell's destination-admission question, as this composition answers it.</summary>
    private bool ShellAdmitsForDashboard(NavigationDestination target) => ComposeShell().CanNavigateTo(target);

    /// <summary>Routes to a Product on the Products page.</summary>
    private bool RoutePromoteProductFromProductsPage(Guid productUid)
        => RouteToProductsPage(ProductsIntent.Product(productUid));

    /// <summary>The signed-in actor; null when nobody is signed in.</summary>
    private UserActor? DashboardActor() => Permissions.UserUid is { } dashboardActor ? Permissions.BeginActionAs() : null;

    /// <summary>Routes to a Customer's Details tab on the Customers page.</summary>
    private bool RouteClearancePointsToCustomer(Guid customerUid)
        => RouteToCustomerPage(CustomerIntent.Details(customerUid));

    /// <summary>Routes the promo-point monitor's clearance row to its product.</summary>
    private bool RoutePromotionsToDetailAsked(Guid productUid)
        => RouteToProductsPage(ProductsIntent.Product(productUid));

    /// <summary>Requests the business-alerts bell re-read its counts; the host composes the shell first.</summary>
    private void HostRefreshAlerts(object? sender, EventArgs e)
        => ComposeShell().RequestAlertsRefresh();

    /// <summary>The reports render's country code, read from the effective VAT country setting scoped to this installation.</summary>
    private string CountryCodeReading()
    {
        // The reports render reads its country from the same BusinessCountry setting as the tax
        // lines, so both always agree for one scope.
        var vatCountry = Settings.Effective(SettingsCatalog.BusinessCountry, new SettingScopeContext(BranchUid, RegisterUid, null));
        return vatCountry.Value;
    }

    /// <summary>The signed-in actor's stamp for a report save; null when nobody is signed in.</summary>
    private UserActor? ActionActived() => Permissions.UserUid is { } reportActor ? Permissions.BeginActionAs() : null;

    /// <summary>The installation clock's current instant, for the save's occurred-at stamp.</summary>
    private DateTimeOffset SaveInstantEffective() => Clock.Effective;

    /// <summary>The shell's navigation register: the catalog's home page becomes the displayed presentation.</summary>
    private bool ShellNavigatedTo() => ComposeShell().NavigateTo(NavigationDestination.ProductsProducts);

    /// <summary>Whether the shell admits the catalog's home page.</summary>
    private bool RevealFromInteriorShellCanNavigateTo() => ComposeShell().CanNavigateTo(NavigationDestination.ProductsProducts);

    /// <summary>Whether the shell admits the inventory page.</summary>
    private bool ShellAdmitsInventory() => ComposeShell().CanNavigateTo(NavigationDestination.Inventory);

    /// <summary>The signed-in actor for a catalogue read; null when nobody is signed in.</summary>
    private UserActor? CatalogueReadActor() => Permissions.UserUid is { } catalogueActor ? Permissions.BeginActionAs() : null;

    /// <summary>The catalogue read behind the assumption picker: the category tree without deleted categories.</summary>
    private Task<GuardedOutcome<CategoryTree>> FullTreeRead(UserActor actor, CancellationToken token)
        => CatalogueOps.CategoryTree.InvokeAsync(actor, false, token);

    /// <summary>How many brands the hub's Brand move target reads in one slice: the most a brand page holds.</summary>
    private const int PictureMoveSlice = BrandListRequest.MaximumPageSize;

    /// <summary>Brand bucket list read for the hub's Brand move target.</summary>
    private Task<GuardedOutcome<BrandPage>> CatalogBrandPageRead(UserActor actor, CancellationToken token)
        => CatalogueOps.BrandList.InvokeAsync(
            actor,
            new BrandListRequest { IncludeArchived = false, PageSize = PictureMoveSlice },
            token);

    /// <summary>Group-price summary read for the Markup move target.</summary>
    private Task<GuardedOutcome<IReadOnlyList<GroupPriceSummary>>> GroupSummariesRead(UserActor actor, CancellationToken token)
        => GroupPrices.GroupSummaries.InvokeAsync(
            actor,
            new GroupPriceSummaryRequest(false),
            token);

    /// <summary>The Permission Session's signed-in user; null where none.</summary>
    private Guid? ActiveUserUidNullable() => Permissions.UserUid;

    /// <summary>The business display name for printed headings.</summary>
    private string BusinessDisplayNameForHeadings()
        => PrintedBusinessNameOf(BusinessProfiles.Read());

    /// <summary>The clock's current instant.</summary>
    private DateTimeOffset ClockInstant() => Clock.Effective;

    /// <summary>The signed-in snapshot actor; null when nobody is signed in.</summary>
    private UserActor? FrontWindowActor()
        => Permissions.UserUid is { } uid ? Permissions.BeginActionAs() : null;

    /// <summary>This terminal's Write ownership of the Branch: true where its facts may land.</summary>
    private bool IsThisTerminalWriteOwner() => WriteOwnership.Read().ThisTerminalOriginates;
}
