/*
 * Drives the till's money work through the composed shell under Avalonia's headless dispatcher:
 * register sessions with a float, cash in and out, counts and Z reports, deliveries into expiring
 * lots, credit and store-credit payments, voids, transfers, numbering, accounts and the money
 * statements. Each test launches a fresh data folder through StartTests, calls Prepare, and most
 * seed the shop before opening the shell. A page is reached by navigating and taking the last
 * control the shell showed, whose DataContext is the page's view model, and asynchronous page
 * updates are awaited with StartTests.Until. Cleanup disposes the host, then the launch, then
 * deletes the folder. Two helpers build the shared credit case, and LaterTime lets the profit test
 * move the scheduler's time ahead.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TalroVia.Application.Payments;
using TalroVia.Domain.Payments;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Composition;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>The till as the shell opens it: a session opened with a float, cash in and out, a count that closes it.</summary>
public sealed class CashManagementTests
{
    [AvaloniaFact]
    public async Task A_register_session_opens_with_a_float_takes_cash_in_and_out_and_closes_on_a_count_with_its_difference()
    {
        // bound goes into a using declaration, so the host is disposed when the try block ends,
        // before finally disposes the launch.
        var (folder, launch, bound) = await StartTests.LaunchAsync();
        try
        {
            using ApplicationHost host = bound;
            host.Prepare();
            StartTests.SignInOwner(host);
            // The register Till 1 is added on the host's branch before the Cash Management page
            // opens.
            host.Registers.Add(new Register { Uid = Guid.NewGuid(), BranchUid = host.BranchUid, Name = "Till 1" });

            List<Control> shown = [];
            // The startup screen is composed first and shown is then cleared, so the single
            // control left after navigating is the Cash Management view.
            host.ComposeStartupScreen(shown.Add);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            shown.Clear();
            shell.NavigateTo(NavigationDestination.CashManagement);
            // The shown page must be a CashManagementView, and its data context is the view model
            // driven below.
            CashManagementViewModel till = (CashManagementViewModel)Assert.IsType<CashManagementView>(Assert.Single(shown)).DataContext!;

            // Amounts are entered as text, the way the page's fields take them.
            till.FloatAmount = "1000";
            Assert.Equal(RegisterSessionVerdict.Applied, await till.OpenAsync());
            till.MovementAmount = "500";
            // The first in-reason offered is chosen, as a cashier would pick one from the list.
            till.MovementReason = till.InReasons[0];
            Assert.Equal(CashMovementVerdict.Recorded, await till.PayInAsync());
            // A cash out with no reason chosen (the list hands back null) is refused with its message.
            till.MovementAmount = "200";
            till.MovementReason = null!;
            // With no reason chosen, the pay-out is refused with ReasonRequired and nothing is
            // recorded.
            Assert.Equal(CashMovementVerdict.ReasonRequired, await till.PayOutAsync());
            // The refusal leaves a status message for the cashier.
            Assert.True(till.HasStatus);
            till.MovementReason = till.OutReasons[0];
            // With a reason chosen, the same 200 pay-out is recorded.
            Assert.Equal(CashMovementVerdict.Recorded, await till.PayOutAsync());
            // Both movements post to the till's cash-in-hand account.
            Assert.Equal(Money.FromDecimal(300m, host.BaseCurrency), await host.MoneyAccounts.TotalAsync(TestContext.Current.CancellationToken));
            // A count of 1,250 against an expected 1,300 leaves the till 50 short, so HasVariance
            // is true and the reason is filled in.
            till.CountAmount = "1250";
            till.Reason = "Fifty short at the count";
            Assert.True(till.HasVariance);

            // The session closes on the count and its reason.
            Assert.Equal(RegisterSessionVerdict.Applied, await till.CloseAsync());
            RegisterSession closed = host.RegisterSessions.LatestFor(host.RegisterUid!.Value);
            // Expected is float 1,000 + 500 in − 200 out = 1,300; the variance is counted minus
            // expected, 1,250 − 1,300 = −50.
            Assert.Equal(Money.FromDecimal(1300m, host.BaseCurrency), closed.Expected);
            Assert.Equal(Money.FromDecimal(-50m, host.BaseCurrency), closed.Variance);
            // The printed Z report lists the cash put in and taken out that its Expected line counts.
            var report = (await host.Sessions.Report.InvokeAsync(host.Permissions.BeginActionAs(), closed.Uid, TestContext.Current.CancellationToken)).Result;
            // The captions map cash-in and cash-out to the labels checked below and format amounts
            // with ToString, so figures compare with Money's own ToString.
            var printed = TalroVia.Application.Printing.SessionReportDocument.SessionReport(closed.Uid, "Z", report,
                new TalroVia.Application.Printing.DocumentCaptions("Shop", "Z", new Dictionary<string, string> { ["cash-in"] = "Cash in", ["cash-out"] = "Cash out" }, amount => amount.ToString()));
            // Only the amount rows of the printed document are compared.
            var rows = printed.Elements.OfType<TalroVia.Application.Printing.ReceiptAmountRow>().ToList();
            Assert.Contains(rows, row => row.Label == "Cash in" && row.Figure == Money.FromDecimal(500m, host.BaseCurrency).ToString());
            Assert.Contains(rows, row => row.Label == "Cash out" && row.Figure == Money.FromDecimal(200m, host.BaseCurrency).ToString());
        }
        finally
        {
            // The host was already disposed by its using declaration, so only the launch is left.
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The till closed and its Z report printed, then opened and closed again: the later session's first Z report
    /// is not marked a duplicate.</summary>
    [AvaloniaFact]
    public async Task The_first_z_report_of_a_later_session_is_not_printed_as_a_duplicate()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.CashManagement);
            var till = Assert.IsType<CashManagementViewModel>(shown[^1].DataContext);
            // The printer writes this Z report to a fixed file name under the receipts folder;
            // deleting it after each pass means the second pass reads a new print.
            string printed = Path.Combine(host.Location.Folder, "receipts", "Z report (till closed).pdf");
            // Two full sessions with the same float and count, so neither has a variance.
            for (int session = 0; session < 2; session++)
            {
                till.FloatAmount = "2000";
                Assert.Equal(RegisterSessionVerdict.Applied, await till.OpenAsync());
                till.CountAmount = "2000";
                Assert.Equal(RegisterSessionVerdict.Applied, await till.CloseAsync());
                // PrintReport queues the print, and draining the queue makes sure the file is
                // written before it is read.
                till.PrintReport();
                await host.DrainPrintQueueAsync(TestContext.Current.CancellationToken);
                // Neither the first session's report nor the later session's first report carries
                // DUPLICATE.
                Assert.DoesNotContain("DUPLICATE", File.ReadAllText(printed));
                File.Delete(printed);
            }

            window.Close();
        }
        finally
        {
            // Pending dispatcher work is flushed ahead of disposing the host it may still read
            // from.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task A_delivery_of_an_expiry_only_product_with_no_batch_number_is_held_in_a_lot_with_its_expiry_that_the_till_sells()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        // A supplier with a name and a phone number; the other fields are left null, empty or
        // zero.
        var supplier = await host.Procurement.Administration.Save.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.SaveSupplier(
            Guid.Empty, string.Empty, "Punjab Dairies", null, null, null, "03004445566", null, null, null, null, null, 0, 0, null));
        // The product tracks expiry and has a barcode, which the till scans at the end of the
        // test.
        Guid butter = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct
        {
            Name = "Nurpur Butter 200g", Price = Money.FromDecimal(450m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000444558", ExpiryTracked = true,
        })).Result.ProductUid;
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            shown.Clear();
            shell.NavigateTo(NavigationDestination.PurchasesReceipts);
            // The window shows the page just navigated to, so its view is laid out.
            window.Content = shown.Last();
            var receipts = Assert.IsType<TalroVia.Presentation.Purchases.GoodsReceivedPageViewModel>(shown.Last().DataContext);
            // A new goods receipt for the supplier, with the product added as its first line.
            var editor = await receipts.BeginNewAsync(supplier.Result.SupplierUid);
            await editor.AddProductAsync(butter);
            (editor.Lines[0].ExpiryDate, editor.Lines[0].Quantity.Text, editor.Lines[0].Cost.Text) = (new DateOnly(2027, 2, 20), "12", "380");
            // The line has an expiry date, 12 pieces and a cost of 380, but no batch number, when
            // the receipt is saved.
            await editor.SaveAsync();
            // Each time the editor asks about the cost, the test gives the answer, until no cost
            // dialog is open.
            while (receipts.Editor is { IsCostDialogOpen: true } asked)
                await asked.AnswerCostAsync();
            // On timeout the message joins the editor's refusal and the first line's problem.
            await StartTests.Until(() => receipts.IsDocument, () => receipts.Editor?.Refusal + "|" + editor.Lines[0].Problem);
            // BatchRecords is cast to IBatchStore so lots can be listed by product.
            var lots = (TalroVia.Application.Inventory.IBatchStore)host.BatchRecords;
            // One lot holds the whole delivery, carrying the line's expiry date.
            Assert.Single(lots.List(new(butter)));
            Assert.Equal(new DateOnly(2027, 2, 20), lots.List(new(butter))[0].ExpiresOn);

            shown.Clear();
            shell.NavigateTo(NavigationDestination.Sales);
            window.Content = shown.Last();
            var till = Assert.IsType<SalesViewModel>(shown.Last().DataContext);
            // Scanning the barcode at the till must add one line, so the lot made for the delivery
            // can be sold.
            till.EntryText = "8964000444558";
            till.Submit();
            await StartTests.Until(() => till.Lines.Count == 1);
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Money, Statements: a balance sheet as on a past month's end shows none of the readings taken today, and the
    /// trial balance re-reads for a period applied while it is open.</summary>
    [AvaloniaFact]
    public async Task A_past_balance_sheet_shows_no_readings_of_today_and_the_trial_balance_follows_an_applied_period()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            // shown is cleared so that Last is the statements page.
            shown.Clear();
            shell.NavigateTo(NavigationDestination.MoneyStatements);
            window.Content = shown.Last();
            var statements = Assert.IsType<MoneyStatementsPageViewModel>(shown.Last().DataContext);
            // The period chip keyed own is chosen, and loading it shows the summary cards.
            statements.SelectedPeriod = statements.Periods.Single(chip => chip.Key == "own");
            await statements.LoadAsync();
            Assert.True(statements.ShowSummaryCards);
            // Choosing and applying the previous month as the date range must succeed.
            statements.Picker.ChoosePreset(TalroVia.Application.Reporting.ReportPreset.PreviousMonth);
            Assert.True(statements.Picker.Apply());
            // Once applied, a balance-as-of text is shown and the summary cards are hidden.
            await StartTests.Until(() => statements.BalanceAsOf.Length > 0 && !statements.ShowSummaryCards);

            // With the trial balance open, its period label is kept so a change can be seen.
            await statements.OpenTrialBalanceAsync();
            string past = statements.DemoPeriodLabel;
            statements.Picker.ChoosePreset(TalroVia.Application.Reporting.ReportPreset.ThisMonth);
            Assert.True(statements.Picker.Apply());
            // Applying This month while the trial balance is open makes it re-read: demo mode
            // stays on and the label differs from the past month's.
            await StartTests.Until(() => statements.IsDemoMode && statements.DemoPeriodLabel.Length > 0 && statements.DemoPeriodLabel != past);
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The till, a credit sale past a refusing limit: the payment screen refuses it while still open, and the
    /// cashier lowers the credit, adds cash and completes the sale without cancelling.</summary>
    [AvaloniaFact]
    public async Task A_credit_sale_over_a_refusing_limit_is_refused_in_the_payment_and_then_paid_with_cash_added()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var actor = host.Permissions.BeginActionAs();
        // There must be exactly one credit payment method, and it is enabled by saving a copy with
        // IsEnabled set.
        PaymentMethod creditMethod = host.PaymentMethods.List().Single(method => method.BehaviourClass == PaymentBehaviourClass.Credit);
        await host.ConfigurePaymentMethod.InvokeAsync(actor, creditMethod with { IsEnabled = true });
        await host.Catalog.Create.InvokeAsync(actor, new TalroVia.Application.Catalog.NewProduct
        {
            Name = "Tapal Danedar 950g", Price = Money.FromDecimal(1850m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457", Type = TalroVia.Domain.Catalog.ProductType.NonStocked,
        });
        // The customer starts owing 2,500 from an opening balance dated two days back.
        Guid uid = (await host.CustomerAdmin.Create.InvokeAsync(actor, new TalroVia.Application.Customers.CustomerEdit { Name = "Farah Naz", Phone = "03001234567" })).Result.Uid;
        await host.Khata.SetOpeningBalance.InvokeAsync(actor, new TalroVia.Application.Customers.OpeningBalanceEntry(
            uid, Money.FromDecimal(2500m, host.BaseCurrency), true, host.Clock.Effective.AddDays(-2), string.Empty));
        // Credit terms of a 3,000 limit, 30 days and the Block policy when a sale would breach it.
        await host.CustomerCredit.SetTerms.InvokeAsync(actor, new TalroVia.Application.Customers.CreditTermsEdit(
            uid, Money.FromDecimal(3000m, host.BaseCurrency), 30, TalroVia.Domain.Customers.CreditBreachPolicy.Block, false));
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            // The shell stands on the till from the start, so the till is opened from another page.
            shell.NavigateTo(NavigationDestination.CustomerList);
            shell.NavigateTo(NavigationDestination.Sales);
            // The window shows the sales page, so its view is laid out.
            window.Content = shown.Last();
            var till = Assert.IsType<SalesViewModel>(shown.Last().DataContext);
            // Scanning the barcode puts the 1,850 product on the bill.
            till.EntryText = "8964000123457";
            till.Submit();
            await StartTests.Until(() => till.Lines.Count == 1);
            // The customer is picked through the till's own picker: open it, search by name,
            // choose the single match.
            till.RequestCommand(TalroVia.Application.Sales.SalesCommand.SelectCustomer);
            await StartTests.Until(() => till.IsCustomerPickerOpen);
            till.CustomerSearchTerm = "Farah";
            till.ChooseCustomer(Assert.Single(till.CustomerMatches));
            till.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
            await StartTests.Until(() => till.Payment is not null);
            PaymentViewModel payment = till.Payment!;
            // The whole 1,850 goes on credit: 2,500 already owed + 1,850 = 4,350, above the 3,000
            // limit.
            payment.SelectMethod(creditMethod.Uid);
            payment.ApplyEntered();
            await payment.ConfirmAsync(CancellationToken.None);
            // Under Block the payment stays open with this refusal instead of completing.
            Assert.Equal("This would take the customer over their credit limit.", payment.Refusal);

            // Credit takes what is left, so cash is taken first and the rest, within the limit, goes on credit.
            payment.SelectMethod(Assert.Single(payment.Methods, method => method.Method.BehaviourClass == PaymentBehaviourClass.Cash).Uid);
            // Cash of 1,350 first leaves 500 of the 1,850 for credit, bringing the balance to
            // 3,000, exactly the limit.
            payment.AmountField.Text = "1350";
            payment.ApplyEntered();
            // AddTender records the cash as one tender before credit is picked for the rest.
            payment.AddTender();
            payment.SelectMethod(creditMethod.Uid);
            await payment.ConfirmAsync(CancellationToken.None);
            // On timeout the message shows the payment's refusal.
            await StartTests.Until(() => till.IsCompletionOpen, () => payment.Refusal);
            // 2,500 + 500 = 3,000 on the ledger; the cash part does not touch it.
            Assert.Equal(Money.FromDecimal(3000m, host.BaseCurrency), host.CustomerLedger.BalanceOf(uid, TalroVia.Domain.Customers.PartyKind.Customer).Amount);
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The till, a credit sale past a "Warn and allow" limit: the payment says so, and Confirm still sells.</summary>
    [AvaloniaFact]
    public async Task A_credit_sale_over_a_warning_limit_is_warned_of_and_goes_through()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        // WarnOnly policy with the same 2,500 owed and 3,000 limit.
        var (uid, creditMethod) = await FarahOnCreditAsync(host, TalroVia.Domain.Customers.CreditBreachPolicy.WarnOnly);
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            // The bill is open with the whole 1,850 on credit.
            var (till, payment) = await CreditPaymentAsync(shown, shell, window, creditMethod);
            // Under WarnOnly the message is shown while confirming stays possible.
            Assert.Equal("This is over the customer's credit limit.", payment.Refusal);
            await payment.ConfirmAsync(CancellationToken.None);
            await StartTests.Until(() => till.IsCompletionOpen, () => payment.Refusal);
            // 2,500 + 1,850 = 4,350 owed after the sale.
            Assert.Equal(Money.FromDecimal(4350m, host.BaseCurrency), host.CustomerLedger.BalanceOf(uid, TalroVia.Domain.Customers.PartyKind.Customer).Amount);
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The till, a cashier whose shipped role may not sell on credit: the payment refuses the credit in words.</summary>
    [AvaloniaFact]
    public async Task A_cashier_whose_role_may_not_sell_on_credit_is_refused_the_credit_in_words()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var (uid, creditMethod) = await FarahOnCreditAsync(host, TalroVia.Domain.Customers.CreditBreachPolicy.Block);
        // A new user with a PIN, given the shipped Cashier role and signed in, so the shell opens
        // as that cashier.
        var cashier = await host.UserAdministration.CreateUserWithPinAsync(host.Permissions.BeginActionAs(),
            new NewUser { Username = "usman", DisplayName = "Usman Ghani" }, "7264".AsMemory());
        host.UserRoles.Assign(cashier.UserUid!.Value, ShippedRoles.CashierUid);
        host.Permissions.SignIn(cashier.UserUid.Value);
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            var (till, payment) = await CreditPaymentAsync(shown, shell, window, creditMethod);
            await payment.ConfirmAsync(CancellationToken.None);
            // The refusal names the missing right to sell on credit.
            Assert.Equal("You are not allowed to sell on credit.", payment.Refusal);
            // The balance stays at the opening 2,500, since no credit was taken.
            Assert.Equal(Money.FromDecimal(2500m, host.BaseCurrency), host.CustomerLedger.BalanceOf(uid, TalroVia.Domain.Customers.PartyKind.Customer).Amount);
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Money, Cash: the cash a void pays back out of the drawer is listed in the shop's words.</summary>
    [AvaloniaFact]
    public async Task The_cash_a_void_pays_out_is_listed_as_a_voided_sale()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        // The helper enables credit and adds the product; the customer it creates is not chosen in
        // this sale.
        await FarahOnCreditAsync(host, TalroVia.Domain.Customers.CreditBreachPolicy.Block);
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            shell.NavigateTo(NavigationDestination.CustomerList);
            shell.NavigateTo(NavigationDestination.Sales);
            var till = Assert.IsType<SalesViewModel>(shown.Last().DataContext);
            till.EntryText = "8964000123457";
            till.Submit();
            await StartTests.Until(() => till.Lines.Count == 1);
            // The sale is paid with whatever method and amount the payment opens with, before any
            // register session is open.
            till.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
            await StartTests.Until(() => till.Payment is not null);
            Guid sale = Guid.Empty;
            // Settled reports the finalised sale's document uid, kept for the void.
            till.Payment!.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
            till.Payment.ApplyEntered();
            await till.Payment.ConfirmAsync(CancellationToken.None);
            await StartTests.Until(() => sale != Guid.Empty);

            // Taken with no till open, the void pays the cash out of the till opened since.
            shell.NavigateTo(NavigationDestination.CashManagement);
            CashManagementViewModel cash = (CashManagementViewModel)shown.Last().DataContext!;
            cash.FloatAmount = "2000";
            // A session with a 2,000 float is opened after the sale and before the void.
            Assert.Equal(RegisterSessionVerdict.Applied, await cash.OpenAsync());
            // The void runs through the returns service with the sale's uid and its reason.
            await host.Returns.Void.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Sales.SaleVoid(sale, "Wrong pack", null), TestContext.Current.CancellationToken);
            // Movements are reloaded after the void so the page shows the payout.
            await cash.ReloadMovementsAsync();
            // The one movement is the void's payout, listed under the reason Voided sale.
            Assert.Equal("Voided sale", Assert.Single(cash.Movements).Reason);
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Credit on, a Rs. 1,850 product, and Farah Naz owing Rs. 2,500 under a Rs. 3,000 limit kept by <paramref name="policy"/>.</summary>
    private static async Task<(Guid Customer, PaymentMethod Credit)> FarahOnCreditAsync(ApplicationHost host, TalroVia.Domain.Customers.CreditBreachPolicy policy)
    {
        // One actor, begun from the signed-in user, runs each setup step below.
        var actor = host.Permissions.BeginActionAs();
        // There must be exactly one credit method, and it is enabled by saving a copy with
        // IsEnabled set.
        PaymentMethod creditMethod = host.PaymentMethods.List().Single(method => method.BehaviourClass == PaymentBehaviourClass.Credit);
        await host.ConfigurePaymentMethod.InvokeAsync(actor, creditMethod with { IsEnabled = true });
        // A non-stocked product at 1,850 with the barcode the helpers scan.
        await host.Catalog.Create.InvokeAsync(actor, new TalroVia.Application.Catalog.NewProduct
        {
            Name = "Tapal Danedar 950g", Price = Money.FromDecimal(1850m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457", Type = TalroVia.Domain.Catalog.ProductType.NonStocked,
        });
        Guid uid = (await host.CustomerAdmin.Create.InvokeAsync(actor, new TalroVia.Application.Customers.CustomerEdit { Name = "Farah Naz", Phone = "03001234567" })).Result.Uid;
        // The opening balance of 2,500 is dated two days before the clock's effective time.
        await host.Khata.SetOpeningBalance.InvokeAsync(actor, new TalroVia.Application.Customers.OpeningBalanceEntry(
            uid, Money.FromDecimal(2500m, host.BaseCurrency), true, host.Clock.Effective.AddDays(-2), string.Empty));
        // The 3,000 limit and 30 days, with the policy passed in deciding what a breach does.
        await host.CustomerCredit.SetTerms.InvokeAsync(actor, new TalroVia.Application.Customers.CreditTermsEdit(
            uid, Money.FromDecimal(3000m, host.BaseCurrency), 30, policy, false));
        // Returns the customer's uid and the credit method, which callers pick in the payment.
        return (uid, creditMethod);
    }

    /// <summary>The till with the product sold to Farah Naz and the payment open with the whole bill on credit.</summary>
    private static async Task<(SalesViewModel Till, PaymentViewModel Payment)> CreditPaymentAsync(List<Control> shown, ShellViewModel shell, Window window, PaymentMethod creditMethod)
    {
        // The shell stands on the till from the start, so the till is opened from another page.
        shell.NavigateTo(NavigationDestination.CustomerList);
        // The till is reached from the customer list; the sales page it adds is then taken from
        // shown.
        shell.NavigateTo(NavigationDestination.Sales);
        // The window shows the sales page, so its view is laid out.
        window.Content = shown.Last();
        var till = Assert.IsType<SalesViewModel>(shown.Last().DataContext);
        till.EntryText = "8964000123457";
        till.Submit();
        // The scan must put one line on the bill before the customer is chosen.
        await StartTests.Until(() => till.Lines.Count == 1);
        till.RequestCommand(TalroVia.Application.Sales.SalesCommand.SelectCustomer);
        await StartTests.Until(() => till.IsCustomerPickerOpen);
        till.CustomerSearchTerm = "Farah";
        // The picker must offer a single match for the name searched.
        till.ChooseCustomer(Assert.Single(till.CustomerMatches));
        till.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
        await StartTests.Until(() => till.Payment is not null);
        PaymentViewModel payment = till.Payment!;
        // Credit is selected for the payment the till has opened.
        payment.SelectMethod(creditMethod.Uid);
        // ApplyEntered applies the entered amount, which the summary puts at the whole bill, on
        // credit.
        payment.ApplyEntered();
        return (till, payment);
    }

    /// <summary>Money, Accounts: Move money under Cash in hand below zero opens Money, Transfers.</summary>
    [AvaloniaFact]
    public async Task Move_money_under_an_account_below_zero_opens_the_transfers()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            // The float is not in the books, so cash taken out of it leaves Cash in hand below zero.
            shell.NavigateTo(NavigationDestination.CashManagement);
            CashManagementViewModel cash = (CashManagementViewModel)shown.Last().DataContext!;
            cash.FloatAmount = "1000";
            // A session with a 1,000 float is opened before the pay-out.
            Assert.Equal(RegisterSessionVerdict.Applied, await cash.OpenAsync());
            cash.MovementAmount = "250";
            cash.MovementReason = cash.OutReasons[0];
            // Paying out 250 with the float outside the books leaves Cash in hand at −250.
            Assert.Equal(CashMovementVerdict.Recorded, await cash.PayOutAsync());
            shell.NavigateTo(NavigationDestination.MoneyAccounts);
            MoneyAccountsPage page = Assert.IsType<MoneyAccountsPage>(shown.Last());
            MoneyAccountsPageViewModel accounts = (MoneyAccountsPageViewModel)page.DataContext!;
            window.Content = page;
            // The page must report a negative account before its button is looked for.
            await StartTests.Until(() => accounts.HasNegativeAccounts);
            window.UpdateLayout();
            // The button is found by its content, the page's PutMoneyInWord text.
            Button move = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<Button>().Single(button => Equals(button.Content, accounts.PutMoneyInWord));
            // Its centre is translated from the button's coordinates into the window's, so the
            // headless mouse press lands on it.
            Avalonia.Point middle = Avalonia.VisualExtensions.TranslatePoint(move, new Avalonia.Point(move.Bounds.Width / 2, move.Bounds.Height / 2), window)!.Value;
            Avalonia.Headless.HeadlessWindowExtensions.MouseDown(window, middle, Avalonia.Input.MouseButton.Left);
            // A press and release at the same point make a click.
            Avalonia.Headless.HeadlessWindowExtensions.MouseUp(window, middle, Avalonia.Input.MouseButton.Left);
            // On timeout the message names the type of the page last shown.
            await StartTests.Until(() => shown.Last() is MoneyTransfersPageView, () => shown.Last().GetType().Name);
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Money, Transfers: the reasons offered for voiding a transfer read as their titles.</summary>
    [AvaloniaFact]
    public async Task A_transfers_void_reasons_read_as_their_titles()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            shell.NavigateTo(NavigationDestination.CashManagement);
            CashManagementViewModel cash = (CashManagementViewModel)shown.Last().DataContext!;
            cash.FloatAmount = "1000";
            Assert.Equal(RegisterSessionVerdict.Applied, await cash.OpenAsync());
            cash.MovementAmount = "900";
            cash.MovementReason = cash.InReasons[0];
            // 900 is paid in, so Cash in hand holds it before 600 leaves it for the bank.
            Assert.Equal(CashMovementVerdict.Recorded, await cash.PayInAsync());
            shell.NavigateTo(NavigationDestination.MoneyTransfers);
            MoneyTransfersPageView view = Assert.IsType<MoneyTransfersPageView>(shown.Last());
            MoneyTransfersPageViewModel transfers = (MoneyTransfersPageViewModel)view.DataContext!;
            window.Content = view;
            await transfers.BeginNewAsync();
            // The first cash account is the source and the first bank account the destination.
            transfers.New.From = transfers.New.Accounts.First(account => account.Kind == AccountKindIcon.Cash);
            transfers.New.To = transfers.New.Accounts.First(account => account.Kind == AccountKindIcon.Bank);
            transfers.New.AmountText = "600";
            // The transfer of 600 must submit.
            Assert.True(await transfers.New.SubmitAsync());
            // The transfers list must show the one transfer before it is opened.
            await StartTests.Until(() => transfers.Rows.Count == 1);
            await transfers.OpenTransferAsync(transfers.Rows[0].Uid);
            transfers.Detail.BeginVoid();
            // The first void reason is chosen so the box shows a selection.
            transfers.Detail.SelectedVoidReason = transfers.Detail.VoidReasons[0];
            window.UpdateLayout();
            // The ComboBox is the one bound to the detail's own VoidReasons list.
            ComboBox reasons = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(view).OfType<ComboBox>().Single(box => ReferenceEquals(box.ItemsSource, transfers.Detail.VoidReasons));
            // The only non-empty text in the box's visual tree is the chosen reason's title, Wrong
            // amount.
            Assert.Equal(["Wrong amount"], Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(reasons).OfType<TextBlock>().Select(text => text.Text).Where(text => !string.IsNullOrEmpty(text)));
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Settings, Numbering: a series that has given a number still reads it as the last given once its next number is moved on.</summary>
    [AvaloniaFact]
    public async Task A_used_series_whose_next_number_is_moved_on_reads_the_last_number_given()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct
        {
            Name = "Shan Biryani Masala 50g", Price = Money.FromDecimal(180m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000543210", Type = TalroVia.Domain.Catalog.ProductType.NonStocked,
        });
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            shell.NavigateTo(NavigationDestination.CustomerList);
            shell.NavigateTo(NavigationDestination.Sales);
            var till = Assert.IsType<SalesViewModel>(shown.Last().DataContext);
            till.EntryText = "8964000543210";
            till.Submit();
            // The scan puts the 180 product on the bill.
            await StartTests.Until(() => till.Lines.Count == 1);
            till.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
            await StartTests.Until(() => till.Payment is not null);
            bool sold = false;
            till.Payment!.Settled += (_, _) => sold = true;
            till.Payment.ApplyEntered();
            await till.Payment.ConfirmAsync(CancellationToken.None);
            // The paid sale takes the first number from the sales invoice series.
            await StartTests.Until(() => sold);

            shell.NavigateTo(NavigationDestination.SetupNumbering);
            var numbering = (NumberingPageViewModel)shown.Last().DataContext!;
            // Finds the sales invoice series row, or null before the list has loaded.
            NumberingSeriesRowViewModel? Invoice() => numbering.Series.SingleOrDefault(row => row.Definition.DocumentType == TalroVia.Core.Numbering.NumberedDocumentType.SalesInvoice);
            // On timeout the message shows the last given number, or no row.
            await StartTests.Until(() => Invoice()?.LastGiven == "1", () => Invoice()?.LastGiven ?? "no row");
            numbering.Select(Invoice()!.SeriesUid);
            // The next number is moved on to 400.
            numbering.NextNumberText = "400";
            Assert.True(await numbering.SaveAsync());
            // The next number shows 400 padded, so it contains 000400.
            await StartTests.Until(() => Invoice()!.NextNumber.Contains("000400", StringComparison.Ordinal), () => Invoice()!.NextNumber);
            // Moving the next number on leaves the last given at 1.
            Assert.Equal("1", Invoice()!.LastGiven);
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Money, Accounts: an account added with an opening balance holds it on the list.</summary>
    [AvaloniaFact]
    public async Task An_account_added_with_an_opening_balance_holds_it()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            shell.NavigateTo(NavigationDestination.MoneyAccounts);
            var accounts = (MoneyAccountsPageViewModel)shown.Last().DataContext!;
            // The accounts list is loaded before an account is added.
            await accounts.LoadAsync();
            accounts.BeginAdd();
            accounts.NewName = "Meezan Current 4410";
            // The opening balance is entered as 25000, with no separators.
            accounts.NewOpening = "25000";
            // On failure the message is the page's refusal.
            Assert.True(await accounts.SaveAddAsync(), accounts.AddRefusal);
            // The new row shows the balance with a thousands separator, 25,000.
            Assert.Contains(accounts.Rows, row => row.Name == "Meezan Current 4410" && row.BalanceText.Contains("25,000", StringComparison.Ordinal));
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Money, Statements, Cash flow: the fee of a transfer between accounts stands under the transfers' own words.</summary>
    [AvaloniaFact]
    public async Task A_transfers_fee_reads_as_a_transfer_between_accounts_on_the_cash_flow()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            shell.NavigateTo(NavigationDestination.CashManagement);
            CashManagementViewModel cash = (CashManagementViewModel)shown.Last().DataContext!;
            cash.FloatAmount = "1000";
            Assert.Equal(RegisterSessionVerdict.Applied, await cash.OpenAsync());
            cash.MovementAmount = "900";
            cash.MovementReason = cash.InReasons[0];
            // 900 is paid in, so Cash in hand holds it before the transfer.
            Assert.Equal(CashMovementVerdict.Recorded, await cash.PayInAsync());
            shell.NavigateTo(NavigationDestination.MoneyTransfers);
            MoneyTransfersPageViewModel transfers = (MoneyTransfersPageViewModel)shown.Last().DataContext!;
            await transfers.BeginNewAsync();
            transfers.New.From = transfers.New.Accounts.First(account => account.Kind == AccountKindIcon.Cash);
            transfers.New.To = transfers.New.Accounts.First(account => account.Kind == AccountKindIcon.Bank);
            transfers.New.AmountText = "600";
            // A fee of 20 rides on the 600 transfer.
            transfers.New.FeeText = "20";
            Assert.True(await transfers.New.SubmitAsync());
            shell.NavigateTo(NavigationDestination.MoneyStatements);
            var statements = (MoneyStatementsPageViewModel)shown.Last().DataContext!;
            // The chip keyed cash shows the cash flow, whose rows come through ProfitCard.
            statements.SelectedPeriod = statements.Periods.Single(chip => chip.Key == "cash");
            await statements.LoadAsync();
            // The 20 fee stands on the row labelled Transfers between accounts.
            Assert.Contains(statements.ProfitCard!.Rows, row => row.Label == "Transfers between accounts" && row.Amount.Contains("20", StringComparison.Ordinal));
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Money, Statements, Profit: once the cost job's tick has posted a sale's cost of goods, Spent counts it, so Sold less
    /// Spent is the profit under them.</summary>
    [AvaloniaFact]
    public async Task The_profit_tabs_spent_counts_the_cost_of_goods_the_cost_job_posts_so_sold_less_spent_is_the_profit()
    {
        // LaterTime supplies the clock, ids and monotonic time that the launch and host share;
        // only the scheduler gets the LaterTime itself, whose readings the test can push ahead.
        LaterTime time = new();
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-start-" + Guid.NewGuid().ToString("N"));
        // DeviceMaterial.None gives the launch no device key.
        var launch = await new TalroVia.Persistence.Startup.LaunchSequence(new TalroVia.Persistence.Startup.LaunchOptions
        {
            LocationGuard = TalroVia.Persistence.Location.DataLocationGuard.ForThisMachine(), ConfiguredDataFolder = folder,
            Migrations = TalroVia.Persistence.Migrations.P0Migrations.All(), Clock = time.Clock, Monotonic = time.System, Ids = time.Ids,
            AnchorEffectiveTime = time.Clock.Anchor, PlausibilityFloor = SystemIdentity.PlausibilityFloor, DeviceMaterial = _ => TalroVia.Persistence.Device.DeviceMaterial.None,
            AppVersion = SystemIdentity.AppVersion, SystemActorUid = SystemIdentity.SystemActorUid, SystemBranchUid = SystemIdentity.UnconfiguredBranchUid,
        }).RunAsync();
        // The program's scheduler, on a time the test moves on, so the cost job's 15-minute tick comes when the test says.
        var host = ApplicationHost.Bind(time.Clock, time.System, time.Ids, new BackgroundScheduler(time), launch, new LaunchAlertSink(), log: TalroVia.Core.Diagnostics.NullLog.Instance);
        // Prepare runs before the shop is seeded.
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        // The lone host reports itself Coordinator of its branch.
        Assert.Equal(TalroVia.Application.Network.BranchRole.Coordinator, await host.BranchRole.CurrentAsync(TestContext.Current.CancellationToken));
        Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid;
        // Selling at 2,400 with a cost price of 1,950 gives the sale a cost of goods.
        Guid rice = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct
        {
            Name = "Guard Basmati 5kg", Price = Money.FromDecimal(2400m, host.BaseCurrency), CostPrice = Money.FromDecimal(1950m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000777015",
        })).Result.ProductUid;
        // Four pieces of opening stock on the branch's first location.
        await host.Adjustments.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewAdjustment(floor, TalroVia.Domain.Inventory.MovementReason.OpeningStock, string.Empty,
            [new(rice, TalroVia.Core.Quantities.Quantity.FromDecimal(4m, host.StockedProducts.Find(rice)!.Value.BaseUnit))]));
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            shell.NavigateTo(NavigationDestination.CustomerList);
            shell.NavigateTo(NavigationDestination.Sales);
            var till = Assert.IsType<SalesViewModel>(shown.Last().DataContext);
            till.EntryText = "8964000777015";
            till.Submit();
            await StartTests.Until(() => till.Lines.Count == 1);
            till.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
            await StartTests.Until(() => till.Payment is not null);
            bool sold = false;
            till.Payment!.Settled += (_, _) => sold = true;
            till.Payment.ApplyEntered();
            await till.Payment.ConfirmAsync(CancellationToken.None);
            // One piece is sold and settled before time is moved.
            await StartTests.Until(() => sold);

            // A quarter of an hour on: the scheduler runs the jobs then due, the cost job among them, and a job added after them.
            time.Ahead = TalroVia.Application.Sync.CostFoldSchedule.LocalTickInterval;
            // ticked runs its continuations off the thread that completes it, so the wait below
            // does not resume inside the scheduler's job.
            TaskCompletionSource ticked = new(TaskCreationOptions.RunContinuationsAsynchronously);
            // The job added after time moves uses a one-tick period and signals on its first run;
            // await using removes it once the wait ends, and WaitAsync throws a TimeoutException
            // after 60 seconds.
            await using (host.Scheduler.SchedulePeriodic(TimeSpan.FromTicks(1), _ => { ticked.TrySetResult(); return Task.CompletedTask; }))
                await ticked.Task.WaitAsync(TimeSpan.FromSeconds(60));

            shell.NavigateTo(NavigationDestination.MoneyStatements);
            var statements = (MoneyStatementsPageViewModel)shown.Last().DataContext!;
            // The chip keyed profit shows Sold, Spent and the profit figure.
            statements.SelectedPeriod = statements.Periods.Single(chip => chip.Key == "profit");
            await statements.LoadAsync();
            // Sold 2,400 less Spent 1,950, the posted cost of the one piece, gives the profit of
            // 450.
            Assert.Equal("Sold Rs. 2,400.00, Spent Rs. 1,950.00, profit Rs. 450.00",
                string.Join(", ", statements.SummaryCards.Select(tile => tile.Label + " " + tile.Text).Append("profit " + statements.BigFigure)));
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>An exchange's payment opens as a plain sale's does, with no refusal though its credit is
    /// already taken, and says the amount does not cover what is due only once the cashier takes too little.</summary>
    [AvaloniaFact]
    public async Task An_exchanges_payment_opens_with_no_refusal_and_refuses_only_an_amount_short_of_what_is_due()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var actor = host.Permissions.BeginActionAs();
        // A non-stocked 250 item, sold first and taken back in the exchange.
        await host.Catalog.Create.InvokeAsync(actor, new TalroVia.Application.Catalog.NewProduct
        {
            Name = "Shan Biryani Masala 50g", Price = Money.FromDecimal(250m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000555017", Type = TalroVia.Domain.Catalog.ProductType.NonStocked,
        });
        // A non-stocked 275 item, the dearer one that goes out in the exchange.
        await host.Catalog.Create.InvokeAsync(actor, new TalroVia.Application.Catalog.NewProduct
        {
            Name = "National Karahi Masala 100g", Price = Money.FromDecimal(275m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000555024", Type = TalroVia.Domain.Catalog.ProductType.NonStocked,
        });
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            shell.NavigateTo(NavigationDestination.CustomerList);
            shell.NavigateTo(NavigationDestination.Sales);
            var till = Assert.IsType<SalesViewModel>(shown.Last().DataContext);
            till.EntryText = "8964000555017";
            till.Submit();
            await StartTests.Until(() => till.Lines.Count == 1);
            till.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
            await StartTests.Until(() => till.Payment is not null);
            // The first sale is paid with whatever the payment opens with.
            till.Payment!.ApplyEntered();
            await till.Payment.ConfirmAsync(CancellationToken.None);
            await StartTests.Until(() => till.IsCompletionOpen);
            // A new sale clears the completion screen before the exchange starts.
            till.RequestCommand(TalroVia.Application.Sales.SalesCommand.NewSale);
            await StartTests.Until(() => !till.IsCompletionOpen);

            // The dearer masala goes out against the one sold, taken back.
            till.EntryText = "8964000555024";
            // The 275 item is on the bill before the return is started.
            till.Submit();
            await StartTests.Until(() => till.Lines.Count == 1);
            till.RequestCommand(TalroVia.Application.Sales.SalesCommand.StartReturn);
            await StartTests.Until(() => till.ReturnFlow is { HasReceipts: true });
            ReturnFlowViewModel flow = till.ReturnFlow!;
            // The first receipt listed, the 250 sale, is opened.
            flow.OpenSale(flow.Receipts[0].Uid);
            await StartTests.Until(() => flow.IsSelectStep);
            // The one line is toggled for return.
            flow.ToggleLine(flow.Lines[0].Uid);
            // A reason picker may open for the returned line; if it does, the first reason is
            // taken.
            if (flow.IsReasonPickerOpen) flow.ChooseReasonAt(0);
            // Continuing brings the till into exchange mode.
            flow.Continue();
            await StartTests.Until(() => till.IsExchangeMode);
            till.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
            // The wait is for the payment to stop being busy, so its refusal has been worked out.
            await StartTests.Until(() => till.Payment is { IsBusy: false });
            PaymentViewModel payment = till.Payment!;
            // With 275 going out against 250 back, 25 is due and no refusal shows on opening.
            Assert.Equal(string.Empty, payment.Refusal);
            // 10 is less than the 25 due.
            payment.AmountField.Text = "10";
            payment.ApplyEntered();
            Assert.Equal("That does not cover what is due.", payment.Refusal);
        }
        finally
        {
            window.Close();
            // The till's repaints still queued run before the host they read from goes.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Store credit on, customer credit off; a customer with Rs. 400 of store credit pays part of a
    /// Rs. 1,400 sale by it, and the payment says the rest is still due, not that no credit method is set up.</summary>
    [AvaloniaFact]
    public async Task Store_credit_short_of_the_bill_says_what_is_due_not_that_no_credit_method_is_set_up()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var actor = host.Permissions.BeginActionAs();
        // Returns without a receipt give money back, store credit is allowed, and no check is made
        // that the item was sold, each set at business scope with the consequence accepted.
        foreach (var (setting, value) in new[] { (SettingsCatalog.ReturnsNoReceiptMode.Id, SettingValue.FromText("money_back")),
            (SettingsCatalog.ReturnsAllowStoreCredit.Id, SettingValue.FromFlag(true)), (SettingsCatalog.ReturnsNoReceiptSoldCheck.Id, SettingValue.FromFlag(false)) })
            await host.SettingsAdministration.General.InvokeAsync(actor, new SettingChange(setting, SettingScope.Business, Guid.Empty, value, ConsequenceAccepted: true));
        // The method coded store_credit is enabled by saving a copy with IsEnabled set.
        await host.ConfigurePaymentMethod.InvokeAsync(actor, host.PaymentMethods.List().Single(method => method.Code == "store_credit") with { IsEnabled = true });
        // Amounts in the base currency.
        Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
        // The 400 item that comes back without an invoice.
        Guid tin = (await host.Catalog.Create.InvokeAsync(actor, new TalroVia.Application.Catalog.NewProduct { Name = "Dalda Ghee Tin 1kg", Price = Rs(400m), CostPrice = Rs(340m), UnitCode = "piece" })).Result.ProductUid;
        await host.Catalog.Create.InvokeAsync(actor, new TalroVia.Application.Catalog.NewProduct
        {
            Name = "Tapal Danedar Box", Price = Rs(1400m), UnitCode = "piece", Barcode = "8964000100062", Type = TalroVia.Domain.Catalog.ProductType.NonStocked,
        });
        // The customer who gets the store credit.
        Guid bilal = (await host.CustomerAdmin.Create.InvokeAsync(actor, new TalroVia.Application.Customers.CustomerEdit { Name = "Bilal Ahmed", Phone = "03214455667" })).Result.Uid;
        // A return of one 400 item with no invoice, refunded as store credit, gives the customer
        // 400 to spend; the idempotency key is new for this call.
        await host.Returns.TakeWithoutInvoice.InvokeAsync(actor, new TalroVia.Application.Sales.NoInvoiceReturn([new(tin, TalroVia.Core.Quantities.Quantity.FromDecimal(1m,
            host.StockedProducts.Find(tin)!.Value.BaseUnit), Rs(400m), "Changed mind")], bilal, null, TalroVia.Application.Sales.RefundMode.StoreCredit) { IdempotencyKey = Guid.NewGuid() }, TestContext.Current.CancellationToken);
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            shell.NavigateTo(NavigationDestination.CustomerList);
            shell.NavigateTo(NavigationDestination.Sales);
            var till = Assert.IsType<SalesViewModel>(shown.Last().DataContext);
            till.EntryText = "8964000100062";
            till.Submit();
            await StartTests.Until(() => till.Lines.Count == 1);
            till.RequestCommand(TalroVia.Application.Sales.SalesCommand.SelectCustomer);
            await StartTests.Until(() => till.IsCustomerPickerOpen);
            till.CustomerSearchTerm = "Bilal";
            till.ChooseCustomer(Assert.Single(till.CustomerMatches));
            till.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
            await StartTests.Until(() => till.Payment is not null);
            PaymentViewModel payment = till.Payment!;
            // The store credit method must be offered once for the chosen customer.
            payment.SelectMethod(Assert.Single(payment.Methods, method => method.Method.BehaviourClass == PaymentBehaviourClass.CustomerStoreCredit).Uid);
            // Store credit tenders its 400, and the rest of the 1,400 bill, 1,000, is reported as
            // still due.
            Assert.Equal((Rs(400m), "That does not cover what is due."), (payment.Displayed.Tendered, payment.Refusal));
        }
        finally
        {
            window.Close();
            // Pending dispatcher work runs before the host is disposed.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The program's monotonic time, moved on by <see cref="Ahead"/>, with the clock and ids of a launch over the true one.</summary>
    internal sealed class LaterTime : TalroVia.Core.Capabilities.IMonotonicTime
    {
        /// <summary>
        /// The system monotonic source the clock is built on and the launch is given.
        /// </summary>
        public readonly SystemMonotonicTime System = new();
        /// <summary>
        /// Clock built on System, not on this object.
        /// </summary>
        public readonly SystemClock Clock;
        /// <summary>
        /// Ids drawn on that clock and a system random source.
        /// </summary>
        public readonly TalroVia.Core.Identity.Uuid7Generator Ids;
        /// <summary>
        /// How far readings are moved on: zero at first, then set by the test.
        /// </summary>
        public TimeSpan Ahead;

        /// <summary>
        /// The clock is built on System, so moving Ahead shifts the monotonic readings without
        /// moving the clock or the ids.
        /// </summary>
        public LaterTime() => Ids = new(Clock = new(System, SystemIdentity.PlausibilityFloor), new SystemRandom());

        /// <summary>
        /// The boot session is the system source's, so readings stay in one session.
        /// </summary>
        public TalroVia.Core.Time.BootSessionId Session => System.Session;

        /// <summary>
        /// A system reading with Ahead added to its elapsed time; with Ahead at 15 minutes, a
        /// reading of 2 seconds elapsed comes out as 15 minutes 2 seconds.
        /// </summary>
        public TalroVia.Core.Time.MonotonicReading Read() => System.Read() with { Elapsed = System.Read().Elapsed + Ahead };
    }
}
