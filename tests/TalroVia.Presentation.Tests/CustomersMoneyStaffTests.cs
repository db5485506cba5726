/*
 * Drives the customers, money and staff pages end to end in the headless Avalonia runner, through
 * the same host composition the app uses. Every test gets a fresh Shop from SignedInAsync, which
 * launches into a new folder, seeds the shop and opens the shell, and disposes it with using.
 * Disposal closes the window, drains UI jobs, disposes the host and launch, and deletes the
 * folder. Shop.Open navigates and hands back the one page shown, already laid out in the window.
 * Helpers build shared starting states: a customer with an opening balance, a scanned sale to that
 * customer up to the payment step, and a customer who is also a supplier owed for a purchase.
 * Tests that scan a barcode must create the product with that barcode first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Catalog;
using TalroVia.Application.Customers;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Sales;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Core.Identity;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Customers;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Startup;
using TalroVia.Presentation.Features.StaffPay;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>
/// The customers, money and staff pages as the host composes them, signed in as the administrator: a credit sale at the
/// counter, credit received and limits kept on the credit page and the account, the statements, attendance marked on
/// the Today tab and the staff pay list.
/// </summary>
public sealed class CustomersMoneyStaffTests
{
    /// <summary>
    /// One signed-in test's world. Shown is the list the shell's page callback fills, so Open can
    /// find the page a navigation produced. Window is the window Open places pages in.
    /// </summary>
    private sealed record Shop(string Folder, LaunchResult Launch, ApplicationHost Host, ShellViewModel Shell, List<Control> Shown, Window Window) : IDisposable
    {
        public Control Open(NavigationDestination destination)
        {
            // Navigating to the destination already selected might not hand over a new page. To
            // avoid that, the shell first steps to another destination: the credit page when the
            // target is the customer list, otherwise the customer list. For example, opening Sales
            // twice passes through CustomerList before the second Sales.
            if (Shell.Selected?.Destination == destination)
            {
                Shell.NavigateTo(NavigationDestination.CustomerList == destination ? NavigationDestination.CustomerCredit : NavigationDestination.CustomerList);
            }

            // Cleared after any detour, so the list holds only what the real navigation shows.
            Shown.Clear();
            Shell.NavigateTo(destination);
            // Fails if the navigation showed no page or more than one.
            Control page = Assert.Single(Shown);
            // Making the page the window's content attaches it to the visual tree. The layout pass
            // then gives it bounds, so later visual-descendant queries and visibility checks work.
            Window.Content = page;
            Window.UpdateLayout();
            return page;
        }

        public void Dispose()
        {
            Window.Close();
            // Runs the jobs the closing window queued before the host they may touch is disposed.
            Dispatcher.UIThread.RunJobs();
            Host.Dispose();
            Launch.Dispose();
            // Recursive, so everything the launch wrote under the folder goes with it.
            Directory.Delete(Folder, recursive: true);
        }
    }

    private static async Task<Shop> SignedInAsync()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        // Prepare runs before the seeding, which calls into the prepared host.
        host.Prepare();
        // The shop the first run sets up, with its administrator signed in.
        await StartTests.SeedShopAsync(host);
        // OpenShell gives the list the shell fills with shown pages, the shell view model and the
        // window they are placed in.
        var (shown, shell, window) = StartTests.OpenShell(host);
        return new Shop(folder, launch, host, shell, shown, window);
    }

    /// <summary>A customer who owes 1,000 through an opening balance (or is owed it).</summary>
    private static async Task<Guid> CustomerOwingAsync(Shop shop, bool owes = true)
    {
        // The customer is made through the list page's own form, like a user would. The page is
        // opened first so its view model exists.
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        customers.BeginCreate();
        customers.Form.NameField.Text = "Bilal Traders";
        customers.Form.PhoneField.Text = "0301 7654321";
        // SaveAsync returns false when the form refuses. The name and phone here are meant to
        // pass.
        Assert.True(await customers.SaveAsync());
        // The uid is read back from the list rows. Single fails if two customers share the name,
        // so each test creates this customer once.
        Guid uid = Assert.Single(customers.Rows, row => row.Name == "Bilal Traders").Uid;
        // The opening balance is set through the host service with the administrator as actor. It
        // is for 1,000, dated two days before the effective clock. When owes is true the customer
        // owes the shop, when false the shop owes the customer. The later Today-range tests rely
        // on that two-day gap.
        var opening = await shop.Host.Khata.SetOpeningBalance.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new OpeningBalanceEntry(uid, Money.FromDecimal(1000m, shop.Host.BaseCurrency), owes, shop.Host.Clock.Effective.AddDays(-2), string.Empty));
        // The action must run, not come back refused.
        Assert.Equal(GuardVerdict.Executed, opening.Verdict);
        return uid;
    }

    /// <summary>Scans the shop's product at the counter (typed, or handed to the entry line), picks Bilal and opens payment.</summary>
    private static async Task<(SalesView View, SalesViewModel Counter)> PayForBilalAsync(Shop shop, bool typed = true)
    {
        // IsType fails unless the Sales destination shows the SalesView itself, whose DataContext
        // is the counter.
        var view = Assert.IsType<SalesView>(shop.Open(NavigationDestination.Sales));
        var counter = (SalesViewModel)view.DataContext!;
        // The view is told it has been shown before any input is sent to it.
        view.OnPageShown(true);
        if (!typed)
        {
            // Untyped path: the barcode goes straight into the entry text and Submit must report
            // the product as Added.
            counter.EntryText = "8964000123457";
            Assert.Equal(ProductEntryOutcome.Added, counter.Submit());
        }
        else
        {
            // Typed path: focus goes to the product search field's inner PART_Box, then the window
            // receives the digits and Enter as real key input. This checks the view's keyboard
            // wiring, not only the view model.
            view.GetVisualDescendants().OfType<ProductSearchField>().Single().GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            shop.Window.KeyTextInput("8964000123457");
            shop.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        }
        // Either path adds the line without being awaited here, so the test polls until the
        // counter holds exactly one line.
        await StartTests.Until(() => counter.Lines.Count == 1);
        counter.RequestCommand(SalesCommand.SelectCustomer);
        await StartTests.Until(() => counter.IsCustomerPickerOpen);
        // The search term must match one customer. CustomerMatches is asserted Single before that
        // customer is chosen.
        counter.CustomerSearchTerm = "Bilal";
        counter.ChooseCustomer(Assert.Single(counter.CustomerMatches));
        counter.RequestCommand(SalesCommand.OpenPayment);
        // OpenPayment is a request. The payment view model appears later, so the helper waits for
        // it before handing back the counter.
        await StartTests.Until(() => counter.Payment is not null);
        return (view, counter);
    }

    [AvaloniaFact]
    public async Task Money_received_on_the_credit_page_shows_on_the_customers_statement()
    {
        using Shop shop = await SignedInAsync();
        // The customer owes 1,000 from the opening balance.
        Guid uid = await CustomerOwingAsync(shop);

        var credit = (CreditPageViewModel)Assert.IsType<CreditPageView>(shop.Open(NavigationDestination.CustomerCredit)).DataContext!;
        await credit.LoadAsync();
        CreditRowViewModel row = Assert.Single(credit.Rows, candidate => candidate.Uid == uid);
        // CanReceive must be on for a row that owes money before ReceiveFromAsync opens the
        // receive panel.
        Assert.True(row.CanReceive);
        await credit.ReceiveFromAsync(row);
        Assert.True(credit.Receive.IsOpen);
        credit.Receive.AmountText = "400";
        // 400 received against 1,000 owed leaves 600.
        Assert.Equal(CustomerPaymentVerdict.Recorded, await credit.Receive.ReceiveAsync());

        // The whole account runs from the opening balance to what is owed now.
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        await customers.OpenAsync(Assert.Single(customers.Rows, candidate => candidate.Uid == uid));
        // The account lists newest first. The last line still reads the opening 1,000, the first
        // line reads 1,000 − 400 = 600.
        Assert.Contains("1,000", customers.Account!.Lines[^1].Balance);
        Assert.Contains("600", customers.Account.Lines[0].Balance);

        var statements = (CustomerStatementsViewModel)shop.Open(NavigationDestination.CustomerStatements).DataContext!;
        // The statement opens over whatever range the page's duration picker holds by default.
        // That range must include both the opening balance and the payment.
        await statements.OpenAsync(uid, statements.Duration.Selection.Range);
        Assert.True(statements.HasRows);
        // The Got column holds the 400 received, and the last figure is the closing 600.
        Assert.Contains(statements.Rows, line => line.Got.Contains("400"));
        Assert.Contains("600", statements.Figures.Last().Value);
    }


    [AvaloniaFact]
    public async Task Show_with_no_customer_chosen_says_under_the_customer_box_that_one_is_needed()
    {
        using Shop shop = await SignedInAsync();
        var view = shop.Open(NavigationDestination.CustomerStatements);
        var statements = (CustomerStatementsViewModel)view.DataContext!;
        // No customer has been chosen, so showing the statement must set the message instead of
        // loading rows.
        await statements.ShowStatementAsync();
        shop.Window.UpdateLayout();
        Assert.NotEmpty(statements.CustomerMessage);
        // The message must be drawn in a visible TextBlock, not only held in the view model.
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == statements.CustomerMessage);
    }

    /// <summary>Customers, a customer: at 23:00 UTC the shop (Karachi) is already on the next day, and the account's Today
    /// is the shop's day, holding the payment just taken.</summary>
    [AvaloniaFact]
    public async Task A_customers_account_today_is_the_shops_day_while_utc_is_still_on_the_day_before()
    {
        using Shop shop = await SignedInAsync();
        DateTimeOffset now = shop.Host.Clock.Effective;
        // The target is 23:00 UTC on the current UTC date.
        DateTimeOffset evening = new(now.UtcDateTime.Date.AddHours(23), TimeSpan.Zero);
        ((SystemClock)shop.Host.Clock).Anchor(TalroVia.Core.Time.HighWaterMark.Establish(evening > now.AddMinutes(1) ? evening : evening.AddDays(1), shop.Host.Clock.Monotonic));
        Guid uid = await CustomerOwingAsync(shop);
        var credit = (CreditPageViewModel)Assert.IsType<CreditPageView>(shop.Open(NavigationDestination.CustomerCredit)).DataContext!;
        await credit.LoadAsync();
        await credit.ReceiveFromAsync(Assert.Single(credit.Rows, candidate => candidate.Uid == uid));
        credit.Receive.AmountText = "400";
        Assert.Equal(CustomerPaymentVerdict.Recorded, await credit.Receive.ReceiveAsync());

        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        await customers.OpenAsync(Assert.Single(customers.Rows, candidate => candidate.Uid == uid));
        CustomerAccountViewModel account = customers.Account!;
        // Today on the account means the shop's day. The opening balance, two days back, is
        // outside it. The payment just taken is inside it.
        account.Duration.ChoosePreset(TalroVia.Application.Reporting.ReportPreset.Today);
        Assert.True(account.Duration.Apply());
        // The preset is applied, then the lines reload without being awaited, so the test polls
        // until one line is left.
        await StartTests.Until(() => account.Lines.Count == 1);
        // That one line is the payment, which leaves 1,000 − 400 = 600.
        Assert.Contains("600", account.Lines[0].Balance);
    }

    [AvaloniaFact]
    public async Task Credit_a_customer_holds_is_paid_back_from_the_refund_panel()
    {
        using Shop shop = await SignedInAsync();
        // With owes false the shop holds 1,000 of the customer's credit, which the refund pays
        // back.
        Guid uid = await CustomerOwingAsync(shop, owes: false);
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        await customers.OpenAsync(Assert.Single(customers.Rows, candidate => candidate.Uid == uid));
        await customers.Account!.RefundCreditAsync();
        // Drains the UI work that builds the refund panel's view, so it can be found in the
        // window.
        Dispatcher.UIThread.RunJobs();
        RefundMoneyViewModel refund = customers.Account.RefundMoneyPanel!;
        // Only one refund panel may be visible in the whole window.
        RefundMoneyPanel panel = shop.Window.GetVisualDescendants().OfType<RefundMoneyPanel>().Single(view => view.IsEffectivelyVisible);
        Assert.Contains(panel.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == refund.CancelLabel);
        refund.AmountText = "400";
        // First fails if no refund method has that name.
        refund.SelectedMethod = refund.Methods.First(method => method.Name == "Bank transfer");
        Dispatcher.UIThread.RunJobs();
        // The submit button is clicked through its routed Click event, so the button's binding to
        // the refund is what gets exercised.
        panel.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "RefundSubmit").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The refund runs after the click returns. The test waits until the panel has closed and
        // the newest line shows 1,000 − 400 = 600 still held.
        await StartTests.Until(() => !refund.IsOpen && customers.Account.Lines[0].Balance.Contains("600"));
    }

    [AvaloniaFact]
    public async Task A_credit_sale_at_the_counter_is_owed_on_the_credit_page_and_the_account()
    {
        using Shop shop = await SignedInAsync();
        Guid uid = await CustomerOwingAsync(shop);
        // The product's barcode is the one the counter helper scans, so the product must exist
        // before PayForBilalAsync.
        await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(250m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457", Type = ProductType.NonStocked });

        // Credit at the counter, as the business type's payment preset switches it on at the first run.
        PaymentMethod creditMethod = shop.Host.PaymentMethods.List().Single(method => method.BehaviourClass == PaymentBehaviourClass.Credit);
        // The with-expression copies the method record with IsEnabled switched on, and the copy is
        // saved through the configure action.
        await shop.Host.ConfigurePaymentMethod.InvokeAsync(shop.Host.Permissions.BeginActionAs(), creditMethod with { IsEnabled = true });

        var money = (MoneyAccountsPageViewModel)shop.Open(NavigationDestination.MoneyAccounts).DataContext!;
        // After the change, the accounts page must both show the credit state and read it as on.
        Assert.True(money.ShowsCredit && money.CreditIsOn);
        Assert.Equal("Credit is on: the counter offers it to named customers", money.CreditState);

        var (view, counter) = await PayForBilalAsync(shop);
        PaymentViewModel payment = counter.Payment!;
        // The credit method is picked by its uid among the payment's methods, then 250 is entered
        // and applied.
        payment.SelectMethod(Assert.Single(payment.Methods, method => method.Method.BehaviourClass == PaymentBehaviourClass.Credit).Uid);
        payment.AmountField.Text = "250";
        payment.ApplyEntered();
        await payment.ConfirmAsync(CancellationToken.None);
        // The refusal text is the assert message, so a failed confirm says why.
        Assert.False(payment.HasRefusal, payment.Refusal);
        await StartTests.Until(() => counter.IsCompletionOpen);
        // 1,000 from the opening balance plus the 250 sale on credit gives 1,250 owed in the
        // customer ledger.
        Assert.Equal(Money.FromDecimal(1250m, shop.Host.BaseCurrency), shop.Host.CustomerLedger.BalanceOf(uid, PartyKind.Customer).Amount);

        // The credit page: a limit below zero is refused with its message, then a real one is kept.
        var credit = (CreditPageViewModel)shop.Open(NavigationDestination.CustomerCredit).DataContext!;
        await credit.LoadAsync();
        CreditRowViewModel row = Assert.Single(credit.Rows, candidate => candidate.Uid == uid);
        await credit.EditLimitAsync(row);
        // Only Fixed mode takes a typed amount, so it is chosen before the limit text.
        credit.Limit.SelectedMode = credit.Limit.Modes.Single(mode => mode.Mode == CreditLimitMode.Fixed);
        credit.Limit.LimitText = "-500";
        // A negative limit is refused with LimitNegative and must leave a message beside the box.
        Assert.Equal(CreditTermsVerdict.LimitNegative, await credit.Limit.SaveAsync());
        Assert.False(string.IsNullOrEmpty(credit.Limit.LimitMessage));
        credit.Limit.LimitText = "5000";
        Assert.Equal(CreditTermsVerdict.Applied, await credit.Limit.SaveAsync());
        // Limit is nullable, so the expected Money is cast to Money? for the equality.
        Assert.Equal((Money?)Money.FromDecimal(5000m, shop.Host.BaseCurrency), shop.Host.Customers.Find(uid)!.Credit.Limit);

        // The customer's account: money received, then the full statement opens on the statements page.
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        Assert.True(customers.HasCustomer);
        // The list's outstanding text shows the 1,250.
        Assert.Contains("1,250", customers.OutstandingText);
        await customers.OpenAsync(Assert.Single(customers.Rows, candidate => candidate.Uid == uid));
        CustomerAccountViewModel account = customers.Account!;
        await account.ReceiveMoneyAsync();
        account.ReceiveMoneyPanel!.AmountText = "250";
        // Receiving 250 brings the 1,250 back down to 1,000.
        Assert.Equal(CustomerPaymentVerdict.Recorded, await account.ReceiveMoneyPanel.ReceiveAsync());
        await account.EditCreditLimitAsync();
        Assert.True(account.CreditLimitPanel!.IsOpen);
        // The limit panel is opened and cancelled, so Print below runs with no panel open.
        account.CreditLimitPanel.Cancel();
        // Cleared so the page Print shows is the only entry in Shown.
        shop.Shown.Clear();
        // Print returns true and shows the statements page through the shell, which lands in
        // Shown.
        Assert.True(account.Print());
        var statements = (CustomerStatementsViewModel)Assert.Single(shop.Shown).DataContext!;
        await StartTests.Until(() => statements.HasRows);
        Assert.Contains(statements.Rows, line => line.Got.Contains("250"));
        // The closing figure is 1,250 − 250 = 1,000.
        Assert.Contains("1,000", statements.Figures.Last().Value);
        // The credit sale names its invoice once, not as "INV-… · INV-…".
        Assert.DoesNotContain("·", Assert.Single(statements.Rows, line => line.Gave.Contains("250")).Details);
    }

    [AvaloniaFact]
    public async Task The_save_key_in_the_credit_limit_box_saves_the_limit()
    {
        using Shop shop = await SignedInAsync();
        Guid uid = await CustomerOwingAsync(shop);
        Control page = shop.Open(NavigationDestination.CustomerCredit);
        var credit = (CreditPageViewModel)page.DataContext!;
        await credit.LoadAsync();
        await credit.EditLimitAsync(Assert.Single(credit.Rows, candidate => candidate.Uid == uid));
        credit.Limit.SelectedMode = credit.Limit.Modes.Single(mode => mode.Mode == CreditLimitMode.Fixed);
        credit.Limit.LimitText = "3000";
        // Lays out the window so the limit panel's text boxes exist and report visibility.
        shop.Window.UpdateLayout();
        // Focus goes to the first visible text box inside the credit limit panel, so Ctrl+S starts
        // from inside the panel.
        page.GetVisualDescendants().OfType<CreditLimitPanel>().Single().GetVisualDescendants().OfType<TextBox>().First(box => box.IsEffectivelyVisible).Focus();
        shop.Window.KeyPress(Key.S, RawInputModifiers.Control, PhysicalKey.S, "s");
        // The save runs after the key press. The test polls the host's customer record until its
        // limit reads 3,000.
        await StartTests.Until(() => shop.Host.Customers.Find(uid)!.Credit.Limit == Money.FromDecimal(3000m, shop.Host.BaseCurrency));
    }

    [AvaloniaFact]
    public async Task Escape_closes_a_customers_credit_limit_drawer_from_its_box_and_the_receive_drawer_from_the_account()
    {
        using Shop shop = await SignedInAsync();
        Guid uid = await CustomerOwingAsync(shop);
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        await customers.OpenAsync(Assert.Single(customers.Rows, candidate => candidate.Uid == uid));
        CustomerAccountViewModel account = customers.Account!;
        await account.EditCreditLimitAsync();
        shop.Window.UpdateLayout();
        // A visible button inside the limit panel takes focus, so Escape is routed from within the
        // drawer.
        shop.Window.GetVisualDescendants().OfType<CreditLimitPanel>().Single().GetVisualDescendants().OfType<Button>().First(button => button.IsEffectivelyVisible).Focus();
        shop.Window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(account.CreditLimitPanel!.IsOpen);
        await account.ReceiveMoneyAsync();
        // For the receive drawer, focus sits on a button of the account view rather than inside
        // the drawer.
        shop.Window.GetVisualDescendants().OfType<CustomerAccountView>().Single().GetVisualDescendants().OfType<Button>().First(button => button.IsEffectivelyVisible).Focus();
        shop.Window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(account.ReceiveMoneyPanel!.IsOpen);
    }

    [AvaloniaFact]
    public async Task A_counter_return_refunded_as_store_credit_is_listed_on_the_vouchers_page()
    {
        using Shop shop = await SignedInAsync();
        // A receipt printer is configured, so the completion's print can queue a job in the host's
        // pending print jobs, which are read below.
        await shop.Host.ConfigurePrinter.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Printing.PrinterConfigurationRequest(
            Guid.NewGuid(), "Counter", "127.0.0.1:9", TalroVia.Application.Printing.PaperWidth.Mm80, null, false, true, true));
        // A customer who owes nothing, so the refund is not taken against the account.
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        customers.BeginCreate();
        customers.Form.NameField.Text = "Bilal Traders";
        // Only the name is filled, and SaveAsync must accept that.
        Assert.True(await customers.SaveAsync());
        await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(250m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457", Type = ProductType.NonStocked });

        // Store credit, off for a grocery shop, switched on with its box on Setup › Returns and saved.
        Control setup = shop.Open(NavigationDestination.SetupReturns);
        var returns = (TalroVia.Presentation.Setup.ReturnsPageViewModel)setup.DataContext!;
        await returns.LoadAsync();
        // Store credit starts off before the box is ticked.
        Assert.False(returns.AllowStoreCredit);
        // The tick goes through the page's CheckBox, found by its label. AllowStoreCredit turning
        // true then shows the box is bound to the view model.
        setup.GetVisualDescendants().OfType<CheckBox>().Single(box => box.Content as string == returns.StoreCreditRow!.Label).IsChecked = true;
        Assert.True(returns.AllowStoreCredit);
        // The last expiry choice is taken before saving.
        returns.SelectedExpiry = returns.ExpiryChoices.Last();
        Assert.True(await returns.SaveAsync());

        var (view, counter) = await PayForBilalAsync(shop);
        // No method is selected, so the counter's default method settles the 250.
        counter.Payment!.AmountField.Text = "250";
        counter.Payment.ApplyEntered();
        await counter.Payment.ConfirmAsync(CancellationToken.None);
        await StartTests.Until(() => counter.IsCompletionOpen);
        // NewSale clears the completed sale before the return starts.
        counter.RequestCommand(SalesCommand.NewSale);

        // The sale comes back at the counter, refunded as store credit.
        counter.RequestCommand(SalesCommand.StartReturn);
        // StartReturn opens the return flow later, so the test waits for it.
        await StartTests.Until(() => counter.IsReturnFlowOpen);
        ReturnFlowViewModel flow = counter.ReturnFlow!;
        flow.SearchText = "Bilal";
        // The search runs now instead of waiting, and receipts arrive without being awaited.
        flow.SearchNow();
        await StartTests.Until(() => flow.HasReceipts);
        flow.OpenSale(flow.Receipts[0].Uid);
        await StartTests.Until(() => flow.IsSelectStep);
        // The sale has one line, and toggling it selects that line for return.
        flow.ToggleLine(Assert.Single(flow.Lines).Uid);
        flow.Continue();
        // A line needs its reason: the picker opens on it.
        flow.ChooseReasonAt(0);
        flow.Continue();
        await StartTests.Until(() => flow.IsSettleStep);
        ReturnMethodViewModel storeCredit = Assert.Single(flow.Methods, method => method.Name == "Store credit");
        // Methods are chosen by their index in the list, here the one named Store credit.
        flow.ChooseMethod(storeCredit.Index);
        flow.Confirm();
        await StartTests.Until(() => counter.IsCompletionOpen);
        // Print voucher prints the voucher, not the return receipt.
        await counter.Completion!.PerformAsync(CompletionDestination.Receipt, null);
        // Single fails unless exactly one pending job has a business number starting with RTN.
        var job = shop.Host.PrintJobs.Pending().Single(each => each.BusinessNumber.StartsWith("RTN", StringComparison.Ordinal));
        // The payload bytes are read as Latin-1 text so the regexes can match the printed wording.
        string printed = System.Text.Encoding.Latin1.GetString(job.Payload.Span);
        Assert.Matches(@"Issued to +Bilal Traders", printed);
        // The expiry prints as a day number, a month word and a four-digit year.
        Assert.Matches(@"Valid until +\d+ \w+ \d{4}", printed);

        // The voucher is listed on the page, in its table.
        Control page = shop.Open(NavigationDestination.MoneyStoreCredits);
        var vouchers = (StoreCreditVouchersPageViewModel)page.DataContext!;
        await vouchers.LoadAsync();
        VoucherRowViewModel voucher = Assert.Single(vouchers.Rows);
        // Assert.Same proves the table on the page is bound to the view model's Rows collection
        // itself, not to a copy.
        Assert.Same(vouchers.Rows, page.GetVisualDescendants().OfType<BrarivanTable>().Single().ItemsSource);
        // The voucher was issued for the 250 refunded.
        Assert.Contains("250", voucher.Issued);
        Assert.Equal("Bilal Traders", voucher.HolderName);

        // Spent on a sale that is then voided, the store credit goes back on the voucher and the books agree.
        await shop.Host.Sessions.Open.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
            shop.Host.RegisterUid!.Value, Money.Zero(shop.Host.BaseCurrency), string.Empty, string.Empty), CancellationToken.None);
        counter.RequestCommand(SalesCommand.NewSale);
        // NewSale closes the completion later, so the test waits until it has closed.
        await StartTests.Until(() => !counter.IsCompletionOpen);
        (_, counter) = await PayForBilalAsync(shop, typed: false);
        Guid sale = Guid.Empty;
        // The Settled handler captures the finalised sale's document uid, which the void needs.
        counter.Payment!.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
        // Single asserts exactly one Prepaid-class method is offered, and the payment goes on it.
        counter.Payment.SelectMethod(Assert.Single(counter.Payment.Methods, method => method.Method.BehaviourClass == PaymentBehaviourClass.Prepaid).Uid);
        counter.Payment.ApplyEntered();
        await counter.Payment.ConfirmAsync(CancellationToken.None);
        // The test waits until the handler has fired, so a non-empty uid means the sale was
        // finalised.
        await StartTests.Until(() => sale != Guid.Empty);
        // The sale is voided through the host's returns service, with a reason and no further
        // option.
        var voided = await shop.Host.Returns.Void.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new SaleVoid(sale, "Wrong item", null), CancellationToken.None);
        Assert.Equal(VoidVerdict.Voided, voided.Result.Verdict);
        // After the void, the on-demand books check must report no problem.
        Assert.True(shop.Host.BooksIntegrity.Run(TalroVia.Application.Finance.BooksCheckTrigger.OnDemand).IsClean);
    }

    [AvaloniaFact]
    public async Task A_staff_member_marked_in_on_the_today_tab_and_the_pay_list_loads()
    {
        using Shop shop = await SignedInAsync();

        var attendance = (StaffAttendancePageViewModel)shop.Open(NavigationDestination.StaffAttendance).DataContext!;
        await attendance.LoadAsync();
        Assert.IsType<AttendanceTodayView>(shop.Window.GetVisualDescendants().OfType<AttendanceTodayView>().Single());
        // One row only, for the one staff member the seeded shop has.
        AttendanceTodayRowViewModel person = Assert.Single(attendance.Today.Rows);
        // Before any mark, the row offers Came in now and holds no time in.
        Assert.True(person.ShowsCameInNow);
        Assert.False(person.HasIn);
        // The register tab is opened once and loaded, then the test returns to Today. The later
        // check expects the already-loaded register to show the new mark.
        attendance.SelectedTabIndex = 1;
        await StartTests.Until(() => attendance.Register.People.Count == 1);
        attendance.SelectedTabIndex = 0;
        // The clocking is not awaited. The fixed pause, the drained UI jobs and the refresh give
        // the tab time to read the new mark before the row is checked.
        person.Clock(cameIn: true);
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        await attendance.Today.RefreshAsync();
        Assert.True(Assert.Single(attendance.Today.Rows).HasIn);
        // The register, opened before, shows the day's mark when its tab is chosen again.
        attendance.SelectedTabIndex = 1;
        // Back on the register, today's cell for the person must turn Present. The test polls
        // because the tab reloads asynchronously.
        await StartTests.Until(() => attendance.Register.People[0].Cells.Single(cell => cell.Day == attendance.Today.Day).Kind == DayMarkKind.Present);
        // Once they have left, though marked present for the day, they are no longer in now.
        Assert.Single(attendance.Today.Rows).Clock(cameIn: false);
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        await attendance.Today.RefreshAsync();
        Assert.Single(attendance.Today.Rows).SelectedStatus = DayStatusChoice.Present;
        await Task.Delay(300);
        Dispatcher.UIThread.RunJobs();
        await attendance.Today.RefreshAsync();
        Assert.Equal("0", attendance.Today.Tiles.Single(tile => tile.Key == "in").Text);

        // A monthly salary from the first of the month, as the staff member's pay settings keep it.
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        // today.AddDays(1 - today.Day) is the first of the month. On the 17th that is
        // AddDays(-16), giving day 1. The basis is monthly at 30,000.
        await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.StaffPay.SetPayBasis(person.StaffUid, today.AddDays(1 - today.Day), TalroVia.Domain.Finance.StaffPay.PayBasisKind.Monthly, Money.FromDecimal(30000m, shop.Host.BaseCurrency)));
        var pay = (StaffPayPageViewModel)shop.Open(NavigationDestination.StaffPay).DataContext!;
        await pay.LoadAsync();
        // The load failure text is the assert message, so a failed load names its reason.
        Assert.False(pay.HasLoadFailure, pay.LoadFailure);
        Assert.True(pay.ShowsTable);
        Assert.Contains(pay.Rows, row => row.Name == person.Name);

        // Pay everyone lists them with the account to pay from, makes the payslip, and is then no longer offered.
        pay.BeginPayEveryone();
        // Pay everyone fills its rows later, and one row is expected for the one staff member.
        await StartTests.Until(() => pay.Everyone.Rows.Count == 1);
        Dispatcher.UIThread.RunJobs();
        // Drained UI jobs let the dialog's account picker be built, and it must be visible.
        Assert.Contains(shop.Window.GetVisualDescendants().OfType<AccountPicker>(), picker => picker.IsEffectivelyVisible);
        // Paying 0 still makes the payslip. Nothing is paid out on it.
        pay.Everyone.Rows[0].PayNowText = "0";
        await pay.Everyone.SaveAsync();
        Assert.True(pay.Everyone.HasResult, pay.Everyone.Error);
        pay.Escape();
        await pay.LoadAsync();
        // Once the month's payslip exists, Pay everyone is no longer offered.
        Assert.False(pay.CanPayEveryone);
        // The payslip counts in what the month spent, as the expenses page says.
        var expenses = (ExpensesPageViewModel)shop.Open(NavigationDestination.MoneyExpenses).DataContext!;
        await expenses.LoadAsync();
        // With only the payslip in the month, the Spent tile's text equals that payslip row's
        // amount.
        Assert.Equal(Assert.Single(expenses.PayslipRows).Amount, expenses.Tiles.Single(tile => tile.Key == "spent").Text);
    }

    /// <summary>A key pressed on a page reaches that page's own handling: Ctrl+S in the expense form asks for its
    /// amount, and the transfer form and the dashboard take a key without a refusal of the key itself.</summary>
    [AvaloniaFact]
    public async Task Keys_typed_in_the_expense_and_transfer_forms_and_on_the_dashboard_reach_their_pages()
    {
        using Shop shop = await SignedInAsync();
        // Raises KeyDown on the page itself, with the page as source. No control has focus, so the
        // key reaches the page's own handling.
        static void Press(Control page, Key key, KeyModifiers modifiers = KeyModifiers.None) =>
            page.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = key, KeyModifiers = modifiers, Source = page });

        Control expensesPage = shop.Open(NavigationDestination.MoneyExpenses);
        var expenses = (ExpensesPageViewModel)expensesPage.DataContext!;
        await expenses.BeginRecordAsync();
        Assert.True(expenses.Form.IsOpen);
        // The digit is pressed on the page, not typed into a box, so no amount is held. Ctrl+S
        // then refuses the save with the amount message.
        Press(expensesPage, Key.D3);
        Press(expensesPage, Key.S, KeyModifiers.Control);
        // The message is set by the save, which the test does not await, so it polls for it.
        await StartTests.Until(() => expenses.Form.AmountMessage.Length > 0);
        Assert.Equal("Type an amount above zero.", expenses.Form.AmountMessage);

        Control transfersPage = shop.Open(NavigationDestination.MoneyTransfers);
        var transfers = (MoneyTransfersPageViewModel)transfersPage.DataContext!;
        await transfers.BeginNewAsync();
        Press(transfersPage, Key.D0);
        Press(transfersPage, Key.S, KeyModifiers.Control);

        // The dashboard gets one key, and the only check is that raising it throws nothing.
        Press(shop.Open(NavigationDestination.ReportsDashboard), Key.A);
    }

    /// <summary>Money, Accounts: an account is added (a blank name refused), and the counter's credit is turned on.</summary>
    [AvaloniaFact]
    public async Task An_account_is_added_and_credit_turned_on_from_the_accounts_page()
    {
        using Shop shop = await SignedInAsync();
        var accounts = (MoneyAccountsPageViewModel)shop.Open(NavigationDestination.MoneyAccounts).DataContext!;
        await accounts.LoadAsync();
        // BeginAdd shows the add form together with its choice of kind.
        accounts.BeginAdd();
        Assert.True(accounts.IsAdding && accounts.IsKindChoiceVisible);
        // A blank name is refused, and the refusal is shown.
        Assert.False(await accounts.SaveAddAsync());
        Assert.True(accounts.HasAddRefusal);
        accounts.NewName = "Meezan Bank";
        Assert.True(await accounts.SaveAddAsync());
        // No kind was chosen, and the new account is listed with the kind Bank.
        Assert.Contains(accounts.Rows, row => row.Name == "Meezan Bank" && row.KindText == "Bank");

        // Credit can be changed here and starts off for this shop.
        Assert.True(accounts.CanChangeCredit && !accounts.CreditIsOn);
        Assert.True(await accounts.SetCreditAsync(true));
        Assert.True(accounts.CreditIsOn);
        // Turning credit on enables the Credit-class payment method in the host's list.
        Assert.Contains(shop.Host.PaymentMethods.List(), method => method.BehaviourClass == PaymentBehaviourClass.Credit && method.IsEnabled);
    }

    [AvaloniaFact]
    public async Task Putting_money_into_an_account_is_called_off_by_its_close_mark()
    {
        using Shop shop = await SignedInAsync();
        MoneyAccountFundingViewModel funding = shop.Host.AccountFundingModel;
        // The first account of the branch is opened for money coming in. The false argument is
        // passed as it stands.
        Assert.True(await funding.BeginAsync(shop.Host.Accounts.ListOf(shop.Host.BranchUid, false).First().Uid, TalroVia.Application.Finance.AccountFundingDirection.In));
        // A shell window is built over the shop's shell view model, so the modal surface has a
        // host to show over.
        var shell = new ShellWindow(shop.Shell);
        shell.Show();
        var surface = new MoneyAccountFundingSurface { DataContext = funding };
        shell.ShowModal(surface);
        shell.UpdateLayout();
        // The close mark is the button whose content is the ✕ glyph. It is clicked through its
        // routed Click event.
        surface.GetVisualDescendants().OfType<Button>().Single(button => "✕".Equals(button.Content))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.False(funding.IsOpen);
        shell.Close();
    }

    /// <summary>An expense from an empty till asks the funds question over the shell; paid anyway, it stands on the cash
    /// statement under its own name, and the sheet of what the shop owns keeps its page.</summary>
    [AvaloniaFact]
    public async Task An_expense_short_of_money_asks_over_the_shell_and_shows_on_the_cash_statement()
    {
        using Shop shop = await SignedInAsync();
        // The shell window is shown so its FundsSurface modal exists. The funds question is shown
        // on that surface.
        var shell = new ShellWindow(shop.Shell);
        shell.Show();
        ModalSurface question = shell.GetVisualDescendants().OfType<ModalSurface>().Single(surface => surface.Name == "FundsSurface");
        Control expensesPage = shop.Open(NavigationDestination.MoneyExpenses);
        var expenses = (ExpensesPageViewModel)expensesPage.DataContext!;
        await expenses.BeginRecordAsync();
        expenses.Form.AmountText = "350";
        expenses.Form.SelectedCategory = expenses.Form.Categories[0];
        // Not awaited: the save stops on the funds question and completes only after it is
        // answered below.
        Task<bool> saving = expenses.Form.SaveAndAddAnotherAsync();
        // Both the guidance model and the shell's surface must report open before the answer is
        // given.
        await StartTests.Until(() => shop.Host.FundsGuidance.IsOpen && question.IsOpen);
        shop.Host.FundsGuidance.Select(shop.Host.FundsGuidance.Choices.Single(choice => choice.Answer == FundsAnswer.PayAnyway));
        // Choosing Pay anyway and continuing lets the waiting save finish, which must return true.
        shop.Host.FundsGuidance.Continue();
        Assert.True(await saving);
        shell.Close();
        // The next expense starts on the same account, named with what it now holds.
        Dispatcher.UIThread.RunJobs();
        AccountPicker from = expensesPage.GetVisualDescendants().OfType<AccountPicker>().Single();
        Assert.Same(expenses.Form.SelectedAccount, from.SelectedItem);
        // The till held nothing, so after 350 it reads -350.00 beside its name in the picker.
        Assert.Contains(from.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == "Cash in hand  ·  Rs. -350.00");

        Control page = shop.Open(NavigationDestination.MoneyStatements);
        var statements = (MoneyStatementsPageViewModel)page.DataContext!;
        // The chip keyed cash selects the cash statement, and its profit card lists the 350 under
        // Expenses.
        statements.SelectedPeriod = statements.Periods.Single(chip => chip.Key == "cash");
        await statements.LoadAsync();
        Assert.Contains(statements.ProfitCard!.Rows, row => row.Label == "Expenses" && row.Amount.Contains("350"));
        statements.SelectedPeriod = statements.Periods.Single(chip => chip.Key == "own");
        await statements.LoadAsync();
        Dispatcher.UIThread.RunJobs();
        // On the own chip the chip tabs must still show, so the page keeps its navigation.
        Assert.True(page.GetVisualDescendants().OfType<ChipTabs>().Single().IsEffectivelyVisible);
        // The books check beside the statement counts the expense's journal.
        Assert.Contains(statements.PositionTies, tie => tie.Agrees && tie.Text.StartsWith("The books agree: 1 documents checked", StringComparison.Ordinal));
        // Every account on the trial balance is one the statements show: no sentence says otherwise.
        await statements.OpenTrialBalanceAsync();
        // The trial balance's status must report agreement and leave no detail text.
        Assert.Equal("The debits and credits agree.", statements.DemoStatusTitle);
        Assert.Empty(statements.DemoStatusDetail);
    }
    /// <summary>Attendance: the Today tab names its day and its columns, and the register shows days nobody marked as not
    /// marked, not as absent.</summary>
    [AvaloniaFact]
    public async Task Attendance_names_its_day_and_shows_unmarked_days_as_not_marked()
    {
        using Shop shop = await SignedInAsync();
        var attendance = (StaffAttendancePageViewModel)shop.Open(NavigationDestination.StaffAttendance).DataContext!;
        await attendance.LoadAsync();
        Dispatcher.UIThread.RunJobs();
        // The Today tab's view is found among the window's descendants, after drained UI jobs have
        // built it.
        AttendanceTodayView today = shop.Window.GetVisualDescendants().OfType<AttendanceTodayView>().Single();
        DatePickerBox dayBox = today.GetVisualDescendants().OfType<DatePickerBox>().Single();
        Assert.False(string.IsNullOrEmpty(dayBox.Text));
        // A day picked on the calendar is the day the box then reads, and the day the tab shows.
        DateOnly earlier = attendance.Today.Day.AddDays(-3);
        // Picking on the calendar must both write the box text and move the tab's selected date.
        dayBox.Pick(earlier);
        // The box text is read back through the tab's DateRule. The cast assumes that rule is the
        // core DateRule.
        Assert.True(((TalroVia.Core.Input.DateRule)attendance.Today.DateRule).TryRead(dayBox.Text!, out DateOnly shown) && shown == earlier, dayBox.Text);
        Assert.Equal(earlier, attendance.Today.SelectedDate);
        // The person column's header comes from the tab's Words table.
        Assert.Contains(today.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == attendance.Today.Words["today_column_person"]);

        await attendance.Register.LoadAsync();
        var cells = Assert.Single(attendance.Register.People).Cells;
        // Days nobody marked read as NotMarkedCounts and never as Absent.
        Assert.Contains(cells, cell => cell.Kind == DayMarkKind.NotMarkedCounts);
        Assert.DoesNotContain(cells, cell => cell.Kind == DayMarkKind.Absent);
    }

    [AvaloniaFact]
    public async Task Mark_everyone_present_asks_with_Cancel_and_Mark_them()
    {
        using Shop shop = await SignedInAsync();
        Control page = shop.Open(NavigationDestination.StaffAttendance);
        var attendance = (StaffAttendancePageViewModel)page.DataContext!;
        await attendance.LoadAsync();
        // BeginMarkEveryone asks first. The drained jobs and the layout pass let the question's
        // buttons be built.
        attendance.BeginMarkEveryone();
        Dispatcher.UIThread.RunJobs();
        page.UpdateLayout();
        // Takes the visible string-content buttons bound to the Today view model in visual order.
        // The last two must be Cancel, then Mark them.
        Assert.Equal(["Cancel", "Mark them"], page.GetVisualDescendants().OfType<Button>()
            .Where(button => button.IsEffectivelyVisible && button.DataContext is AttendanceTodayViewModel && button.Content is string).Select(button => (string)button.Content!).TakeLast(2));
    }
    /// <summary>Setup, Point of sale, Pay: a holiday added there is listed with its Remove button, and the tab opens
    /// again with it.</summary>
    [AvaloniaFact]
    public async Task A_holiday_added_on_the_pay_settings_is_listed_with_its_remove_button()
    {
        using Shop shop = await SignedInAsync();
        // Two visits to the pay tab: the first adds a holiday, the second checks the reopened tab
        // still lists it.
        for (int visit = 0; visit < 2; visit++)
        {
            Control page = shop.Open(NavigationDestination.SetupPointOfSale);
            var settings = (TalroVia.Presentation.Setup.SettingsPageViewModel)page.DataContext!;
            // Single asserts one tab has the key pay before it is selected.
            settings.SelectTab(Assert.Single(settings.Tabs, tab => tab.Key == "pay").Key);
            // The tab's view is built after selection, so the test polls for it before reading its
            // view model.
            await StartTests.Until(() => page.GetVisualDescendants().OfType<AttendancePaySettingsView>().Any());
            AttendancePaySettingsView view = page.GetVisualDescendants().OfType<AttendancePaySettingsView>().Single();
            var pay = (AttendancePaySettingsViewModel)view.DataContext!;
            await StartTests.Until(() => pay.IsLoaded);
            if (visit == 0)
            {
                pay.BeginAdd();
                pay.AddName = "Quaid-e-Azam Day";
                pay.AddFirst = new DateOnly(2026, 12, 25);
                // The add form's name and first day are set, then saved.
                await pay.SaveAddAsync();
            }

            // The Remove label comes from the settings' Words table. The holiday row is listed
            // once a button carries it.
            await StartTests.Until(() => view.GetVisualDescendants().OfType<Button>().Any(button => Equals(button.Content, pay.Words["row_remove"])));
        }
    }
    /// <summary>Staff, Members: the hand-over and archive dialogs stay hidden while nobody is open, and a person whose pay
    /// basis was saved has nothing unsaved on their pay tab.</summary>
    [AvaloniaFact]
    public async Task A_person_with_a_saved_pay_basis_leaves_with_nothing_unsaved()
    {
        using Shop shop = await SignedInAsync();
        Control page = shop.Open(NavigationDestination.StaffMembers);
        var members = (StaffMembersPageViewModel)page.DataContext!;
        await members.LoadAsync();
        Dispatcher.UIThread.RunJobs();
        // No PIN box is visible, since the hand-over and archive dialogs stay closed while nobody
        // is open.
        Assert.DoesNotContain(page.GetVisualDescendants().OfType<PinBox>(), pin => pin.IsEffectivelyVisible);

        Guid owner = shop.Host.Permissions.UserUid!.Value;
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        // A daily basis of 1,500 from the first of the month is saved for the signed-in owner
        // before the person is opened.
        await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.StaffPay.SetPayBasis(owner, today.AddDays(1 - today.Day), TalroVia.Domain.Finance.StaffPay.PayBasisKind.Daily, Money.FromDecimal(1500m, shop.Host.BaseCurrency)));
        Assert.True(await members.OpenPersonAsync(owner));
        // The notice a save leaves sits above the record, not over its Back link.
        members.Person!.Note = "Evening shift";
        // A note is changed and saved, so the page shows its notice.
        await members.SaveAsync();
        Assert.True(members.HasNotice);
        await StartTests.Until(() => page.GetVisualDescendants().OfType<InlineNotice>().Any(each => each.IsEffectivelyVisible && each.Text == members.Notice));
        // Both rectangles are in page coordinates, taken from each control's top-left point
        // translated to the page and its size. They must not overlap.
        Control notice = page.GetVisualDescendants().OfType<InlineNotice>().Single(each => each.IsEffectivelyVisible && each.Text == members.Notice);
        Control back = page.GetVisualDescendants().OfType<BackLink>().Single(link => link.Name == "PersonBack");
        Assert.False(new Rect(notice.TranslatePoint(default, page)!.Value, notice.Bounds.Size)
            .Intersects(new Rect(back.TranslatePoint(default, page)!.Value, back.Bounds.Size)));
        // The pay tab is added to the person's tabs later, so the test polls for it.
        await StartTests.Until(() => members.Tabs.Any(tab => tab is StaffMemberPayTabViewModel));
        var payTab = members.Tabs.OfType<StaffMemberPayTabViewModel>().Single();
        members.SelectedTab = payTab;
        // The amount box fills only once the tab has read the saved basis.
        await StartTests.Until(() => payTab.AmountField.Text?.Length > 0);
        // The amount box writes the read amount back in the shop's grouping, and that is no change.
        payTab.AmountField.Text = "1,500";
        // A loaded page settles on nothing unsaved; a busy machine may still be reading its tabs.
        await StartTests.Until(() => !members.IsDirty, () => string.Join(", ", members.Tabs.Where(tab => tab.IsDirty).Select(tab => tab.GetType().Name)));
    }

    [AvaloniaFact]
    public async Task The_change_pay_dialog_closes_from_its_close_mark()
    {
        using Shop shop = await SignedInAsync();
        Control page = shop.Open(NavigationDestination.StaffMembers);
        var members = (StaffMembersPageViewModel)page.DataContext!;
        await members.LoadAsync();
        Assert.True(await members.OpenPersonAsync(shop.Host.Permissions.UserUid!.Value));
        await StartTests.Until(() => members.Tabs.Any(tab => tab is StaffMemberPayTabViewModel));
        var payTab = members.Tabs.OfType<StaffMemberPayTabViewModel>().Single();
        members.SelectedTab = payTab;
        // BeginChange opens the change pay dialog, hosted by the members page.
        payTab.BeginChange();
        Dispatcher.UIThread.RunJobs();
        page.UpdateLayout();
        Assert.True(members.IsHostDialogOpen);
        ChangePayDialogView dialog = page.GetVisualDescendants().OfType<ChangePayDialogView>().Single();
        // The ✕ button inside the dialog view is clicked through its routed Click event.
        dialog.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "✕")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.False(members.IsHostDialogOpen);
    }

    /// <summary>Customers, a customer, See history: the box searches the open tab, whose documents show under the tab's
    /// own name and readable column headers, over the page's own background.</summary>
    [AvaloniaFact]
    public async Task A_customers_history_is_searched_from_its_box_and_shows_its_sales_under_readable_headers()
    {
        using Shop shop = await SignedInAsync();
        Guid uid = await CustomerOwingAsync(shop);
        await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(250m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457", Type = ProductType.NonStocked });
        // The counter helper needs the product's barcode, so the product is created first. The
        // sale then goes on the default method for 250.
        var (_, counter) = await PayForBilalAsync(shop);
        counter.Payment!.AmountField.Text = "250";
        counter.Payment.ApplyEntered();
        await counter.Payment.ConfirmAsync(CancellationToken.None);
        await StartTests.Until(() => counter.IsCompletionOpen);

        Control page = shop.Open(NavigationDestination.CustomerList);
        var customers = (CustomersViewModel)page.DataContext!;
        // History opens without being awaited. The test waits for tabs and the one sold row.
        customers.OpenHistoryFor(uid);
        CustomerHistoryViewModel history = customers.History!;
        await StartTests.Until(() => history.ShowsTabs && history.SoldTab!.Rows.Count == 1);
        shop.Window.UpdateLayout();
        CustomerHistoryView view = page.GetVisualDescendants().OfType<CustomerHistoryView>().Single();
        // A non-null background means the view paints its own background instead of showing what
        // is behind it.
        Assert.NotNull(view.Background);
        bool Shows(string text) => view.GetVisualDescendants().OfType<TextBlock>().Any(block => block.IsEffectivelyVisible && block.Text == text);
        Assert.True(Shows(history.Tabs[0].Label));
        Assert.True(Shows(history.SoldTab!.Words["number"]));
        // A TextBlock showing the view model's type name would mean a view model was drawn as
        // plain text with no template for it.
        Assert.DoesNotContain(view.GetVisualDescendants().OfType<TextBlock>(), block => block.Text?.Contains(nameof(CustomerHistoryViewModel)) == true);

        // Typed in the box and committed, a word no sale holds leaves none; the box cleared shows the sale again.
        view.FocusSearch();
        shop.Window.KeyTextInput("zzz");
        shop.Window.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        Assert.Equal("zzz", history.SearchText);
        // The filtered reload runs later, so the test polls until no sold row is left.
        await StartTests.Until(() => history.SoldTab.Rows.Count == 0);
        history.SearchText = string.Empty;
        // Clearing the text and searching now brings back the one sale.
        history.SearchNow();
        await StartTests.Until(() => history.SoldTab.Rows.Count == 1);

        // With no period and no search, a tab with nothing in it shows its own empty state.
        history.SelectedTab = history.Tabs.Single(tab => tab.Label == history.ReturnsTab!.Title);
        await StartTests.Until(() => history.ReturnsTab!.ShowsEmptyState);
    }

    /// <summary>Customers, a customer: the account's period picker reads only the chosen range, and Whole account reads
    /// every line again.</summary>
    [AvaloniaFact]
    public async Task A_customers_account_shows_the_range_chosen_in_its_period_and_whole_account_shows_all_again()
    {
        using Shop shop = await SignedInAsync();
        Guid uid = await CustomerOwingAsync(shop);
        Control page = shop.Open(NavigationDestination.CustomerList);
        var customers = (CustomersViewModel)page.DataContext!;
        await customers.OpenAsync(Assert.Single(customers.Rows, candidate => candidate.Uid == uid));
        CustomerAccountViewModel account = customers.Account!;
        // Before any range is applied, the account holds just the opening balance line.
        Assert.Single(account.Lines);
        shop.Window.UpdateLayout();
        DurationPicker picker = page.GetVisualDescendants().OfType<CustomerAccountView>().Single().GetVisualDescendants().OfType<DurationPicker>().Single();
        // The picker on the account view is bound to the account's own duration model.
        Assert.Same(account.Duration, picker.ViewModel);

        // The opening balance was two days ago, before the shop's today in any time zone: today's range holds no line of the account.
        account.Duration.ChoosePreset(TalroVia.Application.Reporting.ReportPreset.Today);
        Assert.True(account.Duration.Apply());
        await StartTests.Until(() => account.Lines.Count == 0);
        // A range that holds no line leaves no footnote.
        Assert.Empty(account.Footnote);
        // Whole account is awaited, so the line is back without polling.
        await account.ShowWholeAccountAsync();
        Assert.Single(account.Lines);
        Assert.Equal("Every entry on this account is shown.", account.Footnote);
    }

    /// <summary>Customers, New customer: the opening balance is asked, an owing answer without an amount is refused,
    /// and the saved customer's account starts from it.</summary>
    [AvaloniaFact]
    public async Task A_new_customer_saved_with_an_opening_balance_owes_it_on_the_account()
    {
        using Shop shop = await SignedInAsync();
        Control page = shop.Open(NavigationDestination.CustomerList);
        var customers = (CustomersViewModel)page.DataContext!;
        customers.BeginCreate();
        shop.Window.UpdateLayout();
        CustomerOpeningBalanceSection section = page.GetVisualDescendants().OfType<CustomerOpeningBalanceSection>().Single();
        // The opening balance section holds one ListBox, the direction choice, and it is visible
        // on a new customer form.
        ListBox direction = section.GetVisualDescendants().OfType<ListBox>().Single();
        Assert.True(direction.IsEffectivelyVisible);
        customers.Form.NameField.Text = "Hina Stores";
        customers.Form.PhoneField.Text = "0302 1234567";
        // Index 1 is the owing answer. Choosing it shows the opening amount box.
        direction.SelectedIndex = 1;
        Assert.True(customers.Form.IsOpeningAmountVisible);
        // Owing with no amount is refused, and the message sits on the amount field.
        Assert.False(await customers.SaveAsync());
        Assert.False(string.IsNullOrEmpty(customers.Form.OpeningAmount.Message));
        customers.Form.OpeningAmount.Text = "750";
        Assert.True(await customers.SaveAsync());

        Guid uid = Assert.Single(customers.Rows, row => row.Name == "Hina Stores").Uid;
        // The saved 750 is what the customer owes in the ledger.
        Assert.Equal(Money.FromDecimal(750m, shop.Host.BaseCurrency), shop.Host.CustomerLedger.BalanceOf(uid, PartyKind.Customer).Amount);
        await customers.OpenAsync(Assert.Single(customers.Rows, row => row.Uid == uid));
        Assert.Contains("750", Assert.Single(customers.Account!.Lines).Balance);
    }

    /// <summary>Staff: a salesperson's rate saved on their commission tab earns on two sales at the counter, and the
    /// commission page names them with what they earned.</summary>
    [AvaloniaFact]
    public async Task A_rate_saved_on_the_staff_commission_tab_earns_on_two_sales_shown_on_the_commission_page()
    {
        using Shop shop = await SignedInAsync();
        // The salesperson commission setting is switched on for the whole business. Guid.Empty is
        // the scope uid passed with the Business scope, and the consequence is accepted up front.
        var on = await shop.Host.SettingsAdministration.General.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
            TalroVia.Application.Settings.SettingsCatalog.SalespersonCommission.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            TalroVia.Application.Settings.SettingValue.FromFlag(true), ConsequenceAccepted: true));
        Assert.Equal(GuardVerdict.Executed, on.Verdict);

        // The owner is marked a salesperson at 5% on the commission tab's own controls.
        Control page = shop.Open(NavigationDestination.StaffMembers);
        var members = (StaffMembersPageViewModel)page.DataContext!;
        await members.LoadAsync();
        Guid owner = shop.Host.Permissions.UserUid!.Value;
        Assert.True(await members.OpenPersonAsync(owner));
        // The commission tab appears only after the person opens, and only with the setting on.
        await StartTests.Until(() => members.Tabs.Any(tab => tab is TalroVia.Presentation.Features.SalespersonCommission.StaffCommissionTabViewModel));
        var commissionTab = members.Tabs.OfType<TalroVia.Presentation.Features.SalespersonCommission.StaffCommissionTabViewModel>().Single();
        members.SelectedTab = commissionTab;
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();
        var tabView = page.GetVisualDescendants().OfType<TalroVia.Presentation.Features.SalespersonCommission.StaffCommissionTabView>().Single();
        // The mark is ticked through the tab view's CheckBox, found by its label, and the view
        // model must follow.
        tabView.GetVisualDescendants().OfType<CheckBox>().Single(box => Equals(box.Content, commissionTab.MarkLabel)).IsChecked = true;
        Assert.True(commissionTab.IsSalesperson);
        AffixBox rateBox = tabView.GetVisualDescendants().OfType<AffixBox>().Single(box => box.Name == "CommissionRateBox");
        // The rate box on the view is bound to the tab's own rate field.
        Assert.Same(commissionTab.RateField, rateBox.Field);
        commissionTab.RateField.Text = "5";
        await commissionTab.SaveAsync();
        // The rate typed as 5 is stored as 500 in CommissionRateBp, which is 5 × 100.
        Assert.Equal(500, shop.Host.Users.Find(owner)!.CommissionRateBp);

        await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(250m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457", Type = ProductType.NonStocked });
        // Two sales of one 250 item each, both credited to the owner picked as salesperson.
        for (int sale = 0; sale < 2; sale++)
        {
            var view = Assert.IsType<SalesView>(shop.Open(NavigationDestination.Sales));
            var counter = (SalesViewModel)view.DataContext!;
            view.OnPageShown(true);
            counter.EntryText = "8964000123457";
            Assert.Equal(ProductEntryOutcome.Added, counter.Submit());
            await StartTests.Until(() => counter.Lines.Count == 1);
            counter.OpenSalespersonChooser();
            // The chooser's rows load after it opens.
            await StartTests.Until(() => counter.SalespersonModal!.IsOpen && counter.SalespersonModal.Chooser.HasRows);
            // PickNumber(1) takes the first row of the chooser, and must succeed.
            Assert.True(counter.SalespersonModal!.Chooser.PickNumber(1));
            counter.RequestCommand(SalesCommand.OpenPayment);
            await StartTests.Until(() => counter.Payment is not null);
            counter.Payment!.AmountField.Text = "250";
            counter.Payment.ApplyEntered();
            await counter.Payment.ConfirmAsync(CancellationToken.None);
            await StartTests.Until(() => counter.IsCompletionOpen);
            counter.RequestCommand(SalesCommand.NewSale);
        }

        // One of the two sales comes back at the counter: its 12.50 is given back.
        var till = (SalesViewModel)shop.Open(NavigationDestination.Sales).DataContext!;
        till.RequestCommand(SalesCommand.StartReturn);
        await StartTests.Until(() => till.IsReturnFlowOpen);
        ReturnFlowViewModel flow = till.ReturnFlow!;
        // With no search text, SearchNow lists the sales. The first receipt is opened and its
        // single line returned.
        flow.SearchNow();
        await StartTests.Until(() => flow.HasReceipts);
        flow.OpenSale(flow.Receipts[0].Uid);
        await StartTests.Until(() => flow.IsSelectStep);
        flow.ToggleLine(Assert.Single(flow.Lines).Uid);
        flow.Continue();
        flow.ChooseReasonAt(0);
        flow.Continue();
        await StartTests.Until(() => flow.IsSettleStep);
        // No method is chosen at settle, so the flow's default is used.
        flow.Confirm();
        await StartTests.Until(() => till.IsCompletionOpen);

        Control payPage = shop.Open(NavigationDestination.StaffPay);
        var pay = (StaffPayPageViewModel)payPage.DataContext!;
        await pay.LoadAsync();
        pay.BeginCommission();
        var commission = (TalroVia.Presentation.Features.SalespersonCommission.CommissionPageViewModel)pay.CommissionSurface!;
        // One row, for the one salesperson.
        await StartTests.Until(() => commission.ShowsOverview && commission.Rows.Count == 1);
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();
        var commissionView = payPage.GetVisualDescendants().OfType<TalroVia.Presentation.Features.SalespersonCommission.CommissionPageView>().Single();
        bool Shows(string text) => commissionView.GetVisualDescendants().OfType<TextBlock>().Any(block => block.IsEffectivelyVisible && block.Text == text);
        var row = commission.Rows[0];
        // 5% of two sales of 250 is 25.00 earned. The returned sale gives back 5% of 250, which is
        // 12.50.
        Assert.Contains("25.00", row.Earned);
        Assert.Contains("12.50", row.GivenBack);
        Assert.True(Shows(row.Name));
        Assert.True(Shows(row.Earned));
        // The row's name and earned figure, and the earned column's header, must be drawn visibly
        // in the commission view.
        Assert.True(Shows(commission.ColEarned));
    }

    /// <summary>Staff, the commission tab opened again for another person whose read fails: the first person's rate is
    /// neither shown nor changeable.</summary>
    [AvaloniaFact]
    public async Task A_commission_tab_whose_read_fails_for_the_next_person_keeps_nothing_of_the_last()
    {
        using Shop shop = await SignedInAsync();
        Guid first = Guid.NewGuid();
        // The tab is built directly around a services record. Its read gives a salesperson record
        // with 500 for the first uid and throws for any other uid.
        var tab = new TalroVia.Presentation.Features.SalespersonCommission.StaffCommissionTabViewModel(
            new TalroVia.Presentation.Features.SalespersonCommission.StaffCommissionServices(
                uid => uid == first ? new(true, 500, false) : throw new InvalidOperationException("read failed"),
                null!, null!, () => shop.Host.Permissions.BeginActionAs(), shop.Host.Permissions, shop.Host.InterfaceLanguages,
                new TalroVia.Core.Formatting.ValueFormatter(TalroVia.Core.Formatting.FormatProfile.Default, TalroVia.Core.Time.BusinessTimeZone.Resolve("UTC")),
                () => true, () => 500),
            _ => new Border());
        // Opening the first person fills the rate box from their 500.
        await tab.OpenAsync(first, "Imran Ali");
        Assert.NotEmpty(tab.RateField.Text);
        // The second person's read throws. The tab must report the failure and drop the first
        // person's rate instead of showing it.
        await tab.OpenAsync(Guid.NewGuid(), "Bilal Shah");
        Assert.True(tab.HasFailure);
        Assert.Empty(tab.RateField.Text);
        // After a failed read the rate cannot be changed.
        Assert.False(tab.CanChangeRate);
    }

    /// <summary>Staff, the commission tab opened for another person while a save is still writing the mark: the rate is
    /// written to the person whose changes were saved, not to the one opened after.</summary>
    [AvaloniaFact]
    public async Task A_commission_save_still_writing_when_the_tab_opens_another_person_writes_to_the_first()
    {
        using Shop shop = await SignedInAsync();
        await shop.Host.SettingsAdministration.General.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
            TalroVia.Application.Settings.SettingsCatalog.SalespersonCommission.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            TalroVia.Application.Settings.SettingValue.FromFlag(true), ConsequenceAccepted: true));
        // A second user is created, so the tab can be moved to another person mid-save.
        var keeper = await shop.Host.UserAdministration.CreateUserAsync(shop.Host.Permissions.BeginActionAs(),
            new NewUser { Username = "tariq", DisplayName = "Tariq Mehmood" }, "keeper-pass-7".AsMemory());
        var members = (StaffMembersPageViewModel)shop.Open(NavigationDestination.StaffMembers).DataContext!;
        await members.LoadAsync();
        Guid owner = shop.Host.Permissions.UserUid!.Value;
        Assert.True(await members.OpenPersonAsync(owner));
        await StartTests.Until(() => members.Tabs.Any(tab => tab is TalroVia.Presentation.Features.SalespersonCommission.StaffCommissionTabViewModel));
        var commissionTab = members.Tabs.OfType<TalroVia.Presentation.Features.SalespersonCommission.StaffCommissionTabViewModel>().Single();
        commissionTab.IsSalesperson = true;
        commissionTab.RateField.Text = "5";
        // The save is started and not awaited before the tab opens the other person. Both then
        // finish.
        Task saving = commissionTab.SaveAsync();
        Task opening = commissionTab.OpenAsync(keeper.UserUid!.Value, "Tariq Mehmood");
        await saving;
        await opening;
        // The 500 goes to the owner whose changes were saved, and the other user's rate stays
        // null.
        Assert.Equal(500, shop.Host.Users.Find(owner)!.CommissionRateBp);
        Assert.Null(shop.Host.Users.Find(keeper.UserUid.Value)!.CommissionRateBp);
    }

    /// <summary>A customer made a seller, bought from on credit: ten at 425, a bill of 4,250 owed them.</summary>
    private static async Task<(Guid Customer, Guid Seller)> CustomerSellerOwedAsync(Shop shop)
    {
        // One actor serves every call in this setup.
        var actor = shop.Host.Permissions.BeginActionAs();
        var customer = await shop.Host.CustomerAdmin.Create.InvokeAsync(actor, new CustomerEdit { Name = "Zubair Mobiles", Phone = "03124455667" });
        // The customer is made a supplier with the two text values passed as they stand. The
        // result carries the new supplier uid.
        var seller = await shop.Host.PartyLinks.BecomeSupplier.InvokeAsync(actor,
            new TalroVia.Application.Parties.BecomeSupplierRequest(customer.Result.Uid, "3520298765431", "Shop 7, Hall Road, Lahore"));
        var product = await shop.Host.Catalog.Create.InvokeAsync(actor,
            new NewProduct { Name = "Phone Charger", Price = Money.FromDecimal(600m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123488" });
        // Turns a decimal into Money in the shop's base currency.
        var money = (decimal amount) => Money.FromDecimal(amount, shop.Host.BaseCurrency);
        // Records a purchase from that supplier into the branch's first location. It has one line
        // of 10 units at 425 and zero for the two further money values. The bill is 10 × 425 =
        // 4,250, left unpaid.
        var bought = await shop.Host.Procurement.Record.InvokeAsync(actor, new TalroVia.Application.Procurement.RecordPurchase(
            seller.Result.SupplierUid, shop.Host.Locations.ListOf(shop.Host.BranchUid).First().Uid, "ZM-101", string.Empty,
            [new TalroVia.Domain.Procurement.PurchaseLine(product.Result.ProductUid, TalroVia.Core.Quantities.Quantity.FromDecimal(10m, shop.Host.StockedProducts.Find(product.Result.ProductUid)!.Value.BaseUnit), money(425m), money(0m))],
            money(0m), money(0m), null, null, string.Empty));
        // The purchase must be applied, or the later tests would find nothing owed.
        Assert.True(bought.Result.Applied);
        return (customer.Result.Uid, seller.Result.SupplierUid);
    }

    /// <summary>Customers, a customer we bought from, See history, Bought from: the unpaid bill's total, paid and still
    /// owed each sit in their own header's column.</summary>
    [AvaloniaFact]
    public async Task A_customer_sellers_bought_from_tab_puts_total_paid_and_still_owed_under_their_headers()
    {
        using Shop shop = await SignedInAsync();
        var (customer, _) = await CustomerSellerOwedAsync(shop);
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        customers.OpenHistoryFor(customer);
        CustomerHistoryViewModel history = customers.History!;
        await StartTests.Until(() => history.ShowsTabs && history.BoughtTab is not null);
        history.SelectedTab = history.Tabs.Single(tab => tab.Label == history.BoughtTab!.Title);
        // The bought-from rows load later. On failure the message lists the tab labels and the row
        // count.
        await StartTests.Until(() => history.BoughtTab!.Rows.Count == 1, () => string.Join(",", history.Tabs.Select(t => t.Label)) + history.BoughtTab?.Rows.Count);
        var row = history.BoughtTab!.Rows[0];
        // Total 4,250.00, paid 0.00 and still owed 4,250.00, in that column order.
        Assert.Equal(("4,250.00", "0.00", "4,250.00"), (row.Total, row.Second, row.Third));
    }

    /// <summary>Purchases, Payments, Pay a supplier: the supplier search offers a customer we bought from on credit.</summary>
    [AvaloniaFact]
    public async Task Pay_a_supplier_offers_a_customer_we_bought_from_on_credit()
    {
        using Shop shop = await SignedInAsync();
        var (_, seller) = await CustomerSellerOwedAsync(shop);
        var payments = (SupplierPaymentsPageViewModel)shop.Open(NavigationDestination.PurchasesPayments).DataContext!;
        await payments.BeginPayAsync();
        // The option keys are supplier uids, and the seller's uid must be among them.
        Assert.Contains(payments.Pay.SupplierOptions, option => Equals(option.Key, seller));
    }

    /// <summary>Customers, the drawer of a customer linked to a supplier: the link card reads the customer's side and
    /// names the supplier.</summary>
    [AvaloniaFact]
    public async Task A_customers_drawer_names_the_supplier_it_is_linked_to_and_what_we_owe_it()
    {
        using Shop shop = await SignedInAsync();
        var actor = shop.Host.Permissions.BeginActionAs();
        var customer = await shop.Host.CustomerAdmin.Create.InvokeAsync(actor, new CustomerEdit { Name = "Asif Traders", Phone = "03331234567" });
        // Guid.Empty as the uid saves a new supplier. Positional arguments it does not need are
        // left null or zero.
        var supplier = await shop.Host.Procurement.Administration.Save.InvokeAsync(actor, new TalroVia.Application.Procurement.SaveSupplier(
            Guid.Empty, string.Empty, "Asif Wholesale", null, null, null, "03001234567", null, null, null, null, null, 0, 0, null));
        var linked = await shop.Host.PartyLinks.Link.InvokeAsync(actor, new TalroVia.Application.Parties.PartyLinkRequest(customer.Result.Uid, supplier.Result.SupplierUid));
        Assert.Equal(GuardVerdict.Executed, linked.Verdict);
        // The opening balance of 2,600 is one the shop owes the supplier, dated a day back.
        await shop.Host.Procurement.OpeningBalance.InvokeAsync(actor, new TalroVia.Application.Procurement.SupplierOpeningBalance(
            supplier.Result.SupplierUid, Money.FromDecimal(2600m, shop.Host.BaseCurrency), ShopOwes: true, shop.Host.Clock.Effective.AddDays(-1)));
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        customers.BeginEdit(customer.Result.Uid);
        // BeginEdit loads the link card later. The test polls for the linked name, and on failure
        // reports the card's heading.
        await StartTests.Until(() => customers.PartyLink!.OtherName == "Asif Wholesale", () => customers.PartyLink!.Heading);
        // The card states what the shop owes the linked supplier, in the shop's money format.
        await StartTests.Until(() => customers.PartyLink!.BalanceText == "You owe them Rs. 2,600.00", () => customers.PartyLink!.BalanceText);
    }

    /// <summary>Customers, the drawer, Make a code on a shop with no code numbering: the refusal says so.</summary>
    [AvaloniaFact]
    public async Task Make_a_code_with_no_numbering_set_up_says_so()
    {
        using Shop shop = await SignedInAsync();
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        customers.BeginCreate();
        // The shop sets up no code numbering, so making a code must set the form's refusal text.
        await customers.GenerateCodeAsync();
        Assert.Equal("No numbering is set up for customer codes.", customers.Form.Refusal);
    }

    /// <summary>Customers, a customer, See history, after a sale corrected with three more units: the correction's lines
    /// read their own quantity and price, and its status names no bill, while its spoken name names the sale it fixes.</summary>
    [AvaloniaFact]
    public async Task A_customers_history_shows_a_lines_own_quantity_and_price_and_a_correction_names_only_the_sale_it_fixes()
    {
        using Shop shop = await SignedInAsync();
        Guid uid = await CustomerOwingAsync(shop);
        await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(160m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457", Type = ProductType.NonStocked });
        var (_, counter) = await PayForBilalAsync(shop, typed: false);
        Guid sale = Guid.Empty;
        // The Settled handler records the sale's document uid before it is confirmed, so the
        // correction can name it.
        counter.Payment!.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
        counter.Payment.AmountField.Text = "160";
        counter.Payment.ApplyEntered();
        await counter.Payment.ConfirmAsync(CancellationToken.None);
        await StartTests.Until(() => counter.IsCompletionOpen && sale != Guid.Empty);
        counter.RequestCommand(SalesCommand.NewSale);
        await StartTests.Until(() => !counter.IsCompletionOpen);

        // Corrected with three more on a line of their own, and paid again.
        Assert.Equal(SaleCorrectionStartKind.Opened, (await shop.Host.BeginSaleCorrectionAsync(shop.Host.Permissions.BeginActionAs(), sale, "Two were taken", CancellationToken.None)).Kind);
        // The entry 3*barcode adds three units of the product on a line of its own.
        counter.EntryText = "3*8964000123457";
        Assert.Equal(ProductEntryOutcome.Added, counter.Submit());
        counter.RequestCommand(SalesCommand.OpenPayment);
        await StartTests.Until(() => counter.Payment is not null);
        // The corrected sale holds 1 + 3 = 4 units at 160, so 640 is paid.
        counter.Payment!.AmountField.Text = "640";
        counter.Payment.ApplyEntered();
        await counter.Payment.ConfirmAsync(CancellationToken.None);
        // CorrectionOf going null shows the counter has finished the correction.
        await StartTests.Until(() => counter.IsCompletionOpen && counter.CorrectionOf is null);

        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        customers.OpenHistoryFor(uid);
        CustomerHistoryViewModel history = customers.History!;
        // The original sale and its correction are both in the sold tab.
        await StartTests.Until(() => history.ShowsTabs && history.SoldTab!.Rows.Count == 2);
        CustomerHistoryRow replaced = Assert.Single(history.SoldTab!.Rows, row => row.Uid == sale);
        CustomerHistoryRow correction = Assert.Single(history.SoldTab.Rows, row => row.Uid != sale);
        Assert.Equal("Correction", correction.Status);
        Assert.Contains($"Correction — fixes {replaced.Number}", correction.AccessibleName);
        // Expanding the correction adds its line rows under it. Each line row reads its own
        // quantity and unit price.
        await history.SoldTab.ToggleAsync(correction);
        Assert.Equal(["1 × 160.00", "3 × 160.00"], history.SoldTab.Rows.Where(row => row.IsLine).Select(row => row.Detail));
    }

    /// <summary>Customers, Customer statements, a customer's statement, See history: the customer's history shows.</summary>
    [AvaloniaFact]
    public async Task See_history_on_a_statement_shows_the_customers_history()
    {
        using Shop shop = await SignedInAsync();
        Guid uid = await CustomerOwingAsync(shop);
        var statements = (CustomerStatementsViewModel)shop.Open(NavigationDestination.CustomerStatements).DataContext!;
        await statements.OpenAsync(uid, statements.Duration.Selection.Range);
        // Cleared so the history page SeeHistory shows is the only page in Shown.
        shop.Shown.Clear();
        Assert.True(statements.SeeHistory());
        Control page = Assert.Single(shop.Shown);
        // The page is placed in the window by hand, since it came through SeeHistory instead of
        // Open.
        shop.Window.Content = page;
        shop.Window.UpdateLayout();
        Assert.True(page.GetVisualDescendants().OfType<CustomerHistoryView>().Single().IsEffectivelyVisible);
    }

    /// <summary>Customers, a new customer in a group with a credit limit: the page and the credit-limit dialog show the
    /// group's limit and name the group.</summary>
    [AvaloniaFact]
    public async Task A_new_group_member_shows_the_groups_credit_limit_on_the_page_and_in_the_dialog()
    {
        using Shop shop = await SignedInAsync();
        // The group's limit is held as scaled units, taken from a Money of 20,000.
        var group = new CustomerGroup(Guid.NewGuid(), "Karachi Traders", string.Empty, null, CreditLimitScaledUnits: Money.FromDecimal(20000m, shop.Host.BaseCurrency).ScaledUnits);
        // The group is added straight to the host's group store, and the customer is created
        // inside it.
        shop.Host.CustomerGroups.Add(group);
        var created = await shop.Host.CustomerAdmin.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new CustomerEdit { Name = "Farhan Qureshi", Phone = "03331234987", GroupUid = group.Uid });
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        await customers.OpenCustomerAsync(created.Result.Uid);
        CustomerAccountViewModel account = customers.Account!;
        await StartTests.Until(() => account.Facts.Count > 0);
        // The first fact is the credit limit, showing the group's 20,000 and naming the group as
        // its source.
        Assert.Equal("20,000.00 (from the Karachi Traders group)", account.Facts[0].Value);
        await account.EditCreditLimitAsync();
        Assert.Contains("from the Karachi Traders group", account.CreditLimitPanel!.Sentence);
    }

    /// <summary>Money, Statements, Trial balance after money received on an account: the totals are the sums of the rows.</summary>
    [AvaloniaFact]
    public async Task The_trial_balance_totals_are_the_sums_of_its_rows()
    {
        using Shop shop = await SignedInAsync();
        Guid uid = await CustomerOwingAsync(shop);
        var customers = (CustomersViewModel)shop.Open(NavigationDestination.CustomerList).DataContext!;
        await customers.OpenCustomerAsync(uid);
        await customers.Account!.ReceiveMoneyAsync();
        customers.Account.ReceiveMoneyPanel!.AmountText = "400";
        Assert.Equal(CustomerPaymentVerdict.Recorded, await customers.Account.ReceiveMoneyPanel.ReceiveAsync());

        var statements = (MoneyStatementsPageViewModel)shop.Open(NavigationDestination.MoneyStatements).DataContext!;
        await statements.OpenTrialBalanceAsync();
        // The trial balance is the only card in DemoSummaryCards.
        var rows = statements.DemoSummaryCards.Single().Rows;
        // Sums one side of every Line row, parsed with the invariant culture. An empty cell counts
        // as 0.
        decimal Sum(Func<MoneyStatementRow, string> side) => rows.Where(row => row.Kind == MoneyStatementRowKind.Line).Sum(row => side(row).Length == 0 ? 0m : decimal.Parse(side(row), System.Globalization.CultureInfo.InvariantCulture));
        MoneyStatementRow totals = rows.Single(row => row.Kind == MoneyStatementRowKind.Total);
        // Both totals must equal the sums of their columns.
        Assert.Equal((Sum(row => row.Amount), Sum(row => row.Amount2)), (decimal.Parse(totals.Amount, System.Globalization.CultureInfo.InvariantCulture), decimal.Parse(totals.Amount2, System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>Money, Accounts, with store credit switched on: the store credit line shows under its heading.</summary>
    [AvaloniaFact]
    public async Task Money_accounts_shows_the_store_credit_line_under_its_heading()
    {
        using Shop shop = await SignedInAsync();
        var returns = (TalroVia.Presentation.Setup.ReturnsPageViewModel)shop.Open(NavigationDestination.SetupReturns).DataContext!;
        await returns.LoadAsync();
        // The property is set directly, with no checkbox, then saved before the accounts page
        // opens.
        returns.AllowStoreCredit = true;
        Assert.True(await returns.SaveAsync());
        Control page = shop.Open(NavigationDestination.MoneyAccounts);
        var accounts = (MoneyAccountsPageViewModel)page.DataContext!;
        Assert.NotEmpty(accounts.StoreCreditLine);
        // The store credit line must be drawn visibly, not only held in the view model.
        Assert.Contains(page.GetVisualDescendants().OfType<TextBlock>(), block => block.IsEffectivelyVisible && block.Text == accounts.StoreCreditLine);
    }

    /// <summary>Money, Money owed, Receive: the amount box writes the owed amount back in the shop's grouping, and Cancel
    /// then leaves nothing to save.</summary>
    [AvaloniaFact]
    public async Task Cancel_in_receive_on_money_owed_leaves_nothing_to_save()
    {
        using Shop shop = await SignedInAsync();
        Guid uid = await CustomerOwingAsync(shop);
        var owed = (OwedPageViewModel)shop.Open(NavigationDestination.MoneyOwed).DataContext!;
        await owed.Receive.BeginAsync(uid, "Bilal Traders");
        // "1,000" is the owed amount in the shop's grouping, so the box holds no change.
        owed.Receive.AmountText = "1,000";
        owed.Receive.RequestClose();
        // With nothing changed, the close asks no leave question and the receive panel closes.
        Assert.False(owed.LeaveQuestion.IsOpen);
        Assert.False(owed.Receive.IsOpen);
    }

    /// <summary>Customers, a customer, Change group: Escape closes the panel, as its Cancel button shows.</summary>
    [AvaloniaFact]
    public async Task Escape_closes_the_change_group_panel()
    {
        using Shop shop = await SignedInAsync();
        Guid uid = await CustomerOwingAsync(shop);
        Control page = shop.Open(NavigationDestination.CustomerList);
        var customers = (CustomersViewModel)page.DataContext!;
        await customers.OpenCustomerAsync(uid);
        await customers.ChangeGroupDialog!.BeginAsync(uid);
        Assert.True(customers.ChangeGroupDialog.IsOpen);
        shop.Window.UpdateLayout();
        // Focus goes to the first item of the panel's group list, so Escape starts inside the
        // panel.
        page.GetVisualDescendants().OfType<TalroVia.Presentation.Features.CustomerGroups.ChangeGroupPanel>().Single().GetVisualDescendants().OfType<ListBoxItem>().First().Focus();
        shop.Window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(customers.ChangeGroupDialog.IsOpen);
    }

    /// <summary>The counter: a sale wholly on credit is done "On credit", not "Paid".</summary>
    [AvaloniaFact]
    public async Task A_sale_wholly_on_credit_is_done_on_credit()
    {
        using Shop shop = await SignedInAsync();
        await CustomerOwingAsync(shop);
        await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(250m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457", Type = ProductType.NonStocked });
        PaymentMethod creditMethod = shop.Host.PaymentMethods.List().Single(method => method.BehaviourClass == PaymentBehaviourClass.Credit);
        await shop.Host.ConfigurePaymentMethod.InvokeAsync(shop.Host.Permissions.BeginActionAs(), creditMethod with { IsEnabled = true });
        var (_, counter) = await PayForBilalAsync(shop, typed: false);
        counter.Payment!.SelectMethod(Assert.Single(counter.Payment.Methods, method => method.Method.BehaviourClass == PaymentBehaviourClass.Credit).Uid);
        counter.Payment.AmountField.Text = "250";
        counter.Payment.ApplyEntered();
        await counter.Payment.ConfirmAsync(CancellationToken.None);
        await StartTests.Until(() => counter.IsCompletionOpen);
        // A sale settled entirely by the credit method reads On credit in the completion's hero
        // label.
        Assert.Equal("On credit", counter.Completion!.HeroLabel);
    }
    /// <summary>Staff, Members: after a person is added under Can sign in, the filter row shows its five tabs once.</summary>
    [AvaloniaFact]
    public async Task Adding_a_person_leaves_the_members_filter_row_with_five_tabs()
    {
        using Shop shop = await SignedInAsync();
        Control page = shop.Open(NavigationDestination.StaffMembers);
        var members = (StaffMembersPageViewModel)page.DataContext!;
        await members.LoadAsync();
        Dispatcher.UIThread.RunJobs();
        page.UpdateLayout();
        ChipTabs tabs = page.GetVisualDescendants().OfType<ChipTabs>().Single();
        // The second tab is chosen before the person is added, so the test can check the choice
        // survives the reload.
        tabs.SelectedIndex = 1;
        members.BeginNew();
        members.NewName = "Rukhsana Bibi";
        await members.SaveNewAsync();
        Dispatcher.UIThread.RunJobs();
        // Five tabs, counted after the save, shows the save rebuilt the row without doubling it.
        Assert.Equal(5, tabs.ItemCount);
        // The first chip counts 2: the owner and the person just added.
        Assert.Equal("2", members.Chips[0].Count);
        // The tab chosen before stays chosen.
        Assert.Equal(1, tabs.SelectedIndex);
    }

    /// <summary>Money, Expenses: Clear search after a search shows the whole list again.</summary>
    [AvaloniaFact]
    public async Task Clear_search_on_the_expenses_page_shows_every_expense_again()
    {
        using Shop shop = await SignedInAsync();
        var shell = new ShellWindow(shop.Shell);
        shell.Show();
        ModalSurface question = shell.GetVisualDescendants().OfType<ModalSurface>().Single(surface => surface.Name == "FundsSurface");
        Control page = shop.Open(NavigationDestination.MoneyExpenses);
        var expenses = (ExpensesPageViewModel)page.DataContext!;
        await expenses.BeginRecordAsync();
        expenses.Form.AmountText = "120";
        expenses.Form.SelectedCategory = expenses.Form.Categories[0];
        // Not awaited: this expense also waits on the funds question.
        Task<bool> saving = expenses.Form.SaveAndAddAnotherAsync();
        await StartTests.Until(() => shop.Host.FundsGuidance.IsOpen && question.IsOpen);
        shop.Host.FundsGuidance.Select(shop.Host.FundsGuidance.Choices.Single(choice => choice.Answer == FundsAnswer.PayAnyway));
        shop.Host.FundsGuidance.Continue();
        Assert.True(await saving);
        shell.Close();
        expenses.Escape();
        // Escape closes the form, and the reload must list the one expense.
        await expenses.LoadAsync();
        Assert.Single(expenses.Rows);
        Dispatcher.UIThread.RunJobs();
        page.UpdateLayout();
        SearchField search = page.GetVisualDescendants().OfType<SearchField>().First(field => field.IsEffectivelyVisible);
        // A word no expense holds. The awaited search must then leave no rows.
        search.Text = "LESCO";
        await expenses.SearchAsync();
        Assert.Empty(expenses.Rows);
        // The search field's PART_Clear button is clicked through its routed Click event. The list
        // must then fill again.
        search.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PART_Clear").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await StartTests.Until(() => expenses.Rows.Count == 1);
    }

    /// <summary>Settings, Business: an email the page marks wrong is not saved, and the page says which box.</summary>
    [AvaloniaFact]
    public async Task A_wrong_shop_email_is_not_saved_and_the_page_names_the_box()
    {
        using Shop shop = await SignedInAsync();
        var business = (TalroVia.Presentation.Setup.BusinessProfileSetupPageViewModel)shop.Open(NavigationDestination.SetupBusiness).DataContext!;
        await business.LoadAsync();
        // Text the email box marks wrong. The save must refuse it.
        business.Shop.Email.Text = "sales.cornermart.pk";
        await business.SaveAsync();
        // The refused save must leave the stored profile with no email.
        Assert.Null(shop.Host.BusinessProfiles.Read()?.Email);
        Assert.True(business.Shop.Email.Blocks);
        Assert.Equal("Not saved: check Email and save again.", business.Shop.Status);
    }

    /// <summary>Saves a supplier by its name or phone alone and gives back its uid.</summary>
    private static async Task<Guid> SupplierAsync(Shop shop, string name, string phone) =>
        (await shop.Host.Procurement.Administration.Save.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.SaveSupplier(
            Guid.Empty, string.Empty, name, null, null, null, phone, null, null, null, null, null, 0, 0, null))).Result.SupplierUid;

    /// <summary>The lines of the suppliers file Settings, Import and export writes.</summary>
    private static async Task<string[]> SuppliersFileAsync(Shop shop)
    {
        // The exporter for the suppliers data class writes into an exports folder under the test
        // folder. The Path in its result is then read back.
        var made = await shop.Host.ExportData[TalroVia.Application.Interchange.DataClass.Suppliers].InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.Interchange.ExportRequest(Path.Combine(shop.Folder, "exports"), false, DateTimeOffset.UtcNow), CancellationToken.None);
        return File.ReadAllLines(made.Result.Path!);
    }

    /// <summary>Settings, Export, Suppliers: an archived supplier is left out, since the file would bring it back active.</summary>
    [AvaloniaFact]
    public async Task An_archived_supplier_is_left_out_of_the_suppliers_file()
    {
        using Shop shop = await SignedInAsync();
        await SupplierAsync(shop, "Margalla Foods", "03337654321");
        Guid ravi = await SupplierAsync(shop, "Ravi Grain House", "03004567123");
        // The second supplier is archived. The file is written afterwards, so it can be checked
        // for that supplier's absence.
        await shop.Host.Procurement.Administration.Archive.InvokeAsync(shop.Host.Permissions.BeginActionAs(), (ravi, true));
        string[] lines = await SuppliersFileAsync(shop);
        Assert.Contains(lines, line => line.StartsWith("Margalla Foods,", StringComparison.Ordinal));
        Assert.DoesNotContain(lines, line => line.Contains("Ravi Grain House", StringComparison.Ordinal));
    }

    /// <summary>Settings, Export, Suppliers: a supplier saved with a phone alone goes out named by its phone, so the
    /// shop's own file imports again.</summary>
    [AvaloniaFact]
    public async Task A_supplier_saved_with_a_phone_alone_is_exported_under_its_phone()
    {
        using Shop shop = await SignedInAsync();
        await SupplierAsync(shop, string.Empty, "0321 5556677");
        // Index 1 is the row after the file's first line. The phone fills both the name column and
        // the phone column, and the other columns stay empty.
        Assert.Equal("0321 5556677,,,,0321 5556677,,,,,", (await SuppliersFileAsync(shop))[1]);
    }

    /// <summary>Staff, Pay: with a loan instalment standing, Pay everyone starts at what is earned less what it takes off,
    /// and the payslip it makes names its person and what it did on its page.</summary>
    [AvaloniaFact]
    public async Task Pay_everyone_starts_at_earned_less_the_instalment_and_its_payslip_page_names_the_person()
    {
        using Shop shop = await SignedInAsync();
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.StaffPay.SetPayBasis(shop.Host.Permissions.UserUid!.Value, today.AddDays(1 - today.Day), TalroVia.Domain.Finance.StaffPay.PayBasisKind.Monthly, Money.FromDecimal(30000m, shop.Host.BaseCurrency)));
        Control page = shop.Open(NavigationDestination.StaffPay);
        var pay = (StaffPayPageViewModel)page.DataContext!;
        await pay.LoadAsync();
        pay.BeginOpening();
        await StartTests.Until(() => pay.Opening.Rows.Count == 1);
        // The opening entry holds a loan of 3,000, repaid 1,000 each pay.
        pay.Opening.Rows[0].LoanText = "3000";
        pay.Opening.Rows[0].InstalmentText = "1000";
        await pay.Opening.SaveAsync();
        pay.Escape();
        await pay.LoadAsync();

        pay.BeginPayEveryone();
        await StartTests.Until(() => pay.Everyone.Rows.Count == 1);
        // Strips the currency mark and grouping commas, then parses. For example "Rs. 30,000.00"
        // reads as 30000.00.
        static decimal Read(string text) => decimal.Parse(text.Replace("Rs.", string.Empty).Replace(",", string.Empty).Trim(), System.Globalization.CultureInfo.InvariantCulture);
        PayEveryoneRowViewModel row = pay.Everyone.Rows[0];
        Assert.Equal(1000m, Read(row.TakenText));
        // The offer is earned less the 1,000 instalment. If earned read 12,000.00, Pay now would
        // read 11,000.00.
        Assert.Equal(Read(row.EarnedText) - 1000m, Read(row.PayNowText));
        row.PayNowText = "0";
        await pay.Everyone.SaveAsync();
        Assert.True(pay.Everyone.HasResult, pay.Everyone.Error);
        // One payslip is made even though nothing is paid out on it.
        Assert.StartsWith("Payslips made: 1,", pay.Everyone.ResultSummary);
        pay.Escape();

        pay.BeginRegister();
        await StartTests.Until(() => pay.Register.Rows.Count == 1);
        // The register's one row opens on the payslip detail, which loads later.
        pay.Register.OpenRow(pay.Register.Rows[0]);
        await StartTests.Until(() => pay.Slip.ShowsPayslip);
        Dispatcher.UIThread.RunJobs();
        page.UpdateLayout();
        PayslipDetailView slip = page.GetVisualDescendants().OfType<PayslipDetailView>().Single();
        Assert.Contains(slip.GetVisualDescendants().OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == pay.Register.Rows[0].Person);
        // The slip names the person, and its last Did entry is drawn.
        Assert.Contains(slip.GetVisualDescendants().OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == pay.Slip.Did[^1].Value);
        // Nothing was paid on it, and none of what it did says so.
        Assert.DoesNotContain(pay.Slip.Did, cell => cell.Value.Contains("paid", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Staff, Attendance, Register: times typed in a day's panel, under their captions, are saved.</summary>
    [AvaloniaFact]
    public async Task Times_typed_in_the_register_day_panel_are_saved()
    {
        using Shop shop = await SignedInAsync();
        Control page = shop.Open(NavigationDestination.StaffAttendance);
        var attendance = (StaffAttendancePageViewModel)page.DataContext!;
        await attendance.LoadAsync();
        attendance.SelectedTabIndex = 1;
        await StartTests.Until(() => attendance.Register.People.Count == 1);
        DateOnly today = attendance.Today.Day;
        // The day panel opens on today's cell for the one person in the register.
        attendance.Register.OpenDay(attendance.Register.People[0].Cells.Single(cell => cell.Day == today));
        // The property pattern waits until a panel exists and shows its form.
        await StartTests.Until(() => attendance.Panel is { ShowsForm: true });
        Dispatcher.UIThread.RunJobs();
        page.UpdateLayout();
        AttendancePairEditor pair = attendance.Panel!.Pairs[0];
        Assert.Contains(page.GetVisualDescendants().OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == pair.CameInLabel);
        // The pair editor owns two time boxes, in order came in then left.
        TimeBox[] boxes = page.GetVisualDescendants().OfType<TimeBox>().Where(box => box.DataContext == pair).ToArray();
        Assert.Equal(2, boxes.Length);
        boxes[0].Value = new TimeOnly(10, 0);
        boxes[1].Value = new TimeOnly(19, 0);
        await attendance.Panel.SaveAsync();
        // The times are set through the boxes' Value, and the save must record a change.
        Assert.NotEqual("Nothing was changed.", attendance.Notice);
        await attendance.Register.RefreshAsync();
        // After the refresh, today's cell must read Present.
        await StartTests.Until(() => attendance.Register.People[0].Cells.Single(cell => cell.Day == today).Kind == DayMarkKind.Present);
    }

    /// <summary>Setup, Point of sale: the Hold commission for box lists its choices with the hold in force chosen.</summary>
    [AvaloniaFact]
    public async Task The_commission_hold_box_lists_its_choices_with_the_hold_in_force_chosen()
    {
        using Shop shop = await SignedInAsync();
        Control page = shop.Open(NavigationDestination.SetupPointOfSale);
        // The hold box is built with the page's point-of-sale settings later, so the test polls
        // for it by name.
        await StartTests.Until(() => page.GetVisualDescendants().OfType<ComboBox>().Any(box => box.Name == "CommissionHoldBox"));
        ComboBox hold = page.GetVisualDescendants().OfType<ComboBox>().Single(box => box.Name == "CommissionHoldBox");
        // Four choices, and one already selected for the hold in force.
        Assert.Equal(4, hold.ItemCount);
        Assert.NotNull(hold.SelectedItem);
    }

    /// <summary>Reports, Staff, Sign-ins: the Screen locks tile counts the screen being locked.</summary>
    [AvaloniaFact]
    public async Task The_screen_locks_tile_counts_a_screen_lock()
    {
        using Shop shop = await SignedInAsync();
        Guid owner = shop.Host.Permissions.UserUid!.Value;
        // The lock is taken for the owner, then a PIN sign-in and an unlock follow.
        await shop.Host.Lock.LockAsync(owner);
        // Unlocking signs in again with the PIN, as the lock screen does, and counts once.
        await shop.Host.Authentication.SignInAsync(owner, TalroVia.Core.Security.CredentialMethod.Pin, "2468".AsMemory());
        await shop.Host.Lock.UnlockAsync(owner);
        var family = (ReportFamilyPageViewModel)shop.Open(NavigationDestination.ReportsStaff).DataContext!;
        family.Select("rpt-emp-011");
        var signIns = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => signIns.IsReady);
        // One screen lock is counted. Sign-ins reads 2, with the PIN sign-in made here among them.
        Assert.Equal("1", signIns.Tiles.Single(tile => tile.Label == "Screen locks").Text);
        Assert.Equal("2", signIns.Tiles.Single(tile => tile.Label == "Sign-ins").Text);
    }

    /// <summary>Staff, a person's Pay tab: on a daily basis the weekly days off box starts as the pay reads it, and a
    /// ticked box is saved and shown ticked.</summary>
    [AvaloniaFact]
    public async Task Weekly_days_off_on_a_daily_basis_show_what_the_pay_applies()
    {
        using Shop shop = await SignedInAsync();
        Control page = shop.Open(NavigationDestination.StaffMembers);
        var members = (StaffMembersPageViewModel)page.DataContext!;
        await members.LoadAsync();
        Guid owner = shop.Host.Permissions.UserUid!.Value;
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.StaffPay.SetPayBasis(owner, today.AddDays(1 - today.Day), TalroVia.Domain.Finance.StaffPay.PayBasisKind.Daily, Money.FromDecimal(1500m, shop.Host.BaseCurrency)));
        // Two openings of the same person: the first reads the box as unticked and ticks and saves
        // it, the second must read it ticked.
        for (int visit = 0; visit < 2; visit++)
        {
            Assert.True(await members.OpenPersonAsync(owner));
            await StartTests.Until(() => members.Tabs.Any(tab => tab is StaffMemberPayTabViewModel));
            var payTab = members.Tabs.OfType<StaffMemberPayTabViewModel>().Single();
            members.SelectedTab = payTab;
            // The box is read only after the pay tab has loaded the daily basis.
            await StartTests.Until(() => payTab.AmountField.Text?.Length > 0);
            Assert.Equal(visit == 1, payTab.PaysOffs);
            if (visit == 0)
            {
                payTab.PaysOffs = true;
                await members.SaveAsync();
            }
        }
    }

    /// <summary>Staff, Attendance, Register: under the shop's 12-hour clock, the times a day's boxes give as their
    /// example are taken by those boxes.</summary>
    [AvaloniaFact]
    public async Task The_time_boxes_take_the_times_of_their_own_example()
    {
        using Shop shop = await SignedInAsync();
        var attendance = (StaffAttendancePageViewModel)shop.Open(NavigationDestination.StaffAttendance).DataContext!;
        await attendance.LoadAsync();
        attendance.SelectedTabIndex = 1;
        await StartTests.Until(() => attendance.Register.People.Count == 1);
        attendance.Register.OpenDay(attendance.Register.People[0].Cells.Single(cell => cell.Day == attendance.Today.Day));
        await StartTests.Until(() => attendance.Panel is { ShowsForm: true });
        AttendancePairEditor pair = attendance.Panel!.Pairs[0];
        // The pair's rule must use the twelve-hour clock.
        Assert.True(pair.Rule.TwelveHourClock);
        // Finds each hour:minute time in the placeholder, with an optional am or pm. Exactly two
        // are expected.
        var examples = System.Text.RegularExpressions.Regex.Matches(pair.Placeholder, @"\d{1,2}:\d{2}( ?[ap]m)?");
        Assert.Equal(2, examples.Count);
        // Each example time must be accepted by the same rule the boxes read with.
        Assert.All(examples, example => Assert.True(pair.Rule.TryRead(example.Value, out _), example.Value));
    }

    /// <summary>Staff, Pay, the pay dialog with a loan of 3,000 paid back 1,000 a pay: the loan note leaves 2,000, and
    /// paying all that is owed says nothing stays owed.</summary>
    [AvaloniaFact]
    public async Task The_pay_dialogs_loan_note_and_sentence_agree_with_its_figures()
    {
        using Shop shop = await SignedInAsync();
        Guid owner = shop.Host.Permissions.UserUid!.Value;
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.StaffPay.SetPayBasis(owner, today.AddDays(1 - today.Day), TalroVia.Domain.Finance.StaffPay.PayBasisKind.Monthly, Money.FromDecimal(30000m, shop.Host.BaseCurrency)));
        var pay = (StaffPayPageViewModel)shop.Open(NavigationDestination.StaffPay).DataContext!;
        await pay.LoadAsync();
        pay.BeginOpening();
        await StartTests.Until(() => pay.Opening.Rows.Count == 1);
        pay.Opening.Rows[0].LoanText = "3000";
        pay.Opening.Rows[0].InstalmentText = "1000";
        await pay.Opening.SaveAsync();
        pay.Escape();
        await pay.LoadAsync();
        // The pay dialog opens for the owner. Its form and sentence fill later.
        pay.OpenPay(owner);
        await StartTests.Until(() => pay.Pay.ShowsForm && pay.Pay.SentenceText.Length > 0);
        // The single instalment line leaves 3,000 − 1,000 = 2,000 of the loan.
        Assert.Contains("2,000.00", Assert.Single(pay.Pay.InstalmentBreakdown));
        Assert.Contains("is then owed nothing", pay.Pay.SentenceText);
        Assert.DoesNotContain("The rest stays owed", pay.Pay.SentenceText);
    }

    /// <summary>Staff, Attendance, Register: a half day reads as a count with its half in the Present column.</summary>
    [AvaloniaFact]
    public async Task A_half_day_reads_as_half_a_day_in_the_registers_present_column()
    {
        using Shop shop = await SignedInAsync();
        var attendance = (StaffAttendancePageViewModel)shop.Open(NavigationDestination.StaffAttendance).DataContext!;
        await attendance.LoadAsync();
        var row = Assert.Single(attendance.Today.Rows);
        // Setting the status saves it. IsIdle going true shows the save has finished.
        row.SelectedStatus = DayStatusChoice.HalfDay;
        await StartTests.Until(() => row.IsIdle);
        attendance.SelectedTabIndex = 1;
        // A half day counts 0.5 in the register's Present column.
        await StartTests.Until(() => attendance.Register.People.Count == 1 && attendance.Register.People[0].PresentText == "0.5");
    }

    /// <summary>Staff, Pay, Pay everyone: with the owner paid up to today and listed as skipped, the result counts them
    /// among the skipped.</summary>
    [AvaloniaFact]
    public async Task Pay_everyones_result_counts_the_people_it_lists_as_skipped()
    {
        using Shop shop = await SignedInAsync();
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        Guid owner = shop.Host.Permissions.UserUid!.Value;
        // Saves a monthly basis of 30,000 from the first of the month for the given person.
        async Task MonthlyAsync(Guid person) => await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.StaffPay.SetPayBasis(person, today.AddDays(1 - today.Day), TalroVia.Domain.Finance.StaffPay.PayBasisKind.Monthly, Money.FromDecimal(30000m, shop.Host.BaseCurrency)));
        await MonthlyAsync(owner);
        var pay = (StaffPayPageViewModel)shop.Open(NavigationDestination.StaffPay).DataContext!;
        await pay.LoadAsync();
        pay.BeginPayEveryone();
        await StartTests.Until(() => pay.Everyone.Rows.Count == 1);
        // The owner gets a payslip with nothing paid, which covers them up to today.
        pay.Everyone.Rows[0].PayNowText = "0";
        await pay.Everyone.SaveAsync();
        pay.Escape();

        var keeper = await shop.Host.UserAdministration.CreateUserAsync(shop.Host.Permissions.BeginActionAs(),
            new NewUser { Username = "tariq", DisplayName = "Tariq Mehmood" }, "keeper-pass-7".AsMemory());
        await MonthlyAsync(keeper.UserUid!.Value);
        await pay.LoadAsync();
        pay.BeginPayEveryone();
        // After the second user's basis, Pay everyone offers one row, for the new user. The owner
        // is listed as skipped.
        await StartTests.Until(() => pay.Everyone.Rows.Count == 1);
        Assert.Single(pay.Everyone.Skipped);
        pay.Everyone.Rows[0].PayNowText = "0";
        await pay.Everyone.SaveAsync();
        Assert.True(pay.Everyone.HasResult, pay.Everyone.Error);
        // The result counts the one payslip made and the one person skipped.
        Assert.StartsWith("Payslips made: 1, skipped: 1,", pay.Everyone.ResultSummary);
    }

    /// <summary>Staff, Pay, Pay everyone: a person holding an advance has it taken off their row, which offers what is
    /// then owed, as the payslip settles it.</summary>
    [AvaloniaFact]
    public async Task Pay_everyone_takes_the_advance_off_what_it_offers()
    {
        using Shop shop = await SignedInAsync();
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.StaffPay.SetPayBasis(shop.Host.Permissions.UserUid!.Value, today.AddDays(1 - today.Day), TalroVia.Domain.Finance.StaffPay.PayBasisKind.Monthly, Money.FromDecimal(30000m, shop.Host.BaseCurrency)));
        var pay = (StaffPayPageViewModel)shop.Open(NavigationDestination.StaffPay).DataContext!;
        await pay.LoadAsync();
        pay.BeginOpening();
        await StartTests.Until(() => pay.Opening.Rows.Count == 1);
        // An advance of 700 is saved on the opening entry for the owner.
        pay.Opening.Rows[0].AdvanceText = "700";
        await pay.Opening.SaveAsync();
        pay.Escape();
        await pay.LoadAsync();

        pay.BeginPayEveryone();
        await StartTests.Until(() => pay.Everyone.Rows.Count == 1);
        static decimal Read(string text) => decimal.Parse(text.Replace("Rs.", string.Empty).Replace(",", string.Empty).Trim(), System.Globalization.CultureInfo.InvariantCulture);
        PayEveryoneRowViewModel row = pay.Everyone.Rows[0];
        // The advance is taken off what the row offers: Pay now equals earned less 700.
        Assert.Equal(700m, Read(row.TakenText));
        Assert.Equal(Read(row.EarnedText) - 700m, Read(row.PayNowText));
    }

    /// <summary>Staff, Pay, the pay dialog: a line added on top says in its boxes and its tick what each is for.</summary>
    [AvaloniaFact]
    public async Task A_line_added_in_the_pay_dialog_says_what_its_boxes_are_for()
    {
        using Shop shop = await SignedInAsync();
        Guid owner = shop.Host.Permissions.UserUid!.Value;
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.StaffPay.SetPayBasis(owner, today.AddDays(1 - today.Day), TalroVia.Domain.Finance.StaffPay.PayBasisKind.Monthly, Money.FromDecimal(30000m, shop.Host.BaseCurrency)));
        Control page = shop.Open(NavigationDestination.StaffPay);
        var pay = (StaffPayPageViewModel)page.DataContext!;
        await pay.LoadAsync();
        pay.OpenPay(owner);
        await StartTests.Until(() => pay.Pay.ShowsForm);
        // AddLine adds an empty line, and the dialog's PayLines list builds its boxes after the
        // drained jobs and layout.
        pay.Pay.AddLine();
        Dispatcher.UIThread.RunJobs();
        page.UpdateLayout();
        ItemsControl lines = page.GetVisualDescendants().OfType<ItemsControl>().Single(list => list.Name == "PayLines");
        // The line's two boxes, in order, name their purpose and their amount.
        Assert.Equal(["What is this line for?", "Amount"], lines.GetVisualDescendants().OfType<TextBox>().Select(box => box.PlaceholderText));
        // The tick marks the line as a deduction.
        Assert.Equal("Deduction", lines.GetVisualDescendants().OfType<CheckBox>().Single().Content);
    }

    /// <summary>Money, Expenses: with an expense and a paid payslip in the month, the Spent tile's
    /// line counts the payslip with the expense, and the Most spent on tile names the pay and takes its share of the
    /// same total the Spent figure shows.</summary>
    [AvaloniaFact]
    public async Task The_expenses_tiles_read_the_payslip_in_the_spent_figure_its_line_and_the_share()
    {
        using Shop shop = await SignedInAsync();
        var shell = new ShellWindow(shop.Shell);
        shell.Show();
        ModalSurface question = shell.GetVisualDescendants().OfType<ModalSurface>().Single(surface => surface.Name == "FundsSurface");
        var expenses = (ExpensesPageViewModel)shop.Open(NavigationDestination.MoneyExpenses).DataContext!;
        await expenses.BeginRecordAsync();
        expenses.Form.AmountText = "120";
        expenses.Form.SelectedCategory = expenses.Form.Categories[0];
        Task<bool> saving = expenses.Form.SaveAndAddAnotherAsync();
        await StartTests.Until(() => shop.Host.FundsGuidance.IsOpen && question.IsOpen);
        shop.Host.FundsGuidance.Select(shop.Host.FundsGuidance.Choices.Single(choice => choice.Answer == FundsAnswer.PayAnyway));
        shop.Host.FundsGuidance.Continue();
        Assert.True(await saving);
        shell.Close();
        expenses.Escape();

        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.StaffPay.SetPayBasis(shop.Host.Permissions.UserUid!.Value, today.AddDays(1 - today.Day), TalroVia.Domain.Finance.StaffPay.PayBasisKind.Monthly, Money.FromDecimal(30000m, shop.Host.BaseCurrency)));
        var pay = (StaffPayPageViewModel)shop.Open(NavigationDestination.StaffPay).DataContext!;
        await pay.LoadAsync();
        pay.BeginPayEveryone();
        await StartTests.Until(() => pay.Everyone.Rows.Count == 1);
        pay.Everyone.Rows[0].PayNowText = "0";
        await pay.Everyone.SaveAsync();
        Assert.True(pay.Everyone.HasResult, pay.Everyone.Error);
        pay.Escape();

        // The page is opened again so its view model loads with the payslip in the month.
        expenses = (ExpensesPageViewModel)shop.Open(NavigationDestination.MoneyExpenses).DataContext!;
        await expenses.LoadAsync();
        await StartTests.Until(() => expenses.PayslipRows.Count == 1);
        static decimal Read(string text) => decimal.Parse(text.Replace("Rs.", string.Empty).Replace(",", string.Empty).Trim(), System.Globalization.CultureInfo.InvariantCulture);
        var spent = expenses.Tiles.Single(tile => tile.Key == "spent");
        var biggest = expenses.Tiles.Single(tile => tile.Key == "biggest");
        // Spent is the payslip's amount plus the 120 expense.
        Assert.Equal(Read(expenses.PayslipRows[0].Amount) + 120m, Read(spent.Text));
        // The Spent line counts both the expense and the payslip.
        Assert.StartsWith("2 expenses, ", spent.Description);
        Assert.Equal("Most spent on Staff pay", biggest.Label);
        Assert.Equal(Read(expenses.PayslipRows[0].Amount), Read(biggest.Text));
        // The share is biggest ÷ spent, rounded to two places away from zero, times 100, written
        // without trailing zeros. A payslip of 3,000 against a spent figure of 3,120 gives
        // 0.9615…, then 0.96, then 96% of the spending.
        Assert.Equal($"{decimal.Round(Read(biggest.Text) / Read(spent.Text), 2, MidpointRounding.AwayFromZero) * 100m:0.##}% of the spending", biggest.Description);
    }

    /// <summary>Staff, Pay, the pay dialog for a person paid 1,370 a day and marked a half day: the
    /// half-day line's note gives the half day's rate, 685, the rate its amount is paid at.</summary>
    [AvaloniaFact]
    public async Task The_pay_dialogs_half_day_note_gives_the_rate_its_amount_is_paid_at()
    {
        using Shop shop = await SignedInAsync();
        Guid owner = shop.Host.Permissions.UserUid!.Value;
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        // The daily basis of 1,370 starts today, so today's half day is paid on it.
        await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.StaffPay.SetPayBasis(owner, today, TalroVia.Domain.Finance.StaffPay.PayBasisKind.Daily, Money.FromDecimal(1370m, shop.Host.BaseCurrency)));
        var attendance = (StaffAttendancePageViewModel)shop.Open(NavigationDestination.StaffAttendance).DataContext!;
        await attendance.LoadAsync();
        var row = Assert.Single(attendance.Today.Rows);
        row.SelectedStatus = DayStatusChoice.HalfDay;
        // The test waits until the half day has been saved before opening the pay dialog.
        await StartTests.Until(() => row.IsIdle);
        var pay = (StaffPayPageViewModel)shop.Open(NavigationDestination.StaffPay).DataContext!;
        await pay.LoadAsync();
        pay.OpenPay(owner);
        // The working rows fill later, and the half-day row is found by its label.
        await StartTests.Until(() => pay.Pay.ShowsForm && pay.Pay.WorkingRows.Any(line => line.Label == "Half days: 1"));
        WorkingRow half = pay.Pay.WorkingRows.Single(line => line.Label == "Half days: 1");
        // A half day pays 1,370 ÷ 2 = 685.
        Assert.Equal("685.00", half.Amount);
        Assert.Equal("Rs. 685 a half day", half.Note);
    }

    /// <summary>Settings, Hardware: a saved receipt printer switched to TSPL and nothing else counts as an edit, and the save
    /// keeps the new language.</summary>
    [AvaloniaFact]
    public async Task A_printer_changed_only_to_another_language_is_saved_with_it()
    {
        using Shop shop = await SignedInAsync();
        Guid printer = Guid.NewGuid();
        Assert.Equal(GuardVerdict.Executed, (await shop.Host.ConfigurePrinter.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.Printing.PrinterConfigurationRequest(printer, "Counter", "127.0.0.1:9100", TalroVia.Application.Printing.PaperWidth.Mm80, null, false, true, true))).Verdict);
        var hardware = Assert.IsType<TalroVia.Presentation.Setup.HardwarePageViewModel>(shop.Open(NavigationDestination.SetupHardware).DataContext);
        // The hardware page reads its devices again, so the printer configured above is listed.
        await hardware.LookAgainAsync();
        hardware.OpenPrinter(printer);
        // Only the language is changed, and that alone must count as an edit.
        hardware.Hardware.IsTspl = true;
        Assert.True(hardware.IsPrinterEdited);
        Assert.True(await hardware.SaveAsync());
        // After the save, opening the printer again must read TSPL.
        hardware.OpenPrinter(printer);
        Assert.True(hardware.Hardware.IsTspl);
    }

    /// <summary>Staff, Pay, Commission: a range moved to last month while a person's lines are open is the range the totals
    /// show once the lines are closed.</summary>
    [AvaloniaFact]
    public async Task The_commission_totals_follow_a_range_moved_while_a_persons_lines_were_open()
    {
        using Shop shop = await SignedInAsync();
        await shop.Host.SettingsAdministration.General.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
            TalroVia.Application.Settings.SettingsCatalog.SalespersonCommission.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            TalroVia.Application.Settings.SettingValue.FromFlag(true), ConsequenceAccepted: true));
        Guid owner = shop.Host.Permissions.UserUid!.Value;
        // The owner's user record is updated straight in the store as a salesperson at 500.
        shop.Host.Users.Update(shop.Host.Users.Find(owner)! with { IsSalesperson = true, CommissionRateBp = 500 });
        await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Blue Widget", Price = Money.FromDecimal(250m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457", Type = ProductType.NonStocked });
        var view = Assert.IsType<SalesView>(shop.Open(NavigationDestination.Sales));
        var counter = (SalesViewModel)view.DataContext!;
        view.OnPageShown(true);
        counter.EntryText = "8964000123457";
        Assert.Equal(ProductEntryOutcome.Added, counter.Submit());
        await StartTests.Until(() => counter.Lines.Count == 1);
        counter.OpenSalespersonChooser();
        await StartTests.Until(() => counter.SalespersonModal!.IsOpen && counter.SalespersonModal.Chooser.HasRows);
        Assert.True(counter.SalespersonModal!.Chooser.PickNumber(1));
        counter.RequestCommand(SalesCommand.OpenPayment);
        await StartTests.Until(() => counter.Payment is not null);
        counter.Payment!.AmountField.Text = "250";
        counter.Payment.ApplyEntered();
        await counter.Payment.ConfirmAsync(CancellationToken.None);
        await StartTests.Until(() => counter.IsCompletionOpen);

        var pay = (StaffPayPageViewModel)shop.Open(NavigationDestination.StaffPay).DataContext!;
        await pay.LoadAsync();
        pay.BeginCommission();
        var commission = (TalroVia.Presentation.Features.SalespersonCommission.CommissionPageViewModel)pay.CommissionSurface!;
        // The totals show 12.50, which is 5% of the one 250 sale this month.
        await StartTests.Until(() => commission.ShowsOverview && commission.TotalsText.Contains("12.50", StringComparison.Ordinal));
        // This month's totals are kept to tell when the range change has been applied.
        string thisMonth = commission.TotalsText;
        await commission.OpenPersonAsync(commission.Rows[0]);
        Assert.True(commission.ShowsEntries);
        // Last month is chosen while the person's lines are open. Their entries must total 0.
        commission.Duration.ChoosePreset(ReportPreset.PreviousMonth);
        Assert.True(commission.Duration.Apply());
        await StartTests.Until(() => commission.EntriesTotal == 0);
        commission.Close();
        // Last month earned nothing; what still waits is not bound to the range.
        await StartTests.Until(() => commission.ShowsOverview && commission.TotalsText != thisMonth, () => commission.TotalsText);
        Assert.Contains("Earned Rs. 0.00", commission.TotalsText);
    }
}
