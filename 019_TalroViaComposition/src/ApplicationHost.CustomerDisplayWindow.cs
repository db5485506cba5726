/*
 * Builds the customer statements screen and drives the customer-facing display from the effective
 * settings. For statements, ComposeCustomerStatements hands the view model a bundle of delegates
 * (customer search, balances, the first statement day, shop identity, export) that it calls later,
 * not values read up front. For the display, a setting change runs
 * OnCustomerDisplaySettingChanged, which places the sales window, builds the coordinator the first
 * time it is needed, opens, moves or closes the graphic window, and starts the character display's
 * send loop. Async profile and logo loads check a ticket or the current model before applying, so
 * a result that arrives late is dropped. Character frames are coalesced so that one send is in
 * flight at a time.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using TalroVia.Adapters.Cloud;
using TalroVia.Adapters.Hardware;
using TalroVia.Adapters.Hardware.CustomerDisplay;
using TalroVia.Adapters.Lan;
using TalroVia.Application.Catalog;
using TalroVia.Application.CustomerDisplay;
using TalroVia.Application.Customers;
using TalroVia.Application.Inventory;
using TalroVia.Application.Procurement;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Composition;
using TalroVia.Core;
using TalroVia.Core.Auditing;
using TalroVia.Core.Diagnostics;
using TalroVia.Core.Formatting;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Core.Sync;
using TalroVia.Core.Time;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Licensing;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Procurement;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;
using TalroVia.Domain.Tax;
using TalroVia.Persistence;
using TalroVia.Persistence.Customers;
using TalroVia.Persistence.Inventory;
using TalroVia.Persistence.Procurement;
using TalroVia.Persistence.Sales;
using TalroVia.Persistence.Security;
using TalroVia.Presentation;
using TalroVia.Presentation.CustomerDisplay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Reporting;
using TalroVia.Sync;
using Avalonia.Controls.Notifications;
using FluentIcons.Common;
using TalroVia.Adapters.Updates;

namespace TalroVia.Composition;

public sealed partial class ApplicationHost : IDisposable
{
    private global::TalroVia.Presentation.Views.CustomerStatementsView ComposeCustomerStatements()
    {
        // The register id is passed as a delegate, so each export reads the register current at
        // that moment rather than the one at composition.
        var export = new RecordStatementExportOperation(Audit, BranchUid, () => RegisterUid);
        var sources = new CustomerStatementSources(
            () => Permissions.BeginActionAs(),
            (actor, query, ct) => Khata.View.InvokeAsync(actor, query, ct),
            (actor, request, ct) => export.InvokeAsync(actor, request, ct),
            FindStatementCustomers,
            uid =>
            {
                // An unknown uid still yields a statement customer with empty name, identity and
                // address and no balance, so the view always gets an entry for the uid it asked
                // about.
                var customer = Customers.Find(uid);
                return customer is null
                    ? new StatementCustomer(uid, string.Empty, string.Empty, string.Empty, null)
                    : StatementCustomerOf(customer, Khata.Balances.BalanceOf(uid, PartyKind.Customer));
            },
            FirstStatementDay,
            BusinessCalendar,
            () => DateTimeOffset.UtcNow,
            StatementShopNow,
            BaseCurrency,
            new StatementOutput(Scheduler, () => MainWindow()),
            Notifier,
            WeekStartsOn);
        var viewModel = new CustomerStatementsViewModel(InterfaceLanguages, FormatterNow(), sources);
        // History is attached only when the shell can reach the customer list and history may be
        // offered; without it the view has no route back to a customer's page.
        if (ComposeShell().CanNavigateTo(NavigationDestination.CustomerList) && CanOfferCustomerHistory())
        {
            viewModel.AttachHistory(uid => RouteToCustomerPage(CustomerIntent.History(uid)));
        }
        // Takes the pending intent for this destination; only an OpenStatement intent preselects
        // the customer and period, and any other kind is ignored here.
        var intent = TakeCustomerIntent(NavigationDestination.CustomerStatements);
        if (intent is not null && intent.Kind == CustomerIntentKind.OpenStatement)
        {
            viewModel.RequestOpen(intent.Uid, intent.From, intent.To);
            // Started without awaiting, like the customer list below: the statement opens while the view is bound.
            viewModel.StartAsync();
        }
        // Loading runs whether or not an intent was present, so the view fills while it is being
        // bound.
        viewModel.LoadAsync();
        return new global::TalroVia.Presentation.Views.CustomerStatementsView(viewModel);
    }

    private IReadOnlyList<StatementCustomer> FindStatementCustomers(string term)
    {
        // Without the balance permission the search finds nothing, even by name, because every
        // entry carries a balance.
        if (!Permissions.Has(global::TalroVia.Application.Security.Permissions.CustomerViewBalance))
        {
            return [];
        }
        var found = new List<StatementCustomer>();
        if (string.IsNullOrWhiteSpace(term))
        {
            // A blank box is seeded with up to 20 of the largest open accounts, and name matches
            // are then added after them.
            found.AddRange(BiggestStatementAccounts(20));
        }
        foreach (var c in Customers.List(term.Trim(), false, 20))
        {
            // Walk-in customers and uids already seeded are skipped, and once 20 are held the rest
            // of the matches are passed over, so the result never exceeds 20.
            if (c.IsWalkIn || found.Any(x => x.Uid == c.Uid) || found.Count == 20)
            {
                continue;
            }
            found.Add(StatementCustomerOf(c, Khata.Balances.BalanceOf(c.Uid, PartyKind.Customer)));
        }
        // An account with a balance open leads; the rest keeps its order.
        var leading = new List<StatementCustomer>();
        // OrderBy is a stable sort, so within each group the search order is kept. For example [A
        // settled, B owing, C without a balance] becomes [B, A, C].
        leading.AddRange(found.OrderBy(customer => customer.Balance is { } balance && balance.Direction != TalroVia.Domain.Customers.BalanceDirection.Settled ? 0 : 1));
        return leading;
    }

    // The largest open balances - for the empty box, so a shop that never names a customer still
    // opens a statement of a real account.
    private List<StatementCustomer> BiggestStatementAccounts(int limit)
    {
        var found = new List<StatementCustomer>();
        // The same permission check is repeated here because this method can be reached with an
        // empty term independently of the search.
        if (!Permissions.Has(global::TalroVia.Application.Security.Permissions.CustomerViewBalance))
        {
            return found;
        }
        foreach (var (uid, balance) in Khata.Balances.OutstandingBalances(limit, PartyKind.Customer))
        {
            var c = Customers.Find(uid);
            // Balances whose customer record is missing, or is a walk-in, are dropped, so the list
            // can be shorter than the limit.
            if (c is null || c.IsWalkIn)
            {
                continue;
            }
            found.Add(StatementCustomerOf(c, balance));
        }
        return found;
    }

    // The customer's first day, from the account's first entry - absent when the account has none.
    private DateOnly? FirstStatementDay(Guid customerUid)
    {
        // Item1 holds the entries read for the account. The first entry's UTC time is turned into
        // a shop day through the business calendar, not the UTC date.
        var entries = Khata.Balances.Read(KhataQuery.All(customerUid, 1), PartyKind.Customer).Item1;
        return entries.Count == 0 ? null : BusinessCalendar().DayOf(entries[0].OccurredAtUtc);
    }

    private static StatementCustomer StatementCustomerOf(Customer customer, LedgerBalance? balance)
    {
        // The identity shown is the primary phone as typed; a customer without one gets an empty
        // string.
        var identity = customer.PrimaryPhone?.Typed ?? string.Empty;
        // Only the first address is used. Its line, area and city are trimmed and blank parts are
        // dropped, so " 12 Road ", "", "Town" becomes "12 Road, Town".
        var address = customer.Addresses.Count == 0
            ? string.Empty
            : string.Join(", ", new[] { customer.Addresses[0].Line, customer.Addresses[0].Area, customer.Addresses[0].City }
                .Select(part => part.Trim()).Where(part => part.Length > 0));
        return new StatementCustomer(customer.Uid, customer.Name, identity, address, balance);
    }

    // The shop's identity for the statement page: the printed business name, then the address, the
    // phone, and the email and website as one line.
    private StatementShop StatementShopNow()
    {
        // The profile may be absent. Every field below then falls back to empty, so the page
        // carries only the name and no contact lines.
        var profile = BusinessProfiles.Read();
        var lines = new List<string>();
        var address = string.Join(", ", new[] { profile?.Address ?? "", profile?.City ?? "" }
            .Select(part => part.Trim()).Where(part => part.Length > 0));
        if (address.Length > 0)
        {
            lines.Add(address);
        }
        // With no profile the phone is null and the pattern check skips it, just as it skips a
        // blank phone.
        var phone = profile?.Phone.Trim();
        if (phone is { Length: > 0 })
        {
            lines.Add(phone);
        }
        // Email and website share one line with a spaced dot between them; if only one is set it
        // stands alone without the separator.
        var web = string.Join("  ·  ", new[] { profile?.Email ?? "", profile?.Website ?? "" }
            .Select(part => part.Trim()).Where(part => part.Length > 0));
        if (web.Length > 0)
        {
            lines.Add(web);
        }
        var printedBusinessName = PrintedBusinessNameOf(profile);
        // The logo is decoded from an empty buffer when there is no profile. A training session
        // adds the translated receipt band to the page.
        return new StatementShop(printedBusinessName, lines, InvoiceImageRenderer.DecodeLogo(profile?.Logo ?? ReadOnlyMemory<byte>.Empty),
            IsTrainingSession ? InterfaceLanguages.Text(TalroVia.Presentation.Localisation.TrainingStringKeys.ReceiptBand) : null);
    }

    // ------------------------------------------------------------------
    // The customer-facing display.
    // ------------------------------------------------------------------

    /// <summary>
    /// Places the main window on the operator's chosen sales display, so the sales screen and the
    /// customer display can run side by side on a two-display setup. Does nothing while no setting
    /// scope is known, no screens are reported, the chosen display cannot be found among the connected
    /// screens, or the window already sits on it.
    /// </summary>
    private void ApplySalesDisplay()
    {
        // The scope is only known once the display wiring has been set up; until then no display
        // can be chosen.
        if (customerDisplayScope is not { } scope)
        {
            return;
        }
        var main = MainWindow();
        if (main is null || main.Screens.All is not { Count: > 0 } screens)
        {
            return;
        }
        // The sales display setting holds a monitor id, which is matched against the connected
        // screens by display name.
        var saleId = Settings.Effective(SettingsCatalog.SalesDisplayMonitorId, ref scope).Value;
        var target = TalroVia.Presentation.CustomerDisplay.CustomerDisplayMonitors.Find(screens, saleId, MonitorModelOf);
        if (target is null)
        {
            return;
        }
        var current = main.Screens.ScreenFromWindow(main);
        // Screens are compared by bounds rather than by instance, so a window already on the
        // target is not moved again.
        if (current is not null && current.Bounds == target.Bounds)
        {
            return;
        }
        MoveSalesWindowTo(main, target);
    }

    /// <summary>
    /// Moves the main window onto another display. A position assigned to a maximised window is
    /// ignored, so the window is restored first, moved into the target's working area, and given its
    /// former state back on a later dispatcher turn.
    /// </summary>
    private static void MoveSalesWindowTo(Window main, Screen target)
    {
        var state = main.WindowState;
        if (state != WindowState.Normal)
        {
            // Restoring first matters: a position given to a maximised window would be ignored.
            main.WindowState = WindowState.Normal;
        }
        // The window goes 32 pixels in from the top-left of the target's working area, so it lands
        // inside the usable part of that display.
        main.Position = new PixelPoint(target.WorkingArea.X + 32, target.WorkingArea.Y + 32);
        if (state != WindowState.Normal)
        {
            // The former state is restored on a later dispatcher turn, after the move has taken
            // effect.
            Dispatcher.UIThread.Post(() => { main.WindowState = state; });
        }
    }

    /// <summary>
    /// Re-derives the customer display from the effective settings: builds the coordinator once,
    /// opens, moves or closes the graphic window, and starts the character display's send loop once.
    /// </summary>
    private void ApplyCustomerDisplay()
    {
        // The cart and scope are set when the display wiring is built; before that, applying
        // settings does nothing.
        if (customerDisplayCart is null || customerDisplayScope is not { } scope)
        {
            return;
        }
        var graphicsEnabled = Settings.Effective(SettingsCatalog.CustomerDisplayEnabled, ref scope).Value;
        var characterEnabled = Settings.Effective(SettingsCatalog.CustomerDisplayCharacterEnabled, ref scope).Value;
        if (!graphicsEnabled && !characterEnabled)
        {
            // With both displays off, the graphic window is closed. The coordinator and any
            // running character loop are left as they are.
            CloseCustomerDisplayWindow();
            return;
        }

        if (customerDisplay is null)
        {
            // The coordinator is built once and reused. Its delegates read the business name, idle
            // message, customer phone and savings setting each time they run, using the scope
            // captured here, so later setting changes still reach it.
            customerDisplay = new CustomerDisplayCoordinator(
                customerDisplayCart,
                () => PrintedBusinessNameOf(BusinessProfiles.Read()),
                () => Settings.Effective(SettingsCatalog.CustomerDisplayIdleMessage, scope).Value,
                customerUid => Customers.Find(customerUid)?.PrimaryPhone?.Typed ?? string.Empty,
                Scheduler,
                () => Settings.Effective(SettingsCatalog.ReceiptDesignMrpSavings, scope).Value);
            // The coordinator is told the current sales-screen state at once, because it may have
            // changed before the coordinator existed.
            customerDisplay.SetOnSalesScreen(customerDisplayOnSales);
            RefreshCustomerDisplayProfile();
        }

        if (graphicsEnabled)
        {
            OpenOrMoveCustomerDisplayWindow(customerDisplay, scope);
        }
        else
        {
            CloseCustomerDisplayWindow();
        }

        // The started flag is set only once a host is configured, so a later apply can still start
        // the loop after a host is entered.
        if (characterEnabled && !customerDisplayTextStarted)
        {
            StartCustomerDisplayTextLoop(customerDisplay, scope);
        }
    }

    /// <summary>
    /// Applies a customer-display setting change to the live displays, reporting failures rather than
    /// letting them escape.
    /// </summary>
    private void OnCustomerDisplaySettingChanged()
    {
        // Each step below is guarded together, so one failure skips the rest of the refresh but is
        // reported only once under this key.
        try
        {
            ApplySalesDisplay();
            ApplyCustomerDisplay();
            customerDisplayModel?.Refresh();
            if (customerDisplay is not null)
            {
                RefreshCustomerDisplayProfile();
            }
            if (customerDisplayModel is { } model)
            {
                LoadCustomerDisplayLogo(model);
            }
        }
        catch (Exception exception)
        {
            Faults.ReportOnce(exception, "ApplicationHost.CustomerDisplaySetting");
        }
        // Placement review and the status strip refresh run outside the guard, so they happen even
        // when applying the settings failed.
        ReviewCustomerDisplayPlacement(false);
        RefreshStatusStripAsync();
    }

    /// <summary>
    /// Shows the customer display window on the configured display, avoiding the one the sales screen
    /// is on, and closes it when no display can be used.
    /// </summary>
    private void OpenOrMoveCustomerDisplayWindow(CustomerDisplayCoordinator coordinator, SettingScopeContext scope)
    {
        var main = MainWindow();
        if (main is null || main.Screens.All is not { Count: > 0 } screens)
        {
            return;
        }
        var sales = SalesScreenOf(main, screens, scope);
        var monitorId = Settings.Effective(SettingsCatalog.CustomerDisplayMonitorId, ref scope).Value;
        // The screen index is the older way of choosing a display; it is used alongside the
        // monitor id when resolving the target.
        var screenIndex = (int)Settings.Effective(SettingsCatalog.CustomerDisplayScreenIndex, ref scope).Value;
        var target = ChooseOtherScreen(sales, screens, monitorId, screenIndex);
        if (target is null)
        {
            // No usable screen other than the sales one means the window is closed rather than
            // shown over the sales screen.
            CloseCustomerDisplayWindow();
            return;
        }
        // The window and its view model are created once. Later calls only move the existing
        // window to the chosen screen.
        if (customerDisplayWindow is null)
        {
            // The profile is otherwise read off the UI thread; the window's first frame reads its type at once.
            if (customerDisplayProfile is null)
            {
                // The profile must be present before the view model's options delegate first reads
                // its type.
                ApplyCustomerDisplayProfile(BusinessProfiles.Read());
            }
            customerDisplayModel = new CustomerDisplayViewModel(
                coordinator,
                () => CustomerDisplayOptions.Read(Settings, scope, customerDisplayProfile.Type),
                FormatterNow,
                customerDisplayLanguage ?? throw new InvalidOperationException("The customer display's language resolver is built at construction."),
                ProductImages);
            customerDisplayWindow = new CustomerDisplayWindow(customerDisplayModel);
            LoadCustomerDisplayLogo(customerDisplayModel);
        }
        customerDisplayWindow.ShowOnScreen(target.Bounds, target.Scaling);
    }

    /// <summary>
    /// The display the sales screen itself resides on: the configured sales display when it is still
    /// reachable, otherwise wherever the window currently is.
    /// </summary>
    private Screen? SalesScreenOf(Window main, IReadOnlyList<Screen> screens, SettingScopeContext scope)
    {
        var saleId = Settings.Effective(SettingsCatalog.SalesDisplayMonitorId, ref scope).Value;
        // When the configured sales monitor cannot be found, the screen the window is actually on
        // is used instead.
        return TalroVia.Presentation.CustomerDisplay.CustomerDisplayMonitors.Find(screens, saleId, MonitorModelOf)
            ?? main.Screens.ScreenFromWindow(main);
    }

    private static string MonitorModelOf(Screen screen)
    {
        return screen.DisplayName ?? string.Empty;
    }

    private static Screen? ChooseOtherScreen(Screen? sales, IReadOnlyList<Screen> screens, string monitorId, int legacyIndex)
    {
        // If the resolved screen has the same bounds as the sales screen, the first other screen
        // is taken. With screens A (sales) and B, a choice of A becomes B; with A alone, the
        // result is null.
        var target = TalroVia.Presentation.CustomerDisplay.CustomerDisplayMonitors.Resolve(screens, monitorId, legacyIndex, MonitorModelOf);
        if (sales is null || target.Bounds != sales.Bounds)
        {
            return target;
        }
        return screens.FirstOrDefault(screen => screen.Bounds != sales.Bounds);
    }

    private async void RefreshCustomerDisplayProfile()
    {
        // Each call takes a new ticket, and only the most recent read applies its result, so an
        // older read that finishes late cannot overwrite a newer one.
        var ticket = ++customerDisplayProfileTicket;
        try
        {
            // The read runs on the thread pool and resumes on the captured context, so the profile
            // is applied where it was requested.
            var profile = await Task.Run(() => BusinessProfiles.Read()).ConfigureAwait(true);
            if (ticket == customerDisplayProfileTicket)
            {
                ApplyCustomerDisplayProfile(profile);
            }
        }
        catch (Exception)
        {
        }
    }

    private void ApplyCustomerDisplayProfile(global::TalroVia.Application.Settings.BusinessProfile? profile)
    {
        // The logo is cleared from the held copy; it reaches the display separately through
        // LoadCustomerDisplayLogo. The coordinator refreshes only when the profile differs from
        // the one held.
        var next = new CustomerDisplayProfile(profile is null ? null : profile with { Logo = null }, BusinessTypes.Parse(profile?.Sector));
        if (next == customerDisplayProfile)
        {
            return;
        }
        customerDisplayProfile = next;
        customerDisplay?.Refresh();
    }

    /// <summary>
    /// Publishes the logo to the customer display while it shows an invoice and withdraws it when the
    /// display goes back to idle.
    /// </summary>
    private async void LoadCustomerDisplayLogo(CustomerDisplayViewModel model)
    {
        try
        {
            var invoice = model.IsSale;
            // customerDisplayLogoShown records which model was last given the logo. Repeating the
            // same state, showing an invoice or idle, does nothing.
            if (ReferenceEquals(invoice ? model : null, customerDisplayLogoShown))
            {
                return;
            }
            customerDisplayLogoShown = invoice ? model : null;
            // The language value is captured on the calling thread before the background read uses
            // it.
            var chosen = InterfaceLanguages.Language.Value;
            var logo = invoice ? await Task.Run(() => CustomerDisplayLogoBytes(chosen)).ConfigureAwait(true) : ReadOnlyMemory<byte>.Empty;
            // The model may have been replaced or closed while the bytes were read; a stale result
            // is then dropped.
            if (ReferenceEquals(model, customerDisplayModel))
            {
                model.SetLogo(logo);
            }
        }
        catch (Exception exception)
        {
            Faults.ReportOnce(exception, "ApplicationHost.CustomerDisplayLogo");
        }
    }

    private ReadOnlyMemory<byte> CustomerDisplayLogoBytes(string chosen)
    {
        // A chosen value that decodes from base64 to non-empty bytes is used as the logo. Anything
        // else, including a format error, falls back to the profile's logo.
        if (chosen.Length > 0)
        {
            try
            {
                var bytes = Convert.FromBase64String(chosen);
                if (bytes.Length is not 0)
                {
                    return bytes;
                }
            }
            catch (FormatException)
            {
            }
        }
        return BusinessProfiles.Read()?.Logo ?? ReadOnlyMemory<byte>.Empty;
    }

    private void CloseCustomerDisplayWindow()
    {
        customerDisplayWindow?.Close();
        customerDisplayWindow = null;
        customerDisplayModel?.Dispose();
        customerDisplayModel = null;
        // Clearing the shown marker lets the next model receive its logo, even if it ends up in
        // the same state.
        customerDisplayLogoShown = null;
    }

    private void StartCustomerDisplayTextLoop(CustomerDisplayCoordinator coordinator, SettingScopeContext scope)
    {
        var host = Settings.Effective(SettingsCatalog.CustomerDisplayCharacterHost, ref scope).Value;
        // An empty host leaves the loop unstarted and the started flag clear.
        if (host.Length == 0)
        {
            return;
        }
        var port = (int)Settings.Effective(SettingsCatalog.CustomerDisplayCharacterPort, ref scope).Value;
        // The sink is given the configured host and port and a 300 ms span.
        var sink = new NetworkCharacterDisplaySink(host, port, TimeSpan.FromMilliseconds(300));
        customerDisplayTextStarted = true;
        // Every coordinator change queues a send, and one send goes out straight away so the
        // display shows the current frame.
        coordinator.Changed += (_, _) => QueueCustomerDisplayText(sink, coordinator);
        QueueCustomerDisplayText(sink, coordinator);
    }

    private void QueueCustomerDisplayText(NetworkCharacterDisplaySink sink, CustomerDisplayCoordinator coordinator)
    {
        // The exchange coalesces a burst of changes into one posted send; later changes in the
        // burst return here.
        if (Interlocked.Exchange(ref customerDisplayTextQueued, 1) != 0)
        {
            return;
        }
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before sending, so a change that arrives during the send queues
            // another post.
            Volatile.Write(ref customerDisplayTextQueued, 0);
            SendCustomerDisplayText(sink, coordinator);
        });
    }

    private async void SendCustomerDisplayText(NetworkCharacterDisplaySink sink, CustomerDisplayCoordinator coordinator)
    {
        // Only one send is in flight at a time. A request arriving meanwhile marks the frame as
        // dirty instead of starting a second send.
        if (customerDisplayTextSending)
        {
            customerDisplayTextDirty = true;
            return;
        }
        customerDisplayTextSending = true;
        try
        {
            // Send failures are swallowed, so the loop carries on with the next frame.
            await SendCustomerDisplayFrameAsync(sink, coordinator.CurrentFrame).ConfigureAwait(true);
        }
        catch (Exception)
        {
        }
        finally
        {
            customerDisplayTextSending = false;
        }
        // A dirty mark leads to one more send of the then-current frame, so the display ends on
        // the latest state however many changes came in between.
        if (customerDisplayTextDirty)
        {
            customerDisplayTextDirty = false;
            SendCustomerDisplayText(sink, coordinator);
        }
    }

    private async Task SendCustomerDisplayFrameAsync(NetworkCharacterDisplaySink sink, CustomerDisplayFrame frame)
    {
        // After ConfigureAwait(false) the rest of this method may run off the UI thread, so the
        // reachability flag is swapped atomically.
        var accepted = await sink.SendAsync(frame, FormatterNow(), CancellationToken.None).ConfigureAwait(false);
        // The flag stores 1 when the frame was refused, and the strip refreshes only when the
        // state flips. With an old value of 0 and a refusal, the exchange stores 1 and returns 0,
        // which matches the expected 0, so the strip refreshes; a second refusal returns 1 and
        // does not.
        if (Interlocked.Exchange(ref customerDisplayPoleUnreachable, accepted ? 0 : 1) == (accepted ? 1 : 0))
        {
            RefreshStatusStripAsync();
        }
    }

    private void WatchTradeInModal(ITradeInModal? modal, CustomerDisplayCoordinator coordinator)
    {
        if (modal is null || ReferenceEquals(modal, customerDisplayWatchedModal))
        {
            return;
        }
        // The handler on the previously watched modal is removed, so only one modal drives the
        // display at a time.
        if (customerDisplayWatchedModal is not null && customerDisplayModalHandler is not null)
        {
            customerDisplayWatchedModal.PropertyChanged -= customerDisplayModalHandler;
        }
        customerDisplayWatchedModal = modal;
        customerDisplayModalHandler = (_, args) =>
        {
            // Only a Taking change, or an empty name meaning every property, is considered, and
            // nothing is done while an update is already queued.
            if (!(string.IsNullOrEmpty(args.PropertyName) || string.Equals(args.PropertyName, nameof(ITradeInModal.Taking), StringComparison.Ordinal))
                || customerDisplayTakingQueued)
            {
                return;
            }
            customerDisplayTakingQueued = true;
            Dispatcher.UIThread.Post(() =>
            {
                customerDisplayTakingQueued = false;
                var taking = modal.Taking;
                // The count shown is one more than the trade-ins already held, so the first taking
                // appears as number 1.
                var count = (customerDisplayTradeInCount?.Invoke() ?? 0) + 1;
                // A null taking clears the trade-in from the display.
                coordinator.SetTradeInTaking(taking is null
                    ? null
                    : CustomerDisplayProjector.ProjectTradeInTaking(taking.Device, taking.Condition, taking.Codes, count));
            });
        };
        modal.PropertyChanged += customerDisplayModalHandler;
    }

    /// <summary>
    /// Lists the display screens the operator can pick for the customer display: every connected screen,
    /// along with the one the main window currently occupies. Returns nothing while no usable screen
    /// list is reported.
    /// </summary>
    private IReadOnlyList<CustomerDisplayMonitor> ListCustomerDisplayMonitors()
    {
        var main = MainWindow();
        if (main is null || main.Screens.All is not { Count: > 0 } screens)
        {
            return [];
        }
        // The window's own screen is passed in so the list can mark where the sales screen
        // currently is.
        return TalroVia.Presentation.CustomerDisplay.CustomerDisplayMonitors.List(screens, main.Screens.ScreenFromWindow(main), MonitorModelOf);
    }
}
