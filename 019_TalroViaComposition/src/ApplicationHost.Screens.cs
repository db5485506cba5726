using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using FluentIcons.Common;
using TalroVia.Application.Licensing;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Sales;
using TalroVia.Persistence.Stores;
using TalroVia.Persistence.Training;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

/// <summary>
/// One screen built at a time, on demand. Walking to a task opens only the screen it needs.
/// The sales screen, once composed, is kept and handed back when it is asked for again.
/// </summary>
public sealed partial class ApplicationHost : IDisposable
{
    /// <remarks>
    /// Built on demand for the same reason every other screen is: opening a cart should not
    /// compose the screens it was never going to show, and a counter day does that often.
    /// </remarks>
    public TrainingSettingsView ComposeTrainingSettings()
        => new(new TrainingSettingsViewModel(
            InterfaceLanguages,
            SetTrainingMode,
            ResumeTraining,
            ClearTrainingData,
            actor: () => Permissions.UserUid is null ? null : Permissions.BeginActionAs(),
            practiceCopy: () =>
            {
                // Read each time the settings ask, so resume state follows the live training
                // folder.
                var copyState = TrainingMode.CopyStateFor(IsTrainingSession ? TrainingMode.LiveFolderOf(Location.Folder) : Location.Folder);
                return (copyState.CanResume, copyState.LastWrittenUtc);
            },
            seriesConverged: () => TrainingSeriesConverged,
            isTrainingSession: IsTrainingSession));

    /// <summary>
    /// What is put up when an entry turns on destinations this business has left out: say so
    /// once, on one screen, rather than into every screen that turns out to be unreachable.
    /// </summary>
    private UnavailableScreenView ComposeUnavailableScreen(NavigationDestination destination)
        => new(new UnavailableScreenViewModel(InterfaceLanguages, destination));

    /// <summary>
    /// The sales screen, composed once and kept; null when the signed-in user may not enter sales.
    /// </summary>
    private TalroVia.Presentation.Sales.SalesView? CurrentSalesScreen()
        => KeepSalesScreen(MayEnterSales() ? salesView ??= ComposeLandingScreen() : null);

    /// <summary>
    /// Signed in, and routed to sales by the entry policy: the test that a sales screen is more
    /// than a question having been asked.
    /// </summary>
    private bool MayEnterSales()
    {
        // No signed-in user means no sales, without asking the entry policy.
        if (Permissions.UserUid is null)
        {
            return false;
        }

        var actor = Permissions.BeginActionAs();
        // The policy is told whether a session is open by comparing the open session's id with
        // Guid.Empty.
        return SalesEntryRouter.Destination(
            TalroVia.Application.Sales.SalesEntryPolicy.Decide(actor.Permissions, false, OpenSessionUid() != Guid.Empty),
            actor.Permissions) == NavigationDestination.Sales;
    }

    /// <summary>Remember the stock advisor the sales cart is drawn from.</summary>
    private StockOnHandCartAdvisor RememberStockAdvisor(StockOnHandCartAdvisor advisor)
    {
        stockAdvisor = advisor;
        return advisor;
    }

    /// <summary>
    /// Run once, when first run completes: the work that needs the configured business.
    /// </summary>
    private void RunFirstRunCompletionHooks()
    {
        // These seeds run synchronously, in order, blocking the caller; payments for the business
        // type are scheduled instead and may finish later.
        TrainingSeriesConverged += SeedAdjustmentSeriesAsync().GetAwaiter().GetResult();
        FinanceSeeder.Seed(BranchUid);
        EnsureBranchAuthority();
        SeedGarmentLabelDesigns();
        SeedBusinessTypeContentAsync().GetAwaiter().GetResult();
        Scheduler.Run(ApplyBusinessTypePaymentsAsync);
        // The claim result is kept in RegisterClaimed for later reads.
        RegisterClaimed = ClaimOwnRegister();
    }

    /// <summary>
    /// The register's sign-in screen on its own, with the given user picked when one is named.
    /// </summary>
    public SignInView ComposeSignInScreen(Action<Control> show, Guid? preselect = null)
        => ComposeSignInScreenFor(show, preselect, null);

    /// <summary>The sign-in screen, or the refusal in its place when this computer is locked out.</summary>
    private Control ComposeSignInOrLockedOut(Action<Control> show, Guid? preselect = null)
    {
        Control? refusal = null;
        // A non-null refusal replaces the sign-in screen entirely.
        RefuseLockedOut(show, ref refusal);
        return refusal ?? ComposeSignInScreen(show, preselect);
    }

    private SignInView ComposeSignInScreenFor(Action<Control> show, Guid? preselect, SignInStartupFacts? startup)
    {
        ArgumentNullException.ThrowIfNull(show);
        ObjectDisposedException.ThrowIf(disposed, this);

        var signIn = NewSignInScreen(
            lockedBy: null,
            handOver: null,
            forgotPassword: administrator => OpenPasswordRecovery(show, administrator),
            startup: startup,
            terminalName: out var terminalName,
            registerName: out var registerName);

        // An unknown identity leaves the selection where it was.
        if (preselect is { } returnedTo)
        {
            // An unknown identity leaves the selection where it was.
            var match = signIn.Users.FirstOrDefault(row => row.Uid == returnedTo);
            if (match is not null)
            {
                signIn.SelectedUser = match;
            }
        }

        // Terminal and register names are captured at build time, so a session keeps the names the
        // screen showed.
        signIn.SignedIn += (_, signedIn) =>
        {
            ApplySignedInSession(signedIn.UserUid, signedIn.NeedsPin, terminalName, registerName, show);
        };

        return new SignInView(signIn);
    }

    /// <summary>Build an unshown sign-in screen, so the name line has somebody to name.</summary>
    private SignInViewModel NewSignInScreen(
        Guid? lockedBy, SessionHandOver? handOver, Action<Guid> forgotPassword,
        SignInStartupFacts? startup, out string terminalName, out string? registerName)
    {
        // Startup facts, when given, supply the names; otherwise the branch name falls back to the
        // business name, and a missing register leaves the register name null.
        terminalName = startup is not null
            ? startup.TerminalName
            : Branches.Find(BranchUid)?.Name ?? BusinessNameOf(BusinessProfiles.Read());
        registerName = startup is not null
            ? startup.RegisterName
            : RegisterUid is { } registerUid ? Registers.Find(registerUid)?.Name : null;

        // The recovery callback reads the selected user when it runs, so it captures this
        // variable, which is set only after the view model is built.
        SignInViewModel? chosen = null;

        var signIn = new SignInViewModel(
            InterfaceLanguages,
            Authentication,
            Permissions,
            new SignInDirectory(Users, Credentials, UserRoles),
            startup is not null ? startup.BusinessName : BusinessNameOf(BusinessProfiles.Read()),
            terminalName,
            registerName,
            () => Clock.Effective,
            FormatterNow,
            new ForcedCredentialChange(UserAdministration.ChangeCredentialAfterForcedResetAsync),
            forgotPassword: () =>
            {
                // Password recovery opens only when a user is selected; otherwise the request does
                // nothing.
                if (chosen?.SelectedUser is { } chosenUser)
                {
                    forgotPassword(chosenUser.Uid);
                }
            },
            lockedBy: lockedBy,
            handOver: handOver,
            candidates: startup?.Candidates);
        chosen = signIn;
        return signIn;
    }

    /// <summary>Start the signed-in session and open the screen it lands on.</summary>
    private void ApplySignedInSession(Guid userUid, bool needsPin, string terminalName, string? registerName, Action<Control> show)
    {
        // A locked-out computer refuses the session here.
        var reactivation = false;
        // A locked-out computer sets the flag and the session stops before any services start or
        // the shell changes.
        RefuseSessionWhenLockedOut(show, ref reactivation);
        if (reactivation)
        {
            return;
        }

        // Approval grants from the previous session are dropped before anything for the new user
        // starts, so none carry across users.
        approvalGrants.DropAll();

        // A page left in the previous session is emptied before this session lands.
        ClearPages();

        searchCatalogueHost.Start();
        StartPromotionCatalogue();

        RefreshUnitShortForms();

        booksCheck.Start(RunLaunchIntegrity);

        StartIntegrityChecks();
        StartUpdateFlow();
        StartCardSettlements();

        interfaceLanguage.SignIn(userUid);

        JudgeLicenceAtSignIn();

        // Permissions are applied to the shell before the landing is composed, since the landing
        // choice reads the same permissions.
        shell?.ApplyPermissions(Permissions);
        shell?.ApplySession(terminalName, registerName, DisplayNameOf(userUid));

        if (needsPin)
        {
            shell?.RaiseAlert(new(InterfaceLanguages.Text(SignInStringKeys.SetPinPrompt), StatusAlertSeverity.Information));
        }

        // Shown last, after every service has started and the shell holds the new session.
        show(ComposeSignedInLanding());
    }

    /// <summary>
    /// Where a terminal lands once somebody is signed in.
    ///
    /// A user who may reach sales is taken straight to the till. Otherwise the landing destination
    /// is opened, or the profile, which every account can reach, when sales is out of reach or the
    /// shell is sales-only.
    /// </summary>
    private Control ComposeSignedInLanding()
    {
        // Whether this computer is the main one decides which screens the landing may pick; a Sales
        // answer still falls through to another screen when the user may not enter sales.
        var destination = NavigationGenerator.LandingScreen(Permissions, onMainComputer: WriteOwnership.Read().ThisTerminalOriginates);
        if (destination is NavigationDestination.Sales)
        {
            var till = CurrentSalesScreen();
            if (till is not null)
            {
                // The till lands without passing ComposeDestination, so the approval surfaces of the
                // pages left behind are dropped here, as that does, and approvals open on the till.
                cashScreen = null;
                stockApprovals = null;
                return till;
            }
        }

        // When sales was chosen but refused, or the shell is sales-only, the profile is shown
        // because every account can reach it.
        return destination is not NavigationDestination.Sales && shell?.IsSalesOnly != true
            ? ComposeDestination(destination)
            : ComposeProfileScreen();
    }

    /// <summary>
    /// The sales screen: the cart, its rounding and stock advice, the shortcut router and the
    /// handlers the screen's commands are routed through. Null when the user may not enter sales.
    /// </summary>
    public TalroVia.Presentation.Sales.SalesView? ComposeLandingScreen()
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (!MayEnterSales())
        {
            return null;
        }

        var scope = new SettingScopeContext(BranchUid, RegisterUid, Permissions.UserUid);
        var roundOff = DocumentRoundOffSettings.Resolve(
            Settings.Effective<bool>(SettingsCatalog.RoundOffEnabled, ref scope).Value,
            Settings.Effective<string>(SettingsCatalog.DocumentRoundOffStep, ref scope).Value,
            Settings.Effective<string>(SettingsCatalog.DocumentRoundOffDirection, ref scope).Value,
            Settings.Effective<long>(SettingsCatalog.DocumentRoundOffMaximumScaledUnits, ref scope).Value,
            BaseCurrency);
        // Unrecognised or inert round-off is reported once per key rather than on every
        // composition, and totals stay exact.
        if (!roundOff.IsRecognised || roundOff.IsInert)
        {
            Faults.ReportOnce(
                new InvalidOperationException("The document round-off setting is switched on but is not understood or has no step, so totals are left exact."),
                "ApplicationHost.DocumentRoundOffNotApplying");
        }

        var cart = new SalesCart(
            BaseCurrency,
            InterfaceLanguages.Text(StringKeys.SalesCustomerWalkin),
            RememberStockAdvisor(new StockOnHandCartAdvisor(StockOnHand, BatchPositions, SellableLocationOrNone)),
            default(RoundingMode),
            roundOff.Policy,
            NegativeStockPolicyNow);
        cart.UsePackLevels(new StoreCartPackCatalogue(Products, Units, PackLevels));
        ProductEntry.SearchGroup = () => cart.CustomerGroup;

        // Compared by reference after the cart is restored: a different failure object means
        // RestoreCart hit a durability failure during this composition, and the screen reports it
        // only once the screen exists.
        var durabilityFailureBefore = LastCartDurabilityFailure;
        var movedDevices = RestoreCart(cart);
        ComposeCustomerDisplay(cart, scope);
        CartLines.Attach(cart);
        RestoreMovedDevices(movedDevices);
        ResumeRestoredLots(restoredLotNotices, restoredLotChoices);

        // Shortcuts are adopted with the overlay for Guid.Empty, not for the signed-in user.
        keyboard.Adopt(ShortcutOverlay.EffectiveFor(Guid.Empty, ShortcutOverrides.All()));
        var router = new ShortcutRouter(new AuditingShortcutAttemptRecorder(Audit, BranchUid, RegisterUid), keyboard);
        router.AdoptPaymentMethods(PaymentMethods.List());
        salesRouter = router;
        RefreshScanInput();
        salesFormatter = FormatterNow();

        var screen = new SalesViewModel(
            InterfaceLanguages,
            salesFormatter,
            Permissions,
            router,
            cart,
            ProductEntry,
            action =>
            {
                // Runs inline when already on the UI thread and posts otherwise, so a call from
                // the UI thread takes effect before it returns rather than one dispatcher turn
                // later.
                if (Dispatcher.UIThread.CheckAccess())
                {
                    action();
                    return;
                }

                Dispatcher.UIThread.Post(action);
            },
            RoutedSalesCommands,
            SalesEntryTiming.Shipped,
            ScanSounds,
            approvals,
            CounterCustomerEntry(cart),
            new CounterCatalogEntry(Permissions, Catalog, Units, ProductSearch),
            () => TalroVia.Domain.Inventory.ExpiryOverrideReasons.Parse(Settings.Effective<string>(SettingsCatalog.ExpiryOverrideReasons, ref scope).Value),
            SearchRebuild,
            SellingUnitOf,
            scanInput,
            Diagnostics);
        // The undo recorder is wired after the screen exists, since it is the screen's method;
        // cart changes before this line record no undo.
        cart.UndoRecorder = screen.RecordUndoable;
        ComposeTradeInModal(screen);
        ComposeSalespersonChooser(screen, cart);
        screen.ConfigureFindProduct(
            new ProductDetailsPanelViewModel(
                InterfaceLanguages,
                salesFormatter,
                ProductDetails,
                () => Permissions.UserUid.HasValue ? Permissions.BeginActionAs() : null,
                PicturesDrawn)
            {
                ShowsStock = false,
            },
            () => searchCatalogueHost.FindFilters.Values,
            searchCatalogueHost);
        screen.ConfigureOtherItem(new OtherItemEntry(
            CustomItems,
            new CounterCatalogEntry(Permissions, Catalog, Units, ProductSearch),
            Permissions,
            OtherItemsAreOffered,
            new BranchRoleSource(token => BranchRole.CurrentAsync(token))));

        // One token is shared by the cart-change handler, both discount operations and the
        // editors, tying approval grants to this cart.
        var cartToken = ApprovalGrants.NewCartToken();
        // A finalised or emptied cart drops the approvals granted to it.
        cart.Changed += (_, _) =>
        {
            if (cart.IsFinalised || cart.Lines.Count == 0)
            {
                approvalGrants.DropCart(cartToken);
            }
        };
        var lineEditors = new CartLineEditors(
            new AdjustCartQuantityOperation(cart, Audit, BranchUid, RegisterUid),
            new RemoveCartLineOperation(cart, Audit, BranchUid, RegisterUid),
            new OverrideLinePriceOperation(cart, Audit, BranchUid, RegisterUid, PriceChangeAllowedFor),
            new DiscountLineOperation(cart, Audit, BranchUid, RegisterUid, approvalGrants, cartToken),
            new DiscountInvoiceOperation(cart, Audit, BranchUid, RegisterUid, approvalGrants, cartToken),
            cartToken);
        // Commands are routed only after the line editors exist, since every editing command needs
        // them.
        screen.CommandRequested += (_, request) => Route(screen, cart, lineEditors, request);
        screen.CompletionDocuments = completionDocuments;
        screen.CanReachDestination = destination => ComposeShell().CanNavigateTo(destination);
        screen.OpenDeviceRoute = serialUid => RouteToStockPage(StockIntent.Serial(serialUid));
        screen.OpenDistributeRoute = productUid => RouteToProductsPage(ProductsIntent.DistributeStock(productUid));
        screen.OpenProductRoute = productUid => RouteToProductsPage(ProductsIntent.Product(productUid));
        screen.ToastRaised += (_, toast) => ForwardSalesStatus(toast);
        GuardSalesScreen(screen);
        StartInactivityWatch(screen);

        // The previous handler is unhooked before a new one is made, so a recomposed sales screen
        // does not leave an older screen still answering print-failure changes.
        if (printFailureNotifier is not null)
        {
            PrintFailures.Changed -= printFailureNotifier;
        }

        printFailureNotifier = (_, _) => ShowPrintFailures(screen);
        PrintFailures.Changed += printFailureNotifier;
        // Called once straight away so print failures already recorded show on the new screen, not
        // only ones raised after it is composed.
        printFailureNotifier(this, EventArgs.Empty);

        // Registerless terminals count held baskets under the store's NoRegister key, the same key
        // RecallBasket lists under.
        screen.RefreshHeldCount(HeldOrderStore.Count(RegisterUid ?? SqliteCartStateStore.NoRegister));
        salesScreen = screen;
        salesCart = cart;
        salesLineEditors = lineEditors;

        // Telemetry is queued only when a schedule was actually started; a missing telemetry
        // client or no schedule skips both events.
        var telemetrySchedule = CloudTelemetry?.StartAfterSalesReady(Scheduler);
        if (telemetrySchedule is not null)
        {
            schedules.Add(telemetrySchedule);
            CloudTelemetry!.TryQueueApplicationStarted();
            // Malformed, bad-signature and corrupted licences all report as invalid; any other
            // failure except a missing licence (awaiting activation) reports as rejected.
            CloudTelemetry.TryQueueLicenceState(LicenceState.Accepted
                ? "persisted"
                : LicenceState.Failure switch
                {
                    LicenceLifecycleFailure.MalformedToken
                        or LicenceLifecycleFailure.InvalidSignature
                        or LicenceLifecycleFailure.CorruptedLocalLicence => "invalid",
                    LicenceLifecycleFailure.MissingLocalLicence => "awaiting_activation",
                    _ => "rejected",
                });
        }

        if (!ReferenceEquals(LastCartDurabilityFailure, durabilityFailureBefore))
        {
            screen.ReportCartDurabilityFailure();
        }

        // Counter prompts for a pending batch are posted rather than shown now, so they open after
        // the composed screen has been handed back.
        if (ProductEntry.PendingBatch is not null)
        {
            Dispatcher.UIThread.Post(screen.ShowCounterPrompts);
        }

        return new TalroVia.Presentation.Sales.SalesView(screen);
    }

    /// <summary>Carry out a command the sales screen asked for.</summary>
    private void Route(SalesViewModel screen, SalesCart cart, CartLineEditors lineEditors, SalesCommandRequestedEventArgs request)
    {
        switch (request.Command)
        {
            case SalesCommand.OpenPayment:
                request.Handled = true;
                request.Work = OpenPaymentAsync(screen, cart, lineEditors, request.PaymentMethodUid);
                return;
            case SalesCommand.IncreaseQuantity:
                request.Handled = true;
                request.Work = AdjustSelectedLineAsync(screen, cart, lineEditors, decimal.One);
                return;
            case SalesCommand.DecreaseQuantity:
                request.Handled = true;
                request.Work = AdjustSelectedLineAsync(screen, cart, lineEditors, decimal.MinusOne);
                return;
            case SalesCommand.ChangePrice:
                request.Handled = true;
                OpenPricePrompt(screen, cart, lineEditors);
                return;
            case SalesCommand.ChangeQuantity:
                request.Handled = true;
                OpenLineQuantityPrompt(screen, cart, lineEditors);
                return;
            case SalesCommand.OtherItem:
                request.Handled = true;
                request.Work = screen.OpenOtherItemAsync();
                return;
            case SalesCommand.FindProduct:
                // FindProduct is the one command whose handled flag comes from the screen: when it
                // declines, the request is left unhandled.
                request.Handled = screen.RequestFindProduct();
                return;
            case SalesCommand.ApplyDiscount:
                request.Handled = true;
                OpenDiscountPrompt(screen, cart, lineEditors);
                return;
            case SalesCommand.ApplyInvoiceDiscount:
                request.Handled = true;
                OpenInvoiceDiscountPrompt(screen, cart, lineEditors);
                return;
            case SalesCommand.DeleteSelectedLine:
            {
                request.Handled = true;
                var line = SelectedLine(cart);
                // With no selected line, removal falls back to dropping the newest refused row,
                // and the confirmation is skipped.
                if (line is null)
                {
                    screen.RemoveNewestRefusedRowWhenCartIsEmpty();
                    return;
                }

                screen.Confirm.Ask(ConfirmableAction.RemoveLine, line.ProductName, async () =>
                {
                    screen.Confirm.Close();
                    await RemoveSelectedLineAsync(screen, cart, lineEditors);
                }, null);
                return;
            }
            case SalesCommand.ReprintLastReceipt:
                request.Handled = true;
                request.Work = ReprintLastAsync(screen);
                return;
            case SalesCommand.PrintUnpaidBill:
                request.Handled = true;
                ShowUnpaidBill(screen, BuildUnpaidBill(cart), cart.CustomerUid, false, false);
                return;
            case SalesCommand.ToggleNavigation:
                request.Handled = true;
                ComposeShell().ToggleNavigation();
                return;
            case SalesCommand.LockOrSwitchUser:
            case SalesCommand.LockTerminal:
                request.Handled = true;
                request.Work = LockTerminalAsync();
                return;
            case SalesCommand.OpenCashDrawer:
                request.Handled = true;
                screen.OpenDrawerPrompt(reason => OpenDrawerAsync(screen, reason));
                return;
            case SalesCommand.SelectCustomer:
            {
                request.Handled = true;
                var payment = screen.Payment;
                // The customer is left alone once an open payment says it may not be changed; with
                // no payment open the picker always opens.
                if (payment is not null && !payment.CustomerSelectable)
                {
                    return;
                }

                OpenCounterCustomerPicker(screen, null);
                return;
            }
            case SalesCommand.ClearSale:
                request.Handled = true;
                GuardedActions(screen).Perform(GuardedSalesAction.ClearEntireSale, screen.ItemCountText, () =>
                {
                    screen.ClearCartConfirmed();
                    screen.Confirm.Close();
                    return Task.CompletedTask;
                });
                return;
            case SalesCommand.HoldSale:
            {
                request.Handled = true;
                if (HoldRefusedForTradeIn(screen))
                {
                    return;
                }

                // An empty cart is held at once under an empty name with no confirmation; the name
                // prompt and unpaid-bill offer are only for a cart with items.
                if (cart.IsEmpty)
                {
                    request.Work = ParkCartAsync(cart, screen, string.Empty, false);
                    return;
                }

                Func<Task>? offerUnpaidBill = null;
                OfferUnpaidBillOnHold(screen, cart, ref offerUnpaidBill);
                screen.Confirm.Ask(ConfirmableAction.HoldSale, screen.ItemCountText, async () =>
                {
                    // The hold name is read before Close, while the prompt is still open; a
                    // missing prompt holds under an empty name.
                    var holdName = screen.Confirm.Prompt?.Name ?? string.Empty;
                    screen.Confirm.Close();
                    await ParkCartAsync(cart, screen, holdName, false).ConfigureAwait(true);
                }, offerUnpaidBill);
                // The suggested name is one past the current held count, for example a third
                // basket when two are already held.
                screen.Confirm.Prompt?.SetHoldNameDefault(screen.HeldCount + 1);
                return;
            }
            case SalesCommand.ChooseSalesperson:
                request.Handled = true;
                // The salesperson cannot be changed while payment, completion or a return is open.
                if (screen.IsPaymentOpen || screen.IsCompletionOpen || screen.IsReturnFlowOpen)
                {
                    return;
                }

                screen.OpenSalespersonChooser();
                return;
            case SalesCommand.ResumeHeldSale:
                request.Handled = true;
                screen.OpenHeldOrders(
                    () => HeldOrderStore.List(RegisterUid ?? SqliteCartStateStore.NoRegister, int.MaxValue),
                    uid => ResumeHeldOrderAsync(cart, screen, uid),
                    (uid, reason) => DiscardHeldOrderAsync(screen, uid, reason),
                    () =>
                    {
                        if (!screen.IsHeldListEmpty)
                        {
                            screen.Confirm.Ask(ConfirmableAction.ClearAllHeldOrders, screen.RecallCountText, async () =>
                            {
                                screen.Confirm.Close();
                                await ClearAllHeldBasketsAsync(screen).ConfigureAwait(true);
                            }, null);
                        }

                        return Task.CompletedTask;
                    });
                return;
            case SalesCommand.StartReturn:
                request.Handled = true;
                OpenReturnFlow(screen, cart, lineEditors);
                // A return that opens with no pending work reports an already completed task, so
                // request.Work is never null here.
                request.Work = screen.ReturnFlow?.PendingWork ?? Task.CompletedTask;
                return;
            case SalesCommand.ReturnWithoutReceipt:
                request.Handled = true;
                OpenNoReceiptFlow(screen, cart, lineEditors);
                request.Work = screen.ReturnFlow?.PendingWork ?? Task.CompletedTask;
                return;
            case SalesCommand.OpenDashboard:
                request.Handled = true;
                NavigateFromSales(screen, NavigationDestination.Orders);
                return;
            case SalesCommand.OpenCashManagement:
                request.Handled = true;
                NavigateFromSales(screen, NavigationDestination.CashManagement);
                return;
            case SalesCommand.OpenCustomers:
                request.Handled = true;
                NavigateFromSales(screen, NavigationDestination.Customers);
                return;
            case SalesCommand.OpenInventory:
                request.Handled = true;
                NavigateFromSales(screen, NavigationDestination.Inventory);
                return;
            case SalesCommand.OpenReports:
                request.Handled = true;
                NavigateFromSales(screen, NavigationDestination.Reports);
                return;
            case SalesCommand.OpenSettings:
                request.Handled = true;
                NavigateFromSales(screen, NavigationDestination.Settings);
                return;
            case SalesCommand.OpenSuppliers:
                request.Handled = true;
                NavigateFromSales(screen, NavigationDestination.Suppliers);
                return;
            case SalesCommand.OpenAccounting:
                request.Handled = true;
                NavigateFromSales(screen, NavigationDestination.Money);
                return;
        }
    }

    /// <summary>The unit a cart line is sold in, by its code; null for a code the catalogue does not hold.</summary>
    private SellingUnit? SellingUnitOf(string code) => Units.Find(code) is { } unit
        ? new SellingUnit(unit.Class, unit.Abbreviation) { Name = unit.Name }
        : null;

    /// <summary>Shows on the sales screen the print queue's last drain failure and the newest failed print, on the
    /// UI thread.</summary>
    private void ShowPrintFailures(SalesViewModel screen)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => ShowPrintFailures(screen));
            return;
        }

        if (PrintFailures.LastDrainFailure is { } fault)
        {
            screen.ShowPrintQueueFault(fault.Reason);
        }

        var recent = PrintFailures.Recent();
        if (recent.Count > 0)
        {
            var newest = recent[^1];
            screen.ShowPrintFailure(newest.BusinessNumber, newest.Reason);
        }
    }

    /// <summary>Leave the sales screen for another destination, unless a payment or completion is open.</summary>
    private void NavigateFromSales(SalesViewModel screen, NavigationDestination destination)
    {
        // Navigation is refused while a payment or completion is open, so a tender in progress is
        // never left behind; an open return flow does not block it.
        if (screen.IsPaymentOpen || screen.IsCompletionOpen)
        {
            return;
        }

        // A sales-only shell refuses every other destination; the refusal is said, as the till's
        // other locked keys say theirs.
        if (!ComposeShell().NavigateTo(destination) && ComposeShell().IsSalesOnly)
            AnnounceLockedDestination();
    }
}
