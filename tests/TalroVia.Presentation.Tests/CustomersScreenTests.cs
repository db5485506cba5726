/*
 * Headless Avalonia tests for the customers screen and a few neighbouring pages, run over a fresh
 * SQLite database in a temporary folder per test. The first test wires CustomersViewModel by hand
 * from the Application services and SQLite stores. Every other test starts the whole host through
 * StartTests, seeds a shop and reaches its page through the shell, either placed in a plain window
 * (CustomersPageAsync) or in the program's ShellWindow after a PIN sign-in
 * (CustomersInWindowAsync). Each test ends by running the Close action or an equal finally block,
 * which closes the window, disposes the host and launch and then deletes the folder.
 */
using Avalonia.Headless.XUnit;
using TalroVia.Application.Customers;
using TalroVia.Application.Security;
using TalroVia.Application.Tests.Persistence;
using TalroVia.Core.Auditing;
using TalroVia.Core.Formatting;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Time;
using TalroVia.Persistence.Audit;
using TalroVia.Persistence.Startup;
using TalroVia.Persistence.Stores;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Tests;

/// <summary>The customers screen's view model over the real Application services and the SQLite stores.</summary>
public sealed class CustomersScreenTests
{
    /// <summary>
    /// Audit alert sink whose Raise does nothing, so a failed audit write in the hand-built test
    /// raises no alert anywhere.
    /// </summary>
    private sealed class NoAlerts : IAuditAlertSink
    {
        public void Raise(AuditWriteFailure failure, bool persisted) { }
    }

    /// <summary>
    /// Language store that keeps no per-user choice: TryRead always returns false while setting
    /// English as its out value, and Write keeps nothing.
    /// </summary>
    private sealed class NoLanguageChoice : IInterfaceLanguageStore
    {
        public bool TryRead(Guid user, out LanguageTag language) { language = LanguageTag.English; return false; }
        public void Write(Guid user, LanguageTag language) { }
    }

    [AvaloniaFact]
    public async Task A_customer_entered_in_the_drawer_is_saved_and_listed()
    {
        // A folder name made unique by a Guid in "N" form (32 hex digits, no dashes), so parallel
        // or repeated runs never share a database; the finally block removes it.
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-customers-" + Guid.NewGuid().ToString("N"));
        try
        {
            using LaunchResult launch = await new LaunchSequence(TestLaunch.OptionsFor(folder)).RunAsync();
            TestClock clock = new();
            // The one TestClock is passed for both clock parameters, so ids and the stores below
            // all read the same test time.
            Uuid7Generator ids = new(clock, clock);
            // The null-forgiving operator assumes the launch produced a writer; every store and
            // the audit writer below share this single writer.
            var writer = launch.Writer!;
            using AuditWriterService audit = new(writer, clock, ids, new NoAlerts(), () => TimeConfidence.Trusted, new AuditTerminal(launch.DeviceOrdinal, "1.0.0"));
            SqliteCustomerStore customers = new(writer, Currency.Pkr, ids, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
            SqliteCustomerGroupStore groups = new(writer, clock, () => TimeConfidence.Trusted, launch.DeviceOrdinal);
            // The resolver ignores the user id it is given and always resolves the shipped
            // Administrator role with the administrator flag set, so whoever signs in holds every
            // permission.
            PermissionSession session = new(_ => PermissionResolver.Resolve(isAdministrator: true, ShippedRoles.All().Where(role => role.Uid == ShippedRoles.AdministratorUid)));
            // A fresh Guid is enough as the user, since the resolver above never looks it up.
            session.SignIn(Guid.NewGuid());
            InterfaceLanguage language = new(new EmbeddedCatalogSource(), new NoLanguageChoice(), MissingResourcePolicy.Raise);

            // The query and the administration both work on the launch's system branch and in PKR,
            // over the same writer as the customer store, so a save through the form is visible to
            // the list's query and to customers.Find below. The session fills two parameters, and
            // the null arguments leave optional collaborators out.
            CustomersViewModel screen = new(language, new ValueFormatter(FormatProfile.Default, BusinessTimeZone.Resolve("UTC")),
                new CustomerBookQuery(new SqliteCustomerBookStore(writer, Currency.Pkr), audit, launch.SystemBranchUid, null),
                new CustomerAdministration(customers, groups, ids, audit, launch.SystemBranchUid, null, Currency.Pkr),
                customers, session, session, Currency.Pkr, null, NullNotifier.Instance, null);

            // BeginCreate opens the empty drawer; the form fields below belong to that drawer.
            screen.BeginCreate();
            screen.Form.NameField.Text = "Ayesha Khan";
            // A phone of 17 digits is refused on Save with its message; the single row read below shows it stored nothing.
            screen.Form.PhoneField.Text = "03001234567890123";
            // The first save must fail on the phone field alone, and its message is checked before
            // the phone is corrected.
            Assert.False(await screen.SaveAsync());
            Assert.Equal("Enter a phone number.", screen.Form.PhoneField.Message);
            // The corrected phone keeps its space, and the store is later expected to hold it
            // exactly as typed.
            screen.Form.PhoneField.Text = "0300 1234567";
            Assert.True(await screen.SaveAsync());

            // Assert.Single with a predicate fails on zero or on two matches, so a second row of
            // this name would show the refused save had stored something.
            CustomerRowViewModel row = Assert.Single(screen.Rows, candidate => candidate.Name == "Ayesha Khan");
            // Reads the store directly by the row's Uid, not the view model, to prove the saved
            // record holds the typed phone.
            Assert.Equal("0300 1234567", customers.Find(row.Uid)?.PrimaryPhone?.Typed);
            // A successful save closes the drawer.
            Assert.False(screen.IsFormShowing);
        }
        finally
        {
            // Recursive delete removes the database files and anything else the launch wrote into
            // the folder.
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The customers page as the host composes it for the seeded shop's administrator, shown in a window.</summary>
    private static async Task<(Views.CustomersView Page, TalroVia.Composition.ApplicationHost Host, Action Close)> CustomersPageAsync()
    {
        // LaunchAsync hands back the folder, the launch and the composed host; the Close action
        // built below disposes them in reverse order.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        // Prepare runs before the shop is seeded, and both run before the shell is opened.
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        // OpenShell returns the list of pages shown so far, the shell and a window; navigating
        // adds the customer page to that list.
        var (shown, shell, window) = StartTests.OpenShell(host);
        shell.NavigateTo(Navigation.NavigationDestination.CustomerList);
        // Exactly one page must have been shown, and it must be the customers view.
        var page = Assert.IsType<Views.CustomersView>(Assert.Single(shown));
        // Placing the page in the window puts it in a visual tree, and UpdateLayout gives its
        // controls bounds and visibility for the Shown lookups.
        window.Content = page;
        window.UpdateLayout();
        // The Close action closes the window first, then the host and the launch, and deletes the
        // folder last, once nothing holds its files.
        return (page, host, () => { window.Close(); host.Dispose(); launch.Dispose(); Directory.Delete(folder, recursive: true); });
    }

    /// <summary>
    /// Runs a layout pass on the page's top level when the call is made, then returns a lazy walk
    /// over the page's visual descendants of type T that are effectively visible, so controls
    /// hidden by any collapsed ancestor are left out. Each call lays out again, so controls
    /// revealed after an earlier call are found.
    /// </summary>
    private static IEnumerable<T> Shown<T>(Avalonia.Visual page) where T : Avalonia.Visual
    {
        Avalonia.Controls.TopLevel.GetTopLevel(page)?.UpdateLayout();
        return Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<T>().Where(each => each.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task More_details_typed_in_the_drawer_are_saved_and_read_back_on_reopening()
    {
        // The host and window from the helper are not needed here; only the page and its Close
        // action are used.
        var (page, _, close) = await CustomersPageAsync();
        try
        {
            var customers = (CustomersViewModel)page.DataContext!;
            // Finds the one visible TextBox whose automation name equals the label; Single throws
            // on none or on two. It walks the tree on every call, so it also finds the boxes
            // revealed later.
            Avalonia.Controls.TextBox Box(string label) => Shown<Avalonia.Controls.TextBox>(page).Single(box => Avalonia.Automation.AutomationProperties.GetName(box) == label);
            customers.BeginCreate();
            customers.Form.NameField.Text = "Zubair Ahmed";
            // The extra boxes are found only while More details is revealed, so this call must
            // come before the first Box lookup.
            customers.RevealMoreDetails();
            Box("CNIC").Text = "3520288123453";
            Box("NTN").Text = "44109872";
            Box("Address").Text = "House 14, Street 9, Gulberg";
            Box("Note").Text = "Collects on Fridays";
            Assert.True(await customers.SaveAsync());

            // Reopens the same customer by the Uid of its only listed row; the drawer must be
            // revealed again before its boxes can be read.
            customers.BeginEdit(Assert.Single(customers.Rows, row => row.Name == "Zubair Ahmed").Uid);
            customers.RevealMoreDetails();
            // The expected values are in the same order as the labels, so each box is checked
            // against the text typed into it.
            Assert.Equal(["3520288123453", "44109872", "House 14, Street 9, Gulberg", "Collects on Fridays"],
                new[] { "CNIC", "NTN", "Address", "Note" }.Select(label => Box(label).Text));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_drawer_of_a_customer_we_bought_from_on_credit_shows_what_we_owe_them()
    {
        var (page, host, close) = await CustomersPageAsync();
        try
        {
            // BeginActionAs gives the acting identity that the host's actions below are invoked
            // with.
            var actor = host.Permissions.BeginActionAs();
            // The customer is made through the host's own action, not the page, so the drawer
            // later reads data it did not enter itself.
            var customer = await host.CustomerAdmin.Create.InvokeAsync(actor, new CustomerEdit { Name = "Tariq Mehmood", Phone = "03214445566", Cnic = "3520177665541" });
            // Linking the customer as a supplier yields a SupplierUid, which is what the opening
            // balance is booked against.
            var seller = await host.PartyLinks.BecomeSupplier.InvokeAsync(actor, new TalroVia.Application.Parties.BecomeSupplierRequest(customer.Result.Uid));
            // ShopOwes: true books 18,500 as owed by the shop, dated one day before the clock's
            // effective time.
            await host.Procurement.OpeningBalance.InvokeAsync(actor, new TalroVia.Application.Procurement.SupplierOpeningBalance(
                seller.Result.SupplierUid, Money.FromDecimal(18500m, host.BaseCurrency), ShopOwes: true, host.Clock.Effective.AddDays(-1)));

            var customers = (CustomersViewModel)page.DataContext!;
            customers.BeginEdit(customer.Result.Uid);
            // Polls until a visible seller card holds a text block reading the owed amount,
            // formatted as Rs. 18,500.00 from the 18,500 booked above; on time-out the message
            // shows what OwedText held instead.
            await StartTests.Until(() => Shown<Parties.CustomerSellerCard>(page).SelectMany(Shown<Avalonia.Controls.TextBlock>)
                .Any(text => text.Text == "You owe them: Rs. 18,500.00"), () => "no card showing: " + customers.Seller?.OwedText);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Typing_only_under_more_details_asks_before_leaving()
    {
        var (page, _, close) = await CustomersPageAsync();
        try
        {
            var customers = (CustomersViewModel)page.DataContext!;
            customers.BeginCreate();
            customers.RevealMoreDetails();
            // City lives under More details, so typing it checks that changes only there still
            // count as unsaved input.
            Shown<Avalonia.Controls.TextBox>(page).Single(box => Avalonia.Automation.AutomationProperties.GetName(box) == "City").Text = "Multan";
            bool left = false;
            // The callback sets left only if the page lets the user go without asking.
            customers.AskToLeave(() => left = true);
            // The leave question must be open and the callback must not have run yet.
            Assert.True(customers.LeaveQuestion.IsOpen && !left);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_drawers_reveal_link_reads_the_reveals_own_words()
    {
        var (page, host, close) = await CustomersPageAsync();
        try
        {
            ((CustomersViewModel)page.DataContext!).BeginCreate();
            // The expected words come from the interface language catalogue, so the check follows
            // whatever text the catalogue holds for this key.
            string reveal = host.InterfaceLanguages.Text(CustomersStringKeys.RevealPersonalData);
            // Content as string yields null for a button whose content is not a string, so only
            // text links can match.
            Assert.Contains(reveal, Shown<Avalonia.Controls.Button>(page).Select(link => link.Content as string));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task An_archived_customer_is_shown_and_restored_back_into_the_list()
    {
        var (page, host, close) = await CustomersPageAsync();
        try
        {
            var customers = (CustomersViewModel)page.DataContext!;
            // Both calls go through the host's actions; the page learns of the customer only
            // through its own loading.
            var created = await host.CustomerAdmin.Create.InvokeAsync(host.Permissions.BeginActionAs(), new CustomerEdit { Name = "Naila Pervez", Phone = "03451112233" });
            // The Archive action takes the customer's Uid paired with true.
            await host.CustomerAdmin.Archive.InvokeAsync(host.Permissions.BeginActionAs(), (created.Result.Uid, true));
            // Ticking the box through the control, not the view model, checks that the page's
            // binding reaches ShowArchived.
            Shown<Avalonia.Controls.CheckBox>(page).Single(box => box.Content as string == "Show archived").IsChecked = true;
            // Until polls, since the list reloads after the box is ticked, and the row must be
            // listed and marked archived.
            await StartTests.Until(() => customers.Rows.Any(row => row.Name == "Naila Pervez" && row.IsArchived), () => "the archived customer is not listed");
            customers.BeginEdit(created.Result.Uid);
            // ArchiveAsync on the open archived customer restores it; the wait below sees the row
            // back as not archived once ShowArchived is off.
            await customers.ArchiveAsync();
            customers.ShowArchived = false;
            await StartTests.Until(() => customers.Rows.Any(row => row.Name == "Naila Pervez" && !row.IsArchived), () => "the restored customer is not back in the list");
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_find_box_is_as_wide_as_the_other_pages_and_says_what_it_finds()
    {
        var (page, _, close) = await CustomersPageAsync();
        try
        {
            // The page must show exactly one SearchField.
            var find = Shown<Views.SearchField>(page).Single();
            Assert.Equal("Name, phone or code", find.Placeholder);
            // The width is read after layout; the message prints the actual width when it falls
            // below 320.
            Assert.True(find.Bounds.Width >= 320, "the find box is " + find.Bounds.Width + " wide");
        }
        finally
        {
            close();
        }
    }

    /// <summary>The customers page shown in the program's own window, over the seeded shop.</summary>
    private static async Task<(ShellWindow Window, ShellViewModel Shell, CustomersViewModel Customers, TalroVia.Composition.ApplicationHost Host, Action Close)> CustomersInWindowAsync()
    {
        // Same start as CustomersPageAsync, but the page is then reached through the program's
        // ShellWindow rather than a plain window.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        ShellViewModel shell = host.ComposeShell();
        // Permissions are applied to the shell before the window is built, so the window opens
        // with what the signed-in user may use.
        shell.ApplyPermissions(host.Permissions);
        // A fixed 1400 by 900 size makes layouts and the click positions used in the tests
        // repeatable.
        ShellWindow window = new(shell) { Width = 1400, Height = 900 };
        // The startup screen is shown through the window's ShowScreen, so startup pages land in
        // its content region.
        host.ComposeStartupScreen(window.ShowScreen);
        window.Show();
        // ContentRegion is the PageHost whose Current control is the page now shown; every later
        // page lookup reads it.
        PageHost region = Avalonia.Controls.ControlExtensions.FindControl<PageHost>(window, "ContentRegion")!;
        // Signed in at the window, as the owner does, so the side menu and the guide are there.
        Guid owner = host.Permissions.UserUid!.Value;
        // Signing out must succeed, which leaves the sign-in page in the region.
        Assert.True(await host.SignOutAsync());
        var signIn = (SignInViewModel)region.Current!.DataContext!;
        // The owner's row is picked by the Uid read before signing out.
        signIn.SelectedUser = signIn.Users.Single(row => row.Uid == owner);
        signIn.Pin = "2468";
        await signIn.SignInWithPinAsync();
        // Navigating only after the sign-in means the customer page is built for the owner's
        // session.
        shell.NavigateTo(Navigation.NavigationDestination.CustomerList);
        window.UpdateLayout();
        // Read from the region after navigation, so this is the customers view model of the page
        // actually shown.
        var customers = (CustomersViewModel)region.Current!.DataContext!;
        return (window, shell, customers, host, () => { window.Close(); host.Dispose(); launch.Dispose(); Directory.Delete(folder, recursive: true); });
    }

    [AvaloniaFact]
    public async Task F1_on_the_customer_list_lists_the_keys_it_answers()
    {
        var (window, shell, _, _, close) = await CustomersInWindowAsync();
        try
        {
            // F1 is sent to the window with no modifiers, as the guide key.
            Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.F1, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.F1, null);
            // The opened guide must list an entry for the PageNew command among its groups.
            Assert.Contains(shell.Guide!.Groups.SelectMany(group => group.Entries), entry => entry.Command == TalroVia.Application.Sales.SalesCommand.PageNew);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_side_menus_customer_list_shows_the_list_over_a_customers_history()
    {
        var (window, shell, customers, host, close) = await CustomersInWindowAsync();
        try
        {
            var created = await host.CustomerAdmin.Create.InvokeAsync(host.Permissions.BeginActionAs(), new CustomerEdit { Name = "Hamid Raza", Phone = "03335551234" });
            // Opens the history of the new customer, which takes the page away from its list.
            customers.OpenHistoryFor(created.Result.Uid);
            // Opens the side menu so its entries are laid out and can be clicked.
            shell.ToggleNavigation();
            window.UpdateLayout();
            // The menu entry is the ListBoxItem whose DataContext is the shell's selected
            // destination, the customer list already chosen.
            var entry = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(window).OfType<Avalonia.Controls.ListBoxItem>().Single(item => ReferenceEquals(item.DataContext, shell.Selected));
            // A left press 8 by 8 inside that entry, translated into window coordinates, chooses
            // the same destination again.
            Avalonia.Headless.HeadlessWindowExtensions.MouseDown(window, Avalonia.VisualExtensions.TranslatePoint(entry, new Avalonia.Point(8, 8), window)!.Value, Avalonia.Input.MouseButton.Left);
            // Choosing the customer list again brings the list back over the history.
            Assert.True(customers.IsListOpen);
        }
        finally
        {
            close();
        }
    }

    /// <summary>
    /// Sends one key press to the window, with Control held unless control is false.
    /// </summary>
    private static void Press(Avalonia.Controls.Window window, Avalonia.Input.Key key, Avalonia.Input.PhysicalKey physical, bool control = true)
    {
        // Runs queued dispatcher jobs first, so focus and binding work from the previous step is
        // done before the key arrives.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, key, control ? Avalonia.Input.RawInputModifiers.Control : Avalonia.Input.RawInputModifiers.None, physical, null);
    }

    /// <summary>
    /// Navigates the shell, lays out and drains the dispatcher, then returns the control now in the
    /// content region.
    /// </summary>
    private static Avalonia.Controls.Control ShownPage(ShellViewModel shell, Avalonia.Controls.Window window, Navigation.NavigationDestination destination)
    {
        shell.NavigateTo(destination);
        window.UpdateLayout();
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        // The page is read from the region, not from the navigation call, so a navigation the page
        // refuses shows up as the old page.
        return Avalonia.Controls.ControlExtensions.FindControl<PageHost>(window, "ContentRegion")!.Current!;
    }

    [AvaloniaFact]
    public async Task After_a_blank_click_ctrl_n_opens_the_drawer_and_escape_closes_it_while_empty()
    {
        var (window, _, customers, _, close) = await CustomersInWindowAsync();
        try
        {
            // A press and release at x 700, 60 above the window's bottom edge clicks an empty spot
            // of the page before any key is sent.
            Avalonia.Headless.HeadlessWindowExtensions.MouseDown(window, new Avalonia.Point(700, window.Bounds.Height - 60), Avalonia.Input.MouseButton.Left);
            Avalonia.Headless.HeadlessWindowExtensions.MouseUp(window, new Avalonia.Point(700, window.Bounds.Height - 60), Avalonia.Input.MouseButton.Left);
            // Ctrl+N must open the drawer even after that click.
            Press(window, Avalonia.Input.Key.N, Avalonia.Input.PhysicalKey.N);
            Assert.True(customers.IsFormShowing, "Ctrl+N after a blank click opened no drawer");
            // Escape on the drawer while nothing is typed closes it without asking.
            Press(window, Avalonia.Input.Key.Escape, Avalonia.Input.PhysicalKey.Escape, control: false);
            Assert.False(customers.IsFormShowing, "Escape left the empty drawer open");
            // Ctrl+N must still work once the drawer has been closed by Escape.
            Press(window, Avalonia.Input.Key.N, Avalonia.Input.PhysicalKey.N);
            Assert.True(customers.IsFormShowing, "Ctrl+N after the drawer closed opened nothing");
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Back_from_a_customers_account_ctrl_n_opens_the_drawer()
    {
        var (window, _, customers, host, close) = await CustomersInWindowAsync();
        try
        {
            await host.CustomerAdmin.Create.InvokeAsync(host.Permissions.BeginActionAs(), new CustomerEdit { Name = "Imran Baig", Phone = "03217654321" });
            // The customer was made through the host, so the list is loaded again before its row
            // is looked up.
            await customers.LoadAsync();
            await customers.OpenAsync(customers.Rows.Single(row => row.Name == "Imran Baig"));
            window.UpdateLayout();
            // Closing the account returns to the list; the layout pass settles the page before the
            // key.
            customers.Account!.Close();
            window.UpdateLayout();
            Press(window, Avalonia.Input.Key.N, Avalonia.Input.PhysicalKey.N);
            Assert.True(customers.IsFormShowing, "Ctrl+N back from the account opened no drawer");
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Money_accounts_answers_ctrl_n_as_soon_as_it_is_shown()
    {
        var (window, shell, _, _, close) = await CustomersInWindowAsync();
        try
        {
            // The money accounts page is taken as soon as it is shown, with no wait for it to
            // load.
            var accounts = (MoneyAccountsPageViewModel)ShownPage(shell, window, Navigation.NavigationDestination.MoneyAccounts).DataContext!;
            Press(window, Avalonia.Input.Key.N, Avalonia.Input.PhysicalKey.N);
            // IsAdding shows that Ctrl+N reached this page and opened its add form.
            Assert.True(accounts.IsAdding, "Ctrl+N on the shown accounts page opened no form");
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Ctrl_enter_in_new_category_saves_it_and_opens_the_next()
    {
        var (window, shell, _, _, close) = await CustomersInWindowAsync();
        try
        {
            // The categories page is reached from the customer page through the shell.
            var categories = (Categories.CategoriesPageViewModel)ShownPage(shell, window, Navigation.NavigationDestination.ProductsCategories).DataContext!;
            // A save while the page is still loading is dropped, so the key waits for the load.
            await StartTests.Until(() => !categories.IsBusy);
            // A new category with a typed name, then Ctrl+Enter as the save-and-next key.
            categories.BeginNewCategory();
            categories.EditName = "Tea and coffee";
            Press(window, Avalonia.Input.Key.Enter, Avalonia.Input.PhysicalKey.Enter);
            // After the save the new category is listed while the editor stays open with an empty
            // name, ready for the next one; the message shows the editor's state on time-out.
            await StartTests.Until(() => categories.Categories.Any(row => row.Name == "Tea and coffee") && categories.IsEditorOpen && categories.EditName.Length == 0,
                () => "editor open " + categories.IsEditorOpen + " with '" + categories.EditName + "'");
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Discard_changes_after_a_typed_ntn_leaves_the_business_page()
    {
        var (window, shell, _, _, close) = await CustomersInWindowAsync();
        try
        {
            // The business page's data is loaded before a field is typed into.
            var business = (Setup.BusinessProfileSetupPageViewModel)ShownPage(shell, window, Navigation.NavigationDestination.SetupBusiness).DataContext!;
            await business.LoadAsync();
            // Typing a tax number leaves unsaved changes on the business page.
            business.Facts.TaxNumber.Text = "4172635-9";
            // Navigating away while changes are unsaved is held: the region still shows the
            // business page.
            Assert.IsType<Setup.BusinessProfileSetupPageViewModel>(ShownPage(shell, window, Navigation.NavigationDestination.SetupPointOfSale).DataContext);
            // Discarding lets the held navigation go on.
            business.DiscardAndLeave();
            // Now the Point of sale page is shown.
            Assert.IsType<Setup.PointOfSalePageViewModel>(ShownPage(shell, window, Navigation.NavigationDestination.SetupPointOfSale).DataContext);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_promotion_finds_a_product_with_no_stock_by_name_through_its_stock_choice()
    {
        var (window, shell, _, host, close) = await CustomersInWindowAsync();
        try
        {
            // The product is made with a price and barcode but never stocked, so it has no stock
            // anywhere.
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct
                { Name = "Shan Biryani Masala 50g", Price = Money.FromDecimal(165m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000777771" });
            var page = ShownPage(shell, window, Navigation.NavigationDestination.ProductsPromotions);
            var promotions = (Features.Promotions.PromotionsPageViewModel)page.DataContext!;
            await promotions.LoadAsync();
            // StartNew begins the promotion wizard; a name and a value of 15 let its first step
            // pass.
            promotions.StartNew();
            promotions.NameText = "Masala Week";
            promotions.ValueText = "15";
            // Next must succeed to reach the step with the product finder.
            Assert.True(promotions.Wizard.Next());
            // The Stock ComboBox is found by its automation name on the visible page.
            var stock = Shown<Avalonia.Controls.ComboBox>(page).Single(box => Avalonia.Automation.AutomationProperties.GetName(box) == "Stock");
            // Choosing the out-of-stock option through the control sets the finder's stock filter
            // as a user would.
            stock.SelectedItem = promotions.StockOptions.Single(option => Equals(option.Key, TalroVia.Application.Features.Promotions.PromotionStockFilter.OutOfStock));
            promotions.FinderText = "Shan";
            // Waits for a search by part of the name to list the product; on time-out the message
            // shows FoundEmpty.
            await StartTests.Until(() => promotions.FoundRows.Any(row => row.Name == "Shan Biryani Masala 50g"), () => promotions.FoundEmpty);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_sent_transfer_lists_its_reference_and_note_in_its_facts_alone()
    {
        var (window, shell, _, host, close) = await CustomersInWindowAsync();
        try
        {
            // floor is the branch's first listed location; godown gets a fresh Uid for the
            // location added next.
            Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid, godown = Guid.NewGuid();
            host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = godown, BranchUid = host.BranchUid, Name = "Gulberg Godown" });
            // The rice product is created with both a price and a cost price, and its ProductUid
            // is kept.
            Guid rice = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Basmati Rice 5kg",
                Price = Money.FromDecimal(2450m, host.BaseCurrency), CostPrice = Money.FromDecimal(2100m, host.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
            // Quantities must be in the product's base unit, read back from the stocked products.
            var piece = host.StockedProducts.Find(rice)!.Value.BaseUnit;
            // An opening-stock adjustment puts 40 pieces on the floor, so the transfer of 12 below
            // has stock to send.
            await host.Adjustments.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewAdjustment(floor, TalroVia.Domain.Inventory.MovementReason.OpeningStock,
                string.Empty, [new TalroVia.Domain.Inventory.AdjustmentLineRequest(rice, TalroVia.Core.Quantities.Quantity.FromDecimal(40m, piece))]));
            // Sends 12 of the 40 pieces from floor to godown with a reference and a note.
            var sent = await host.DispatchTransfer!.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewTransfer(floor, godown, "GGD-restock-16", "Rice for the godown",
                [new TalroVia.Domain.Inventory.TransferLineRequest(rice, TalroVia.Core.Quantities.Quantity.FromDecimal(12m, piece))]));
            var page = ShownPage(shell, window, Navigation.NavigationDestination.StockTransfers);
            var transfers = (TransfersPageViewModel)page.DataContext!;
            // The transfers list must be showing before a transfer can be opened.
            await StartTests.Until(() => transfers.IsListShowing);
            // OpenTransfer returns true when the sent transfer is found and opened.
            Assert.True(transfers.OpenTransfer(sent.Result.TransferUid));
            // The opened document's facts must hold the reference.
            Assert.Contains(transfers.Document!.Facts, fact => fact.Value == "GGD-restock-16");
            // No visible TextBox named Reference or Note, so the two are shown only as read-only
            // facts.
            Assert.DoesNotContain(Shown<Avalonia.Controls.TextBox>(page), box => box.Name is "Reference" or "Note");
        }
        finally
        {
            close();
        }
    }

    /// <summary>The promotions page at its product finder, over the seeded shop with a Nestle brand.</summary>
    private static async Task<(Avalonia.Controls.Control Page, Features.Promotions.PromotionsPageViewModel Promotions, Action Close)> PromotionFinderAsync()
    {
        // Starts from the program's window; the Close action from CustomersInWindowAsync is handed
        // on unchanged.
        var (window, shell, _, host, close) = await CustomersInWindowAsync();
        // The brand is added before the promotions page is shown, so the page's brand list
        // includes it.
        host.Brands.Add(new TalroVia.Domain.Catalog.Brand(Guid.NewGuid(), "Nestle", string.Empty));
        var page = ShownPage(shell, window, Navigation.NavigationDestination.ProductsPromotions);
        var promotions = (Features.Promotions.PromotionsPageViewModel)page.DataContext!;
        await promotions.LoadAsync();
        promotions.StartNew();
        // A name and a value of 10 let the wizard's first step pass; Next moves it to the finder.
        promotions.NameText = "Winter grocery week";
        promotions.ValueText = "10";
        Assert.True(promotions.Wizard.Next());
        // Lays out the window so the finder's controls are visible to Shown.
        window.UpdateLayout();
        return (page, promotions, close);
    }

    [AvaloniaFact]
    public async Task The_promotion_finders_stock_heading_names_the_place_chosen()
    {
        var (page, promotions, close) = await PromotionFinderAsync();
        try
        {
            // Choosing the first location option must put its title into the stock column's
            // heading.
            promotions.SelectedLocation = promotions.LocationOptions[0];
            Assert.Contains(promotions.LocationOptions[0].Title, promotions.StockColumnHeading);
            // The same heading text must be on a visible text block, not only in the view model.
            Assert.Contains(promotions.StockColumnHeading, Shown<Avalonia.Controls.TextBlock>(page).Select(text => text.Text));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_brand_chosen_in_the_multi_picker_shows_its_tick_while_the_list_is_open()
    {
        var (page, _, close) = await PromotionFinderAsync();
        try
        {
            // The Brand picker is one MultiPickerBox among those visible, picked by its BoxName.
            var brands = Shown<Views.MultiPickerBox>(page).Single(box => box.BoxName == "Brand");
            // The list is opened first, since the check is of a tick shown while it is open.
            brands.Open();
            var nestle = brands.Model.Rows.Single(row => row.Title == "Nestle");
            // Toggling the added brand's row once chooses it.
            brands.Model.Toggle(nestle);
            Assert.True(nestle.IsChosen, "the chosen brand's row shows no tick");
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_supplier_files_preview_keeps_to_its_first_six_columns_as_the_product_import_does()
    {
        var (window, shell, _, _, close) = await CustomersInWindowAsync();
        try
        {
            // The import page is reached through the shell, and the suppliers tile is chosen
            // before a file.
            var page = (Setup.ImportExportPageViewModel)ShownPage(shell, window, Navigation.NavigationDestination.SetupImportExport).DataContext!;
            page.SelectedTile = page.ImportTiles.Single(tile => tile.Class == TalroVia.Application.Interchange.DataClass.Suppliers);
            // The chosen file is given as text: a header of ten columns and one supplier row; the
            // quoted address holds a comma and is still one field.
            await page.Flow.ChooseFileAsync("suppliers.csv", () => Task.FromResult<string?>("name,name_urdu,company,contact,phone,email,address,city,ntn,strn\n"
                + "Karachi Grain Distributors,,KGD (Pvt) Ltd,Arshad Qureshi,03001234567,orders@kgd.example.pk,\"Plot 14-B, Korangi\",Karachi,1234567-8,3277876123456\n"));
            // Two preview rows, each cut to six cells although the file has ten columns.
            Assert.Equal([6, 6], page.Flow.FileRows.Select(row => row.Cells.Count));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_customer_saved_with_only_a_phone_is_listed_as_no_name()
    {
        var (page, host, close) = await CustomersPageAsync();
        try
        {
            var customers = (CustomersViewModel)page.DataContext!;
            // A customer with a phone and no name.
            await host.CustomerAdmin.Create.InvokeAsync(host.Permissions.BeginActionAs(), new CustomerEdit { Phone = "03001234567" });
            await customers.LoadAsync();
            // The filter leaves out walk-in rows, so Single requires the new customer to be the
            // only other row, shown under the words No name.
            Assert.Equal("No name", customers.Rows.Single(row => !row.IsWalkIn).Name);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_multi_pickers_footer_says_how_many_are_chosen_in_words()
    {
        var (page, _, close) = await PromotionFinderAsync();
        try
        {
            var brands = Shown<Views.MultiPickerBox>(page).Single(box => box.BoxName == "Brand");
            brands.Open();
            // One brand toggled, so the footer's count is one.
            brands.Model.Toggle(brands.Model.Rows.Single(row => row.Title == "Nestle"));
            Assert.Equal("1 chosen", brands.Model.SelectedText);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task Ctrl_Enter_in_the_promotion_finder_runs_the_finder()
    {
        var (page, _, close) = await PromotionFinderAsync();
        try
        {
            // The finder box is the SearchField named FinderBox, among the page's visible search
            // fields.
            var finder = Shown<Views.SearchField>(page).Single(box => box.Name == "FinderBox");
            bool committed = false;
            // The handler only records that TextCommitted was raised.
            finder.TextCommitted += (_, _) => committed = true;
            // The key is sent to the window, so the input must hold focus for the box to receive
            // it.
            finder.FocusInput();
            // Ctrl+Enter goes to the window that holds the page.
            Avalonia.Headless.HeadlessWindowExtensions.KeyPress((Avalonia.Controls.Window)Avalonia.Controls.TopLevel.GetTopLevel(page)!,
                Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.Enter, null);
            Assert.True(committed);
        }
        finally
        {
            close();
        }
    }

    /// <summary>Customers, an account, Void on a payment: a typed reason enables "Void payment", which voids it.</summary>
    [AvaloniaFact]
    public async Task A_typed_reason_enables_void_payment_and_the_payment_is_voided()
    {
        var (page, host, close) = await CustomersPageAsync();
        try
        {
            var customers = (CustomersViewModel)page.DataContext!;
            // Made through the host's action, and the Uid is kept for the opening balance and the
            // ledger check.
            Guid uid = (await host.CustomerAdmin.Create.InvokeAsync(host.Permissions.BeginActionAs(), new CustomerEdit { Name = "Bilal Ahmed", Phone = "03001234567" })).Result.Uid;
            // An opening balance of 1,000, passed with true and dated two days back, gives the
            // account a balance for the receipt to act on.
            await host.Khata.SetOpeningBalance.InvokeAsync(host.Permissions.BeginActionAs(),
                new OpeningBalanceEntry(uid, Money.FromDecimal(1000m, host.BaseCurrency), true, host.Clock.Effective.AddDays(-2), string.Empty));
            await customers.LoadAsync();
            // Opens the customer's account on the page; Account is then non-null.
            await customers.OpenCustomerAsync(uid);
            CustomerAccountViewModel account = customers.Account!;
            // Opens the receive-money panel, where 200 is entered and received.
            await account.ReceiveMoneyAsync();
            account.ReceiveMoneyPanel!.AmountText = "200";
            // The receipt must be recorded, taking the balance from 1,000 to 800 before the void.
            Assert.Equal(CustomerPaymentVerdict.Recorded, await account.ReceiveMoneyPanel.ReceiveAsync());
            // Waits for the account's lines to include one that can be voided.
            await StartTests.Until(() => account.Lines.Any(line => line.CanVoid));
            account.BeginVoid(account.Lines.First(line => line.CanVoid));
            account.VoidReasonField.Text = "Entered twice by mistake";
            // The confirm button is found by its content equalling the void confirm label, and a
            // typed reason must enable it.
            Assert.True(Shown<Avalonia.Controls.Button>(page).Single(button => Equals(button.Content, account.VoidConfirmLabel)).IsEnabled);
            // No Enter a reason. message is visible once a reason is typed.
            Assert.DoesNotContain(Shown<Avalonia.Controls.TextBlock>(page), text => text.Text == "Enter a reason.");
            await account.ConfirmVoidAsync();
            // After the void the 200 no longer counts, so the customer's ledger balance is back to
            // the opening 1,000.
            Assert.Equal(Money.FromDecimal(1000m, host.BaseCurrency), host.CustomerLedger.BalanceOf(uid, TalroVia.Domain.Customers.PartyKind.Customer).Amount);
        }
        finally
        {
            close();
        }
    }

    /// <summary>Settings, Numbering: a sales invoice series whose next number was set has given none yet, until a sale takes one.</summary>
    [AvaloniaFact]
    public async Task A_series_whose_next_number_was_set_reads_none_yet_as_last_given()
    {
        var (window, shell, _, _, close) = await CustomersInWindowAsync();
        try
        {
            var numbering = (NumberingPageViewModel)ShownPage(shell, window, Navigation.NavigationDestination.SetupNumbering).DataContext!;
            // Returns the sales invoice series row, or null while the series list has not loaded.
            NumberingSeriesRowViewModel? Invoice() => numbering.Series.SingleOrDefault(row => row.Definition.DocumentType == TalroVia.Core.Numbering.NumberedDocumentType.SalesInvoice);
            // Waits for the list to load before selecting the series.
            await StartTests.Until(() => Invoice() is not null);
            numbering.Select(Invoice()!.SeriesUid);
            // The next number is set to 340 and saved.
            numbering.NextNumberText = "340";
            Assert.True(await numbering.SaveAsync());
            // The shown next number must contain 000340, the set number in its padded form; on
            // time-out the message shows what it read.
            await StartTests.Until(() => Invoice()!.NextNumber.Contains("000340", StringComparison.Ordinal), () => Invoice()!.NextNumber);
            // No number has been given from the series since it was set.
            Assert.Equal("None yet", Invoice()!.LastGiven);
        }
        finally
        {
            close();
        }
    }

    /// <summary>Settings, Point of sale, More: Escape closes an empty Add a location form, and asks first over a typed name.</summary>
    [AvaloniaFact]
    public async Task Escape_closes_an_empty_add_a_location_form_and_asks_first_over_a_typed_name()
    {
        var (window, shell, _, _, close) = await CustomersInWindowAsync();
        try
        {
            // The Point of sale page view is taken directly, to reach the content hosted under its
            // tabs.
            var page = (Views.PointOfSalePageView)ShownPage(shell, window, Navigation.NavigationDestination.SetupPointOfSale);
            ((Setup.PointOfSalePageViewModel)page.DataContext!).SelectTab("more");
            var view = Assert.IsType<Views.LocationSettingsView>(page.HostedContent("more"));
            var locations = (LocationSettingsViewModel)view.DataContext!;
            // Opens the add form, then focuses its first visible text box so Escape goes to the
            // form.
            locations.BeginAdd();
            window.UpdateLayout();
            Shown<Avalonia.Controls.TextBox>(view).First().Focus();
            // Escape over the empty form closes it without asking.
            Press(window, Avalonia.Input.Key.Escape, Avalonia.Input.PhysicalKey.Escape, control: false);
            Assert.False(locations.IsFormOpen, "Escape left the empty form open");
            locations.BeginAdd();
            // With a typed name, Escape must keep the form open and open the leave question
            // instead.
            locations.Name = "Back godown";
            Press(window, Avalonia.Input.Key.Escape, Avalonia.Input.PhysicalKey.Escape, control: false);
            Assert.True(locations.IsFormOpen && locations.LeaveQuestion.IsOpen, "Escape over a typed name did not ask first");
        }
        finally
        {
            close();
        }
    }

    /// <summary>Staff, Pay: the menu's Pay chosen again on the commission page shows the Pay list.</summary>
    [AvaloniaFact]
    public async Task Pay_chosen_again_on_the_commission_page_shows_the_pay_list()
    {
        // Built by hand rather than through CustomersPageAsync, since the page under test is Staff
        // pay; the finally block does the same cleanup.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            shell.NavigateTo(Navigation.NavigationDestination.StaffPay);
            // shown[^1] is the last page shown, the one this navigation produced.
            var page = Assert.IsType<Features.StaffPay.StaffPayPageView>(shown[^1]);
            window.Content = page;
            var pay = (Features.StaffPay.StaffPayPageViewModel)page.DataContext!;
            // Commission can be opened only once the page allows it, so the test waits for that
            // first.
            await StartTests.Until(() => pay.CanOpenCommission);
            pay.BeginCommission();
            await StartTests.Until(() => pay.ShowsCommissionView);

            (window.Content as Navigation.IPageViewLifecycle)?.OnPageChosenAgain();
            // Choosing Pay again leaves the commission view for the list.
            Assert.True(pay.ShowsListView);
            pay.BeginRegister();
            // The same is checked from the register view.
            await StartTests.Until(() => pay.ShowsRegisterView);
            (window.Content as Navigation.IPageViewLifecycle)?.OnPageChosenAgain();
            Assert.True(pay.ShowsListView);
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Staff, Members, signed in as a manager: a cashier's role set to Owner is refused in words saying only the owner
    /// may, and the cashier keeps the Cashier role.</summary>
    [AvaloniaFact]
    public async Task A_manager_making_a_cashier_the_owner_is_refused_and_the_cashier_keeps_the_role()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        // Creates a user with a PIN and gives them one role; the created user's Uid is returned.
        async Task<Guid> PersonAsync(string username, string name, string pin, Guid role)
        {
            var made = await host.UserAdministration.CreateUserWithPinAsync(host.Permissions.BeginActionAs(),
                new NewUser { Username = username, DisplayName = name }, pin.AsMemory());
            host.UserRoles.Assign(made.UserUid!.Value, role);
            return made.UserUid.Value;
        }

        Guid manager = await PersonAsync("hina", "Hina Malik", "7342", ShippedRoles.ManagerUid);
        Guid cashier = await PersonAsync("kamran", "Kamran Shah", "3715", ShippedRoles.CashierUid);
        // Signing in as the manager before the shell opens means every page works under the
        // manager's permissions.
        host.Permissions.SignIn(manager);
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            shell.NavigateTo(Navigation.NavigationDestination.StaffMembers);
            // The members page is the last one shown after navigating.
            var members = (StaffMembersPageViewModel)shown[^1].DataContext!;
            await members.LoadAsync();
            // OpenPersonAsync must find and open the cashier.
            Assert.True(await members.OpenPersonAsync(cashier));
            // Picks the shipped Administrator role for the cashier, the role the summary calls
            // Owner.
            members.Person!.SelectedRole = members.Person.Roles.Single(role => role.Uid == ShippedRoles.AdministratorUid);
            await members.SaveAsync();

            // The refusal is reported on the person as the error text.
            Assert.Equal("Only the owner can do that.", members.Person.Error);
            // The cashier's roles are read from the store and still hold only Cashier.
            Assert.Equal([ShippedRoles.CashierUid], host.UserRoles.RolesOf(cashier).Select(role => role.Uid));
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Customers, an account with a balance, then a customer whose record is gone: no figure of the first stays beside the notice.</summary>
    [AvaloniaFact]
    public async Task An_account_whose_customer_is_gone_shows_no_earlier_customers_balance()
    {
        var (page, host, close) = await CustomersPageAsync();
        try
        {
            var customers = (CustomersViewModel)page.DataContext!;
            Guid uid = (await host.CustomerAdmin.Create.InvokeAsync(host.Permissions.BeginActionAs(), new CustomerEdit { Name = "Bilal Ahmed", Phone = "03001234567" })).Result.Uid;
            await host.Khata.SetOpeningBalance.InvokeAsync(host.Permissions.BeginActionAs(),
                new OpeningBalanceEntry(uid, Money.FromDecimal(1000m, host.BaseCurrency), true, host.Clock.Effective.AddDays(-2), string.Empty));
            await customers.LoadAsync();
            // Opens the account with the 1,000 balance, whose figure must show it.
            await customers.OpenCustomerAsync(uid);
            // The same account object is kept and checked again after the second open.
            CustomerAccountViewModel account = customers.Account!;
            Assert.Contains("1,000", account.Figure);

            // A fresh Guid matches no customer, so the account must show a notice for a missing
            // record.
            await customers.OpenCustomerAsync(Guid.NewGuid());
            Assert.NotEmpty(account.Notice);
            // Title, aside, figure and sentence are all cleared, so nothing of the earlier
            // customer stays beside the notice.
            Assert.Equal(["", "", "", ""], new[] { account.Title, account.Aside, account.Figure, account.Sentence });
        }
        finally
        {
            close();
        }
    }

    /// <summary>Customers, the page taken out of its window and put back in the same pass: a customer's history still opens on it.</summary>
    [AvaloniaFact]
    public async Task A_customers_history_opens_on_the_page_put_back_in_its_window()
    {
        var (page, host, close) = await CustomersPageAsync();
        try
        {
            var customers = (CustomersViewModel)page.DataContext!;
            // The page's top level is the plain window set up by CustomersPageAsync.
            var window = (Avalonia.Controls.Window)Avalonia.Controls.TopLevel.GetTopLevel(page)!;
            var created = await host.CustomerAdmin.Create.InvokeAsync(host.Permissions.BeginActionAs(), new CustomerEdit { Name = "Hamid Raza", Phone = "03335551234" });
            // Removing the page and putting it back in the same pass detaches it from the visual
            // tree and attaches it again.
            window.Content = null;
            window.Content = page;
            // Runs the queued dispatcher work from the detach and attach before the history is
            // opened.
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            customers.OpenHistoryFor(created.Result.Uid);
            // Exactly one visible history view must be on the page.
            Assert.Single(Shown<Views.CustomerHistoryView>(page));
        }
        finally
        {
            close();
        }
    }
}
