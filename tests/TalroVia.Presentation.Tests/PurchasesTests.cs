/*
 * Headless Avalonia tests that drive the purchasing screens (suppliers, supplier payments, money
 * owed, quick purchase, goods received, purchase orders, bills and returns), along with a few
 * stock, label, price-list and customer-group pages, through the shell the host composes. Each
 * test builds its own shop with the private Shop record: a started host in a scratch folder, a
 * signed-in user, a shell, a list that receives the pages navigation shows, and a window that
 * displays them. Tests set up data through the host's application services, then work the page
 * view models and the drawn controls. They assert on view-model state, toast text and what the
 * host's stores hold afterwards. Disposing the Shop closes the window, runs pending dispatcher
 * jobs, disposes the host and launch, and deletes the folder, so every test holds its Shop in a
 * using declaration.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Catalog;
using TalroVia.Application.Payments;
using TalroVia.Application.Procurement;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Core.Localisation;
using TalroVia.Core.Monetary;
using TalroVia.Persistence.Startup;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;
using TalroVia.Presentation.Purchases;

namespace TalroVia.Presentation.Tests;

/// <summary>The Purchases pages as the host composes them, signed in as the administrator, over a fresh shop.</summary>
public sealed class PurchasesTests
{
    /// <summary>
    /// Everything one test needs, torn down together by Dispose. Shown is the list handed back by
    /// StartTests.OpenShell. Open clears it before each navigation so that exactly one new page can
    /// be expected. Current reads its newest entry for pages reached from inside another page.
    /// Folder is the scratch folder the launch used; it is deleted last.
    /// </summary>
    private sealed record Shop(string Folder, LaunchResult Launch, ApplicationHost Host, ShellViewModel Shell, List<Control> Shown, Window Window) : IDisposable
    {
        /// <summary>
        /// Opens a destination through the shell and returns its top control typed as T. A wrong
        /// type fails the IsType assertion rather than returning null.
        /// </summary>
        public T Open<T>(NavigationDestination destination) where T : Control
        {
            // Clearing first lets the Single assertion below prove that this one NavigateTo
            // produced exactly one page, not one left over from an earlier step.
            Shown.Clear();
            // A refused navigation fails here, with the destination's name as the assertion
            // message so the failing menu entry is visible.
            Assert.True(Shell.NavigateTo(destination), destination.ToString());
            Window.Content = Assert.Single(Shown);
            // The page is put in the window and laid out before it is returned, so its templated
            // children exist for the GetVisualDescendants lookups the tests make.
            Window.UpdateLayout();
            return Assert.IsType<T>(Shown[0]);
        }

        /// <summary>
        /// For pages reached by a link or button inside another page rather than through Open. The
        /// newest entry in Shown is the page the last navigation produced. Shown is not cleared
        /// here, so earlier pages stay in the list and Shown[^1] keeps pointing at the latest.
        /// </summary>
        public T Current<T>() where T : Control
        {
            Window.Content = Shown[^1];
            Window.UpdateLayout();
            return Assert.IsType<T>(Shown[^1]);
        }

        /// <summary>
        /// Stock on hand in the product's base unit, as a decimal. Find must return a stocked
        /// product, or the null-forgiving Value throws. For a product sold by the kilogram over a
        /// gram base, this yields grams, which is why the fifty-kilogram test expects 50,000.
        /// </summary>
        public decimal OnHand(Guid product) => Host.StockOnHand.Read(product, Host.StockedProducts.Find(product)!.Value.BaseUnit).Quantity.ToDecimal();

        /// <summary>
        /// Joins the text of every toast now in the shell with '|'. Tests use it both as an
        /// assertion target and as the failure message of waits, so a failing wait shows what the
        /// app said.
        /// </summary>
        public string Said() => string.Join("|", Shell.Toasts.Entries.Select(toast => toast.Text));

        /// <summary>
        /// Saves a supplier through procurement administration as the signed-in user. Only a name,
        /// a phone number and payment terms in days are given; the other fields are left null,
        /// empty or zero. The save must come back Executed, and the new supplier's uid is returned
        /// for later purchases.
        /// </summary>
        public async Task<Guid> AddSupplierAsync(string name, int termsDays = 0)
        {
            var saved = await Host.Procurement.Administration.Save.InvokeAsync(Host.Permissions.BeginActionAs(),
                new SaveSupplier(Guid.Empty, string.Empty, name, null, null, null, "03001234567", null, null, null, null, null, termsDays, 0, null));
            Assert.Equal(GuardVerdict.Executed, saved.Verdict);
            return saved.Result.SupplierUid;
        }

        /// <summary>
        /// Creates a product counted in pieces, priced 100 in the base currency, with the given
        /// barcode. The verdict is not checked; callers only need the returned uid.
        /// </summary>
        public async Task<Guid> AddProductAsync(string name, string barcode)
        {
            var created = await Host.Catalog.Create.InvokeAsync(Host.Permissions.BeginActionAs(),
                new NewProduct { Name = name, Price = Money.FromDecimal(100m, Host.BaseCurrency), UnitCode = "piece", Barcode = barcode });
            return created.Result.ProductUid;
        }

        /// <summary>
        /// Like AddProductAsync, but with no barcode, a price of 6,500 and one code captured per
        /// unit. The serial-number tests rely on this product for their device panels and unit
        /// ticks.
        /// </summary>
        public async Task<Guid> AddSerialProductAsync(string name)
        {
            var created = await Host.Catalog.Create.InvokeAsync(Host.Permissions.BeginActionAs(), new NewProduct
            {
                Name = name, Price = Money.FromDecimal(6500m, Host.BaseCurrency), UnitCode = "piece",
                SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode,
            });
            return created.Result.ProductUid;
        }

        /// <summary>Ten of <paramref name="product"/> at 425 bought from <paramref name="supplier"/> on credit.</summary>
        public async Task BuyOnCreditAsync(Guid supplier, Guid product)
        {
            // Shorthand for base-currency amounts. The single line is ten units in the product's
            // base unit at 425, so the bill totals 4,250. The further zero amounts and nulls go
            // with it unfilled. The bill number KOM-4410 is the one the duplicate-number tests
            // later repeat in lower case.
            var money = (decimal amount) => Money.FromDecimal(amount, Host.BaseCurrency);
            var bought = await Host.Procurement.Record.InvokeAsync(Host.Permissions.BeginActionAs(), new RecordPurchase(
                supplier, Host.Locations.ListOf(Host.BranchUid).First().Uid, "KOM-4410", string.Empty,
                [new TalroVia.Domain.Procurement.PurchaseLine(product, TalroVia.Core.Quantities.Quantity.FromDecimal(10m, Host.StockedProducts.Find(product)!.Value.BaseUnit), money(425m), money(0m))],
                money(0m), money(0m), null, null, string.Empty));
            // The purchase must be executed and applied as a first record, not a replay. An empty
            // DuplicateOfDocumentNumber shows that no earlier bill carried this number.
            Assert.Equal(GuardVerdict.Executed, bought.Verdict);
            Assert.True(bought.Result.Applied);
            Assert.Equal(string.Empty, bought.Result.DuplicateOfDocumentNumber);
            Assert.False(bought.Result.Replayed);
        }

        public void Dispose()
        {
            // Teardown runs in reverse of setup. The window closes, and queued dispatcher jobs run
            // before the host is disposed, then the launch. The folder is deleted recursively at
            // the end.
            Window.Close();
            Dispatcher.UIThread.RunJobs();
            Host.Dispose();
            Launch.Dispose();
            Directory.Delete(Folder, recursive: true);
        }
    }

    private static async Task<Shop> OpenShopAsync()
    {
        // Launches a host on a fresh folder through the shared start-up helpers. The Avalonia
        // picture renderer is assigned before Prepare runs, then the first-run shop is seeded.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.PictureRenderer = new TalroVia.Presentation.Catalog.AvaloniaPictureRenderer();
        host.Prepare();
        // The shop the first run sets up, with its administrator signed in.
        await StartTests.SeedShopAsync(host);
        // OpenShell returns the Shown list along with the shell and window; the Shop keeps that
        // same list, so Open and Current see what this shell navigates to.
        var (shown, shell, window) = StartTests.OpenShell(host);
        return new Shop(folder, launch, host, shell, shown, window);
    }

    /// <summary>The shop started again after its first run, so its till is known from the start.</summary>
    private static async Task<Shop> StartedAgainAsync()
    {
        // First run: launch, prepare and seed, then dispose the host and launch while keeping the
        // folder, so the second run starts on the data the first run left.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        host.Dispose();
        launch.Dispose();
        (_, launch, host) = await StartTests.LaunchAsync(folder);
        host.Prepare();
        // This run does not go through SeedShopAsync, so the owner is authenticated by password
        // and the returned uid is signed in with Permissions. Value throws if the password is
        // refused and no uid comes back.
        var signedIn = await host.Authentication.AuthenticateWithPasswordAsync("owner", "correct-horse-9".AsMemory());
        host.Permissions.SignIn(signedIn.UserUid!.Value);
        var (shown, shell, window) = StartTests.OpenShell(host);
        return new Shop(folder, launch, host, shell, shown, window);
    }

    /// <summary>A shop that owes Karachi Oil Mills 4,250 for oil bought on credit.</summary>
    private static async Task<Shop> OwingShopAsync()
    {
        // Every test built on this starts with one supplier, one product and one 4,250 credit bill
        // between them. The supplier and product are created inline, as arguments to
        // BuyOnCreditAsync.
        Shop shop = await OpenShopAsync();
        await shop.BuyOnCreditAsync(await shop.AddSupplierAsync("Karachi Oil Mills"), await shop.AddProductAsync("Cooking Oil 1L", "8964000123464"));
        return shop;
    }

    /// <summary>
    /// AvaloniaFact runs the test on the headless Avalonia UI thread, so view models and controls
    /// can be read and set directly from test code.
    /// </summary>
    [AvaloniaFact]
    public async Task The_suppliers_entry_of_the_purchases_menu_opens_the_suppliers_page()
    {
        using Shop shop = await OpenShopAsync();
        await shop.AddSupplierAsync("Karachi Traders");

        // Passing shows that the suppliers menu destination maps to the suppliers view, and that
        // this view carries the suppliers page model as its DataContext.
        var page = shop.Open<SuppliersPageView>(NavigationDestination.PurchasesSuppliers);
        Assert.IsType<SuppliersPageViewModel>(page.DataContext);
    }

    [AvaloniaFact]
    public async Task The_supplier_editor_shows_its_fields_and_saves_a_new_supplier()
    {
        using Shop shop = await OpenShopAsync();
        var page = shop.Open<SuppliersPageView>(NavigationDestination.PurchasesSuppliers);
        var model = Assert.IsType<SuppliersPageViewModel>(page.DataContext);
        // BeginNew opens the editor for a new supplier. The layout pass afterwards brings the
        // editor panel's controls into the visual tree before they are searched.
        model.Editor.BeginNew();
        shop.Window.UpdateLayout();

        var panel = page.GetVisualDescendants().OfType<SupplierEditorPanel>().Single();
        // The name box is found by its Name. Assert.Same requires it to be bound to the editor's
        // NameField object itself, so text typed in the box reaches the field the editor saves.
        var name = panel.GetVisualDescendants().OfType<ValidatedTextBox>().Single(box => box.Name == "NameBox");
        Assert.Same(model.Editor.NameField, name.Field);
        // The save caption drawn in the panel must be the text the editor's Words table holds
        // under the "save" key.
        Assert.Contains(panel.GetVisualDescendants().OfType<TextBlock>(), block => block.Text == model.Editor.Words["save"]);
        model.Editor.NameField.Text = "Lahore Wholesale";
        // The NTN box takes the NTN its hint gives as an example, and the note is kept as typed.
        model.Editor.NtnField.Text = "1234567-8";
        model.Editor.NoteField.Text = "Milk and ghee";
        // SaveAsync reports success as true, and the confirmation toast names the supplier.
        Assert.True(await model.Editor.SaveAsync());
        Assert.Contains("Lahore Wholesale", shop.Said());
        var saved = shop.Host.Suppliers.List(SupplierQuery.Active(10)).Single();
        // The stored NTN drops the hyphen: typed as 1234567-8, it is saved as 12345678. The note
        // is kept exactly as typed.
        Assert.Equal(("12345678", "Milk and ghee"), (saved.Ntn, saved.Note));
    }

    [AvaloniaFact]
    public async Task A_bill_row_on_an_open_supplier_s_tab_opens_that_bill()
    {
        using Shop shop = await OwingShopAsync();
        var page = shop.Open<SuppliersPageView>(NavigationDestination.PurchasesSuppliers);
        var model = Assert.IsType<SuppliersPageViewModel>(page.DataContext);
        // The only active supplier is opened into a tab by uid. Its table loads asynchronously, so
        // the wait is for its single row, the one 4,250 bill.
        await model.OpenSupplierAsync(shop.Host.Suppliers.List(SupplierQuery.Active(10)).Single().Uid);
        await StartTests.Until(() => model.Tabs.FirstOrDefault()?.Table?.Items.Count == 1);
        shop.Window.UpdateLayout();
        // The one button whose DataContext is a SupplierTableRow belongs to the bill row. Raising
        // ClickEvent on it runs its click handler the way a click would.
        page.GetVisualDescendants().OfType<Button>().Single(button => button.DataContext is SupplierTableRow)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The click navigates, so the new page is read through Current. IsBill turning true means
        // the bills page opened on that single bill.
        var bills = Assert.IsType<PurchaseBillsPageViewModel>(shop.Current<PurchaseBillsPageView>().DataContext);
        await StartTests.Until(() => bills.IsBill);
    }

    [AvaloniaFact]
    public async Task A_purchase_on_credit_is_a_fresh_bill_and_is_owed_on_the_payments_page()
    {
        using Shop shop = await OwingShopAsync();

        var page = shop.Open<SupplierPaymentsPageView>(NavigationDestination.PurchasesPayments);
        var payments = Assert.IsType<SupplierPaymentsPageViewModel>(page.DataContext);
        // Tiles fill in after loading. The "owe" tile must show 4,250, which is ten at 425.
        await StartTests.Until(() => payments.HasTiles);
        Assert.Contains("4,250", payments.Tiles.Single(tile => tile.Key == "owe").Text);
        // The unpaid bill is aged with what is owed to suppliers.
        var ageing = await shop.Host.Procurement.Ageing.InvokeAsync(shop.Host.Permissions.BeginActionAs(), AgeingQuery.AsOf(shop.Host.Clock.Effective, 50));
        Assert.Equal(4250m, ageing.Result.Total.ToDecimal());

        // The supplier's statement, chosen as its subject, lists the bill.
        var family = (ReportFamilyPageViewModel)shop.Open<ReportFamilyPageView>(NavigationDestination.ReportsSuppliers).DataContext!;
        // The supplier report family selects its report by id string, and Current becomes that
        // report's page model.
        family.Select("rpt-sup-004");
        var statement = Assert.IsType<ReportPageViewModel>(family.Current);
        // The statement waits in a blocked state until a subject is chosen; the test waits for
        // that state before it fills the filter.
        await StartTests.Until(() => statement.IsBlocked);
        // The subject filter is found by key across all filter groups. It is given the supplier's
        // uid in "D" format, with the supplier's name as the shown title. Apply then runs the
        // report.
        statement.FiltersPanel.Groups.SelectMany(group => group.Filters).Single(spec => spec.Key == "subject")
            .Choose(new ReportFilterOption(shop.Host.Suppliers.List(SupplierQuery.Active(10)).Single().Uid.ToString("D"), "Karachi Oil Mills"));
        statement.FiltersPanel.Apply();
        await StartTests.Until(() => statement.IsReady);
        // Some cell of some row must carry the 4,250 amount.
        Assert.Contains(statement.Rows, row => row.Cells.Any(cell => cell.Contains("4,250")));
    }

    [AvaloniaFact]
    public async Task A_quick_purchase_left_unpaid_to_a_supplier_already_owed_adds_its_bill_to_the_balance_after()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Karachi Oil Mills");
        Guid oil = await shop.AddProductAsync("Cooking Oil 1L", "8964000123464");
        await shop.BuyOnCreditAsync(supplier, oil);
        // The page model is taken from the opened view and loaded explicitly before a supplier is
        // chosen.
        var quick = Assert.IsType<QuickPurchasePageViewModel>(shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick).DataContext);
        await quick.LoadAsync();
        // The static Equals compares the option's key with the supplier Guid by value, even if the
        // key is held as an object.
        quick.SelectedSupplier = quick.SupplierOptions.Single(option => Equals(option.Key, supplier));
        // ChooseScanAsync adds the product as a line, as a scan would; Assert.Single below also
        // proves it made exactly one line.
        await quick.ChooseScanAsync(oil);
        Assert.Single(quick.Lines).Quantity.Text = "10";
        quick.Lines[0].Cost.Text = "445";
        // Ten at 445 with nothing paid. The balance sentence recomputes asynchronously from these
        // fields, hence the wait rather than a direct check.
        quick.PaidText = "0";
        // Owed 4,250 now; the 4,450 left unpaid makes 8,700.
        await StartTests.Until(() => quick.BalanceSentence.Contains("8,700"), () => quick.BalanceSentence);
        // The sentence also names what was owed before this purchase, not only the balance after.
        Assert.Contains("4,250", quick.BalanceSentence);
    }

    [AvaloniaFact]
    public async Task Money_owed_pays_a_supplier_the_amount_typed_in_its_pay_panel()
    {
        using Shop shop = await OwingShopAsync();
        var view = shop.Open<OwedPageView>(NavigationDestination.MoneyOwed);
        var owed = Assert.IsType<OwedPageViewModel>(view.DataContext);
        await owed.LoadAsync();
        // SuppliersKey selects the suppliers tab; PayToAsync on its one row opens the pay panel
        // for that supplier.
        owed.SelectedTab = owed.Tabs.Single(tab => tab.Key == OwedPageViewModel.SuppliersKey);
        await owed.PayToAsync(Assert.Single(owed.SupplierRows));
        shop.Window.UpdateLayout();

        var panel = view.GetVisualDescendants().OfType<OwedPayPanel>().Single();
        // Typing in the panel's only AffixBox must reach the Pay model's AmountText through its
        // binding, which the next assertion checks.
        panel.GetVisualDescendants().OfType<AffixBox>().Single().Text = "400";
        Assert.Equal("400", owed.Pay.AmountText);
        // The preview shows what would remain: 4,250 owed less 400 paid is 3,850.
        Assert.Contains("3,850", owed.Pay.Preview);
        // The first visible text in the account picker must begin with the selected account's
        // name, so the picker shows the same account the model chose.
        Assert.StartsWith(owed.Pay.SelectedAccount!.Name, panel.GetVisualDescendants().OfType<AccountPicker>().Single().GetVisualDescendants().OfType<TextBlock>().First(text => text.IsEffectivelyVisible).Text);
    }

    [AvaloniaFact]
    public async Task Money_owed_paying_from_the_till_while_it_is_closed_says_to_open_the_till()
    {
        using Shop shop = await OwingShopAsync();
        var owed = Assert.IsType<OwedPageViewModel>(shop.Open<OwedPageView>(NavigationDestination.MoneyOwed).DataContext);
        await owed.LoadAsync();
        owed.SelectedTab = owed.Tabs.Single(tab => tab.Key == OwedPageViewModel.SuppliersKey);
        await owed.PayToAsync(Assert.Single(owed.SupplierRows));
        owed.Pay.AmountText = "400";
        // PayAsync is started but not awaited yet, so the test can answer the funds guidance
        // prompt that opens while it runs.
        Task<bool> paying = owed.Pay.PayAsync();
        await StartTests.Until(() => shop.Host.FundsGuidance.IsOpen);
        // PayAnyway is picked and Continue pressed, yet the payment still fails. The till in this
        // freshly seeded shop was never opened, and the refusal says so in words.
        shop.Host.FundsGuidance.Select(shop.Host.FundsGuidance.Choices.Single(choice => choice.Answer == FundsAnswer.PayAnyway));
        shop.Host.FundsGuidance.Continue();
        Assert.False(await paying);
        Assert.Equal("Open the till first.", owed.Pay.Refusal);
    }

    [AvaloniaFact]
    public async Task Units_bought_on_add_units_and_paid_from_the_drawer_while_the_till_is_closed_say_the_till_must_be_open_and_on_credit_keep_their_condition()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Zong Traders");
        Guid nokia = await shop.AddSerialProductAsync("Nokia 105");
        var page = Assert.IsType<SerialNumbersPageViewModel>(shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices).DataContext);
        // BeginAdd starts adding units of the serial product. The wait is for its single group and
        // for the buying section to have its payment methods.
        page.BeginAdd(nokia);
        await StartTests.Until(() => page.Add.AllGroups.Count == 1 && page.Add.Buying!.HasMethods);
        // The first reason marked as bought turns the units into a purchase, which needs a seller
        // and a payment.
        page.Add.SelectedReason = page.Add.Reasons.First(reason => reason.IsBought);
        await page.Add.Buying!.ChooseSellerAsync(supplier);
        var group = page.Add.AllGroups[0];
        group.ScanField.Text = "NK105SN0072";
        // PromoteScan turns the typed serial into a unit row and returns it; a non-null result
        // means the code was taken.
        Assert.NotNull(group.PromoteScan());
        group.CostField.Text = "5200";
        // The cost is 5,200 a unit, paid with the first cash method. The till is closed in this
        // shop, so PostAsync is refused and PaidMessage explains why.
        page.Add.Buying.SelectedOption = page.Add.Buying.PayOptions.First(option => option.Method.IsCash);
        await page.Add.PostAsync();
        Assert.Contains("the till must be open", page.Add.Buying.PaidMessage);
        // Bought on credit instead, the new sealed unit is stored with the condition picked for its group.
        page.Add.Buying.PaidText = "0";
        // A posted result with a non-empty document number counts as success. The failure message
        // joins the refusal and the paid message.
        Assert.True(await page.Add.PostAsync() is { DocumentNumber.Length: > 0 }, page.Add.Refusal + "|" + page.Add.Buying.PaidMessage);
        // FindByCodes returns the units keyed by code; the unit's stored condition must be new and
        // sealed.
        Assert.Equal(TalroVia.Domain.Inventory.DeviceCondition.NewSealed, shop.Host.SerialRecords.FindByCodes(["NK105SN0072"])["NK105SN0072"].Condition);
    }

    [AvaloniaFact]
    public async Task A_lot_tracked_product_is_received_into_the_lot_typed_on_its_line_and_billed_due_by_the_bill_date()
    {
        using Shop shop = await OpenShopAsync();
        // Thirty days of terms, used below to check the bill's due date.
        Guid supplier = await shop.AddSupplierAsync("Dairy Lands", termsDays: 30);
        // Batch and expiry tracking both on, so the receipt line carries lot and expiry boxes.
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Olpers Yogurt 500g", Price = Money.FromDecimal(220m, shop.Host.BaseCurrency), UnitCode = "piece", BatchTracked = true, ExpiryTracked = true,
        });
        Guid yogurt = created.Result.ProductUid;
        var receipts = Assert.IsType<GoodsReceivedPageViewModel>(shop.Open<GoodsReceivedPageView>(NavigationDestination.PurchasesReceipts).DataContext);
        // BeginNewAsync returns the editor for a new receipt from this supplier.
        var editor = await receipts.BeginNewAsync(supplier);
        await editor.AddProductAsync(yogurt);
        var line = Assert.Single(editor.Lines);
        shop.Window.UpdateLayout();

        // The line's lot and expiry boxes stand in the grid.
        var grid = shop.Window.GetVisualDescendants().OfType<ProductLineGrid>().Single();
        // The boxes are found by the line-lot and line-expiry style classes the line grid puts on
        // them, and must both be visible.
        var lot = grid.GetVisualDescendants().OfType<TextBox>().Single(box => box.Classes.Contains("line-lot"));
        Assert.True(lot.IsEffectivelyVisible);
        Assert.True(grid.GetVisualDescendants().OfType<DatePickerBox>().Single(box => box.Classes.Contains("line-expiry")).IsEffectivelyVisible);
        // The lot goes in through the drawn box, which must update the line. Expiry, quantity 24
        // and cost 180 are set on the model.
        lot.Text = "LOT-A1";
        line.ExpiryDate = new DateOnly(2027, 6, 30);
        line.Quantity.Text = "24";
        line.Cost.Text = "180";
        await editor.SaveAsync();
        // Saving may raise the cost question. The loop answers it for as long as the editor
        // reports it open, so the save can go through.
        while (receipts.Editor is { IsCostDialogOpen: true } asked)
            await asked.AnswerCostAsync();
        // Waits for the page to show the saved document. The failure text joins the toasts with
        // any refusal from the editor.
        await StartTests.Until(() => receipts.IsDocument, () => "received: " + shop.Said() + "|" + receipts.Editor?.Refusal);
        // The batch is found by product and lot number and must carry the expiry that was typed.
        Assert.Equal(new DateOnly(2027, 6, 30), shop.Host.BatchRecords.FindByNumber(yogurt, "LOT-A1")?.ExpiresOn);

        // Its bill, dated five days back, falls due 30 days from that date.
        Assert.True(receipts.EnterBill());
        var bills = Assert.IsType<PurchaseBillsPageViewModel>(shop.Current<PurchaseBillsPageView>().DataContext);
        await StartTests.Until(() => bills.IsEnter && bills.EnterLines.Count == 1, () => "enter: " + shop.Said());
        bills.BillDate = bills.BillDate.AddDays(-5);
        // The due text must contain the day of the month 30 days after the bill date; a bill dated
        // 10 March, for example, falls due on 9 April, so "9".
        await StartTests.Until(() => bills.DueOn.Contains(bills.BillDate.AddDays(30).Day.ToString()), () => bills.DueOn);
        Assert.True(await bills.SaveAsync(), bills.EnterRefusal);
        // The saved bill offers to edit its products in bulk, in words.
        Assert.NotEmpty(bills.BulkEdit.Label);
        await bills.BackToListAsync();
        await StartTests.Until(() => bills.Rows.Count == 1, () => "bills: " + shop.Said());
        // Dated five days back with thirty days of terms, the bill has 25 days left, which the
        // list's Due column must show.
        Assert.Contains("25", bills.Rows[0].Due);
        // Editing it in bulk opens the sheet on the bill's product.
        await bills.OpenAsync(bills.Rows[0]);
        // EditInBulk opens the bulk edit page, read through Current. Its active row must be the
        // bill's one product.
        Assert.True(bills.EditInBulk());
        var bulk = Assert.IsType<TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditPageViewModel>(
            shop.Current<TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditPageView>().DataContext);
        await StartTests.Until(() => bulk.Grid.ActiveRowTitle == "Olpers Yogurt 500g", () => "bulk: " + bulk.Grid.FooterRows);
    }

    [AvaloniaFact]
    public async Task The_cost_question_button_says_the_picked_answer_and_keeping_keeps_the_usual_cost()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Karachi Oil Mills");
        // The usual cost is 440 and the typed cost is 450, so saving the receipt raises the cost
        // question.
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Cooking Oil 1L", Price = Money.FromDecimal(520m, shop.Host.BaseCurrency), UnitCode = "piece", CostPrice = Money.FromDecimal(440m, shop.Host.BaseCurrency),
        });
        var receipts = Assert.IsType<GoodsReceivedPageViewModel>(shop.Open<GoodsReceivedPageView>(NavigationDestination.PurchasesReceipts).DataContext);
        var editor = await receipts.BeginNewAsync(supplier);
        await editor.AddProductAsync(created.Result.ProductUid);
        editor.Lines[0].Quantity.Text = "5";
        editor.Lines[0].Cost.Text = "450";
        await editor.SaveAsync();
        Assert.True(editor.IsCostDialogOpen);
        // Runs the dispatcher and lays out, then returns the primary button of the one visible
        // FormPanel. It is looked up again each time because its caption follows the selected
        // choice.
        Button Answer()
        {
            Dispatcher.UIThread.RunJobs();
            shop.Window.UpdateLayout();
            return shop.Window.GetVisualDescendants().OfType<FormPanel>().Single(panel => panel.IsEffectivelyVisible)
                .GetVisualDescendants().OfType<Button>().Single(button => button.Classes.Contains("primary"));
        }
        // The primary button says the picked answer: "Yes, update it" by default, and "No, keep
        // it" once the "no" choice is selected.
        Assert.Equal("Yes, update it", Answer().Content);
        editor.SelectedCostChoice = editor.CostChoices.Single(choice => choice.Key == "no");
        Assert.Equal("No, keep it", Answer().Content);
        // Clicking it saves the receipt. The product's cost stays 440 rather than the 450 typed.
        Answer().RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await StartTests.Until(() => receipts.IsDocument, () => "received: " + shop.Said());
        Assert.Equal(440m, shop.Host.Products.Find(created.Result.ProductUid)!.CostPrice!.Value.ToDecimal());
    }

    [AvaloniaFact]
    public async Task An_order_with_no_lines_is_refused_and_one_for_two_products_is_saved()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Lahore Foods");
        Guid rice = await shop.AddProductAsync("Basmati Rice 5kg", "8964000123457");
        Guid oil = await shop.AddProductAsync("Cooking Oil 1L", "8964000123464");

        var page = shop.Open<PurchaseOrdersPageView>(NavigationDestination.PurchasesOrders);
        var model = Assert.IsType<PurchaseOrdersPageViewModel>(page.DataContext);
        // Waits for the supplier filters to hold more than one entry before an order is started.
        await StartTests.Until(() => model.SupplierFilters.Count > 1);

        // BeginNew with a supplier opens the editor; its supplier is filled in asynchronously,
        // hence the wait.
        model.BeginNew(supplier);
        PurchaseOrderEditorViewModel editor = Assert.IsType<PurchaseOrderEditorViewModel>(model.Editor);
        await StartTests.Until(() => editor.SelectedSupplier is not null);
        // SaveDraftAsync returns null when refused; the reason reaches the shell as a toast.
        Assert.Null(await editor.SaveDraftAsync());
        await StartTests.Until(() => shop.Shell.Toasts.Entries.Any(toast => toast.Text == "Add at least one product to the order before saving it."));

        // Each AddFoundAsync adds one line, so the two products make two lines.
        await editor.AddFoundAsync(new PurchaseFoundProduct(rice, "Basmati Rice 5kg", string.Empty));
        await editor.AddFoundAsync(new PurchaseFoundProduct(oil, "Cooking Oil 1L", string.Empty));
        Assert.Equal(2, editor.Lines.Count);
        // Running jobs and laying out lets the line grid's template draw a row for each line.
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();
        // The line grid's template draws each line with its quantity box.
        Assert.Equal(2, page.GetVisualDescendants().OfType<TextBox>().Count(box => box.Classes.Contains("line-quantity")));
        // Products are found in the entry row's box alone; the grid draws no second scan box.
        Assert.False(page.GetVisualDescendants().OfType<ProductLineGrid>().Single().Scan?.IsEffectivelyVisible ?? false);
        // Lines holds a base line type, so each is cast to the order line model to set a quantity
        // of 12 and a cost of 250.
        foreach (PurchaseOrderLineViewModel line in editor.Lines.Cast<PurchaseOrderLineViewModel>())
        {
            line.Quantity.Text = "12";
            line.Cost.Text = "250";
        }

        var saved = await editor.SaveDraftAsync();
        // A non-null result is the saved order. On failure, the message collects the toasts, the
        // order-date message and each line's problem.
        Assert.True(saved is not null, string.Join("|", shop.Shell.Toasts.Entries.Select(t => t.Text)) + "|" + editor.OrderDateMessage + "|" + string.Join("|", editor.Lines.Cast<PurchaseOrderLineViewModel>().Select(l => l.Problem)));
        await model.BackToListAsync();
        // Back on the list, the saved draft must be its only row.
        await StartTests.Until(() => model.Rows.Count == 1, () => model.ListRefusal);
    }

    [AvaloniaFact]
    public async Task An_order_is_approved_printed_received_by_scan_billed_and_partly_returned()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Lahore Foods");
        Guid rice = await shop.AddProductAsync("Basmati Rice 5kg", "8964000123457");
        Guid oil = await shop.AddProductAsync("Cooking Oil 1L", "8964000123464");
        // A manager who may approve, and orders above 1,000 waiting for approval, as Staff and Setup → Policies set them.
        var manager = await shop.Host.UserAdministration.CreateUserAsync(shop.Host.Permissions.BeginActionAs(),
            new NewUser { Username = "bilal", DisplayName = "Bilal", IsAdministrator = true }, "manager-pass-7".AsMemory());
        Assert.Equal(UserAdministrationVerdict.Accepted, manager.Verdict);
        shop.Host.UserRoles.Assign(manager.UserUid!.Value, ShippedRoles.AdministratorUid);
        // The threshold is stored as the Money's ScaledUnits for 1,000, so the setting holds a
        // scaled number, not the decimal amount.
        var threshold = await shop.Host.SettingsAdministration.General.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
            TalroVia.Application.Settings.SettingsCatalog.PurchaseOrderApprovalThresholdScaledUnits.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            TalroVia.Application.Settings.SettingValue.FromNumber(Money.FromDecimal(1000m, shop.Host.BaseCurrency).ScaledUnits), ConsequenceAccepted: true));
        Assert.Equal(GuardVerdict.Executed, threshold.Verdict);

        var ordersPage = shop.Open<PurchaseOrdersPageView>(NavigationDestination.PurchasesOrders);
        var orders = Assert.IsType<PurchaseOrdersPageViewModel>(ordersPage.DataContext);
        await StartTests.Until(() => orders.SupplierFilters.Count > 1);
        orders.BeginNew(supplier);
        PurchaseOrderEditorViewModel editor = Assert.IsType<PurchaseOrderEditorViewModel>(orders.Editor);
        await StartTests.Until(() => editor.SelectedSupplier is not null);
        await editor.AddFoundAsync(new PurchaseFoundProduct(rice, "Basmati Rice 5kg", string.Empty));
        await editor.AddFoundAsync(new PurchaseFoundProduct(oil, "Cooking Oil 1L", string.Empty));
        foreach (PurchaseOrderLineViewModel line in editor.Lines.Cast<PurchaseOrderLineViewModel>())
        {
            line.Quantity.Text = "10";
            line.Cost.Text = "200";
        }
        // Two lines of ten at 200 make 4,000, above the 1,000 threshold, so the editor says
        // approval is needed.
        Assert.True(editor.NeedsApproval);
        // SendAsync is started but not awaited, so the approval prompt it raises can be answered
        // first.
        Task<bool> sending = editor.SendAsync();
        // The approver answers on the order page's own prompt.
        await StartTests.Until(() => orders.Approvals.Gate.IsOpen || sending.IsCompleted, () => "approval: " + shop.Said());
        ApprovalPromptViewModel prompt = Assert.IsType<ApprovalPromptViewModel>(orders.Approvals.Gate.Prompt);
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();
        // The prompt draws what is asked and its buttons' words.
        var words = ordersPage.GetVisualDescendants().OfType<ApprovalPromptView>().Single().GetVisualDescendants().OfType<TextBlock>()
            .Where(text => text.IsEffectivelyVisible).Select(text => text.Text).ToList();
        Assert.Contains(words, text => text!.StartsWith("Send purchase order PO-", StringComparison.Ordinal));
        Assert.Contains("Continue", words);
        // The prompt runs in steps: Continue, then pick the only listed user, type the password,
        // and Approve.
        prompt.Continue();
        prompt.SelectedUser = Assert.Single(prompt.Users);
        prompt.Password = "manager-pass-7";
        prompt.Approve();
        await StartTests.Until(() => sending.IsCompleted, () => "send: " + shop.Said());
        Assert.True(await sending, shop.Said());
        // Once approved, the send succeeds, the gate closes, and the order can be received.
        Assert.False(orders.Approvals.Gate.IsOpen);
        await StartTests.Until(() => orders.CanReceive, () => "sent: " + shop.Said());

        // Printed to PDF, in the purchases folder.
        await orders.PrintFromOrderAsync();
        var printed = System.Text.RegularExpressions.Regex.Match(shop.Said(), @"Saved (\S+\.pdf) in (.+?), and");
        Assert.True(File.Exists(Path.Combine(printed.Groups[2].Value, printed.Groups[1].Value)), shop.Said());
        byte[] paper = File.ReadAllBytes(Path.Combine(printed.Groups[2].Value, printed.Groups[1].Value));
        // Takes the bytes between the first "stream\n" (7 bytes, hence the +7) and the next
        // "\nendstream", which is the first content stream. PDF Flate streams carry a zlib header,
        // so ZLibStream inflates them. Latin1 maps each byte to one character, so the page-number
        // text can be searched.
        int start = paper.AsSpan().IndexOf("stream\n"u8) + 7, end = start + paper.AsSpan(start).IndexOf("\nendstream"u8);
        using (var content = new System.IO.Compression.ZLibStream(new MemoryStream(paper[start..end]), System.IO.Compression.CompressionMode.Decompress))
            Assert.Contains("(Page 1 of 1)", new StreamReader(content, System.Text.Encoding.Latin1).ReadToEnd());

        // Received against the order, the rice counted by its barcode.
        Assert.True(orders.ReceiveTheRest());
        var receipts = Assert.IsType<GoodsReceivedPageViewModel>(shop.Current<GoodsReceivedPageView>().DataContext);
        await StartTests.Until(() => receipts.Editor is { } receiving && receiving.Lines.Count == 2, () => "receipt: " + shop.Said());
        // Scanning the rice barcode adds one more rice on top of the filled-in lines, so the ten
        // ordered become eleven on hand.
        receipts.Editor.ScanText = "8964000123457";
        await receipts.Editor.SubmitScanAsync();
        await receipts.Editor.SaveAsync();
        while (receipts.Editor is { IsCostDialogOpen: true } asked)
            await asked.AnswerCostAsync();
        await StartTests.Until(() => receipts.IsDocument, () => "received: " + shop.Said() + "|" + receipts.Editor?.Refusal);
        Assert.Equal(11m, shop.OnHand(rice));

        // The bill raised from the receipt, and its supplier opened from it.
        Assert.True(receipts.EnterBill());
        var bills = Assert.IsType<PurchaseBillsPageViewModel>(shop.Current<PurchaseBillsPageView>().DataContext);
        await StartTests.Until(() => bills.IsEnter && bills.EnterLines.Count == 2, () => "enter: " + shop.Said());
        // The supplier's own bill number is typed before saving the bill raised from the receipt.
        bills.TheirNumber = "LF-7781";
        Assert.True(await bills.SaveAsync(), bills.EnterRefusal);
        // OpenSupplier navigates to the suppliers page on this supplier, whose name must then be
        // drawn visibly.
        bills.OpenSupplier();
        var suppliers = Assert.IsType<SuppliersPageViewModel>(shop.Current<SuppliersPageView>().DataContext);
        await StartTests.Until(() => suppliers.CurrentSupplierUid == supplier, () => "supplier: " + shop.Said());
        shop.Window.UpdateLayout();
        Assert.Contains(shop.Window.GetVisualDescendants().OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == "Lahore Foods");

        // Two bags of rice go back to the supplier.
        Assert.True(shop.Host.ComposeShell().NavigateTo(NavigationDestination.PurchasesBills));
        bills = Assert.IsType<PurchaseBillsPageViewModel>(shop.Current<PurchaseBillsPageView>().DataContext);
        await StartTests.Until(() => bills.Rows.Count == 1, () => "bills: " + shop.Said());
        await bills.OpenAsync(bills.Rows[0]);
        // StartReturn moves from the open bill to the returns editor, filled with the bill's two
        // lines.
        bills.StartReturn();
        var returns = Assert.IsType<PurchaseReturnsPageViewModel>(shop.Current<PurchaseReturnsPageView>().DataContext);
        await StartTests.Until(() => returns.IsEditor && returns.Lines.Count == 2, () => "return: " + shop.Said());
        returns.SelectedReason = returns.ReasonChoices[0];
        // Two of the eleven rice go back, and nine stay on hand.
        returns.Lines.First(line => line.ProductName == "Basmati Rice 5kg").Quantity.Text = "2";
        await StartTests.Until(() => returns.CanSave, () => "return preview: " + returns.EditorRefusal);
        Assert.True(await returns.SaveAsync(), returns.EditorRefusal + returns.ReasonMessage);
        Assert.Equal(9m, shop.OnHand(rice));
    }

    [AvaloniaFact]
    public async Task A_phone_goes_back_to_its_supplier_by_the_unit_ticked_on_its_line_and_its_count_is_not_typed()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Mobile Hub");
        Guid phone = await shop.AddSerialProductAsync("Nokia 105");
        // Rs builds base-currency amounts, and Unit builds a device entry holding one
        // serial-number code.
        Money Rs(decimal amount) => Money.FromDecimal(amount, shop.Host.BaseCurrency);
        TalroVia.Domain.Inventory.DeviceUnitEntry Unit(string code) => new([new TalroVia.Domain.Inventory.DeviceCode(code, TalroVia.Domain.Inventory.DeviceCodeKind.SerialNumber)]);
        // Two phones at 5,900 each. Devices holds one list per purchase line, so the inner list
        // carries the two units.
        var bought = await shop.Host.Procurement.Record.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new RecordPurchase(
            supplier, shop.Host.Locations.ListOf(shop.Host.BranchUid).First().Uid, "MH-2207", string.Empty,
            [new TalroVia.Domain.Procurement.PurchaseLine(phone, TalroVia.Core.Quantities.Quantity.FromDecimal(2m, shop.Host.StockedProducts.Find(phone)!.Value.BaseUnit), Rs(5900m), Rs(0m))],
            Rs(0m), Rs(0m), null, null, string.Empty, Devices: [[Unit("NK105SN0041"), Unit("NK105SN0042")]]));
        Assert.True(bought.Result.Applied, bought.Result.Verdict.ToString());

        var view = shop.Open<PurchaseReturnsPageView>(NavigationDestination.PurchasesReturns);
        var returns = Assert.IsType<PurchaseReturnsPageViewModel>(view.DataContext);
        await returns.BeginNewAsync(bought.Result.BillUid);
        await StartTests.Until(() => returns.IsEditor && returns.Lines.Count == 1, () => "return: " + returns.EditorRefusal);
        returns.SelectedReason = returns.ReasonChoices[0];
        shop.Window.UpdateLayout();
        // The quantity box is read-only for a serial product, because the count comes from the
        // ticked units.
        Assert.True(view.GetVisualDescendants().OfType<TextBox>().Single(box => box.Classes.Contains("line-quantity")).IsReadOnly);
        var ticks = view.GetVisualDescendants().OfType<CheckBox>().Where(tick => tick.IsEffectivelyVisible && tick.DataContext is ReturnUnitChoice).ToList();
        // One tick per bought unit, in purchase order, labelled by serial.
        Assert.Equal(["NK105SN0041", "NK105SN0042"], ticks.Select(tick => tick.Content));
        // Ticking the first unit sets the line's quantity to 1. Saving returns it, so the two on
        // hand become one.
        ticks[0].IsChecked = true;
        await StartTests.Until(() => returns.CanSave, () => "return preview: " + returns.EditorRefusal);
        Assert.Equal("1", returns.Lines[0].Quantity.Text);
        Assert.True(await returns.SaveAsync(), returns.EditorRefusal);
        Assert.Equal(1m, shop.OnHand(phone));
    }

    [AvaloniaFact]
    public async Task A_partly_received_order_still_counts_the_money_to_come()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Lahore Foods");
        Guid rice = await shop.AddProductAsync("Basmati Rice 5kg", "8964000123457");
        Guid oil = await shop.AddProductAsync("Cooking Oil 1L", "8964000123464");
        var orders = Assert.IsType<PurchaseOrdersPageViewModel>(shop.Open<PurchaseOrdersPageView>(NavigationDestination.PurchasesOrders).DataContext);
        await StartTests.Until(() => orders.SupplierFilters.Count > 1);
        orders.BeginNew(supplier);
        PurchaseOrderEditorViewModel editor = Assert.IsType<PurchaseOrderEditorViewModel>(orders.Editor);
        await StartTests.Until(() => editor.SelectedSupplier is not null);
        await editor.AddFoundAsync(new PurchaseFoundProduct(rice, "Basmati Rice 5kg", string.Empty));
        await editor.AddFoundAsync(new PurchaseFoundProduct(oil, "Cooking Oil 1L", string.Empty));
        foreach (PurchaseOrderLineViewModel line in editor.Lines.Cast<PurchaseOrderLineViewModel>())
        {
            // Two lines of 20 at 400. This test sets no approval threshold, and SendAsync is
            // awaited directly.
            line.Quantity.Text = "20";
            line.Cost.Text = "400";
        }
        Assert.True(await editor.SendAsync(), shop.Said());
        await StartTests.Until(() => orders.CanReceive, () => "sent: " + shop.Said());

        // Fifteen of the twenty bottles of oil arrive.
        Assert.True(orders.ReceiveTheRest());
        var receipts = Assert.IsType<GoodsReceivedPageViewModel>(shop.Current<GoodsReceivedPageView>().DataContext);
        await StartTests.Until(() => receipts.Editor is { } receiving && receiving.Lines.Count == 2, () => "receipt: " + shop.Said());
        // Only the oil line is changed, to 15; the rice line is left as filled in.
        receipts.Editor.Lines.Single(line => line.ProductName == "Cooking Oil 1L").Quantity.Text = "15";
        await receipts.Editor.SaveAsync();
        while (receipts.Editor is { IsCostDialogOpen: true } asked)
            await asked.AnswerCostAsync();
        await StartTests.Until(() => receipts.IsDocument, () => "received: " + shop.Said() + "|" + receipts.Editor?.Refusal);

        orders = Assert.IsType<PurchaseOrdersPageViewModel>(shop.Open<PurchaseOrdersPageView>(NavigationDestination.PurchasesOrders).DataContext);
        await StartTests.Until(() => orders.Tiles.Count > 0);
        // Still to come are five oil at 400, which is 2,000; the waiting tile's description must
        // include it.
        Assert.Contains("2,000", orders.Tiles.Single(tile => tile.Key == "waiting").Description);
    }

    [AvaloniaFact]
    public async Task Paying_a_supplier_from_the_open_till_counts_its_float_and_offers_the_bank()
    {
        using Shop shop = await StartedAgainAsync();
        await shop.BuyOnCreditAsync(await shop.AddSupplierAsync("Karachi Oil Mills"), await shop.AddProductAsync("Cooking Oil 1L", "8964000123464"));
        var till = Assert.IsType<CashManagementViewModel>(shop.Open<CashManagementView>(NavigationDestination.CashManagement).DataContext);
        // Opening the till with a 10,000 float must be applied before the supplier is paid from
        // it.
        till.FloatAmount = "10000";
        Assert.Equal(RegisterSessionVerdict.Applied, await till.OpenAsync());

        var payments = Assert.IsType<SupplierPaymentsPageViewModel>(shop.Open<SupplierPaymentsPageView>(NavigationDestination.PurchasesPayments).DataContext);
        // The pay panel opens on the only active supplier, and a method other than cash must be on
        // offer.
        await payments.Pay.BeginAsync(shop.Host.Suppliers.List(SupplierQuery.Active(10)).Single().Uid);
        Assert.Contains(payments.Pay.Methods, method => !method.Method.IsCash);
        // The first choice is cash from the till, which holds its float.
        Assert.Contains("10,000", payments.Pay.AccountBalanceLine);
        // 4,000 paid from the till, which holds the 10,000 float.
        payments.Pay.AmountText = "4000";
        Assert.True(await payments.Pay.SubmitAsync(), payments.Pay.Refusal);
    }

    [AvaloniaFact]
    public async Task A_bill_is_voided_for_the_reason_picked_in_the_void_question()
    {
        using Shop shop = await OwingShopAsync();
        var view = shop.Open<PurchaseBillsPageView>(NavigationDestination.PurchasesBills);
        var bills = Assert.IsType<PurchaseBillsPageViewModel>(view.DataContext);
        await StartTests.Until(() => bills.Rows.Count == 1, () => "bills: " + shop.Said());
        await bills.OpenAsync(bills.Rows[0]);
        // BeginVoid opens the void question, drawn as the ConsequenceDialog named VoidPanel.
        bills.BeginVoid();
        shop.Window.UpdateLayout();

        var question = view.GetVisualDescendants().OfType<ConsequenceDialog>().Single(dialog => dialog.Name == "VoidPanel");
        var reasons = question.GetVisualDescendants().OfType<ListBox>().Single();
        // The list's ItemsSource must be the model's VoidReasons itself, so the index picked on
        // screen is the reason voided.
        Assert.Equal(bills.VoidReasons, reasons.ItemsSource);
        reasons.SelectedIndex = 2;
        // PART_Confirm is the dialog's confirm button. After it, the bill can no longer be voided
        // and the question is closed.
        question.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PART_Confirm").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await StartTests.Until(() => !bills.CanVoid && !bills.IsVoidAsked, () => "void: " + bills.VoidRefusal);
    }

    [AvaloniaFact]
    public async Task The_waiting_page_has_its_title_and_way_back_and_the_to_pay_rows_pay_their_supplier()
    {
        using Shop shop = await OwingShopAsync();
        var view = shop.Open<PurchaseBillsPageView>(NavigationDestination.PurchasesBills);
        var bills = Assert.IsType<PurchaseBillsPageViewModel>(view.DataContext);
        // OpenWaitingAsync switches to the deliveries-waiting view; its header and empty card take
        // their words from Labels.
        await bills.OpenWaitingAsync();
        shop.Window.UpdateLayout();
        var header = view.GetVisualDescendants().OfType<DocumentHeader>().Single(header => header.Name == "WaitingHeader");
        Assert.Equal(bills.Labels.WaitingTitle, header.Number);
        Assert.Equal(bills.Labels.BackToBills, header.BackText);
        Assert.Equal(bills.Labels.WaitingEmptyHeading, view.GetVisualDescendants().OfType<EmptyStateCard>().Single(card => card.Name == "WaitingEmpty").Heading);

        // OpenToPayAsync switches to the bills-to-pay list. Its visible row button opens the
        // payments page with the pay panel open on a supplier.
        await bills.OpenToPayAsync();
        shop.Window.UpdateLayout();
        var pay = view.GetVisualDescendants().OfType<Button>().Single(button => button.DataContext is BillsToPayRowViewModel && button.IsEffectivelyVisible);
        pay.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        var payments = Assert.IsType<SupplierPaymentsPageViewModel>(shop.Current<SupplierPaymentsPageView>().DataContext);
        await StartTests.Until(() => payments.Pay.IsOpen && payments.Pay.SupplierUid != Guid.Empty, () => "pay: " + shop.Said());
    }

    [AvaloniaFact]
    public async Task A_used_phone_bought_on_add_units_from_a_customer_with_their_cnic_address_and_tick_files_its_bill()
    {
        using Shop shop = await OpenShopAsync();
        var actor = shop.Host.Permissions.BeginActionAs();
        // Turning on buying from customers lets customers appear among the sellers.
        await shop.Host.SettingsAdministration.General.InvokeAsync(actor, new TalroVia.Application.Settings.SettingChange(
            TalroVia.Application.Settings.SettingsCatalog.BuyFromCustomers.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            TalroVia.Application.Settings.SettingValue.FromFlag(true), ConsequenceAccepted: true));
        await shop.Host.CustomerAdmin.Create.InvokeAsync(actor, new TalroVia.Application.Customers.CustomerEdit { Name = "Bilal Ahmed", Phone = "03001112233" });
        var phone = await shop.Host.Catalog.Create.InvokeAsync(actor, new NewProduct
        {
            Name = "Galaxy A15", Price = Money.FromDecimal(42000m, shop.Host.BaseCurrency), UnitCode = "piece", SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode,
            DeviceType = TalroVia.Core.Devices.DeviceType.Phone,
        });
        var view = shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices);
        var page = Assert.IsType<SerialNumbersPageViewModel>(view.DataContext);
        page.BeginAdd(phone.Result.ProductUid);
        var bill = page.Add.Buying!;
        // Waits for the single group and for the customer to appear among the seller options.
        await StartTests.Until(() => page.Add.AllGroups.Count == 1 && bill.SellerOptions.Any(option => option.Title == "Bilal Ahmed"));
        page.Add.AllGroups[0].ScanField.Text = "R58W12ABCDE";
        // PromoteScan's row takes the second code in its SecondField.
        page.Add.AllGroups[0].PromoteScan()!.SecondField.Text = "356938035643809";
        bill.SelectedSeller = bill.SellerOptions.Single(option => option.Title == "Bilal Ahmed");
        shop.Window.UpdateLayout();
        // A used phone from a customer is taken only once its locks are ticked as cleared, both on the row.
        view.GetVisualDescendants().OfType<ComboBox>().Single(box => box.IsEffectivelyVisible && Avalonia.Automation.AutomationProperties.GetName(box) == "Condition").SelectedIndex = 2;
        await page.Add.CompleteRowAsync();
        var row = page.Add.AllGroups[0].Rows[0];
        row.CostField.Text = "28000";
        // A used unit from a customer is held back until its locks are ticked.
        Assert.Equal("Clear the device's locks first.", row.StatusText);
        var locks = view.GetVisualDescendants().OfType<CheckBox>().Single(box => box.IsEffectivelyVisible && Avalonia.Automation.AutomationProperties.GetName(box) == row.LocksNameFor);
        // Both IsChecked and a Click event are applied to the locks box, so the row takes in the
        // tick before CanPost is awaited.
        locks.IsChecked = true;
        locks.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await StartTests.Until(() => page.Add.CanPost, () => row.StatusText);
        // Box finds a visible text box by its automation name. CNIC, address and a paid amount of
        // 0 are typed before the ownership box is ticked.
        TextBox Box(string name) => view.GetVisualDescendants().OfType<TextBox>().Single(box => box.IsEffectivelyVisible && Avalonia.Automation.AutomationProperties.GetName(box) == name);
        Box("CNIC number").Text = "3520212345671";
        Box("Address").Text = "House 14, Johar Town, Lahore";
        Box("Paid now").Text = "0";
        view.GetVisualDescendants().OfType<CheckBox>().Single(box => box.IsEffectivelyVisible && Equals(box.Content, "The seller owns these units")).IsChecked = true;
        var bought = await page.Add.PostAsync();
        // On failure, the message joins the refusal with the CNIC, ownership, paid and seller
        // messages.
        Assert.True(bought is { DocumentNumber.Length: > 0 }, page.Add.Refusal + "|" + bill.CnicMessage + bill.OwnsMessage + bill.PaidMessage + bill.SellerMessage);
    }

    [AvaloniaFact]
    public async Task A_delivery_of_two_products_waiting_for_a_bill_says_one_more_came()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Ravi Traders");
        var receipts = Assert.IsType<GoodsReceivedPageViewModel>(shop.Open<GoodsReceivedPageView>(NavigationDestination.PurchasesReceipts).DataContext);
        var editor = await receipts.BeginNewAsync(supplier);
        // Two products, each received as ten at 500, in one delivery.
        await editor.AddProductAsync(await shop.AddProductAsync("Dalda Ghee 1kg", "8964000123457"));
        await editor.AddProductAsync(await shop.AddProductAsync("Rafhan Oil 1L", "8964000123464"));
        foreach (var line in editor.Lines)
        {
            line.Quantity.Text = "10";
            line.Cost.Text = "500";
        }
        await editor.SaveAsync();
        // Answers the cost question for as long as it stays open.
        while (receipts.Editor is { IsCostDialogOpen: true } asked)
            await asked.AnswerCostAsync();
        await StartTests.Until(() => receipts.IsDocument, () => "received: " + shop.Said() + "|" + receipts.Editor?.Refusal);

        var view = shop.Open<PurchaseBillsPageView>(NavigationDestination.PurchasesBills);
        var bills = Assert.IsType<PurchaseBillsPageViewModel>(view.DataContext);
        await bills.OpenWaitingAsync();
        shop.Window.UpdateLayout();
        // The one delivery makes one waiting row. Its More text, about the second product, must be
        // drawn and visible.
        var row = Assert.Single(bills.WaitingRows);
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == row.More && text.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task A_typed_serial_in_the_quick_purchase_device_panel_asks_on_cancel_and_on_escape_and_discard_adds_nothing_and_the_line_link_opens_it_again()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Mobile Hub");
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Nokia 105", Price = Money.FromDecimal(6500m, shop.Host.BaseCurrency), UnitCode = "piece",
            SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode,
        });
        var view = shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick);
        var quick = Assert.IsType<QuickPurchasePageViewModel>(view.DataContext);
        await quick.LoadAsync();
        quick.SelectedSupplier = quick.SupplierOptions.Single(option => Equals(option.Key, supplier));
        await quick.ChooseScanAsync(created.Result.ProductUid);
        shop.Window.UpdateLayout();
        // Choosing a serial product opens the device capture panel on the quick purchase.
        var panel = Assert.IsType<DeviceCapturePanelViewModel>(quick.DeviceCapture);
        panel.ScanField.Text = "NK105SN0031";
        // Raising CommittedEvent on the visible scan box commits the typed serial, which becomes a
        // row.
        view.GetVisualDescendants().OfType<DeviceCodeBox>().Single(box => box.Name == "ScanBox" && box.IsEffectivelyVisible)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(DeviceCodeBox.CommittedEvent));
        await StartTests.Until(() => panel.Rows.Count == 1);
        shop.Window.UpdateLayout();
        // The cancel button is found by the automation name the panel's Words table gives it.
        view.GetVisualDescendants().OfType<Button>().Single(button => button.IsEffectivelyVisible && Avalonia.Automation.AutomationProperties.GetName(button) == panel.Words["cancel"])
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // Asked lays out and returns the one visible ConsequenceDialog, whichever question is
        // showing.
        ConsequenceDialog Asked()
        {
            shop.Window.UpdateLayout();
            return view.GetVisualDescendants().OfType<ConsequenceDialog>().Single(dialog => dialog.IsEffectivelyVisible);
        }
        Assert.Equal("Leave without saving?", Assert.IsType<ConsequenceDialogViewModel>(Asked().DataContext).Title);
        // Cancelling the leave question keeps the panel open with its one row.
        panel.LeaveQuestion.Dialog!.Cancel();
        Assert.True(quick.IsDevicesOpen && panel.ShowsSurface && panel.Rows.Count == 1);
        // quick.Cancel asks again. Confirming discards the typed serial, so the panel closes and
        // the line has no devices.
        Assert.True(quick.Cancel());
        await Assert.IsType<ConsequenceDialogViewModel>(Asked().DataContext).ConfirmAsync();
        Assert.False(quick.IsDevicesOpen);
        Assert.Empty(Assert.Single(quick.Lines).Devices);

        // Link lays out and returns the line-devices button bound to the given line.
        Button Link(ReceiptLineViewModel line)
        {
            shop.Window.UpdateLayout();
            return view.GetVisualDescendants().OfType<Button>().Single(button => button.Classes.Contains("line-devices") && button.DataContext == line);
        }
        var device = quick.Lines[0];
        Assert.True(Link(device).IsEffectivelyVisible);
        // The link reads "Enter serial numbers" while the line has no units, and "Add another
        // unit" once one is put.
        Assert.Equal("Enter serial numbers", Link(device).Content);
        Link(device).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.True(quick.IsDevicesOpen);
        panel.ScanField.Text = "NK105SN0032";
        view.GetVisualDescendants().OfType<DeviceCodeBox>().Single(box => box.Name == "ScanBox" && box.IsEffectivelyVisible)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(DeviceCodeBox.CommittedEvent));
        await StartTests.Until(() => panel.CanPut);
        Assert.True(await panel.PutAsync());
        await StartTests.Until(() => device.Devices.Count == 1);
        Assert.Equal("Add another unit", Link(device).Content);
        // A product without serial capture gets a line whose devices link is not visible.
        await quick.ChooseScanAsync(await shop.AddProductAsync("Phone Charger 10W", "8964000123471"));
        Assert.False(Link(quick.Lines.Single(line => line != device)).IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task A_quick_purchase_paid_from_the_open_till_says_it_holds_its_float_and_what_is_left_after_a_save()
    {
        using Shop shop = await StartedAgainAsync();
        Guid supplier = await shop.AddSupplierAsync("Karachi Oil Mills");
        Guid oil = await shop.AddProductAsync("Cooking Oil 1L", "8964000123464");
        var till = Assert.IsType<CashManagementViewModel>(shop.Open<CashManagementView>(NavigationDestination.CashManagement).DataContext);
        till.FloatAmount = "10000";
        Assert.Equal(RegisterSessionVerdict.Applied, await till.OpenAsync());

        var quick = Assert.IsType<QuickPurchasePageViewModel>(shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick).DataContext);
        await quick.LoadAsync();
        // The first account offered is cash, and its balance line shows the till's 10,000 float.
        Assert.True(quick.SelectedAccount!.Account.IsCash);
        Assert.Contains("10,000", quick.AccountBalanceLine);

        quick.SelectedSupplier = quick.SupplierOptions.Single(option => Equals(option.Key, supplier));
        await quick.ChooseScanAsync(oil);
        Assert.Single(quick.Lines).Quantity.Text = "10";
        quick.Lines[0].Cost.Text = "445";
        // Pays 4,450, which is ten at 445, from the till. The 10,000 float leaves 5,550 after the
        // save.
        quick.PaidText = "4450";
        await quick.SaveAsync();
        Assert.True(quick.IsDone, quick.Refusal + "|" + shop.Said());
        Assert.Contains("5,550", quick.AccountBalanceLine);
    }

    [AvaloniaFact]
    public async Task Money_owed_paying_from_the_open_till_counts_its_float()
    {
        using Shop shop = await StartedAgainAsync();
        await shop.BuyOnCreditAsync(await shop.AddSupplierAsync("Karachi Oil Mills"), await shop.AddProductAsync("Cooking Oil 1L", "8964000123464"));
        var till = Assert.IsType<CashManagementViewModel>(shop.Open<CashManagementView>(NavigationDestination.CashManagement).DataContext);
        till.FloatAmount = "10000";
        Assert.Equal(RegisterSessionVerdict.Applied, await till.OpenAsync());

        var owed = Assert.IsType<OwedPageViewModel>(shop.Open<OwedPageView>(NavigationDestination.MoneyOwed).DataContext);
        await owed.LoadAsync();
        owed.SelectedTab = owed.Tabs.Single(tab => tab.Key == OwedPageViewModel.SuppliersKey);
        await owed.PayToAsync(Assert.Single(owed.SupplierRows));
        // The selected account's balance equals the opened float of 10,000 exactly.
        Assert.Equal(Money.FromDecimal(10000m, shop.Host.BaseCurrency), owed.Pay.SelectedAccount!.Balance);
        owed.Pay.AmountText = "4000";
        Assert.True(await owed.Pay.PayAsync(), owed.Pay.Refusal);
    }

    [AvaloniaFact]
    public async Task The_to_pay_list_with_nothing_owed_says_so()
    {
        using Shop shop = await OpenShopAsync();
        var view = shop.Open<PurchaseBillsPageView>(NavigationDestination.PurchasesBills);
        var bills = Assert.IsType<PurchaseBillsPageViewModel>(view.DataContext);
        await bills.OpenToPayAsync();
        shop.Window.UpdateLayout();
        // With nothing owed, the ToPayEmpty card must be visible and carry its heading.
        var empty = view.GetVisualDescendants().OfType<EmptyStateCard>().Single(card => card.Name == "ToPayEmpty");
        Assert.True(empty.IsEffectivelyVisible);
        Assert.Equal("Nothing to pay", empty.Heading);
    }

    [AvaloniaFact]
    public async Task Voiding_a_bill_entered_for_a_delivery_says_the_delivery_waits_for_a_bill_again()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Lahore Foods");
        Guid rice = await shop.AddProductAsync("Basmati Rice 5kg", "8964000123457");
        // Ten rice at 380 are received directly through the purchasing service, with no bill yet.
        var received = await shop.Host.Purchasing.Receive.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new ReceiveGoods(
            Guid.NewGuid(), supplier, null, shop.Host.Locations.ListOf(shop.Host.BranchUid).First().Uid, null, "DN-118", null,
            [new TalroVia.Domain.Procurement.GoodsReceiptLine(rice, TalroVia.Core.Quantities.Quantity.FromDecimal(10m, shop.Host.StockedProducts.Find(rice)!.Value.BaseUnit), Money.FromDecimal(380m, shop.Host.BaseCurrency))]));
        Assert.Equal(GuardVerdict.Executed, received.Verdict);

        var bills = Assert.IsType<PurchaseBillsPageViewModel>(shop.Open<PurchaseBillsPageView>(NavigationDestination.PurchasesBills).DataContext);
        // EnterForReceiptAsync starts a bill from that receipt.
        await bills.EnterForReceiptAsync(received.Result.ReceiptUid);
        await StartTests.Until(() => bills.IsEnter && bills.EnterLines.Count == 1, () => "enter: " + shop.Said());
        bills.TheirNumber = "LF-118";
        Assert.True(await bills.SaveAsync(), bills.EnterRefusal);
        bills.BeginVoid();
        // Voiding the bill returns the delivery to waiting for a bill, and the ten rice stay on
        // hand.
        Assert.True(await bills.VoidAsync(bills.VoidReasons[0]), bills.VoidRefusal);
        Assert.Equal("Bill voided; its deliveries are waiting for a bill again.", bills.Notice);
        Assert.Equal(10m, shop.OnHand(rice));
    }

    [AvaloniaFact]
    public async Task Two_serials_scanned_in_the_device_panel_of_a_quick_purchase_go_onto_its_line()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Mobile Hub");
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Nokia 105", Price = Money.FromDecimal(6500m, shop.Host.BaseCurrency), UnitCode = "piece",
            SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode, CostPrice = Money.FromDecimal(5900m, shop.Host.BaseCurrency),
        });
        var view = shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick);
        var quick = Assert.IsType<QuickPurchasePageViewModel>(view.DataContext);
        await quick.LoadAsync();
        quick.SelectedSupplier = quick.SupplierOptions.Single(option => Equals(option.Key, supplier));
        await quick.ChooseScanAsync(created.Result.ProductUid);
        shop.Window.UpdateLayout();
        var panel = Assert.IsType<DeviceCapturePanelViewModel>(quick.DeviceCapture);
        Assert.True(quick.IsDevicesOpen);
        // The subtitle shows the product with its cost price of 5,900 a unit.
        Assert.Equal("Nokia 105 · Rs. 5,900.00 each", panel.Subtitle);
        var scan = view.GetVisualDescendants().OfType<DeviceCodeBox>().Single(box => box.Name == "ScanBox" && box.IsEffectivelyVisible);
        // Each scan waits until the newest row holds that code and the panel can put.
        foreach (string code in new[] { "NK105SN0011", "NK105SN0012" })
        {
            panel.ScanField.Text = code;
            scan.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(DeviceCodeBox.CommittedEvent));
            await StartTests.Until(() => panel.Rows.Count > 0 && panel.Rows[^1].SerialField.Text == code && panel.CanPut);
        }
        shop.Window.UpdateLayout();
        // The put button is found by the panel's PutLabel. It closes the panel and places both
        // units on the single line.
        view.GetVisualDescendants().OfType<Button>().Single(button => button.IsEffectivelyVisible && Avalonia.Automation.AutomationProperties.GetName(button) == panel.PutLabel)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await StartTests.Until(() => !quick.IsDevicesOpen && Assert.Single(quick.Lines).Devices.Count == 2, () => panel.FooterText);
    }

    [AvaloniaFact]
    public async Task The_suppliers_page_leaves_a_customer_it_bought_from_out_of_its_owed_count_and_total()
    {
        using Shop shop = await OwingShopAsync();
        var actor = shop.Host.Permissions.BeginActionAs();
        var customer = await shop.Host.CustomerAdmin.Create.InvokeAsync(actor, new TalroVia.Application.Customers.CustomerEdit { Name = "Bilal Ahmed", Phone = "03001112233" });
        // The customer is made a supplier, then sold ten at 425 on credit like the real supplier.
        var seller = await shop.Host.PartyLinks.BecomeSupplier.InvokeAsync(actor,
            new TalroVia.Application.Parties.BecomeSupplierRequest(customer.Result.Uid, "3520212345671", "House 14, Johar Town, Lahore"));
        await shop.BuyOnCreditAsync(seller.Result.SupplierUid, await shop.AddProductAsync("Ghee 1kg", "8964000123471"));

        var model = Assert.IsType<SuppliersPageViewModel>(shop.Open<SuppliersPageView>(NavigationDestination.PurchasesSuppliers).DataContext);
        await StartTests.Until(() => model.HasTiles && model.Tiles.Any(tile => tile.Key == "suppliers-owed"));
        // Two credit bills of 4,250 exist. Only the real supplier is counted, so the tiles show
        // one and 4,250.00 rather than two and 8,500.00.
        Assert.Equal("1", model.Tiles.Single(tile => tile.Key == "suppliers-owed").Text);
        Assert.Equal("4,250.00", model.Tiles.Single(tile => tile.Key == "owe").Text);
    }

    [AvaloniaFact]
    public async Task A_used_phone_bought_on_quick_purchase_from_a_customer_is_refused_until_its_locks_are_ticked_and_keeps_its_battery_and_note()
    {
        using Shop shop = await OpenShopAsync();
        var actor = shop.Host.Permissions.BeginActionAs();
        // Turns on buying from customers so the customer appears among the quick purchase's
        // suppliers.
        await shop.Host.SettingsAdministration.General.InvokeAsync(actor, new TalroVia.Application.Settings.SettingChange(
            TalroVia.Application.Settings.SettingsCatalog.BuyFromCustomers.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            TalroVia.Application.Settings.SettingValue.FromFlag(true), ConsequenceAccepted: true));
        await shop.Host.CustomerAdmin.Create.InvokeAsync(actor, new TalroVia.Application.Customers.CustomerEdit { Name = "Imran Qureshi", Phone = "03214455667" });
        var phone = await shop.Host.Catalog.Create.InvokeAsync(actor, new NewProduct
        {
            Name = "Redmi Note 13", Price = Money.FromDecimal(52000m, shop.Host.BaseCurrency), UnitCode = "piece", SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode,
            DeviceType = TalroVia.Core.Devices.DeviceType.Phone,
        });
        var view = shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick);
        var quick = Assert.IsType<QuickPurchasePageViewModel>(view.DataContext);
        await quick.LoadAsync();
        quick.SelectedSupplier = quick.SupplierOptions.Single(option => option.Title == "Imran Qureshi");
        await quick.ChooseScanAsync(phone.Result.ProductUid);
        var panel = Assert.IsType<DeviceCapturePanelViewModel>(quick.DeviceCapture);
        // The Used condition is chosen before the serial is scanned.
        panel.SelectedCondition = panel.Conditions.Single(choice => choice.Value == TalroVia.Domain.Inventory.DeviceCondition.Used);
        panel.ScanField.Text = "RN13SN4471";
        shop.Window.UpdateLayout();
        view.GetVisualDescendants().OfType<DeviceCodeBox>().Single(box => box.Name == "ScanBox" && box.IsEffectivelyVisible)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(DeviceCodeBox.CommittedEvent));
        await StartTests.Until(() => panel.Rows.Count == 1);
        var row = panel.Rows[0];
        row.SecondField.Text = "352918110428577";
        row.PriceField.Text = "41000";
        shop.Window.UpdateLayout();
        // Named finds a visible control of type T bound to this row, by its automation name.
        T Named<T>(string name) where T : Control => view.GetVisualDescendants().OfType<T>().Single(box => box.IsEffectivelyVisible && box.DataContext == row && Avalonia.Automation.AutomationProperties.GetName(box) == name);
        Named<TextBox>("Battery health").Text = "87";
        Named<TextBox>("Faults").Text = "Scratch on the back glass";
        Named<CheckBox>("PTA approved").IsChecked = true;
        // JudgeAsync reviews the rows. With locks unticked the panel cannot put, and the footer
        // says locks are still to clear.
        await panel.JudgeAsync();
        Assert.False(panel.CanPut);
        Assert.Equal("Locks still to clear", panel.FooterText);
        Named<CheckBox>("Locks").IsChecked = true;
        await StartTests.Until(() => panel.CanPut, () => panel.FooterText);
        Assert.True(await panel.PutAsync());
        // Cost 38,000, the seller's CNIC and ownership given, nothing paid.
        quick.Lines[0].Cost.Text = "38000";
        quick.SellerCnic = "3520212345671";
        quick.SellerOwns = true;
        quick.PaidText = "0";
        await quick.SaveAsync();
        Assert.True(quick.IsDone, quick.Refusal + "|" + shop.Said());
        var unit = shop.Host.SerialRecords.FindByCode("RN13SN4471")!;
        // The stored unit keeps the battery health, the fault note and both ticked facts.
        Assert.Equal((87, "Scratch on the back glass", (bool?)true, (bool?)true), (unit.BatteryHealthPercent, unit.ConditionNote, unit.Facts.LocksCleared, unit.Facts.PtaApproved));
    }

    [AvaloniaFact]
    public async Task A_unit_already_in_stock_typed_in_the_quick_purchase_device_panel_says_where_it_is_held_and_its_link_opens_its_own_page_after_the_leave_question()
    {
        using Shop shop = await OpenShopAsync();
        Guid phone = await shop.AddSerialProductAsync("Vivo Y28");
        // A numbering series for stock adjustments is added ahead of registering opening stock.
        shop.Host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockAdjustment, BranchUid = shop.Host.BranchUid,
            BranchCode = "MAIN", Prefix = "ADJ-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });
        var place = shop.Host.Locations.ListOf(shop.Host.BranchUid).First();
        // One serial is registered as opening stock at the branch's first place.
        var intake = await shop.Host.Serials.Register.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Inventory.SerialIntake(
            Guid.NewGuid(), place.Uid,
            [new TalroVia.Application.Inventory.DeviceIntakeRow(phone, [new TalroVia.Domain.Inventory.DeviceCode("VY28SN0071", TalroVia.Domain.Inventory.DeviceCodeKind.SerialNumber)])],
            Reason: TalroVia.Domain.Inventory.MovementReason.OpeningStock));
        Assert.True(intake.Result!.Registered);

        var view = shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick);
        var quick = Assert.IsType<QuickPurchasePageViewModel>(view.DataContext);
        await quick.LoadAsync();
        await quick.ChooseScanAsync(phone);
        var panel = Assert.IsType<DeviceCapturePanelViewModel>(quick.DeviceCapture);
        panel.ScanField.Text = "VY28SN0071";
        shop.Window.UpdateLayout();
        view.GetVisualDescendants().OfType<DeviceCodeBox>().Single(box => box.Name == "ScanBox" && box.IsEffectivelyVisible)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(DeviceCodeBox.CommittedEvent));
        // Typing a serial already in stock yields a Held row with actions, explaining where and
        // since when it is held.
        await StartTests.Until(() => panel.Rows.Count == 1 && panel.Rows[0].State == DeviceCaptureRowState.Held && panel.Rows[0].HasActions);
        Assert.StartsWith("In stock at " + place.Name + " since ", panel.Rows[0].Explanation);
        // The row's action asks the leave question. Confirming it opens that unit on the serial
        // numbers page.
        panel.TakeAction(panel.Rows[0]);
        await Assert.IsType<ConsequenceDialogViewModel>(quick.LeaveQuestion.Dialog).ConfirmAsync();
        var devices = Assert.IsType<SerialNumbersPageViewModel>(shop.Current<SerialNumbersPageView>().DataContext);
        await StartTests.Until(() => devices.IsUnit && devices.Unit.Title == "VY28SN0071", () => devices.Unit.Title);
    }

    [AvaloniaFact]
    public async Task An_order_saved_then_changed_and_sent_from_the_same_screen_stores_what_the_screen_shows()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Multan Spice House");
        Guid masala = await shop.AddProductAsync("Chaat Masala 100g", "8964000123471");
        var orders = Assert.IsType<PurchaseOrdersPageViewModel>(shop.Open<PurchaseOrdersPageView>(NavigationDestination.PurchasesOrders).DataContext);
        await StartTests.Until(() => orders.SupplierFilters.Count > 1);
        orders.BeginNew(supplier);
        PurchaseOrderEditorViewModel editor = Assert.IsType<PurchaseOrderEditorViewModel>(orders.Editor);
        await StartTests.Until(() => editor.SelectedSupplier is not null);
        await editor.AddFoundAsync(new PurchaseFoundProduct(masala, "Chaat Masala 100g", string.Empty));
        var line = editor.Lines.Cast<PurchaseOrderLineViewModel>().Single();
        // The draft is saved with 6. The quantity then changes to 9 with cost 135 before sending,
        // and the stored order must hold 9 and 135.
        line.Quantity.Text = "6";
        Assert.NotNull(await editor.SaveDraftAsync());
        line.Quantity.Text = "9";
        line.Cost.Text = "135";
        Assert.True(await editor.SendAsync(), shop.Said());

        var stored = await shop.Host.Purchasing.Order.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new PurchaseOrderReference(editor.OrderUid!.Value));
        var kept = Assert.Single(stored.Result!.Lines);
        Assert.Equal((9m, (decimal?)135m), (kept.Ordered.ToDecimal(), kept.UnitCost?.ToDecimal()));
    }

    [AvaloniaFact]
    public async Task An_expired_batch_chosen_at_the_till_is_refused_in_words_and_a_good_one_sells()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Haris Dairy");
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Nurpur Butter 200g", Price = Money.FromDecimal(480m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "8964001230012",
            BatchTracked = true, ExpiryTracked = true, OnExpiry = TalroVia.Domain.Catalog.ExpiryAction.Block,
        });
        Guid butter = created.Result.ProductUid;
        var receipts = Assert.IsType<GoodsReceivedPageViewModel>(shop.Open<GoodsReceivedPageView>(NavigationDestination.PurchasesReceipts).DataContext);
        // Two receipts of five butter at 400: one lot expired three days before today, one still
        // good.
        foreach (var (lot, expires) in new[] { ("NB-OLD1", DateOnly.FromDateTime(DateTime.Today).AddDays(-3)), ("NB-NEW2", new DateOnly(2027, 6, 30)) })
        {
            var editor = await receipts.BeginNewAsync(supplier);
            await editor.AddProductAsync(butter);
            (editor.Lines[0].Lot.Text, editor.Lines[0].ExpiryDate, editor.Lines[0].Quantity.Text, editor.Lines[0].Cost.Text) = (lot, expires, "5", "400");
            await editor.SaveAsync();
            while (receipts.Editor is { IsCostDialogOpen: true } asked)
                await asked.AnswerCostAsync();
            await StartTests.Until(() => receipts.IsDocument, () => "received: " + shop.Said() + "|" + receipts.Editor?.Refusal);
            // Back to the list, so the next BeginNewAsync starts from the list.
            await receipts.BackToListAsync();
        }

        shop.Shell.NavigateTo(NavigationDestination.Customers);
        var till = Assert.IsType<SalesViewModel>(shop.Open<TalroVia.Presentation.Sales.SalesView>(NavigationDestination.Sales).DataContext);
        var said = new List<string>();
        // Toasts raised by the sales model are gathered here for the refusal check.
        till.ToastRaised += (_, toast) => said.Add(toast.Text);
        till.EntryText = "8964001230012";
        till.Submit();
        await StartTests.Until(() => till.IsBatchChoiceOpen, () => "chooser: " + string.Join("|", said));
        // The expired batch is marked in the chooser, and choosing it is refused in words.
        var expired = till.BatchChoices.Single(choice => choice.Label == "NB-OLD1");
        Assert.Contains("Expired on", expired.DimensionLabel);
        // Choosing the expired lot is refused, and the refusal is raised as a toast.
        till.ChooseBatch(expired.Uid);
        Assert.Contains("This lot has expired and cannot be sold.", said);
        var before = till.Lines.Count;
        till.EntryText = "8964001230012";
        till.Submit();
        await StartTests.Until(() => till.IsBatchChoiceOpen);
        // Scanning again and choosing the good lot reports Added, and the till gains one line.
        Assert.Equal(TalroVia.Application.Sales.ProductEntryOutcome.Added, till.ChooseBatch(till.BatchChoices.Single(choice => choice.Label == "NB-NEW2").Uid));
        Assert.Equal(before + 1, till.Lines.Count);
    }

    /// <summary>A receipt of Nurpur Butter, which tracks batches and expiry dates, with one line open in the editor.</summary>
    private static async Task<(GoodsReceivedPageViewModel Receipts, ReceiveGoodsEditorViewModel Editor, ReceiptLineViewModel Line)> ReceivingButterAsync(Shop shop)
    {
        // Butter tracked by batch and expiry, with a line for lot NB-NEW2, seven at 400. No expiry
        // is set here; each caller sets what it needs.
        Guid supplier = await shop.AddSupplierAsync("Haris Dairy");
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Nurpur Butter 200g", Price = Money.FromDecimal(480m, shop.Host.BaseCurrency), UnitCode = "piece", BatchTracked = true, ExpiryTracked = true,
        });
        var receipts = Assert.IsType<GoodsReceivedPageViewModel>(shop.Open<GoodsReceivedPageView>(NavigationDestination.PurchasesReceipts).DataContext);
        var editor = await receipts.BeginNewAsync(supplier);
        await editor.AddProductAsync(created.Result.ProductUid);
        var line = Assert.Single(editor.Lines);
        (line.Lot.Text, line.Quantity.Text, line.Cost.Text) = ("NB-NEW2", "7", "400");
        return (receipts, editor, line);
    }

    [AvaloniaFact]
    public async Task Receive_goods_refuses_an_expiry_that_is_no_real_date_in_words_and_saves_nothing()
    {
        using Shop shop = await OpenShopAsync();
        var (receipts, editor, line) = await ReceivingButterAsync(shop);
        // 31 February is not a real date; the line shows a problem and no batch is created.
        line.ExpiryText = "31/02/2027";
        await editor.SaveAsync();
        Assert.True(receipts.IsEditor);
        Assert.NotEmpty(line.Problem);
        Assert.Null(shop.Host.BatchRecords.FindByNumber(line.Product.ProductUid, "NB-NEW2"));
    }

    [AvaloniaFact]
    public async Task Receive_goods_refuses_letters_in_arrived_in_words()
    {
        using Shop shop = await OpenShopAsync();
        var (receipts, editor, line) = await ReceivingButterAsync(shop);
        // Letters in the quantity leave the editor open with a problem on the line.
        line.Quantity.Text = "abc";
        await editor.SaveAsync();
        Assert.True(receipts.IsEditor);
        Assert.NotEmpty(line.Problem);
    }

    [AvaloniaFact]
    public async Task Discard_changes_leaves_the_receive_goods_editor()
    {
        using Shop shop = await OpenShopAsync();
        var (receipts, _, _) = await ReceivingButterAsync(shop);
        // Leaving asks the leave question. Confirming it returns to the list with no editor.
        await receipts.LeaveEditorAsync();
        await receipts.LeaveQuestion.Dialog!.ConfirmAsync();
        await StartTests.Until(() => receipts.IsList && receipts.Editor is null, () => "still: " + receipts.IsEditor);
    }

    [AvaloniaFact]
    public async Task A_purchase_return_counts_what_its_batch_still_holds_and_refuses_more_in_words()
    {
        using Shop shop = await OpenShopAsync();
        var (receipts, editor, line) = await ReceivingButterAsync(shop);
        line.ExpiryDate = new DateOnly(2027, 6, 30);
        Guid butter = line.Product.ProductUid;
        await editor.SaveAsync();
        while (receipts.Editor is { IsCostDialogOpen: true } asked)
            await asked.AnswerCostAsync();
        await StartTests.Until(() => receipts.IsDocument, () => "received: " + shop.Said() + "|" + receipts.Editor?.Refusal);
        Assert.True(receipts.EnterBill());
        var bills = Assert.IsType<PurchaseBillsPageViewModel>(shop.Current<PurchaseBillsPageView>().DataContext);
        await StartTests.Until(() => bills.IsEnter && bills.EnterLines.Count == 1, () => "enter: " + shop.Said());
        Assert.True(await bills.SaveAsync(), bills.EnterRefusal);
        // One of the seven leaves the shelf before the return.
        var piece = shop.Host.StockedProducts.Find(butter)!.Value.BaseUnit;
        // One butter from lot NB-NEW2 is written off as damage, so the batch holds six of the
        // seven received.
        await shop.Host.Adjustments.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewAdjustment(
            shop.Host.Locations.ListOf(shop.Host.BranchUid).First().Uid, TalroVia.Domain.Inventory.MovementReason.Damage, "Torn pack",
            [new TalroVia.Domain.Inventory.AdjustmentLineRequest(butter, TalroVia.Core.Quantities.Quantity.FromDecimal(-1m, piece), shop.Host.BatchRecords.FindByNumber(butter, "NB-NEW2")!.Uid)]));
        bills.StartReturn();
        var returns = Assert.IsType<PurchaseReturnsPageViewModel>(shop.Current<PurchaseReturnsPageView>().DataContext);
        await StartTests.Until(() => returns.IsEditor && returns.Lines.Count == 1, () => "return: " + shop.Said());
        var back = returns.Lines.Single();
        // The return line shows six of the seven still held.
        Assert.StartsWith("6 of 7", back.Detail);
        // The return goes back at the bill's cost, drawn as words: no cost box the return would not read.
        Assert.DoesNotContain(shop.Current<PurchaseReturnsPageView>().GetVisualDescendants().OfType<TextBox>(), box => box.Classes.Contains("line-cost") && box.IsEffectivelyVisible);
        // Asking for seven, one more than the six held, raises a problem naming 6.
        back.Quantity.Text = "7";
        await StartTests.Until(() => back.Problem.Length > 0, () => "no words: " + returns.EditorRefusal);
        Assert.Contains("6", back.Problem);
    }

    [AvaloniaFact]
    public async Task Quick_purchase_refuses_an_expiry_that_is_no_real_date_in_words_and_saves_nothing()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Sahiwal Dairy Supply");
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Nurpur Dahi 500g", Price = Money.FromDecimal(180m, shop.Host.BaseCurrency), UnitCode = "piece", BatchTracked = true, ExpiryTracked = true,
        });
        var quick = Assert.IsType<QuickPurchasePageViewModel>(shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick).DataContext);
        await quick.LoadAsync();
        quick.SelectedSupplier = quick.SupplierOptions.Single(option => Equals(option.Key, supplier));
        await quick.ChooseScanAsync(created.Result.ProductUid);
        var line = Assert.Single(quick.Lines);
        (line.Lot.Text, line.Quantity.Text, line.Cost.Text, line.ExpiryText) = ("ND-1207", "8", "135", "31/04/2027");
        quick.PaidText = "0";
        await quick.SaveAsync();
        Assert.False(quick.IsDone);
        Assert.Equal("Enter a date.", line.Problem);
        Assert.Null(shop.Host.BatchRecords.FindByNumber(created.Result.ProductUid, "ND-1207"));
    }

    [AvaloniaFact]
    public async Task A_code_typed_in_a_stock_count_s_find_box_is_counted_on_Return_scan_after_scan()
    {
        using Shop shop = await OpenShopAsync();
        Guid rice = await shop.AddProductAsync("Lal Qilla Basmati 1kg", "8964002000014");
        var view = shop.Open<StockCountsPageView>(NavigationDestination.StockCounts);
        var page = Assert.IsType<StockCountsPageViewModel>(view.DataContext);
        page.BeginNew();
        // A full count that includes zero stock. The rice has never been received, so it has no
        // stock.
        page.ScopeKind = page.ScopeKinds.Single(kind => kind.Key == (int)TalroVia.Application.Inventory.CountScopeKind.Full);
        page.IncludeZeroStock = true;
        await page.OpenAsync();
        await StartTests.Until(() => page.IsCounting, () => page.NewRefusal);
        shop.Window.UpdateLayout();
        var find = view.GetVisualDescendants().OfType<TextBox>().Single(box => box.Name == "FindField");
        find.Focus();
        foreach (string counted in new[] { "1", "2" })
        {
            find.Text = "8964002000014";
            // Enter goes to the focused find box. The code counts as one each time, and the focus
            // stays in the box.
            Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
            Dispatcher.UIThread.RunJobs();
            Assert.StartsWith(counted + " ", page.Lines.Single(line => line.ProductUid == rice).Counted);
            Assert.Same(find, shop.Window.FocusManager?.GetFocusedElement());
        }
    }

    [AvaloniaFact]
    public async Task Expiry_settings_add_the_typed_reason_on_the_Add_reason_button()
    {
        using Shop shop = await OpenShopAsync();
        var view = shop.Open<BatchesPageView>(NavigationDestination.StockBatches);
        var page = Assert.IsType<BatchesPageViewModel>(view.DataContext);
        await StartTests.Until(() => page.IsReady);
        page.OpenExpirySettings();
        var settings = Assert.IsType<ExpirySettingsViewModel>(page.ExpirySettings);
        settings.Reasons.Entry.Text = "Fridge failed overnight";
        shop.Window.UpdateLayout();
        // PART_Add is the token box's add button; clicking it adds the typed reason.
        view.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PART_Add" && button.IsEffectivelyVisible)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Assert.Contains(new TokenItem("Fridge failed overnight"), settings.Reasons.Items);
    }

    [AvaloniaFact]
    public async Task Barcode_labels_clear_the_list_on_their_key_after_a_click_on_the_page_s_blank_area()
    {
        using Shop shop = await OpenShopAsync();
        Guid tea = await shop.AddProductAsync("Tapal Danedar 95g", "8964002000045");
        var page = shop.Open<TalroVia.Presentation.Features.Labels.BarcodeLabelsPageView>(NavigationDestination.ProductsBarcodeLabels);
        // The print tab is found as the DataContext of one of the page's descendants.
        var labels = page.GetVisualDescendants().Select(each => (each as Control)?.DataContext).OfType<TalroVia.Presentation.Features.Labels.BarcodeLabelsPrintTabViewModel>().First();
        await StartTests.Until(() => labels.IsLoaded);
        await labels.AddMatchAsync(new TalroVia.Presentation.Receipts.LabelRunProductMatch(tea, "Tapal Danedar 95g", true, Guid.Empty));
        await StartTests.Until(() => labels.HasRows);
        shop.Window.UpdateLayout();
        // A click near the bottom-left of the window, where the page has blank space, then
        // Ctrl+Delete clears the rows.
        Avalonia.Headless.HeadlessWindowExtensions.MouseDown(shop.Window, new Avalonia.Point(20, shop.Window.Bounds.Height - 20), Avalonia.Input.MouseButton.Left);
        Avalonia.Headless.HeadlessWindowExtensions.MouseUp(shop.Window, new Avalonia.Point(20, shop.Window.Bounds.Height - 20), Avalonia.Input.MouseButton.Left);
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, Avalonia.Input.Key.Delete, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.Delete, null);
        Dispatcher.UIThread.RunJobs();
        Assert.False(labels.HasRows);
    }

    /// <summary>Sella Rice sold by the kilogram, 50 of it ordered at 375 a kilogram and sent.</summary>
    private static async Task<(PurchaseOrdersPageViewModel Orders, PurchaseOrderEditorViewModel Editor, Guid Rice)> OrderingFiftyKilogramsAsync(Shop shop)
    {
        Guid supplier = await shop.AddSupplierAsync("Sheikhupura Grain Traders");
        // Gram and kilogram are seeded so the product can be created in kilograms.
        new UnitSeeder(shop.Host.Units).Seed([TalroVia.Domain.Catalog.ShippedUnits.ByCode("gram")!, TalroVia.Domain.Catalog.ShippedUnits.ByCode("kilogram")!]);
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Sella Rice Loose", Price = Money.FromDecimal(440m, shop.Host.BaseCurrency), UnitCode = "kilogram" });
        var orders = Assert.IsType<PurchaseOrdersPageViewModel>(shop.Open<PurchaseOrdersPageView>(NavigationDestination.PurchasesOrders).DataContext);
        await StartTests.Until(() => orders.SupplierFilters.Count > 1);
        orders.BeginNew(supplier);
        PurchaseOrderEditorViewModel editor = Assert.IsType<PurchaseOrderEditorViewModel>(orders.Editor);
        await StartTests.Until(() => editor.SelectedSupplier is not null);
        await editor.AddFoundAsync(new PurchaseFoundProduct(created.Result.ProductUid, "Sella Rice Loose", string.Empty));
        var line = editor.Lines.Cast<PurchaseOrderLineViewModel>().Single();
        (line.Quantity.Text, line.Cost.Text) = ("50", "375");
        Assert.True(await editor.SendAsync(), shop.Said());
        await StartTests.Until(() => orders.CanReceive, () => "sent: " + shop.Said());
        return (orders, editor, created.Result.ProductUid);
    }

    [AvaloniaFact]
    public async Task Fifty_typed_beside_kilogram_is_ordered_received_and_billed_as_fifty_kilograms_at_the_typed_cost()
    {
        using Shop shop = await OpenShopAsync();
        var (orders, editor, rice) = await OrderingFiftyKilogramsAsync(shop);
        var stored = await shop.Host.Purchasing.Order.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new PurchaseOrderReference(editor.OrderUid!.Value));
        var kept = Assert.Single(stored.Result!.Lines);
        // Stored in the gram base: 50 kilograms is 50,000, and 375 a kilogram is 0.375 a gram.
        Assert.Equal((50_000m, (decimal?)0.375m), (kept.Ordered.ToDecimal(), kept.UnitCost?.ToDecimal()));

        Assert.True(orders.ReceiveTheRest());
        var receipts = Assert.IsType<GoodsReceivedPageViewModel>(shop.Current<GoodsReceivedPageView>().DataContext);
        await StartTests.Until(() => receipts.Editor is { Lines.Count: 1 }, () => "receipt: " + shop.Said());
        // The receipt shows the order back in kilograms, 50 at 375, and 50,000 grams are on hand.
        Assert.Equal(("50", "375"), (receipts.Editor!.Lines[0].Quantity.Text, receipts.Editor.Lines[0].Cost.Text));
        await receipts.Editor.SaveAsync();
        await StartTests.Until(() => receipts.IsDocument, () => "received: " + shop.Said() + "|" + receipts.Editor?.Refusal);
        Assert.Equal(50_000m, shop.OnHand(rice));

        Assert.True(receipts.EnterBill());
        var bills = Assert.IsType<PurchaseBillsPageViewModel>(shop.Current<PurchaseBillsPageView>().DataContext);
        await StartTests.Until(() => bills.IsEnter && bills.EnterLines.Count == 1, () => "enter: " + shop.Said());
        Assert.Equal("375", bills.EnterLines[0].Price.Text);
        bills.TheirNumber = "SGT-7781";
        Assert.True(await bills.SaveAsync(), bills.EnterRefusal);
    }

    [AvaloniaFact]
    public async Task The_order_paper_counts_a_kilogram_line_in_kilograms()
    {
        using Shop shop = await OpenShopAsync();
        var (orders, _, _) = await OrderingFiftyKilogramsAsync(shop);
        await orders.ShareFromOrderAsync();
        // The shared order text counts in kilograms, so it shows × 50 and never 50,000.
        Assert.Contains("Sella Rice Loose × 50", orders.ShareMessage);
        Assert.DoesNotContain("50,000", orders.ShareMessage);
    }

    [AvaloniaFact]
    public async Task Receive_goods_refuses_a_price_above_the_MRP_in_words()
    {
        using Shop shop = await OpenShopAsync();
        var (receipts, editor, line) = await ReceivingButterAsync(shop);
        // An MRP of 400 is below the 480 price, so saving is refused with a toast naming the
        // product.
        line.MrpBox.Text = "400";
        await editor.SaveAsync();
        Assert.True(receipts.IsEditor);
        Assert.Contains("Nurpur Butter 200g: The price cannot be above the MRP", shop.Said());
    }

    [AvaloniaFact]
    public async Task A_quick_purchase_of_serial_goods_from_a_supplier_asks_no_seller_declaration()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Mobile Hub");
        Guid phone = await shop.AddSerialProductAsync("Nokia 105");
        var quick = Assert.IsType<QuickPurchasePageViewModel>(shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick).DataContext);
        await quick.LoadAsync();
        quick.SelectedSupplier = quick.SupplierOptions.Single(option => Equals(option.Key, supplier));
        await quick.ChooseScanAsync(phone);
        Assert.True(quick.HasDeviceLines);
        // Serial goods from a supplier do not ask the seller's device declaration.
        Assert.False(quick.AsksSellerDevices);
    }

    [AvaloniaFact]
    public async Task Receive_goods_starts_on_a_place_the_shop_sells_from_when_a_damaged_place_sorts_first()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Haris Dairy");
        var made = await shop.Host.BusinessConfiguration.CreateLocation.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.NewLocation
            { BranchUid = shop.Host.BranchUid, Name = "Damaged", Kind = (int)TalroVia.Domain.Inventory.LocationKind.Damaged, IsSellableFrom = false });
        Assert.Equal(GuardVerdict.Executed, made.Verdict);
        var receipts = Assert.IsType<GoodsReceivedPageViewModel>(shop.Open<GoodsReceivedPageView>(NavigationDestination.PurchasesReceipts).DataContext);
        var editor = await receipts.BeginNewAsync(supplier);
        // The branch now has two places. The editor does not start on the Damaged one, which is
        // not sellable from.
        Assert.Equal(2, editor.Places.Count);
        Assert.NotEqual("Damaged", editor.SelectedPlace!.Name);
    }

    [AvaloniaFact]
    public async Task A_bill_entered_first_thing_names_the_boxes_a_delivery_came_in()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Hafiz Razor Traders");
        Guid razor = await shop.AddProductAsync("Treet Razor", "8964000123488");
        new UnitSeeder(shop.Host.Units).Seed([TalroVia.Domain.Catalog.ShippedUnits.ByCode("box")!]);
        var received = await shop.Host.Purchasing.Receive.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new ReceiveGoods(
            Guid.NewGuid(), supplier, null, shop.Host.Locations.ListOf(shop.Host.BranchUid).First().Uid, null, "DN-212", null,
            [new TalroVia.Domain.Procurement.GoodsReceiptLine(razor, TalroVia.Core.Quantities.Quantity.FromDecimal(24m, shop.Host.StockedProducts.Find(razor)!.Value.BaseUnit),
                Money.FromDecimal(70m, shop.Host.BaseCurrency), PackUnitCode: "box", PackFactor: 12, PackQuantity: 2m)]));
        Assert.Equal(GuardVerdict.Executed, received.Verdict);

        var bills = Assert.IsType<PurchaseBillsPageViewModel>(shop.Open<PurchaseBillsPageView>(NavigationDestination.PurchasesBills).DataContext);
        await StartTests.Until(() => bills.IsAttached);
        await bills.EnterForReceiptAsync(received.Result.ReceiptUid);
        await StartTests.Until(() => bills.IsEnter && bills.EnterLines.Count == 1, () => "enter: " + shop.Said());
        Assert.StartsWith("2 Box", bills.EnterLines[0].QuantityText);
    }

    [AvaloniaFact]
    public async Task A_new_order_says_once_that_its_supplier_is_paid_on_delivery()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Okara Pulses Traders");
        var view = shop.Open<PurchaseOrdersPageView>(NavigationDestination.PurchasesOrders);
        var orders = Assert.IsType<PurchaseOrdersPageViewModel>(view.DataContext);
        await StartTests.Until(() => orders.SupplierFilters.Count > 1);
        orders.BeginNew(supplier);
        await StartTests.Until(() => orders.Editor?.SelectedSupplier is not null);
        shop.Window.UpdateLayout();
        // Assert.Single with a predicate: the pays-on-delivery note is shown exactly once.
        Assert.Single(view.GetVisualDescendants().OfType<TextBlock>(), block => block.Text == "Pays on delivery" && block.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task With_batch_numbers_needed_an_expiry_only_product_alone_on_quick_purchase_is_received_by_its_date()
    {
        using Shop shop = await OpenShopAsync();
        // With lot and expiry required on receipt, an expiry-only product is still received by its
        // date alone, six on hand.
        var on = await shop.Host.SettingsAdministration.General.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
            TalroVia.Application.Settings.SettingsCatalog.ReceiveRequiresLotAndExpiry.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            TalroVia.Application.Settings.SettingValue.FromFlag(true), ConsequenceAccepted: true));
        Assert.Equal(GuardVerdict.Executed, on.Verdict);
        Guid supplier = await shop.AddSupplierAsync("Ravi Dairy Distributors");
        Guid yogurt = (await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Saffron Yogurt 500g", Price = Money.FromDecimal(240m, shop.Host.BaseCurrency), UnitCode = "piece", ExpiryTracked = true,
        })).Result.ProductUid;
        var quick = Assert.IsType<QuickPurchasePageViewModel>(shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick).DataContext);
        await quick.LoadAsync();
        quick.SelectedSupplier = quick.SupplierOptions.Single(option => Equals(option.Key, supplier));
        await quick.ChooseScanAsync(yogurt);
        var line = Assert.Single(quick.Lines);
        (line.Quantity.Text, line.Cost.Text) = ("6", "190");
        line.ExpiryDate = new DateOnly(2027, 1, 20);
        quick.PaidText = "0";
        await quick.SaveAsync();
        Assert.True(quick.IsDone, line.Problem + "|" + shop.Said());
        Assert.Equal(6m, shop.OnHand(yogurt));
    }

    [AvaloniaFact]
    public async Task A_batch_only_product_alone_on_receive_goods_shows_its_batch_box_and_is_received_into_the_number_typed()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Ravi Dairy Distributors");
        Guid syrup = (await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Panadol Syrup 60ml", Price = Money.FromDecimal(150m, shop.Host.BaseCurrency), UnitCode = "piece", BatchTracked = true,
        })).Result.ProductUid;
        var receipts = Assert.IsType<GoodsReceivedPageViewModel>(shop.Open<GoodsReceivedPageView>(NavigationDestination.PurchasesReceipts).DataContext);
        var editor = await receipts.BeginNewAsync(supplier);
        await editor.AddProductAsync(syrup);
        var line = Assert.Single(editor.Lines);
        shop.Window.UpdateLayout();
        // A batch-only product still shows its lot box. The batch is created under the number
        // typed.
        var lot = shop.Window.GetVisualDescendants().OfType<ProductLineGrid>().Single().GetVisualDescendants().OfType<TextBox>().Single(box => box.Classes.Contains("line-lot"));
        Assert.True(lot.IsEffectivelyVisible);
        lot.Text = "PX-301";
        (line.Quantity.Text, line.Cost.Text) = ("3", "118");
        await editor.SaveAsync();
        while (receipts.Editor is { IsCostDialogOpen: true } asked)
            await asked.AnswerCostAsync();
        await StartTests.Until(() => receipts.IsDocument, () => "received: " + shop.Said() + "|" + receipts.Editor?.Refusal);
        Assert.NotNull(shop.Host.BatchRecords.FindByNumber(syrup, "PX-301"));
    }

    [AvaloniaFact]
    public async Task A_refused_supplier_link_keeps_the_suppliers_tab_in_view_with_its_row()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Lahore Tea Depot");
        Guid tea = await shop.AddProductAsync("Lipton Yellow Label 190g", "8964000123464");
        var products = Assert.IsType<ProductsPageViewModel>(shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts).DataContext);
        await StartTests.Until(() => products.IsLoaded);
        ProductsViewModel page = products.Page;
        page.BeginEdit(tea);
        var tab = page.SuppliersTab!;
        await tab.Loading;
        tab.SelectedSupplierOption = tab.SupplierOptions.Single(option => Equals(option.Key, supplier));
        tab.AddChosen();
        // An agreed cost of 0 is refused. The form stays on the suppliers tab, and the row keeps
        // its 0.
        Assert.Single(tab.Rows).AgreedText = "0";
        await page.SaveAsync();
        Assert.Contains("That cost cannot be used", shop.Said());
        Assert.Equal((int)ProductFormTab.Suppliers, page.SelectedTab);
        Assert.Equal("0", Assert.Single(tab.Rows).AgreedText);
    }

    [AvaloniaFact]
    public async Task A_group_s_price_grid_names_its_group_and_its_back_link_returns_to_the_price_lists()
    {
        using Shop shop = await OpenShopAsync();
        var saved = await shop.Host.CustomerAdmin.SaveGroup.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Domain.Customers.CustomerGroup(Guid.Empty, "Kiryana Traders", string.Empty, null));
        var view = shop.Open<TalroVia.Presentation.Features.PriceLists.PriceListsPageView>(NavigationDestination.ProductsPriceLists);
        var page = Assert.IsType<TalroVia.Presentation.Features.PriceLists.PriceListsPageViewModel>(view.DataContext);
        // The group's price grid opens with a header named for the group. Its back button leaves
        // the grid.
        await page.OpenGroupAsync(saved.Result.Uid);
        await StartTests.Until(() => page.HasGroup, () => page.GridRefusal + "|" + page.Refusal);
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();
        var header = view.GetVisualDescendants().OfType<RecordHeader>().Single(each => each.Name == "GridHeader");
        Assert.Equal("Kiryana Traders", header.Title);
        header.GetVisualDescendants().OfType<Button>().Single(button => button.IsEffectivelyVisible && Equals(button.Content, "Back to price lists"))
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        await StartTests.Until(() => !page.IsGrid);
    }

    [AvaloniaFact]
    public async Task A_group_s_editor_does_not_say_a_group_with_customers_has_none_and_shows_its_saved_colour()
    {
        using Shop shop = await OpenShopAsync();
        // A group with a saved colour and two customers. The editor must not say it has none and
        // must select the saved colour.
        var group = new TalroVia.Domain.Customers.CustomerGroup(Guid.NewGuid(), "Kiryana Traders", string.Empty, null, Colour: "#16A34A");
        shop.Host.CustomerGroups.Add(group);
        foreach (var (name, phone) in new[] { ("Bilal Ahmed", "03001112233"), ("Farah Naz", "03004445566") })
            await shop.Host.CustomerAdmin.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Customers.CustomerEdit { Name = name, Phone = phone, GroupUid = group.Uid });
        var view = shop.Open<TalroVia.Presentation.Features.CustomerGroups.CustomerGroupsView>(NavigationDestination.CustomerGroups);
        var groups = Assert.IsType<TalroVia.Presentation.Features.CustomerGroups.CustomerGroupsViewModel>(view.DataContext);
        await groups.OpenGroupAsync(group.Uid);
        await StartTests.Until(() => groups.TotalRows == 2);
        groups.BeginEditGroup();
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();
        Assert.DoesNotContain("No customers", groups.EditorNotice);
        // The colour list is found by its ItemsSource being the model's ColourChoices.
        var colours = view.GetVisualDescendants().OfType<ListBox>().Single(list => ReferenceEquals(list.ItemsSource, groups.ColourChoices));
        Assert.Equal("#16A34A", Assert.IsType<TalroVia.Presentation.Features.CustomerGroups.GroupColourChoice>(colours.SelectedItem).Hex);
        // Cancelling a typed change asks in words before it leaves.
        groups.DiscountField.Text = "5";
        groups.RequestCloseEditor();
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), block => block.IsEffectivelyVisible && block.Text == "Leave without saving?");
    }

    [AvaloniaFact]
    public async Task A_quick_purchase_shows_under_quick_purchases_and_counts_as_one_delivery()
    {
        using Shop shop = await OwingShopAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open<ReportFamilyPageView>(NavigationDestination.ReportsSuppliers).DataContext);
        // TileAsync selects a report, waits until it is ready, and returns the text of the tile
        // with the given label.
        async Task<string> TileAsync(string report, string label)
        {
            family.Select(report);
            ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
            await StartTests.Until(() => tab.IsReady, () => tab.State.ToString());
            return tab.Tiles.Single(tile => tile.Label == label).Text;
        }
        Assert.Contains("4,250", await TileAsync("rpt-sup-001", "Quick purchases"));
        Assert.Equal("1", await TileAsync("rpt-sup-005", "Deliveries"));
    }

    [AvaloniaFact]
    public async Task A_used_bill_number_is_said_in_words_a_voided_one_is_not_and_the_void_reads_as_one_on_the_statement()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Karachi Oil Mills");
        Guid oil = await shop.AddProductAsync("Cooking Oil 1L", "8964000123464");
        await shop.BuyOnCreditAsync(supplier, oil);
        // A delivery of four oil at 425, which is 1,700, to be billed separately from the 4,250
        // quick purchase.
        var received = await shop.Host.Purchasing.Receive.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new ReceiveGoods(
            Guid.NewGuid(), supplier, null, shop.Host.Locations.ListOf(shop.Host.BranchUid).First().Uid, null, "DN-502", null,
            [new TalroVia.Domain.Procurement.GoodsReceiptLine(oil, TalroVia.Core.Quantities.Quantity.FromDecimal(4m, shop.Host.StockedProducts.Find(oil)!.Value.BaseUnit), Money.FromDecimal(425m, shop.Host.BaseCurrency))]));
        var view = shop.Open<PurchaseBillsPageView>(NavigationDestination.PurchasesBills);
        var bills = Assert.IsType<PurchaseBillsPageViewModel>(view.DataContext);
        await bills.EnterForReceiptAsync(received.Result.ReceiptUid);
        await StartTests.Until(() => bills.IsEnter && bills.EnterLines.Count == 1, () => "enter: " + shop.Said());
        // "kom-4410" matches the earlier "KOM-4410" despite the case, so the duplicate notice
        // shows.
        bills.TheirNumber = "kom-4410";
        shop.Window.UpdateLayout();
        InlineNotice notice = view.GetVisualDescendants().OfType<InlineNotice>().Single(shown => shown.Name == "EnterDuplicate");
        Assert.True(notice.IsEffectivelyVisible);
        Assert.Equal("A bill with this number from this supplier is already entered.", notice.Text);

        // The quick purchase's bill voided, its number no longer stands.
        bills.TheirNumber = "KOM-4411";
        Assert.True(await bills.SaveAsync(), bills.EnterRefusal);
        await bills.BackToListAsync();
        await StartTests.Until(() => bills.Rows.Count == 2, () => "bills: " + shop.Said());
        // The 4,250 row is the quick purchase's bill. Once voided, its number no longer counts as
        // used.
        await bills.OpenAsync(bills.Rows.Single(row => row.Total.Contains("4,250")));
        bills.BeginVoid();
        Assert.True(await bills.VoidAsync(bills.VoidReasons[0]), bills.VoidRefusal);
        Assert.Equal(string.Empty, shop.Host.Suppliers.EarlierBillWith(supplier, "KOM-4410"));

        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open<ReportFamilyPageView>(NavigationDestination.ReportsSuppliers).DataContext);
        family.Select("rpt-sup-004");
        ReportPageViewModel statement = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => !statement.IsLoading && statement.FiltersPanel.Groups.Count > 0, () => statement.State.ToString());
        statement.OpenFilters();
        statement.FiltersPanel.Groups.SelectMany(group => group.Filters).Single(spec => spec.Key == "subject").Choose(new ReportFilterOption(supplier.ToString(), "Karachi Oil Mills"));
        statement.FiltersPanel.Apply();
        await StartTests.Until(() => statement.IsReady, () => statement.State.ToString());
        // The statement shows a row whose second value reads Bill voided.
        Assert.Contains(statement.Sheet!.Body, row => row.Values[1].Text == "Bill voided");
    }

    [AvaloniaFact]
    public async Task A_quick_purchase_on_a_bill_number_already_used_names_the_earlier_bill_when_done()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Lahore Wholesale Traders");
        Guid ghee = await shop.AddProductAsync("Kisan Ghee 1kg", "8964000551012");
        await shop.BuyOnCreditAsync(supplier, ghee);
        var quick = Assert.IsType<QuickPurchasePageViewModel>(shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick).DataContext);
        await quick.LoadAsync();
        quick.SelectedSupplier = quick.SupplierOptions.Single(option => Equals(option.Key, supplier));
        await quick.ChooseScanAsync(ghee);
        (Assert.Single(quick.Lines).Quantity.Text, quick.Lines[0].Cost.Text) = ("6", "640");
        (quick.BillNumber, quick.PaidText) = ("kom-4410", "0");
        await quick.SaveAsync();
        Assert.True(quick.IsDone);
        Assert.Equal("Bill kom-4410 looks like KOM-4410, entered earlier. Check that it was not entered twice.", quick.DoneWarning);
    }

    [AvaloniaFact]
    public async Task A_carton_s_own_barcode_on_quick_purchase_adds_one_carton()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Hamid Traders");
        Guid water = await shop.AddProductAsync("Aqua Water 500ml", "8964000111213");
        // A carton of 24 saved as a pack level of the water, with its own barcode.
        var carton = new TalroVia.Domain.Catalog.PackLevel(Guid.NewGuid(), water, "carton", 24, Money.FromDecimal(1150m, shop.Host.BaseCurrency), null, true, true, false, false, false, 1);
        shop.Host.PackLevels.Save([carton]);
        await shop.Host.Catalog.AssignBarcode.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new AssignBarcodeRequest(water, "18964000111220", 1, carton.Uid));
        var view = shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick);
        var quick = Assert.IsType<QuickPurchasePageViewModel>(view.DataContext);
        await quick.LoadAsync();
        quick.SelectedSupplier = quick.SupplierOptions.Single(option => Equals(option.Key, supplier));
        shop.Window.UpdateLayout();
        ProductPicker picker = view.GetVisualDescendants().OfType<ProductPicker>().Single();
        picker.Box!.Focus();
        picker.Box.Text = "18964000111220";
        await StartTests.Until(() => picker.Model.Rows.Count == 1);
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
        await StartTests.Until(() => quick.Lines.Count == 1, shop.Said);
        // Entering the carton's barcode in the picker adds one line counted in cartons.
        Assert.Equal("carton", Assert.Single(quick.Lines).SelectedPackChoice.UnitCode);
    }

    [AvaloniaFact]
    public async Task A_new_order_s_date_box_shows_the_order_s_date()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Faisalabad Grain Company");
        var view = shop.Open<PurchaseOrdersPageView>(NavigationDestination.PurchasesOrders);
        var orders = Assert.IsType<PurchaseOrdersPageViewModel>(view.DataContext);
        await StartTests.Until(() => orders.SupplierFilters.Count > 1);
        orders.BeginNew(supplier);
        PurchaseOrderEditorViewModel editor = Assert.IsType<PurchaseOrderEditorViewModel>(orders.Editor);
        await StartTests.Until(() => editor.SelectedSupplier is not null);
        shop.Window.UpdateLayout();
        DatePickerBox box = view.GetVisualDescendants().OfType<DatePickerBox>().Single(each => each.Name == "OrderDate");
        // The date box text is read with the editor's DateRule and must equal the order date.
        Assert.True(((TalroVia.Core.Input.DateRule)editor.DateRule).TryRead(box.Text ?? string.Empty, out DateOnly shown), box.Text);
        Assert.Equal(editor.OrderDate, shown);
    }

    [AvaloniaFact]
    public async Task A_storekeeper_s_purchase_order_shows_no_blank_button()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Multan Spice House");
        Guid masala = await shop.AddProductAsync("Chaat Masala 100g", "8964000123471");
        var orders = Assert.IsType<PurchaseOrdersPageViewModel>(shop.Open<PurchaseOrdersPageView>(NavigationDestination.PurchasesOrders).DataContext);
        await StartTests.Until(() => orders.SupplierFilters.Count > 1);
        orders.BeginNew(supplier);
        PurchaseOrderEditorViewModel editor = Assert.IsType<PurchaseOrderEditorViewModel>(orders.Editor);
        await StartTests.Until(() => editor.SelectedSupplier is not null);
        await editor.AddFoundAsync(new PurchaseFoundProduct(masala, "Chaat Masala 100g", string.Empty));
        editor.Lines.Cast<PurchaseOrderLineViewModel>().Single().Quantity.Text = "6";
        Assert.NotNull(await editor.SaveDraftAsync());
        // A storekeeper with a PIN is signed in, and a new shell and window are opened for them.
        var keeper = await shop.Host.UserAdministration.CreateUserWithPinAsync(shop.Host.Permissions.BeginActionAs(), new NewUser { Username = "nadeem", DisplayName = "Nadeem Abbas" }, "7243".AsMemory());
        shop.Host.UserRoles.Assign(keeper.UserUid!.Value, ShippedRoles.StorekeeperUid);
        shop.Host.Permissions.SignIn(keeper.UserUid.Value);
        var (shown, shell, window) = StartTests.OpenShell(shop.Host);
        Assert.True(shell.NavigateTo(NavigationDestination.PurchasesOrders));
        window.Content = shown.Last();
        var page = (PurchaseOrdersPageViewModel)((Control)window.Content).DataContext!;
        await page.OpenOrderAsync(editor.OrderUid!.Value);
        window.UpdateLayout();
        Assert.Contains(window.GetVisualDescendants().OfType<Button>(), button => button.IsEffectivelyVisible && Equals(button.Content, page.PrintLabel));
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<Button>(), button => button.IsEffectivelyVisible && Equals(button.Content, string.Empty));
        // This window is closed here, since the Shop's Dispose closes only its own.
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_storekeeper_s_delivery_shows_no_blank_button()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Gujranwala Soap Traders");
        Guid soap = await shop.AddProductAsync("Lifebuoy Soap 100g", "8964000771018");
        var received = await shop.Host.Purchasing.Receive.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new ReceiveGoods(
            Guid.NewGuid(), supplier, null, shop.Host.Locations.ListOf(shop.Host.BranchUid).First().Uid, null, "DN-771", null,
            [new TalroVia.Domain.Procurement.GoodsReceiptLine(soap, TalroVia.Core.Quantities.Quantity.FromDecimal(12m, shop.Host.StockedProducts.Find(soap)!.Value.BaseUnit), Money.FromDecimal(95m, shop.Host.BaseCurrency))]));
        Assert.Equal(GuardVerdict.Executed, received.Verdict);
        var keeper = await shop.Host.UserAdministration.CreateUserWithPinAsync(shop.Host.Permissions.BeginActionAs(), new NewUser { Username = "imran", DisplayName = "Imran Yousaf" }, "5318".AsMemory());
        shop.Host.UserRoles.Assign(keeper.UserUid!.Value, ShippedRoles.StorekeeperUid);
        shop.Host.Permissions.SignIn(keeper.UserUid.Value);
        var (shown, shell, window) = StartTests.OpenShell(shop.Host);
        Assert.True(shell.NavigateTo(NavigationDestination.PurchasesReceipts));
        window.Content = shown.Last();
        var page = (GoodsReceivedPageViewModel)((Control)window.Content).DataContext!;
        // The storekeeper opens the delivery, and no visible button is blank.
        Assert.True(await page.OpenDocumentAsync(received.Result.ReceiptUid));
        window.UpdateLayout();
        Assert.True(page.IsDocument);
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<Button>(), button => button.IsEffectivelyVisible && Equals(button.Content, string.Empty));
        window.Close();
    }

    /// <summary>Aqua Water 500ml with a carton of 24 on its own barcode 18964000111220.</summary>
    private static async Task<Guid> WaterInCartonsAsync(Shop shop)
    {
        // Water with a carton of 24 on its own barcode, shared by the carton tests.
        Guid water = await shop.AddProductAsync("Aqua Water 500ml", "8964000111213");
        var carton = new TalroVia.Domain.Catalog.PackLevel(Guid.NewGuid(), water, "carton", 24, Money.FromDecimal(1150m, shop.Host.BaseCurrency), null, true, true, false, false, false, 1);
        shop.Host.PackLevels.Save([carton]);
        await shop.Host.Catalog.AssignBarcode.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new AssignBarcodeRequest(water, "18964000111220", 1, carton.Uid));
        return water;
    }

    /// <summary>Types the carton's barcode in the view's entry box and presses Enter on the row it finds.</summary>
    private static async Task PickCartonAsync(Shop shop, Control view)
    {
        // Types the carton barcode in the EntryProduct picker, waits for one match, and presses
        // Enter.
        ProductPicker picker = view.GetVisualDescendants().OfType<ProductPicker>().Single(each => each.Name == "EntryProduct");
        picker.Box!.Focus();
        picker.Box.Text = "18964000111220";
        await StartTests.Until(() => picker.Model.Rows.Count == 1);
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
    }

    [AvaloniaFact]
    public async Task A_carton_s_own_barcode_on_goods_received_adds_the_typed_count_of_cartons()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Hamid Traders");
        await WaterInCartonsAsync(shop);
        var view = shop.Open<GoodsReceivedPageView>(NavigationDestination.PurchasesReceipts);
        var editor = await Assert.IsType<GoodsReceivedPageViewModel>(view.DataContext).BeginNewAsync(supplier);
        shop.Window.UpdateLayout();
        await PickCartonAsync(shop, view);
        await StartTests.Until(() => editor.EntryPick is not null, shop.Said);
        // A count of 2 typed in the entry row adds a line of two cartons.
        editor.EntryQuantity = "2";
        await editor.AddEntryAsync();
        Assert.Equal("carton", Assert.Single(editor.Lines).SelectedPackChoice.UnitCode);
        Assert.Equal("2", editor.Lines[0].Quantity.Text);
    }

    [AvaloniaFact]
    public async Task A_carton_s_own_barcode_on_a_new_order_adds_the_typed_count_of_cartons()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Hamid Traders");
        await WaterInCartonsAsync(shop);
        var view = shop.Open<PurchaseOrdersPageView>(NavigationDestination.PurchasesOrders);
        var orders = Assert.IsType<PurchaseOrdersPageViewModel>(view.DataContext);
        await StartTests.Until(() => orders.SupplierFilters.Count > 1);
        orders.BeginNew(supplier);
        PurchaseOrderEditorViewModel editor = Assert.IsType<PurchaseOrderEditorViewModel>(orders.Editor);
        await StartTests.Until(() => editor.SelectedSupplier is not null);
        shop.Window.UpdateLayout();
        await PickCartonAsync(shop, view);
        await StartTests.Until(() => editor.EntryPick is not null, shop.Said);
        // A count of 3 on a new order adds a line of three cartons.
        editor.EntryQuantity = "3";
        Assert.True(await editor.AddEntryAsync(), shop.Said());
        PurchaseOrderLineViewModel line = editor.Lines.Cast<PurchaseOrderLineViewModel>().Single();
        Assert.Equal("carton", line.SelectedPackChoice?.UnitCode);
        Assert.Equal("3", line.Quantity.Text);
    }

    [AvaloniaFact]
    public async Task An_order_expected_before_its_order_date_is_refused_in_words()
    {
        using Shop shop = await OpenShopAsync();
        Guid supplier = await shop.AddSupplierAsync("Sialkot Beverages Depot");
        Guid juice = await shop.AddProductAsync("Shezan Apple Juice 1L", "8964000551029");
        var orders = Assert.IsType<PurchaseOrdersPageViewModel>(shop.Open<PurchaseOrdersPageView>(NavigationDestination.PurchasesOrders).DataContext);
        await StartTests.Until(() => orders.SupplierFilters.Count > 1);
        orders.BeginNew(supplier);
        PurchaseOrderEditorViewModel editor = Assert.IsType<PurchaseOrderEditorViewModel>(orders.Editor);
        await StartTests.Until(() => editor.SelectedSupplier is not null);
        await editor.AddFoundAsync(new PurchaseFoundProduct(juice, "Shezan Apple Juice 1L", string.Empty));
        editor.Lines.Cast<PurchaseOrderLineViewModel>().Single().Quantity.Text = "12";
        // An expected date seven days before the order date is refused: the order is not saved,
        // and the toast says why.
        editor.ExpectedOn = editor.OrderDate!.Value.AddDays(-7);
        await editor.SaveDraftAsync();
        Assert.Null(editor.OrderUid);
        Assert.Contains("The expected date cannot be before the order date.", shop.Said());
    }

    [AvaloniaFact]
    public async Task A_bill_due_on_the_seventh_day_ahead_later_in_the_day_counts_in_the_suppliers_week_tile()
    {
        using Shop shop = await OpenShopAsync();
        // Eight days of terms on a bill received yesterday, five minutes later in the day than
        // now, fall due seven days ahead. Ten at 425 gives 4,250.00 on the week tile.
        Guid supplier = await shop.AddSupplierAsync("Karachi Oil Mills", termsDays: 8);
        Guid oil = await shop.AddProductAsync("Cooking Oil 1L", "8964000123464");
        var money = (decimal amount) => Money.FromDecimal(amount, shop.Host.BaseCurrency);
        // Received yesterday a few minutes later in the day than now, so eight days of terms fall due seven days ahead.
        var bought = await shop.Host.Procurement.Record.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new RecordPurchase(
            supplier, shop.Host.Locations.ListOf(shop.Host.BranchUid).First().Uid, "KOM-4411", string.Empty,
            [new TalroVia.Domain.Procurement.PurchaseLine(oil, TalroVia.Core.Quantities.Quantity.FromDecimal(10m, shop.Host.StockedProducts.Find(oil)!.Value.BaseUnit), money(425m), money(0m))],
            money(0m), money(0m), null, shop.Host.Clock.Effective.AddDays(-1).AddMinutes(5), string.Empty));
        Assert.True(bought.Verdict == GuardVerdict.Executed && bought.Result.Applied);

        var model = Assert.IsType<SuppliersPageViewModel>(shop.Open<SuppliersPageView>(NavigationDestination.PurchasesSuppliers).DataContext);
        await StartTests.Until(() => model.HasTiles && model.Tiles.Any(tile => tile.Key == "week"));
        Assert.Equal("4,250.00", model.Tiles.Single(tile => tile.Key == "week").Text);
    }
}
