/*
 * Places the customer display relative to the cashier's sales window, plays a timed sample of the
 * customer display, and reports the display's standing for the status strip. It also lazily builds
 * the customer-group and group-pricing operations and supplies pieces of the money statements.
 * Placement review runs when screens change or, after a settle delay, when the main window moves.
 * Two flags, customerDisplaySnapped and customerDisplaySnapGaveUp, limit automatic moves. After
 * the host moves the sales window once, a later move-driven review that still wants a move gives
 * up rather than fighting the cashier.
 */
using Avalonia;
using Avalonia.Controls;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Threading;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Lan;
using TalroVia.Adapters.Updates;
using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;
using TalroVia.Application.CustomerDisplay;
using TalroVia.Application.Customers;
using TalroVia.Application.Finance;
using TalroVia.Application.Interchange;
using TalroVia.Application.Interchange.BulkEdit;
using TalroVia.Application.Inventory;
using TalroVia.Application.Payments;
using TalroVia.Sync;
using TalroVia.Application.Licensing;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Application.Tax;
using TalroVia.Core.Capabilities;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Identity;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Persistence;
using TalroVia.Persistence.Backup;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation;
using TalroVia.Presentation.CustomerDisplay;
using TalroVia.Presentation.Features.CustomerGroups;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
   void ShowCustomerDisplayTest(string monitorId, Func<CustomerDisplayOptions> options, string idleMessage, ReadOnlyMemory<byte> logo)
   {
      // With no main window or no screens to place on, the sample is skipped silently rather than
      // failing.
      if (MainWindow() is not { } owner || owner.Screens.All is not { Count: > 0 } all)
         return;
      var language = customerDisplayLanguage ?? throw new InvalidOperationException("The customer display's language resolver is built at construction.");
      // The configured monitor id is resolved against the current screens, using each screen's
      // model name as a second way to match.
      var target = CustomerDisplayMonitors.Resolve(all, monitorId, 0, screen => MonitorModelOf(screen));
      // Every sample label is looked up in the interface language, so the test shows the words the
      // customer would actually read.
      var words = new CustomerDisplaySampleWords([..SetupDisplayStringKeys.SampleProducts.Select(key => InterfaceLanguages.Text(key))],
         InterfaceLanguages.Text(SetupDisplayStringKeys.SampleCustomer),
         InterfaceLanguages.Text(SetupDisplayStringKeys.SampleCash),
         InterfaceLanguages.Text(SetupDisplayStringKeys.SampleWallet),
         InterfaceLanguages.Text(SetupDisplayStringKeys.SampleSaleNumber));
      // The open display's profile identity is preferred, and the stored business profile is read
      // only when no display profile exists.
      string shop = PrintedBusinessNameOf(customerDisplayProfile?.Identity ?? BusinessProfiles.Read());
      var steps = new[] { CustomerDisplayFrameKind.Idle, CustomerDisplayFrameKind.Cart, CustomerDisplayFrameKind.Tender, CustomerDisplayFrameKind.Completed };
      // The source starts on the idle frame so the window has content the moment it is shown.
      FixedCustomerDisplayFrameSource source = new(FrameFor(steps[0]));
      var model = new CustomerDisplayViewModel(source, options, FormatterNow, language, ProductImages);
      var window = new CustomerDisplayWindow(model);
      model.SetLogo(logo);
      window.ShowOnScreen(target.Bounds, target.Scaling);
      // The timer advances one frame per tick. Ticks 1–3 show Cart, Tender and Completed, and on
      // tick 4 step becomes 4, which is not below 4, so the timer stops and the window closes. The
      // whole test lasts four TestScreenStep intervals.
      int step = 0;
      DispatcherTimer timer = new() { Interval = TestScreenStep };
      timer.Tick += (_, _) =>
      {
        if (++step < steps.Length)
         {
            source.Show(FrameFor(steps[step]));
            return;
         }
         timer.Stop();
         window.Close();
      };
      timer.Start();

      // Each frame is built when it is shown, with the clock read at that moment, and it reuses
      // the shop name, idle message and sample words captured above.
      CustomerDisplayFrame FrameFor(CustomerDisplayFrameKind kind)
         => CustomerDisplaySampleSale.Build(kind, BaseCurrency, shop, idleMessage, words, Clock.Effective);
   }

   /// <summary>
   /// fromPositionChange is true only when called from the debounced main-window move. Every other
   /// caller resets the snap flags and starts a fresh cycle.
   /// </summary>
   void ReviewCustomerDisplayPlacement(bool fromPositionChange)
   {
      try
      {
         if (MainWindow() is not { } owner)
         {
            // Without a main window there is nothing to compare against, so any earlier
            // main-display warning is cleared.
            SetCustomerDisplayOnMainDisplay(false);
            return;
         }
         var platformScreens = owner.Screens;
         // Subscribes to screen and move events, rewiring only when the main window instance has
         // changed.
         WatchCustomerDisplayPlacement(owner, platformScreens);
         if (!fromPositionChange)
         {
            customerDisplaySnapped = false;
            customerDisplaySnapGaveUp = false;
         }
         var screens = platformScreens.All;
         var monitors = screens.Select(ScreenFacts.Of).ToList();
         var window = customerDisplayWindow;
         // The customer-facing screen counts as enabled only when a display window exists, a scope
         // is known, and the enabled setting is on for that scope.
         bool customerFacingScreenEnabled = window is not null && customerDisplayScope is { } scope && Settings.Effective(SettingsCatalog.CustomerDisplayEnabled, scope).Value;
         Avalonia.Platform.Screen? customerFacingScreen = customerFacingScreenEnabled ? window!.Screens.ScreenFromWindow(window) : null;
         var customerFacingFacts = customerFacingScreen is null ? null : ScreenFacts.Of(customerFacingScreen);
         SetCustomerDisplayOnMainDisplay(CustomerDisplayPlacement.WarnsOfMainDisplay(customerFacingScreenEnabled, monitors, customerFacingFacts));
         var currentScreen = platformScreens.ScreenFromWindow(owner);
         // The monitor preferred in settings is looked up only while the display is enabled.
         // Otherwise no preference takes part in choosing a target.
         var preferred = customerFacingScreenEnabled && customerDisplayScope is { } preferredScopeContext
            ? CustomerDisplayMonitors.Find(screens, Settings.Effective(SettingsCatalog.SalesDisplayMonitorId, preferredScopeContext).Value, MonitorModelOf)
            : null;
         var target = CustomerDisplayPlacement.SnapTarget(customerFacingScreenEnabled, monitors, customerFacingFacts, currentScreen is null ? null : ScreenFacts.Of(currentScreen), preferred is null ? null : ScreenFacts.Of(preferred));
         // When no move is needed, both flags reset so that a later conflict can snap again.
         if (target is null)
         {
            customerDisplaySnapped = false;
            customerDisplaySnapGaveUp = false;
            return;
         }
         // Once a cycle has given up, further move-driven reviews do nothing until a non-move
         // review or a null target resets the flags.
         if (customerDisplaySnapGaveUp)
            return;
         // Snapped already being true here means the cashier's window still needs moving after the
         // host's own move. The review gives up instead of moving again.
         if (customerDisplaySnapped)
         {
            customerDisplaySnapGaveUp = true;
            return;
         }
         // The target is matched back to a live screen by bounds. If that screen has since
         // vanished, nothing moves and the flags stay as they are.
         if (screens.FirstOrDefault(screen => screen.Bounds == target.Bounds) is not { } targetScreen)
            return;
         // The flag is set before the move, so the review triggered by the resulting
         // PositionChanged sees that a snap already happened.
         customerDisplaySnapped = true;
         MoveSalesWindowTo(owner, targetScreen);
         shell?.PostNotice(new StatusAlert(InterfaceLanguages.Text(StatusChipStringKeys.CustomerDisplayCashierMoved), StatusAlertSeverity.Information));
      }
      catch (Exception failure)
      {
         // Failures are reported once under a fixed key instead of escaping the event handlers
         // that call this method.
         Faults.ReportOnce(failure, nameof(ApplicationHost) + '.' + nameof(CustomerDisplayPlacement));
      }
   }

   void SetCustomerDisplayOnMainDisplay(bool onMainDisplay)
   {
      // The previous value returned by the exchange decides whether to refresh. Going from 0 to 1
      // refreshes the status strip, while 1 to 1 does not.
      int flag = onMainDisplay ? 1 : 0;
      if (Interlocked.Exchange(ref customerDisplayOnMainDisplay, flag) != flag)
         RefreshStatusStripAsync();
   }

   void WatchCustomerDisplayPlacement(Avalonia.Controls.Window main, Avalonia.Controls.Screens platformScreens)
   {
      // Repeated reviews for the same main window add no duplicate handlers.
      if (ReferenceEquals(main, customerDisplayWatchedMain))
         return;
      // Handlers on any earlier window and screens are detached before the new ones are attached.
      UnwatchCustomerDisplayPlacement();
      customerDisplayWatchedMain = main;
      customerDisplayWatchedScreens = platformScreens;
      platformScreens.Changed += OnScreensChangedForCustomerDisplay;
      main.PositionChanged += OnMainWindowMovedForCustomerDisplay;
   }

   void UnwatchCustomerDisplayPlacement()
   {
      if (customerDisplayWatchedScreens is { } platformScreens)
         platformScreens.Changed -= OnScreensChangedForCustomerDisplay;
      if (customerDisplayWatchedMain is { } main)
         main.PositionChanged -= OnMainWindowMovedForCustomerDisplay;
      // Stopping the move timer keeps a pending debounced review from running after the watch
      // ends. The timer object itself is kept for reuse.
      customerDisplayMoveTimer?.Stop();
      customerDisplayWatchedScreens = null;
      customerDisplayWatchedMain = null;
   }

   /// <summary>
   /// The work is posted to the UI thread. A weakly held setup tab, if still alive, refreshes its
   /// monitor list before placement is reviewed as a fresh, non-move cycle.
   /// </summary>
   void OnScreensChangedForCustomerDisplay(object? sender, EventArgs e) => Dispatcher.UIThread.Post(
      () =>
      {
         if (customerDisplayTab is not null && customerDisplayTab.TryGetTarget(out var tab))
            tab.RefreshMonitors();
         ReviewCustomerDisplayPlacement(false);
      });

   /// <summary>
   /// Debounces window moves by restarting the timer on each PositionChanged. The review runs once
   /// CustomerDisplayMoveSettles passes with no further movement. Moves are ignored while no
   /// customer display window exists.
   /// </summary>
   void OnMainWindowMovedForCustomerDisplay(object? sender, PixelPointEventArgs e)
   {
      if (customerDisplayWindow is null)
         return;
      // The timer is created lazily once and reused. Its tick stops it, so each settle produces a
      // single review.
      if (customerDisplayMoveTimer is null)
      {
         DispatcherTimer timer = new() { Interval = CustomerDisplayMoveSettles };
         timer.Tick += (_, _) =>
         {
            timer.Stop();
            ReviewCustomerDisplayPlacement(true);
         };
         customerDisplayMoveTimer = timer;
      }
      customerDisplayMoveTimer.Stop();
      customerDisplayMoveTimer.Start();
   }

   /// <summary>
   /// The checks run in precedence order: Off, NoScreen, Unreachable, OnMainDisplay, then On. For
   /// example, with the panel and greeter both on, a window present and the pole unreachable, the
   /// result is Unreachable even when the display also sits on the main screen.
   /// </summary>
   CustomerDisplayStanding CustomerDisplayStandingNow()
   {
      // The scope uses the current branch and register with no third level.
      var scope = new SettingScopeContext(BranchUid, RegisterUid, null);
      bool panel = Settings.Effective(SettingsCatalog.CustomerDisplayEnabled, scope).Value;
      bool greeter = Settings.Effective(SettingsCatalog.CustomerDisplayCharacterEnabled, scope).Value;
      if (!panel && !greeter)
         return CustomerDisplayStanding.Off;
      // The flags are read with Volatile because they are written through Interlocked or from
      // other call paths.
      if (panel && customerDisplayCart is not null && Volatile.Read(in customerDisplayWindow) is null)
         return CustomerDisplayStanding.NoScreen;
      if (greeter && Volatile.Read(in customerDisplayPoleUnreachable) == 1)
         return CustomerDisplayStanding.Unreachable;
      if (panel && Volatile.Read(in customerDisplayOnMainDisplay) == 1)
         return CustomerDisplayStanding.OnMainDisplay;
      return CustomerDisplayStanding.On;
   }
   /// <summary>
   /// The store and the operations below are created on first access and cached in their backing
   /// fields.
   /// </summary>
   internal ICustomerGroupMemberStore CustomerGroupMembers => customerGroupMembers ??= new SqliteCustomerGroupMemberStore(writer, BaseCurrency);

   /// <summary>
   /// RegisterUid is passed as a delegate so each operation reads the current register on every
   /// use, while BranchUid is fixed when the operation is built.
   /// </summary>
   ViewCustomerGroupsOperation ViewCustomerGroups => viewCustomerGroups ??= new(CustomerGroups, CustomerGroupMembers, Audit, BranchUid, () => RegisterUid);

   ViewGroupMembersOperation ViewGroupMembers => viewGroupMembers ??= new(CustomerGroups, CustomerGroupMembers, Audit, BranchUid, () => RegisterUid);

   ViewCustomerMembershipOperation ViewCustomerMembership => viewCustomerMembership ??= new(Customers, CustomerLedger, Audit, BranchUid, () => RegisterUid);

   ChangeCustomerGroupOperation ChangeCustomerGroup => changeCustomerGroup ??= new(Customers, CustomerGroups, Audit, BranchUid, () => RegisterUid, new BranchRoleSource(token => BranchRole.CurrentAsync(token)));

   ViewGroupCandidatesOperation ViewGroupCandidates => viewGroupCandidates ??= new(CustomerGroups, CustomerGroupMembers, Audit, BranchUid, () => RegisterUid);

   AddCustomersToGroupOperation AddCustomersToGroup => addCustomersToGroup ??= new(CustomerGroups, CustomerGroupMembers, Audit, BranchUid, () => RegisterUid, new BranchRoleSource(token => BranchRole.CurrentAsync(token)));

   /// <summary>
   /// Each call builds a new view model. The action factory returns null when no user is signed in.
   /// </summary>
   internal ChangeGroupViewModel CreateChangeGroup() => new(ViewCustomerGroups, ViewCustomerMembership, ChangeCustomerGroup, InterfaceLanguages, FormatterNow(), Notifier, () => Permissions.UserUid is null ? null : Permissions.BeginActionAs(), WriteOwnership);

   internal IGroupPriceStore GroupPriceStore => groupPriceStore ??= new SqliteGroupPriceStore(writer, clock, clockConfidence, DeviceOrdinal, Ids, BaseCurrency, searchCatalogueHost);

   public IGroupPricing GroupPrices => GroupPricingService;

   GroupPricing GroupPricingService => groupPricing ??= ComposeGroupPricing();

   /// <summary>
   /// All pricing operations share one store and half-even rounding. Setting and viewing prices are
   /// also given the tax-rate lookup, so prices can be shown with tax taken into account.
   /// </summary>
   GroupPricing ComposeGroupPricing()
   {
      var set = new SetGroupPricesOperation(GroupPriceStore, CustomerGroups, Audit, BranchUid, () => RegisterUid, new BranchRoleSource(token => BranchRole.CurrentAsync(token)));
      set.UseTaxRates(TaxRatesFor);
      var view = new ViewGroupPricesOperation(GroupPriceStore, CustomerGroups, RoundingMode.HalfEven, Audit, BranchUid, () => RegisterUid);
      view.UseTaxRates(TaxRatesFor);
      return new GroupPricing(GroupPriceStore, RoundingMode.HalfEven, set, new ClearGroupPriceOperation(GroupPriceStore, CustomerGroups, Audit, BranchUid, () => RegisterUid, new BranchRoleSource(token => BranchRole.CurrentAsync(token))), new ViewGroupPriceSummariesOperation(GroupPriceStore, CustomerGroups, CustomerGroupMembers, RoundingMode.HalfEven, Audit, BranchUid, () => RegisterUid), view);
   }

   public RecordExpenseOperation RecordExpense { get; private set; } = null!;

   public StatementOperations Statements { get; private set; } = null!;

   void AddOwedPageTabs(List<OwedPageTab> tabs)
   {
      // One model backs the tab's count, view, offer check and loading. The view is created only
      // when the tab's factory is invoked.
      var model = new StoreCreditOwedTabViewModel(new StoreCreditOwedTabServices(ViewStoreCreditOwed, Permissions, Permissions,
      () => RefundPolicySource.Current.AllowStoreCredit, instant => BusinessCalendar().DayOf(instant), InterfaceLanguages, FormatterNow()));
      tabs.Add(new OwedPageTab("store_credit", MoneyStoreCreditStringKeys.TabTitle,
      () => model.Count,
      () => new StoreCreditOwedTabView { DataContext = model },
      () => model.IsOffered,
      model.LoadAsync));
   }

   void AddStaffOwedTab(List<OwedPageTab> tabs)
   {
      var model = new StaffOwedTabViewModel(new StaffOwedTabServices(ViewStaffOwed, Permissions, Permissions,
         InterfaceLanguages, FormatterNow()));
      tabs.Add(new OwedPageTab("staff_pay", StaffMoneyStringKeys.OwedTab,
      () => model.Count,
      () => new StaffOwedTabView { DataContext = model },
      () => model.IsOffered,
      model.LoadAsync));
   }

   /// <summary>
   /// Hands the store-credit reader to the statements through the ref parameter, replacing whatever
   /// reader it held.
   /// </summary>
   void ProvideStoreCreditToStatements(ref Func<UserActor, CancellationToken, Task<StoreCreditOwedFigures?>> reader) => reader = ReadStoreCreditOwedFiguresAsync;

   /// <summary>
   /// Replaces the surface factory with one that opens salaries and wages.
   /// </summary>
   void ProvideStatementSurfaces(ref MoneyStatementsSurfaceFactory factory) => factory = new(OpenSalariesAndWages);

   /// <summary>
   /// A recorded failure yields a single not-run tie. No report yields an empty list. A clean
   /// report yields one passing tie with the documents count, and any other report yields one
   /// failing tie per descriptive sentence.
   /// </summary>
   List<MoneyStatementTie> ReadBooksCheckTies()
   {
      var ties = new List<MoneyStatementTie>();
      if (booksCheck.LastFailure is not null)
      {
         ties.Add(new MoneyStatementTie(InterfaceLanguages.Text(BooksCheckStringKeys.NotRun), false));
         return ties;
      }
      var report = booksCheck.Latest;
      if (report is null)
         return ties;
      var figure = FormatterNow();
      // The partial wording is used when the report did not compare inventory.
      if (report.IsClean)
         ties.Add(new MoneyStatementTie(InterfaceLanguages.Text(report.InventoryCompared ? BooksCheckStringKeys.Clean : BooksCheckStringKeys.CleanPartial, new Dictionary<string, string> { ["documents"] = figure.Count(report.Examined.Documents) }), true));
      else
         foreach (var sentence in BooksCheckSentences.Describe(report, InterfaceLanguages, figure, BaseCurrency))
            ties.Add(new MoneyStatementTie(sentence, false));
      return ties;
   }

   /// <summary>
   /// Each figure stays null when its guarded call was not executed. The supplier total also stays
   /// null when the ageing result was truncated, so a partial sum is never shown.
   /// </summary>
   async Task<StatementTieReadings> ReadStatementTiesAsync(UserActor actor, CancellationToken cancellationToken)
   {
      Money? owedToYou = null;
      Money? owedByYou = null;
      Money? stock = null;
      var customers = await Khata.Receivables.InvokeAsync(actor, PartyKind.Customer, cancellationToken);
      if (customers.Verdict == GuardVerdict.Executed)
         owedToYou = customers.Result;
      var suppliers = await Procurement.Ageing.InvokeAsync(actor, AgeingQuery.AsOf(Clock.Effective, ImportFilterPage), cancellationToken);
      if (suppliers.Verdict == GuardVerdict.Executed && !suppliers.Result.Truncated)
         owedByYou = suppliers.Result.Total;
      var shopValue = await Inventory.ShopValue.InvokeAsync(actor, true, cancellationToken);
      if (shopValue.Verdict == GuardVerdict.Executed)
         stock = shopValue.Result;
      // The books check shown beside these figures counts the books as they are now, not as they were at launch.
      await Task.Run(() => booksCheck.Run(BooksCheckTrigger.OnDemand), cancellationToken);
      return new(owedToYou, owedByYou, stock);
   }

   /// <summary>
   /// The PRA card is offered only when the edition has the feature and the business type is
   /// restaurant.
   /// </summary>
   bool OffersPraCard() => EditionFeatures.Has(Feature.PraCard) && CurrentBusinessType() == BusinessType.Restaurant;

   /// <summary>
   /// The bulk-edit properties are declared non-null but hold null until assigned through their
   /// private setters.
   /// </summary>
   public SaveBulkEditOperation SaveBulkEdit { get; private set; } = null!;

   public UndoBulkEditOperation UndoBulkEdit { get; private set; } = null!;

   public IBulkEditHistory BulkEditHistory { get; private set; } = null!;
}
