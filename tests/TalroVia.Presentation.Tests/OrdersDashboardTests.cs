/*
 * Headless Avalonia tests that start the whole application on a scratch folder, sign in, seed a
 * shop and then drive its screens and view models as a cashier or owner would, checking what is
 * shown, printed or stored. Each test launches through StartTests, works on the ApplicationHost it
 * gets back, and ends by disposing the host and the launch result and deleting its folder. Shared
 * starting points come from private helpers: a shop owing a supplier for oil, a shop selling flour
 * by the kilogram, a counter with two barcoded products and a named customer, and a taxed sale
 * whose receipt and stored reprint are compared. Screens are reached through NavigateTo on a
 * shell, which puts each page it shows into a list the test reads from its end. Loads that finish
 * later are awaited through StartTests.Until with a condition before anything is asserted.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Payments;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>The orders dashboard as the shell opens it: it loads the day, and its sales figure drills into the sales history.</summary>
public sealed class OrdersDashboardTests
{
    /// <summary>
    /// Reaches the dashboard through the same composition steps the host offers at start: prepare,
    /// sign the owner in, compose the startup screen, compose the shell and apply the signed-in
    /// permissions. The page is therefore the one the shell produces, not one built by hand.
    /// </summary>
    [AvaloniaFact]
    public async Task The_loaded_dashboard_shows_the_day_and_its_sales_figure_opens_the_sales_history()
    {
        // LaunchAsync gives the scratch folder, the launch result and the bound host. The host
        // goes into a using declaration below, so this test's finally block disposes only the
        // launch and deletes the folder, unlike the tests further down.
        var (folder, launch, bound) = await StartTests.LaunchAsync();
        try
        {
            using ApplicationHost host = bound;
            host.Prepare();
            StartTests.SignInOwner(host);

            List<Control> shown = [];
            // The shown list is handed in as the sink for composed screens, so the startup screen
            // lands in it first.
            host.ComposeStartupScreen(shown.Add);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            // Clearing the list before navigating means Assert.Single below proves this navigation
            // showed exactly one control, and IsType proves that control is the orders dashboard
            // view.
            shown.Clear();
            shell.NavigateTo(NavigationDestination.OrdersDashboard);
            OrdersDashboardView page = Assert.IsType<OrdersDashboardView>(Assert.Single(shown));
            // The view model is read from the page's DataContext, so the test watches the same
            // instance the view is bound to; the cast throws if the page is bound to anything
            // else.
            OrdersDashboardViewModel dashboard = (OrdersDashboardViewModel)page.DataContext!;
            // The page is put in a shown headless window so layout runs and the named stat tiles
            // exist for FindControl to find.
            Window window = new() { Width = 1280, Height = 800, Content = page };
            window.Show();
            // Polls at most 100 times with 50 ms between polls, so the load has about 100 × 50 ms
            // = 5 seconds to set ShowFigures. RunJobs after each delay runs work queued on the UI
            // thread, which the test itself occupies while it waits. The loop ends early once
            // ShowFigures is true.
            for (int wait = 0; wait < 100 && !dashboard.ShowFigures; wait++)
            {
                await Task.Delay(50);
                Dispatcher.UIThread.RunJobs();
            }

            // The loop just falls through after its last poll, so this assert is what turns a load
            // that never finished into a failure.
            Assert.True(dashboard.ShowFigures);
            StatTile count = page.FindControl<StatTile>("CountTile")!;
            // Label and text are compared as one tuple, so a failure shows both what the view
            // model's word table and count text say and what the count tile displays.
            Assert.Equal((dashboard.Words["count"], dashboard.CountText), (count.Label, count.Text));
            // Raising Button.ClickEvent on the sales tile fires its routed click handlers without
            // any pointer input; the drill-down it triggers must leave the sales history view at
            // the end of the shown list.
            page.FindControl<StatTile>("SalesTile")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.IsType<SalesHistoryView>(shown.Last());
            window.Close();
        }
        finally
        {
            // The launch is disposed before its folder is deleted, and the delete is recursive so
            // everything the run wrote under the folder goes with it.
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Sells a 1,200 charger against a phone traded in at 16,500, so the shop owes the customer
    /// 16,500 − 1,200 = 15,300, which is paid out. The sale is then read back from the store, its
    /// invoice trade-in row is checked, and the payout is followed into the purchase payments list.
    /// </summary>
    [AvaloniaFact]
    public async Task A_past_trade_in_sales_stored_receipt_lists_the_device_taken_in_and_what_was_paid_back()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // Rs wraps an amount in the host's base currency, so every Money the test builds, and
            // every one it compares against, shares one currency.
            Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            // The phone is created at price zero with one-code serial capture and the phone device
            // type; it is never sold here, and the 16,500 the unit is worth comes from the
            // trade-in entry instead of the catalogue.
            Guid galaxy = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Galaxy A15", UnitCode = "piece",
                Price = Rs(0m), SerialCaptureMode = SerialCaptureMode.OneCode, DeviceType = TalroVia.Core.Devices.DeviceType.Phone })).Result.ProductUid;
            Guid charger = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "USB Charger", UnitCode = "piece",
                Price = Rs(1200m) })).Result.ProductUid;
            // The quantity is built in the charger's own base unit, read back from the stocked
            // products right after creation, so one here means one unit of that product.
            CartLineInput line = new() { Id = 1L, ProductUid = charger, ProductName = "USB Charger", UnitPrice = Rs(1200m),
                Quantity = Quantity.FromDecimal(1m, host.StockedProducts.Find(charger)!.Value.BaseUnit) };
            // Round-off is off and the discounts are left at their defaults, so the payment
            // session opens against the plain 1,200 of the single line.
            CartCalculation cart = CartCalculator.Recalculate([line], host.BaseCurrency, default, RoundOffPolicy.None, default, default);
            // The payment is opened through an action begun as the signed-in user; its result
            // carries the session that the trade-in, the payout and the confirmation all act on.
            PaymentSession payment = (await host.PaymentOpen.InvokeAsync(host.Permissions.BeginActionAs(), new OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            // The counter names the session's trade-in tender in the interface language.
            payment.TradeInTenderName = "Trade in";
            // The entry gives the phone product, one IMEI code, used condition and 87 % battery
            // health for the walk-in customer, valued at 16,500. Applied is required before a
            // payout method is chosen below.
            Assert.Equal(TradeInVerdict.Applied, payment.ApplyTradeIn(new TradeInEntry(galaxy, new DeviceUnitEntry([new DeviceCode("356938035643031", DeviceCodeKind.Imei)],
                DeviceCondition.Used, BatteryHealthPercent: 87), CustomerSeeding.WalkInUid, "", Rs(16500m), null, "Galaxy A15")));
            // The seeded shop's till is known to the host only from its next start, so the surplus is paid back other than in cash.
            Assert.Equal(TradeInPayoutVerdict.Selected, payment.SelectPayoutMethod(payment.PayoutMethods.First(method => method.BehaviourClass != PaymentBehaviourClass.Cash)));
            while (payment.MissingPayoutReference is { } field) payment.CapturePayoutReference(field.Code, "TX-1001");
            // The draft carries the single input line paired with its computed cart line, the
            // confirmed payment, the cart totals and the walk-in customer, placed at the branch's
            // first location on the host's register and finalised in the name of the signed-in
            // user.
            SaleFinalisationResult sale = await host.SaleFinalisation.FinaliseAsync(new SaleDraft
            {
                Lines = [new SaleDraftLine(line, cart.Lines[0], false)], Payment = payment.Confirm()!, CartTotals = cart.Totals, CustomerUid = CustomerSeeding.WalkInUid,
                LocationUid = host.Locations.ListOf(host.BranchUid).First().Uid, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
            }, host.Permissions.UserUid!.Value);
            Assert.Equal(SaleFinalisationVerdict.Completed, sale.Verdict);

            // Sales history's "Open invoice" and its reprint read the sale back from the store.
            FinalisedDocumentReceipt stored = host.SaleHistory.Receipt(sale.DocumentUid);
            // Assert.Single checks that exactly one trade-in was stored and hands it back for the
            // field checks.
            FinalisedTradeIn traded = Assert.Single(stored.TradeIns);
            // The stored record must keep the product name, the IMEI, the condition, the value and
            // the battery health entered at the counter; Facts is read null-conditionally, so a
            // record stored without facts yields a null battery reading and fails the comparison.
            Assert.Equal(("Galaxy A15", "356938035643031", DeviceCondition.Used, Rs(16500m), 87),
                (traded.ProductName, traded.Code, traded.Condition, traded.Value, traded.Facts?.BatteryHealthPercent));
            // The one payout is the surplus the shop owes for the device: 16,500 taken in less the
            // 1,200 charger paid from it, 15,300.
            Assert.Equal(Rs(15300m), Assert.Single(stored.Payouts).Amount);
            // The receipt and the A4 invoice print the trade-in among the payments as the payment it is, not as a minus.
            string tradeInFigure = TalroVia.Presentation.Receipts.ReceiptComposer.InvoiceTradeInRows(stored, (TalroVia.Presentation.Localisation.ILocaliser)host.InterfaceLanguages,
                new TalroVia.Core.Formatting.ValueFormatter(TalroVia.Core.Formatting.FormatProfile.Default, TalroVia.Core.Time.BusinessTimeZone.Resolve("UTC")))[0].Item2;
            // The figure must contain 16,500.00 in the default grouping and no minus sign at all;
            // the figure itself is the failure message, so a wrong rendering is shown as printed.
            Assert.True(tradeInFigure.Contains("16,500.00") && !tradeInFigure.Contains('-'), tradeInFigure);

            // The payment to the seller for the device is listed under purchase payments by that name.
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.PurchasesPayments);
            window.Content = shown.Last();
            var payments = Assert.IsType<SupplierPaymentsPageViewModel>(shown.Last().DataContext);
            // The payments list fills on its own, so the test waits for a row whose method is the
            // trade-in tender's name; the second lambda gives every row's method as text for the
            // wait.
            await StartTests.Until(() => payments.Rows.Any(row => row.Method == "Trade in"), () => string.Join(", ", payments.Rows.Select(row => row.Method)));
            // What the sale took is part of the bill; the payout that finishes it says so.
            SupplierPaymentListRowViewModel taken = payments.Rows.Single(row => row.Method == "Trade in");
            // The bill's number is taken from the trade-in row's Cleared text as its one word
            // containing a dash; Single throws if the wording has none or more than one.
            string bill = taken.Cleared.Split(' ').Single(word => word.Contains('-'));
            // Two rows clear the same bill: the trade-in row only part of it, and the one other
            // row naming that bill, the payout, reports it paid in full.
            Assert.Equal(("Part of " + bill, "Paid " + bill + " in full"), (taken.Cleared, payments.Rows.Single(row => row != taken && row.Cleared.Contains(bill)).Cleared));
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Sells a registered phone by its IMEI, then scans the same unit back in as a trade-in against
    /// a later sale, and checks that the form's status, the in-stock notice and the duplicate-phone
    /// refusal each show once on screen. It also checks that a unit taken back keeps its own serial
    /// and codes.
    /// </summary>
    [AvaloniaFact]
    public async Task A_sold_unit_taken_back_in_and_a_unit_in_stock_typed_on_the_trade_in_form_are_each_said_once()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // Buying from customers is switched on for the whole business, with its consequence
            // accepted, before any product exists or anything is sold.
            await host.SettingsAdministration.General.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(TalroVia.Application.Settings.SettingsCatalog.BuyFromCustomers.Id,
                TalroVia.Application.Settings.SettingScope.Business, Guid.Empty, TalroVia.Application.Settings.SettingValue.FromFlag(true), ConsequenceAccepted: true));
            Guid galaxy = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Galaxy A15", UnitCode = "piece",
                Price = Money.FromDecimal(30000m, host.BaseCurrency), SerialCaptureMode = SerialCaptureMode.OneCode, DeviceType = TalroVia.Core.Devices.DeviceType.Phone })).Result.ProductUid;
            // The phone case is non-stocked and carries a barcode, so the second sale can be rung
            // up by its code with no stock taken in first.
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Phone case", UnitCode = "piece", Price = Money.FromDecimal(100m, host.BaseCurrency), Barcode = "8964000123457", Type = ProductType.NonStocked });
            // Two units of the phone enter as opening stock at the branch's first location, one
            // per IMEI: the first is sold and later scanned back in, the second stays in stock for
            // the notice checked further down.
            await host.Serials.Register.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Inventory.SerialIntake(Guid.NewGuid(), host.Locations.ListOf(host.BranchUid).First().Uid,
                [new TalroVia.Application.Inventory.DeviceIntakeRow(galaxy, [new DeviceCode("352099001761481", DeviceCodeKind.Imei)]),
                    new TalroVia.Application.Inventory.DeviceIntakeRow(galaxy, [new DeviceCode("356938035643809", DeviceCodeKind.Imei)])], Reason: MovementReason.OpeningStock));
            // A register session is opened on the host's register with a 1,000 float before any
            // sale is rung up at the counter.
            await host.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new OpenRegisterSession(host.RegisterUid!.Value, Money.FromDecimal(1000m, host.BaseCurrency), string.Empty, string.Empty));
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.Customers);
            // After the shell visits Customers and then Sales, the sales view is set as the window
            // content and laid out, and OnPageShown(true) is called directly because the page was
            // placed in the window by hand.
            shell.NavigateTo(NavigationDestination.Sales);
            var view = Assert.IsType<TalroVia.Presentation.Sales.SalesView>(window.Content = shown.Last());
            window.UpdateLayout();
            view.OnPageShown(true);
            var screen = (SalesViewModel)view.DataContext!;
            // Under returns every visual below a control, which is how the test finds device
            // panels, the payment view and shown text without naming them.
            IEnumerable<Avalonia.Visual> Under(Avalonia.Visual visual) => Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(visual);
            // PayFor types a code into the entry, submits it, waits for exactly one cart line and
            // opens payment. Both sales start empty, so one line means the code was found; the
            // layout updates after each wait keep the visual tree current for the searches that
            // follow.
            async Task PayFor(string code)
            {
                screen.EntryText = code;
                screen.Submit();
                await StartTests.Until(() => screen.Lines.Count == 1);
                window.UpdateLayout();
                screen.RequestCommand(SalesCommand.OpenPayment);
                await StartTests.Until(() => screen.Payment is not null);
                window.UpdateLayout();
            }
            // The phone is sold by its IMEI for cash; the next sale's payment is offered the same IMEI in trade.
            await PayFor("352099001761481");
            // Its cart line shows the device panel under it, with the unit's IMEI.
            Assert.Contains(Under(view).OfType<CartLineDeviceView>(), panel => ((CartLineDeviceViewModel)panel.DataContext!).Code == "352099001761481");
            // The whole first sale is paid in cash: Cash is chosen by name, the entered amount
            // applied and the payment taken through the payment view found under the sales view.
            screen.Payment!.SelectMethod(screen.Payment.Methods.Single(each => each.Name == "Cash").Uid);
            PaymentView paying = Under(view).OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            screen.RequestCommand(SalesCommand.NewSale);
            // The new sale must have closed the completion and emptied the cart before a customer
            // is picked for the trade-in sale.
            await StartTests.Until(() => !screen.IsCompletionOpen && screen.Lines.Count == 0);
            screen.RequestCommand(SalesCommand.SelectCustomer);
            await StartTests.Until(() => screen.IsCustomerPickerOpen);
            // The customer is created from the picker's quick add; this phone number is the one
            // refused for a second customer at the end.
            screen.CustomerQuickAddName = "Farhan Malik";
            screen.CustomerQuickAddPhone = "03001234567";
            await screen.CreateCustomerFromSearchAsync();
            await StartTests.Until(() => screen.CustomerName == "Farhan Malik", () => screen.CustomerName);
            await PayFor("8964000123457");
            // The trade-in scan view sits inside the open payment; its scan is started without
            // awaiting it, and the wait below watches for its outcome.
            var scan = (TradeInScanViewModel)Under(view).OfType<TradeInScanView>().Single().DataContext!;
            scan.ScanField.Text = "352099001761481";
            _ = scan.ScanAsync();
            // The modal must be open with its form row in the ReceivedAgain state, the sold unit
            // coming back to the shop.
            await StartTests.Until(() => screen.TradeInModal is { IsOpen: true, Panel.FormRow.State: DeviceCaptureRowState.ReceivedAgain });
            var form = screen.TradeInModal!.Panel;
            window.UpdateLayout();
            // Said lists the text of every visible TextBlock; a block with inlines gives the text
            // of each Run instead of its Text, so text built from runs is still found and counted
            // per run.
            IEnumerable<string?> Said() => Under(view).OfType<TextBlock>().Where(text => text.IsEffectivelyVisible)
                .SelectMany(text => text.Inlines is { Count: > 0 } runs ? runs.OfType<Avalonia.Controls.Documents.Run>().Select(run => run.Text) : [text.Text]);
            // The row's status text must appear exactly once among everything shown, not repeated
            // elsewhere in the modal.
            Assert.Single(Said(), text => text == form.FormRow!.StatusText);
            // The other unit, still in stock, typed in the form: where it is is said once, in the notice.
            form.FormRow!.SerialField.Text = "356938035643809";
            // Judging the other IMEI, a unit still in stock, must put its explanation on screen
            // exactly once, in the notice.
            await form.JudgeAsync();
            window.UpdateLayout();
            Assert.Single(Said(), text => text == form.FormRow.Explanation);
            // A new phone's number typed first, then the sold unit's IMEI taken back in: the unit keeps its own number and codes.
            form.FormRow.SecondField.Text = string.Empty;
            form.FormRow.SerialField.Text = "354127093318643";
            form.FormRow.SecondField.Text = "352099001761481";
            await form.JudgeAsync();
            // The notice's action is taken and LocksCleared set on the row before the modal's own
            // fields are filled.
            form.TakeNoticeAction();
            var modal = screen.TradeInModal!;
            form.FormRow.LocksCleared = true;
            // A trade-in value of 60 against the 100 case leaves 40 for the cash payment that
            // follows.
            modal.CnicField.Text = "35202-7788990-3";
            modal.ValueField.Text = "60";
            // Waits until the modal can accept; its Reason is the wait's text while it cannot.
            await StartTests.Until(() => modal.CanAccept, () => modal.Reason);
            await modal.AcceptAsync();
            window.UpdateLayout();
            screen.Payment!.SelectMethod(screen.Payment.Methods.Single(each => each.Name == "Cash").Uid);
            paying = Under(view).OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            // The payment's refusal, or an empty string, is the wait's text, so a blocked sale
            // says why.
            await StartTests.Until(() => screen.IsCompletionOpen, () => screen.Payment?.Refusal ?? string.Empty);
            var unit = host.SerialRecords.FindByCode("352099001761481")!;
            // The unit found by the sold IMEI must still have that IMEI as its serial number and
            // as its only code; the new number typed first must not have replaced or joined them.
            Assert.Equal(("352099001761481", "352099001761481"), (unit.SerialNo, string.Join(", ", unit.Codes.Select(code => code.Code))));
            // The till's Add a customer says why it refuses a phone already used by another customer.
            screen.RequestCommand(SalesCommand.NewSale);
            await StartTests.Until(() => !screen.IsCompletionOpen);
            screen.RequestCommand(SalesCommand.SelectCustomer);
            await StartTests.Until(() => screen.IsCustomerPickerOpen);
            // A new sale and a second customer given the first customer's phone;
            // BeginQuickAddCustomer opens the quick-add form before name and phone are set
            // together.
            screen.BeginQuickAddCustomer();
            (screen.CustomerQuickAddName, screen.CustomerQuickAddPhone) = ("Farhan Ali", "03001234567");
            await screen.CreateCustomerFromSearchAsync();
            window.UpdateLayout();
            // The refusal must be on screen and name the customer who already has the number.
            Assert.Contains(Said(), text => text == "This phone number already belongs to Farhan Malik.");
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// The stored reprint must match the receipt built from the draft line by line on tax rate and
    /// own discount, and carry one tax figure for each of its two rates, 16 % and 5 %, equal to the
    /// receipt's.
    /// </summary>
    [AvaloniaFact]
    public Task A_taxed_sales_reprint_carries_its_receipts_rates_line_discount_and_tax_for_each_rate() => WithTaxedSaleAsync((printed, stored) =>
    {
        Assert.Equal(printed.Lines.Select(line => (line.TaxRateScaled, line.OwnDiscount)), stored.Lines.Select(line => (line.TaxRateScaled, line.OwnDiscount)));
        Assert.Equal(2, stored.TaxByRate!.Count);
        Assert.Equal(printed.TaxByRate!, stored.TaxByRate);
    });

    /// <summary>
    /// Every line of both receipts must print a unit price that times its quantity gives its line
    /// total, so the first line, one unit at 580 with 80 off, must print a price equal to its own
    /// total rather than its catalogue 580.
    /// </summary>
    [AvaloniaFact]
    public Task A_taxed_line_prints_a_price_that_times_its_quantity_is_its_amount_on_the_receipt_and_its_reprint() => WithTaxedSaleAsync((printed, stored) =>
        Assert.All(printed.Lines.Concat(stored.Lines), line => Assert.Equal(line.LineTotal, line.UnitPrice.Multiply(line.Quantity.ToDecimal()))));

    /// <summary>Sells two tax-inclusive lines at 16 % and 5 %, the first 80 off, the bill 130 off, and checks the sale's receipt and its stored reprint.</summary>
    private static async Task WithTaxedSaleAsync(Action<FinalisedDocumentReceipt, FinalisedDocumentReceipt> check)
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            // Line creates a non-stocked product at the given price and returns a tax-inclusive
            // cart line for it with one tax component rate and the given manual discount, its
            // quantity built in the new product's base unit.
            async Task<CartLineInput> Line(long id, string name, decimal price, decimal quantity, decimal rate, ManualDiscount discount)
            {
                Guid product = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = name, UnitCode = "piece", Price = Rs(price), Type = ProductType.NonStocked })).Result.ProductUid;
                return new() { Id = id, ProductUid = product, ProductName = name, UnitPrice = Rs(price), Quantity = Quantity.FromDecimal(quantity, host.StockedProducts.Find(product)!.Value.BaseUnit),
                    PriceIsTaxInclusive = true, TaxComponentRates = [TaxRate.FromPercent(rate)], Discount = discount };
            }
            // One tin at 580 with 80 off at 16 %, and three at 2,100 at 5 % with no discount: 500
            // + 6,300 = 6,800 before the bill's 130 off.
            CartLineInput[] lines = [await Line(1L, "Kashmiri Chai 250g", 580m, 1m, 16m, ManualDiscount.OfAmount(Rs(80m))), await Line(2L, "Desi Ghee 1kg", 2100m, 3m, 5m, ManualDiscount.None)];
            // The bill-level 130 off is the fifth argument; round-off is off so the total is not
            // shifted.
            CartCalculation cart = CartCalculator.Recalculate(lines, host.BaseCurrency, default, RoundOffPolicy.None, ManualDiscount.OfAmount(Rs(130m)), default);
            PaymentSession payment = (await host.PaymentOpen.InvokeAsync(host.Permissions.BeginActionAs(), new OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            // The payment is tendered for exactly the session's total before it is confirmed.
            payment.Tender(payment.Totals.Total);
            SaleDraft draft = new()
            {
                Lines = [.. lines.Select((line, index) => new SaleDraftLine(line, cart.Lines[index], false))], Payment = payment.Confirm(string.Empty, Guid.Empty)!, CartTotals = cart.Totals,
                LocationUid = host.Locations.ListOf(host.BranchUid).First().Uid, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
            };
            SaleFinalisationResult sale = await host.SaleFinalisation.FinaliseAsync(draft, host.Permissions.UserUid!.Value);
            // check gets the receipt built from the draft and the finalised sale first, then the
            // receipt the sale history reads back by document id.
            check(SaleReceipts.For(draft, sale), host.SaleHistory.Receipt(sale.DocumentUid));
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Three units at 180 with an MRP of 200 and 15 off the line: 3 × 180 = 540, less 15 is 525
    /// paid, against 3 × 200 = 600 at the MRP, a saving of 75 on both the receipt and the reprint.
    /// </summary>
    [AvaloniaFact]
    public async Task A_reprint_of_three_units_sold_under_their_MRP_with_a_line_discount_prints_the_sales_saving_once()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            Guid product = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Shezan Mango 1L", UnitCode = "piece",
                Price = Rs(180m), Mrp = Rs(200m), Type = ProductType.NonStocked })).Result.ProductUid;
            CartLineInput line = new() { Id = 1L, ProductUid = product, ProductName = "Shezan Mango 1L", UnitPrice = Rs(180m), Mrp = Rs(200m),
                Quantity = Quantity.FromDecimal(3m, host.StockedProducts.Find(product)!.Value.BaseUnit), Discount = ManualDiscount.OfAmount(Rs(15m)) };
            CartCalculation cart = CartCalculator.Recalculate([line], host.BaseCurrency, default, RoundOffPolicy.None, default, default);
            PaymentSession payment = (await host.PaymentOpen.InvokeAsync(host.Permissions.BeginActionAs(), new OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            payment.Tender(payment.Totals.Total);
            SaleDraft draft = new()
            {
                Lines = [new SaleDraftLine(line, cart.Lines[0], false)], Payment = payment.Confirm(string.Empty, Guid.Empty)!, CartTotals = cart.Totals,
                LocationUid = host.Locations.ListOf(host.BranchUid).First().Uid, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
            };
            SaleFinalisationResult sale = await host.SaleFinalisation.FinaliseAsync(draft, host.Permissions.UserUid!.Value);
            // 3 × 200 at the MRP, 525 paid: the line and "You saved" each say 75.00, on the sale's receipt and on its reprint.
            string Paper(FinalisedDocumentReceipt receipt) => System.Text.RegularExpressions.Regex.Replace(string.Join(" ", TalroVia.Adapters.Hardware.Layout.ReceiptLayout.Compose(
                ((TalroVia.Presentation.Sales.SpoolingSaleReceipts)host.SaleReceipts).Compose(receipt), PrinterProfile.ForWidth(PaperWidth.Mm80)).Select(each => each.Text)), @"\s+", " ");
            // The receipt built from the draft and the one read back from the sale history go
            // through the same layout, so both must carry the same saving.
            foreach (string paper in new[] { Paper(SaleReceipts.For(draft, sale)), Paper(host.SaleHistory.Receipt(sale.DocumentUid)) })
            {
                // The line's own saving and the bill's saving line are looked for as separate
                // phrases, each with 75.00.
                Assert.Contains("you save 75.00", paper);
                Assert.Contains("You saved Rs. 75.00", paper);
            }
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A seeded shop, signed in, whose supplier <paramref name="name"/> sent ten bottles of oil on credit, received <paramref name="daysAgo"/> days ago.</summary>
    private static async Task<(string Folder, TalroVia.Persistence.Startup.LaunchResult Launch, ApplicationHost Host, Guid Supplier)> OwingShopAsync(string name, int daysAgo = 0)
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
        var actor = host.Permissions.BeginActionAs();
        Guid supplier = (await host.Procurement.Administration.Save.InvokeAsync(actor, new TalroVia.Application.Procurement.SaveSupplier(
            Guid.Empty, string.Empty, name, null, null, null, "03214567890", null, null, null, null, null, 7, 0, null))).Result.SupplierUid;
        Guid oil = (await host.Catalog.Create.InvokeAsync(actor, new NewProduct { Name = "Dalda Cooking Oil 1L", UnitCode = "piece", Price = Rs(560m) })).Result.ProductUid;
        var bought = await host.Procurement.Record.InvokeAsync(actor, new TalroVia.Application.Procurement.RecordPurchase(supplier, host.Locations.ListOf(host.BranchUid).First().Uid,
            "LEO-882", string.Empty, [new TalroVia.Domain.Procurement.PurchaseLine(oil, Quantity.FromDecimal(10m, host.StockedProducts.Find(oil)!.Value.BaseUnit), Rs(505m), Rs(0m))],
            Rs(0m), Rs(0m), null, host.Clock.Effective.AddDays(-daysAgo), string.Empty));
        Assert.True(bought.Result.Applied);
        return (folder, launch, host, supplier);
    }

    /// <summary>Purchases, Payments: a payment that was never voided opens with its amount, its account and the bill it paid.</summary>
    [AvaloniaFact]
    public async Task A_supplier_payment_never_voided_opens_with_its_amount_account_and_bill()
    {
        // The supplier is paid 5,050, the whole oil bill, by bank transfer from the branch's Bank
        // account with a reference, allocated oldest bill first and with overdraft allowed.
        var (folder, launch, host, supplier) = await OwingShopAsync("Lahore Edible Oils");
        try
        {
            var paid = await host.Procurement.Pay.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.PaySupplier(supplier,
                Money.FromDecimal(5050m, host.BaseCurrency), "Bank transfer", host.Accounts.ListOf(host.BranchUid, false).Single(account => account.Name == "Bank").Uid, false, "HBL-TRX-4417", null, TalroVia.Application.Procurement.PaymentAllocationChoice.OldestFirst, null, AllowOverdraft: true));
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.PurchasesPayments);
            window.Content = shown.Last();
            var payments = Assert.IsType<SupplierPaymentsPageViewModel>(shown.Last().DataContext);
            // OpenPaymentAsync returns whether the payment opened; its detail must then show the
            // grouped amount, the reference, the account name and exactly one bill paid.
            Assert.True(await payments.OpenPaymentAsync(paid.Result.PaymentUid));
            Assert.Contains(payments.Detail.Facts, fact => fact.Value.Contains("5,050.00"));
            Assert.Contains(payments.Detail.Facts, fact => fact.Value == "HBL-TRX-4417");
            Assert.Contains(payments.Detail.Facts, fact => fact.Value == "Bank");
            Assert.Single(payments.Detail.Bills);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Purchases, Suppliers: an archived supplier still owed is left out of the chips, as it is out of their lists.</summary>
    [AvaloniaFact]
    public async Task The_supplier_chips_count_what_their_lists_show_with_an_owed_supplier_archived()
    {
        var (folder, launch, host, owed) = await OwingShopAsync("Lahore Edible Oils");
        try
        {
            var actor = host.Permissions.BeginActionAs();
            // A second supplier with no bills is saved, then the owed supplier is archived,
            // leaving one active supplier in the list.
            await host.Procurement.Administration.Save.InvokeAsync(actor, new TalroVia.Application.Procurement.SaveSupplier(
                Guid.Empty, string.Empty, "Rawalpindi Grocery Supply", null, null, null, "03005552211", null, null, null, null, null, 30, 0, null));
            await host.Procurement.Administration.Archive.InvokeAsync(actor, (owed, true));
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.PurchasesSuppliers);
            window.Content = shown.Last();
            var suppliers = Assert.IsType<TalroVia.Presentation.Suppliers.SuppliersPageViewModel>(shown.Last().DataContext);
            // Waits for three chips and one row; the chips then read 1, 0 and 1, counting only the
            // active supplier and not the archived one that is still owed.
            await StartTests.Until(() => suppliers.Chips.Count == 3 && suppliers.Rows.Count == 1);
            Assert.Equal(["1", "0", "1"], suppliers.Chips.Select(chip => chip.Count));
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Purchases, Pay a supplier: a bill for goods received nine days before it was entered is named by the date the Bills list gives it.</summary>
    [AvaloniaFact]
    public async Task The_pay_dialog_names_a_bill_by_the_date_the_bills_list_gives_it()
    {
        // The bill is received nine days back, so its received date and the day it was entered
        // differ; the Bills list's date for it is read first.
        var (folder, launch, host, supplier) = await OwingShopAsync("Lahore Edible Oils", daysAgo: 9);
        try
        {
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.PurchasesBills);
            window.Content = shown.Last();
            var bills = Assert.IsType<PurchaseBillsPageViewModel>(shown.Last().DataContext);
            await StartTests.Until(() => bills.Rows.Count == 1);
            string dated = bills.Rows[0].Date;
            // Beginning a payment to the supplier fills the pay dialog's open bills; exactly one
            // is expected, and its label must contain the date the Bills list showed.
            shell.NavigateTo(NavigationDestination.PurchasesPayments);
            var payments = Assert.IsType<SupplierPaymentsPageViewModel>(shown.Last().DataContext);
            await payments.Pay.BeginAsync(supplier);
            await StartTests.Until(() => payments.Pay.OpenBills.Count == 1);
            Assert.Contains(dated, payments.Pay.OpenBills[0].Label);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Purchases, Bills, Filters: the supplier box offers the suppliers, and picking one lists only its bills.</summary>
    [AvaloniaFact]
    public async Task The_bills_supplier_filter_offers_the_suppliers_and_lists_the_picked_ones_bills()
    {
        var (folder, launch, host, _) = await OwingShopAsync("Lahore Edible Oils");
        try
        {
            // The second supplier has no bills, so choosing it in the filter must leave the list
            // empty.
            await host.Procurement.Administration.Save.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.SaveSupplier(
                Guid.Empty, string.Empty, "Rawalpindi Grocery Supply", null, null, null, "03005552211", null, null, null, null, null, 30, 0, null));
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.PurchasesBills);
            var view = Assert.IsType<PurchaseBillsPageView>(window.Content = shown.Last());
            var bills = Assert.IsType<PurchaseBillsPageViewModel>(view.DataContext);
            await StartTests.Until(() => bills.Rows.Count == 1);
            // Filters are opened and the layout updated so the supplier box exists to be found by
            // name.
            bills.ToggleFilters();
            window.UpdateLayout();
            PickerBox box = view.FindControl<PickerBox>("SupplierFilterBox")!;
            // The second supplier must be offered exactly once; setting SelectedOption on the box
            // drives the filter as a pick in the view would.
            PickerOption rawalpindi = Assert.Single(box.Options!, option => option.Title == "Rawalpindi Grocery Supply");
            box.SelectedOption = rawalpindi;
            // Both no rows and the page's empty state must hold once the filter has applied.
            await StartTests.Until(() => bills.Rows.Count == 0 && bills.IsEmpty);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Reports, Dashboard: a card's "Open report" moves the menu onto the report, so the Dashboard entry can be chosen again.</summary>
    [AvaloniaFact]
    public async Task A_dashboard_cards_report_moves_the_menu_off_the_dashboard_entry()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // One sale today, so the takings card has a report to open.
            Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            // Two bottles at 450, 900 in all, sold today on a non-stocked product, so the takings
            // card has a figure to open.
            Guid ketchup = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "National Ketchup 800g", UnitCode = "piece",
                Price = Rs(450m), Type = ProductType.NonStocked })).Result.ProductUid;
            CartLineInput line = new() { Id = 1L, ProductUid = ketchup, ProductName = "National Ketchup 800g", UnitPrice = Rs(450m),
                Quantity = Quantity.FromDecimal(2m, host.StockedProducts.Find(ketchup)!.Value.BaseUnit) };
            CartCalculation cart = CartCalculator.Recalculate([line], host.BaseCurrency, default, RoundOffPolicy.None, default, default);
            PaymentSession payment = (await host.PaymentOpen.InvokeAsync(host.Permissions.BeginActionAs(), new OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            payment.Tender(payment.Totals.Total);
            await host.SaleFinalisation.FinaliseAsync(new SaleDraft
            {
                Lines = [new SaleDraftLine(line, cart.Lines[0], false)], Payment = payment.Confirm(string.Empty, Guid.Empty)!, CartTotals = cart.Totals,
                LocationUid = host.Locations.ListOf(host.BranchUid).First().Uid, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
            }, host.Permissions.UserUid!.Value);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.ReportsDashboard);
            var dashboard = Assert.IsType<DashboardViewModel>(shown.Last().DataContext);
            // Waits for a headline card that can open a report before any is opened.
            await StartTests.Until(() => dashboard.Headline.Any(card => card.CanOpen));
            List<string> told = [];
            // Property names the shell raises are recorded from here on, to show that it announced
            // the change of SelectedChild.
            shell.PropertyChanged += (_, e) => told.Add(e.PropertyName ?? string.Empty);
            // Opening the first openable card's intent must succeed and move the shell's selected
            // child off the dashboard entry.
            Assert.True(dashboard.Open(dashboard.Headline.First(card => card.CanOpen).Intent));
            Assert.NotEqual(NavigationDestination.ReportsDashboard, shell.SelectedChild?.Destination);
            Assert.Contains(nameof(ShellViewModel.SelectedChild), told);
            // NavigateTo the dashboard must return true and show the dashboard again, now that the
            // menu has left its entry.
            Assert.True(shell.NavigateTo(NavigationDestination.ReportsDashboard));
            Assert.IsType<DashboardViewModel>(shown.Last().DataContext);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Settings, Hardware, Customer screen: the sale shown while adding items gives each discounted line its discount.</summary>
    [AvaloniaFact]
    public async Task The_customer_screen_preview_shows_the_discount_of_a_discounted_line()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.SetupHardware);
            Control page = shown.Last();
            window.Content = page;
            var hardware = Assert.IsType<TalroVia.Presentation.Setup.HardwarePageViewModel>(page.DataContext);
            // Selecting the display tab and laying out creates the tab's view, which the test
            // waits for in the visual tree.
            hardware.SelectTab(TalroVia.Presentation.Setup.HardwarePageViewModel.DisplayTab);
            window.UpdateLayout();
            await StartTests.Until(() => Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<TalroVia.Presentation.CustomerDisplay.CustomerDisplayTabView>().Any());
            var tab = Assert.IsType<TalroVia.Presentation.CustomerDisplay.CustomerDisplayTabViewModel>(
                Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<TalroVia.Presentation.CustomerDisplay.CustomerDisplayTabView>().Single().DataContext);
            // Turning the item preview on fills the preview's rows; once a line row appears, at
            // least one row must carry a discount.
            tab.IsPreviewItem = true;
            await StartTests.Until(() => tab.Preview.ListRows.Any(row => row.IsLine));
            Assert.Contains(tab.Preview.ListRows, row => row.HasDiscount);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Reports, Sales by category: a return is taken off its category's row, so the rows add up to the footer, and no notice says sales show under other when none do.</summary>
    [AvaloniaFact]
    public async Task Sales_by_category_takes_a_return_off_its_categorys_row()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            // Line makes a fresh category for every line and a non-stocked product in it, so each
            // product is the only one on its category's row.
            async Task<CartLineInput> Line(long id, string category, string name, decimal price, decimal quantity)
            {
                Guid shelf = Guid.NewGuid();
                host.Categories.Add(new Category(shelf, category, string.Empty, null, string.Empty, 0, null));
                Guid product = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = name, UnitCode = "piece", Price = Rs(price),
                    Type = ProductType.NonStocked, CategoryUid = shelf })).Result.ProductUid;
                return new() { Id = id, ProductUid = product, ProductName = name, UnitPrice = Rs(price), Quantity = Quantity.FromDecimal(quantity, host.StockedProducts.Find(product)!.Value.BaseUnit) };
            }
            // Two teas at 450 make 900 in the first category, one butter at 380 in the second.
            CartLineInput[] lines = [await Line(1L, "Beverages", "Lipton Yellow Label 95g", 450m, 2m), await Line(2L, "Dairy", "Nurpur Butter 200g", 380m, 1m)];
            CartCalculation cart = CartCalculator.Recalculate(lines, host.BaseCurrency, default, RoundOffPolicy.None, default, default);
            PaymentSession payment = (await host.PaymentOpen.InvokeAsync(host.Permissions.BeginActionAs(), new OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            payment.Tender(payment.Totals.Total);
            SaleFinalisationResult sale = await host.SaleFinalisation.FinaliseAsync(new SaleDraft
            {
                Lines = [.. lines.Select((line, index) => new SaleDraftLine(line, cart.Lines[index], false))], Payment = payment.Confirm(string.Empty, Guid.Empty)!, CartTotals = cart.Totals,
                LocationUid = host.Locations.ListOf(host.BranchUid).First().Uid, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
            }, host.Permissions.UserUid!.Value);
            // The tea line is found on the stored sale by an ordinal name prefix, so one of its
            // two units can be returned.
            var tea = host.SaleHistory.Find(sale.DocumentUid)!.Lines.Single(line => line.ProductName.StartsWith("Lipton", StringComparison.Ordinal));
            // One unit comes back with a reason; the test context's token lets the call be
            // cancelled with the test.
            var taken = await host.Returns.Take.InvokeAsync(host.Permissions.BeginActionAs(), new NewReturn(sale.DocumentUid,
                [new ReturnedLine(tea.Uid, Quantity.FromDecimal(1m, tea.Quantity.Unit)) { Reason = "Wrong item" }], string.Empty, string.Empty, null), TestContext.Current.CancellationToken);
            Assert.Equal(ReturnVerdict.Recorded, taken.Result.Verdict);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.ReportsSales);
            var family = Assert.IsType<ReportFamilyPageViewModel>(shown[^1].DataContext);
            // The report is selected by id and its current tab awaited until ready before the
            // sheet is read.
            family.Select("rpt-sal-005");
            ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
            await StartTests.Until(() => tab.IsReady);
            // 900 of tea less the 450 returned, and 380 of butter: 830 in all.
            Assert.Equal([("Beverages", 450m), ("Dairy", 380m)], tab.Sheet!.Body.Select(row => (row.Values[0].Text, row.Values[2].Number!.Value)).Order());
            Assert.Equal(830m, tab.Sheet.Totals!.Value.Values[2].Number);
            // No warning may say sales show under other, since every product here has a category.
            Assert.DoesNotContain(tab.Sheet.Warnings, notice => notice.Contains("under other", StringComparison.Ordinal));
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Purchases, Suppliers: with one bill late and none due this week, the week tile counts the late bill.</summary>
    [AvaloniaFact]
    public async Task The_suppliers_week_tile_counts_the_late_bills()
    {
        // The oil bill is received twelve days back, so when the suppliers page loads the week
        // tile must describe it as late on one bill.
        var (folder, launch, host, _) = await OwingShopAsync("Lahore Edible Oils", daysAgo: 12);
        try
        {
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.PurchasesSuppliers);
            window.Content = shown.Last();
            var suppliers = Assert.IsType<TalroVia.Presentation.Suppliers.SuppliersPageViewModel>(shown.Last().DataContext);
            await StartTests.Until(() => suppliers.Tiles.Any(tile => tile.Key == "week"));
            Assert.EndsWith("late, on 1 bill", suppliers.Tiles.Single(tile => tile.Key == "week").Description);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Settings, Import and export: a supplier file's NTN and STRN each land in their own box.</summary>
    [AvaloniaFact]
    public async Task A_supplier_file_puts_its_NTN_and_STRN_in_their_own_boxes()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.SetupImportExport);
            var page = Assert.IsType<TalroVia.Presentation.Setup.ImportExportPageViewModel>(shown.Last().DataContext);
            page.SelectedTile = page.ImportTiles.Single(tile => tile.Class == TalroVia.Application.Interchange.DataClass.Suppliers);
            // The file is CSV text with name, NTN and STRN columns; after import the NTN 4455667-1
            // must read 44556671 and the STRN 32-77-8765-432-10 must read 3277876543210, their
            // dashes dropped.
            await page.Flow.ChooseFileAsync("suppliers.csv", () => Task.FromResult<string?>("name,ntn,strn\nSialkot Wholesale Mart,4455667-1,32-77-8765-432-10\n"));
            // Two Next steps reach the check, which must pass before two more steps run the import
            // and produce an outcome.
            page.Flow.Wizard.Next();
            page.Flow.Wizard.Next();
            await StartTests.Until(() => page.Flow.CheckPassed);
            page.Flow.Wizard.Next();
            page.Flow.Wizard.Next();
            await StartTests.Until(() => page.Flow.HasOutcome);
            // Active(10) lists active suppliers; the imported one is the only supplier, so Single
            // picks it.
            var supplier = host.Suppliers.List(TalroVia.Application.Procurement.SupplierQuery.Active(10)).Single();
            Assert.Equal(("44556671", "3277876543210"), (supplier.Ntn, supplier.Strn));
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Records each format it is asked to save and reports success without writing anything; the
    /// problem-rows test reads Formats to see how its rows were saved.
    /// </summary>
    private sealed class SavedFiles : TalroVia.Presentation.Setup.IImportExportFiles
    {
        public List<TalroVia.Application.Interchange.TableExportFormat> Formats { get; } = [];

        public Task<bool> SaveAsync(TalroVia.Application.Interchange.TableExportFormat format, string suggestedStem, byte[] bytes, CancellationToken cancellationToken)
        {
            Formats.Add(format);
            return Task.FromResult(true);
        }
    }

    /// <summary>
    /// Opens Products, Import on a seeded shop and hands the page control and its import flow to
    /// use, closing the window and cleaning up afterwards.
    /// </summary>
    private static async Task ProductImportAsync(Func<Control, TalroVia.Presentation.Features.Interchange.ProductImportFlowViewModel, Task> use)
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.ProductsImport);
            window.Content = shown.Last();
            await use(shown.Last(), Assert.IsType<TalroVia.Presentation.Features.Interchange.ProductsImportPageViewModel>(shown.Last().DataContext).Flow);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Products, Import: a file that is not a spreadsheet is refused in words on the step that shows it.</summary>
    [AvaloniaFact]
    public Task A_file_that_is_not_a_spreadsheet_is_refused_in_words() => ProductImportAsync(async (view, flow) =>
    {
        // Eight bytes 1 to 8 named as an xlsx file; an xlsx is a ZIP package, so these cannot be
        // read as one.
        await flow.ChooseFileAsync("stock.xlsx", () => Task.FromResult(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }));
        await StartTests.Until(() => flow.IsFileRefused);
        view.UpdateLayout();
        // The refusal must be visible exactly once in the view, on the step that shows it.
        Assert.Single(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(view).OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == flow.FileRefusal);
    });

    /// <summary>Products, Import: the check names a column and an empty cell in words, and its problem rows are saved as the workbook they are.</summary>
    [AvaloniaFact]
    public Task The_check_names_columns_in_words_and_saves_its_problem_rows_as_a_workbook() => ProductImportAsync(async (view, flow) =>
    {
        var files = new SavedFiles();
        flow.AttachFiles(files);
        // Three data rows: the first is whole, the second has no name and the third a price of
        // abc, so two rows have problems.
        await flow.ChooseFileAsync("tea.csv", () => Task.FromResult(System.Text.Encoding.UTF8.GetBytes("name,price\nTapal Danedar 475g,690\n,150\nPeek Freans Sooper,abc\n")));
        // Steps through the match, products, names and check stages: each time it waits until Next
        // is allowed, executes it, then waits for that stage's flag, with the disabled reason as
        // the wait's text.
        foreach (Func<bool> ready in new Func<bool>[] { () => flow.ShowMatch, () => flow.ShowProducts, () => flow.NamesReady, () => flow.ShowCheck })
        {
            await StartTests.Until(() => flow.Wizard.CanGoNext, () => flow.NextDisabledReason);
            flow.Wizard.NextCommand.Execute(null);
            await StartTests.Until(ready, () => flow.NextDisabledReason);
        }
        await StartTests.Until(() => flow.Problems.TotalRows == 2);
        // Problems name columns by their display names, Name and Selling price, and describe the
        // blank cell as Empty; the pairs are sorted before comparing.
        Assert.Equal([("Name", "Empty"), ("Selling price", "abc")], flow.Problems.Page.Select(line => (line.Column, line.Typed)).Order());
        await flow.DownloadProblemRowsAsync();
        // Downloading the problem rows must ask for exactly one save, as Xlsx.
        Assert.Equal([TalroVia.Application.Interchange.TableExportFormat.Xlsx], files.Formats);
    });

    /// <summary>Exports: a PDF table gives each column the room its values need, so a supplier's email and tax numbers show whole.</summary>
    [AvaloniaFact]
    public async Task A_PDF_table_shows_a_suppliers_values_whole()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            // The host is neither prepared nor seeded here; the PDF renderer is taken from its
            // table export renderers and used on its own.
            var pdf = host.TableExportRenderers.Single(renderer => renderer.Format == TalroVia.Application.Interchange.TableExportFormat.Pdf);
            // Ten values for the ten columns, the second empty, including a long email and two
            // long tax numbers.
            string[] values = ["Quetta Dry Fruit House", "", "Quetta Dry Fruit House", "Gul Khan", "081-2834455", "sales@quettadryfruit.com.pk", "Shop 12 Liaquat Bazaar", "Quetta", "99887765", "1700998877655"];
            var table = new TalroVia.Application.Interchange.TableExport("Suppliers", string.Empty,
                [.. "name,name_urdu,company,contact,phone,email,address,city,ntn,strn".Split(',').Select(header => new TalroVia.Application.Interchange.TableExportColumn(header, default))],
                [[.. values.Select(TalroVia.Application.Interchange.TableExportCell.Text)]], 2);
            byte[] bytes = pdf.Render(table).Bytes;
            // start is just past the first stream keyword and its newline, 7 bytes, and end is the
            // last newline before endstream, so the slice between them is the compressed page
            // content.
            int start = bytes.AsSpan().IndexOf("stream\n"u8) + 7, end = bytes.AsSpan().LastIndexOf("\nendstream"u8);
            // The page content is deflate data in a zlib wrapper, which ZLibStream decompresses.
            using var page = new System.IO.Compression.ZLibStream(new MemoryStream(bytes[start..end]), System.IO.Compression.CompressionMode.Decompress);
            // Latin-1 maps each byte to one character, so the drawn string literals read back
            // exactly as written.
            string text = new StreamReader(page, System.Text.Encoding.Latin1).ReadToEnd();
            // Each non-empty value must appear whole inside one pair of parentheses, one PDF
            // string, meaning it was drawn uncut; the empty value is skipped because it would only
            // match ().
            Assert.All(values.Where(value => value.Length > 0), value => Assert.Contains("(" + value + ")", text));
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Inventory, Stock adjustments: a line that can't be read is refused on that line only, not again on the editor under the last line.</summary>
    [AvaloniaFact]
    public async Task A_refused_adjustment_line_says_so_on_its_own_line_only()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            async Task<Guid> Product(string name) => (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
                new NewProduct { Name = name, UnitCode = "piece", Price = Money.FromDecimal(95m, host.BaseCurrency) })).Result.ProductUid;
            Guid tea = await Product("Tapal Danedar 475g"), masala = await Product("National Karahi Masala");
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.StockAdjustments);
            var adjustments = Assert.IsType<AdjustmentsPageViewModel>(shown.Last().DataContext);
            await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
            var editor = adjustments.BeginNew();
            var first = (await editor.AddProductAsync(tea))!;
            // six cannot be read as a quantity; the second line's 4 can.
            first.QuantityText = "six";
            (await editor.AddProductAsync(masala))!.QuantityText = "4";
            // Posting must be refused, the first line's refusal must name its product, and the
            // editor must hold no refusal of its own; its Refusal text is the failure message if
            // it does.
            Assert.Equal(AdjustmentPostResult.Refused, await editor.PostAsync());
            Assert.Contains("Tapal Danedar 475g", first.Refusal);
            Assert.False(editor.HasRefusal, editor.Refusal);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Money, Accounts: under the Store credit heading its line, whether it is on and the way to its setting show.</summary>
    [AvaloniaFact]
    public async Task Store_credit_on_the_accounts_page_says_what_it_is_and_whether_it_is_on()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.MoneyAccounts);
            window.Content = shown.Last();
            window.UpdateLayout();
            // The visible text of every TextBlock on the accounts page, collected after layout.
            var words = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(shown.Last()).OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text).ToList();
            Assert.Contains("Customers may pay with store credit from returns.", words);
            // The on or off line expected follows the refund policy's current store-credit flag,
            // so the test holds either way the seed leaves it.
            Assert.Contains(host.RefundPolicySource.Current.AllowStoreCredit ? "Store credit is on" : "Store credit is off", words);
            Assert.Contains("Open the returns settings", words);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Inventory, Stock counts: a code no product has is refused once, not twice.</summary>
    [AvaloniaFact]
    public async Task A_code_no_product_has_is_refused_once_on_a_stock_count()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Shan Biryani Masala", UnitCode = "piece", Price = Money.FromDecimal(180m, host.BaseCurrency) });
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.StockCounts);
            window.Content = shown.Last();
            var page = Assert.IsType<StockCountsPageViewModel>(shown.Last().DataContext);
            page.BeginNew();
            // A full count including products with zero stock, so the one product created appears
            // as the one line.
            page.ScopeKind = page.ScopeKinds.Single(kind => kind.Key == (int)TalroVia.Application.Inventory.CountScopeKind.Full);
            page.IncludeZeroStock = true;
            await page.OpenAsync();
            await StartTests.Until(() => page.Lines.Count == 1, () => page.NewRefusal);
            // The scanned code matches no product's barcode, so scanning it must set a refusal.
            page.ScanText = "7770001234";
            page.Scan();
            Assert.True(page.HasRefusal);
            window.UpdateLayout();
            // The refusal must appear exactly once among the window's visible text blocks.
            Assert.Single(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == page.Refusal);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Purchases, New supplier: a landline's advice shows once under the phone box, not again in black.</summary>
    [AvaloniaFact]
    public async Task A_new_suppliers_phone_advice_shows_once()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.PurchasesSuppliers);
            window.Content = shown.Last();
            var suppliers = Assert.IsType<TalroVia.Presentation.Suppliers.SuppliersPageViewModel>(shown.Last().DataContext);
            suppliers.BeginNew();
            // Committing the landline number must set a message on the phone field; jobs are run
            // and layout updated so the bound text is drawn, and it must appear once among the
            // visible text.
            suppliers.Editor.PhoneField.Text = "04235551234";
            suppliers.Editor.PhoneField.Commit();
            Assert.True(suppliers.Editor.PhoneField.HasMessage);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            Assert.Single(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == suppliers.Editor.PhoneField.Message);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A seeded shop with the supplier Rawal Flour Mills and the product Chakki Atta Loose, sold by the kilogram.</summary>
    private static async Task<(Guid Supplier, Guid Atta)> AttaByTheKilogramAsync(ApplicationHost host)
    {
        // Prepares and seeds the host, adds the gram and kilogram units, saves a supplier and
        // creates a flour product sold by the kilogram at 320, returning both ids. Cleanup is left
        // to the caller.
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        new UnitSeeder(host.Units).Seed([ShippedUnits.ByCode("gram")!, ShippedUnits.ByCode("kilogram")!]);
        var actor = host.Permissions.BeginActionAs();
        Guid supplier = (await host.Procurement.Administration.Save.InvokeAsync(actor, new TalroVia.Application.Procurement.SaveSupplier(
            Guid.Empty, string.Empty, "Rawal Flour Mills", null, null, null, "03012345678", null, null, null, null, null, 7, 0, null))).Result.SupplierUid;
        return (supplier, (await host.Catalog.Create.InvokeAsync(actor, new NewProduct { Name = "Chakki Atta Loose", UnitCode = "kilogram", Price = Money.FromDecimal(320m, host.BaseCurrency) })).Result.ProductUid);
    }

    /// <summary>Purchases, Bills: a saved bill reads a kilogram line in kilograms at its cost per kilogram, not in grams at a rounded cost per gram.</summary>
    [AvaloniaFact]
    public async Task A_saved_bill_reads_a_kilogram_line_in_kilograms_at_its_cost_per_kilogram()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            var (supplier, atta) = await AttaByTheKilogramAsync(host);
            var actor = host.Permissions.BeginActionAs();
            // 40,000 base units at 0.275 each, 11,000 in all, recorded today with two zero
            // amounts.
            var bought = await host.Procurement.Record.InvokeAsync(actor, new TalroVia.Application.Procurement.RecordPurchase(supplier, host.Locations.ListOf(host.BranchUid).First().Uid,
                "RFM-7781", string.Empty, [new TalroVia.Domain.Procurement.PurchaseLine(atta, Quantity.FromDecimal(40_000m, host.StockedProducts.Find(atta)!.Value.BaseUnit),
                    Money.FromDecimal(0.275m, host.BaseCurrency), Money.FromDecimal(0m, host.BaseCurrency))],
                Money.FromDecimal(0m, host.BaseCurrency), Money.FromDecimal(0m, host.BaseCurrency), null, host.Clock.Effective, string.Empty));
            Assert.True(bought.Result.Applied);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.PurchasesBills);
            window.Content = shown.Last();
            var bills = Assert.IsType<PurchaseBillsPageViewModel>(shown.Last().DataContext);
            await StartTests.Until(() => bills.Rows.Count == 1);
            await bills.OpenAsync(bills.Rows[0]);
            await StartTests.Until(() => bills.BillLines.Count == 1);
            // The bill line must read 40 kilogram at 275.00 per kilogram, 0.275 × 1,000, so 40 ×
            // 275 still makes the 11,000 recorded.
            Assert.Equal(("40 kilogram", "275.00 Cost per kilogram"), (bills.BillLines[0].Quantity, bills.BillLines[0].CostEach));
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Purchases, Goods received: a kilogram delivery's summary, sentence and saved page read in kilograms, not grams.</summary>
    [AvaloniaFact]
    public async Task A_kilogram_delivery_reads_in_kilograms_in_its_summary_and_sentences()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            var (supplier, atta) = await AttaByTheKilogramAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.PurchasesReceipts);
            window.Content = shown.Last();
            var receipts = Assert.IsType<TalroVia.Presentation.Purchases.GoodsReceivedPageViewModel>(shown.Last().DataContext);
            var editor = await receipts.BeginNewAsync(supplier);
            await editor.AddProductAsync(atta);
            (editor.Lines[0].Quantity.Text, editor.Lines[0].Cost.Text) = ("40", "275");
            Assert.Equal("40", editor.PiecesText);
            Assert.StartsWith("Adds 40 kg to stock", editor.Sentence);
            await editor.SaveAsync();
            // Each cost question the save raises is answered, as often as one is open, before
            // waiting for the saved document; the refusal and the line's problem are the wait's
            // text.
            while (receipts.Editor is { IsCostDialogOpen: true } asked)
                await asked.AnswerCostAsync();
            await StartTests.Until(() => receipts.IsDocument, () => receipts.Editor?.Refusal + "|" + editor.Lines[0].Problem);
            // The saved page's caption and footer must also read 40 kg, not grams.
            Assert.Equal(("1 line(s), 40 kg", "40 kg went into stock."), (receipts.DocumentLinesCaption, receipts.FooterNote));
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Escape closes the empty Add account form and the empty New category editor, asks first over a typed name, and takes an open customer account back to the list.</summary>
    [AvaloniaFact]
    public async Task Escape_closes_an_empty_add_form_and_asks_first_over_a_typed_name()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            void Escape()
            {
                // Pending UI jobs run first, so work queued by the step before, such as layout, is
                // done before the key reaches the headless window.
                Dispatcher.UIThread.RunJobs();
                Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.Escape, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Escape, null);
            }
            shell.NavigateTo(NavigationDestination.MoneyAccounts);
            window.Content = shown[^1];
            var accounts = (MoneyAccountsPageViewModel)shown[^1].DataContext!;
            window.UpdateLayout();
            // An empty Add account form must close on Escape.
            accounts.BeginAdd();
            Escape();
            Assert.False(accounts.IsAdding);
            accounts.BeginAdd();
            // With a name typed, Escape must keep the form open and ask first through the leave
            // question.
            accounts.NewName = "HBL Saddar current";
            Escape();
            Assert.True(accounts.IsAdding && accounts.LeaveQuestion.IsOpen);

            shell.NavigateTo(NavigationDestination.ProductsCategories);
            window.Content = shown[^1];
            var categories = (TalroVia.Presentation.Categories.CategoriesPageViewModel)shown[^1].DataContext!;
            window.UpdateLayout();
            // The same two cases on the New category editor: empty closes, a typed name asks
            // first.
            categories.BeginNewCategory();
            Escape();
            Assert.False(categories.IsEditorOpen);
            categories.BeginNewCategory();
            categories.EditName = "Mobile Phones";
            Escape();
            Assert.True(categories.IsEditorOpen && categories.LeaveQuestion.IsOpen);

            // A customer's account opened from its row takes the keyboard, so Escape goes back to the list.
            shell.NavigateTo(NavigationDestination.CustomerList);
            window.Content = shown[^1];
            var customers = (CustomersViewModel)shown[^1].DataContext!;
            window.UpdateLayout();
            // A customer is created and its account opened from the list row, so Escape from there
            // must close the account and go back to the list.
            customers.BeginCreate();
            customers.Form.NameField.Text = "Farhan Qureshi";
            Assert.True(await customers.SaveAsync());
            await customers.OpenAsync(Assert.Single(customers.Rows, row => row.Name == "Farhan Qureshi"));
            window.UpdateLayout();
            Escape();
            Assert.False(customers.IsAccountOpen);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Devices: Filters opens the condition, carrier-lock and PTA filters, and a condition chosen there narrows the list.</summary>
    [AvaloniaFact]
    public async Task Devices_filters_open_and_a_chosen_condition_narrows_the_list()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Guid galaxy = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Galaxy A15", UnitCode = "piece",
                Price = Money.FromDecimal(30000m, host.BaseCurrency), SerialCaptureMode = SerialCaptureMode.OneCode, DeviceType = TalroVia.Core.Devices.DeviceType.Phone })).Result.ProductUid;
            // Two units enter as opening stock, one used and one new sealed, so a condition filter
            // can cut the list from two rows to one.
            await host.Serials.Register.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Inventory.SerialIntake(Guid.NewGuid(), host.Locations.ListOf(host.BranchUid).First().Uid,
                [new TalroVia.Application.Inventory.DeviceIntakeRow(galaxy, [new DeviceCode("352099001761481", DeviceCodeKind.Imei)], DeviceCondition.Used),
                    new TalroVia.Application.Inventory.DeviceIntakeRow(galaxy, [new DeviceCode("356938035643809", DeviceCodeKind.Imei)], DeviceCondition.NewSealed)], Reason: MovementReason.OpeningStock));
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.ProductsDevices);
            window.Content = shown[^1];
            var devices = (SerialNumbersPageViewModel)shown[^1].DataContext!;
            await StartTests.Until(() => devices.Rows.Count == 2);
            devices.ToggleFilters();
            window.UpdateLayout();
            // Only visible multi-picker boxes are collected, in visual-tree order; they must carry
            // the condition, carrier-lock and PTA options in that order.
            MultiPickerBox[] boxes = [.. Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(shown[^1]).OfType<MultiPickerBox>().Where(box => box.IsEffectivelyVisible)];
            Assert.Equal([devices.ConditionOptions, devices.CarrierOptions, devices.PtaOptions], boxes.Select(box => box.Options));
            // Choosing Used in the first box must leave one row, the used unit.
            boxes[0].SelectedOptions = [devices.ConditionOptions.Single(option => (DeviceCondition)option.Key == DeviceCondition.Used)];
            await StartTests.Until(() => devices.Rows.Count == 1);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Sales, a return: on a sale paid part cash, part card, a refund to Card goes to the card and the completion says so; a row the sale was not paid with says why it cannot be chosen.</summary>
    [AvaloniaFact]
    public async Task A_card_refund_on_a_cash_and_card_sale_goes_to_the_card_and_a_row_it_cannot_take_says_why() =>
        await ReturnsAtTheCounterAsync(async (host, view, screen, window) =>
        {
            // The 400 and 300 products make 700, paid 300 in cash and the remaining 400 by card.
            await SellAsync(view, screen, window, cashFirst: "300");
            var (flow, _) = await ReturnLineAsync(screen, 0);
            // A method this sale cannot take is chosen first; the notice must name it.
            ReturnMethodViewModel off = flow.Methods.First(method => !method.IsAvailable);
            flow.ChooseMethod(off.Index);
            Assert.Contains(off.Name, flow.Notice);
            // Card is then chosen and the return confirmed, refunding the 400 tin.
            flow.ChooseMethod(flow.Methods.Single(method => method.Name == "Card").Index);
            flow.Confirm();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // The chai tin's 400 goes back to the card, which took 400 of the 700; the drawer keeps its 300.
            Assert.Equal([("Card", "400.00")], screen.Completion!.PaidLines.Select(line => (line.MethodName, line.AmountText)));
        });

    /// <summary>Sales, a return from a walk-in sale given as store credit to a named customer: the return is filed under that customer.</summary>
    [AvaloniaFact]
    public async Task A_store_credit_return_from_a_walk_in_sale_is_filed_under_the_customer_who_got_the_credit() =>
        await ReturnsAtTheCounterAsync(async (host, view, screen, window) =>
        {
            await SellAsync(view, screen, window, cashFirst: null);
            // The second line, the 300 product, is returned from an all-cash walk-in sale.
            var (flow, sale) = await ReturnLineAsync(screen, 1);
            flow.ChooseMethod(flow.Methods.Single(method => method.Name == "Store credit").Index);
            // Store credit is chosen and a named customer picked to receive it, so the filed
            // return must carry that customer's name and a non-empty id.
            flow.ChooseCreditCustomer();
            await PickZoyaAsync(screen);
            flow.Confirm();
            await StartTests.Until(() => screen.IsCompletionOpen);
            ReturnDocument filed = Assert.Single(host.ReturnDocuments.ForSale(sale));
            Assert.Equal("Zoya Retvala", filed.CustomerName);
            Assert.NotEqual(Guid.Empty, filed.CustomerUid);
        });

    /// <summary>Sales, the return without a receipt: a zero quantity is refused in words, the top total follows the lines, Review with no customer says one is needed, and a cancelled approval says the return was not taken.</summary>
    [AvaloniaFact]
    public async Task The_return_without_a_receipt_says_why_it_refuses_and_its_top_total_follows_its_lines() =>
        await ReturnsAtTheCounterAsync(async (host, view, screen, window) =>
        {
            // Money back without a receipt, up to 500 a return.
            foreach (var (setting, value) in new[] { (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptMode.Id, TalroVia.Application.Settings.SettingValue.FromText("money_back")),
                (TalroVia.Application.Settings.SettingsCatalog.ReturnsNoReceiptLimitPerReturn.Id, TalroVia.Application.Settings.SettingValue.FromNumber(5_000_000)) })
                await host.SettingsAdministration.General.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
                    setting, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty, value, ConsequenceAccepted: true));
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.IsReturnFlowOpen);
            ReturnFlowViewModel flow = screen.ReturnFlow!;
            flow.BeginNoReceipt();
            NoReceiptItemsViewModel items = flow.NoReceipt!;
            // The search for the tin must give one hit, which is added as one row; a reason is
            // chosen if the picker opens.
            items.SearchTerm = "Chai";
            items.SearchNow();
            await StartTests.Until(() => items.Hits.Count == 1);
            items.AddAt(0);
            await StartTests.Until(() => items.Rows.Count == 1);
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
            items.EditQuantity();
            // A quantity of 0 must be refused with its message; 2 is then taken.
            items.EditText = "0";
            Assert.False(items.ApplyEdit());
            Assert.Equal("Enter a quantity above zero.", items.EditError);
            items.EditText = "2";
            Assert.True(items.ApplyEdit());
            window.UpdateLayout();
            IEnumerable<Avalonia.Visual> drawn = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(view);
            // The top total must follow the lines: 2 × 400 = 800, shown in the visible credit
            // text.
            Assert.Contains(drawn.OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == flow.ReturnCreditText && text.Text.Contains("800.00", StringComparison.Ordinal));
            // The Review button is found by its label, must be enabled, and is clicked through its
            // routed event; with no customer chosen it must ask for one.
            Button review = drawn.OfType<Button>().Single(button => button.IsEffectivelyVisible && Equals(button.Content, items.ReviewLabel));
            Assert.True(review.IsEffectivelyEnabled);
            review.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal("Choose a customer for a return without a receipt.", items.Notice);
            items.ChooseCustomer();
            await PickZoyaAsync(screen);
            // 800 is over the limit, so the return needs approval; cancelled, it is not taken.
            await StartTests.Until(() => items.CanReview);
            items.Review();
            await StartTests.Until(() => screen.IsApprovalOpen);
            screen.ApprovalPrompt!.Cancel();
            await StartTests.Until(() => flow.HasNotice);
            Assert.Equal("The return was not taken: it needs approval, and none was given.", flow.Notice);
        });

    /// <summary>The counter on a seeded shop with store credit on, two products of its own and Zoya Retvala with a phone.</summary>
    private static async Task ReturnsAtTheCounterAsync(Func<ApplicationHost, TalroVia.Presentation.Sales.SalesView, SalesViewModel, Window, Task> use)
    {
        // Seeds a shop with two barcoded non-stocked products at 400 and 300, turns store credit
        // on through the returns settings page, creates a named customer with a phone, and opens
        // the counter in a window before handing over to use. Cleanup happens here.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            foreach (var (name, price, code) in new[] { ("Kashmiri Chai Tin", 400m, "8964000777001"), ("Sindhi Topi", 300m, "8964000777002") })
                await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = name, Price = Money.FromDecimal(price, host.BaseCurrency),
                    UnitCode = "piece", Barcode = code, Type = ProductType.NonStocked });
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.SetupReturns);
            var returns = (TalroVia.Presentation.Setup.ReturnsPageViewModel)shown[^1].DataContext!;
            // The returns settings are loaded before store credit is switched on, and saving must
            // succeed.
            await returns.LoadAsync();
            returns.AllowStoreCredit = true;
            Assert.True(await returns.SaveAsync());
            shell.NavigateTo(NavigationDestination.CustomerList);
            var customers = (CustomersViewModel)shown[^1].DataContext!;
            customers.BeginCreate();
            customers.Form.NameField.Text = "Zoya Retvala";
            customers.Form.PhoneField.Text = "0321 7770003";
            Assert.True(await customers.SaveAsync());
            shell.NavigateTo(NavigationDestination.Sales);
            TalroVia.Presentation.Sales.SalesView view = Assert.IsType<TalroVia.Presentation.Sales.SalesView>(shown[^1]);
            window.Content = view;
            window.UpdateLayout();
            // The sales view is put in the window, laid out and told it is shown, and queued jobs
            // run, so the counter is ready before use starts.
            view.OnPageShown(true);
            Dispatcher.UIThread.RunJobs();
            await use(host, view, (SalesViewModel)view.DataContext!, window);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Sells both products, paying <paramref name="cashFirst"/> in cash and the rest by card, or all in cash.</summary>
    private static async Task SellAsync(TalroVia.Presentation.Sales.SalesView view, SalesViewModel screen, Window window, string? cashFirst)
    {
        // Each barcode is typed into the search field's PART_Box text box and entered with the
        // Enter key, then queued jobs run; two entries make two cart lines.
        foreach (string code in new[] { "8964000777001", "8964000777002" })
        {
            Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(view).OfType<ProductSearchField>().Single())
                .OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(window, code);
            Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
            Dispatcher.UIThread.RunJobs();
        }
        await StartTests.Until(() => screen.Lines.Count == 2);
        screen.RequestCommand(SalesCommand.OpenPayment);
        await StartTests.Until(() => screen.Payment is not null);
        PaymentViewModel payment = screen.Payment!;
        // With cashFirst, that amount is applied in cash and added as a tender, and Card is
        // selected for what remains.
        if (cashFirst is not null)
        {
            payment.SelectMethod(payment.Methods.Single(each => each.Name == "Cash").Uid);
            payment.AmountField.Text = cashFirst;
            payment.ApplyEntered();
            payment.AddTender();
            payment.SelectMethod(payment.Methods.Single(each => each.Name == "Card").Uid);
        }
        // The entered amount is applied on whichever method is selected, then the payment is
        // confirmed; the refusal is the wait's text if the sale does not complete.
        payment.ApplyEntered();
        await payment.ConfirmAsync(CancellationToken.None);
        await StartTests.Until(() => screen.IsCompletionOpen, () => payment.Refusal);
        // A new sale is started so the counter is empty before the caller goes on.
        screen.RequestCommand(SalesCommand.NewSale);
        await StartTests.Until(() => !screen.IsCompletionOpen);
    }

    /// <summary>Opens the last sale in the return flow, takes the line at <paramref name="line"/> with a reason and goes on to the refund.</summary>
    private static async Task<(ReturnFlowViewModel Flow, Guid Sale)> ReturnLineAsync(SalesViewModel screen, int line)
    {
        // Starts a return, opens the first listed receipt, toggles the line at the given index and
        // picks the third reason if asked, then continues to the refund step.
        screen.RequestCommand(SalesCommand.StartReturn);
        await StartTests.Until(() => screen.ReturnFlow is { HasReceipts: true });
        ReturnFlowViewModel flow = screen.ReturnFlow!;
        Guid sale = flow.Receipts[0].Uid;
        flow.OpenSale(sale);
        await StartTests.Until(() => flow.IsSelectStep);
        flow.ToggleLine(flow.Lines[line].Uid);
        if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(2);
        flow.Continue();
        await StartTests.Until(() => flow.IsSettleStep);
        return (flow, sale);
    }

    /// <summary>Chooses Zoya Retvala in the counter's customer picker.</summary>
    private static async Task PickZoyaAsync(SalesViewModel screen)
    {
        // Types a search term and waits until exactly one customer matches before choosing it.
        await StartTests.Until(() => screen.IsCustomerPickerOpen);
        screen.CustomerSearchTerm = "Zoya";
        await StartTests.Until(() => screen.CustomerMatches.Count == 1);
        screen.ChooseCustomer(screen.CustomerMatches[0]);
    }
    /// <summary>A voided return gives the salesperson's commission back, and a return corrected to more goods takes back what they carry.</summary>
    [AvaloniaFact]
    public async Task A_voided_return_gives_its_commission_back_and_a_corrected_one_takes_what_its_goods_carry() =>
        await ReturnsAtTheCounterAsync(async (host, view, screen, window) =>
        {
            Guid owner = host.Permissions.UserUid!.Value;
            await host.SettingsAdministration.General.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
                TalroVia.Application.Settings.SettingsCatalog.SalespersonCommission.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
                TalroVia.Application.Settings.SettingValue.FromFlag(true), ConsequenceAccepted: true));
            // Commission is on for the business and the owner is marked a salesperson with a
            // nonzero rate before being chosen at the counter.
            host.Users.Update(host.Users.Find(owner)! with { IsSalesperson = true, CommissionRateBp = 500 });
            screen.RequestCommand(SalesCommand.ChooseSalesperson);
            await StartTests.Until(() => screen.SalespersonModal!.IsOpen && screen.SalespersonModal.Chooser.HasRows);
            screen.SalespersonModal!.Enter();
            await SellAsync(view, screen, window, cashFirst: null);
            // Net sums the owner's commission entries in scaled units; DateOnly.MaxValue takes in
            // entries of every date.
            long Net() => host.CommissionLedger.EntriesUpTo(owner, DateOnly.MaxValue).Sum(entry => entry.Amount.ScaledUnits);
            long earned = Net();
            // Returning the first line must lower the net below what the sale earned.
            var (flow, sale) = await ReturnLineAsync(screen, 0);
            flow.Confirm();
            await StartTests.Until(() => screen.IsCompletionOpen);
            Assert.True(Net() < earned);
            // Voiding that return must give its commission back, restoring the net to exactly what
            // the sale earned.
            Assert.Equal(ReturnVoidVerdict.Voided, (await host.Returns.VoidReturn!.InvokeAsync(host.Permissions.BeginActionAs(),
                new ReturnVoidRequest(Assert.Single(host.ReturnDocuments.ForSale(sale)).Uid, "Customer kept the tin"), TestContext.Current.CancellationToken)).Result.Verdict);
            Assert.Equal(earned, Net());
            var lines = host.SaleHistory.Find(sale)!.Lines;
            // Back(count) returns the first count lines of the sale, each in full with a reason.
            NewReturn Back(int count) => new(sale, [.. lines.Take(count).Select(line => new ReturnedLine(line.Uid, line.Quantity) { Reason = "Wrong item" })],
                string.Empty, string.Empty, null);
            // A return of the first line is taken, then corrected to both lines; with the whole
            // sale back, the net must be zero.
            var taken = await host.Returns.Take.InvokeAsync(host.Permissions.BeginActionAs(), Back(1), TestContext.Current.CancellationToken);
            Assert.Equal(ReturnCorrectionVerdict.Corrected, (await host.Returns.CorrectReturn!.InvokeAsync(host.Permissions.BeginActionAs(),
                new ReturnCorrectionRequest(taken.Result.Document!.Uid, "Both came back", Back(2)), TestContext.Current.CancellationToken)).Result.Verdict);
            // The whole sale is back, so nothing of its commission is left.
            Assert.Equal(0, Net());
        });

    /// <summary>A salesperson chosen for a sale and unmarked before it is paid earns no commission on it.</summary>
    [AvaloniaFact]
    public async Task A_salesperson_unmarked_before_the_sale_is_paid_earns_no_commission_on_it() =>
        await ReturnsAtTheCounterAsync(async (host, view, screen, window) =>
        {
            Guid owner = host.Permissions.UserUid!.Value;
            await host.SettingsAdministration.General.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
                TalroVia.Application.Settings.SettingsCatalog.SalespersonCommission.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
                TalroVia.Application.Settings.SettingValue.FromFlag(true), ConsequenceAccepted: true));
            host.Users.Update(host.Users.Find(owner)! with { IsSalesperson = true, CommissionRateBp = 500 });
            screen.RequestCommand(SalesCommand.ChooseSalesperson);
            await StartTests.Until(() => screen.SalespersonModal!.IsOpen && screen.SalespersonModal.Chooser.HasRows);
            screen.SalespersonModal!.Enter();
            // The owner is chosen as salesperson while still marked, then unmarked before the sale
            // is paid, so the ledger must hold no entry for the owner.
            host.Users.Update(host.Users.Find(owner)! with { IsSalesperson = false });
            await SellAsync(view, screen, window, cashFirst: null);
            Assert.Empty(host.CommissionLedger.EntriesUpTo(owner, DateOnly.MaxValue));
        });

    /// <summary>A return of two phones names each line's unit, and the other line's serial typed on a line is said at once.</summary>
    [AvaloniaFact]
    public async Task A_device_returns_lines_name_their_units_and_the_other_lines_serial_is_said_at_once() =>
        await ReturnsAtTheCounterAsync(async (host, view, screen, window) =>
        {
            // A second location is added at the branch before the units are taken in.
            host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = Guid.NewGuid(), BranchUid = host.BranchUid, Name = "Shop floor" });
            var created = await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Zentel Z9",
                Price = Money.FromDecimal(54000m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000777009", SerialCaptureMode = SerialCaptureMode.OneCode });
            // A separate shell window takes the two units in from the Devices page as opening
            // stock at 45,000 each; it is closed before selling.
            var (shown, shell, unitsWindow) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.ProductsDevices));
            var page = Assert.IsType<SerialNumbersPageViewModel>(shown[^1].DataContext);
            page.BeginAdd(created.Result.ProductUid);
            await StartTests.Until(() => page.Add.AllGroups.Count == 1);
            page.Add.SelectedReason = page.Add.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
            page.Add.AllGroups[0].CostField.Text = "45000";
            foreach (string serial in new[] { "ZT9A0001", "ZT9U0410" })
            {
                // Each serial is typed into the scan field and promoted into the group; posting
                // must return a result.
                page.Add.AllGroups[0].ScanField.Text = serial;
                page.Add.AllGroups[0].PromoteScan();
            }
            Assert.NotNull(await page.Add.PostAsync());
            unitsWindow.Close();
            // Each scan of the shared barcode opens the serial dialog, where the unit's serial is
            // chosen; the first makes one line, the second a second line.
            foreach (string serial in new[] { "ZT9A0001", "ZT9U0410" })
            {
                Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(view).OfType<ProductSearchField>().Single())
                    .OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
                Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(window, "8964000777009");
                Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
                await StartTests.Until(() => screen.IsSerialDialogOpen);
                screen.SerialDialogCode = serial;
                screen.ChooseSerialFromDialog();
                await StartTests.Until(() => screen.Lines.Count == (serial == "ZT9A0001" ? 1 : 2));
            }
            screen.RequestCommand(SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is not null);
            screen.Payment!.ApplyEntered();
            await screen.Payment.ConfirmAsync(CancellationToken.None);
            await StartTests.Until(() => screen.IsCompletionOpen, () => screen.Payment?.Refusal ?? string.Empty);
            screen.RequestCommand(SalesCommand.NewSale);
            await StartTests.Until(() => !screen.IsCompletionOpen);
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.ReturnFlow is { HasReceipts: true });
            ReturnFlowViewModel flow = screen.ReturnFlow!;
            flow.OpenSale(flow.Receipts[0].Uid);
            await StartTests.Until(() => flow.IsSelectStep);
            // The second line's name must carry its unit's serial.
            Assert.Contains("ZT9U0410", flow.Lines[1].Name);
            flow.ToggleLine(flow.Lines[0].Uid);
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
            var device = Assert.IsType<ReturnDeviceStepViewModel>(flow.Lines[0].Device);
            // Typing the second line's serial on the first line's device step must be flagged at
            // once as a mismatch naming another line.
            device.Text = "ZT9U0410";
            Assert.True(device.IsMismatch);
            Assert.Contains("another line", device.MismatchLead);
        });
    /// <summary>A return void refused for stock gives the quantity as the shop writes it.</summary>
    [AvaloniaFact]
    public async Task A_return_void_refused_for_stock_gives_the_quantity_in_the_shops_format() =>
        await ReturnsAtTheCounterAsync(async (host, view, screen, window) =>
        {
            // The soap is created with a barcode and no stock taken in.
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Neem Soap",
                Price = Money.FromDecimal(95m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000777010" });
            Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(view).OfType<ProductSearchField>().Single())
                .OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(window, "8964000777010");
            Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is not null);
            screen.Payment!.ApplyEntered();
            await screen.Payment.ConfirmAsync(CancellationToken.None);
            await StartTests.Until(() => screen.IsCompletionOpen);
            screen.RequestCommand(SalesCommand.NewSale);
            await StartTests.Until(() => !screen.IsCompletionOpen);
            // The soap sold from none on hand comes back to the shelf, so voiding the return would take it below zero.
            var (flow, sale) = await ReturnLineAsync(screen, 0);
            flow.Confirm();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // Sold 1 from 0 on hand leaves −1 and the return brings it back to 0, so voiding the
            // return would leave −1; the refusal must give the 0 as the shop writes quantities.
            var (shown, shell, pageWindow) = StartTests.OpenShell(host);
            Assert.True(shell.NavigateTo(NavigationDestination.Returns));
            var returns = Assert.IsType<ReturnsHistoryViewModel>(shown[^1].DataContext);
            await returns.LoadAsync();
            await returns.OpenAsync(Assert.Single(host.ReturnDocuments.ForSale(sale)).Uid);
            returns.BeginVoiding();
            returns.VoidReason = "Soap was not opened after all";
            await returns.ConfirmVoidAsync();
            Assert.Equal("Only 0 piece of Neem Soap is in stock, too few to take back.", returns.ReceiptMessage);
            pageWindow.Close();
        });

    /// <summary>Reports, Dashboard: "Choose dates" shows the From and To boxes, and the cards follow the dates chosen there.</summary>
    [AvaloniaFact]
    public async Task Choose_dates_on_the_dashboard_shows_the_date_boxes_and_the_cards_follow_them()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.ReportsDashboard);
            window.Content = shown.Last();
            var dashboard = Assert.IsType<DashboardViewModel>(shown.Last().DataContext);
            await StartTests.Until(() => dashboard.HasTrend);
            var view = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(shown.Last());
            // The first ComboBox on the page is set to the Custom preset, which must show both
            // date pickers.
            view.OfType<ComboBox>().First().SelectedItem = dashboard.Presets.Single(choice => choice.Preset == TalroVia.Application.Reporting.ReportPreset.Custom);
            window.UpdateLayout();
            var pickers = view.OfType<CalendarDatePicker>().ToList();
            Assert.All(pickers, picker => Assert.True(picker.IsEffectivelyVisible));
            // To is 20 days before today and From six days before that, a seven-day range.
            DateOnly to = DateOnly.FromDateTime(DateTime.Today).AddDays(-20);
            pickers[0].SelectedDate = to.AddDays(-6).ToDateTime(TimeOnly.MinValue);
            pickers[1].SelectedDate = to.ToDateTime(TimeOnly.MinValue);
            // The trend must end on the chosen To day, compared as the formatter's business date.
            await StartTests.Until(() => dashboard.Trend.Count > 0 && dashboard.Trend[^1].Day == dashboard.Formatter.BusinessDate(to));
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Customers, Credit limit: a customer in credit is offered the limit the till allows, not the limit plus the credit.</summary>
    [AvaloniaFact]
    public async Task The_credit_limit_dialog_gives_a_customer_in_credit_only_the_limit_the_till_allows()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Guid uid = (await host.CustomerAdmin.Create.InvokeAsync(host.Permissions.BeginActionAs(), new CustomerEdit { Name = "Nadia Rauf", Phone = "03451239876" })).Result.Uid;
            // An opening balance of 300 dated a day back, with the flag false, leaves the customer
            // holding credit.
            await host.Khata.SetOpeningBalance.InvokeAsync(host.Permissions.BeginActionAs(),
                new OpeningBalanceEntry(uid, Money.FromDecimal(300m, host.BaseCurrency), false, host.Clock.Effective.AddDays(-1), string.Empty));
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.CustomerList);
            var customers = Assert.IsType<CustomersViewModel>(shown.Last().DataContext);
            await customers.OpenCustomerAsync(uid);
            await customers.Account!.EditCreditLimitAsync();
            CreditLimitViewModel limit = customers.Account.CreditLimitPanel!;
            limit.SelectedMode = limit.Modes.Single(mode => mode.Mode == CreditLimitMode.Fixed);
            limit.LimitText = "1000";
            // With a 1,000 fixed limit and 300 of credit, the sentence must offer 1,000 still
            // available, not 1,000 + 300 = 1,300.
            Assert.Equal("Nadia Rauf may owe up to Rs. 1,000.00. Owes Rs. 0.00 now, so Rs. 1,000.00 is still available.", limit.Sentence);
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
