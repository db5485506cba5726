/*
 * Wires integrity checks, LAN-client licensing, library picking, counter helpers and no-receipt
 * returns into the host. The background path runs in a fixed order: wait for a start delay, poll
 * until no sale is on screen, then run each background phase. Findings are published to the shared
 * backgroundIntegrityFindings field with Volatile.Write, so other threads read one complete list.
 * Most provider methods fill a ref parameter and leave it untouched when a prerequisite is
 * missing, such as no signed-in user or no master licence. No-receipt returns price items on fresh
 * scratch carts and combine a device probe with a product search.
 */
using System.Collections.Concurrent;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Interchange.Library;
using TalroVia.Application.Inventory;
using TalroVia.Application.Licensing;
using TalroVia.Application.Network;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Tax;
using TalroVia.Application.Updates;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Tax;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Recovery;
using TalroVia.Persistence.Sales;
using TalroVia.Presentation.Features.Interchange.Library;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    /// <summary>
    /// Выжидает первую задержку после запуска, затем ждёт, пока на экране нет
    /// продажи, и один раз прогоняет фоновые проверки целостности.
    /// </summary>
    private async Task RunIntegrityChecksWhenIdleAsync(CancellationToken cancellationToken)
    {
        // Cancellation during either delay ends the method quietly, while any other failure except
        // OutOfMemoryException is recorded below.
        try
        {
            // Scheduler.Delay observes the token, so a stop during this wait surfaces as
            // OperationCanceledException.
            await Scheduler.Delay(IntegrityFirstRunDelay, cancellationToken).ConfigureAwait(false);

            // The loop has no upper bound: the checks keep waiting, one IdleRetry interval at a
            // time, for as long as a sale stays on screen.
            while (SaleIsOnScreenForIntegrity())
            {
                await Scheduler.Delay(UpdateCoordinator.IdleRetry, cancellationToken).ConfigureAwait(false);
            }

            // The returned list is discarded here; a run cancelled between phases returns null and
            // leaves earlier findings in place.
            RunBackgroundIntegrity(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Останов отменяет ожидание простоя.
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // Сбой пишется в дневник, а прогон сохраняется как незавершённый,
            // чтобы находки не умалчивали о нём.
            Diagnostics.Write(
                LogLevel.Warning,
                IntegrityLogArea,
                "run_failed",
                LogField.Text("error", failure.GetType().Name));

            // A failed run replaces whatever earlier findings were stored with one PhaseFailed
            // entry, so readers never see a stale clean result.
            Volatile.Write(
                ref backgroundIntegrityFindings,
                [UnfinishedRun(failure)]);
        }
    }

    /// <summary>
    /// Прогоняет каждую фоновую фазу проверки, сохраняет находки и пишет их в дневник;
    /// незавершённые находки пишутся одной строкой с их числом. При отмене возвращает null.
    /// </summary>
    private List<IntegrityFinding>? RunBackgroundIntegrity(
        CancellationToken cancellationToken = default)
    {
        // The using declaration releases the gate scope on every exit, including the early null
        // return.
        using var integrityRun = integrityRunGate.EnterScope();
        var findings = new List<IntegrityFinding>();
        foreach (var phase in RecoveryPhases.Background)
        {
            // Cancellation is checked only between phases, and an early return skips the
            // Volatile.Write below, so the previously stored findings stay as they were.
            if (cancellationToken.IsCancellationRequested)
            {
                return null;
            }

            // Findings are appended in the order RecoveryPhases.Background yields its phases.
            findings.AddRange(BackgroundIntegrity.RunOnReads(phase, writer, Location.DatastorePath));
        }

        // Publishing happens only after every phase has finished, so readers never see a partly
        // filled list.
        Volatile.Write(ref backgroundIntegrityFindings, findings);

        // Phase-failed findings are left out here and summarised by the single count line below, so
        // a run with many of them writes one log line instead of one per finding.
        foreach (var finding in findings.Where(item => item.Kind != IntegrityFindingKind.PhaseFailed))
        {
            // Only DatastoreCorrupt is logged as an error; every other kind that reaches this loop
            // is a warning.
            Diagnostics.Write(
                finding.Kind == IntegrityFindingKind.DatastoreCorrupt
                    ? LogLevel.Error
                    : LogLevel.Warning,
                IntegrityLogArea,
                "finding",
                LogField.Text("phase", finding.Phase.ToString()),
                LogField.Text("kind", finding.Kind.ToString()),
                LogField.Text("detail", finding.Detail));
        }

        // This line logs the background band as its phase rather than naming each failed phase.
        var incomplete = findings.Count(item => item.Kind == IntegrityFindingKind.PhaseFailed);
        if (incomplete > 0)
        {
            Diagnostics.Write(
                LogLevel.Warning,
                IntegrityLogArea,
                "finding",
                LogField.Text("phase", RecoveryPhaseBand.Background.ToString()),
                LogField.Text("kind", IntegrityFindingKind.PhaseFailed.ToString()),
                LogField.Number("count", incomplete));
        }

        // The total counts every kind, including PhaseFailed; any finding at all
        // raises the line to a warning. For example, 3 findings with 1 PhaseFailed logs findings=3,
        // not_checked=1 at Warning.
        Diagnostics.Write(
            findings.Count == 0 ? LogLevel.Info : LogLevel.Warning,
            IntegrityLogArea,
            "checked",
            LogField.Number("findings", findings.Count),
            LogField.Number(
                "not_checked",
                findings.Count(item => item.Kind == IntegrityFindingKind.PhaseFailed)));
        // The caller receives the same list instance that was just stored in
        // backgroundIntegrityFindings.
        return findings;
    }

    /// <summary>The log area of the background integrity checks.</summary>
    private const string IntegrityLogArea = "recovery.integrity";

    /// <summary>
    /// Находка о прогоне, оборвавшемся сбоем: ничего из охваченного им не проверено.
    /// </summary>
    private static IntegrityFinding UnfinishedRun(Exception failure)
    {
        // A run cut short by an exception is recorded against the last background phase.
        const RecoveryPhase phase = RecoveryPhase.CheckIntegrity;
        // Only the exception's type name goes into the detail, formatted with the invariant
        // culture.
        var detail = FormattableString.Invariant(
            $"The background checks did not complete, so nothing they cover has been verified: {failure.GetType().Name}.");
        // PhaseFailed, as BackgroundIntegrity marks a phase that did not complete, so it is counted
        // in the run's not_checked summary.
        return new IntegrityFinding(phase, IntegrityFindingKind.PhaseFailed, detail);
    }

    /// <summary>
    /// There are three outcomes: no licence present leaves client as passed in, present but not
    /// held gives an invalid entry with an empty name, and held gives a judged licence.
    /// </summary>
    private void ReadLanClientLicence(ref LanClientLicence client)
    {
        var holding = MasterLicences.Read();
        if (!holding.Present)
        {
            return;
        }

        if (holding.Held is not { } master)
        {
            client = new LanClientLicence(false, string.Empty, null, null, null, null, null);
            return;
        }

        // The business id comes from the datastore seal and is null when there is no seal;
        // judgement uses the effective entitlement time.
        var judgement = master.Judge(
            DatastoreSeal.Read()?.BusinessId, LicenceKeys, EntitlementTime.Effective);
        var claims = judgement.Token?.Claims;
        // Locks are derived only from a valid judgement with claims, and expiry is passed only for
        // subscriptions. The token is withheld when the verdict is OtherShop, yet its claims still
        // fill the WhatsApp and business-name fields.
        client = new LanClientLicence(
            judgement.IsValid,
            master.MasterName,
            claims?.SupportWhatsApp,
            claims?.BusinessName,
            judgement.IsValid && claims is not null
                ? TalroVia.Application.Licensing.LicenceStanding.LocksFromLicence(claims)
                : null,
            claims?.Kind == LicenceKind.Subscription
                ? claims.SubscriptionExpiry
                : null,
            judgement.Token is not null && judgement.Verdict != MasterLicenceVerdict.OtherShop
                ? judgement.Token
                : null);
    }

    /// <summary>
    /// Only a master-PC client gets a check; otherwise check keeps whatever the caller set.
    /// </summary>
    private void CheckLanClientLicence(ref Func<Task<bool?>>? check)
    {
        if (IsMasterPcClient)
        {
            check = async () =>
            {
                // Both steps run with CancellationToken.None, so a caller cannot cancel the check
                // once it has started.
                var peers = await ListenForBranchAsync(true, CancellationToken.None).ConfigureAwait(false);
                return await MasterLicenceHeldAsync(peers, CancellationToken.None).ConfigureAwait(false);
            };
        }
    }

    /// <summary>
    /// Собирает выбор из библиотеки для документа. Без вошедшего пользователя выбор
    /// не собирается; новые товары создаются охраняемой операцией от его имени.
    /// </summary>
    private void ComposeLibraryPicking(
        LibraryDocument document,
        ref ILibraryPicking? picking)
    {
        // With no signed-in user, picking stays as passed, which is null when LibraryPickingFor
        // calls it.
        if (Permissions.UserUid is not { } responsibleUid)
        {
            return;
        }

        // Offered is a lambda, so the permission and terminal-ownership test runs each time it is
        // asked, not once at composition.
        picking = new LibraryPicking(
            Library,
            InterfaceLanguages,
            FormatterNow,
            BaseCurrency,
            document,
            new LibraryPickingServices(
                Offered: () =>
                    Permissions.Has(TalroVia.Application.Security.Permissions.ProductCreate)
                    && WriteOwnership.Read().ThisTerminalOriginates,
                ResolveUnit: ResolveLibraryUnit,
                Make: async (request, token) =>
                {
                    // Each make call starts its own action as the current user and copies the
                    // guarded verdict and result into a LibraryCall.
                    var guarded = await MakeLibraryProduct.InvokeAsync(
                            Permissions.BeginActionAs(), request, token)
                        .ConfigureAwait(false);
                    return new LibraryCall<MakeLibraryProductOutcome>(
                        guarded.Verdict, guarded.Result);
                },
                Refresh: Library.Refresh,
                ReadPacks: ReadLibraryPacksAsync));
    }

    /// <summary>A unit code as this shop names it; null when the shop has no such unit.</summary>
    private ResolvedLibraryUnit? ResolveLibraryUnit(string code)
    {
        if (Units.Find(code) is not { } definition)
        {
            return null;
        }

        // The definition is resolved into a unit through Units.Find, which supplies the base unit.
        // The short name falls back to the code when the abbreviation is empty, so an abbreviation
        // of "" with code "kg" shows "kg".
        var own = definition.ToUnit(Units.Find);
        return new ResolvedLibraryUnit(own.BaseUnit, own, definition.Abbreviation.Length > 0 ? definition.Abbreviation : definition.Code, definition.Name);
    }

    internal ILibraryPicking? LibraryPickingFor(LibraryDocument document)
    {
        ILibraryPicking? picking = null;
        // When no user is signed in, the method leaves picking null.
        ComposeLibraryPicking(document, ref picking);
        return picking;
    }

    /// <summary>
    /// Строка обязательств по кредиту магазина для страницы счетов; ссылка на
    /// настройку возвратов даётся, только если к возвратам можно перейти.
    /// </summary>
    private void ProvideStoreCreditToAccountsPage(
        ref Func<string>? liabilityLine,
        ref Action? openSetting)
    {
        // A method group is handed over, so the liability line is recomputed each time the page
        // invokes it.
        liabilityLine = StoreCreditLiabilityLineNow;
        // Navigation is checked once, when this runs; the setting link is null if returns setup
        // cannot be reached at that moment.
        openSetting = ComposeShell()
                .CanNavigateTo(NavigationDestination.SetupReturns)
            ? OpenReturnsSetting
            : null;
    }

    private void ProvidePayslipRoute(ref PayslipRoute route) => route = StaffPayslipRoute;

    /// <summary>
    /// The counter keyboard takes the payment method list as it stands at this call.
    /// </summary>
    private void AdoptPaymentMethodsAtTheCounter()
        => keyboard.AdoptPaymentMethods(PaymentMethods.List());

    /// <summary>
    /// Скидка группы покупателя; для пустого или ненайденного покупателя значение
    /// не меняется.
    /// </summary>
    private void ReadCustomerGroupForReturn(
        Guid customerUid,
        ref CustomerGroupDiscount group)
    {
        // Guid.Empty is rejected before any lookup, and an unknown customer also leaves group
        // unchanged.
        if (customerUid == Guid.Empty
            || Customers.Find(customerUid) is not { } customer)
        {
            return;
        }

        // A customer without a GroupUid passes a null group into CustomerGroupDiscounts.Of.
        group = CustomerGroupDiscounts.Of(
            customer,
            customer.GroupUid is { } groupUid ? CustomerGroups.Find(groupUid) : null);
    }

    /// <summary>
    /// Зависимости возврата без чека: политика из настроек, цены по черновой
    /// корзине, факты из базы, партии и данные покупателя.
    /// </summary>
    private NoReceiptDependencies ComposeNoReceipt()
    {
        // The policy is scoped to this branch and register, with the third scope value null.
        return new NoReceiptDependencies(
            Policy: new SettingsNoReceiptPolicySource(
                Settings, new SettingScopeContext(BranchUid, RegisterUid, null), BaseCurrency),
            Pricing: new ScratchCartNoReceiptPricing(
                ProductEntry, NewScratchCart, CustomerForPricing),
            Facts: new SqliteNoReceiptFacts(writer, BaseCurrency),
            Batches: BatchRecords,
            Customer: customerUid =>
            {
                // An unknown customer yields null, and a customer without a primary phone gets an
                // empty phone string.
                var customer = Customers.Find(customerUid);
                return customer is null
                    ? null
                    : new NoReceiptCustomer(
                        customer.Name, customer.PrimaryPhone?.Typed ?? string.Empty);
            },
            Approvals: approverChecks,
            StoreCredit: StoreCreditRefundMethod,
            ExchangeCreditName: ExchangeCreditName,
            Journal: Operations,
            DeviceOrdinal: DeviceOrdinal);
    }

    private SalesCart NewScratchCart()
    {
        // Each call builds a new cart, so quotes never share lines or state with one another.
        var cart = new SalesCart(
            BaseCurrency, string.Empty, new UnknownCartStockAdvisor(), default, default, null);
        cart.UsePackLevels(new StoreCartPackCatalogue(Products, Units, PackLevels));
        ICartGroupPrices? groupPrices = null;
        // When no group prices are read, the cart is used without them.
        ReadGroupPricesForSearch(ref groupPrices);
        if (groupPrices is not null)
        {
            cart.UseGroupPrices(groupPrices);
        }

        return cart;
    }

    private (string Name, CustomerGroupDiscount Group) CustomerForPricing(Guid customerUid)
    {
        // None remains when the customer is empty or not found.
        var group = CustomerGroupDiscount.None;
        ReadCustomerGroupForReturn(customerUid, ref group);
        // An unknown customer gives an empty name together with CustomerGroupDiscount.None.
        return (Customers.Find(customerUid)?.Name ?? string.Empty, group);
    }

    private void BuildNoReceiptDeviceProbe(
        ref Func<string, UserActor, CancellationToken, Task<NoReceiptDeviceFinding?>>? probe)
    {
        // A new serial store and probe are built each time this runs, which happens once per
        // search.
        var serialStore = new SqliteSerialStore(writer, Clock, BaseCurrency);
        var probe2 = new NoReceiptDeviceProbe(
            Serials.CheckCodes,
            serialStore,
            productName: productUid => Products.Find(productUid)?.Name ?? string.Empty);
        // Only the FindAsync delegate leaves this method.
        probe = probe2.FindAsync;
    }

    /// <summary>
    /// The policy source is rebuilt on each call, so the flow reads the policy in force when it
    /// opens.
    /// </summary>
    private SettingsNoReceiptPolicySource NoReceiptPolicies()
        => new(Settings, new SettingScopeContext(BranchUid, RegisterUid, null), BaseCurrency);

    private void OpenNoReceiptFlow(
        SalesViewModel screen, SalesCart cart, CartLineEditors editors)
    {
        // While a correction is in progress, the no-receipt flow is not opened at all.
        if (correctionInProgress is not null)
        {
            return;
        }

        // The flow receives the product names of the lines now in the cart.
        var flow = NewReturnFlow(screen, cart, editors,
            [.. cart.Lines.Select(line => line.ProductName)]);
        screen.OpenReturnFlow(flow);
        // When no-receipt returns are not offered, the flow falls back to receipt search and shows
        // the not-offered notice.
        if (NoReceiptPolicies().Current.IsOffered)
        {
            flow.BeginNoReceipt();
        }
        else
        {
            flow.SearchNow();
            flow.ShowNotice(
                InterfaceLanguages.Text(NoReceiptStringKeys.NotOfferedTitle), true);
        }
    }

    private NoReceiptItemsActions NoReceiptItemActions(
        SalesViewModel screen, Func<ReturnFlowViewModel> flowOf)
    {
        return new NoReceiptItemsActions
        {
            Search = SearchNoReceiptItemsAsync,
            Quote = QuoteNoReceiptItemAsync,
            Lots = NoReceiptLotsAsync,
            PickCustomer = chosen => OpenCounterCustomerPicker(screen, chosen),
            OpenSale = saleUid => flowOf().OpenSale(saleUid),
            OpenBuyback = EditionFeatures.Has(Feature.AcceptSellerInventory)
                ? () =>
                {
                    // The return flow is closed before navigating to products and devices, so it
                    // does not stay open behind the new page.
                    screen.CloseReturnFlow(false);
                    NavigateFromSales(screen, NavigationDestination.ProductsDevices);
                }
                : null,
            UnitShortName = code => Units.Find(code)?.Abbreviation ?? string.Empty,
        };
    }

    private async Task<NoReceiptSearchAnswer> SearchNoReceiptItemsAsync(string term)
    {
        // One actor is begun per search and shared by the device probe and the product search.
        var actor = Permissions.BeginActionAs();
        // A null term is treated as empty, and surrounding spaces are trimmed.
        var wanted = (term ?? string.Empty).Trim();

        Func<string, UserActor, CancellationToken, Task<NoReceiptDeviceFinding?>>? deviceProbe = null;
        BuildNoReceiptDeviceProbe(ref deviceProbe);
        NoReceiptDeviceFinding? device = null;
        if (deviceProbe is not null)
        {
            // ConfigureAwait(true) resumes on the caller's context, so the answer comes back on
            // the original thread.
            device = await deviceProbe(wanted, actor, CancellationToken.None).ConfigureAwait(true);
            // A device traced to a sale here ends the search at once with no product hits, so it is
            // returned through that sale.
            if (device is { Kind: NoReceiptDeviceKind.SoldHere })
            {
                return new NoReceiptSearchAnswer([], device);
            }

            // A device finding other than SoldHere is dropped when the current business type does
            // not sell devices.
            if (device is not null && !BusinessTypes.SellsDevices(CurrentBusinessType()))
            {
                device = null;
            }
        }

        var answer = await SearchNoReceiptAsync(actor, wanted).ConfigureAwait(true);
        // With zero product hits and a kept device finding, the device finding is returned
        // instead; any hit at all returns the product answer and drops the device.
        return answer.Hits.Count == 0 && device is not null
            ? new NoReceiptSearchAnswer([], device)
            : answer;
    }

    private async Task<NoReceiptQuoteAnswer> QuoteNoReceiptItemAsync(
        NoReceiptHit hit, Guid customerUid)
    {
        // Pricing runs on the thread pool with its own scratch-cart pricing instance.
        var quote = await Task.Run(() => new ScratchCartNoReceiptPricing(
                ProductEntry, NewScratchCart, CustomerForPricing)
            .Quote(hit.ProductUid, hit.PackLevelUid, customerUid))
            .ConfigureAwait(true);
        // Only a Priced verdict counts as priced; today's unit price is passed on either way.
        return new NoReceiptQuoteAnswer(
            quote.Verdict == LinePricingVerdict.Priced, quote.TodaysUnitPrice);
    }

    private Task<IReadOnlyList<NoReceiptLot>> NoReceiptLotsAsync(Guid productUid)
    {
        return Task.Run<IReadOnlyList<NoReceiptLot>>(() =>
        {
            // Today is computed once per call from the business calendar, using the effective
            // clock.
            var today = BusinessCalendar().DayOf(Clock.Effective);
            // A lot is expired only when its expiry is strictly before today, so a lot that
            // expires today is not flagged, and a lot with no expiry is never flagged.
            return [.. BatchRecords.List(new BatchQuery(productUid))
                .Select(batch => new NoReceiptLot(
                    batch.Uid,
                    batch.BatchNo,
                    batch.ExpiresOn,
                    batch.ExpiresOn is { } expiry && expiry < today))];
        });
    }
}
