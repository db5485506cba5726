using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Localisation;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Composition;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>The sales counter as the host composes it, signed in as the administrator, over a fresh shop with one product.</summary>
public sealed class SalesCounterTests
{
    /// <summary>
    /// Typed or scanned by most tests to put the non-stocked Blue Widget on the sale;
    /// OpenCounterAsync creates that product under this code, and the tests that launch the host
    /// themselves create the same product under it again.
    /// </summary>
    private const string Barcode = "8964000123457";

    /// <summary>A stocked product with nothing on hand.</summary>
    private const string StockedBarcode = "8964000123461";

    /// <summary>
    /// Builds the counter every test in this class that does not launch its own host works on. It
    /// launches and prepares the host, seeds the shop, creates the Blue and Red Widgets, runs
    /// prepare, opens the shell, steps to the sales screen and moves its view into the returned
    /// window. The close action owns the teardown of everything made here, so a caller must run it
    /// exactly once, normally in a finally block, or the data folder and host stay behind.
    /// </summary>
    private static async Task<(SalesView View, SalesViewModel Screen, Window Window, Action Close)> OpenCounterAsync(
        Func<ApplicationHost, Task>? prepare = null)
    {
        // The folder is the data folder the launch works in, and the launch handle and host are
        // both disposed by the close action before the folder is deleted.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        // The shop the first run sets up, with its administrator signed in.
        await StartTests.SeedShopAsync(host);
        // Each catalog action runs under a fresh BeginActionAs() from the signed-in administrator.
        // The Blue Widget is NonStocked, so selling it never depends on stock; the Red Widget
        // takes the default type and, as StockedBarcode says, is stocked with nothing on hand.
        await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(100m, host.BaseCurrency), UnitCode = "piece", Barcode = Barcode, Type = ProductType.NonStocked });
        await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Red Widget", Price = Money.FromDecimal(50m, host.BaseCurrency), UnitCode = "piece", Barcode = StockedBarcode });
        // The prepare step runs after both widgets exist but before the shell is opened, so
        // settings, printers, stock or captured host references it sets up are in place when the
        // counter is first composed.
        if (prepare is not null) await prepare(host);
        var (shown, shell, window) = StartTests.OpenShell(host);
        // The shell ignores a move to the screen already selected: step away first.
        shell.NavigateTo(NavigationDestination.Customers);
        // shown collects every view the shell has put up; clearing it after the step away means
        // the Single below sees only the sales view, and fails the test if navigation produced
        // none or more than one.
        shown.Clear();
        Assert.True(shell.NavigateTo(NavigationDestination.Sales));
        SalesView view = Assert.IsType<SalesView>(Assert.Single(shown));
        // The sales view is moved into this window and laid out before OnPageShown runs, so
        // visual-tree lookups in the tests find its controls; RunJobs then runs the focus and load
        // work that showing the page posted.
        window.Content = view;
        window.UpdateLayout();
        view.OnPageShown(true);
        Dispatcher.UIThread.RunJobs();
        // The teardown closes the window and flushes the UI queue first, so the view's posted
        // closing work runs while the host is still alive; only then are the host and the launch
        // disposed.
        return (view, Assert.IsType<SalesViewModel>(view.DataContext), window, () =>
        {
            window.Close();
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            // Deleting the folder comes last and recursively, after every holder of files in it
            // has been disposed.
            Directory.Delete(folder, recursive: true);
        });
    }


    /// <summary>Types <paramref name="code"/> into the counter's product entry and presses Enter, as a cashier or scanner does.</summary>
    private static void Enter(SalesView view, Window window, string code)
    {
        // The product search field is a templated control, so its inner text box is found by its
        // template part name; Single fails the test if the template holds no such box or more than
        // one.
        TextBox box = view.GetVisualDescendants().OfType<ProductSearchField>().Single()
            .GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box");
        box.Focus();
        // KeyTextInput delivers the code as text input to the focused box, and the Enter press
        // then submits it. RunJobs runs what the key handlers posted, but product lookup may
        // finish later, so callers still wait on the cart with StartTests.Until.
        window.KeyTextInput(code);
        window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Puts the Blue Widget on the sale and opens its payment on the method named <paramref name="method"/>.</summary>
    private static async Task<PaymentViewModel> PayForWidgetAsync(SalesView view, SalesViewModel screen, Window window, string method)
    {
        // Shared lead-in for the payment tests: one Blue Widget at 100.00 in the cart, the payment
        // opened, and the method chosen by its display name. The method is looked up by Name and
        // selected by its Uid; Single throws if no method or more than one carries that name, so a
        // test naming an unknown method fails here rather than later.
        Enter(view, window, Barcode);
        await StartTests.Until(() => screen.Lines.Count == 1);
        screen.RequestCommand(SalesCommand.OpenPayment);
        await StartTests.Until(() => screen.Payment is not null);
        // The payment view model is returned so the caller can enter amounts, add tenders or
        // subscribe to Settled before the payment is taken.
        screen.Payment!.SelectMethod(screen.Payment.Methods.Single(each => each.Name == method).Uid);
        return screen.Payment;
    }

    [AvaloniaFact]
    public async Task A_barcode_typed_into_the_product_entry_and_Enter_adds_the_line()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            // The first scan checks the barcode path on a product that never checks stock, and the
            // second checks the stocked path on a product with none on hand.
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            Assert.Equal("Blue Widget", screen.Lines[0].Name);
            // A stocked product with nothing on hand goes on the sale too: the shop allows stock below zero.
            Enter(view, window, StockedBarcode);
            await StartTests.Until(() => screen.Lines.Count == 2);
            Assert.Equal("Red Widget", screen.Lines[1].Name);
            // One Blue and one Red Widget, each on its own line with quantity 1, add up to the
            // total quantity of 2.
            Assert.Equal("Total quantity: 2", screen.TotalQuantityText);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Holding_a_cart_asks_on_the_confirm_card_and_parks_the_sale_once_confirmed()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            // Holding opens the confirm card instead of parking at once; the card must be open
            // before its button is looked up, or the Single below would find nothing.
            screen.RequestCommand(SalesCommand.HoldSale);
            await StartTests.Until(() => screen.Confirm.IsOpen);
            window.UpdateLayout();
            Button confirm = view.GetVisualDescendants().OfType<Button>().Single(each => each.Name == "ConfirmCardButton");
            // IsEffectivelyVisible checks the button and every ancestor, so a card hidden by a
            // collapsed parent fails here even if the button itself is visible.
            Assert.True(confirm.IsEffectivelyVisible);
            string told = string.Empty;
            // The handler is attached before the click because the toast is raised while the hold
            // is confirmed; subscribing afterwards would leave told empty.
            screen.ToastRaised += (_, toast) => told = toast.Text;
            // The prompt's Name is the label the held sale is stored under, and the toast captured
            // above is checked for it.
            screen.Confirm.Prompt!.Name = "Table 4";
            // Raising the routed Click event runs the button's click handling and command as a
            // real click would, without needing pointer coordinates.
            confirm.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await StartTests.Until(() => !screen.Confirm.IsOpen && screen.Lines.Count == 0);
            // The status names the sale as it was held, and the emptied cart is the walk-in's again.
            Assert.Contains("Table 4", told);
            Assert.Equal("Walk-in customer", screen.CustomerName);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_return_shortcut_pressed_in_the_product_entry_opens_the_return_flow()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            // The search box is given focus first, so the Ctrl+R press below reaches the counter
            // while the box holds the keyboard, as it does for a cashier mid-entry.
            view.GetVisualDescendants().OfType<ProductSearchField>().Single()
                .GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            window.KeyPress(Key.R, RawInputModifiers.Control, PhysicalKey.R, null);
            await StartTests.Until(() => screen.IsReturnFlowOpen);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Return_opens_the_return_flow_in_place_of_the_cart()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.IsReturnFlowOpen);
            window.UpdateLayout();
            ReturnFlowView flow = view.GetVisualDescendants().OfType<ReturnFlowView>().Single();
            Assert.True(flow.IsEffectivelyVisible);
            // The cart layer is checked by its own IsVisible, not IsEffectivelyVisible, so the
            // assertion proves the layer itself was hidden rather than merely covered by a hidden
            // ancestor.
            Assert.False(view.FindControl<Control>("CartLayer")!.IsVisible);
            // The return flow's own search box must be visible inside the flow, showing that the
            // flow shows its entry step and not just an empty frame.
            Assert.True(flow.GetVisualDescendants().OfType<ScanField>().Single(each => each.Name == "ReturnSearchBox").IsEffectivelyVisible);
        }
        finally
        {
            close();
        }
    }
    [AvaloniaFact]
    public async Task The_return_flows_match_list_scrolls_to_the_selected_sale()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.IsReturnFlowOpen);
            ReturnFlowViewModel flow = screen.ReturnFlow!;
            // The flow's opening load is awaited first, so it cannot replace the matches that
            // ShowMatches puts in next.
            await flow.PendingWork;
            // Forty made-up sale summaries fill the match list, numbered INV-000001 to INV-000040
            // by the six-digit format; every summary shares the same amount and customer, because
            // only their count and order matter to the scrolling.
            flow.ShowMatches([.. Enumerable.Range(1, 40).Select(number => new SaleSummary(Guid.NewGuid(), $"INV-{number:000000}",
                new DateOnly(2026, 3, 1), DateTimeOffset.UtcNow, Money.FromDecimal(100m, Currency.Pkr), Guid.Empty, "Walk-in", Guid.Empty, Guid.Empty, 1, 1))], false, string.Empty);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            // Index 39 is the fortieth and last row, far enough down that the list must scroll to
            // show it.
            flow.SelectedMatchIndex = 39;
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            ScrollViewer matches = view.GetVisualDescendants().OfType<ScrollViewer>().Single(each => each.Name == "MatchScroller");
            // The last sale's row is brought up into the list's viewport.
            RecordRow last = matches.GetVisualDescendants().OfType<RecordRow>().Single(each => Equals(each.Tag, flow.Receipts[39].Uid));
            // TranslatePoint maps the row's top-left corner into the scroller's coordinates.
            // Offset.Y > 0 proves the list scrolled, and the row counts as shown when its top is
            // at or below zero and its bottom is within the viewport height, with 0.5 allowed for
            // sub-pixel rounding in layout.
            double top = Avalonia.VisualExtensions.TranslatePoint(last, default, matches)!.Value.Y;
            Assert.True(matches.Offset.Y > 0 && top >= 0 && top + last.Bounds.Height <= matches.Viewport.Height + 0.5);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_typed_invoice_discount_is_taken_off_and_a_cash_sale_ends_on_its_completion_until_New_sale()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.ApplyInvoiceDiscount);
            await StartTests.Until(() => screen.TenderBillDiscountPromptOpen);
            // The discount field takes the amount as typed; PerformHighlightedDiscountChoiceAsync
            // runs the prompt's highlighted choice, the same choice Enter runs, so 10 off the
            // 100.00 bill leaves 90.
            screen.DiscountField.Text = "10";
            await screen.PerformHighlightedDiscountChoiceAsync();
            await StartTests.Until(() => !screen.TenderBillDiscountPromptOpen);
            // DominantTotals must hold exactly one row, the amount due, and with 100 less 10 it
            // reads 90.
            Assert.Contains("90", screen.DominantTotals.Single().AmountText);
            // The ladder names the bill discount as the invoice's, not as an item discount.
            Assert.Contains("10", Assert.Single(screen.LadderTotals, row => row.Label == "Invoice discount").AmountText);

            screen.RequestCommand(SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is not null);
            window.UpdateLayout();
            // The first Enter applies the amount in the box; the second, with nothing new typed, takes the payment.
            Dispatcher.UIThread.RunJobs();
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await StartTests.Until(() => screen.IsCompletionOpen);
            // Past the step change's pause, ↓ passes the A4 invoice and Enter makes the highlighted copy: the WhatsApp one asks for the number.
            await Task.Delay(600);
            Dispatcher.UIThread.RunJobs();
            window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await StartTests.Until(() => screen.Completion!.IsSharePromptOpen);
            // Escape closes the prompt and leaves the completion; a second Escape starts the next sale, as its keys say.
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            // Checked straight after the first Escape with no wait, which shows the prompt closes
            // on the key itself and not on queued work.
            Assert.True(screen.IsCompletionOpen && !screen.Completion!.IsSharePromptOpen);
            Dispatcher.UIThread.RunJobs();
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            await StartTests.Until(() => !screen.IsCompletionOpen && screen.Lines.Count == 0);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Escape_on_the_owners_stock_warning_answers_it_as_Cancel_and_frees_the_counter()
    {
        // Setting the negative stock policy to with_approval before the counter opens makes a scan
        // of the Red Widget, which has nothing on hand, ask for approval instead of going straight
        // on the sale.
        var (view, screen, window, close) = await OpenCounterAsync(host => host.SettingsAdministration.General.InvokeAsync(host.Permissions.BeginActionAs(),
            new SettingChange(SettingsCatalog.NegativeStockPolicySetting.Id, SettingScope.Business, Guid.Empty, SettingValue.FromText("with_approval"), ConsequenceAccepted: true)));
        try
        {
            Enter(view, window, StockedBarcode);
            // The scan does not add the line while the approval prompt is open; the line is added
            // only if the prompt is answered with Continue.
            await StartTests.Until(() => screen.IsApprovalOpen);
            // The owner answers on their own authority: nobody else is asked for.
            Assert.False(screen.ApprovalPrompt!.ShowsNobodyNotice);
            // The search box keeps the keyboard under the prompt; Escape still reaches the prompt.
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            await StartTests.Until(() => !screen.IsApprovalOpen);
            // Escape answered the prompt as Cancel, so the cart stays empty and the counter is
            // free for the next scan.
            Assert.Empty(screen.Lines);
            // The scan was answered, so the next one asks again and Continue adds its line.
            Enter(view, window, StockedBarcode);
            await StartTests.Until(() => screen.IsApprovalOpen);
            // Continue is called on the prompt's view model directly, and the line then goes on
            // the sale.
            screen.ApprovalPrompt!.Continue();
            await StartTests.Until(() => !screen.IsApprovalOpen && screen.Lines.Count == 1);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task After_a_sale_to_a_named_customer_the_next_cart_is_the_walk_ins()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            // The customer is made from the picker's quick add, so the sale moves from the walk-in
            // to a named customer without leaving the counter.
            screen.RequestCommand(SalesCommand.SelectCustomer);
            await StartTests.Until(() => screen.IsCustomerPickerOpen);
            screen.CustomerQuickAddName = "Bilal Khan";
            screen.CustomerQuickAddPhone = "03214567890";
            await screen.CreateCustomerFromSearchAsync();
            // The second lambda gives the failure message, so a timeout reports the customer name
            // the screen actually shows.
            await StartTests.Until(() => screen.CustomerName == "Bilal Khan", () => screen.CustomerName);
            // Chosen again by a search, the side panel shows him.
            screen.RequestCommand(SalesCommand.SelectCustomer);
            await StartTests.Until(() => screen.IsCustomerPickerOpen);
            screen.CustomerSearchTerm = "Bilal";
            screen.ChooseSelectedCustomer();
            // The side panel is found once and kept, so the same control is checked again after
            // the next sale starts.
            ItemsControl panel = view.FindControl<ItemsControl>("CustomerItems")!;
            Assert.Equal("Bilal Khan", Assert.IsType<CounterCustomerViewModel>(Assert.Single(panel.Items)).Name);
            await PayForWidgetAsync(view, screen, window, "Cash");
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            // ApplyEntered applies whatever the amount box holds and TakePayment settles the sale,
            // the same two steps the two Enter presses take in the cash-sale test.
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // NewSale leaves the completion and must put the walk-in back on the counter; the
            // Until waits for both together.
            screen.RequestCommand(SalesCommand.NewSale);
            await StartTests.Until(() => !screen.IsCompletionOpen && screen.CustomerName == "Walk-in customer", () => screen.CustomerName);
            // The walk-in's side panel names nobody, and the next payment's customer link reads walk-in.
            Assert.Empty(panel.Items);
            // The barcode is set on the view model and submitted directly, without keys, because
            // this part only checks whose name the next payment carries.
            screen.EntryText = Barcode;
            screen.Submit();
            screen.RequestCommand(SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is not null);
            Assert.Equal("Walk-in customer", screen.Payment!.CustomerName);
        }
        finally
        {
            close();
        }
    }

    /// <summary>Sells the Blue Widget (100.00) in cash with 10 % off the whole bill, and answers its receipt.</summary>
    private static async Task<TalroVia.Application.Printing.FinalisedDocumentReceipt> SellWithBillDiscountAsync(SalesView view, SalesViewModel screen, Window window)
    {
        Enter(view, window, Barcode);
        await StartTests.Until(() => screen.Lines.Count == 1);
        screen.RequestCommand(SalesCommand.ApplyInvoiceDiscount);
        await StartTests.Until(() => screen.TenderBillDiscountPromptOpen);
        screen.DiscountField.Text = "10";
        await screen.PerformHighlightedDiscountChoiceAsync();
        screen.RequestCommand(SalesCommand.OpenPayment);
        await StartTests.Until(() => screen.Payment is not null);
        TalroVia.Application.Printing.FinalisedDocumentReceipt? receipt = null;
        // The handler is attached before TakePayment because Settled fires while the payment is
        // taken.
        screen.Payment!.Settled += (_, settled) => receipt = settled.Outcome.Completion?.Receipt;
        window.UpdateLayout();
        PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
        paying.ApplyEntered();
        paying.TakePayment();
        await StartTests.Until(() => receipt is not null && screen.IsCompletionOpen);
        return receipt!;
    }

    [AvaloniaFact]
    public async Task A_discounted_sales_receipt_prints_lines_that_add_up_to_its_subtotal()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            var receipt = await SellWithBillDiscountAsync(view, screen, window);
            // With 10 taken off the whole bill, the single line still totals 100.00 and equals the
            // line subtotal; the discount lives in the bill's totals, so the lines printed add up
            // to the subtotal and not to the 90 paid.
            Assert.Equal(receipt.Totals.LineSubtotal, Assert.Single(receipt.Lines).LineTotal);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_bill_discount_counts_once_in_the_tills_gross_sales_discounts_and_net_sales()
    {
        ApplicationHost? host = null;
        // The prepare step only captures the host, so the test can open a register session on it
        // before the sale.
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            // The session opens with a 1000 float in the base currency; the sale then runs inside
            // it, so the session totals below count it.
            await host!.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                host.RegisterUid!.Value, Money.FromDecimal(1000m, host.BaseCurrency), string.Empty, string.Empty), TestContext.Current.CancellationToken);
            await SellWithBillDiscountAsync(view, screen, window);
            // LatestFor returns the register's newest session, the one opened above, and its
            // totals are read in the base currency.
            var totals = host.SessionTotals.Read(host.RegisterSessions.LatestFor(host.RegisterUid.Value).Uid, host.BaseCurrency);
            // Gross sales stay at the undiscounted 100, discounts hold the 10 as -10, and net
            // sales are 100 - 10 = 90. Counting the discount twice would have shown a gross of 90
            // or discounts of -20.
            Assert.Equal((100m, -10m, 90m), (totals.GrossSales.ToDecimal(), totals.Discounts.ToDecimal(), totals.NetSales.ToDecimal()));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_discounted_sales_page_shows_its_summary_rows_above_the_total()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            var receipt = await SellWithBillDiscountAsync(view, screen, window);
            // A second shell window is opened over the same host; shown collects each page it puts
            // up, so after navigating, its last entry is the sales history page.
            var (shown, shell, pageWindow) = StartTests.OpenShell(host!);
            Assert.True(shell.NavigateTo(NavigationDestination.SalesHistory));
            var page = Assert.IsType<SalesHistoryView>(shown.Last());
            // The page is opened on the receipt's document Uid, so it shows the discounted sale
            // just made.
            await Assert.IsType<SalesHistoryViewModel>(page.DataContext).OpenAsync(receipt.DocumentUid, TestContext.Current.CancellationToken);
            pageWindow.Content = page;
            pageWindow.UpdateLayout();
            // Only the text blocks inside the document summary are gathered, so "Discount" and
            // "10.00" must come from the summary rows and not from elsewhere on the page.
            var texts = page.GetVisualDescendants().OfType<DocumentSummary>().Single().GetVisualDescendants().OfType<TextBlock>().Select(text => text.Text).ToList();
            Assert.Contains("Discount", texts);
            Assert.Contains("10.00", texts);
            pageWindow.Close();
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_return_receipt_of_a_discounted_sale_prints_lines_that_add_up_and_no_account_credit_it_did_not_give_and_its_message_names_the_return()
    {
        ApplicationHost? host = null;
        // This prepare step configures a receipt printer and sets two receipt footer settings
        // before the counter opens, so both the sale and its return print with them.
        var (view, screen, window, close) = await OpenCounterAsync(prepare: async opened =>
        {
            host = opened;
            // Nothing listens on this port, so what is sent to the printer stays in the print queue to be read.
            await opened.ConfigurePrinter.InvokeAsync(opened.Permissions.BeginActionAs(), new TalroVia.Application.Printing.PrinterConfigurationRequest(
                Guid.NewGuid(), "Counter", "127.0.0.1:9", TalroVia.Application.Printing.PaperWidth.Mm80, null, false, true, true));
            // A footer line set to Large prints double size.
            foreach (var (setting, value) in new[] { (SettingsCatalog.ReceiptDesignFooterLines.Id, "Come again"), (SettingsCatalog.ReceiptDesignFooterSizes.Id, "2") })
                await opened.SettingsAdministration.Receipt.InvokeAsync(opened.Permissions.BeginActionAs(), new SettingChange(
                    setting, SettingScope.Business, Guid.Empty, SettingValue.FromText(value), ConsequenceAccepted: true));
        });
        try
        {
            await SellWithBillDiscountAsync(view, screen, window);
            // NewSale closes the sale's completion before the return starts; the return flow is
            // then waited on until it has receipts to offer.
            screen.RequestCommand(SalesCommand.NewSale);
            await StartTests.Until(() => !screen.IsCompletionOpen);
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.ReturnFlow is { HasReceipts: true });
            ReturnFlowViewModel flow = screen.ReturnFlow!;
            // Receipts[0] is the sale just made, the only sale this test has taken.
            flow.OpenSale(flow.Receipts[0].Uid);
            await StartTests.Until(() => flow.IsSelectStep);
            flow.ToggleLine(flow.Lines[0].Uid);
            // The reason picker is answered only if ticking the line opened it, so the steps work
            // whether or not a reason is asked for.
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
            flow.Continue();
            await StartTests.Until(() => flow.IsSettleStep);
            flow.Confirm();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // Asking for the receipt queues a print job; because the printer never answers, the
            // job stays pending and can be read back below.
            await screen.Completion!.PerformAsync(CompletionDestination.Receipt, null);
            // The return's job is picked by its RTN business-number prefix, which also leaves out
            // the sale's own receipt job; Single fails if more than one return job is pending.
            var job = host!.PrintJobs.Pending().Single(each => each.BusinessNumber.StartsWith("RTN", StringComparison.Ordinal));
            // Latin1 maps each byte to one character, so the printer's control bytes survive into
            // the string and the regular expressions below can match them.
            string printed = System.Text.Encoding.Latin1.GetString(job.Payload.Span);
            // The line reads before the discount, as the Subtotal (100.00) under it does; the refund went to cash.
            Assert.Matches(@"x 100\.00 +100\.00", printed);
            Assert.DoesNotContain("Credited to account", printed);
            Assert.Matches("\x1D!\x11 *Come again", printed);
            // The share destination builds the completion's message, which must name the return by
            // its RTN number and carry its total.
            await screen.Completion.PerformAsync(CompletionDestination.WhatsAppPdf, null);
            Assert.Matches(@": return RTN-\d+, total ", screen.Completion.ShareMessage);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_sale_reopened_for_correction_and_paid_again_finishes_and_ends_the_correction()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            // The register session is opened so the sale and its paid-again correction both land
            // in a live session.
            await host!.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                host.RegisterUid!.Value, Money.FromDecimal(1000m, host.BaseCurrency), string.Empty, string.Empty), TestContext.Current.CancellationToken);
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Cash");
            Guid sale = Guid.Empty;
            // The handler keeps the finalised sale's document Uid, the sale the correction is
            // started on below.
            payment.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            screen.RequestCommand(SalesCommand.NewSale);
            await StartTests.Until(() => !screen.IsCompletionOpen);

            // The correction is begun on the host with a reason and must report Opened; a refusal
            // shows here as another kind.
            SaleCorrectionStart start = await host.BeginSaleCorrectionAsync(host.Permissions.BeginActionAs(), sale, "Wrong size", TestContext.Current.CancellationToken);
            Assert.Equal(SaleCorrectionStartKind.Opened, start.Kind);
            // Nothing is entered before the payment is requested, so it pays for whatever the
            // opened correction holds on the counter.
            screen.RequestCommand(SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is not null);
            window.UpdateLayout();
            // The payment view is looked up again because a new payment opened, and the earlier
            // reference belongs to the first sale's payment.
            paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            // The corrected sale finishes, and its emptied cart ends the correction on the screen.
            await StartTests.Until(() => screen.IsCompletionOpen && screen.CorrectionOf is null);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task An_other_item_sold_with_Ctrl_I_and_returned_reads_back_in_the_sales_report_and_the_returns_detail()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            view.GetVisualDescendants().OfType<ProductSearchField>().Single()
                .GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            window.KeyPress(Key.I, RawInputModifiers.Control, PhysicalKey.I, null);
            await StartTests.Until(() => screen.IsOtherItemOpen);
            screen.OtherItemNameField.Text = "Paper gift bag";
            screen.OtherItemPriceField.Text = "90";
            // Confirming adds the named item at 90 as a sale line without a catalog product.
            await screen.ConfirmOtherItemAsync();
            await StartTests.Until(() => screen.Lines.Count == 1);
            // A catalog product is added next, so the sale has two lines and the return below must
            // pick the bag out by name.
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 2);
            screen.RequestCommand(SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is not null);
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            screen.RequestCommand(SalesCommand.NewSale);
            await StartTests.Until(() => !screen.IsCompletionOpen);

            // The bag goes back; its return line is stored as the sale line was.
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.ReturnFlow is { HasReceipts: true });
            ReturnFlowViewModel flow = screen.ReturnFlow!;
            flow.OpenSale(flow.Receipts[0].Uid);
            await StartTests.Until(() => flow.IsSelectStep);
            // The bag's line is found by its name prefix, case ignored; Single fails if the return
            // shows no such line or more than one.
            flow.ToggleLine(flow.Lines.Single(line => line.Name.StartsWith("Paper", StringComparison.OrdinalIgnoreCase)).Uid);
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
            flow.Continue();
            await StartTests.Until(() => flow.IsSettleStep);
            flow.Confirm();
            await StartTests.Until(() => screen.IsCompletionOpen);

            // The dashboard's sales read and the return's detail both read the bag back.
            DateOnly today = DateOnly.FromDateTime(DateTime.UtcNow);
            var summary = host!.SalesReports.Read(TalroVia.Application.Reporting.SalesSummaryRequest.For(
                new TalroVia.Application.Reporting.ReportRange(today.AddDays(-1), today.AddDays(1))), includeCost: true);
            // includeCost is asked for, and the products in the summary must still include the
            // bag, which has no catalog product behind it.
            Assert.Contains(summary.Products, product => product.ProductName.StartsWith("Paper", StringComparison.OrdinalIgnoreCase));
            var returned = (await host.ReturnList.InvokeAsync(host.Permissions.BeginActionAs(), new ReturnHistorySearch(), TestContext.Current.CancellationToken)).Result!;
            // The only return in the shop is read back by its Uid, and its single line must carry
            // the bag's name.
            var detail = await host.ReturnDetails.InvokeAsync(host.Permissions.BeginActionAs(), Assert.Single(returned.Page.Rows).Uid, TestContext.Current.CancellationToken);
            Assert.StartsWith("Paper", Assert.Single(detail.Result!.Lines).Line.ProductName, StringComparison.OrdinalIgnoreCase);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_named_customers_cash_sale_voided_pays_the_money_back_and_the_books_still_agree()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            await host!.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                host.RegisterUid!.Value, Money.FromDecimal(1000m, host.BaseCurrency), string.Empty, string.Empty), TestContext.Current.CancellationToken);
            // The sale goes to a named customer, so a void that left money owed would show as
            // credit on that customer's account.
            screen.RequestCommand(SalesCommand.SelectCustomer);
            await StartTests.Until(() => screen.IsCustomerPickerOpen);
            screen.CustomerQuickAddName = "Bilal Khan";
            await screen.CreateCustomerFromSearchAsync();
            await StartTests.Until(() => screen.CustomerName == "Bilal Khan", () => screen.CustomerName);
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Cash");
            Guid sale = Guid.Empty;
            payment.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);

            // The void gets the sale's Uid and a reason, with null for the last argument.
            var voided = await host.Returns.Void.InvokeAsync(host.Permissions.BeginActionAs(), new SaleVoid(sale, "Wrong item", null), TestContext.Current.CancellationToken);
            // The cash went back out of the drawer, so nothing is left on the customer's account, and the journal is undone with it.
            Assert.Equal((VoidVerdict.Voided, (Money?)null), (voided.Result.Verdict, voided.Result.CustomerCredit));
            // Account 4000 must net to zero after the sale and its void, with nothing left on it.
            Assert.Equal(0, host.FinancialLedger.NetOnAccount(4000));
            // The on-demand books check runs over the whole ledger and must find it clean after
            // the void.
            Assert.True(host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_cash_return_corrected_counts_its_refund_once_and_a_void_of_the_correction_puts_it_back()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            // The register Uid is read once and used for both the session and the totals read back
            // below.
            var register = host!.RegisterUid!.Value;
            // A local helper that builds base-currency amounts, so the expected cash figures below
            // read as plain numbers.
            Money Of(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            await host.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                register, Of(1000m), string.Empty, string.Empty), TestContext.Current.CancellationToken);
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Cash");
            Guid sale = Guid.Empty;
            payment.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
            window.UpdateLayout();
            view.GetVisualDescendants().OfType<PaymentView>().Single().ApplyEntered();
            view.GetVisualDescendants().OfType<PaymentView>().Single().TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // The ledger figure of account 1000 after the sale is kept as the baseline the
            // refund's movements are measured from.
            long cash = host.FinancialLedger.NetOnAccount(1000);
            var line = host.SaleHistory.Find(sale)!.Lines[0];
            // Back builds a fresh request each call for the same line and quantity, so the first
            // return and the correction's replacement return the same thing.
            NewReturn Back() => new(sale, [new ReturnedLine(line.Uid, line.Quantity) { Reason = "Wrong item" }], string.Empty, string.Empty, null);
            var taken = await host.Returns.Take.InvokeAsync(host.Permissions.BeginActionAs(), Back(), TestContext.Current.CancellationToken);
            // The correction names the first return's document, a reason, and the replacement
            // request built the same way.
            var corrected = await host.Returns.CorrectReturn!.InvokeAsync(host.Permissions.BeginActionAs(),
                new ReturnCorrectionRequest(taken.Result.Document!.Uid, "Reason keyed wrong", Back()), TestContext.Current.CancellationToken);
            Assert.Equal(ReturnCorrectionVerdict.Corrected, corrected.Result.Verdict);
            // The books and the till count the 100 refunded once, as if the original were voided and its replacement taken.
            Assert.True(host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
            // After the correction, account 1000 sits 1_000_000 below the baseline and account
            // 4100 holds 1_000_000, one refund's movement in the ledger's stored units; a refund
            // counted twice would show double on both.
            Assert.Equal((cash - 1_000_000, 1_000_000L), (host.FinancialLedger.NetOnAccount(1000), host.FinancialLedger.NetOnAccount(4100)));
            // Expected cash is 1000 float + 100 sale - 100 refund = 1000, the refund counted once.
            Assert.Equal(Of(1000m), host.SessionTotals.Read(host.RegisterSessions.LatestFor(register).Uid, host.BaseCurrency).ExpectedCash);
            Assert.Equal(ReturnVoidVerdict.Voided, (await host.Returns.VoidReturn!.InvokeAsync(host.Permissions.BeginActionAs(),
                new ReturnVoidRequest(corrected.Result.Return.Document!.Uid, "Keyed in error"), TestContext.Current.CancellationToken)).Result.Verdict);
            Assert.True(host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
            // Voiding the correction returns account 1000 to its baseline and account 4100 to
            // zero.
            Assert.Equal((cash, 0L), (host.FinancialLedger.NetOnAccount(1000), host.FinancialLedger.NetOnAccount(4100)));
            // With the refund undone, expected cash goes back to 1000 + 100 = 1100.
            Assert.Equal(Of(1100m), host.SessionTotals.Read(host.RegisterSessions.LatestFor(register).Uid, host.BaseCurrency).ExpectedCash);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_cash_sale_of_a_closed_till_voided_in_the_next_is_paid_out_of_that_till_which_closes_on_its_real_count()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            var sessions = host!.Sessions;
            var register = host.RegisterUid!.Value;
            Money Of(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            await sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                register, Of(1000m), string.Empty, string.Empty), TestContext.Current.CancellationToken);
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Cash");
            Guid sale = Guid.Empty;
            payment.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
            window.UpdateLayout();
            view.GetVisualDescendants().OfType<PaymentView>().Single().ApplyEntered();
            view.GetVisualDescendants().OfType<PaymentView>().Single().TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // The first session is closed on a count of 1100, its 1000 float plus the 100 cash
            // sale.
            await sessions.Close.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.CloseRegisterSession(
                register, Of(1100m), string.Empty, string.Empty, null), TestContext.Current.CancellationToken);
            // The closed session's Uid is read before the second session opens, while LatestFor
            // still returns it.
            var first = host.RegisterSessions.LatestFor(register).Uid;
            // The second session opens with a 2000 float, so its cash is easy to tell apart from
            // the first's.
            await sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                register, Of(2000m), string.Empty, string.Empty), TestContext.Current.CancellationToken);

            var voided = await host.Returns.Void.InvokeAsync(host.Permissions.BeginActionAs(), new SaleVoid(sale, "Wrong item", null), TestContext.Current.CancellationToken);
            Assert.Equal(VoidVerdict.Voided, voided.Result.Verdict);
            // The 100 paid back leaves the open till; the closed one keeps the sale it took.
            Assert.Equal(Of(1900m), host.SessionTotals.Read(host.RegisterSessions.LatestFor(register).Uid, host.BaseCurrency).ExpectedCash);
            // The closed session keeps its expected 1100, because the void does not reach back
            // into it.
            Assert.Equal(Of(1100m), host.SessionTotals.Read(first, host.BaseCurrency).ExpectedCash);
            await sessions.Close.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.CloseRegisterSession(
                register, Of(1900m), string.Empty, string.Empty, null), TestContext.Current.CancellationToken);
            // Closing on the counted 1900 matches the expected cash, so the variance is zero.
            Assert.Equal(Of(0m), host.RegisterSessions.LatestFor(register).Variance);
            Assert.True(host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_credit_sale_the_finalisation_refuses_says_the_refusals_own_reason()
    {
        // The credit method is enabled through a copy of its listed configuration made with
        // `with`, before the counter reads its methods.
        var (view, screen, window, close) = await OpenCounterAsync(host => host.ConfigurePaymentMethod.InvokeAsync(host.Permissions.BeginActionAs(),
            host.PaymentMethods.List().Single(method => method.BehaviourClass == TalroVia.Domain.Payments.PaymentBehaviourClass.Credit) with { IsEnabled = true }));
        try
        {
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Credit");
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            // The failure message reports whatever refusal text the payment holds when the wait
            // times out.
            await StartTests.Until(() => payment.HasRefusal, () => payment.Refusal);
            // The counter is still on the walk-in, and the refusal names that reason rather than a
            // general failure.
            Assert.Equal("Choose a customer to sell on credit. A walk-in customer cannot buy on credit.", payment.Refusal);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_refused_credit_sale_takes_nothing_more_and_cancelling_it_abandons_its_operation()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(opened => { host = opened; return opened.ConfigurePaymentMethod.InvokeAsync(opened.Permissions.BeginActionAs(),
            opened.PaymentMethods.List().Single(method => method.BehaviourClass == TalroVia.Domain.Payments.PaymentBehaviourClass.Credit) with { IsEnabled = true }); });
        try
        {
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Credit");
            // ConfirmAsync on the view model stands in for the Take payment button; the refusal
            // comes from finalising credit on a walk-in.
            await payment.ConfirmAsync(TestContext.Current.CancellationToken);
            Assert.True(payment.HasRefusal);
            // A second press on the refused payment does nothing; Cancel leaves it, and its operation is closed.
            await payment.ConfirmAsync(TestContext.Current.CancellationToken);
            screen.ClosePayment(true);
            // The payment session's operation is looked up by its key; the ledger of operations
            // records it as abandoned once the payment is cancelled.
            Assert.IsType<TalroVia.Core.Idempotency.AbandonedOperation>(host!.Operations.Read(payment.Session.Operation.Key));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Typed_words_show_the_matching_products_and_Enter_adds_the_highlighted_one()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            view.GetVisualDescendants().OfType<ProductSearchField>().Single()
                .GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            // Typing words instead of a code makes the search show matching rows, and Enter then
            // adds the highlighted one.
            window.KeyTextInput("Blue");
            await StartTests.Until(() => screen.HasSearchResults);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await StartTests.Until(() => screen.Lines.Count == 1);
            Assert.Equal("Blue Widget", screen.Lines[0].Name);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_part_payment_keeps_the_bill_total_counts_what_was_received_and_offers_quick_tenders_for_the_rest()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            // A card cannot take more than is due: refused, and nothing counts as received.
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Card");
            // 200 on a card against 100 due is more than the card may take, so ApplyEntered is
            // refused.
            payment.AmountField.Text = "200";
            payment.ApplyEntered();
            Assert.True(payment.HasRefusal);
            // Nothing counts as received after the refusal, so the tendered text equals a
            // formatted zero in the payment's currency.
            Assert.Equal(payment.Formatter.Amount(Money.FromDecimal(0m, payment.Session.Totals.Currency)), payment.TenderedText);
            payment.SelectMethod(payment.Methods.Single(method => method.Name == "Cash").Uid);
            payment.AmountField.Text = "30";
            payment.ApplyEntered();
            // Cash 30 is applied and kept as a tender line by AddTender.
            payment.AddTender();
            // The bill total stays 100.00 after the part payment, the tendered amount reads 30.00,
            // and the first quick tender offers the 100 - 30 = 70 still due.
            Assert.Contains("100.00", payment.TotalText);
            Assert.Contains("30.00", payment.TenderedText);
            Assert.Contains("70.00", payment.QuickTenderTexts[0]);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task With_buying_from_customers_on_the_payment_takes_a_scanned_device_into_the_trade_in_form()
    {
        // The prepare step turns buying from customers on and asserts the change executed, so the
        // payment shows the trade-in scan panel.
        var (view, screen, window, close) = await OpenCounterAsync(async host => Assert.Equal(GuardVerdict.Executed,
            (await host.SettingsAdministration.General.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
                TalroVia.Application.Settings.SettingsCatalog.BuyFromCustomers.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
                TalroVia.Application.Settings.SettingValue.FromFlag(true), ConsequenceAccepted: true))).Verdict));
        try
        {
            await PayForWidgetAsync(view, screen, window, "Cash");
            window.UpdateLayout();
            TradeInScanView scan = view.GetVisualDescendants().OfType<TradeInScanView>().Single();
            Assert.True(scan.IsEffectivelyVisible);
            // The payment takes the keyboard into its amount box as it opens; the cashier clicks into the scan box after,
            // so no focus move the opening posted is left to run under the typing.
            Control amount = view.GetVisualDescendants().OfType<PaymentView>().Single().FindControl<Control>("AmountBox")!;
            // The wait is for the amount box to hold the keyboard; RunJobs then runs any focus
            // moves still queued, so none of them can pull focus away from the scan box during
            // typing.
            await StartTests.Until(() => amount.IsKeyboardFocusWithin);
            Dispatcher.UIThread.RunJobs();
            // The scan panel's first text box takes the focus, as a cashier's click into it would.
            scan.GetVisualDescendants().OfType<TextBox>().First().Focus();
            window.KeyTextInput("356938035643809");
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            // Enter on the scanned code opens the trade-in form, whose modal view must then be
            // shown on screen.
            await StartTests.Until(() => screen.TradeInModal is { IsOpen: true });
            window.UpdateLayout();
            Assert.True(view.GetVisualDescendants().OfType<TradeInModalView>().Single().IsEffectivelyVisible);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_card_sale_returned_offers_its_card_and_the_completion_shows_the_refund()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            // The prepare step only captures the host, so the money accounts can be read before
            // and after the card refund.
            await PayForWidgetAsync(view, screen, window, "Card");
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // The sale's tender reaches its money account, and the card refund takes it out again.
            Assert.Equal(Money.FromDecimal(100m, host!.BaseCurrency), await host.MoneyAccounts.TotalAsync(TestContext.Current.CancellationToken));
            // The card account lists the tender as a sale, not as a sale's void.
            var card = (await host.MoneyAccounts.ListAsync(false, TestContext.Current.CancellationToken)).Single(row => !row.Balance.IsZero);
            Assert.Equal(TalroVia.Application.Finance.AccountMovementSource.Sale,
                Assert.Single(await host.MoneyAccounts.MovementsAsync(card.Uid, null, TestContext.Current.CancellationToken)).Source);
            screen.RequestCommand(SalesCommand.NewSale);
            await StartTests.Until(() => !screen.IsCompletionOpen);

            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.ReturnFlow is { HasReceipts: true });
            ReturnFlowViewModel flow = screen.ReturnFlow!;
            flow.OpenSale(flow.Receipts[0].Uid);
            await StartTests.Until(() => flow.IsSelectStep);
            // Continue with no line ticked leaves a notice and does not move on.
            flow.Continue();
            Assert.True(flow.HasNotice);
            flow.ToggleLine(flow.Lines[0].Uid);
            Assert.False(flow.HasNotice); // choosing a line clears "Choose at least one line to return."
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
            flow.Continue();
            await StartTests.Until(() => flow.IsSettleStep);
            // The card the sale was paid with is a refund rail, chosen first.
            Assert.Contains(flow.Methods, method => method.Name == "Card" && method.IsSelected);
            flow.Confirm();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // The refund is the whole 100.00, and with it taken out every account totals zero
            // again.
            Assert.Contains("100.00", screen.Completion!.ReturnTotalText);
            Assert.True((await host.MoneyAccounts.TotalAsync(TestContext.Current.CancellationToken)).IsZero);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Without_a_receipt_the_arrows_and_Enter_in_the_item_search_add_the_highlighted_hit()
    {
        // The no-receipt mode is set to money_back before the counter opens, so the return flow
        // offers returns without a receipt.
        var (view, screen, window, close) = await OpenCounterAsync(host => host.SettingsAdministration.General.InvokeAsync(host.Permissions.BeginActionAs(),
            new SettingChange(SettingsCatalog.ReturnsNoReceiptMode.Id, SettingScope.Business, Guid.Empty, SettingValue.FromText("money_back"), ConsequenceAccepted: true)));
        try
        {
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.IsReturnFlowOpen);
            screen.ReturnFlow!.BeginNoReceipt();
            NoReceiptItemsViewModel items = screen.ReturnFlow.NoReceipt!;
            window.UpdateLayout();
            // The no-receipt scan box is focused through its own FocusInput, and RunJobs lets that
            // focus settle before typing.
            view.GetVisualDescendants().OfType<ScanField>().Single(each => each.Name == "NoReceiptScanBox").FocusInput();
            Dispatcher.UIThread.RunJobs();
            window.KeyTextInput("Widget");
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            // "Widget" matches both the Blue and the Red Widget, so the item search shows two
            // hits.
            await StartTests.Until(() => items.Hits.Count == 2);
            // Down moves the highlight from the first hit to the second; the name of the hit now
            // selected is kept and compared with the row Enter adds.
            window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
            string picked = items.Hits.Single(hit => hit.IsSelected).Name;
            Assert.Equal(items.Hits[1].Name, picked);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await StartTests.Until(() => items.Rows.Count == 1);
            Assert.Equal(picked, items.Rows[0].Name);
        }
        finally
        {
            close();
        }
    }

    /// <summary>The shown button that reads <paramref name="content"/>.</summary>
    private static Button Shown(Control root, string content) =>
        root.GetVisualDescendants().OfType<Button>().Single(each => each.IsEffectivelyVisible && Equals(each.Content, content));

    [AvaloniaFact]
    public async Task A_payment_line_taken_off_by_its_remove_button_leaves_the_other_and_the_sale_completes_with_the_right_change()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            // Card 30 and cash 50 are both kept as tender lines, against the 100 due.
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Card");
            payment.AmountField.Text = "30";
            payment.ApplyEntered();
            payment.AddTender();
            payment.SelectMethod(payment.Methods.Single(each => each.Name == "Cash").Uid);
            payment.AmountField.Text = "50";
            payment.ApplyEntered();
            payment.AddTender();
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            // The second line, Cash 50, is taken off by its own remove button; Card 30 stays.
            paying.GetVisualDescendants().OfType<Button>().Single(each => each.Tag is 2 && each.IsEffectivelyVisible)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Only the card line is left among the settled lines after the removal.
            Assert.Equal(["Card"], payment.Session.SettledLines.Select(line => line.MethodName));
            Money change = default;
            payment.Settled += (_, settled) => change = settled.ChangeDue;
            // The method stays on Cash, so the 100 typed here is cash: card 30 + cash 100 = 130
            // against 100 due gives 30 change.
            payment.AmountField.Text = "100";
            payment.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            Assert.Equal(30m, change.ToDecimal());
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Cash_over_the_total_kept_by_Add_payment_shows_its_change_on_the_payment_and_the_paid_screen_and_receipt()
    {
        ApplicationHost? host = null;
        // The printer is configured in prepare, so the sale's receipt is queued and can be read
        // back.
        var (view, screen, window, close) = await OpenCounterAsync(async opened =>
        {
            host = opened;
            await opened.ConfigurePrinter.InvokeAsync(opened.Permissions.BeginActionAs(), new TalroVia.Application.Printing.PrinterConfigurationRequest(
                Guid.NewGuid(), "Counter", "127.0.0.1:9", TalroVia.Application.Printing.PaperWidth.Mm80, null, false, true, true));
        });
        try
        {
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Cash");
            // Cash 150 against 100 due is kept by AddTender and leaves 50 change, shown on the
            // payment before it is taken.
            payment.AmountField.Text = "150";
            payment.ApplyEntered();
            payment.AddTender();
            Assert.Contains("50.00", payment.ChangeText);
            await payment.ConfirmAsync(CancellationToken.None);
            await StartTests.Until(() => screen.IsCompletionOpen);
            window.UpdateLayout();
            // Some visible text on the completion must read exactly 50.00, the change.
            Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), each => each.Text == "50.00" && each.IsEffectivelyVisible);
            await screen.Completion!.PerformAsync(CompletionDestination.Receipt, null);
            // The last pending print job is the sale's receipt; the optional "Rs. " in the pattern
            // lets the change line match with or without the currency prefix.
            Assert.Matches(@"Change +(Rs\. )?50\.00", System.Text.Encoding.Latin1.GetString(host!.PrintJobs.Pending().Last().Payload.Span));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task An_unknown_code_becomes_a_product_from_the_counters_offer_and_sells()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            // An unknown code finds no product, and the counter offers buttons to create one or
            // attach the code to a product.
            Enter(view, window, "8964009990011");
            // The offer's Create a product button is run through its command, which opens the
            // counter product form.
            Shown(view, "Create a product").Command!.Execute(null);
            await StartTests.Until(() => screen.IsCounterProductOpen);
            window.UpdateLayout();
            screen.CounterProductNameText = "Green Tea";
            screen.CounterProductPriceText = "450";
            // The form's Create and add is clicked, which makes the product under the scanned code
            // and puts it on the sale.
            Shown(view, "Create and add").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await StartTests.Until(() => screen.Lines.Count == 1);
            Assert.Equal("Green Tea", screen.Lines[0].Name);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_code_holding_a_dash_typed_key_by_key_adds_its_line_and_leaves_the_selected_line_as_it_was()
    {
        // A product whose barcode holds a dash is created first, so the typed code below only
        // matches if the dash survives the typing.
        var (view, screen, window, close) = await OpenCounterAsync(host => host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Tea", Price = Money.FromDecimal(20m, host.BaseCurrency), UnitCode = "piece", Barcode = "TEA-250", Type = ProductType.NonStocked }));
        try
        {
            Enter(view, window, Barcode);
            Enter(view, window, Barcode);
            // Two scans of the same barcode are merged into one Blue Widget line with quantity 2.
            await StartTests.Until(() => screen.TotalQuantityText == "Total quantity: 2");
            // The "-" comes as a keyboard sends it: its key press through the counter, then its text.
            window.KeyTextInput("TEA");
            window.KeyPress(Key.OemMinus, RawInputModifiers.None, PhysicalKey.Minus, "-");
            // The minus key press carries no text, and the dash arrives as part of this text, so
            // the box holds "TEA" + "-250" = "TEA-250".
            Enter(view, window, "-250");
            await StartTests.Until(() => screen.Lines.Count == 2, () => screen.TotalQuantityText);
            // Blue Widget 2 + Tea 1 = 3 on two lines; had the minus press changed the selected
            // Blue Widget line, the total would not read 3.
            Assert.Equal("Total quantity: 3", screen.TotalQuantityText);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_counter_product_forms_unit_shows_piece_on_its_first_opening()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, "8964009990028");
            Shown(view, "Create a product").Command!.Execute(null);
            await StartTests.Until(() => screen.IsCounterProductOpen);
            window.UpdateLayout();
            // The unit box is found by its ItemsSource being the screen's own unit list, since it
            // carries no name to look it up by.
            ComboBox unit = view.GetVisualDescendants().OfType<ComboBox>().Single(each => ReferenceEquals(each.ItemsSource, screen.CounterUnits));
            Assert.Equal("piece", Assert.IsType<CounterUnitChoice>(unit.SelectedItem).Code);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task An_unknown_code_attached_to_a_found_product_sells_as_that_product()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            // A second unknown code opens the same offer, this time taking the attach path.
            Enter(view, window, "8964001122334");
            Shown(view, "Attach to a product").Command!.Execute(null);
            await StartTests.Until(() => screen.IsCounterProductOpen);
            window.UpdateLayout();
            // Attach with no product chosen is refused, and the refusal text is what the wait
            // looks for.
            Shown(view, "Attach").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await StartTests.Until(() => screen.CounterProductRefusal == "Choose a product first.", () => screen.CounterProductRefusal);
            // A search for Blue fills the attach picker, and its highlighted result is what the
            // second Attach uses.
            screen.CounterProductFindText = "Blue";
            Assert.True(screen.AttachPicker.HasResults);
            Shown(view, "Attach").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await StartTests.Until(() => screen.Lines.Count == 1);
            Assert.Equal("Blue Widget", screen.Lines[0].Name);
            // Scanning the attached code again finds the Blue Widget and adds to its line, so the
            // total quantity becomes 2.
            Enter(view, window, "8964001122334");
            await StartTests.Until(() => screen.TotalQuantityText == "Total quantity: 2");
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_salesperson_tapped_in_the_counters_chooser_goes_on_the_sale()
    {
        // The prepare step turns salesperson commission on and marks the signed-in user as a
        // salesperson, so the chooser has a row to show.
        var (view, screen, window, close) = await OpenCounterAsync(async host =>
        {
            await host.SettingsAdministration.General.InvokeAsync(host.Permissions.BeginActionAs(), new SettingChange(
                SettingsCatalog.SalespersonCommission.Id, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(true), ConsequenceAccepted: true));
            // The user record is copied with `with` and written back, so only its salesperson flag
            // changes.
            host.Users.Update(host.Users.Find(host.Permissions.UserUid!.Value)! with { IsSalesperson = true });
        });
        try
        {
            screen.OpenSalespersonChooser();
            // The wait needs both the modal open and its chooser filled, or the row lookup below
            // could find nothing.
            await StartTests.Until(() => screen.SalespersonModal!.IsOpen && screen.SalespersonModal.Chooser.HasRows);
            window.UpdateLayout();
            ListBoxItem row = view.GetVisualDescendants().OfType<TalroVia.Presentation.Features.SalespersonCommission.SalespersonPickerView>().Single()
                .GetVisualDescendants().OfType<ListBoxItem>().Single();
            // The point 20 across and 10 down inside the row is mapped into window coordinates, so
            // the mouse presses below land on the row as a real click would.
            Avalonia.Point at = Avalonia.VisualExtensions.TranslatePoint(row, new Avalonia.Point(20, 10), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
            Assert.False(screen.SalespersonModal!.IsOpen);
            // IsNone being false shows that a salesperson went on the sale, not just that the
            // modal closed.
            Assert.False(screen.SalespersonModal.IsNone);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_salesperson_chosen_with_F7_shows_beside_the_sales_customer_until_removed()
    {
        var (view, screen, window, close) = await OpenCounterAsync(async host =>
        {
            await host.SettingsAdministration.General.InvokeAsync(host.Permissions.BeginActionAs(), new SettingChange(
                SettingsCatalog.SalespersonCommission.Id, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(true), ConsequenceAccepted: true));
            host.Users.Update(host.Users.Find(host.Permissions.UserUid!.Value)! with { IsSalesperson = true });
        });
        try
        {
            screen.RequestCommand(SalesCommand.ChooseSalesperson);
            await StartTests.Until(() => screen.SalespersonModal!.IsOpen && screen.SalespersonModal.Chooser.HasRows);
            // Enter picks the chooser's highlighted row, here the only salesperson, the signed-in
            // user.
            screen.SalespersonModal!.Enter();
            window.UpdateLayout();
            TextBlock name = view.GetVisualDescendants().OfType<TextBlock>().Single(each => each.Name == "SalespersonName");
            Assert.True(name.IsEffectivelyVisible);
            Assert.Equal("Amna Khan", name.Text);
            // Remove clears the salesperson, and the same text block then reads No salesperson
            // without another layout pass.
            screen.SalespersonModal.Remove();
            Assert.Equal("No salesperson", name.Text);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public void The_customer_displays_trade_in_tender_shows_the_traded_device_and_the_method_being_paid()
    {
        // The customer display is built without a host, from a fixed frame, so only the trade-in
        // tender panel's drawing is checked.
        Currency rupees = Currency.Pkr;
        var device = new TalroVia.Application.CustomerDisplay.CustomerDisplayTradeInDevice("Galaxy A15", string.Empty, "Galaxy A15",
            TalroVia.Core.Devices.DeviceType.Phone, null, string.Empty, string.Empty);
        // The frame is a tender frame with a 450 bill, 300 being paid in cash now, and one
        // traded-in device.
        var source = new TalroVia.Application.CustomerDisplay.FixedCustomerDisplayFrameSource(new TalroVia.Application.CustomerDisplay.CustomerDisplayFrame
        {
            Kind = TalroVia.Application.CustomerDisplay.CustomerDisplayFrameKind.Tender,
            BusinessName = "Corner Mart",
            Totals = TalroVia.Core.Documents.DocumentTotals.Compute(Money.FromDecimal(450m, rupees), Money.FromDecimal(0m, rupees)),
            Tender = new TalroVia.Application.CustomerDisplay.CustomerDisplayTender(Money.FromDecimal(300m, rupees), [], "Cash", null, null),
            TradeIns = new TalroVia.Application.CustomerDisplay.CustomerDisplayTradeIns(1, device, null, null),
        });
        // The view model is given its options, formatter and language as delegates; the options
        // pick the spotlight layout and the language resolves to English.
        var display = new TalroVia.Presentation.CustomerDisplay.CustomerDisplayViewModel(source,
            () => new TalroVia.Application.CustomerDisplay.CustomerDisplayOptions { Layout = TalroVia.Application.CustomerDisplay.CustomerDisplayLayout.Spotlight },
            () => new TalroVia.Core.Formatting.ValueFormatter(TalroVia.Core.Formatting.FormatProfile.Default, TalroVia.Core.Time.BusinessTimeZone.Resolve("UTC")),
            new TalroVia.Presentation.CustomerDisplay.CustomerDisplayLanguageResolver(new TalroVia.Presentation.Localisation.EmbeddedCatalogSource(), () => "en"));
        var panel = new TalroVia.Presentation.CustomerDisplay.CdTradeInTender { DataContext = display };
        var window = new Window { Width = 1200, Height = 800, Content = panel };
        window.Show();
        window.UpdateLayout();
        // The visible texts are read before the window closes, while the panel is still laid out.
        string[] shown = [.. panel.GetVisualDescendants().OfType<TextBlock>().Where(each => each.IsEffectivelyVisible).Select(each => each.Text ?? string.Empty)];
        window.Close();
        Assert.Contains("Galaxy A15", shown);
        Assert.Contains("Cash", shown);
        Assert.Contains("(paying now)", shown);
    }

    [AvaloniaFact]
    public void The_customer_display_sizes_its_text_to_the_window_it_is_shown_in()
    {
        // An idle frame and default options are enough here, since only the text sizing is
        // checked.
        var display = new TalroVia.Presentation.CustomerDisplay.CustomerDisplayViewModel(
            new TalroVia.Application.CustomerDisplay.FixedCustomerDisplayFrameSource(new TalroVia.Application.CustomerDisplay.CustomerDisplayFrame
            {
                Kind = TalroVia.Application.CustomerDisplay.CustomerDisplayFrameKind.Idle, BusinessName = "Corner Mart",
            }),
            () => new TalroVia.Application.CustomerDisplay.CustomerDisplayOptions(),
            () => new TalroVia.Core.Formatting.ValueFormatter(TalroVia.Core.Formatting.FormatProfile.Default, TalroVia.Core.Time.BusinessTimeZone.Resolve("UTC")),
            new TalroVia.Presentation.CustomerDisplay.CustomerDisplayLanguageResolver(new TalroVia.Presentation.Localisation.EmbeddedCatalogSource(), () => "en"));
        var view = new TalroVia.Presentation.CustomerDisplay.CustomerDisplayView(display);
        var window = new Window { Width = 800, Height = 480, Content = view };
        window.Show();
        window.UpdateLayout();
        Dispatcher.UIThread.RunJobs();
        // The view's CdBody resource must be the body size the view model's metrics worked out for
        // this 800 × 480 window.
        object? body = view.FindResource("CdBody");
        window.Close();
        Assert.Equal(display.Metrics.Body, body);
    }

    private const string Butter = "8964000123485";

    /// <summary>Nurpur Butter, batch-tracked with the rule <paramref name="onExpiry"/>: three of an expired batch and three of a fresh one, as opening stock.</summary>
    private static async Task StockButterAsync(ApplicationHost host, ExpiryAction onExpiry, Guid expired, Guid fresh)
    {
        var created = await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Nurpur Butter", Price = Money.FromDecimal(480m, host.BaseCurrency), UnitCode = "piece", Barcode = Butter,
            BatchTracked = true, ExpiryTracked = true, OnExpiry = onExpiry,
        });
        Guid product = created.Result.ProductUid;
        // DateTime.Today is the local date, so the expired batch ended four days ago and the fresh
        // one ends in sixty.
        DateOnly today = DateOnly.FromDateTime(DateTime.Today);
        ((IBatchWriter)host.BatchRecords).Add(new Batch(expired, product, "NB-OLD", null, today.AddDays(-4), null, null, null, null, BatchState.Active));
        ((IBatchWriter)host.BatchRecords).Add(new Batch(fresh, product, "NB-NEW", null, today.AddDays(60), null, null, null, null, BatchState.Active));
        // Both batches on the shelf, as opening stock.
        var (shown, shell, stockWindow) = StartTests.OpenShell(host);
        Assert.True(shell.NavigateTo(NavigationDestination.StockAdjustments));
        var adjustments = Assert.IsType<AdjustmentsPageViewModel>(Assert.Single(shown).DataContext);
        // The page is ready once it shows its table or reports an empty shop; either state lets a
        // new adjustment begin.
        await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
        foreach (Guid lot in new[] { expired, fresh })
        {
            // Each batch gets its own adjustment, so every line names a single batch.
            var editor = adjustments.BeginNew();
            editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
            var line = Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(product));
            line.QuantityText = "3";
            line.ChooseBatch(lot);
            // The post must report Posted; the editor's refusal is the failure message.
            Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);
        }
        stockWindow.Close();
    }

    [AvaloniaFact]
    public async Task A_batch_tracked_product_asks_which_batch_and_sells_its_expired_batch_only_with_a_reason()
    {
        Guid expired = Guid.NewGuid(), fresh = Guid.NewGuid();
        var (view, screen, window, close) = await OpenCounterAsync(host => StockButterAsync(host, ExpiryAction.WarnAndAllow, expired, fresh));
        try
        {
            Enter(view, window, Butter);
            await StartTests.Until(() => screen.IsBatchChoiceOpen);
            window.UpdateLayout();
            Assert.True(view.GetVisualDescendants().OfType<TalroVia.Presentation.Features.Batches.BatchChooserModal>().Single().IsEffectivelyVisible);
            // The expired batch expires first, so it is highlighted first; Enter picks it and the question asks why.
            Assert.Equal(expired, screen.BatchChoices[screen.SelectedBatchIndex].Uid);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            Dispatcher.UIThread.RunJobs();
            await StartTests.Until(() => screen.IsExpiredBatchOpen);
            window.UpdateLayout();
            var question = view.GetVisualDescendants().OfType<TalroVia.Presentation.Features.Batches.ExpiredItemModal>().Single();
            Assert.True(question.IsEffectivelyVisible);
            Button sell = question.GetVisualDescendants().OfType<Button>().Single(each => each.Name == "ExpiredSellAnywayButton");
            // Without a reason it is refused: nothing is sold and the question stays.
            sell.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            Assert.True(screen.IsExpiredBatchOpen);
            // No line is on the cart except a provisional one, so nothing was actually sold.
            Assert.DoesNotContain(screen.Lines, each => !each.IsProvisional);
            // The reason box offers the shop's override reasons.
            Assert.Contains("Sold at a markdown", question.GetVisualDescendants().OfType<AutoCompleteBox>().Single().ItemsSource!.Cast<string>());
            question.GetVisualDescendants().OfType<AutoCompleteBox>().Single().Text = "Customer bakes with it today";
            // With a reason typed, Sell anyway goes through, the batch choice closes and the line
            // goes on the sale.
            sell.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await StartTests.Until(() => !screen.IsBatchChoiceOpen && screen.Lines.Count == 1);
            Assert.Equal("Nurpur Butter", screen.Lines[0].Name);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_batch_clicked_in_the_batch_choice_is_the_one_sold_and_a_blocked_expired_batch_says_why()
    {
        Guid expired = Guid.NewGuid(), fresh = Guid.NewGuid();
        var (view, screen, window, close) = await OpenCounterAsync(host => StockButterAsync(host, ExpiryAction.Block, expired, fresh));
        try
        {
            string? told = null;
            // Every toast text is captured, so the Block rule's refusal can be read after the
            // keyboard pick.
            screen.ToastRaised += (_, toast) => told = toast.Text;
            Enter(view, window, Butter);
            await StartTests.Until(() => screen.IsBatchChoiceOpen);
            window.UpdateLayout();
            var chooser = view.GetVisualDescendants().OfType<TalroVia.Presentation.Features.Batches.BatchChooserModal>().Single();
            // The fresh batch, second in the list, is clicked; the expired one, which the rule blocks, stood highlighted.
            Avalonia.Point at = Avalonia.VisualExtensions.TranslatePoint(chooser.GetVisualDescendants().OfType<ListBoxItem>().ElementAt(1),
                new Avalonia.Point(20, 10), window)!.Value;
            window.MouseDown(at, MouseButton.Left);
            window.MouseUp(at, MouseButton.Left);
            // Choose takes the clicked batch, not the highlighted expired one.
            chooser.GetVisualDescendants().OfType<Button>().Single(each => each.Name == "BatchChooseButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await StartTests.Until(() => !screen.IsBatchChoiceOpen && screen.Lines.Count == 1);
            // The expired batch chosen by the keyboard is refused with the reason.
            Enter(view, window, Butter);
            await StartTests.Until(() => screen.IsBatchChoiceOpen);
            // Enter on the highlighted expired batch is refused under the Block rule, so no line
            // is added.
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("This lot has expired and cannot be sold.", told);
            Assert.Single(screen.Lines);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_device_sold_at_the_till_by_its_chosen_serial_leaves_the_books_agreeing()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(async opened =>
        {
            host = opened;
            // The books are checked before the sale, so a later failure points at the sale or its
            // void and not at the stocking.
            await StockTwoDevicesAsync(opened);
            Assert.True(opened.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
        });
        try
        {
            Guid sale = await SellDevicesAsync(host!, view, screen, window, 1);
            // The unit sold leaves the units held as its stock leaves the shelf, and a void puts both back.
            Assert.True(host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
            Assert.Equal(VoidVerdict.Voided, (await host.Returns.Void.InvokeAsync(host.Permissions.BeginActionAs(), new SaleVoid(sale, "Wrong item", null), TestContext.Current.CancellationToken)).Result.Verdict);
            Assert.True(host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_phone_sold_by_its_serial_prints_the_serial_number_on_its_receipt()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(async opened =>
        {
            host = opened;
            await StockTwoDevicesAsync(opened);
            // Nothing listens on this port, so the printed receipt stays in the print queue to be read.
            await opened.ConfigurePrinter.InvokeAsync(opened.Permissions.BeginActionAs(), new TalroVia.Application.Printing.PrinterConfigurationRequest(
                Guid.NewGuid(), "Counter", "127.0.0.1:9", TalroVia.Application.Printing.PaperWidth.Mm80, null, false, true, true));
        });
        try
        {
            // One phone is sold by its chosen serial, and the receipt is then sent to the
            // unanswered printer, so it stays in the queue.
            await SellDevicesAsync(host!, view, screen, window, 1);
            await screen.Completion!.PerformAsync(CompletionDestination.Receipt, null);
            // The printed receipt must name the unit sold by its serial number.
            Assert.Contains("Serial number: NK105SN0001", System.Text.Encoding.Latin1.GetString(host.PrintJobs.Pending().Last().Payload.Span));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_line_discount_on_a_promoted_line_asks_which_discounts_apply_and_the_one_chosen_settles_the_line()
    {
        var (view, screen, window, close) = await OpenCounterAsync(async host =>
        {
            // A 100.00 product under a promotion lasting from today for seven days, so a line
            // discount on it meets an active promotion.
            var widget = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
                new NewProduct { Name = "Green Widget", Price = Money.FromDecimal(100m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123492", Type = ProductType.NonStocked })).Result.ProductUid;
            DateOnly today = host.Promotions.Today();
            var saved = await host.Promotions.Save.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Features.Promotions.SavePromotionRequest(
                null, TalroVia.Application.Features.Promotions.PromotionSaveIntent.Activate, "Widget week", string.Empty,
                TalroVia.Domain.Sales.PromotionKind.Percentage, 100_000, null, today, today.AddDays(7), [widget]));
            // The save must both execute and apply the promotion; otherwise the discount question
            // below would never be asked.
            Assert.Equal((GuardVerdict.Executed, TalroVia.Application.Features.Promotions.SavePromotionVerdict.Applied), (saved.Verdict, saved.Result.Verdict));
            // Signed in at the sign-in screen with the PIN, the till builds its list of promoted products a moment later.
            Window signIn = new() { Content = host.ComposeSignInScreen(_ => { }) };
            signIn.Show();
            Dispatcher.UIThread.RunJobs();
            signIn.KeyTextInput("2468");
            signIn.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            // The wait is twice the catalogue's first build delay, so the list of promoted
            // products has been built before the scan.
            await Task.Delay(TalroVia.Application.Features.Promotions.PromotionCatalogue.FirstBuildDelay * 2);
            signIn.Close();
        });
        try
        {
            Enter(view, window, "8964000123492");
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.ApplyDiscount);
            // ApplyDiscount on a line opens the line discount capture.
            await StartTests.Until(() => screen.CaptureKind == CartCaptureKind.LineDiscount);
            screen.DiscountField.Text = "5";
            await screen.PerformHighlightedDiscountChoiceAsync();
            // Because the line is promoted, the discount of 5 asks which discounts apply instead
            // of applying at once.
            await StartTests.Until(() => screen.IsDiscountChoiceOpen);
            window.UpdateLayout();
            var question = view.GetVisualDescendants().OfType<DiscountChoiceSurface>().Single();
            Assert.True(question.IsEffectivelyVisible);
            CheckBox Box(string name) => question.GetVisualDescendants().OfType<CheckBox>().Single(each => each.Name == name);
            // Both boxes, the promotion and the line discount, must be offered.
            Assert.True(Box("DiscountChoicePromotionBox").IsEffectivelyVisible && Box("DiscountChoiceLineBox").IsEffectivelyVisible);
            // Only the line discount is kept: the line comes to 95.00 and the question is settled.
            Box("DiscountChoicePromotionBox").IsChecked = false;
            Box("DiscountChoiceLineBox").IsChecked = true;
            question.GetVisualDescendants().OfType<Button>().Single(each => each.Name == "DiscountChoiceApplyTickedButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await StartTests.Until(() => !screen.IsDiscountChoiceOpen);
            Assert.Contains("95", screen.DominantTotals.Single().AmountText);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Devices_returned_from_a_till_sale_leave_it_for_the_shelf_or_a_check_and_a_void_of_the_return_sells_them_again()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(async opened =>
        {
            host = opened;
            await StockTwoDevicesAsync(opened);
        });
        try
        {
            // Both units are sold, each on its own line, and the ledger figure of account 1000 is
            // kept as the baseline after the sale.
            Guid sale = await SellDevicesAsync(host!, view, screen, window, 2);
            long cash = host.FinancialLedger.NetOnAccount(1000);
            // One unit comes back for the shelf and one to be checked: each leaves its sale line, so the device stock
            // and the units held agree, and a void of the return sells both again and takes its refund out of the books.
            var lines = host.SaleHistory.Find(sale)!.Lines;
            // Each returned line presents the serial it was sold by; one line's reason sends the
            // unit back to the shelf, the other's sends it to be checked.
            var taken = await host.Returns.Take.InvokeAsync(host.Permissions.BeginActionAs(), new NewReturn(sale,
                [
                    new ReturnedLine(lines[0].Uid, lines[0].Quantity) { PresentedSerial = lines[0].SerialNo, Reason = "Wrong item" },
                    new ReturnedLine(lines[1].Uid, lines[1].Quantity) { PresentedSerial = lines[1].SerialNo, Reason = "Damaged or leaking" },
                ], string.Empty, string.Empty, null), TestContext.Current.CancellationToken);
            Assert.Equal(ReturnVerdict.Recorded, taken.Result.Verdict);
            Assert.True(host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
            Assert.Equal(ReturnVoidVerdict.Voided, (await host.Returns.VoidReturn!.InvokeAsync(host.Permissions.BeginActionAs(),
                new ReturnVoidRequest(taken.Result.Document!.Uid, "Keyed in error"), TestContext.Current.CancellationToken)).Result.Verdict);
            Assert.True(host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
            // After the return's void, account 1000 is back at its after-sale figure and account
            // 4100 at zero.
            Assert.Equal((cash, 0L), (host.FinancialLedger.NetOnAccount(1000), host.FinancialLedger.NetOnAccount(4100)));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_device_returned_as_damaged_whose_return_is_voided_goes_back_to_the_shelf_with_a_void_of_its_sale()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(async opened => { host = opened; await StockTwoDevicesAsync(opened); });
        try
        {
            Guid sale = await SellDevicesAsync(host!, view, screen, window, 1);
            // A single unit is sold, so the sale has exactly one line.
            var line = Assert.Single(host.SaleHistory.Find(sale)!.Lines);
            var taken = await host.Returns.Take.InvokeAsync(host.Permissions.BeginActionAs(), new NewReturn(sale,
                [new ReturnedLine(line.Uid, line.Quantity) { PresentedSerial = line.SerialNo, Reason = "Damaged or leaking" }],
                string.Empty, string.Empty, null), TestContext.Current.CancellationToken);
            // The return's void puts the unit back where the sale took it from, so the sale's void shelves it there.
            Assert.Equal(ReturnVoidVerdict.Voided, (await host.Returns.VoidReturn!.InvokeAsync(host.Permissions.BeginActionAs(),
                new ReturnVoidRequest(taken.Result.Document!.Uid, "Keyed in error"), TestContext.Current.CancellationToken)).Result.Verdict);
            // The sale's void comes after the return's void, so the unit must be back where the
            // sale took it from.
            Assert.Equal(VoidVerdict.Voided, (await host.Returns.Void.InvokeAsync(host.Permissions.BeginActionAs(), new SaleVoid(sale, "Wrong item", null), TestContext.Current.CancellationToken)).Result.Verdict);
            Assert.True(host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_phone_sold_by_its_imei_is_taken_back_by_that_imei_and_not_by_another_code()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(async opened =>
        {
            host = opened;
            // The units are stocked with two phone codes, which makes the product a phone and lets
            // it be sold by scanning a code.
            await StockTwoDevicesAsync(opened, ["356938035643809", "490154203237518"]);
        });
        try
        {
            // The scanned code finds the unit directly, so the sale skips the serial dialog.
            await SellDevicesAsync(host!, view, screen, window, 1, "356938035643809");
            var (flow, device) = await ReturnFirstLineAsync(screen);
            // The other phone's IMEI, typed in the line's device box, is refused; the IMEI the phone was sold by takes it back.
            device.Text = "490154203237518";
            flow.Continue();
            await StartTests.Until(() => flow.IsSettleStep);
            flow.Confirm();
            await StartTests.Until(() => flow.Notice.Contains("not the one sold", StringComparison.Ordinal));
            // The code the phone was sold by is typed next, and Confirm then finishes the return.
            device.Text = "356938035643809";
            flow.Confirm();
            await StartTests.Until(() => screen.IsCompletionOpen, () => flow.Notice);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_return_screens_device_box_says_matched_only_for_the_code_sold()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(async opened =>
        {
            host = opened;
            await StockTwoDevicesAsync(opened);
        });
        try
        {
            await SellDevicesAsync(host!, view, screen, window, 1);
            var (_, device) = await ReturnFirstLineAsync(screen);
            // The match lead stays empty until a code is confirmed, and it stays empty after
            // confirming the other unit's code.
            Assert.Empty(device.ThenLeadRun);
            device.Text = "NK105SN0002";
            Assert.Empty(device.ThenLeadRun);
            device.Confirm();
            Assert.Empty(device.ThenLeadRun);
            device.Text = "NK105SN0001";
            device.Confirm();
            // Only the serial actually sold, once confirmed, turns the lead to a match.
            Assert.StartsWith("✓ Matched", device.ThenLeadRun, StringComparison.Ordinal);
        }
        finally
        {
            close();
        }
    }

    /// <summary>Starts a return of the last sale on the till and ticks its first line; the flow and that line's device box.</summary>
    private static async Task<(ReturnFlowViewModel Flow, ReturnDeviceStepViewModel Device)> ReturnFirstLineAsync(SalesViewModel screen)
    {
        // Leaves the sale's completion, starts a return, opens the newest receipt and ticks its
        // first line. Callers must have just sold a device, so the ticked line carries a device
        // box; IsType fails for any other line.
        screen.RequestCommand(SalesCommand.NewSale);
        await StartTests.Until(() => !screen.IsCompletionOpen);
        screen.RequestCommand(SalesCommand.StartReturn);
        await StartTests.Until(() => screen.ReturnFlow is { HasReceipts: true });
        ReturnFlowViewModel flow = screen.ReturnFlow!;
        flow.OpenSale(flow.Receipts[0].Uid);
        await StartTests.Until(() => flow.IsSelectStep);
        flow.ToggleLine(flow.Lines[0].Uid);
        // The reason picker is answered only if ticking the line opened it.
        if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
        return (flow, Assert.IsType<ReturnDeviceStepViewModel>(flow.Lines[0].Device));
    }

    [AvaloniaFact]
    public async Task A_return_taken_with_no_till_session_open_can_be_voided()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Cash");
            Guid sale = Guid.Empty;
            payment.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // This test opens no register session, so the return below is taken with no session
            // behind it.
            var line = Assert.Single(host!.SaleHistory.Find(sale)!.Lines);
            var taken = await host.Returns.Take.InvokeAsync(host.Permissions.BeginActionAs(), new NewReturn(sale,
                [new ReturnedLine(line.Uid, line.Quantity) { Reason = "Wrong item" }], string.Empty, string.Empty, null), TestContext.Current.CancellationToken);
            Assert.Equal(ReturnVerdict.Recorded, taken.Result.Verdict);
            // The return names no session; its void reads that as none rather than failing on it.
            Assert.Equal(ReturnVoidVerdict.Voided, (await host.Returns.VoidReturn!.InvokeAsync(host.Permissions.BeginActionAs(),
                new ReturnVoidRequest(taken.Result.Document!.Uid, "Keyed in error"), TestContext.Current.CancellationToken)).Result.Verdict);
        }
        finally
        {
            close();
        }
    }

    /// <summary>A serial-tracked phone with two units on the shelf, added on Products > Devices as opening stock, each with its IMEI when given.</summary>
    private static async Task StockTwoDevicesAsync(ApplicationHost opened, string[]? imeis = null)
    {
        // A location is added to the branch first, for the units to be placed on.
        opened.Locations.Add(new TalroVia.Application.Settings.Location { Uid = Guid.NewGuid(), BranchUid = opened.BranchUid, Name = "Shop floor" });
        // A product whose units are each captured by one code; the device type is Phone only when
        // codes are given.
        var created = await opened.Catalog.Create.InvokeAsync(opened.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Nokia 105", Price = Money.FromDecimal(6500m, opened.BaseCurrency), UnitCode = "piece", Barcode = "6438409001002",
            SerialCaptureMode = SerialCaptureMode.OneCode, DeviceType = imeis is null ? TalroVia.Core.Devices.DeviceType.None : TalroVia.Core.Devices.DeviceType.Phone,
        });
        var (shown, shell, unitsWindow) = StartTests.OpenShell(opened);
        Assert.True(shell.NavigateTo(NavigationDestination.ProductsDevices));
        var page = Assert.IsType<SerialNumbersPageViewModel>(Assert.Single(shown).DataContext);
        page.BeginAdd(created.Result.ProductUid);
        // The add form has one group per product; the wait ensures the group exists before it is
        // filled.
        await StartTests.Until(() => page.Add.AllGroups.Count == 1);
        page.Add.SelectedReason = page.Add.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        var group = page.Add.AllGroups[0];
        group.CostField.Text = "5000";
        for (var unit = 0; unit < 2; unit++)
        {
            // The serials are built as "NK105SN000" + 1 and + 2, so they end in 0001 and 0002, the
            // codes the sale and return helpers use.
            group.ScanField.Text = "NK105SN000" + (unit + 1);
            // PromoteScan turns the scanned text into a unit row and returns it; its second field
            // takes that unit's phone code, or nothing when none are given.
            group.PromoteScan()!.SecondField.Text = imeis?[unit] ?? string.Empty;
        }
        // A null from PostAsync means the units were not posted.
        Assert.NotNull(await page.Add.PostAsync());
        unitsWindow.Close();
    }

    /// <summary>Sells the first <paramref name="units"/> phones at the till, each by its chosen serial (or one phone scanned by its code), for cash; the sale's uid.</summary>
    private static async Task<Guid> SellDevicesAsync(ApplicationHost host, SalesView view, SalesViewModel screen, Window window, int units, string scanned = "")
    {
        // Opens a register session with a 1000 float itself, so callers must not open another.
        // Each unit is either chosen through the serial dialog by its code, or added by scanning
        // the given code directly; the sale is then paid in cash and its document Uid returned.
        await host.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
            host.RegisterUid!.Value, Money.FromDecimal(1000m, host.BaseCurrency), string.Empty, string.Empty), TestContext.Current.CancellationToken);
        for (var unit = 1; unit <= units; unit++)
        {
            // An empty scanned string means the product barcode is scanned and a unit chosen in
            // the dialog; otherwise the given code is scanned and picks the unit itself.
            Enter(view, window, scanned.Length > 0 ? scanned : "6438409001002");
            if (scanned.Length == 0)
            {
                await StartTests.Until(() => screen.IsSerialDialogOpen);
                screen.SerialDialogCode = "NK105SN000" + unit;
                screen.ChooseSerialFromDialog();
            }
            // Each unit sits on its own line, so the line count equals the units added so far.
            await StartTests.Until(() => screen.Lines.Count == unit);
        }
        screen.RequestCommand(SalesCommand.OpenPayment);
        await StartTests.Until(() => screen.Payment is not null);
        screen.Payment!.SelectMethod(screen.Payment.Methods.Single(each => each.Name == "Cash").Uid);
        Guid sale = Guid.Empty;
        // The handler keeps the sale's document Uid from Settled, which is attached before the
        // payment is taken.
        screen.Payment.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
        window.UpdateLayout();
        PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
        paying.ApplyEntered();
        paying.TakePayment();
        await StartTests.Until(() => screen.IsCompletionOpen);
        return sale;
    }

    [AvaloniaFact]
    public async Task A_sale_that_took_a_trade_in_voided_voids_the_trade_ins_bill_and_leaves_its_clearing_account_at_zero()
    {
        ApplicationHost? host = null;
        Guid phone = Guid.Empty;
        var (view, screen, window, close) = await OpenCounterAsync(async opened =>
        {
            host = opened;
            await opened.SettingsAdministration.General.InvokeAsync(opened.Permissions.BeginActionAs(), new SettingChange(
                SettingsCatalog.BuyFromCustomers.Id, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(true), ConsequenceAccepted: true));
            // A used phone product at price 0, with one code per unit, to take in on the trade-in.
            phone = (await opened.Catalog.Create.InvokeAsync(opened.Permissions.BeginActionAs(), new NewProduct { Name = "Used phone",
                Price = Money.FromDecimal(0m, opened.BaseCurrency), UnitCode = "piece", SerialCaptureMode = SerialCaptureMode.OneCode })).Result.ProductUid;
        });
        try
        {
            await host!.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                host.RegisterUid!.Value, Money.FromDecimal(1000m, host.BaseCurrency), string.Empty, string.Empty), TestContext.Current.CancellationToken);
            screen.RequestCommand(SalesCommand.SelectCustomer);
            await StartTests.Until(() => screen.IsCustomerPickerOpen);
            screen.CustomerQuickAddName = "Bilal Khan";
            await screen.CreateCustomerFromSearchAsync();
            await StartTests.Until(() => screen.CustomerName == "Bilal Khan", () => screen.CustomerName);
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Cash");
            // The trade-in is applied to the payment with a device code, a used condition, the
            // payment's trade-in customer and a value of 60.
            Assert.Equal(TalroVia.Application.Payments.TradeInVerdict.Applied, payment.ApplyTradeIn(new TalroVia.Application.Payments.TradeInEntry(phone, new DeviceUnitEntry(
                [new DeviceCode("356938035643809", DeviceCodeKind.Imei)], DeviceCondition.Used), payment.TradeInCustomerUid, "",
                Money.FromDecimal(60m, host.BaseCurrency), null, "Used phone")));
            Guid sale = Guid.Empty;
            payment.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            Assert.Equal(VoidVerdict.Voided, (await host.Returns.Void.InvokeAsync(host.Permissions.BeginActionAs(), new SaleVoid(sale, "Wrong item", null), TestContext.Current.CancellationToken)).Result.Verdict);
            // The trade-in's bill and its settlement go with the sale, so nothing is left on the trade-in clearing account.
            Assert.Equal(TalroVia.Domain.Procurement.BillStatus.Voided, Assert.Single(host.PurchaseBillBalances.Matching(
                TalroVia.Domain.Procurement.BillQuery.All(10), DateTimeOffset.UtcNow)).Status);
            // The trade-in clearing account nets to zero once its bill and settlement are voided
            // with the sale.
            Assert.Equal(0, host.FinancialLedger.NetOnAccount(TradeInTender.AccountCode));
            Assert.True(host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_phone_taken_in_trade_keeps_the_PTA_battery_cycles_and_faults_ticked_and_typed_on_the_trade_in_form()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(async opened =>
        {
            host = opened;
            await opened.SettingsAdministration.General.InvokeAsync(opened.Permissions.BeginActionAs(), new SettingChange(
                SettingsCatalog.BuyFromCustomers.Id, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(true), ConsequenceAccepted: true));
            await opened.Catalog.Create.InvokeAsync(opened.Permissions.BeginActionAs(), new NewProduct { Name = "Vivo Y17s", Price = Money.FromDecimal(0m, opened.BaseCurrency),
                UnitCode = "piece", SerialCaptureMode = SerialCaptureMode.OneCode, DeviceType = TalroVia.Core.Devices.DeviceType.Phone });
        });
        try
        {
            await host!.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                host.RegisterUid!.Value, Money.FromDecimal(1000m, host.BaseCurrency), string.Empty, string.Empty), TestContext.Current.CancellationToken);
            screen.RequestCommand(SalesCommand.SelectCustomer);
            await StartTests.Until(() => screen.IsCustomerPickerOpen);
            screen.CustomerQuickAddName = "Sana Iqbal";
            await screen.CreateCustomerFromSearchAsync();
            await StartTests.Until(() => screen.CustomerName == "Sana Iqbal", () => screen.CustomerName);
            await PayForWidgetAsync(view, screen, window, "Cash");
            window.UpdateLayout();
            // The scan goes in through the panel, as the Enter key's own test drives the keyboard.
            var scan = (TradeInScanViewModel)view.GetVisualDescendants().OfType<TradeInScanView>().Single().DataContext!;
            scan.ScanField.Text = "354127093318643";
            // The scan's task is discarded and the wait below watches the form instead; the scan
            // notice is the failure message.
            _ = scan.ScanAsync();
            await StartTests.Until(() => screen.TradeInModal is { IsOpen: true }, () => scan.NoticeLead);
            var form = screen.TradeInModal!;
            // The form's own loading is awaited before searching, so its product list is ready.
            await form.Loading;
            form.ProductQuery = "Vivo";
            await StartTests.Until(() => form.HasProductResults);
            // The first row that is a real product is chosen, not the row that offers to add a new
            // one.
            form.Choose(form.ProductResults.First(row => !row.IsAdd));
            form.CnicField.Text = "35202-7788990-3";
            form.ValueField.Text = "60";
            window.UpdateLayout();
            // Finds a visible control in the trade-in form by its automation name, or a check box
            // by its content text.
            T Named<T>(string name) where T : Control => view.GetVisualDescendants().OfType<TradeInModalView>().Single().GetVisualDescendants().OfType<T>()
                .Single(box => box.IsEffectivelyVisible && (Avalonia.Automation.AutomationProperties.GetName(box) == name || box is CheckBox { Content: string text } && text == name));
            Named<CheckBox>("Locks").IsChecked = true;
            Named<CheckBox>("PTA approved").IsChecked = true;
            Named<TextBox>("Battery health").Text = "87";
            Named<TextBox>("Battery cycles").Text = "412";
            Named<TextBox>("Faults").Text = "Cracked back glass";
            // The form's reason is the failure message if it never allows Accept.
            await StartTests.Until(() => form.CanAccept, () => form.Reason);
            await form.AcceptAsync();
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // After the sale the traded-in unit is found by its code, and the facts typed and
            // ticked on the form are read back from it.
            var unit = host.SerialRecords.FindByCode("354127093318643")!;
            Assert.Equal((87, 412, "Cracked back glass", (bool?)true, (bool?)false),
                (unit.BatteryHealthPercent, unit.BatteryCycleCount, unit.ConditionNote, unit.Facts.PtaApproved, unit.Facts.CarrierLocked));
        }
        finally
        {
            close();
        }
    }

    /// <summary>With buying from customers on, a used phone product to take in; its uid goes to <paramref name="phone"/>.</summary>
    private static async Task BuyPhonesAsync(ApplicationHost host, Action<Guid> phone)
    {
        // Turns buying from customers on and makes a used phone product; its Uid is handed to the
        // callback, because the prepare step can only return a Task.
        await host.SettingsAdministration.General.InvokeAsync(host.Permissions.BeginActionAs(), new SettingChange(
            SettingsCatalog.BuyFromCustomers.Id, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(true), ConsequenceAccepted: true));
        phone((await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Used phone",
            Price = Money.FromDecimal(0m, host.BaseCurrency), UnitCode = "piece", SerialCaptureMode = SerialCaptureMode.OneCode })).Result.ProductUid);
    }

    [AvaloniaFact]
    public async Task A_trade_in_paid_out_in_cash_with_no_till_open_is_refused_for_the_till_and_the_frozen_payment_offers_no_trade_in_edit()
    {
        Guid phone = Guid.Empty;
        var (view, screen, window, close) = await OpenCounterAsync(host => BuyPhonesAsync(host, uid => phone = uid));
        try
        {
            screen.RequestCommand(SalesCommand.SelectCustomer);
            await StartTests.Until(() => screen.IsCustomerPickerOpen);
            screen.CustomerQuickAddName = "Bilal Khan";
            await screen.CreateCustomerFromSearchAsync();
            await StartTests.Until(() => screen.CustomerName == "Bilal Khan", () => screen.CustomerName);
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Cash");
            var entry = new TalroVia.Application.Payments.TradeInEntry(phone, new DeviceUnitEntry(
                [new DeviceCode("356938035643809", DeviceCodeKind.Imei)], DeviceCondition.Used), payment.TradeInCustomerUid, "",
                Money.FromDecimal(500m, payment.SaleCurrency), null, "Used phone");
            Assert.Equal(TalroVia.Application.Payments.TradeInVerdict.Applied, payment.ApplyTradeIn(entry));
            // No register session is open, so taking a trade-in paid out in cash is refused.
            await payment.ConfirmAsync(TestContext.Current.CancellationToken);

            Assert.Equal("Open the register before completing a sale.", payment.Refusal);
            // The refused payment is frozen: its one tender line cannot be edited, and replacing
            // the trade-in is not applied.
            Assert.True(payment.IsFrozen);
            PaymentTenderRow line = Assert.Single(payment.TenderLines);
            Assert.NotEqual(TalroVia.Application.Payments.TradeInVerdict.Applied, payment.ReplaceTradeIn(line.Id, entry));
            Assert.False(line.CanEdit);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_payments_discount_link_refuses_a_discount_over_the_bill_then_takes_off_a_bill_discount_and_the_sale_completes_at_the_new_total()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            await PayForWidgetAsync(view, screen, window, "Cash");
            window.UpdateLayout();
            // The tag beside "Add payment" asks for the discount of the whole bill.
            view.GetVisualDescendants().OfType<PaymentView>().Single().GetVisualDescendants().OfType<Button>()
                .Single(each => each.Content is FluentIcons.Avalonia.SymbolIcon { Symbol: FluentIcons.Common.Symbol.Tag })
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The failure message names the capture the link actually opened.
            await StartTests.Until(() => screen.TenderBillDiscountPromptOpen, () => "The link opened " + screen.CaptureKind);
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            // The prompt over the payment has the keyboard, and a discount over the bill is refused with its message.
            window.KeyTextInput("200");
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            // The failure message shows what the prompt and the payment's amount box each hold,
            // telling which one got the keys.
            await StartTests.Until(() => screen.HasDiscountRefusal,
                () => $"No refusal; the prompt holds '{screen.DiscountField.Text}', the payment's amount box '{view.GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "AmountBox").Text}'");
            Assert.Equal("That discount is more than the sale total.", screen.DiscountRefusal);
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            // The box's own error line says it; nothing else in the prompt repeats it.
            Assert.Single(window.GetVisualDescendants().OfType<TextBlock>(),
                each => each.Text == "That discount is more than the sale total." && each.IsEffectivelyVisible);
            screen.DiscountField.Text = "10";
            // 10 is applied instead, and the payment's total then reads 90.
            await screen.PerformHighlightedDiscountChoiceAsync();
            await StartTests.Until(() => screen.Payment is { TotalText: var total } && total.Contains("90"));
            TalroVia.Application.Printing.FinalisedDocumentReceipt? receipt = null;
            screen.Payment!.Settled += (_, settled) => receipt = settled.Outcome.Completion?.Receipt;
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => receipt is not null && screen.IsCompletionOpen);
            // The receipt's total is 90 in the receipt's own currency.
            Assert.Equal(Money.FromDecimal(90m, receipt!.Totals.Total.Currency), receipt.Totals.Total);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_search_boxs_mode_switch_names_its_mode_and_a_click_or_F2_names_the_next()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            var field = view.GetVisualDescendants().OfType<ProductSearchField>().Single();
            Button modeSwitch = field.GetVisualDescendants().OfType<Button>().Single(each => each.Name == "PART_SwitchMode");
            // The switch starts on Everything, F2 moves it to Barcode, and a click moves it on to
            // Name.
            Assert.Equal("Everything", modeSwitch.Content);
            field.GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            window.KeyPress(Key.F2, RawInputModifiers.None, PhysicalKey.F2, null);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("Barcode", modeSwitch.Content);
            modeSwitch.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("Name", modeSwitch.Content);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_bill_discount_shows_its_cross_on_the_payment_and_the_cross_puts_the_total_back()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.ApplyInvoiceDiscount);
            await StartTests.Until(() => screen.TenderBillDiscountPromptOpen);
            screen.DiscountField.Text = "10";
            await screen.PerformHighlightedDiscountChoiceAsync();
            screen.RequestCommand(SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is { TotalText: var total } && total.Contains("90"));
            window.UpdateLayout();
            // The bill discount's cross is the payment's button whose content is the Dismiss
            // symbol icon.
            Button cross = view.GetVisualDescendants().OfType<PaymentView>().Single().GetVisualDescendants().OfType<Button>()
                .Single(each => each.Content is FluentIcons.Avalonia.SymbolIcon { Symbol: FluentIcons.Common.Symbol.Dismiss });
            Assert.True(cross.IsEffectivelyVisible, "The bill discount's cross is hidden");
            cross.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Clicking the cross removes the discount, and the total reads 100 again.
            await StartTests.Until(() => screen.Payment is { TotalText: var back } && back.Contains("100"),
                () => "The total reads " + screen.Payment?.TotalText);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_bill_discount_taken_after_going_back_from_payment_leaves_the_till_on_the_cart()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            await PayForWidgetAsync(view, screen, window, "Cash");
            // Escape goes back to the cart; the payment it leaves is not open.
            screen.Escape();
            Assert.False(screen.IsPaymentOpen);
            screen.RequestCommand(SalesCommand.ApplyInvoiceDiscount);
            await StartTests.Until(() => screen.TenderBillDiscountPromptOpen);
            screen.DiscountField.Text = "10";
            // What the prompt's Enter runs: the discount is taken and the till stays on the cart, as with the line discount.
            await screen.PerformHighlightedDiscountChoiceAsync();
            Assert.Contains("90", screen.DominantTotals.Single().AmountText);
            // The discount is taken with the till still on the cart, and the payment does not
            // reopen.
            Assert.False(screen.IsPaymentOpen, "The bill discount opened the payment screen");
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task An_empty_price_or_quantity_in_its_prompt_is_refused_once_on_the_boxs_own_error_line()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            // The loop runs the same check for the price prompt and the quantity prompt: each row
            // holds its Ctrl key, a test that it opened, and a test that it refused.
            foreach (var (key, open, refused) in new (Key, Func<bool>, Func<bool>)[]
            {
                (Key.P, () => screen.IsPricePromptOpen, () => screen.HasPriceRefusal),
                (Key.Q, () => screen.IsLineQuantityPromptOpen, () => screen.HasLineQuantityRefusal),
            })
            {
                // Ctrl+P opens the price prompt and Ctrl+Q the line quantity prompt; the physical
                // key is picked to match.
                window.KeyPress(key, RawInputModifiers.Control, key == Key.P ? PhysicalKey.P : PhysicalKey.Q, null);
                await StartTests.Until(open, () => "Ctrl+" + key + " opened " + screen.CaptureKind);
                window.UpdateLayout();
                Dispatcher.UIThread.RunJobs();
                // The price prompt's first two rows say what they set, and the one Enter runs is marked.
                if (key == Key.P)
                {
                    // The price prompt's two rows must both be visible, and the first, the one
                    // Enter runs, sits in a border with a background that marks it.
                    var rows = window.GetVisualDescendants().OfType<TextBlock>()
                        .Where(each => each.Text is "Set unit price" or "Set line total" && each.IsEffectivelyVisible).ToList();
                    Assert.Equal(2, rows.Count);
                    Assert.NotNull(Assert.IsType<Border>(rows[0].Parent).Background);
                }
                // Enter on the empty box must be refused.
                window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
                await StartTests.Until(refused, () => "Enter on the empty box was not refused after Ctrl+" + key);
                window.UpdateLayout();
                Dispatcher.UIThread.RunJobs();
                // The box's own error line says it; nothing else in the prompt repeats it.
                Assert.Single(window.GetVisualDescendants().OfType<TextBlock>(),
                    each => each.Text == "This is needed." && each.IsEffectivelyVisible);
                // Escape closes the prompt before the next pass, so the next Ctrl key opens on a
                // plain counter.
                window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
                await StartTests.Until(() => !open());
            }
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Another_person_signing_in_at_the_lock_gets_an_empty_till_while_the_lockers_cart_is_held_for_her()
    {
        // This test launches its own host because it needs the program's shell window and a second
        // user.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Guid owner = host.Permissions.UserUid!.Value;
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
                new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(100m, host.BaseCurrency), UnitCode = "piece", Barcode = Barcode, Type = ProductType.NonStocked });
            // A second user with a PIN and the cashier role, to sign in at the lock.
            var cashier = await host.UserAdministration.CreateUserWithPinAsync(host.Permissions.BeginActionAs(),
                new NewUser { Username = "farhan", DisplayName = "Farhan" }, "7391".AsMemory());
            host.UserRoles.Assign(cashier.UserUid!.Value, ShippedRoles.CashierUid);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            // The shell ignores a move to the screen already selected: step away first.
            shell.NavigateTo(NavigationDestination.Customers);
            shell.NavigateTo(NavigationDestination.Sales);
            // The till is read from the page host each call, since a sign-in may leave a different
            // sales view there.
            SalesView Till() => Assert.IsType<SalesView>(window.FindControl<PageHost>("ContentRegion")!.Current);
            // The lock that the Account menu's Lock asks for; the person named signs in on the lock screen.
            async Task<SalesViewModel> SignInAtLock(Guid person, string pin)
            {
                await host.LockTerminalAsync();
                SignInViewModel lockScreen = shell.LockScreen!;
                lockScreen.SelectedUser = lockScreen.Users.Single(row => row.Uid == person);
                lockScreen.Pin = pin;
                Assert.Equal(AuthenticationVerdict.Authenticated, await lockScreen.SignInWithPinAsync());
                Assert.False(shell.IsLocked);
                return Assert.IsType<SalesViewModel>(Till().DataContext);
            }
            SalesView hers = Till();
            window.UpdateLayout();
            // The administrator's cart gets one line before the lock.
            Enter(hers, window, Barcode);
            await StartTests.Until(() => ((SalesViewModel)hers.DataContext!).Lines.Count == 1);
            SalesViewModel his = await SignInAtLock(cashier.UserUid.Value, "7391");
            // The cashier gets a different view model from the one that held the cart, with no
            // lines on it.
            Assert.NotSame(hers.DataContext, his);
            Assert.Empty(his.Lines);
            // He locks and she, not the locker, signs in: her basket waits among the held sales.
            SalesViewModel hersAgain = await SignInAtLock(owner, "2468");
            hersAgain.RequestCommand(SalesCommand.ResumeHeldSale);
            // The held sales list loads after ResumeHeldSale, so the wait is for its one basket.
            await StartTests.Until(() => hersAgain.HeldBaskets.Count == 1);
            hersAgain.ResumeHeldBasket(hersAgain.HeldBaskets[0].Uid);
            await StartTests.Until(() => hersAgain.Lines.Count == 1);
            Assert.Equal("Blue Widget", hersAgain.Lines[0].Name);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A till left untouched for six minutes locks itself on the idle watch's tick, five minutes being the idle lock's default.</summary>
    [AvaloniaFact]
    public async Task A_till_left_idle_past_five_minutes_locks_itself()
    {
        // The clock handed to the launch runs ahead by whatever is set in Ahead.
        CashManagementTests.LaterTime time = new();
        var (folder, launch, host) = await StartTests.LaunchAsync(time: time);
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.Customers);
            shell.NavigateTo(NavigationDestination.Sales);
            Assert.IsType<SalesViewModel>(shown.Last().DataContext);
            Assert.False(shell.IsLocked);
            // Moving the clock six minutes ahead passes the five-minute default, and the wait lets
            // the idle watch tick and lock.
            time.Ahead = TimeSpan.FromMinutes(6);
            await StartTests.Until(() => shell.IsLocked);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task A_product_sold_by_the_kilogram_asks_how_much_and_Escape_leaves_the_cart_as_it_was()
    {
        var (view, screen, window, close) = await OpenCounterAsync(host =>
        {
            // The gram and kilogram units are seeded before the kilogram product is created.
            new UnitSeeder(host.Units).Seed([ShippedUnits.ByCode("gram")!, ShippedUnits.ByCode("kilogram")!]);
            return host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
                new NewProduct { Name = "Basmati Rice Loose", Price = Money.FromDecimal(240m, host.BaseCurrency), UnitCode = "kilogram", Barcode = "7770001" });
        });
        try
        {
            Enter(view, window, "7770001");
            // A product sold by the kilogram asks for its quantity, so the scan opens the quantity
            // capture.
            await StartTests.Until(() => screen.CaptureKind == CartCaptureKind.Quantity);
            window.UpdateLayout();
            Assert.True(view.GetVisualDescendants().OfType<AffixBox>().Single(each => each.Name == "QuantityAmountBox").IsEffectivelyVisible);
            Assert.False(screen.HasQuantityRefusal);
            // The code was found, so "No products match." stays off behind the prompt; a name that matches nothing still says it.
            Assert.False(screen.HasBrowseNoMatchHint);
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Dispatcher.UIThread.RunJobs();
            // Escape leaves the capture, and the cart stays empty.
            Assert.Equal(CartCaptureKind.None, screen.CaptureKind);
            Assert.Empty(screen.Lines);
            Enter(view, window, "7770001");
            await StartTests.Until(() => screen.CaptureKind == CartCaptureKind.Quantity);
            // 1.5 kilograms at 240 a kilogram fills the amount with 1.5 × 240 = 360.
            screen.QuantityEntry = "1.5";
            Assert.Equal("360", screen.QuantityAmountEntry);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await StartTests.Until(() => screen.Lines.Count == 1 && screen.CaptureKind == CartCaptureKind.None);
            // The line totals the 360 worked out above.
            Assert.Equal("Rs. 360.00", screen.Lines[0].TotalText);
            // A word that matches nothing still shows the no-match hint.
            Enter(view, window, "Qwerty");
            await StartTests.Until(() => screen.HasBrowseNoMatchHint);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Control_End_shows_the_unpaid_bill_over_the_till_and_Escape_closes_it()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            // PrintUnpaidBill shows the unpaid bill surface, which must be the topmost surface
            // over the till.
            screen.RequestCommand(SalesCommand.PrintUnpaidBill);
            await StartTests.Until(() => screen.UnpaidBill is not null);
            window.UpdateLayout();
            Assert.True(view.GetVisualDescendants().OfType<TalroVia.Presentation.Features.UnpaidBill.UnpaidBillSurface>().Single().IsTopmost);
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Dispatcher.UIThread.RunJobs();
            // Escape closes the bill, and the cart keeps its line.
            Assert.Null(screen.UnpaidBill);
            Assert.Single(screen.Lines);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task F4_highlights_the_first_held_sale_so_Enter_resumes_it()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.HoldSale);
            await StartTests.Until(() => screen.Confirm.IsOpen);
            // The confirm prompt is answered directly, which holds the sale and empties the cart.
            await screen.Confirm.Prompt!.ConfirmAsync();
            await StartTests.Until(() => screen.Lines.Count == 0);
            screen.RequestCommand(SalesCommand.ResumeHeldSale);
            await StartTests.Until(() => screen.IsHeldOrdersOpen);
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            // The first held sale is highlighted as the list opens, so Enter resumes it.
            Assert.Equal(0, view.FindControl<ListBox>("HeldItems")!.SelectedIndex);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await StartTests.Until(() => screen.Lines.Count == 1);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task After_an_unlock_the_quantity_dialog_open_over_the_till_keeps_the_keyboard()
    {
        // This test launches its own host because it locks the program's shell window and unlocks
        // it.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
                new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(100m, host.BaseCurrency), UnitCode = "piece", Barcode = Barcode, Type = ProductType.NonStocked });
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            shell.NavigateTo(NavigationDestination.Customers);
            shell.NavigateTo(NavigationDestination.Sales);
            SalesView till = Assert.IsType<SalesView>(window.FindControl<PageHost>("ContentRegion")!.Current);
            SalesViewModel screen = (SalesViewModel)till.DataContext!;
            window.UpdateLayout();
            Enter(till, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.ChangeQuantity);
            await StartTests.Until(() => screen.IsLineQuantityPromptOpen);
            // The lock comes while the quantity prompt is open, and the PIN is entered on the lock
            // screen without choosing a user.
            await host.LockTerminalAsync();
            SignInViewModel lockScreen = shell.LockScreen!;
            lockScreen.Pin = "2468";
            Assert.Equal(AuthenticationVerdict.Authenticated, await lockScreen.SignInWithPinAsync());
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            Assert.True(screen.IsLineQuantityPromptOpen);
            TextBox box = till.GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "LineQuantityBox");
            // After the unlock the quantity box must hold the keyboard, not just the prompt be
            // open.
            Assert.Same(box, window.FocusManager!.GetFocusedElement());
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task Alt_S_and_Alt_A_on_the_till_open_the_suppliers_and_Money_pages()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            shell.NavigateTo(NavigationDestination.Customers);
            shell.NavigateTo(NavigationDestination.Sales);
            // The till is read from the page host each call, since navigating away and back puts a
            // new page there.
            SalesViewModel Till() => (SalesViewModel)window.FindControl<PageHost>("ContentRegion")!.Current!.DataContext!;
            Till().RequestCommand(SalesCommand.OpenSuppliers);
            // The suppliers page is reached from the till's own command, and the shell's selection
            // moves to it.
            await StartTests.Until(() => shell.Selected?.Destination == NavigationDestination.PurchasesSuppliers);
            shell.NavigateTo(NavigationDestination.Sales);
            Till().RequestCommand(SalesCommand.OpenAccounting);
            // Any destination whose name starts with Money counts as the Money pages.
            await StartTests.Until(() => $"{shell.Selected?.Destination}".StartsWith("Money", StringComparison.Ordinal));
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task A_voided_sale_chosen_for_a_return_is_refused_in_words_that_it_was_voided()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            await host!.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                host.RegisterUid!.Value, Money.FromDecimal(1000m, host.BaseCurrency), string.Empty, string.Empty), TestContext.Current.CancellationToken);
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Cash");
            Guid sale = Guid.Empty;
            payment.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // The sale is voided on the host, outside the counter, before the return is tried.
            await host.Returns.Void.InvokeAsync(host.Permissions.BeginActionAs(), new SaleVoid(sale, "Wrong item", null), TestContext.Current.CancellationToken);
            screen.RequestCommand(SalesCommand.NewSale);
            await StartTests.Until(() => !screen.IsCompletionOpen);
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.IsReturnFlowOpen);
            // The voided sale is opened by its Uid directly, and the flow's pending work is
            // awaited before its notice is read.
            screen.ReturnFlow!.OpenSale(sale);
            await screen.ReturnFlow.PendingWork;
            Assert.Equal("This sale was voided, so it cannot be returned.", screen.ReturnFlow.Notice);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_supervisor_signing_in_after_a_stock_page_was_opened_is_asked_for_a_discounts_approval_on_the_till()
    {
        // This test launches its own host because it signs a supervisor in at the lock.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
                new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(100m, host.BaseCurrency), UnitCode = "piece", Barcode = Barcode, Type = ProductType.NonStocked });
            var supervisor = await host.UserAdministration.CreateUserWithPinAsync(host.Permissions.BeginActionAs(),
                new NewUser { Username = "farhan", DisplayName = "Farhan" }, "7391".AsMemory());
            host.UserRoles.Assign(supervisor.UserUid!.Value, ShippedRoles.SupervisorUid);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            ShellWindow window = new(shell);
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            // The owner leaves Stock adjustments open and locks; the supervisor signs in at the lock and lands on the till.
            Assert.True(shell.NavigateTo(NavigationDestination.StockAdjustments));
            await host.LockTerminalAsync();
            SignInViewModel lockScreen = shell.LockScreen!;
            lockScreen.SelectedUser = lockScreen.Users.Single(row => row.Uid == supervisor.UserUid.Value);
            lockScreen.Pin = "7391";
            Assert.Equal(AuthenticationVerdict.Authenticated, await lockScreen.SignInWithPinAsync());
            SalesView till = Assert.IsType<SalesView>(window.FindControl<PageHost>("ContentRegion")!.Current);
            SalesViewModel screen = (SalesViewModel)till.DataContext!;
            window.UpdateLayout();
            Enter(till, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.ApplyInvoiceDiscount);
            await StartTests.Until(() => screen.TenderBillDiscountPromptOpen);
            // The till's modal host must show the discount prompt before the discount is typed.
            ModalHost boxes = till.GetVisualDescendants().OfType<ModalHost>().Single();
            await StartTests.Until(() => boxes.IsAnySurfaceOpen);
            // Rs. 30 off Rs. 100 is over the supervisor's limit: the approval is asked on the till in front, and the discount box is not drawn under it.
            screen.DiscountField.Text = "30";
            // The discount's task is kept and not awaited while the approval waits; Cancel answers
            // it and the task is awaited before teardown.
            Task discounting = screen.PerformHighlightedDiscountChoiceAsync();
            await StartTests.Until(() => screen.IsApprovalOpen);
            // The discount prompt is no longer drawn while the approval is shown.
            Assert.False(boxes.IsAnySurfaceOpen);
            screen.ApprovalPrompt!.Cancel();
            await discounting;
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task Escape_closes_Find_product_with_a_search_typed()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            screen.RequestCommand(SalesCommand.FindProduct);
            await StartTests.Until(() => screen.IsFindProductOpen);
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            // A search is typed first, so Escape has to close the dialog with text in it.
            window.KeyTextInput("Blue");
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            await StartTests.Until(() => !screen.IsFindProductOpen);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_unpaid_bills_invoice_is_sent_as_a_file()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.PrintUnpaidBill);
            await StartTests.Until(() => screen.UnpaidBill is not null);
            // A number is filled in and the invoice is sent; HasActed must be true, and the
            // outcomes' texts form the failure message.
            screen.UnpaidBill!.NumberText = "+923001112233";
            await screen.UnpaidBill.SendAsync(UnpaidBillDocument.Invoice);
            Assert.True(screen.UnpaidBill.HasActed, string.Join(" ", screen.UnpaidBill.Outcomes.Select(line => line.Text)));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task After_a_click_on_Print_the_bill_Escape_still_closes_the_unpaid_bill()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.PrintUnpaidBill);
            await StartTests.Until(() => screen.UnpaidBill is not null);
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            // The print button is found by the text block inside it that reads the bill's print
            // label.
            Button print = view.GetVisualDescendants().OfType<Button>()
                .Single(each => each.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == screen.UnpaidBill!.PrintAgainLabel));
            // The middle of the button is mapped into window coordinates, so the mouse presses
            // land on it.
            Avalonia.Point middle = Avalonia.VisualExtensions.TranslatePoint(print, new Avalonia.Point(print.Bounds.Width / 2, print.Bounds.Height / 2), window)!.Value;
            window.MouseDown(middle, MouseButton.Left);
            window.MouseUp(middle, MouseButton.Left);
            // With no printer the print is refused and the button stays greyed; the bill's keys still answer.
            await StartTests.Until(() => screen.UnpaidBill!.Outcomes.Count == 1);
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Dispatcher.UIThread.RunJobs();
            // Escape still closes the bill after the mouse click.
            Assert.Null(screen.UnpaidBill);
        }
        finally
        {
            close();
        }
    }

    /// <summary>Makes a product of <paramref name="unit"/> with one pack of <paramref name="factor"/> of it, and posts <paramref name="opening"/> base units as opening stock.</summary>
    private static async Task StockPackedAsync(ApplicationHost host, string name, string unit, decimal price, string pack, long factor, decimal packPrice, string opening)
    {
        // Seeds the units, creates a product with a cost of 70, saves one pack level of factor
        // base units at its own price, and posts the opening quantity in base units through the
        // stock adjustments page.
        new UnitSeeder(host.Units).Seed();
        var created = await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = name, Price = Money.FromDecimal(price, host.BaseCurrency), UnitCode = unit, CostPrice = Money.FromDecimal(70m, host.BaseCurrency),
        });
        Guid product = created.Result.ProductUid;
        // The product's single pack level, with its factor and pack price; the other arguments are
        // passed as the record takes them.
        host.PackLevels.Save([new PackLevel(Guid.NewGuid(), product, pack, factor, Money.FromDecimal(packPrice, host.BaseCurrency), null, true, true, false, false, false, 1)]);
        var (shown, shell, stockWindow) = StartTests.OpenShell(host);
        Assert.True(shell.NavigateTo(NavigationDestination.StockAdjustments));
        var adjustments = Assert.IsType<AdjustmentsPageViewModel>(Assert.Single(shown).DataContext);
        await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
        var editor = adjustments.BeginNew();
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        // The opening quantity text is in base units, and the post must report Posted.
        Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(product)).QuantityText = opening;
        Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);
        stockWindow.Close();
    }

    /// <summary>Types <paramref name="words"/> into the till's search and returns the row of the pack named <paramref name="pack"/>.</summary>
    private static async Task<SearchResultViewModel> SearchRowAsync(SalesView view, SalesViewModel screen, Window window, string words, string pack)
    {
        view.GetVisualDescendants().OfType<ProductSearchField>().Single()
            .GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
        window.KeyTextInput(words);
        // Search rows label their pack in capitals; the wait is for the named pack's row to
        // appear.
        await StartTests.Until(() => screen.Picker.Results.Any(row => row.PackLabel == pack));
        return screen.Picker.Results.First(row => row.PackLabel == pack);
    }

    /// <summary>Sells one box of 12 razors at the till and opens the return of that sale.</summary>
    private static async Task<ReturnFlowViewModel> SellABoxAndOpenItsReturnAsync(SalesView view, SalesViewModel screen, Window window)
    {
        // The box row is searched, and its add button, whose Tag is the row's key, is clicked.
        var box = await SearchRowAsync(view, screen, window, "Razor", "BOX");
        window.UpdateLayout();
        view.GetVisualDescendants().OfType<Button>().Single(each => each.Tag is Guid key && key == box.RowKey)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await StartTests.Until(() => screen.Lines.Count == 1);
        return await PayByCardAndOpenItsReturnAsync(view, screen, window);
    }

    /// <summary>Pays the cart by card and opens the return of that sale.</summary>
    private static async Task<ReturnFlowViewModel> PayByCardAndOpenItsReturnAsync(SalesView view, SalesViewModel screen, Window window)
    {
        // Pays the cart by card, starts the next sale and opens the return of the newest receipt;
        // it returns the flow on its select step.
        screen.RequestCommand(SalesCommand.OpenPayment);
        await StartTests.Until(() => screen.Payment is not null);
        screen.Payment!.SelectMethod(screen.Payment.Methods.Single(each => each.Name == "Card").Uid);
        window.UpdateLayout();
        PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
        paying.ApplyEntered();
        paying.TakePayment();
        await StartTests.Until(() => screen.IsCompletionOpen);
        screen.RequestCommand(SalesCommand.NewSale);
        await StartTests.Until(() => !screen.IsCompletionOpen);
        screen.RequestCommand(SalesCommand.StartReturn);
        await StartTests.Until(() => screen.ReturnFlow is { HasReceipts: true });
        ReturnFlowViewModel flow = screen.ReturnFlow!;
        flow.OpenSale(flow.Receipts[0].Uid);
        await StartTests.Until(() => flow.IsSelectStep);
        return flow;
    }

    [AvaloniaFact]
    public async Task A_box_sold_at_the_till_is_offered_back_as_one_box()
    {
        var (view, screen, window, close) = await OpenCounterAsync(host => StockPackedAsync(host, "Treet Razor", "piece", 90m, "box", 12, 1020m, "144"));
        try
        {
            ReturnFlowViewModel flow = await SellABoxAndOpenItsReturnAsync(view, screen, window);
            // The box comes back offered as one box, not as twelve pieces.
            Assert.Equal("1 box left to return", flow.Lines[0].Detail);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_box_returned_from_a_till_sale_comes_back_at_the_boxs_cost()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(opened =>
        {
            host = opened;
            return StockPackedAsync(opened, "Treet Razor", "piece", 90m, "box", 12, 1020m, "144");
        });
        try
        {
            ReturnFlowViewModel flow = await SellABoxAndOpenItsReturnAsync(view, screen, window);
            flow.ToggleLine(flow.Lines[0].Uid);
            // Reason index 4 is the changed-mind reason, which puts the box back on the shelf.
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(4); // changed mind: back on the shelf
            flow.Continue();
            await StartTests.Until(() => flow.IsSettleStep);
            flow.Confirm();
            await StartTests.Until(() => screen.IsCompletionOpen);
            // 144 pieces at 70 again: the box left at 12 × 70 and came back at the same.
            Assert.Equal(Money.FromDecimal(10_080m, host!.BaseCurrency), host.StockPositions.ShopStockValue());
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_tills_search_counts_a_dozen_products_stock_in_dozens()
    {
        var (view, screen, window, close) = await OpenCounterAsync(host => StockPackedAsync(host, "Farm Eggs", "dozen", 360m, "carton", 10, 3300m, "360"));
        try
        {
            // The 360 posted as opening stock reads back as 360 / 12 = 30 in dozens.
            Assert.Equal("30 in stock", (await SearchRowAsync(view, screen, window, "Eggs", "DOZEN")).StockText);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_weight_worth_a_thousand_rupees_or_more_keeps_its_quantity_and_an_amount_typed_with_a_comma_is_read()
    {
        var (view, screen, window, close) = await OpenCounterAsync(host =>
        {
            new UnitSeeder(host.Units).Seed([ShippedUnits.ByCode("gram")!, ShippedUnits.ByCode("kilogram")!]);
            return host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
                new NewProduct { Name = "Sella Rice Loose", Price = Money.FromDecimal(420m, host.BaseCurrency), UnitCode = "kilogram", Barcode = "7770002" });
        });
        try
        {
            Enter(view, window, "7770002");
            await StartTests.Until(() => screen.CaptureKind == CartCaptureKind.Quantity);
            // "1,260" is read with its thousands comma, and 1,260 at 420 a kilogram gives 3.000
            // kilograms.
            screen.QuantityAmountEntry = "1,260";
            Assert.Equal("3.000", screen.QuantityEntry);
            // A quantity typed after the amount is kept as typed, not worked back from the amount.
            screen.QuantityEntry = "2.5";
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("2.5", screen.QuantityEntry);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await StartTests.Until(() => screen.Lines.Count == 1 && screen.CaptureKind == CartCaptureKind.None);
            // 2.5 kilograms at 420 = 1,050.00.
            Assert.Equal("Rs. 1,050.00", screen.Lines[0].TotalText);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_return_receipt_of_a_price_with_tax_in_it_prints_the_price_its_amount_is_made_of()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: async opened =>
        {
            host = opened;
            await opened.ConfigurePrinter.InvokeAsync(opened.Permissions.BeginActionAs(), new TalroVia.Application.Printing.PrinterConfigurationRequest(
                Guid.NewGuid(), "Counter", "127.0.0.1:9", TalroVia.Application.Printing.PaperWidth.Mm80, null, false, true, true));
            // The business is registered for tax, an 18% sales tax group is made, and the
            // product's 4500 price includes that tax.
            await opened.ChangeTaxSetting.InvokeAsync(opened.Permissions.BeginActionAs(), new SettingChange(
                SettingsCatalog.TaxRegistrationStatus.Id, SettingScope.Business, Guid.Empty, SettingValue.FromText("registered"), ConsequenceAccepted: true));
            var group = await opened.EnsureSalesTaxGroup.InvokeAsync(opened.Permissions.BeginActionAs(), 18m);
            await opened.Catalog.Create.InvokeAsync(opened.Permissions.BeginActionAs(), new NewProduct
            {
                Name = "Anex Kettle", Price = Money.FromDecimal(4500m, opened.BaseCurrency), UnitCode = "piece", Barcode = "7770003",
                PriceIsTaxInclusive = true, TaxGroupUid = group.Result.GroupUid,
            });
        });
        try
        {
            Enter(view, window, "7770003");
            await StartTests.Until(() => screen.Lines.Count == 1);
            ReturnFlowViewModel flow = await PayByCardAndOpenItsReturnAsync(view, screen, window);
            flow.ToggleLine(flow.Lines[0].Uid);
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
            flow.Continue();
            await StartTests.Until(() => flow.IsSettleStep);
            flow.Confirm();
            await StartTests.Until(() => screen.IsCompletionOpen);
            await screen.Completion!.PerformAsync(CompletionDestination.Receipt, null);
            var job = host!.PrintJobs.Pending().Single(each => each.BusinessNumber.StartsWith("RTN", StringComparison.Ordinal));
            // The return prints 4500 / 1.18 = 3,813.56, the price without its tax, as both the
            // unit price and the line total.
            Assert.Matches(@"x 3,813\.56 +3,813\.56", System.Text.Encoding.Latin1.GetString(job.Payload.Span));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Opening_stock_of_a_kilogram_product_is_valued_at_its_cost_per_kilogram()
    {
        ApplicationHost? host = null;
        var (_, _, _, close) = await OpenCounterAsync(opened =>
        {
            host = opened;
            // 50,000 grams of a kilogram product at a cost of 70 a kilogram: 50 × 70 = 3,500.
            return StockPackedAsync(opened, "Basmati Rice Loose", "kilogram", 420m, "carton", 25, 10_000m, "50000");
        });
        try
        {
            // 50,000 g at Rs 70 a kilogram.
            Assert.Equal(Money.FromDecimal(3_500m, host!.BaseCurrency), host.StockPositions.ShopStockValue());
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Down_to_a_box_row_of_the_tills_search_and_Enter_adds_one_box()
    {
        var (view, screen, window, close) = await OpenCounterAsync(host => StockPackedAsync(host, "Treet Razor", "piece", 90m, "box", 12, 1020m, "144"));
        try
        {
            var box = await SearchRowAsync(view, screen, window, "Razor", "BOX");
            // Down is pressed at most five times, stopping as soon as the box row is selected.
            for (var i = 0; i < 5 && screen.Picker.SelectedRowKey != box.RowKey; i++)
                window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await StartTests.Until(() => screen.Lines.Count == 1);
            // One box is added at its pack price of 1,020.00, not at one piece's 90.
            Assert.Equal("Rs. 1,020.00", screen.Lines[0].TotalText);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_row_the_arrow_keys_chose_in_the_tills_search_is_drawn_highlighted()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            view.GetVisualDescendants().OfType<ProductSearchField>().Single()
                .GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            window.KeyTextInput("Widget");
            await StartTests.Until(() => screen.Picker.Results.Count == 2);
            window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            // The picker's rows carry the picker-row class, and the selected row also carries the
            // selected class.
            var rows = view.GetVisualDescendants().OfType<Button>().Where(each => each.Classes.Contains("picker-row")).ToList();
            Button chosen = rows.Single(each => each.Classes.Contains("selected"));
            // The tint brush is looked up for the row's theme variant, and the selected row's
            // presenter must use that very brush instance.
            Assert.True(chosen.TryFindResource("BrarivanBrandTintBrush", chosen.ActualThemeVariant, out var tint));
            Assert.Same(tint, chosen.GetVisualDescendants().OfType<Avalonia.Controls.Presenters.ContentPresenter>().First().Background);
            // The other row's presenter must not use the tint.
            Assert.NotSame(tint, rows.Single(each => each != chosen).GetVisualDescendants().OfType<Avalonia.Controls.Presenters.ContentPresenter>().First().Background);
        }
        finally
        {
            close();
        }
    }

    /// <summary>Sells a Blue Widget for cash in the program's own window, whose one receipt printer nobody answers, so the
    /// sale's receipt stays waiting in the print queue. Gives back the printer's uid.</summary>
    private static async Task<(Guid Printer, ShellViewModel Shell, ShellWindow Window, SalesViewModel Screen)> SellOnAnUnansweredPrinterAsync(ApplicationHost host)
    {
        // Builds the program's own shell window, configures a printer that never answers, sells a
        // Blue Widget in cash, and returns the printer's Uid, the shell, the window and the
        // screen.
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(100m, host.BaseCurrency), UnitCode = "piece", Barcode = Barcode, Type = ProductType.NonStocked });
        Guid printer = Guid.NewGuid();
        await host.ConfigurePrinter.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Printing.PrinterConfigurationRequest(
            printer, "Counter", "127.0.0.1:9", TalroVia.Application.Printing.PaperWidth.Mm80, null, false, true, true));
        ShellViewModel shell = host.ComposeShell();
        shell.ApplyPermissions(host.Permissions);
        ShellWindow window = new(shell);
        host.ComposeStartupScreen(window.ShowScreen);
        window.Show();
        shell.NavigateTo(NavigationDestination.Customers);
        shell.NavigateTo(NavigationDestination.Sales);
        SalesView till = Assert.IsType<SalesView>(window.FindControl<PageHost>("ContentRegion")!.Current);
        SalesViewModel screen = (SalesViewModel)till.DataContext!;
        window.UpdateLayout();
        // The sale's receipt is queued on the printer, and because the printer never answers it
        // stays waiting.
        await PayForWidgetAsync(till, screen, window, "Cash");
        window.UpdateLayout();
        PaymentView paying = till.GetVisualDescendants().OfType<PaymentView>().Single();
        paying.ApplyEntered();
        paying.TakePayment();
        await StartTests.Until(() => screen.IsCompletionOpen);
        return (printer, shell, window, screen);
    }

    /// <summary>Settings, Hardware: the remove dialog of a printer a sale's receipt still waits on says so.</summary>
    [AvaloniaFact]
    public async Task Removing_a_printer_a_sales_receipt_still_waits_on_says_so_in_the_dialog()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            var (printer, shell, window, _) = await SellOnAnUnansweredPrinterAsync(host);
            shell.NavigateTo(NavigationDestination.SetupHardware);
            var hardware = Assert.IsType<TalroVia.Presentation.Setup.HardwarePageViewModel>(window.FindControl<PageHost>("ContentRegion")!.Current!.DataContext);
            await StartTests.Until(() => hardware.Hardware.Configured.Count == 1);
            hardware.OpenPrinter(printer);
            hardware.RequestRemove();
            // The pattern takes receipt or receipts and is or are, so it matches either wording
            // for one waiting receipt.
            Assert.Matches(@"\b1 receipts? (is|are) still waiting to print on it\.", hardware.RemoveDialog!.Consequence);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Settings, Export, Customers: a customer saved with a phone alone goes out named by its phone, so the
    /// shop's own file imports again.</summary>
    [AvaloniaFact]
    public async Task A_customer_saved_with_a_phone_alone_is_exported_under_its_phone()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.CustomerList);
            var customers = Assert.IsType<CustomersViewModel>(shown.Last().DataContext);
            customers.BeginCreate();
            // Only a phone is filled in, and the customer saves with no name.
            customers.Form.PhoneField.Text = "0345 1122334";
            Assert.True(await customers.SaveAsync());
            // The export writes into an exports folder under the test's data folder.
            var made = await host.ExportData[TalroVia.Application.Interchange.DataClass.Customers].InvokeAsync(host.Permissions.BeginActionAs(),
                new TalroVia.Application.Interchange.ExportRequest(Path.Combine(folder, "exports"), false, DateTimeOffset.UtcNow), CancellationToken.None);
            // The customer row carries the phone in the name column as well as the phone column.
            Assert.Contains("0345 1122334,,0345 1122334,,,,", File.ReadAllLines(made.Result.Path!));
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task An_expiry_only_product_sells_on_from_its_next_lot_and_a_lot_that_holds_too_few_is_said_of_the_lot()
    {
        var (view, screen, window, close) = await OpenCounterAsync(async host =>
        {
            // A milk product tracked only by expiry, received from a supplier in two lots.
            Guid milk = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct
                { Name = "Nurpur Fresh Milk 1L", Price = Money.FromDecimal(320m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000555018", ExpiryTracked = true })).Result.ProductUid;
            Guid supplier = (await host.Procurement.Administration.Save.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.SaveSupplier(
                Guid.Empty, string.Empty, "Ravi Dairy Distributors", null, null, null, "03214567890", null, null, null, null, null, 0, 0, null))).Result.SupplierUid;
            // Two lots: 2 that expire first, then 1.
            foreach (var (count, days) in new[] { (2m, 20), (1m, 40) })
            {
                // Each lot arrives on its own goods receipt at cost 275: 2 expiring in 20 days,
                // then 1 expiring in 40.
                var received = await host.Purchasing.Receive.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.ReceiveGoods(
                    Guid.NewGuid(), supplier, null, host.Locations.ListOf(host.BranchUid).First().Uid, null, "DN-" + days, null,
                    [new TalroVia.Domain.Procurement.GoodsReceiptLine(milk, TalroVia.Core.Quantities.Quantity.FromDecimal(count, host.StockedProducts.Find(milk)!.Value.BaseUnit),
                        Money.FromDecimal(275m, host.BaseCurrency), ExpiresOn: DateOnly.FromDateTime(DateTime.Today).AddDays(days))]));
                Assert.True(received.Result.Applied, received.Result.Verdict.ToString());
            }
        });
        try
        {
            List<string> told = [];
            screen.ToastRaised += (_, toast) => told.Add(toast.Text);
            // Four scans are typed one after another without waiting in between.
            for (var scan = 0; scan < 4; scan++)
                Enter(view, window, "8964000555018");
            // The third goes on a line from the second lot; the fourth finds no lot holding it.
            await StartTests.Until(() => screen.Lines.Count == 2, () => string.Join("|", told));
            // Scans one and two go on the first lot's line, scan three on a second line from the
            // next lot: 2 + 1 = 3 on two lines.
            Assert.Equal("Total quantity: 3", screen.TotalQuantityText);
            // The fourth scan finds no lot holding more, and the last toast names the lot on the
            // line.
            Assert.StartsWith("The lot of Nurpur Fresh Milk 1L on this line holds only 1", told.Last());
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_phone_received_on_a_goods_receipt_with_its_serial_sells_at_the_till_by_that_serial()
    {
        var (view, screen, window, close) = await OpenCounterAsync(async host =>
        {
            Guid phone = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct
                { Name = "Nokia 105", Price = Money.FromDecimal(6500m, host.BaseCurrency), UnitCode = "piece", Barcode = "6438409001002", SerialCaptureMode = SerialCaptureMode.OneCode })).Result.ProductUid;
            Guid supplier = (await host.Procurement.Administration.Save.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.SaveSupplier(
                Guid.Empty, string.Empty, "Hall Road Mobiles", null, null, null, "03214567891", null, null, null, null, null, 0, 0, null))).Result.SupplierUid;
            // The phone's unit is received with its serial on the goods receipt, one unit entry
            // for its line.
            var received = await host.Purchasing.Receive.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.ReceiveGoods(
                Guid.NewGuid(), supplier, null, host.Locations.ListOf(host.BranchUid).First().Uid, null, "DN-105", null,
                [new TalroVia.Domain.Procurement.GoodsReceiptLine(phone, TalroVia.Core.Quantities.Quantity.FromDecimal(1m, host.StockedProducts.Find(phone)!.Value.BaseUnit),
                    Money.FromDecimal(5000m, host.BaseCurrency))],
                [[new DeviceUnitEntry([new DeviceCode("NK105SN0001", DeviceCodeKind.SerialNumber)])]]));
            Assert.True(received.Result.Applied, received.Result.Verdict.ToString());
        });
        try
        {
            Enter(view, window, "6438409001002");
            await StartTests.Until(() => screen.IsSerialDialogOpen);
            screen.SerialDialogCode = "NK105SN0001";
            screen.ChooseSerialFromDialog();
            await StartTests.Until(() => screen.Lines.Count == 1);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_serial_prompt_after_a_refused_serial_and_a_sold_one_opens_empty_and_the_refusal_is_said_once()
    {
        var (view, screen, window, close) = await OpenCounterAsync(opened => StockTwoDevicesAsync(opened));
        try
        {
            List<string> told = [];
            screen.ToastRaised += (_, toast) => told.Add(toast.Text);
            Enter(view, window, "6438409001002");
            await StartTests.Until(() => screen.IsSerialDialogOpen);
            // An unregistered serial is refused, and the dialog stays open for another code.
            screen.SerialDialogCode = "NK105SN0009";
            screen.ChooseSerialFromDialog();
            Assert.True(screen.IsSerialDialogOpen);
            screen.SerialDialogCode = "NK105SN0001";
            screen.ChooseSerialFromDialog();
            await StartTests.Until(() => screen.Lines.Count == 1);
            Enter(view, window, "6438409001002");
            await StartTests.Until(() => screen.IsSerialDialogOpen);
            // The next dialog opens with an empty code, and the refusal was said only once.
            Assert.Equal(string.Empty, screen.SerialDialogCode);
            Assert.Single(told, text => text == "This serial number is not registered.");
        }
        finally
        {
            close();
        }
    }

    /// <summary>A till exchange posts its return through the exchange credit with no voucher, the
    /// return search reads its match in words, and the next sale still opens its payment.</summary>
    [AvaloniaFact]
    public async Task An_exchange_at_the_till_keeps_the_books_agreeing_and_the_next_sale_opens_its_payment()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            await host!.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                host.RegisterUid!.Value, Money.FromDecimal(1000m, host.BaseCurrency), string.Empty, string.Empty), TestContext.Current.CancellationToken);
            // Takes the open payment in cash, starts the next sale, and waits half a second for
            // the keys to come back.
            async Task PayCashAsync()
            {
                window.UpdateLayout();
                view.GetVisualDescendants().OfType<PaymentView>().Single().ApplyEntered();
                view.GetVisualDescendants().OfType<PaymentView>().Single().TakePayment();
                await StartTests.Until(() => screen.IsCompletionOpen);
                screen.RequestCommand(SalesCommand.NewSale);
                await StartTests.Until(() => !screen.IsCompletionOpen);
                // Keys are dead for a moment after the counter changes screens.
                await Task.Delay(500, TestContext.Current.CancellationToken);
            }
            await PayForWidgetAsync(view, screen, window, "Cash");
            await PayCashAsync();
            // The new sale: a Blue and a Red Widget, against the Blue Widget taken back.
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            Enter(view, window, StockedBarcode);
            await StartTests.Until(() => screen.Lines.Count == 2);
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.ReturnFlow is { HasReceipts: true });
            ReturnFlowViewModel flow = screen.ReturnFlow!;
            // The search is for Blue, and SearchNow runs it at once.
            flow.SearchText = "Blue";
            flow.SearchNow();
            await StartTests.Until(() => flow.Receipts.Any(each => each.HasMatches));
            window.UpdateLayout();
            string[] words = [.. view.GetVisualDescendants().OfType<ReturnFlowView>().Single().GetVisualDescendants().OfType<TextBlock>().Select(each => each.Text ?? string.Empty)];
            // No text reads as a type name, which would show if a match were drawn without its
            // template; the matches show a Product label.
            Assert.DoesNotContain(words, each => each.Contains("ReturnMatchViewModel", StringComparison.Ordinal));
            Assert.Contains("Product", words);
            flow.OpenSale(flow.Receipts[0].Uid);
            await StartTests.Until(() => flow.IsSelectStep);
            flow.ToggleLine(flow.Lines[0].Uid);
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
            flow.Continue();
            // With lines already on the cart, continuing the return turns the counter into an
            // exchange.
            await StartTests.Until(() => screen.IsExchangeMode);
            screen.RequestCommand(SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is not null);
            await PayCashAsync();
            // After the exchange is paid, account 2100 nets to zero and the books check clean.
            Assert.Equal(0, host.FinancialLedger.NetOnAccount(2100));
            Assert.True(host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
            // A following sale still opens its payment after the exchange.
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is not null);
        }
        finally
        {
            close();
        }
    }

    /// <summary>A refusal goes with the method it was about, and a kept card line
    /// reads its reference by its label.</summary>
    [AvaloniaFact]
    public async Task The_payment_screen_drops_a_refusal_on_a_change_of_method_and_reads_a_card_reference_by_its_label()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            // A bank transfer with no reference is refused on Confirm.
            PaymentViewModel payment = await PayForWidgetAsync(view, screen, window, "Bank transfer");
            await payment.ConfirmAsync(TestContext.Current.CancellationToken);
            Assert.Equal("Enter the reference for this payment.", payment.Refusal);
            payment.SelectMethod(payment.Methods.Single(each => each.Name == "Card").Uid);
            // Changing the method to Card clears the refusal.
            Assert.False(payment.HasRefusal, payment.Refusal);
            payment.AmountField.Text = "40";
            // The card reference is captured by its key, and the kept tender line reads it under
            // its label.
            payment.CaptureReference("card_last4", "4821");
            payment.ApplyEntered();
            payment.AddTender();
            PaymentTenderRow row = Assert.Single(payment.TenderLines);
            Assert.Equal(("Last 4 digits of the card", "4821"), (row.ReferenceLabel, row.Reference));
        }
        finally
        {
            close();
        }
    }

    /// <summary>After a line is removed the till keeps the keyboard, so Ctrl+Z brings it back at once.</summary>
    [AvaloniaFact]
    public async Task Ctrl_Z_straight_after_a_line_is_removed_brings_it_back()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            Enter(view, window, Barcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            window.UpdateLayout();
            // The first cart line is focused, so Delete acts on it and asks for confirmation.
            view.FindControl<ListBox>("CartLines")!.GetVisualDescendants().OfType<ListBoxItem>().First().Focus();
            window.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
            await StartTests.Until(() => screen.Confirm.IsOpen);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await StartTests.Until(() => screen.Lines.Count == 0);
            Dispatcher.UIThread.RunJobs();
            // Ctrl+Z right after the removal brings the line back; the failure message names the
            // focused element.
            window.KeyPress(Key.Z, RawInputModifiers.Control, PhysicalKey.Z, null);
            await StartTests.Until(() => screen.Lines.Count == 1, () => window.FocusManager!.GetFocusedElement()?.ToString() ?? "none");
        }
        finally
        {
            close();
        }
    }

    /// <summary>The serial prompt leaves out a unit already on a line, and a typed pick of it is refused in words.</summary>
    [AvaloniaFact]
    public async Task The_serial_prompt_leaves_out_a_unit_in_the_cart_and_a_pick_of_it_says_so()
    {
        var (view, screen, window, close) = await OpenCounterAsync(opened => StockTwoDevicesAsync(opened));
        try
        {
            List<string> told = [];
            screen.ToastRaised += (_, toast) => told.Add(toast.Text);
            Enter(view, window, "6438409001002");
            await StartTests.Until(() => screen.IsSerialDialogOpen);
            screen.SerialDialogCode = "NK105SN0001";
            screen.ChooseSerialFromDialog();
            await StartTests.Until(() => screen.Lines.Count == 1);
            Enter(view, window, "6438409001002");
            await StartTests.Until(() => screen.IsSerialDialogOpen);
            // The first unit is already on a line, so the second prompt lists only the second
            // unit.
            Assert.Equal("NK105SN0002", Assert.Single(screen.SerialDialogItems).SerialNo);
            screen.SerialDialogCode = "NK105SN0001";
            screen.ChooseSerialFromDialog();
            // Typing the first unit's code anyway is refused, and the cart keeps its one line.
            Assert.Equal("Already in the cart", told.Last());
            Assert.Single(screen.Lines);
        }
        finally
        {
            close();
        }
    }

    /// <summary>A scan its lot holds too few for keeps its text, with no "No products match." under it.</summary>
    [AvaloniaFact]
    public async Task A_scan_refused_for_its_lot_shows_no_no_match_hint()
    {
        var (view, screen, window, close) = await OpenCounterAsync(async host =>
        {
            Guid syrup = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct
                { Name = "Calpol Syrup 60ml", Price = Money.FromDecimal(180m, host.BaseCurrency), UnitCode = "piece", Barcode = "7701234500028", ExpiryTracked = true })).Result.ProductUid;
            Guid supplier = (await host.Procurement.Administration.Save.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.SaveSupplier(
                Guid.Empty, string.Empty, "Mehran Pharma", null, null, null, "03011234567", null, null, null, null, null, 0, 0, null))).Result.SupplierUid;
            var received = await host.Purchasing.Receive.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.ReceiveGoods(
                Guid.NewGuid(), supplier, null, host.Locations.ListOf(host.BranchUid).First().Uid, null, "DN-0412", null,
                [new TalroVia.Domain.Procurement.GoodsReceiptLine(syrup, TalroVia.Core.Quantities.Quantity.FromDecimal(1m, host.StockedProducts.Find(syrup)!.Value.BaseUnit),
                    Money.FromDecimal(140m, host.BaseCurrency), ExpiresOn: DateOnly.FromDateTime(DateTime.Today).AddDays(30))]));
            Assert.True(received.Result.Applied, received.Result.Verdict.ToString());
        });
        try
        {
            List<string> told = [];
            screen.ToastRaised += (_, toast) => told.Add(toast.Text);
            Enter(view, window, "7701234500028");
            await StartTests.Until(() => screen.Lines.Count == 1);
            // The second scan finds the lot holding too few; the wait is for its toast.
            Enter(view, window, "7701234500028");
            await StartTests.Until(() => told.Any(text => text.StartsWith("The lot of Calpol Syrup 60ml", StringComparison.Ordinal)), () => string.Join("|", told));
            // The scanned code stays in the entry, and no no-match hint shows under it.
            Assert.Equal("7701234500028", screen.EntryText);
            Assert.False(screen.HasBrowseNoMatchHint);
        }
        finally
        {
            close();
        }
    }

    /// <summary>A device's brand warranty reads once under its till line.</summary>
    [AvaloniaFact]
    public async Task A_devices_brand_warranty_is_named_once_under_its_till_line()
    {
        var (view, screen, window, close) = await OpenCounterAsync(async host =>
        {
            var phone = await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct
                { Name = "Zenvo Phone Z3", Price = Money.FromDecimal(38500m, host.BaseCurrency), UnitCode = "piece", SerialCaptureMode = SerialCaptureMode.OneCode });
            // The brand warranty ends seven months from today.
            var facts = new DeviceFacts { CoverEnds = new Dictionary<string, DateOnly> { [DeviceWarranty.BrandWarrantyKey] = DateOnly.FromDateTime(DateTime.Now).AddMonths(7) } };
            // The unit is registered straight through the serial register, as opening stock.
            var intake = await host.Serials.Register.InvokeAsync(host.Permissions.BeginActionAs(), new SerialIntake(Guid.NewGuid(), host.Locations.ListOf(host.BranchUid).First().Uid,
                [new DeviceIntakeRow(phone.Result.ProductUid, [new DeviceCode("ZNV3SN0001", DeviceCodeKind.SerialNumber)], DeviceCondition.Used, Facts: facts)], Reason: MovementReason.OpeningStock));
            Assert.True(intake.Result!.Registered, intake.Result.Verdict.ToString());
        });
        try
        {
            // Scanning the unit's serial adds it without a dialog.
            Enter(view, window, "ZNV3SN0001");
            await StartTests.Until(() => screen.Lines.Count == 1);
            Assert.StartsWith("Brand warranty until ", screen.Lines[0].Device!.WarrantyText);
        }
        finally
        {
            close();
        }
    }

    /// <summary>Escape closes the till's Add a customer as Cancel does, and an empty Save says why.</summary>
    [AvaloniaFact]
    public async Task Escape_closes_the_tills_add_a_customer_and_an_empty_save_says_why()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            screen.RequestCommand(SalesCommand.SelectCustomer);
            await StartTests.Until(() => screen.IsCustomerPickerOpen);
            screen.BeginQuickAddCustomer();
            // Creating with nothing filled in is refused with its reason.
            await screen.CreateCustomerFromSearchAsync();
            Assert.Equal("Enter a name or a phone number.", screen.CustomerQuickAddError);
            screen.CustomerQuickAddName = "Farah Naz";
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Dispatcher.UIThread.RunJobs();
            Assert.False(screen.IsCustomerQuickAddOpen);
            Assert.True(screen.IsCustomerPickerOpen);
            // Escape clears what was typed as well as closing the form, leaving the customer
            // picker open.
            Assert.Equal(string.Empty, screen.CustomerQuickAddName);
        }
        finally
        {
            close();
        }
    }

    /// <summary>Enter and Ctrl+S in the till's Add a customer save the customer onto the sale.</summary>
    [AvaloniaFact]
    public async Task Enter_and_Ctrl_S_in_the_tills_add_a_customer_save_the_customer_onto_the_sale()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            // The loop saves one customer with Enter and another with Ctrl+S.
            foreach (var (name, key, modifiers, physical) in new[] { ("Bilal Ahmed", Key.Enter, RawInputModifiers.None, PhysicalKey.Enter),
                         ("Farah Naz", Key.S, RawInputModifiers.Control, PhysicalKey.S) })
            {
                screen.RequestCommand(SalesCommand.SelectCustomer);
                await StartTests.Until(() => screen.IsCustomerPickerOpen);
                screen.BeginQuickAddCustomer();
                screen.CustomerQuickAddName = name;
                window.UpdateLayout();
                Dispatcher.UIThread.RunJobs();
                window.KeyPress(key, modifiers, physical, null);
                await StartTests.Until(() => screen.CustomerName == name, () => screen.CustomerName);
                Assert.False(screen.IsCustomerQuickAddOpen);
            }
        }
        finally
        {
            close();
        }
    }

    /// <summary>In a sales-only shell, Ctrl+Alt+C's refused till day end says it is locked, as the till's other locked keys do.</summary>
    [AvaloniaFact]
    public async Task Open_or_close_the_till_in_a_sales_only_shell_says_it_is_locked()
    {
        ApplicationHost? held = null;
        var (view, screen, window, close) = await OpenCounterAsync(host => { held = host; return Task.CompletedTask; });
        try
        {
            // A second shell is composed over the same host and restricted to sales before the
            // command is sent.
            ShellViewModel shell = held!.ComposeShell();
            shell.RestrictToSales(true);
            screen.RequestCommand(SalesCommand.OpenCashManagement);
            Dispatcher.UIThread.RunJobs();
            // The restricted shell refuses with its alert, and the selection stays on Sales.
            Assert.Equal("The back office is locked until the licence is active.", shell.AlertText);
            Assert.Equal(NavigationDestination.Sales, shell.Selected.Destination);
        }
        finally
        {
            close();
        }
    }

    /// <summary>During an exchange the counter shows what comes back, its credit, and what the customer gets.</summary>
    [AvaloniaFact]
    public async Task An_exchange_counter_shows_the_goods_coming_back_the_credit_and_the_difference()
    {
        ApplicationHost? host = null;
        var (view, screen, window, close) = await OpenCounterAsync(prepare: opened => { host = opened; return Task.CompletedTask; });
        try
        {
            await host!.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                host.RegisterUid!.Value, Money.FromDecimal(1000m, host.BaseCurrency), string.Empty, string.Empty), TestContext.Current.CancellationToken);
            await PayForWidgetAsync(view, screen, window, "Cash");
            window.UpdateLayout();
            view.GetVisualDescendants().OfType<PaymentView>().Single().ApplyEntered();
            view.GetVisualDescendants().OfType<PaymentView>().Single().TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            screen.RequestCommand(SalesCommand.NewSale);
            await StartTests.Until(() => !screen.IsCompletionOpen);
            // The half-second wait lets the keys come back after the counter changes screens.
            await Task.Delay(500, TestContext.Current.CancellationToken);
            Enter(view, window, StockedBarcode);
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.ReturnFlow is { HasReceipts: true });
            ReturnFlowViewModel flow = screen.ReturnFlow!;
            flow.OpenSale(flow.Receipts[0].Uid);
            await StartTests.Until(() => flow.IsSelectStep);
            flow.ToggleLine(flow.Lines[0].Uid);
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
            flow.Continue();
            await StartTests.Until(() => screen.IsExchangeMode);
            window.UpdateLayout();
            string[] shown = [.. view.GetVisualDescendants().OfType<TextBlock>().Where(each => each.IsEffectivelyVisible).Select(each => each.Text ?? string.Empty)];
            // The returning Blue Widget counts 1 coming back.
            Assert.Contains("Coming back: 1", shown);
            Assert.Contains("Blue Widget", shown);
            Assert.Contains("Return credit", shown);
            // The exchange credit text must appear as shown.
            Assert.Contains(screen.ExchangeReturnCreditText, shown);
            Assert.Contains("Refund due", shown);
            // 100 credit - 50 for the Red Widget = 50.00 refund due.
            Assert.Contains("50.00", shown);
        }
        finally
        {
            close();
        }
    }

    /// <summary>Enter on Cancel in the till's Add a customer cancels, and saves nobody.</summary>
    [AvaloniaFact]
    public async Task Enter_on_Cancel_in_the_tills_add_a_customer_cancels()
    {
        var (view, screen, window, close) = await OpenCounterAsync();
        try
        {
            screen.RequestCommand(SalesCommand.SelectCustomer);
            await StartTests.Until(() => screen.IsCustomerPickerOpen);
            screen.BeginQuickAddCustomer();
            screen.CustomerQuickAddName = "Zubair Hassan";
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            // The quick add surface is found by its open state and title, and its Cancel button by
            // its label.
            view.GetVisualDescendants().OfType<ModalSurface>().Single(each => each.IsOpen && each.Title == screen.CustomerQuickAddHeading)
                .GetVisualDescendants().OfType<Button>().Single(each => Equals(each.Content, screen.CustomerQuickAddCancelLabel)).Focus();
            // Enter on the focused Cancel button cancels, and the 300 ms wait lets that close run.
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await Task.Delay(300, TestContext.Current.CancellationToken);
            Dispatcher.UIThread.RunJobs();
            Assert.False(screen.IsCustomerQuickAddOpen);
            Assert.True(screen.IsCustomerPickerOpen);
            Assert.NotEqual("Zubair Hassan", screen.CustomerName);

            // The same in Other item: Enter on Cancel adds nothing.
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            await StartTests.Until(() => !screen.IsCustomerPickerOpen);
            view.GetVisualDescendants().OfType<ProductSearchField>().Single()
                .GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            window.KeyPress(Key.I, RawInputModifiers.Control, PhysicalKey.I, null);
            await StartTests.Until(() => screen.IsOtherItemOpen);
            screen.OtherItemNameField.Text = "Brass lamp";
            screen.OtherItemPriceField.Text = "900";
            window.UpdateLayout();
            Dispatcher.UIThread.RunJobs();
            // The other-item surface is found by its open state and title, and its Cancel button
            // by its label.
            view.GetVisualDescendants().OfType<ModalSurface>().Single(each => each.IsOpen && each.Title == screen.OtherItemTitle)
                .GetVisualDescendants().OfType<Button>().Single(each => Equals(each.Content, screen.OtherItemCancelLabel)).Focus();
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await Task.Delay(300, TestContext.Current.CancellationToken);
            Dispatcher.UIThread.RunJobs();
            Assert.False(screen.IsOtherItemOpen);
            // Enter on Cancel adds nothing to the cart.
            Assert.Empty(screen.Lines);
        }
        finally
        {
            close();
        }
    }

    /// <summary>A variant's own barcode typed at a person's pace, with its family showing in the search, adds that variant on Enter, as a scan does.</summary>
    [AvaloniaFact]
    public async Task A_variants_own_barcode_typed_with_its_family_showing_adds_that_variant_on_Enter()
    {
        Product tin = null!;
        string code = string.Empty;
        var (view, screen, window, close) = await OpenCounterAsync(async host =>
        {
            var actor = host.Permissions.BeginActionAs();
            Guid parent = (await host.Catalog.Create.InvokeAsync(actor, new NewProduct
            {
                Name = "Kashmiri Chai 250g", Price = Money.FromDecimal(480m, host.BaseCurrency), UnitCode = "piece", Type = ProductType.NonStocked,
            })).Result.ProductUid;
            // A Pack attribute with values Tin and Refill, coded TIN and REFILL.
            Guid pack = (await host.VariantAttributes!.InvokeAsync(actor, new ProductAttribute { Uid = Guid.Empty, Name = "Pack", Code = "PACK" })).Result.ProductUid;
            // Task.WhenAll keeps results in input order, so the values array holds Tin then
            // Refill.
            Guid[] values = [.. await Task.WhenAll(new[] { "Tin", "Refill" }.Select(async name => (await host.VariantAttributeValues!.InvokeAsync(actor,
                new ProductAttributeValue { Uid = Guid.Empty, AttributeUid = pack, Name = name, Code = name.ToUpperInvariant() })).Result.ProductUid))];
            // The variants are generated with barcodes issued, and the verdict must be Applied.
            Assert.Equal(CatalogEditVerdict.Applied, (await host.VariantGeneration!.InvokeAsync(actor,
                new GenerateVariantsRequest(parent, [new AttributeChoice(pack, values)], [], VariantSkuPattern.Default, IssueBarcodes: true))).Result.Verdict);
            // The tin variant is found by its name suffix, and its single barcode is kept.
            tin = host.Products.VariantsOf(parent, false).Single(each => each.Name.EndsWith("Tin", StringComparison.Ordinal));
            code = host.Barcodes.ForProduct(tin.Uid).Single().Value;
        });
        try
        {
            view.GetVisualDescendants().OfType<ProductSearchField>().Single()
                .GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            window.KeyTextInput(code);
            // The wait is for the search to highlight the family row.
            await StartTests.Until(() => screen.HasSearchResults && screen.Picker.SelectedKind == SearchRowKind.Family);
            window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
            await StartTests.Until(() => screen.Lines.Count == 1);
            // Enter adds the tin variant itself, without opening the variant dialog.
            Assert.False(screen.IsVariantDialogOpen);
            Assert.Equal(tin.Name, screen.Lines[0].Name);
        }
        finally
        {
            close();
        }
    }

    /// <summary>An exchange's "Coming back" row names the unit of the box coming back, as "Going out" does.</summary>
    [AvaloniaFact]
    public async Task An_exchanges_coming_back_row_names_the_box_coming_back()
    {
        var (view, screen, window, close) = await OpenCounterAsync(host => StockPackedAsync(host, "Treet Razor", "piece", 90m, "box", 12, 1020m, "144"));
        try
        {
            // A box is sold and its return opened; the return flow is then closed before the
            // exchange.
            await SellABoxAndOpenItsReturnAsync(view, screen, window);
            screen.CloseReturnFlow();
            // A Blue Widget is set on the counter directly, so the box's return becomes an
            // exchange.
            screen.EntryText = Barcode;
            screen.Submit();
            await StartTests.Until(() => screen.Lines.Count == 1);
            screen.RequestCommand(SalesCommand.StartReturn);
            await StartTests.Until(() => screen.ReturnFlow is { HasReceipts: true });
            ReturnFlowViewModel flow = screen.ReturnFlow!;
            flow.OpenSale(flow.Receipts[0].Uid);
            await StartTests.Until(() => flow.IsSelectStep);
            flow.ToggleLine(flow.Lines[0].Uid);
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
            flow.Continue();
            await StartTests.Until(() => screen.IsExchangeMode);
            window.UpdateLayout();
            // The coming-back list is found by its ItemsSource being the screen's returning lines.
            ItemsControl back = view.GetVisualDescendants().OfType<ItemsControl>().Single(each => ReferenceEquals(each.ItemsSource, screen.ExchangeReturningLines));
            // Texts are read through their inlines where a text block has them, and otherwise
            // through Text.
            Assert.Contains("1 box", back.GetVisualDescendants().OfType<TextBlock>().Select(each => each.Inlines?.Text ?? each.Text));
        }
        finally
        {
            close();
        }
    }
}
