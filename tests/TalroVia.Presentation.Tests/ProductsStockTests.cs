/*
 * Drives the catalogue, stock, device and till pages end to end in a headless Avalonia window over
 * a newly launched shop. OpenShopAsync launches a host in its own folder, signs in the owner, adds
 * a first stock location and opens the shell, and the Shop record bundles all of that so one using
 * disposes it. Tests move between pages with Shop.Open, which expects the shell to show exactly
 * one control per navigation, then act either on the page's view model or on its visual tree by
 * raising clicks and key presses. Background work is awaited by polling with StartTests.Until,
 * usually with a message builder that explains a timeout.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Catalog;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Core.Identity;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Security;
using TalroVia.Persistence.Startup;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>The Products and Inventory pages as the host composes them, signed in as the administrator, over a fresh shop.</summary>
public sealed class ProductsStockTests
{
    /// <summary>
    /// Holds everything one test opened, so that a single using tears it all down in Dispose. Shown
    /// is the list handed back by StartTests.OpenShell; helpers and tests clear it before an action
    /// and then read what the action added, so the same list instance must stay in use for the
    /// record's whole life. Window is the headless window that each opened page is placed in.
    /// </summary>
    private sealed record Shop(string Folder, LaunchResult Launch, ApplicationHost Host, ShellViewModel Shell, List<Control> Shown, Window Window) : IDisposable
    {
        /// <summary>
        /// Opens a page through the shell's menu navigation and places it in the window, returning
        /// it as the view type the caller expects. A navigation that shows nothing, or more than
        /// one control, fails at Assert.Single rather than later in the test.
        /// </summary>
        public T Open<T>(NavigationDestination destination) where T : Control
        {
            // Cleared first so that the single control found below can only be the one this
            // navigation showed, not a page left from an earlier step of the same test.
            Shown.Clear();
            // NavigateTo answers false when the destination is not taken; the destination's name
            // becomes the failure message, so a hidden or unknown page is named in the report.
            Assert.True(Shell.NavigateTo(destination), destination.ToString());
            // The shell only reports the control; nothing places it on screen in these tests, so
            // it is put in the window here.
            Window.Content = Assert.Single(Shown);
            // Layout builds the templates and visual tree now, so callers can search descendants
            // straight after Open returns.
            Window.UpdateLayout();
            // The type check is made on the same control that sits in the window, so the returned
            // view is the live one, with its DataContext already set.
            return Assert.IsType<T>(Shown[0]);
        }

        /// <summary>
        /// Creates a product sold by the piece at 100 in the base currency through the catalogue's
        /// create action, as the signed-in user. Every call uses the same default barcode, so tests
        /// that add more than one product pass a different barcode for each. A cost price is set
        /// only when one is given and stays null otherwise.
        /// </summary>
        public async Task<Guid> AddProductAsync(string name, string barcode = "8964000123457", decimal? cost = null)
        {
            // Goes through the guarded create action rather than writing to the store, so the
            // product gets whatever follow-up work the action does for a real create.
            var created = await Host.Catalog.Create.InvokeAsync(Host.Permissions.BeginActionAs(),
                new NewProduct { Name = name, Price = Money.FromDecimal(100m, Host.BaseCurrency), UnitCode = "piece", Barcode = barcode,
                    CostPrice = cost is { } each ? Money.FromDecimal(each, Host.BaseCurrency) : null });
            // Only the new product's id goes back; callers look it up in the host's stores when
            // they need its other values.
            return created.Result.ProductUid;
        }

        /// <summary>The barcode labels page the product list's Print labels opens for its listed products.</summary>
        public async Task<TalroVia.Presentation.Features.Labels.BarcodeLabelsPrintTabViewModel> LabelsForListedAsync(int count)
        {
            // The list is opened first because PrintLabels works from the listed rows; the wait
            // needs the caller's exact row count, so passing the wrong count lets the wait run
            // out.
            var list = Assert.IsType<ProductsPageViewModel>(Open<ProductsPageView>(NavigationDestination.ProductsProducts).DataContext).List;
            // The list fills asynchronously after the page opens; printing before the rows are in
            // would hand the labels page fewer products.
            await StartTests.Until(() => list.Rows.Count == count);
            // Cleared so that Shown.Last() below is the control PrintLabels asked the shell to
            // show, not the product list.
            Shown.Clear();
            // PrintLabels reports the labels page through the shell's shown list instead of
            // opening it inside the product page.
            list.PrintLabels();
            // The labels page goes into the window by hand, since it was not reached through Open.
            Window.Content = Shown.Last();
            Window.UpdateLayout();
            // The labels view model is found through DataContext on the window's descendants
            // rather than on the shown control alone, so it is found even when it is set on an
            // inner control; First takes the earliest match in visual-tree order.
            return Window.GetVisualDescendants().Select(each => (each as Control)?.DataContext)
                .OfType<TalroVia.Presentation.Features.Labels.BarcodeLabelsPrintTabViewModel>().First();
        }

        /// <summary>The adjustments' numbering, as Setup → Numbering keeps it.</summary>
        public void NumberAdjustments() => Host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockAdjustment, BranchUid = Host.BranchUid,
            BranchCode = "MAIN", Prefix = "ADJ-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });

        /// <summary>
        /// Tears down in the reverse order of opening. The window closes first and RunJobs lets its
        /// closing work finish on the UI thread; then the host and the launch are disposed, and
        /// only after both is the launch folder deleted, recursively, so the store and any files a
        /// test wrote go with it.
        /// </summary>
        public void Dispose()
        {
            Window.Close();
            // Runs the UI jobs queued by closing the window before the host they may reach is
            // disposed.
            Dispatcher.UIThread.RunJobs();
            Host.Dispose();
            Launch.Dispose();
            // Recursive deletion removes the datastore, pictures, drafts and any receipts folder
            // created inside the launch folder.
            Directory.Delete(Folder, recursive: true);
        }
    }

    /// <summary>
    /// Launches a fresh shop and brings it to the state most tests here begin from: a prepared host
    /// using the Avalonia picture renderer, the owner signed in, one stock location named Shop
    /// floor, and the shell open in a window. Tests that need a seeded shop build their Shop by
    /// hand instead.
    /// </summary>
    private static async Task<Shop> OpenShopAsync()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        // The picture renderer is assigned before Prepare is called on the host.
        host.PictureRenderer = new TalroVia.Presentation.Catalog.AvaloniaPictureRenderer();
        host.Prepare();
        // The owner is signed in before the shell opens, so each guarded action the tests invoke
        // through BeginActionAs runs as that user.
        StartTests.SignInOwner(host);
        // The shop's first stock location, as its location settings would add it.
        host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = Guid.NewGuid(), BranchUid = host.BranchUid, Name = "Shop floor" });
        // The location is added before the shell opens; many tests then read the branch's
        // locations with Single, which only holds while this is the one place unless a test adds
        // another.
        var (shown, shell, window) = StartTests.OpenShell(host);
        // The record takes the parts in the order its Dispose releases them in reverse.
        return new Shop(folder, launch, host, shell, shown, window);
    }

    [AvaloniaFact]
    public async Task A_used_units_carried_brand_warranty_names_its_end_day_in_the_units_passport()
    {
        using Shop shop = await OpenShopAsync();
        // A phone product that takes one code per unit, so each unit is registered with its own
        // serial number and gets a unit passport.
        var phone = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Tecno Spark 20", Price = Money.FromDecimal(42000m, shop.Host.BaseCurrency), UnitCode = "piece",
            SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode, DeviceType = TalroVia.Core.Devices.DeviceType.Phone,
        });
        // The intake below posts opening stock, and the adjustments' numbering series is added
        // before it, as in every test here that posts stock.
        shop.NumberAdjustments();
        // The end day is computed from today's local date plus seven months, so it is always in
        // the future whenever the test runs and the cover is still running.
        DateOnly end = DateOnly.FromDateTime(DateTime.Now).AddMonths(7);
        // The product defines no warranty covers of its own, so the cover end is stored under
        // DeviceWarranty.BrandWarrantyKey rather than under a cover name.
        var facts = new DeviceFacts { CoverEnds = new Dictionary<string, DateOnly> { [DeviceWarranty.BrandWarrantyKey] = end } };
        // Registers one used unit at the branch's first location, with the facts carrying the
        // brand cover's end day.
        var intake = await shop.Host.Serials.Register.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new SerialIntake(Guid.NewGuid(),
            shop.Host.Locations.ListOf(shop.Host.BranchUid).First().Uid,
            [new DeviceIntakeRow(phone.Result.ProductUid, [new DeviceCode("TS20SN0001", DeviceCodeKind.SerialNumber)], DeviceCondition.Used, Facts: facts)], Reason: MovementReason.OpeningStock));
        // On failure the message joins the intake's verdict and each line's verdict, so a refused
        // line is named in the report.
        Assert.True(intake.Result!.Registered, intake.Result.Verdict + ": " + string.Join(",", intake.Result.Lines.Select(line => line.Verdict)));

        // The devices page is reached through the menu, so it is composed by the host as a user
        // would see it.
        var page = Assert.IsType<SerialNumbersPageViewModel>(shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices).DataContext);
        // Opening by the typed serial code loads the unit and fills its passport rows.
        await page.OpenUnitAsync("TS20SN0001");
        // The expected text is produced by the unit's own formatter, so the check follows whatever
        // date format the shop uses rather than a fixed spelling of the day.
        Assert.Contains(page.Unit.Passport.Rows, row => row.PlainValue.Contains(page.Unit.Formatter.BusinessDate(end), StringComparison.Ordinal));
    }


    [AvaloniaFact]
    public async Task The_products_entry_of_the_menu_opens_the_product_list()
    {
        using Shop shop = await OpenShopAsync();
        // The product is created before the page opens, so the page's first read must already
        // include it.
        Guid product = await shop.AddProductAsync("Basmati Rice 5kg");

        var page = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var model = Assert.IsType<ProductsPageViewModel>(page.DataContext);
        // Rows arrive from an asynchronous read; the failure message shows the list's refusal text
        // and its row count, telling an empty read apart from a refused one.
        await StartTests.Until(() => model.List.Rows.Any(row => row.ProductUid == product), () => model.List.Refusal + "|" + model.List.Rows.Count);
    }

    /// <summary>
    /// Clicks the last visible button whose content equals the label. RunJobs and UpdateLayout
    /// first let bindings and templates produce the buttons; Last picks the final match in
    /// visual-tree order when the same label shows more than once. The click is raised as a routed
    /// event, with no pointer input or hit-testing, and the second RunJobs lets the handlers'
    /// posted work run before the caller checks.
    /// </summary>
    private static void Press(Control view, string label)
    {
        Dispatcher.UIThread.RunJobs();
        view.UpdateLayout();
        // Equals on Content matches only buttons whose content is the label text itself; a button
        // whose content is a composed element is not found this way.
        view.GetVisualDescendants().OfType<Button>().Last(button => button.IsEffectivelyVisible && Equals(button.Content, label))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Work the click handler posted back to the UI thread runs here, so a caller's immediate
        // check sees its effect.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task The_details_panel_lists_a_barcode_that_names_no_pack()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Basmati Rice 1kg", "8961000100011");
        // The panel is built by hand with its own formatter in UTC and a picture loader that
        // returns an empty map, so only the host's product details decide what it shows.
        ProductDetailsPanelViewModel panel = new(shop.Host.InterfaceLanguages,
            new TalroVia.Core.Formatting.ValueFormatter(TalroVia.Core.Formatting.FormatProfile.Default, TalroVia.Core.Time.BusinessTimeZone.Resolve("UTC")),
            shop.Host.ProductDetails, () => shop.Host.Permissions.BeginActionAs(), _ => new Dictionary<Guid, Avalonia.Media.Imaging.Bitmap>());
        // Loading by id fills the barcode list among the rest of the panel.
        await panel.ShowAsync(product);
        // The product's one barcode was given with no pack, and it must still appear, exactly
        // once, in the panel's list.
        Assert.Equal("8961000100011", Assert.Single(panel.Barcodes).Value);
    }

    [AvaloniaFact]
    public async Task A_product_made_on_the_form_keeps_its_barcode_is_edited_and_archived()
    {
        using Shop shop = await OpenShopAsync();
        // The shop has no products yet, so the list settles into its empty state.
        var view = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var model = Assert.IsType<ProductsPageViewModel>(view.DataContext);
        // IsEmptyShop turns true only once the list's read has found nothing; the empty card and
        // its button exist from then on.
        await StartTests.Until(() => model.List.IsEmptyShop);
        // The empty shop's card shows its one action, which opens a blank form.
        var first = view.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PART_Primary");
        // The primary action has to be visible, not merely present in the tree, before it is
        // clicked.
        Assert.True(first.IsEffectivelyVisible);
        first.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Opening the form happens synchronously with the click: IsPageOpen is checked at once,
        // with no wait.
        Assert.True(model.IsPageOpen);
        // Later steps talk to the form's own view model, which the page model exposes as Page.
        ProductsViewModel page = model.Page;

        // A price alone, with no name: the save is refused for a missing mandatory field.
        page.Price = "450";
        // The save button is found by the form's own SaveLabel text, so the test follows the
        // labels wherever they come from.
        Press(view, page.SaveLabel);
        await StartTests.Until(() => page.HasStatus);
        // The expected status is read through the page's localiser, so the check compares against
        // the same string key the form uses.
        Assert.Equal(page.Localiser.Text(TalroVia.Presentation.Localisation.ProductsStringKeys.RefusedMandatory), page.Status);
        // A refused save leaves the form without a product id; nothing was created.
        Assert.Null(page.ProductUid);

        page.Name = "Basmati Rice 5kg";
        // Typed in the box and saved at once, without leaving the box first.
        page.Barcode = "8964000123457";
        // This save carries both the name and the barcode typed just before it.
        Press(view, page.SaveLabel);
        // The product id appears on the form once the create has gone through.
        await StartTests.Until(() => page.ProductUid is not null);
        Guid product = page.ProductUid!.Value;
        // The refused save's issued code went with its refusal: the product holds the typed code alone.
        Assert.Equal("8964000123457", Assert.Single(shop.Host.Barcodes.ForProduct(product)).Value);

        // A second save of the same product, changing only its price.
        page.Price = "475";
        // The save reopens the product once its follow-up writes are back, a moment after the store holds the price.
        bool saved = false;
        // Changed is raised when the save is done; the wait below needs both the stored price and
        // this flag, so the archive does not start while the price save is still running.
        page.Changed += (_, _) => saved = true;
        Press(view, page.SaveLabel);
        // Waits on the store's price, not on the form, so the save is known to have been written.
        await StartTests.Until(() => shop.Host.Products.Find(product)?.RetailPrice == Money.FromDecimal(475m, shop.Host.BaseCurrency) && saved,
            () => "the price save did not finish");

        // Archive does not act at once: it opens a confirmation, checked on the next line.
        Press(view, page.ArchiveLabel);
        Assert.True(page.IsArchiveOpen);
        // The confirmation's own button performs the archive.
        Press(view, page.ArchiveConfirmLabel);
        // The form closes once the archive's answer is back, a moment after the store holds it.
        await StartTests.Until(() => shop.Host.Products.Find(product)?.State == TalroVia.Domain.Catalog.ProductState.Archived && !model.IsPageOpen,
            () => "the archived product's form stayed open");
    }

    [AvaloniaFact]
    public async Task A_product_opens_from_the_dashboard_a_category_and_its_stock_movements()
    {
        using Shop shop = await OpenShopAsync();
        // The category id is chosen here so the category and the product can be tied together and
        // found again later.
        Guid rice = Guid.NewGuid();
        // The category is added directly to the category store, bypassing any page, and the
        // product is then created in it.
        shop.Host.Categories.Add(new TalroVia.Domain.Catalog.Category(rice, "Rice", string.Empty, null, string.Empty, 0, null));
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Basmati Rice 5kg", Price = Money.FromDecimal(450m, shop.Host.BaseCurrency), UnitCode = "piece", CategoryUid = rice });
        // The product id is what each landing below is checked against.
        Guid product = created.Result.ProductUid;

        // Runs one way of reaching the products page and waits until that page has loaded and
        // shows what the caller expects. Shown is cleared first so the last control is the page
        // this action opened; that control must be a ProductsPageView whose DataContext is the
        // products page model.
        async Task Lands(Action open, Func<ProductsPageViewModel, bool> shows)
        {
            shop.Shown.Clear();
            open();
            var model = Assert.IsType<ProductsPageViewModel>(Assert.IsType<ProductsPageView>(shop.Shown.Last()).DataContext);
            // Both loading and the caller's condition are needed: a loaded page may not yet show
            // the opened product or its filtered rows.
            await StartTests.Until(() => model.IsLoaded && shows(model));
        }

        // The dashboard is reached through the menu, so its OpenProduct goes through the shell
        // like a user's click.
        var dashboard = Assert.IsType<ProductsDashboardViewModel>(shop.Open<ProductsDashboardView>(NavigationDestination.ProductsDashboard).DataContext);
        // From the dashboard, the product itself must be open on the form.
        await Lands(() => dashboard.OpenProduct(product), model => model.Page.ProductUid == product);

        // The categories page reads its categories asynchronously.
        var categories = Assert.IsType<TalroVia.Presentation.Categories.CategoriesPageViewModel>(shop.Open<TalroVia.Presentation.Categories.CategoriesPageView>(NavigationDestination.ProductsCategories).DataContext);
        // The category added above must be listed before its row can be used to open products.
        await StartTests.Until(() => categories.Categories.Any(row => row.Uid == rice));
        // From a category, the products page opens as a list that includes this product.
        await Lands(() => categories.OpenProducts(categories.Categories.First(row => row.Uid == rice)), model => model.List.Rows.Any(row => row.ProductUid == product));

        // The stock page is another route into the same product.
        var stock = Assert.IsType<StockOnHandViewModel>(shop.Open<StockOnHandView>(NavigationDestination.StockOnHand).DataContext);
        // Selecting the product on the stock page fills its movements first.
        stock.OpenProduct(product);
        // The movements' own OpenProduct leads to the product form for the same product.
        await Lands(() => stock.Movements!.OpenProduct(), model => model.Page.ProductUid == product);
    }

    /// <summary>
    /// Sets the search text and awaits the search itself, so the rows are current when it returns;
    /// the same list comes back for use in asserts.
    /// </summary>
    private static async Task<ProductListViewModel> SearchAsync(ProductListViewModel list, string text)
    {
        list.SearchText = text;
        await list.SearchAsync();
        return list;
    }

    /// <summary>The product page, composed by the host, with the product open on it.</summary>
    private static async Task<(ProductsPageView View, ProductsViewModel Page)> EditAsync(Shop shop, Guid product)
    {
        // The page is reached through the menu, as with every page in these tests.
        var view = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var model = Assert.IsType<ProductsPageViewModel>(view.DataContext);
        // The edit begins only once the page reports it has loaded.
        await StartTests.Until(() => model.IsLoaded);
        // BeginEdit loads the product into the form; callers that need the loaded values wait on
        // ProductUid themselves.
        model.Page.BeginEdit(product);
        // The form's view model comes back beside the view, so tests can both click in the view
        // and read the form.
        return (view, model.Page);
    }

    /// <summary>
    /// Selects the tab whose header equals the text. A TabControl only puts the selected tab's
    /// content in the visual tree, so later searches for check boxes, combo boxes and buttons on
    /// that tab depend on this selection and the layout after it.
    /// </summary>
    private static void ShowTab(Control view, string header)
    {
        // Bindings and templates are brought up to date before the tab items are searched.
        Dispatcher.UIThread.RunJobs();
        view.UpdateLayout();
        // Single fails if no tab, or more than one tab, carries that header.
        view.GetVisualDescendants().OfType<TabItem>().Single(tab => Equals(tab.Header, header)).IsSelected = true;
        // The selection's content is created and bound here, then laid out on the next line.
        Dispatcher.UIThread.RunJobs();
        view.UpdateLayout();
    }

    [AvaloniaFact]
    public async Task A_pack_of_twelve_added_on_the_product_page_is_saved_archived_and_restored()
    {
        using Shop shop = await OpenShopAsync();
        // The product starts with no packs, so the form will hold only the row added below.
        Guid product = await shop.AddProductAsync("Tapal Danedar 95g");
        var (view, page) = await EditAsync(shop, product);
        // Pressing add pack stages one new pack row on the form.
        Press(view, page.AddPackLabel);
        var row = Assert.Single(page.PackRows);
        // The first unit offered is taken; which unit does not matter to this test.
        row.UnitOption = row.UnitOptions.First();
        (row.HoldsText, row.BarcodeText, row.PriceText) = ("12", "8964000555019", "1100");
        // The save goes on past the pack's barcode (its default flags, then the product reopened) before it is done.
        bool saved = false;
        // Changed marks the end of the whole save, which goes on after the pack's barcode is
        // written.
        page.Changed += (_, _) => saved = true;
        Press(view, page.SaveLabel);
        // The failure message shows the flag, the form status, the row's save, barcode and unit
        // errors, its result text and the number of stored packs, so a stuck save can be told
        // apart from a refused one.
        await StartTests.Until(() => shop.Host.Barcodes.Find("8964000555019")?.PackUid is not null && saved,
            () => $"{saved}|{page.Status}|{row.SaveError}|{row.BarcodeError}|{row.UnitError}|{row.ResultText}|{shop.Host.PackLevels.ForProduct(product).Count}");
        // Exactly one pack level is stored for the product.
        var level = Assert.Single(shop.Host.PackLevels.ForProduct(product));
        // The pack's sell price is the 1100 typed on the row.
        Assert.Equal(Money.FromDecimal(1100m, shop.Host.BaseCurrency), level.SellPrice);
        // The barcode typed on the row points at that pack, not at the product's base unit.
        Assert.Equal(level.Uid, shop.Host.Barcodes.Find("8964000555019")?.PackUid);
        // Editing again rebuilds the pack rows from the store.
        page.BeginEdit(product);
        // Reopened, the pack shows the barcode it holds.
        Assert.Equal("8964000555019", Assert.Single(page.PackRows).BarcodeText);

        Dispatcher.UIThread.RunJobs();
        view.UpdateLayout();
        // The remove button shows no text; it is found by its tooltip, which is the single row's
        // RemoveLabel.
        view.GetVisualDescendants().OfType<Button>().Single(button => Equals(ToolTip.GetTip(button), Assert.Single(page.PackRows).RemoveLabel))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Removing a row only marks it; the archive is written by this save.
        Press(view, page.SaveLabel);
        // The active pack count for the product drops to zero once the save is written.
        await StartTests.Until(() => shop.Host.PackLevels.ForProduct(product).Count == 0);
        // The archived pack is then offered on the form.
        await StartTests.Until(() => page.HasArchivedPacks);
        // Opening the archived packs line shows each archived pack with its restore button.
        Press(view, page.ArchivedPacksLine);
        // Restore only marks the pack; the save below writes it back.
        Press(view, page.RestorePackLabel);
        Press(view, page.SaveLabel);
        // The restored pack counts as active again.
        await StartTests.Until(() => shop.Host.PackLevels.ForProduct(product).Count == 1);
    }

    [AvaloniaFact]
    public async Task A_pack_archived_by_a_save_whose_added_pack_is_refused_is_not_marked_for_archiving_again()
    {
        using Shop shop = await OpenShopAsync();
        // The box and carton units are seeded into the unit store so that pack levels can name
        // them.
        new UnitSeeder(shop.Host.Units).Seed([TalroVia.Domain.Catalog.ShippedUnits.ByCode("box")!, TalroVia.Domain.Catalog.ShippedUnits.ByCode("carton")!]);
        Guid tea = await shop.AddProductAsync("Tapal Danedar 95g");
        // A box of six at 560, saved straight into the pack store, gives the form one existing
        // pack to remove.
        var box = new TalroVia.Domain.Catalog.PackLevel(Guid.NewGuid(), tea, "box", 6, Money.FromDecimal(560m, shop.Host.BaseCurrency), null, true, true, false, false, false, 1);
        shop.Host.PackLevels.Save([box]);
        // The form opens with the box as its only pack row.
        var (view, page) = await EditAsync(shop, tea);
        // The box row is marked for archiving, and a carton is then staged, so one save does both.
        page.RemovePack(Assert.Single(page.PackRows));
        Press(view, page.AddPackLabel);
        // The carton is the one staged row, told apart from the box row by IsStaged.
        var carton = Assert.Single(page.PackRows, row => row.IsStaged);
        // The carton unit is picked by its key among the offered units.
        carton.UnitOption = carton.UnitOptions.Single(option => Equals(option.Key, "carton"));
        (carton.HoldsText, carton.PriceText) = ("24", "2200");
        // Another computer adds a carton meanwhile, so this one's carton is refused after the box is archived.
        shop.Host.PackLevels.Save([new TalroVia.Domain.Catalog.PackLevel(Guid.NewGuid(), tea, "carton", 24,
            Money.FromDecimal(2200m, shop.Host.BaseCurrency), null, true, true, false, false, false, 2)]);
        // The save ends refused for its carton, so completion is watched through Changed rather
        // than through a stored state.
        bool saved = false;
        page.Changed += (_, _) => saved = true;
        Press(view, page.SaveLabel);
        // On a timeout the form's status is the message.
        await StartTests.Until(() => saved, () => page.Status);
        // The box was archived by this same save even though the carton was refused.
        Assert.True(shop.Host.PackLevels.ForProduct(tea, includeArchived: true).Single(level => level.Uid == box.Uid).IsArchived);
        // The carton row shows its save error after the refusal.
        Assert.Contains(page.PackRows, row => row.HasSaveError);
        // Since the box's archive was already written, no row may still show as marked for
        // archiving; a second save would otherwise try to archive it again.
        Assert.DoesNotContain(page.PackRows, row => row.IsMarkedArchived);
    }

    [AvaloniaFact]
    public async Task A_save_with_a_pack_holding_one_is_refused_and_its_summary_line_leads_to_the_pack()
    {
        using Shop shop = await OpenShopAsync();
        // The product has no packs, so the added row is the only one.
        Guid product = await shop.AddProductAsync("Rooh Afza 800ml");
        var (view, page) = await EditAsync(shop, product);
        Press(view, page.AddPackLabel);
        var row = Assert.Single(page.PackRows);
        // The first unit offered is enough; the refusal below comes from the holds figure.
        row.UnitOption = row.UnitOptions.First();
        (row.HoldsText, row.PriceText) = ("1", "550");
        // A pack that holds one is refused before anything is written.
        Press(view, page.SaveLabel);
        // The refusal shows as an error summary; on a timeout the form's status is the message.
        await StartTests.Until(() => page.HasErrorSummary, () => page.Status);
        // The summary line is a button whose text is the error itself; pressing it leads to the
        // offending pack.
        Press(view, Assert.Single(page.ErrorSummary).Text);
        // Focus lands inside the pack rows list, named ProductPackRows in the view.
        await StartTests.Until(() => view.GetVisualDescendants().OfType<ItemsControl>().Single(each => each.Name == "ProductPackRows").IsKeyboardFocusWithin);
        // The refused save wrote no pack level.
        Assert.Empty(shop.Host.PackLevels.ForProduct(product));
        // The same row is kept, with what else was typed; only holds changes, from 1 to 6.
        row.HoldsText = "6";
        Press(view, page.SaveLabel);
        // The corrected save stores the pack.
        await StartTests.Until(() => shop.Host.PackLevels.ForProduct(product).Count == 1, () => page.Status);
    }

    [AvaloniaFact]
    public async Task A_products_picture_stays_when_the_product_is_saved_again()
    {
        using Shop shop = await OpenShopAsync();
        // These bytes go in as the product's picture with media type image/png; the test only
        // compares them for equality afterwards.
        byte[] png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        // The picture is given at creation, so it is already stored when the form opens.
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Tapal Danedar 95g", Price = Money.FromDecimal(110m, shop.Host.BaseCurrency), UnitCode = "piece", Image = png, ImageMediaType = "image/png",
        });
        Guid product = created.Result.ProductUid;
        var (view, page) = await EditAsync(shop, product);
        // Only the price changes on the form; the picture is not touched.
        page.Price = "115";
        bool saved = false;
        // Changed marks the end of the save.
        page.Changed += (_, _) => saved = true;
        Press(view, page.SaveLabel);
        await StartTests.Until(() => saved);
        // The new price proves the save was written.
        Assert.Equal(Money.FromDecimal(115m, shop.Host.BaseCurrency), shop.Host.Products.Find(product)?.RetailPrice);
        // The stored picture bytes are exactly those given at creation, so saving the form did not
        // drop or replace them.
        Assert.Equal(png, shop.Host.Products.Find(product)?.Image);
    }

    /// <summary>
    /// A plain Fact, not AvaloniaFact: the fetcher is built directly with a test clock and a
    /// background scheduler, with no window.
    /// </summary>
    [Fact]
    public async Task A_picture_fetch_the_main_computer_declines_waits_an_hour_and_says_the_pictures_are_missing_there()
    {
        // The test clock is never moved in this test, so any wait the fetcher starts has not run
        // out when the second run comes.
        var clock = new TalroVia.Application.Tests.Persistence.TestClock();
        using var scheduler = new BackgroundScheduler(clock);
        int asked = 0;
        // The fetcher is given delegates: one that always answers true, a fixed picture count, and
        // a fetch that counts its calls and answers that the coordinator declined.
        using var fetcher = new ProductPictureFetcher(_ => Task.FromResult(true), () => new ProductPictureCount(3, 1), (_, _) =>
        {
            // Each call is counted, so the number of times the main computer was asked can be
            // checked.
            asked++;
            return Task.FromResult(new TalroVia.Sync.SharedReconcileOutcome(TalroVia.Sync.SharedReconcileReason.Join, 2, 0, 0, [],
                TalroVia.Sync.ReplicationRefusalReason.CoordinatorDeclined));
        }, clock, scheduler, TalroVia.Core.Diagnostics.NullLog.Instance);

        // The first run asks and is declined.
        await fetcher.RunAsync(CancellationToken.None);
        // The second run comes at the same clock time as the first.
        await fetcher.RunAsync(CancellationToken.None);

        // Only the first run asked: after the decline, the second run did not call the fetch
        // delegate.
        Assert.Equal(1, asked);
        // The state read back says the pictures are missing on the main computer.
        Assert.Equal(TalroVia.Application.Sync.ProductPictureState.NotOnMainComputer, fetcher.Read().State);
    }

    [AvaloniaFact]
    public async Task Reset_levels_asks_and_then_clears_the_stored_levels()
    {
        using Shop shop = await OpenShopAsync();
        // The product starts with no reorder levels.
        Guid product = await shop.AddProductAsync("Sugar 1kg");
        var reorder = Assert.IsType<ReorderPageViewModel>(shop.Open<ReorderPageView>(NavigationDestination.StockReorder).DataContext);
        // The reorder page settles into either its no-levels state or its list; on a timeout its
        // refusal text is the message.
        await StartTests.Until(() => reorder.IsNoLevels || reorder.HasList, () => reorder.Refusal);
        reorder.OpenLevels();
        // The levels editor finds the product by the start of its name.
        reorder.Levels.AddText = "Sugar";
        await reorder.Levels.SearchAsync();
        // The single product found is added as a levels row.
        reorder.Levels.Add(Assert.Single(reorder.Levels.Found));
        var row = Assert.Single(reorder.Levels.Rows);
        (row.Minimum, row.ReorderPoint, row.ReorderQuantity) = ("5", "10", "24");
        // The save's notice is the failure message if it answers false.
        Assert.True(await reorder.Levels.SaveAsync(), reorder.Levels.Notice);

        // The product form opens after the levels exist, so it reads them.
        var (view, page) = await EditAsync(shop, product);
        // Reset is offered only once the form has read stored levels.
        await StartTests.Until(() => page.CanResetLevels);
        // The reset button sits on the stock tab, which must be selected for it to be in the
        // visual tree.
        ShowTab(view, page.StockTabLabel);
        // Reset asks first; nothing is cleared before the question is answered.
        Press(view, page.ResetLevelsLabel);
        Assert.True(page.Confirm.IsOpen);
        // The prompt's confirm button performs the reset.
        Press(view, page.Confirm.Prompt!.ConfirmLabel);
        // The question closes and the reorder point box is emptied once the reset is done.
        await StartTests.Until(() => !page.Confirm.IsOpen && page.ReorderPoint.Length == 0);
        // The cleared levels are saved, so leaving the product asks nothing.
        Assert.True(page.RequestLeave(() => { }));
        // Reopening the same product reads its levels from the store again.
        page.BeginEdit(product);
        // The form has loaded once it holds the product id.
        await StartTests.Until(() => page.ProductUid == product);
        // The stored levels, 10 and 24 before, read back as cleared.
        Assert.Equal(("0", "0"), (page.ReorderPoint, page.ReorderQuantity));
    }

    [AvaloniaFact]
    public async Task A_barcode_is_generated_on_the_product_page()
    {
        using Shop shop = await OpenShopAsync();
        // The product was created with a barcode, so it already has a row before generating.
        Guid product = await shop.AddProductAsync("Sugar 1kg");
        var (view, page) = await EditAsync(shop, product);
        // The count is taken before pressing, so the wait below looks for exactly one more row
        // whatever the starting count is.
        int before = page.BarcodeRows.Count;
        // Generating adds a barcode row on the form.
        Press(view, page.GenerateBarcodeLabel);
        await StartTests.Until(() => page.BarcodeRows.Count == before + 1);
    }

    [AvaloniaFact]
    public async Task A_product_ticked_on_its_stock_tab_to_track_serial_numbers_is_saved_serial_tracked()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Redmi Note 13");
        var (view, page) = await EditAsync(shop, product);
        // The edit loads asynchronously; the tab is shown only once the form holds the product.
        await StartTests.Until(() => page.ProductUid == product);
        // The serial tracking box lives on the stock tab.
        ShowTab(view, page.StockTabLabel);
        // The box is ticked on the control itself, so the binding carries the change into the
        // form.
        view.GetVisualDescendants().OfType<CheckBox>().Single(box => box.IsEffectivelyVisible && Equals(box.Content, page.SerialTrackedLabel)).IsChecked = true;
        Press(view, page.SaveLabel);
        // The stored product takes one code per unit; on a timeout the form's status is the
        // message.
        await StartTests.Until(() => shop.Host.Products.Find(product)?.SerialCaptureMode == TalroVia.Domain.Catalog.SerialCaptureMode.OneCode, () => page.Status);
    }

    [AvaloniaFact]
    public async Task A_save_refused_for_a_warranty_line_keeps_the_device_type_and_the_lines_choices()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Redmi Note 13");
        var (view, page) = await EditAsync(shop, product);
        // The form must hold the product before its tabs are used.
        await StartTests.Until(() => page.ProductUid == product);
        ShowTab(view, page.StockTabLabel);
        // Serial tracking is set on the form directly, not through the check box.
        page.SerialTracked = true;
        // The device type is picked through the visible combo box bound to DeviceTypeChoices,
        // taking the first choice.
        view.GetVisualDescendants().OfType<ComboBox>().Single(box => box.ItemsSource == page.DeviceTypeChoices).SelectedIndex = 0;
        // The warranty lines are on their own tab.
        ShowTab(view, page.WarrantyTabLabel);
        // Adding a warranty line gives one row, with no name yet.
        Press(view, page.WarrantyCovers.AddLabel);
        var row = Assert.Single(page.WarrantyCovers.Rows);
        // A length is typed, but the row is still left without a name.
        row.LengthText = "12";
        Press(view, page.SaveLabel);
        // The refusal marks the row itself as having a problem.
        await StartTests.Until(() => row.HasProblem);
        // Bindings catch up with the refusal before the combo boxes are checked.
        Dispatcher.UIThread.RunJobs();
        view.UpdateLayout();
        // The line has no name, so the save was refused; every choice on the tab still shows what was chosen.
        Assert.All(view.GetVisualDescendants().OfType<ComboBox>().Where(box => box.IsEffectivelyVisible), box => Assert.NotNull(box.SelectedItem));
        // Naming the line is the only change before the second save.
        row.Name = "Brand warranty";
        Press(view, page.SaveLabel);
        // One warranty cover is stored once the named line saves.
        await StartTests.Until(() => shop.Host.Products.Find(product)?.WarrantyCovers.Count == 1, () => page.Status);
        // The device type picked on the first, refused, save is the one stored.
        Assert.Equal(page.DeviceTypeChoices[0].Type, shop.Host.Products.Find(product)?.DeviceType);
    }

    [AvaloniaFact]
    public async Task A_product_opened_from_the_dashboard_shows_its_history_which_opens_its_adjustment()
    {
        using Shop shop = await OpenShopAsync();
        // A cost price of 60 lets the opening stock below be posted with a cost.
        Guid product = await shop.AddProductAsync("Cooking Oil 1L", cost: 60m);
        // The adjustment posted next needs the adjustments' numbering.
        shop.NumberAdjustments();
        var adjustments = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext);
        // The adjustments page settles into its table or its empty state.
        await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
        var editor = adjustments.BeginNew();
        // The reason is picked from the editor's own reason list.
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        // Ten pieces come in as opening stock, which gives the product a history row tied to this
        // adjustment.
        Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(product)).QuantityText = "10";
        // The post must succeed for the history row to exist.
        Assert.Equal(AdjustmentPostResult.Posted, await editor.PostAsync());

        // The dashboard is opened through the menu.
        var dashboard = Assert.IsType<ProductsDashboardViewModel>(shop.Open<ProductsDashboardView>(NavigationDestination.ProductsDashboard).DataContext);
        // Cleared so that Last is the products page the dashboard opens.
        shop.Shown.Clear();
        // The dashboard's OpenProduct leads to the products page with this product open.
        dashboard.OpenProduct(product);
        var view = Assert.IsType<ProductsPageView>(shop.Shown.Last());
        // The page is placed in the window by hand, since it was not reached through Open.
        shop.Window.Content = view;
        var page = Assert.IsType<ProductsPageViewModel>(view.DataContext).Page;
        // Waits for both the product and at least one history row.
        await StartTests.Until(() => page.ProductUid == product && page.History!.HasRows);
        Dispatcher.UIThread.RunJobs();
        view.UpdateLayout();
        // Opened from the dashboard for its history, the product shows its History tab.
        var history = view.GetVisualDescendants().OfType<ProductHistoryView>().Single();
        shop.Shown.Clear();
        // The row that can open its document shows the document's text on a button inside the
        // history view; pressing it must show the adjustments page alone.
        Press(history, page.History!.Rows.Single(row => row.CanOpenDocument).Document);
        // The adjustments page is the one control shown.
        Assert.IsType<AdjustmentsPageView>(Assert.Single(shop.Shown));

        // A new product has no history, and its form leaves the History tab for the first.
        shop.Window.Content = view;
        // A blank form for a new product, on the same page.
        page.BeginCreate();
        Dispatcher.UIThread.RunJobs();
        view.UpdateLayout();
        // With no history, the history view is gone from the tree.
        Assert.Empty(view.GetVisualDescendants().OfType<ProductHistoryView>());
    }

    [AvaloniaFact]
    public async Task A_saved_products_stock_tab_opens_its_adjustment_and_its_stock_on_hand()
    {
        using Shop shop = await OpenShopAsync();
        // The product is saved, so its stock tab offers its actions.
        Guid product = await shop.AddProductAsync("Shan Biryani Masala 50g");
        var (view, page) = await EditAsync(shop, product);
        // The stock tab's buttons are only in the tree once it is selected.
        ShowTab(view, page.StockTabLabel);
        // Cleared so that Last is the page the slice action opens.
        shop.Shown.Clear();
        // This action on the stock tab opens the adjustments page.
        Press(view, page.SliceActionLabel);
        var adjustments = Assert.IsType<AdjustmentsPageViewModel>(Assert.IsType<AdjustmentsPageView>(shop.Shown.Last()).DataContext);
        // The editor and its lines may not be there yet, hence the null-safe checks; the wait ends
        // once a line for this product exists.
        await StartTests.Until(() => adjustments.Editor?.Lines.Any(line => line.Facts.ProductUid == product) == true);

        (view, page) = await EditAsync(shop, product);
        // The stock tab is selected again on the reopened form.
        ShowTab(view, page.StockTabLabel);
        shop.Shown.Clear();
        // The stock on hand link opens that page instead.
        Press(view, page.StockOnHandLink);
        var stock = Assert.IsType<StockOnHandViewModel>(Assert.IsType<StockOnHandView>(shop.Shown.Last()).DataContext);
        // The stock page comes up with this product's movements selected.
        Assert.Equal(product, stock.Movements?.ProductUid);
    }

    /// <summary>A pointer click at the middle of a control, hit-tested as the window finds it.</summary>
    private static void Click(Window window, Control control)
    {
        // Unlike Press, this goes through pointer input: the middle of the control is translated
        // into window coordinates and a left press and release are sent there, so the window's hit
        // test decides which control receives them. A control covered by another would not get the
        // click.
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        // For a control 120 wide and 40 high, the point taken is 60, 20 in its own space, then
        // translated into the window's space.
        var middle = Avalonia.VisualExtensions.TranslatePoint(control, new Avalonia.Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        // Press and release at the same point make a click without any pointer movement between
        // them.
        Avalonia.Headless.HeadlessWindowExtensions.MouseDown(window, middle, Avalonia.Input.MouseButton.Left);
        Avalonia.Headless.HeadlessWindowExtensions.MouseUp(window, middle, Avalonia.Input.MouseButton.Left);
        // Handlers' posted work runs before the caller checks.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task How_group_prices_work_opens_over_the_price_lists_and_closes()
    {
        using Shop shop = await OpenShopAsync();
        // The price lists page is reached through the menu.
        var view = shop.Open<TalroVia.Presentation.Features.PriceLists.PriceListsPageView>(NavigationDestination.ProductsPriceLists);
        var page = Assert.IsType<TalroVia.Presentation.Features.PriceLists.PriceListsPageViewModel>(view.DataContext);
        // The groups are read asynchronously; on a timeout the page's refusal is the message.
        await StartTests.Until(() => page.Groups.Count > 0, () => page.Refusal);
        // The explanation button is found by its content, the page's how_button word.
        Click(shop.Window, view.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, page.Words["how_button"])));
        // The explanation opens over the page.
        Assert.True(page.IsHowOpen);
        // Its close button is the only visible button showing ✕, which Single requires.
        Click(shop.Window, view.GetVisualDescendants().OfType<Button>().Single(button => button.IsEffectivelyVisible && Equals(button.Content, "✕")));
        // The explanation is closed by that click.
        Assert.False(page.IsHowOpen);
    }

    [AvaloniaFact]
    public async Task The_price_lists_customer_groups_button_opens_customer_groups()
    {
        using Shop shop = await OpenShopAsync();
        // The price lists page is reached through the menu.
        var view = shop.Open<TalroVia.Presentation.Features.PriceLists.PriceListsPageView>(NavigationDestination.ProductsPriceLists);
        var page = Assert.IsType<TalroVia.Presentation.Features.PriceLists.PriceListsPageViewModel>(view.DataContext);
        // The groups must be read before the page's buttons act on them.
        await StartTests.Until(() => page.Groups.Count > 0, () => page.Refusal);
        // Cleared so that the one control shown after the click is what the button opened.
        shop.Shown.Clear();
        // The customer groups button shows no text; it is found by its tooltip, the page's
        // panel_customers_title word.
        Click(shop.Window, view.GetVisualDescendants().OfType<Button>().Single(button => Equals(ToolTip.GetTip(button), page.Words["panel_customers_title"])));
        // The customer groups page is the one control shown.
        Assert.IsType<TalroVia.Presentation.Features.CustomerGroups.CustomerGroupsView>(Assert.Single(shop.Shown));
    }

    [AvaloniaFact]
    public async Task A_choose_products_pane_closed_by_its_close_button_keeps_the_products_it_had()
    {
        using Shop shop = await OpenShopAsync();
        // The two products have distinct barcodes, as AddProductAsync's default would repeat.
        await shop.AddProductAsync("Tea 950g", "8964000123457");
        await shop.AddProductAsync("Sugar 1kg", "8964000123464");
        var view = shop.Open<TalroVia.Presentation.Features.PrintPriceLists.PrintPriceListsView>(NavigationDestination.ProductsPrint);
        var page = Assert.IsType<TalroVia.Presentation.Features.PrintPriceLists.PrintPriceListsViewModel>(view.DataContext);
        // The print page is ready once it has built a document.
        await StartTests.Until(() => page.Document is not null);
        // Neither product has stock, so the in-stock filter is turned off to include both.
        page.OnlyInStock = false;
        // Both products count as included once the filter change is applied.
        await StartTests.Until(() => page.Included == 2);
        // The choose button opens the pane listing every product.
        Press(view, page.ChooseLabel);
        // The pane lists both products.
        await StartTests.Until(() => page.ChooseRows.Count == 2);
        // One product is unticked in the pane.
        page.ChooseRows[0].IsChecked = false;
        // The pane is left through its ✕ button, not through an apply.
        Press(view, "✕");
        // The pane is closed.
        Assert.False(page.IsChoosing);
        // The unticking did not take: both products stay included.
        await StartTests.Until(() => page.Included == 2);
        // Nothing counts as left out.
        Assert.False(page.HasLeftOut);
    }

    [AvaloniaFact]
    public async Task A_product_s_history_sorted_oldest_first_says_so_under_its_table()
    {
        using Shop shop = await OpenShopAsync();
        // The product has a cost price but no stock movements.
        Guid product = await shop.AddProductAsync("Cooking Oil 1L", cost: 60m);
        var dashboard = Assert.IsType<ProductsDashboardViewModel>(shop.Open<ProductsDashboardView>(NavigationDestination.ProductsDashboard).DataContext);
        shop.Shown.Clear();
        // The dashboard's OpenProduct shows the products page.
        dashboard.OpenProduct(product);
        var view = Assert.IsType<ProductsPageView>(shop.Shown.Last());
        // The page is placed in the window by hand, since it was not reached through Open.
        shop.Window.Content = view;
        var page = Assert.IsType<ProductsPageViewModel>(view.DataContext).Page;
        // Even without stock movements, the product's history has rows to sort.
        await StartTests.Until(() => page.ProductUid == product && page.History!.HasRows);
        Dispatcher.UIThread.RunJobs();
        view.UpdateLayout();
        // BrarivanTable is looked up inside the history view only, so a table elsewhere on the
        // page is not picked.
        BrarivanTable table = view.GetVisualDescendants().OfType<ProductHistoryView>().Single().GetVisualDescendants().OfType<BrarivanTable>().Single();
        // The first header button whose Tag is a sortable column is clicked.
        table.GetVisualDescendants().OfType<Button>().First(button => button.Tag is BrarivanTableColumn { IsSortable: true })
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The sort's work runs before the footnote is read.
        Dispatcher.UIThread.RunJobs();
        // After one click on that header, the footnote ends by naming the oldest-first order.
        Assert.EndsWith("oldest first.", page.History!.Footnote);
    }

    [AvaloniaFact]
    public async Task A_product_made_after_start_is_found_by_the_start_of_its_name()
    {
        using Shop shop = await OpenShopAsync();
        ((TalroVia.Application.Catalog.Search.SearchCatalogueHost)shop.Host.SearchCatalogue).Start();
        // The catalogue has a first snapshot once Current is set.
        await StartTests.Until(() => shop.Host.SearchCatalogue.Current is not null);
        // The product is made after the catalogue has started.
        Guid product = await shop.AddProductAsync("Basmati Rice 5kg");
        // The snapshot counts the new product before the search is typed.
        await StartTests.Until(() => shop.Host.SearchCatalogue.Current is { ProductCount: > 0 });
        var page = Assert.IsType<ProductsPageViewModel>(shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts).DataContext);
        // The search is typed once the page's own first read is in, as a person would.
        await StartTests.Until(() => page.IsLoaded);
        // A lower-case start of the name is the search text.
        var list = await SearchAsync(page.List, "basm");
        // The search finds the product made after start.
        Assert.Contains(list.Rows, row => row.ProductUid == product);
    }

    [AvaloniaFact]
    public async Task An_edited_product_keeps_its_created_time_in_the_list()
    {
        using Shop shop = await OpenShopAsync();
        // The product is created through the action, which records its created time.
        Guid product = await shop.AddProductAsync("Sugar 1kg");
        var list = Assert.IsType<ProductsPageViewModel>(shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts).DataContext).List;
        // The list must show the product before its created time can be read.
        await StartTests.Until(() => list.Rows.Any(row => row.ProductUid == product));
        // CreatedSort is read from the list row, not from the store.
        DateTimeOffset created = list.Rows.Single(row => row.ProductUid == product).CreatedSort;
        // The product is renamed straight through the product store.
        shop.Host.Products.Update(shop.Host.Products.Find(product)! with { Name = "Sugar 2kg" });
        // The list is read again after the rename.
        await list.LoadAsync();
        // The rename left the created time the list sorts by unchanged.
        Assert.Equal(created, list.Rows.Single(row => row.ProductUid == product).CreatedSort);
    }

    [AvaloniaFact]
    public async Task A_name_typed_on_the_product_form_is_saved_with_the_save_and_add_keys()
    {
        using Shop shop = await OpenShopAsync();
        var model = Assert.IsType<ProductsPageViewModel>(shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts).DataContext);
        // The shop is empty, so the list shows its empty card.
        await StartTests.Until(() => model.List.IsEmptyShop);
        // The empty card's primary action opens a blank form.
        shop.Window.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PART_Primary").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // A price is typed so that only the name is left to type.
        model.Page.Price = "120";
        bool saved = false;
        // Changed marks the end of the save.
        model.Page.Changed += (_, _) => saved = true;
        // Layout brings the form's boxes into the tree.
        shop.Window.UpdateLayout();
        // The name box is found by its name, ProductName, and given focus.
        shop.Window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Name == "ProductName").Focus();
        // The name is typed as keyboard text into the focused box, not set on the form.
        Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(shop.Window, "Tea");
        // Ctrl+Enter is pressed while focus is still in the name box, so the save has to pick up
        // the box's text.
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.Enter, null);
        // The whole save, with its follow-up writes, ends before the shop is closed.
        await StartTests.Until(() => saved);
        // The stored product list includes one named as typed.
        Assert.Contains(shop.Host.Products.List(false, 100).Items, product => product.Name == "Tea");
    }

    [AvaloniaFact]
    public async Task Variants_made_from_a_new_attribute_are_found_by_their_value()
    {
        using Shop shop = await OpenShopAsync();
        ((TalroVia.Application.Catalog.Search.SearchCatalogueHost)shop.Host.SearchCatalogue).Start();
        // The product starts with no variants.
        Guid product = await shop.AddProductAsync("Tapal Danedar Tea 950g");
        var products = Assert.IsType<ProductsPageViewModel>(shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts).DataContext);
        var page = products.Page;
        // The form opens on the product, whose variants tab must become usable.
        page.BeginEdit(product);
        // Variant vocabulary can only be made once the form says so.
        await StartTests.Until(() => page.ShowsVariants && page.CanMakeVariantVocabulary);
        // A new attribute is begun, named, and given values one token at a time.
        page.BeginNewVariantAttribute();
        page.NewAttributeName = "Pack";
        foreach (string value in new[] { "Tin", "Pouch" })
        {
            // Each value is typed and then committed before the next is typed.
            page.NewAttributeTyped = value;
            page.CommitNewAttributeToken();
        }
        // The attribute is created; on failure its problem text is the message.
        Assert.True(await page.CreateVariantAttributeAsync(), page.NewAttributeProblem);
        // Generating from one attribute with two values makes two variants.
        Assert.Equal(CatalogEditVerdict.Applied, await page.GenerateVariantsAsync());
        // The catalogue counts more than two products: the base product and its two variants.
        await StartTests.Until(() => shop.Host.SearchCatalogue.Current is { ProductCount: > 2 });
        // A search by one of the values is typed in lower case.
        var list = await SearchAsync(products.List, "pouch");
        // A product other than the base one is found, meaning a variant.
        Assert.Contains(list.Rows, row => row.ProductUid != product);

        // Stock on hand names a variant by its name, which ends with its option value, and shows no key under it.
        var stock = Assert.IsType<StockOnHandViewModel>(shop.Open<StockOnHandView>(NavigationDestination.StockOnHand).DataContext);
        // Stock on hand names the variant with its option value at the end of its name.
        await StartTests.Until(() => stock.Rows.Any(row => row.Name.EndsWith(" Pouch")));
        // No row shows a variant label under its name.
        Assert.All(stock.Rows, row => Assert.Equal(string.Empty, row.VariantLabel));
    }

    /// <summary>A saved product given variants of each attribute's values, the page showing its Variants tab.</summary>
    private static async Task<(ProductsPageView View, ProductsViewModel Page, ProductVariantsTab Tab)> VariantsTabAsync(
        Shop shop, Guid product, params (string Name, string[] Values)[] attributes)
    {
        // The products page is reached through the menu.
        var view = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var page = Assert.IsType<ProductsPageViewModel>(view.DataContext).Page;
        // The form opens on the saved product.
        page.BeginEdit(product);
        // Variant vocabulary can only be made once the form says so.
        await StartTests.Until(() => page.ShowsVariants && page.CanMakeVariantVocabulary);
        // Each attribute is begun, named and given its values in turn, then created.
        foreach (var (name, values) in attributes)
        {
            page.BeginNewVariantAttribute();
            page.NewAttributeName = name;
            foreach (string value in values)
            {
                page.NewAttributeTyped = value;
                page.CommitNewAttributeToken();
            }
            Assert.True(await page.CreateVariantAttributeAsync(), page.NewAttributeProblem);
        }
        // Variant barcodes are turned off, so every variant starts without one.
        page.IssueVariantBarcodes = false;
        // Generating must be applied for the grid to fill.
        Assert.Equal(CatalogEditVerdict.Applied, await page.GenerateVariantsAsync());
        // The variant count is the product of each attribute's value count: Size with M and L by
        // Colour with White and Black gives 1 × 2 × 2 = 4.
        int count = attributes.Aggregate(1, (product, attribute) => product * attribute.Values.Length);
        // The grid's readiness task is awaited before its rows are counted.
        await page.VariantGridReady;
        // Both the grid's rows and the page's grid lines must reach the count.
        await StartTests.Until(() => page.VariantGrid!.Rows.Count == count && page.VariantGridLines.Count == count);
        Dispatcher.UIThread.RunJobs();
        view.UpdateLayout();
        // The Variants tab is selected on its TabItem, so its content joins the visual tree.
        view.GetVisualDescendants().OfType<TabItem>().Single(tab => Equals(tab.Header, page.VariantsTabLabel)).IsSelected = true;
        view.UpdateLayout();
        // The tab view is returned so callers can search inside it alone.
        return (view, page, view.GetVisualDescendants().OfType<ProductVariantsTab>().Single());
    }

    [AvaloniaFact]
    public async Task Saved_variants_are_listed_on_their_tab_where_one_is_given_a_barcode_and_one_has_its_stock_adjusted()
    {
        using Shop shop = await OpenShopAsync();
        // The adjustment posted from the tab needs the adjustments' numbering.
        shop.NumberAdjustments();
        Guid product = await shop.AddProductAsync("Khaddar Kurta");
        // One attribute, Size, with two values gives two variants.
        var (view, page, tab) = await VariantsTabAsync(shop, product, ("Size", ["M", "L"]));
        var rows = page.VariantGrid!.Rows;
        // Every row offers its give-barcode button, since none has a barcode.
        await StartTests.Until(() => rows.All(row => row.ShowsGiveBarcode));
        // A variant is shown by the base name followed by its value.
        Assert.Contains(tab.GetVisualDescendants().OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == "Khaddar Kurta M");
        // The rows come in the order the values were given: M first, L second.
        Guid medium = rows[0].Uid, large = rows[1].Uid;

        // The second row's own button gives that variant alone a barcode at the page's save.
        Press(tab, page.VariantWords.BarcodeGive);
        // The page's save writes the barcode marked on the second row.
        Press(view, page.SaveLabel);
        // The large variant holds one barcode.
        await StartTests.Until(() => shop.Host.Barcodes.ForProduct(large).Count == 1);
        // The medium variant holds none.
        Assert.Empty(shop.Host.Barcodes.ForProduct(medium));
        string given = shop.Host.Barcodes.ForProduct(large).Single().Value;
        // The grid is rebuilt after the save, so its readiness is awaited again.
        await page.VariantGridReady;
        // The large row shows the barcode just stored.
        await StartTests.Until(() => page.VariantGrid.Rows.Single(row => row.Uid == large).BarcodeText == given);

        // The medium row is where an adjustment, a price and a barcode are typed.
        var typed = page.VariantGrid.Rows.Single(row => row.Uid == medium);
        (typed.Adjustment, typed.Price, typed.BarcodeText) = ("5", "2450", "8964000777013");
        // The slice action on the tab posts the typed adjustment of 5 for the medium row.
        Press(tab, page.SliceActionLabel);
        // OnHand reads as the quantity followed by a space and its unit, so 5 in stock starts with
        // "5 "; on a timeout the first row's OnHand is the message.
        await StartTests.Until(() => page.VariantGrid.Rows.Single(row => row.Uid == medium).OnHand.StartsWith("5 ", StringComparison.Ordinal), () => page.VariantGrid.Rows[0].OnHand);
        // After the adjustment the rows still show the barcode given and what was typed and not yet saved.
        await StartTests.Until(() => page.VariantGrid.Rows.Single(row => row.Uid == large).BarcodeText == given);
        // The medium row after the adjustment.
        var shown = page.VariantGrid.Rows.Single(row => row.Uid == medium);
        // The unsaved price and barcode typed on that row are still there.
        Assert.Equal(("2450", "8964000777013"), (shown.Price, shown.BarcodeText));
    }

    [AvaloniaFact]
    public async Task One_price_set_for_the_saved_variants_of_one_colour_is_saved_on_those_two()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Lawn Shirt");
        // Two sizes by two colours gives four variants.
        var (view, page, tab) = await VariantsTabAsync(shop, product, ("Size", ["M", "L"]), ("Colour", ["White", "Black"]));
        // The bulk setting is offered when there are enough variants to filter.
        Assert.True(page.ShowsVariantBulkSet);
        // Turning on the White chip in the Colour group narrows what the bulk price is applied to.
        page.VariantFilterGroups.Single(group => group.Name == "Colour").Chips.Single(chip => chip.Name == "White").IsOn = true;
        // The bulk price is 2700.
        page.VariantBulkPrice = "2700";
        // Apply puts the price on the matching rows only.
        Press(tab, page.VariantBulkApplyLabel);
        // The page's save writes them.
        Press(view, page.SaveLabel);
        // Reads a variant's stored price by the base name followed by its values.
        Money price(string name) => shop.Host.Products.VariantsOf(product, true).Single(each => each.Name == "Lawn Shirt " + name).RetailPrice!.Value;
        // M White has the bulk price once the save is written.
        await StartTests.Until(() => price("M White") == Money.FromDecimal(2700m, shop.Host.BaseCurrency));
        // L White has it too.
        Assert.Equal(Money.FromDecimal(2700m, shop.Host.BaseCurrency), price("L White"));
        // A black variant keeps the base product's 100.
        Assert.Equal(Money.FromDecimal(100m, shop.Host.BaseCurrency), price("M Black"));
    }

    [AvaloniaFact]
    public async Task The_products_overview_shows_its_tiles_and_a_tile_opens_the_list()
    {
        using Shop shop = await OpenShopAsync();
        // One product so that the tiles have a count to show.
        await shop.AddProductAsync("Sugar 1kg");
        var view = shop.Open<ProductsDashboardView>(NavigationDestination.ProductsDashboard);
        // The first stat tile on the dashboard.
        var active = view.GetVisualDescendants().OfType<StatTile>().First();
        // The tile counts as ready once visible and labelled.
        await StartTests.Until(() => active.IsEffectivelyVisible && !string.IsNullOrEmpty(active.Label));
        // Cleared so the single shown control is what the tile opened.
        shop.Shown.Clear();
        // A stat tile responds to a raised Click event, as a button does.
        active.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The product list is the one control shown.
        Assert.IsType<ProductsPageView>(Assert.Single(shop.Shown));
    }

    [AvaloniaFact]
    public async Task Labels_with_no_label_printer_are_saved_as_a_file_in_the_shop_folder()
    {
        using Shop shop = await OpenShopAsync();
        // One product so that one label is listed.
        await shop.AddProductAsync("Sugar 1kg");
        // The labels page for the one listed product.
        var labels = await shop.LabelsForListedAsync(1);
        // Printing waits until the page can print.
        await StartTests.Until(() => labels.CanPrint);
        await labels.PrintAsync();
        // The print is queued as a pending job.
        await StartTests.Until(() => shop.Host.PrintJobs.Pending().Count > 0);
        // With no label printer configured, the job's target is the receipts folder inside the
        // shop's folder.
        Assert.Equal(Path.Combine(shop.Host.Location.Folder, "receipts"), Assert.Single(shop.Host.PrintJobs.Pending()).TargetName);
        // A second run is a file of its own name, so it does not overwrite the first.
        await labels.PrintAsync();
        // The second run adds a second pending job.
        await StartTests.Until(() => shop.Host.PrintJobs.Pending().Count == 2);
        // Each job has its own business number, so the two names differ.
        Assert.Equal(2, shop.Host.PrintJobs.Pending().Select(job => job.BusinessNumber).Distinct().Count());
    }

    [AvaloniaFact]
    public async Task A_product_listed_on_the_weighed_design_without_a_weight_gets_no_weighed_label()
    {
        using Shop shop = await OpenShopAsync();
        // The product has no weight set.
        var uid = await shop.AddProductAsync("Cheddar");
        var host = shop.Host;
        // The first of the shipped weighed designs.
        var weighed = TalroVia.Application.Printing.ShippedLabelDesigns.ForWeighed()[0];
        // Saved so that the resolver below can take a snapshot of it.
        host.LabelDesigns.Save(weighed);
        // The subject builder gets fixed delegates and texts, so the request depends only on the
        // product and the weighed design.
        var factory = new TalroVia.Presentation.Receipts.LabelRunRequestFactory(
            new TalroVia.Presentation.Receipts.LabelSubjectBuilder(_ => "", _ => "", _ => "8964000123457", _ => [], _ => null, _ => null,
                "Corner Mart", "", dots => new TalroVia.Application.Printing.MonochromeBitmap(1, 1, [0])),
            new TalroVia.Presentation.Receipts.LabelDesignResolver(host.LabelDesigns, host.LabelCustomStocks, host.LabelDesignAssignments,
                host.LabelTemplates, host.LabelTemplateAssignments).Snapshot(weighed.Uid),
            host.Products.Find, host.BatchRecords.Find);
        // One source line for one label gives one request.
        var request = Assert.Single(factory.Create([new TalroVia.Presentation.Receipts.LabelRunSourceLine(uid, 1)]));
        // The request carries the weighed design's format.
        Assert.Equal(TalroVia.Application.Printing.LabelFormat.WeighedItem, request.Design.Design?.Format);
        // The product has no weight, so the subject has no weighed part even on a weighed-item
        // design.
        Assert.Null(request.Subject.Weighed);
    }

    [AvaloniaFact]
    public async Task Choosing_all_active_products_opens_them_to_edit_many()
    {
        using Shop shop = await OpenShopAsync();
        // The first product is sold by the piece.
        await shop.AddProductAsync("Sugar 1kg");
        // Gram and kilogram units are seeded so the second product can be sold by the kilogram.
        new UnitSeeder(shop.Host.Units).Seed([TalroVia.Domain.Catalog.ShippedUnits.ByCode("gram")!, TalroVia.Domain.Catalog.ShippedUnits.ByCode("kilogram")!]);
        // The second product is sold by the kilogram.
        await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewProduct { Name = "Super Kernel Basmati Loose", Price = Money.FromDecimal(380m, shop.Host.BaseCurrency), UnitCode = "kilogram" });
        var view = shop.Open<TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditPageView>(NavigationDestination.ProductsBulkEdit);
        var page = Assert.IsType<TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditPageViewModel>(view.DataContext);
        // Edit many starts from all active products.
        page.Choose.Select(TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditStart.AllActive);
        // Add all puts every product into the choice.
        Press(view, page.Choose.Words["add_all"]);
        // Opening is only possible once the choice is ready.
        await StartTests.Until(() => page.Choose.CanOpen);
        await page.OpenAsync();
        // The grid holds one row per product.
        await StartTests.Until(() => page.IsGrid && page.Grid.Sheet.RowCount == 2);
        // The kilogram product's stock is held in grams and says so.
        int onHand = page.Grid.Sheet.Columns.Select((column, index) => (column, index)).First(each => each.column.Header == "On hand").index;
        // Each row's suffix names its stock unit; sorted, they are gram and piece, since the
        // kilogram product's stock is held in grams.
        Assert.Equal(["gram", "piece"], new[] { 0, 1 }.Select(row => page.Grid.Sheet.Cell(row, onHand).Suffix).Order());
    }

    [AvaloniaFact]
    public async Task The_add_many_products_sheet_has_its_rows_to_type_in()
    {
        using Shop shop = await OpenShopAsync();
        var view = shop.Open<TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreatePageView>(NavigationDestination.ProductsBulkCreate);
        // The sheet has rows to type in once its Source is set.
        await StartTests.Until(() => view.GetVisualDescendants().OfType<BrarivanSheet>().Any(sheet => sheet.Source is not null));
    }

    [AvaloniaFact]
    public async Task A_brand_is_saved_with_the_save_key_and_says_how_many_categories_it_sells_in()
    {
        using Shop shop = await OpenShopAsync();
        // The categories page is reached through the menu.
        var view = shop.Open<TalroVia.Presentation.Categories.CategoriesPageView>(NavigationDestination.ProductsCategories);
        var page = Assert.IsType<TalroVia.Presentation.Categories.CategoriesPageViewModel>(view.DataContext);
        // The page's first read runs on past CanManage, and a save while it is busy is dropped.
        await StartTests.Until(() => page.CanManage && !page.IsBusy, () => "the categories page was still reading");
        // The category sheet is drawn on a card of its own.
        page.BeginNewCategory();
        // Layout brings the new category editor into the tree.
        shop.Window.UpdateLayout();
        var editor = view.GetVisualDescendants().OfType<TalroVia.Presentation.Categories.CategoryEditorPanel>().Single();
        // The editor's parent is a Border with a background, the card it sits on.
        Assert.NotNull(Assert.IsType<Border>(editor.GetVisualParent()).Background);
        // The category editor is closed before the brand form is tried.
        page.CloseEditor();
        // The brand form's × and Escape close it, as the page's Close does.
        page.BeginNewBrand();
        // Layout brings the brand form into the tree.
        shop.Window.UpdateLayout();
        var brandForm = view.GetVisualDescendants().OfType<TalroVia.Presentation.Categories.BrandEditorPanel>().Single();
        // The form's own ✕ button closes it.
        brandForm.GetVisualDescendants().OfType<Button>().Single(button => button.Content as string == "✕").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The brand form is closed.
        Assert.False(page.IsBrandOpen);
        // The brand form is opened again, to try Escape.
        page.BeginNewBrand();
        shop.Window.UpdateLayout();
        // Jobs run so the form's controls are ready to take focus.
        Dispatcher.UIThread.RunJobs();
        // Focus goes into the form's first box, so the key press reaches the form.
        brandForm.GetVisualDescendants().OfType<TextBox>().First().Focus();
        // Escape closes the form.
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, Avalonia.Input.Key.Escape, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Escape, null);
        Assert.False(page.IsBrandOpen);
        // A third opening, to save a brand.
        page.BeginNewBrand();
        // The name is set on the page model.
        page.BrandName = "National";
        shop.Window.UpdateLayout();
        // Focus goes into the brand form's first box again.
        view.GetVisualDescendants().OfType<TalroVia.Presentation.Categories.BrandEditorPanel>().Single().GetVisualDescendants().OfType<TextBox>().First().Focus();
        // Ctrl+S with focus in the brand form saves the brand.
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, Avalonia.Input.Key.S, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.S, "s");
        // On a timeout the message says whether the form is still open and its error text.
        await StartTests.Until(() => shop.Host.Brands.List().Any(brand => brand.Name == "National"), () => page.IsBrandOpen + "|" + page.BrandError);
        // The saved brand's id is read from the brand store.
        Guid brand = shop.Host.Brands.List().Single(each => each.Name == "National").Uid;
        // Two categories, each given one product of this brand.
        foreach (string name in new[] { "Rice", "Spices" })
        {
            Guid category = Guid.NewGuid();
            // The category goes straight into the category store.
            shop.Host.Categories.Add(new TalroVia.Domain.Catalog.Category(category, name, string.Empty, null, string.Empty, 0, null));
            // The product is created in that category with the brand.
            await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
            {
                Name = name + " pack", Price = Money.FromDecimal(100m, shop.Host.BaseCurrency), UnitCode = "piece", CategoryUid = category, BrandUid = brand,
            });
        }
        // The page reads again so its brand rows count the new products.
        await page.LoadAsync();
        // Products of the brand sit in two categories.
        Assert.Equal("2 categories", page.Brands.Single(row => row.Uid == brand).SoldIn);
    }

    [AvaloniaFact]
    public async Task The_price_list_preview_draws_its_page()
    {
        using Shop shop = await OpenShopAsync();
        // One product with no stock.
        await shop.AddProductAsync("Tea 950g");
        var view = shop.Open<TalroVia.Presentation.Features.PrintPriceLists.PrintPriceListsView>(NavigationDestination.ProductsPrint);
        var page = Assert.IsType<TalroVia.Presentation.Features.PrintPriceLists.PrintPriceListsViewModel>(view.DataContext);
        // The print page is ready once it has built a document.
        await StartTests.Until(() => page.Document is not null);
        // With the in-stock filter off, the product with no stock is included.
        page.OnlyInStock = false;
        // The one product counts as included.
        await StartTests.Until(() => page.Included == 1);
        // Layout draws the preview page.
        shop.Window.UpdateLayout();
        // The product's name is drawn as visible text in the preview.
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), block => block.Text == "Tea 950g" && block.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task Every_import_problem_has_its_fix_in_the_string_catalog()
    {
        using Shop shop = await OpenShopAsync();
        // Each problem key is looked up through its companion key FixOf; the test fails for any
        // key whose text starts with the « character.
        Assert.Empty(TalroVia.Presentation.Localisation.ProductsImportProblemStringKeys.All
            .Where(key => shop.Host.InterfaceLanguages.Text(TalroVia.Presentation.Localisation.ProductsImportProblemStringKeys.FixOf(key)).StartsWith('«')));
    }

    [AvaloniaFact]
    public async Task The_menu_follows_a_changed_hidden_pages_setting()
    {
        using Shop shop = await OpenShopAsync();
        // The first round hides the devices page, the second sets an empty text.
        foreach (string hidden in new[] { TalroVia.Application.Settings.BusinessTypePages.Devices, string.Empty })
        {
            // The setting is changed through the guarded settings action, with its consequence
            // accepted.
            var saved = await shop.Host.SettingsAdministration.General.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
                TalroVia.Application.Settings.SettingsCatalog.NavigationHiddenPages.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
                TalroVia.Application.Settings.SettingValue.FromText(hidden), ConsequenceAccepted: true));
            // The change is executed, not refused.
            Assert.Equal(GuardVerdict.Executed, saved.Verdict);
            // The devices menu entry is missing while hidden and comes back once the text is
            // empty; the wait polls the shell's menu categories.
            await StartTests.Until(() => shop.Shell.Categories.SelectMany(category => category.Children).Any(item => item.Destination == NavigationDestination.ProductsDevices) == (hidden.Length == 0));
        }
    }

    [AvaloniaFact]
    public async Task The_business_type_tab_lists_the_pages_in_the_menu_with_a_check_each()
    {
        // Launched and seeded by hand rather than through OpenShopAsync, so this shop has no owner
        // sign-in or extra location from that helper.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        // The host is prepared before it is seeded.
        host.Prepare();
        // SeedShopAsync gives the shop its business settings before the shell opens.
        await StartTests.SeedShopAsync(host);
        // The shell opens over the seeded shop.
        var (shown, shell, window) = StartTests.OpenShell(host);
        using Shop shop = new(folder, launch, host, shell, shown, window);
        // The business setup page is reached through the menu.
        var view = shop.Open<TalroVia.Presentation.Setup.BusinessProfileSetupPageView>(NavigationDestination.SetupBusiness);
        var model = Assert.IsType<TalroVia.Presentation.Setup.BusinessProfileSetupPageViewModel>(view.DataContext);
        // The business type tab lists the pages in the menu.
        model.SelectTab("type");
        // Each call lays out the window first, since the tab's content appears after selection; it
        // answers the one visible Devices check box, or null.
        CheckBox? Devices() { window.UpdateLayout(); return view.GetVisualDescendants().OfType<CheckBox>().SingleOrDefault(box => Equals(box.Content, "Devices") && box.IsEffectivelyVisible); }
        // On a timeout the message lists the selected tab, whether pages show, and the content of
        // each check box.
        await StartTests.Until(() => Devices() is not null, () => model.SelectedTabKey + "|" + model.ShowsPages + "|" + string.Join(",", view.GetVisualDescendants().OfType<CheckBox>().Select(box => box.Content)));
        // The grocery shop hides the devices page; ticking it is a change the page would save.
        var devices = Devices()!;
        // The devices page is not ticked for this shop.
        Assert.False(devices.IsChecked);
        // Ticking it on the control carries the change to the page model.
        devices.IsChecked = true;
        // The change is pending: shown but not yet saved.
        Assert.True(model.PagesInMenu!.IsPending);
    }

    [AvaloniaFact]
    public async Task Units_of_a_serial_product_with_no_device_type_take_a_serial_or_an_imei_in_named_boxes()
    {
        using Shop shop = await OpenShopAsync();
        // As an import leaves it: serial numbers on, no device type chosen.
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Nokia 105", Price = Money.FromDecimal(6500m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "6438409001002",
            SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode,
        });
        // The devices page is reached through the menu.
        var view = shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices);
        var page = Assert.IsType<SerialNumbersPageViewModel>(view.DataContext);
        // The add units form opens for this product.
        page.BeginAdd(created.Result.ProductUid);
        // One group of units for the one product.
        await StartTests.Until(() => page.Add.AllGroups.Count == 1);
        // That group takes the scanned codes.
        var group = page.Add.AllGroups[0];
        foreach (string code in new[] { "356938035643809", "NK105SN0001" })
        {
            // Each code goes into the scan box and is promoted to a row.
            group.ScanField.Text = code;
            // A promoted scan gives a row back.
            Assert.NotNull(group.PromoteScan());
        }
        // Layout shows the new rows.
        shop.Window.UpdateLayout();
        // Both codes became rows.
        Assert.Equal(2, group.Rows.Count);
        // A box watermarked IMEI numbers is visible, offered since the product has no device type.
        Assert.Contains(view.GetVisualDescendants().OfType<DeviceCodeBox>(), box => box.Watermark == "IMEI numbers" && box.IsEffectivelyVisible);
    }

    /// <summary>A serial-tracked Nokia with one unit taken in by the serials' own intake.</summary>
    private static async Task<Guid> NokiaWithUnitAsync(Shop shop, string code, IReadOnlyList<TalroVia.Domain.Catalog.WarrantyCover>? covers = null, Guid? place = null, bool incomplete = false)
    {
        // Creates the serial-tracked product with the covers and the incomplete flag given, then
        // registers one unit with the code as its serial number at the given place, or the
        // branch's first location. The adjustments' numbering is added before the intake; each
        // call adds the series again.
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Nokia 105", Price = Money.FromDecimal(6500m, shop.Host.BaseCurrency), UnitCode = "piece",
            SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode, WarrantyCovers = covers ?? [], IsIncomplete = incomplete,
        });
        // The intake posts stock, so the numbering is in place first.
        shop.NumberAdjustments();
        var intake = await shop.Host.Serials.Register.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new SerialIntake(Guid.NewGuid(),
            place ?? shop.Host.Locations.ListOf(shop.Host.BranchUid).First().Uid,
            [new DeviceIntakeRow(created.Result.ProductUid, [new DeviceCode(code, DeviceCodeKind.SerialNumber)])], Reason: MovementReason.OpeningStock));
        // The guarded action ran.
        Assert.Equal(GuardVerdict.Executed, intake.Verdict);
        // Its own result says the unit was registered; on failure the verdicts of the intake and
        // each line are listed.
        Assert.True(intake.Result!.Registered, intake.Result.Verdict + ": " + string.Join(",", intake.Result.Lines.Select(line => line.Verdict)));
        // The product's id is returned for pages that open units or groups by product.
        return created.Result.ProductUid;
    }

    /// <summary>
    /// Clicks the first visible button whose content or automation name is the text, so icon
    /// buttons that carry only an automation name are reached too. It runs no jobs and no layout
    /// first, so callers lay the window out beforehand.
    /// </summary>
    private static void PressNamed(Control within, string name)
    {
        // First takes the earliest match in visual-tree order, unlike Press, which takes the last.
        var button = within.GetVisualDescendants().OfType<Button>()
            .First(each => each.IsEffectivelyVisible && (Equals(each.Content, name) || Avalonia.Automation.AutomationProperties.GetName(each) == name));
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    [AvaloniaFact]
    public async Task A_unit_opened_on_the_devices_page_shows_its_facts_and_history_and_its_edit_drawer_saves_a_price()
    {
        using Shop shop = await OpenShopAsync();
        // One unit registered under this code.
        await NokiaWithUnitAsync(shop, "NK105SN0011");
        // The devices page is reached through the menu.
        var view = shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices);
        var page = Assert.IsType<SerialNumbersPageViewModel>(view.DataContext);
        // The unit page is opened by its code.
        await page.OpenUnitAsync("NK105SN0011");
        // Layout brings the unit view into the tree.
        shop.Window.UpdateLayout();
        // Exactly one unit view is on the page.
        var unit = view.GetVisualDescendants().OfType<SerialUnitView>().Single();
        // Waits for a visible Serial number label; on a timeout the message lists whether the unit
        // is open and every visible text.
        await StartTests.Until(() => unit.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Serial number" && text.IsEffectivelyVisible),
            () => page.Unit.IsOpen + "|" + string.Join(",", unit.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text)));
        // The timeline is visible on the unit page.
        Assert.True(unit.GetVisualDescendants().OfType<DeviceTimelineView>().Single().IsEffectivelyVisible);
        // The timeline holds at least one round of history.
        Assert.NotEmpty(page.Unit.Timeline.Rounds);

        // The edit action is pressed by its text or automation name.
        PressNamed(unit, page.Unit.EditText);
        // The edit drawer opens asynchronously.
        await StartTests.Until(() => page.Unit.EditDrawer.IsOpen);
        // Layout brings the drawer into the tree.
        shop.Window.UpdateLayout();
        // The first condition is chosen.
        page.Unit.EditDrawer.Editor.SelectedCondition = page.Unit.EditDrawer.Editor.Conditions[0];
        // The price box takes 6800.
        page.Unit.EditDrawer.Editor.PriceField.Text = "6800";
        // The save is found inside the one visible device drawer.
        PressNamed(view.GetVisualDescendants().OfType<DeviceDrawerView>().Single(drawer => drawer.IsEffectivelyVisible), page.Unit.EditDrawer.SaveText);
        // The passport shows the new price once saved; on a timeout the message lists the drawer
        // state, refusals, field messages and the price.
        await StartTests.Until(() => page.Unit.Device?.Passport.Price == Money.FromDecimal(6800m, shop.Host.BaseCurrency),
            () => page.Unit.EditDrawer.IsOpen + "|" + page.Unit.EditDrawer.Editor.GeneralRefusal + "|" + page.Unit.EditDrawer.Editor.PriceField.Message + "|" + page.Unit.EditDrawer.Editor.ConditionMessage + "|" + page.Unit.Device?.Passport.Price);
        // A saved edit closes its drawer.
        Assert.False(page.Unit.EditDrawer.IsOpen);
    }

    [AvaloniaFact]
    public async Task A_unit_back_from_the_supplier_to_be_checked_is_checked_into_stock_from_its_page()
    {
        using Shop shop = await OpenShopAsync();
        // One unit registered under this code.
        await NokiaWithUnitAsync(shop, "NK105SN0012");
        var view = shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices);
        var page = Assert.IsType<SerialNumbersPageViewModel>(view.DataContext);
        await page.OpenUnitAsync("NK105SN0012");
        // The unit's id is what supplier moves are keyed by.
        Guid unitUid = page.Unit.Device!.Passport.SerialUid;
        // The unit is sent to the supplier and taken back to be checked; each move must answer
        // Moved.
        foreach (var move in new[] { new DeviceSupplierMove(unitUid, DeviceSupplierDirection.Send), new DeviceSupplierMove(unitUid, DeviceSupplierDirection.Back, ReturnAs: SerialState.ToCheck) })
            Assert.Equal(DeviceSupplierVerdict.Moved, (await shop.Host.DeviceSupplier.InvokeAsync(shop.Host.Permissions.BeginActionAs(), move)).Result);
        // Reopened so the page shows the to-be-checked state and its check action.
        await page.OpenUnitAsync("NK105SN0012");
        // Layout brings the unit view into the tree.
        shop.Window.UpdateLayout();
        var unit = view.GetVisualDescendants().OfType<SerialUnitView>().Single();
        // The check action opens a drawer.
        PressNamed(unit, page.Unit.CheckText);
        // The check drawer opens asynchronously.
        await StartTests.Until(() => page.Unit.CheckDrawer.IsOpen);
        shop.Window.UpdateLayout();
        var editor = page.Unit.CheckDrawer.Editor;
        // The first condition is chosen.
        editor.SelectedCondition = editor.Conditions[0];
        // A price is given with the check.
        editor.PriceField.Text = "6500";
        // The save is found inside the one visible device drawer.
        PressNamed(view.GetVisualDescendants().OfType<DeviceDrawerView>().Single(drawer => drawer.IsEffectivelyVisible), page.Unit.CheckDrawer.SaveText);
        // The unit is back in stock once checked; on a timeout the editor's refusal is the
        // message.
        await StartTests.Until(() => page.Unit.Device?.Passport.State == SerialState.InStock, () => editor.GeneralRefusal);
    }

    [AvaloniaFact]
    public async Task A_unit_to_be_checked_is_written_off_from_its_page_on_the_adjustment_it_opens()
    {
        using Shop shop = await OpenShopAsync();
        // The product is left incomplete, which the unit page reports.
        await NokiaWithUnitAsync(shop, "NK105SN0031", incomplete: true);
        var devices = Assert.IsType<SerialNumbersPageViewModel>(shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices).DataContext);
        await devices.OpenUnitAsync("NK105SN0031");
        Guid unitUid = devices.Unit.Device!.Passport.SerialUid;
        // Sent to the supplier and taken back to be checked, each move answering Moved.
        foreach (var move in new[] { new DeviceSupplierMove(unitUid, DeviceSupplierDirection.Send), new DeviceSupplierMove(unitUid, DeviceSupplierDirection.Back, ReturnAs: SerialState.ToCheck) })
            Assert.Equal(DeviceSupplierVerdict.Moved, (await shop.Host.DeviceSupplier.InvokeAsync(shop.Host.Permissions.BeginActionAs(), move)).Result);
        // Reopened so the state is read again.
        await devices.OpenUnitAsync("NK105SN0031");
        // The unit is waiting to be checked.
        Assert.Equal(SerialState.ToCheck, devices.Unit.Device!.Passport.State);
        // The incomplete product names what it lacks: a category.
        Assert.Equal("Its product is not complete yet: No category.", devices.Unit.Completion.ProductLine);
        // Cleared so the one control shown is what WriteOff opened.
        shop.Shown.Clear();
        // WriteOff answers true and opens the adjustments page.
        Assert.True(devices.Unit.WriteOff());
        // The adjustments page is placed in the window by hand.
        shop.Window.Content = Assert.Single(shop.Shown);
        var page = Assert.IsType<AdjustmentsPageViewModel>(shop.Shown[0].DataContext);
        // The editor gets one line; on a timeout its line count, or its absence, is the message.
        await StartTests.Until(() => page.Editor?.Lines.Count == 1, () => page.Editor?.Lines.Count.ToString() ?? "no editor");
        var editor = page.Editor!;
        // The unit is already ticked on that line.
        Assert.Contains(editor.Lines[0].Units, unit => unit.IsChosen);
        // Damage is the reason for the write-off.
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.Damage);
        // The post goes through; on failure the editor's refusal is the message.
        Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);

        // The devices page is opened fresh through the menu.
        var again = Assert.IsType<SerialNumbersPageViewModel>(shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices).DataContext);
        await again.OpenUnitAsync("NK105SN0031");
        // The unit is written off.
        Assert.Equal(SerialState.WrittenOff, again.Unit.Device!.Passport.State);
        // A written-off unit no longer shows the completion card.
        Assert.False(again.Unit.Completion.ShowsCard);
    }

    [AvaloniaFact]
    public async Task A_unit_to_be_checked_in_another_stock_place_opens_its_write_off_there_with_it_ticked()
    {
        using Shop shop = await OpenShopAsync();
        // A second place, so the unit is not at the shop floor.
        Guid workshop = Guid.NewGuid();
        shop.Host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = workshop, BranchUid = shop.Host.BranchUid, Name = "Workshop" });
        // The unit is registered in that second place.
        await NokiaWithUnitAsync(shop, "NK105SN0032", place: workshop);
        var devices = Assert.IsType<SerialNumbersPageViewModel>(shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices).DataContext);
        await devices.OpenUnitAsync("NK105SN0032");
        Guid unitUid = devices.Unit.Device!.Passport.SerialUid;
        // Sent to the supplier and taken back to be checked, each move answering Moved.
        foreach (var move in new[] { new DeviceSupplierMove(unitUid, DeviceSupplierDirection.Send), new DeviceSupplierMove(unitUid, DeviceSupplierDirection.Back, ReturnAs: SerialState.ToCheck) })
            Assert.Equal(DeviceSupplierVerdict.Moved, (await shop.Host.DeviceSupplier.InvokeAsync(shop.Host.Permissions.BeginActionAs(), move)).Result);
        // Reopened so the state is read again.
        await devices.OpenUnitAsync("NK105SN0032");
        // Cleared so the one control shown is what WriteOff opened.
        shop.Shown.Clear();
        Assert.True(devices.Unit.WriteOff());
        // The adjustments page is the one control shown.
        var page = Assert.IsType<AdjustmentsPageViewModel>(Assert.Single(shop.Shown).DataContext);
        // The editor gets one line; on a timeout its line count, or its absence, is the message.
        await StartTests.Until(() => page.Editor?.Lines.Count == 1, () => page.Editor?.Lines.Count.ToString() ?? "no editor");
        // The write-off is set at the place where the unit is held.
        Assert.Equal(workshop, page.Editor!.Location!.Uid);
        // That unit is the one ticked on the line.
        Assert.Contains(page.Editor.Lines[0].Units, unit => unit.IsChosen && unit.Uid == unitUid);
    }

    [AvaloniaFact]
    public async Task A_units_installation_date_is_typed_in_its_form_and_its_warranty_then_runs_until_a_day_named_on_its_page()
    {
        using Shop shop = await OpenShopAsync();
        // One shop cover of 12 months, starting from a date, named Installer cover.
        await NokiaWithUnitAsync(shop, "NK105SN0041", [new TalroVia.Domain.Catalog.WarrantyCover(TalroVia.Domain.Catalog.WarrantyCoverKind.Shop,
            "Installer cover", 12, TalroVia.Domain.Catalog.WarrantyUnit.Month, TalroVia.Domain.Catalog.WarrantyStartRule.FromDate)]);
        var view = shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices);
        var page = Assert.IsType<SerialNumbersPageViewModel>(view.DataContext);
        // The unit page is opened by its code.
        await page.OpenUnitAsync("NK105SN0041");
        shop.Window.UpdateLayout();
        // The installed-on action opens its form.
        PressNamed(view.GetVisualDescendants().OfType<SerialUnitView>().Single(), page.Unit.InstalledOnText);
        shop.Window.UpdateLayout();
        // The one visible installed-on form.
        var form = view.GetVisualDescendants().OfType<DeviceInstalledOnView>().Single(each => each.IsEffectivelyVisible);
        // The form has exactly one visible date box.
        Assert.Single(form.GetVisualDescendants().OfType<DatePickerBox>(), box => box.IsEffectivelyVisible);
        // Today's date is put into the date box directly.
        page.Unit.InstalledOn!.DateBox!.Put(DateOnly.FromDateTime(DateTime.Now));
        // The form's save writes the installation date.
        PressNamed(form, page.Unit.InstalledOn.SaveText);
        // The cover's start is stored under its name.
        await StartTests.Until(() => page.Unit.Device?.Passport.Facts.CoverStarts.ContainsKey("Installer cover") == true);
        // The passport row names the cover and its end day; on a timeout every passport row is
        // listed.
        await StartTests.Until(() => page.Unit.Passport.Rows.Any(row => row.PlainValue.StartsWith("Installer cover until ", StringComparison.Ordinal)),
            () => string.Join(" | ", page.Unit.Passport.Rows.Select(row => row.Label + ": " + row.PlainValue)));
    }

    [AvaloniaFact]
    public async Task Add_warranty_on_a_quick_purchases_new_product_shows_a_warranty_row_to_fill_in()
    {
        using Shop shop = await OpenShopAsync();
        var view = shop.Open<QuickPurchasePageView>(NavigationDestination.PurchasesQuick);
        var quick = Assert.IsType<QuickPurchasePageViewModel>(view.DataContext);
        // The quick purchase page reads what it needs first.
        await quick.LoadAsync();
        // A new product is begun with an empty code and a name.
        quick.Product.Begin(string.Empty, "Samsung A05");
        shop.Window.UpdateLayout();
        // The warranty add button on the new product's part of the page.
        PressNamed(view, quick.Product.Words["np_warranty_add"]);
        shop.Window.UpdateLayout();
        // The one visible warranty editor.
        var rows = Assert.Single(view.GetVisualDescendants().OfType<WarrantyCoversEditorView>(), editor => editor.IsEffectivelyVisible);
        // It holds one row to fill in.
        Assert.Single(quick.Product.Warranty.Rows);
        // The row offers its start rules through a visible combo box bound to RuleChoices.
        Assert.Contains(rows.GetVisualDescendants().OfType<ComboBox>(), box => box.IsEffectivelyVisible && ReferenceEquals(box.ItemsSource, quick.Product.Warranty.RuleChoices));
    }

    [AvaloniaFact]
    public async Task A_pasted_serial_already_in_stock_opens_its_decision_card_on_the_add_units_page()
    {
        using Shop shop = await OpenShopAsync();
        // One unit already registered under this code.
        Guid nokia = await NokiaWithUnitAsync(shop, "NK105SN0051");
        var view = shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices);
        var page = Assert.IsType<SerialNumbersPageViewModel>(view.DataContext);
        // The add units form opens for the same product.
        page.BeginAdd(nokia);
        await StartTests.Until(() => page.Add.AllGroups.Count == 1);
        var group = page.Add.AllGroups[0];
        // The second mode switches the group to taking a pasted list.
        page.Add.SelectedMode = page.Add.Modes[1];
        // The code already in stock is pasted.
        group.Paste!.Text = "NK105SN0051";
        // The check reads each pasted line.
        await group.Paste.CheckAsync();
        // The one line needs a decision, since the code is already in stock.
        await StartTests.Until(() => group.Paste.Lines.Count == 1 && group.Paste.Lines[0].NeedsDecision);
        // Deciding the line opens its conflict card.
        page.Add.DecideLine(group.Paste.Lines[0], group.Paste);
        shop.Window.UpdateLayout();
        // The conflict card is open.
        Assert.True(page.Add.IsConflictOpen);
        // Its panel is visible on the page.
        Assert.Contains(view.GetVisualDescendants().OfType<DeviceConflictPanel>(), panel => panel.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task A_new_supplier_added_from_the_add_units_seller_picker_opens_over_the_page_and_becomes_the_seller()
    {
        using Shop shop = await OpenShopAsync();
        // One unit already registered, so the product exists.
        Guid nokia = await NokiaWithUnitAsync(shop, "NK105SN0061");
        var view = shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices);
        var page = Assert.IsType<SerialNumbersPageViewModel>(view.DataContext);
        page.BeginAdd(nokia);
        // The group is there and a supplier can be added from the buying part.
        await StartTests.Until(() => page.Add.AllGroups.Count == 1 && page.Add.Buying!.CanAddSupplier);
        // A reason that is a purchase, so a seller is asked.
        page.Add.SelectedReason = page.Add.Reasons.First(reason => reason.IsBought);
        // The typed name opens the supplier editor.
        page.Add.Buying!.RequestAddSupplier("Zong Traders");
        shop.Window.UpdateLayout();
        // The supplier editor is visible over the page.
        Assert.Single(view.GetVisualDescendants().OfType<TalroVia.Presentation.Suppliers.SupplierEditorPanel>(), panel => panel.IsEffectivelyVisible);
        // The supplier is saved.
        Assert.True(await page.Add.Supplier!.SaveAsync());
        // It becomes the seller; on a timeout the seller's title, or none, is the message.
        await StartTests.Until(() => page.Add.Buying.SelectedSeller?.Title == "Zong Traders", () => page.Add.Buying.SelectedSeller?.Title ?? "none");
    }

    [AvaloniaFact]
    public async Task Serials_pasted_as_a_list_are_checked_and_added_and_one_already_in_stock_is_not()
    {
        using Shop shop = await OpenShopAsync();
        // One unit already registered under the code the paste repeats last.
        Guid nokia = await NokiaWithUnitAsync(shop, "NK105SN0011");
        var view = shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices);
        var page = Assert.IsType<SerialNumbersPageViewModel>(view.DataContext);
        page.BeginAdd(nokia);
        await StartTests.Until(() => page.Add.AllGroups.Count == 1);
        shop.Window.UpdateLayout();
        // The paste mode is picked through the combo box bound to Modes.
        view.GetVisualDescendants().OfType<ComboBox>().Single(box => ReferenceEquals(box.ItemsSource, page.Add.Modes)).SelectedItem = page.Add.Modes[1];
        shop.Window.UpdateLayout();
        var group = page.Add.AllGroups[0];
        // The paste box is the visible multi-line box whose DataContext is the group's paste
        // model.
        var paste = view.GetVisualDescendants().OfType<TextBox>().Single(box => box.AcceptsReturn && box.IsEffectivelyVisible && ReferenceEquals(box.DataContext, group.Paste));
        // Four lines are pasted; the last repeats the code already in stock.
        paste.Text = "NK105SN0021\nNK105SN0022\nNK105SN0023\nNK105SN0011";
        var groupView = view.GetVisualDescendants().OfType<DeviceGroupView>().Single();
        // The check button is inside the group's view.
        PressNamed(groupView, group.Paste!.CheckLabel);
        // Four lines read, three ready; on a timeout the summary and each line's text, state and
        // reason are listed.
        await StartTests.Until(() => group.Paste.Lines.Count == 4 && group.Paste.ReadyCount == 3, () => group.Paste.Summary + "|" + string.Join(",", group.Paste.Lines.Select(line => line.Text + ":" + line.State + ":" + line.Reason)));
        // The code already in stock is not ready.
        Assert.False(group.Paste.Lines.Single(line => line.Text == "NK105SN0011").IsReady);
        shop.Window.UpdateLayout();
        // The add button takes the ready lines only.
        PressNamed(groupView, group.Paste.AddLabel);
        // Three rows, in paste order.
        Assert.Equal(["NK105SN0021", "NK105SN0022", "NK105SN0023"], group.Rows.Select(row => row.SerialField.Text));
    }

    [AvaloniaFact]
    public async Task The_first_text_typed_into_the_add_units_product_box_stays_while_its_list_opens()
    {
        using Shop shop = await OpenShopAsync();
        ((TalroVia.Application.Catalog.Search.SearchCatalogueHost)shop.Host.SearchCatalogue).Start();
        // A serial product for the picker to find.
        await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Nokia 105", Price = Money.FromDecimal(6500m, shop.Host.BaseCurrency), UnitCode = "piece",
            SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode,
        });
        // The catalogue's snapshot includes it before typing.
        await StartTests.Until(() => shop.Host.SearchCatalogue.Current is { ProductCount: > 0 });
        var view = shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices);
        // The add units form opens with no product chosen.
        Assert.IsType<SerialNumbersPageViewModel>(view.DataContext).BeginAdd();
        shop.Window.UpdateLayout();
        // The first product picker on the page.
        var picker = view.GetVisualDescendants().OfType<ProductPicker>().First();
        // The first letters are typed straight into the picker's box.
        picker.Box!.Text = "Nok";
        // The picker opens with one match.
        await StartTests.Until(() => picker.IsOpen && picker.Model.Rows.Count == 1);
        // The typed letters are still in the box after the list opened.
        Assert.Equal("Nok", picker.Box.Text);
    }

    [AvaloniaFact]
    public async Task A_product_import_is_listed_in_the_recent_imports_of_the_import_page()
    {
        using Shop shop = await OpenShopAsync();
        // Two products imported all-or-nothing through the action, with a file name recorded.
        await shop.Host.ImportProducts.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Interchange.Products.ProductImportRequest(
            [["name", "price"], ["Basmati Rice 5kg", "1850"], ["Shan Biryani Masala", "150"]],
            TalroVia.Application.Interchange.Products.ProductImportMode.AllOrNothing, true, false) { FileName = "groceries.csv" }, CancellationToken.None);
        var view = shop.Open<TalroVia.Presentation.Features.Interchange.ProductsImportView>(NavigationDestination.ProductsImport);
        var page = Assert.IsType<TalroVia.Presentation.Features.Interchange.ProductsImportPageViewModel>(view.DataContext);
        // The import shows as one recent row; on a timeout the row count is the message.
        await StartTests.Until(() => page.RecentRows.Count == 1, () => $"{page.RecentRows.Count} recent rows");
    }

    [AvaloniaFact]
    public async Task The_recent_imports_stop_saying_loading_when_the_history_cannot_be_read()
    {
        using Shop shop = await OpenShopAsync();
        var view = shop.Open<TalroVia.Presentation.Features.Interchange.ProductsImportView>(NavigationDestination.ProductsImport);
        var page = Assert.IsType<TalroVia.Presentation.Features.Interchange.ProductsImportPageViewModel>(view.DataContext);
        // The first read of recent imports is finished.
        await StartTests.Until(() => !page.IsRecentLoading);
        string store = shop.Host.Location.DatastorePath;
        // Moving the datastore file away makes the next read fail.
        File.Move(store, store + ".away");
        try
        {
            // The read throws.
            await Assert.ThrowsAnyAsync<Exception>(page.LoadRecentAsync);
        }
        finally
        {
            // finally moves the file back, so teardown finds the store whatever happened.
            File.Move(store + ".away", store);
        }

        // After the failed read the loading text is no longer visible.
        Assert.False(view.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == page.RecentLoadingText).IsVisible);
    }

    [AvaloniaFact]
    public async Task The_import_history_says_no_stock_entered_only_of_the_import_that_entered_none()
    {
        using Shop shop = await OpenShopAsync();
        // The import with opening quantities posts an adjustment, so the numbering is in place.
        shop.NumberAdjustments();
        // tea.csv has no opening quantity; oil.csv has 12 as its opening quantity.
        foreach ((string file, string[][] rows) in new[] { ("tea.csv", new[] { ["name", "price"], new[] { "Lipton Tea 95g", "380" } }),
            ("oil.csv", [["name", "price", "opening_qty"], ["Sufi Oil 1L", "610", "12"]]) })
            await shop.Host.ImportProducts.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Interchange.Products.ProductImportRequest(
                rows, TalroVia.Application.Interchange.Products.ProductImportMode.AllOrNothing, true, false) { FileName = file }, CancellationToken.None);
        var page = Assert.IsType<TalroVia.Presentation.Features.Interchange.ProductsImportPageViewModel>(
            shop.Open<TalroVia.Presentation.Features.Interchange.ProductsImportView>(NavigationDestination.ProductsImport).DataContext);
        // The last tab holds the import history.
        page.SelectedTab = page.Tabs.Last();
        var history = page.Records!;
        // Both imports are listed.
        await StartTests.Until(() => history.Rows.Count == 2);
        // The tea import says no stock entered; the oil import names its adjustment, the series'
        // first number: prefix ADJ- and 1 padded to six digits, ADJ-000001.
        foreach ((string file, string column, bool panelSaysNone) in new[] { ("tea.csv", "No stock entered", true), ("oil.csv", "ADJ-000001", false) })
        {
            // Selecting the import's row shows its panel.
            history.Selected = history.Rows.Single(row => row.File == file);
            shop.Window.UpdateLayout();
            // The row's adjustment column.
            Assert.Equal(column, history.Selected.Adjustment);
            // The panel's words are read as text plus any runs, so the phrase is found whichever
            // way it is drawn.
            Assert.Equal(panelSaysNone, shop.Window.GetVisualDescendants().OfType<TextBlock>().Any(text => text.IsEffectivelyVisible
                && (text.Text + string.Concat(text.Inlines?.OfType<Avalonia.Controls.Documents.Run>().Select(run => run.Text) ?? [])).Contains("(no stock entered)")));
        }
    }

    [AvaloniaFact]
    public async Task An_import_of_valid_rows_only_records_the_row_it_left_out()
    {
        using Shop shop = await OpenShopAsync();
        // The middle row's price is not a number; in valid-rows-only mode the other two still
        // import.
        var outcome = await shop.Host.ImportProducts.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Interchange.Products.ProductImportRequest(
            [["name", "price"], ["Dalda Ghee 1kg", "560"], ["Tapal Danedar 190g", "abc"], ["Knorr Noodles 66g", "60"]],
            TalroVia.Application.Interchange.Products.ProductImportMode.ValidRowsOnly, true, false) { FileName = "pantry.csv" }, CancellationToken.None);
        // Two added, one skipped, none failed.
        Assert.Equal((2, 1, 0), (outcome.Result.Record!.Added, outcome.Result.Record.Skipped, outcome.Result.Record.Failed));
    }

    [AvaloniaFact]
    public async Task A_non_stocked_product_sold_at_the_counter_leaves_no_stock_below_zero()
    {
        // Launched and seeded by hand rather than through OpenShopAsync.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        // A non-stocked product with a barcode to scan at the till.
        await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Gift Wrap", Price = Money.FromDecimal(50m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457",
            Type = TalroVia.Domain.Catalog.ProductType.NonStocked,
        });
        var (shown, shell, window) = StartTests.OpenShell(host);
        using Shop shop = new(folder, launch, host, shell, shown, window);
        // The shell goes to Customers before the till page is opened.
        shell.NavigateTo(NavigationDestination.Customers);
        var view = shop.Open<TalroVia.Presentation.Sales.SalesView>(NavigationDestination.Sales);
        var counter = Assert.IsType<SalesViewModel>(view.DataContext);
        // The page is told it is shown.
        view.OnPageShown(true);
        // The till's search box is found by its template part name inside the product search
        // field.
        view.GetVisualDescendants().OfType<ProductSearchField>().Single().GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
        // The barcode is typed into it.
        Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(window, "8964000123457");
        // Enter adds the product.
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
        // The sale has one line.
        await StartTests.Until(() => counter.Lines.Count == 1);
        // The payment is opened as a till command.
        counter.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
        await StartTests.Until(() => counter.Payment is not null);
        window.UpdateLayout();
        // The one payment view.
        var payment = view.GetVisualDescendants().OfType<PaymentView>().Single();
        // The entered amount is applied and the payment taken.
        payment.ApplyEntered();
        payment.TakePayment();
        // The sale is complete once its completion shows.
        await StartTests.Until(() => counter.IsCompletionOpen);

        // Positions below zero, listed through the guarded action.
        var negative = await host.AdjustmentList.NegativeStock.InvokeAsync(host.Permissions.BeginActionAs(), 50);
        // None: selling the non-stocked product left no stock below zero.
        Assert.Empty(negative.Result.Positions);
    }

    [AvaloniaFact]
    public async Task A_damage_adjustment_lowers_the_stock_and_its_void_restores_it()
    {
        using Shop shop = await OpenShopAsync();
        // Cost 60, so the adjustments carry a value for the books check.
        Guid product = await shop.AddProductAsync("Cooking Oil 1L", cost: 60m);
        shop.NumberAdjustments();
        var page = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext);
        // The page settles into its table or its empty state.
        await StartTests.Until(() => page.ShowsTable || page.IsEmptyShop);

        // Reads the on-hand figure through an unposted adjustment: a new editor adds the product,
        // whose line facts carry the current on-hand, and the page goes back to its list without
        // posting.
        async Task<decimal> OnHandAsync()
        {
            var line = Assert.IsType<AdjustmentLineViewModel>(await page.BeginNew().AddProductAsync(product));
            await page.BackToListAsync();
            return line.Facts.OnHand.ToDecimal();
        }

        // Posts one adjustment: it first tries an unreadable quantity and expects a refusal, then
        // corrects it and posts.
        async Task PostAsync(MovementReason reason, string quantity, string note)
        {
            var editor = page.BeginNew();
            editor.Reason = editor.Reasons.First(choice => choice.Reason == reason);
            editor.Note = note;
            var line = Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(product));
            line.QuantityText = "xyz";
            Assert.Equal(AdjustmentPostResult.Refused, await editor.PostAsync());
            line.QuantityText = quantity;
            Assert.False(editor.HasRefusal); // the corrected line takes the editor's refusal away
            // On failure the editor's refusal is the message.
            Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);
            // A posted adjustment shows as a document.
            Assert.True(page.IsDocument);
        }

        // 10 come in as opening stock.
        await PostAsync(MovementReason.OpeningStock, "10", "First count");
        // 2 go out as damage.
        await PostAsync(MovementReason.Damage, "2", "Dropped from the shelf");
        // 10 − 2 leaves 8.
        Assert.Equal(8m, await OnHandAsync());
        // The first row of the list is opened; the restored figure below shows it was the damage
        // document.
        Assert.True(await page.OpenDocumentAsync(page.Rows[0].Uid));
        // The void asks for a note first.
        page.BeginVoid();
        page.VoidNote = "Entered by mistake";
        // Continue moves to the confirmation.
        Assert.True(page.ContinueVoid());
        Assert.Equal(AdjustmentVoidVerdict.Applied, await page.ConfirmVoidAsync());
        // The damage now shows what reversed it.
        Assert.True(page.HasReversedBy);
        // Voiding the damage of 2 brings on-hand back to 10.
        Assert.Equal(10m, await OnHandAsync());
        // The opening stock, the damage and its void each reached the books, so inventory agrees with the shelves.
        var books = shop.Host.BooksCheck.Run(BooksCheckTrigger.OnDemand);
        // The check is clean and compared inventory; on failure the names of its non-zero totals
        // are the message.
        Assert.True(books is { IsClean: true, InventoryCompared: true }, string.Join(", ", books?.Totals.Where(each => each.Value > 0).Select(each => each.Key) ?? []));
        // Three documents examined: the opening stock, the damage, and its void.
        Assert.Equal(3, books.Examined.Documents);
    }

    [AvaloniaFact]
    public async Task Opening_stock_of_a_batch_tracked_product_given_no_batch_is_refused_for_its_batch()
    {
        using Shop shop = await OpenShopAsync();
        // The product tracks batches and expiry dates.
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Panadol 500mg strip", Price = Money.FromDecimal(60m, shop.Host.BaseCurrency), UnitCode = "piece", BatchTracked = true, ExpiryTracked = true,
        });
        // The numbering is added before the post.
        shop.NumberAdjustments();
        var adjustments = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext);
        // The page settles into its table or its empty state.
        await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
        var editor = adjustments.BeginNew();
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        // 20 as opening stock, with no batch chosen.
        Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(created.Result.ProductUid)).QuantityText = "20";
        // The post is refused.
        Assert.Equal(AdjustmentPostResult.Refused, await editor.PostAsync());
        // The refusal is the batch-required verdict, read through the editor's localiser.
        Assert.Equal(editor.Localiser.Text(TalroVia.Presentation.Localisation.AdjustmentsStringKeys.VerdictBatchRequired), editor.Refusal);
    }
    [AvaloniaFact]
    public async Task A_count_with_one_changed_line_asks_to_apply_one_line()
    {
        using Shop shop = await OpenShopAsync();
        // The first product uses the default barcode.
        await shop.AddProductAsync("Tapal Danedar Tea 95g");
        // The second gets its own barcode.
        await shop.AddProductAsync("Tapal Danedar Tea 190g", "8964000123464");
        // A numbering series for stock counts, as the count's finish needs.
        shop.Host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockCount, BranchUid = shop.Host.BranchUid,
            BranchCode = "MAIN", Prefix = "CNT-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });
        var view = shop.Open<StockCountsPageView>(NavigationDestination.StockCounts);
        var page = Assert.IsType<StockCountsPageViewModel>(view.DataContext);
        page.BeginNew();
        // A full count.
        page.ScopeKind = page.ScopeKinds.Single(kind => kind.Key == (int)CountScopeKind.Full);
        // Products with no stock are included, so both products get lines.
        page.IncludeZeroStock = true;
        await page.OpenAsync();
        // Two lines; on a timeout the page's refusal is the message.
        await StartTests.Until(() => page.Lines.Count == 2, () => page.NewRefusal);
        // The first line is counted at 6, against none on hand.
        page.Lines[0].Entry = "6";
        // The count is recorded on that line.
        Assert.True(page.Record(page.Lines[0]));
        // The finished count is applied.
        Assert.Equal(StockCountVerdict.Applied, await page.FinishAsync());
        // The review shows the counted figure beside its difference.
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();
        // The counted figure shows with its unit.
        Assert.Contains(view.GetVisualDescendants().OfType<TextBlock>(), block => block.Text == "6 piece");
        // The apply question is begun.
        page.BeginApply();
        // One line differs from stock, and the sentence says so.
        Assert.StartsWith("1 line changes,", page.ApplySentence);
        // Count accuracy report opens that tab of the stock reports.
        shop.Shown.Clear();
        // The accuracy report opens.
        Assert.True(page.OpenAccuracy());
        // The report page opens on its count-accuracy tab.
        Assert.Equal("count-accuracy", Assert.IsType<ReportFamilyPageViewModel>(Assert.Single(shop.Shown).DataContext).SelectedKey);
    }

    [AvaloniaFact]
    public async Task A_count_posts_a_found_piece_at_the_place_cost_it_was_confirmed_at_not_the_changed_cost_price()
    {
        using Shop shop = await OpenShopAsync();
        // The opening stock below needs the adjustments' numbering.
        shop.NumberAdjustments();
        // The count needs its own numbering.
        shop.Host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockCount, BranchUid = shop.Host.BranchUid,
            BranchCode = "MAIN", Prefix = "CNT-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });
        // The product costs 210.
        Guid product = await shop.AddProductAsync("Rafhan Custard 300g", cost: 210m);
        var adjustments = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext);
        await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
        var editor = adjustments.BeginNew();
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(product)).QuantityText = "10";
        // 10 come in at 210.
        Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);
        // The cost price is changed to 215 after the stock came in.
        await shop.Host.Catalog.Edit.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            shop.Host.Products.Find(product)! with { CostPrice = Money.FromDecimal(215m, shop.Host.BaseCurrency) });

        var page = Assert.IsType<StockCountsPageViewModel>(shop.Open<StockCountsPageView>(NavigationDestination.StockCounts).DataContext);
        page.BeginNew();
        page.ScopeKind = page.ScopeKinds.Single(kind => kind.Key == (int)CountScopeKind.Full);
        // A full count over stock.
        await page.OpenAsync();
        // One line, for the one product; on a timeout the page's refusal is the message.
        await StartTests.Until(() => page.Lines.Count == 1, () => page.NewRefusal);
        // 11 counted against 10 on hand: one found.
        page.Lines[0].Entry = "11";
        Assert.True(page.Record(page.Lines[0]));
        await page.FinishAsync();
        page.BeginApply();
        // The apply sentence prices the found piece at 210, the cost the stock holds.
        Assert.Contains("210.00", page.ApplySentence);
        Assert.Equal(StockCountVerdict.Applied, await page.ApplyAsync());
        Guid floor = shop.Host.Locations.ListOf(shop.Host.BranchUid).Single().Uid;
        // 11 pieces at 210 each: 11 × 210 = 2310, not 10 × 210 + 215.
        Assert.Equal(2310m, shop.Host.StockPositions.At(product, floor, shop.Host.StockedProducts.Find(product)!.Value.BaseUnit).TotalValue.ToDecimal());
    }

    [AvaloniaFact]
    public async Task A_transfer_received_one_short_and_written_off_shows_it_missing_and_arrives_at_its_sent_cost()
    {
        using Shop shop = await OpenShopAsync();
        // The opening stock needs the adjustments' numbering.
        shop.NumberAdjustments();
        // The transfer needs its own numbering.
        shop.Host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockTransfer, BranchUid = shop.Host.BranchUid,
            BranchCode = "MAIN", Prefix = "TRF-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });
        // The product costs 140.
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Kolson Macaroni 400g", Price = Money.FromDecimal(195m, shop.Host.BaseCurrency), UnitCode = "piece",
            CostPrice = Money.FromDecimal(140m, shop.Host.BaseCurrency),
        });
        Guid product = created.Result.ProductUid;
        var adjustments = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext);
        await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
        var editor = adjustments.BeginNew();
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        // 40 come in at 140.
        Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(product)).QuantityText = "40";
        Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);
        // The product's cost changes after the stock was bought; the stock keeps its own cost.
        var priced = shop.Host.Products.Find(product)! with { CostPrice = Money.FromDecimal(150m, shop.Host.BaseCurrency) };
        // The product's cost becomes 150 after the stock came in.
        await shop.Host.Catalog.Edit.InvokeAsync(shop.Host.Permissions.BeginActionAs(), priced);
        // The shop floor holds the stock; the back storeroom is added next.
        Guid floor = shop.Host.Locations.ListOf(shop.Host.BranchUid).Single(place => place.Name == "Shop floor").Uid, room = Guid.NewGuid();
        shop.Host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = room, BranchUid = shop.Host.BranchUid, Name = "Back storeroom" });
        // The base unit every quantity below is given in.
        var unit = shop.Host.StockedProducts.Find(product)!.Value.BaseUnit;

        // 15 are sent from the floor to the storeroom.
        var sent = await shop.Host.DispatchTransfer!.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewTransfer(floor, room, null, null, [new TransferLineRequest(product, Quantity.FromDecimal(15m, unit))]));
        Assert.Equal(TalroVia.Domain.Inventory.TransferVerdict.Applied, sent.Result.Verdict);
        // The transfer's one line.
        var line = Assert.Single(shop.Host.Transfers!.Find(sent.Result.TransferUid).Lines);
        // 14 are received, and the short one is written off as a loss.
        var received = await shop.Host.ReceiveTransfer!.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TransferReceipt(sent.Result.TransferUid,
            [new TransferReceiptLine(line.Uid, Quantity.FromDecimal(14m, unit), ShortfallDisposition.WriteOffAsLoss, "Loaded short")]));
        // The transfer is received.
        Assert.Equal(TransferStatus.Received, received.Result.Status);

        line = Assert.Single(shop.Host.Transfers.Find(sent.Result.TransferUid).Lines);
        // 14 received.
        Assert.Equal(14m, line.Received!.Value.ToDecimal());
        // 1 short.
        Assert.Equal(1m, line.Shortfall.ToDecimal());
        // The storeroom holds 14 at the sent cost of 140: 14 × 140 = 1960, not 14 × 150.
        Assert.Equal(14m * 140m, shop.Host.StockPositions.At(product, room, unit).TotalValue.ToDecimal());
        // A new transfer from the shop floor offers the product with the floor's 25, not every place's 39.
        var draft = await shop.Host.CreateTransfer!.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewTransferDocument(
            floor, room, TransferOrigin.Source, null, null, [new TransferLineRequest(product, Quantity.FromDecimal(1m, unit))]));
        var transfers = Assert.IsType<TransfersPageViewModel>(shop.Open<TransfersPageView>(NavigationDestination.StockTransfers).DataContext);
        // The page shows its list first.
        await StartTests.Until(() => transfers.IsListShowing);
        Assert.True(transfers.OpenTransfer(draft.Result.TransferUid));
        // The product is found through the document's own product source and scope.
        var found = await transfers.Document!.ProductSource.SearchAsync("Kolson", transfers.Document.ProductScope);
        // The floor holds 40 − 15 = 25; across both places there would be 25 + 14 = 39.
        Assert.Equal(25m, Assert.Single(found.Picks).OnHand!.Value.ToDecimal());
    }

    /// <summary>A draft transfer from the shop floor to a back store, opened on the transfers page.</summary>
    private static async Task<(TransfersPageView View, TransfersPageViewModel Page)> OpenDraftTransferAsync(Shop shop)
    {
        // Adds the transfers' numbering, a product, and a back store, then creates a draft of 6
        // from the floor to the store and opens it. Callers rely on it to bring both the back
        // store and the numbering.
        shop.Host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockTransfer, BranchUid = shop.Host.BranchUid,
            BranchCode = "MAIN", Prefix = "TRF-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });
        Guid product = await shop.AddProductAsync("Lipton Tea 100g");
        // Single holds only while the floor is the branch's one place, before the back store is
        // added.
        Guid floor = shop.Host.Locations.ListOf(shop.Host.BranchUid).Single().Uid, store = Guid.NewGuid();
        shop.Host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = store, BranchUid = shop.Host.BranchUid, Name = "Back store" });
        var unit = shop.Host.StockedProducts.Find(product)!.Value.BaseUnit;
        // The draft comes from the source side.
        var draft = await shop.Host.CreateTransfer!.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewTransferDocument(
            floor, store, TransferOrigin.Source, null, null, [new TransferLineRequest(product, Quantity.FromDecimal(6m, unit))]));
        var view = shop.Open<TransfersPageView>(NavigationDestination.StockTransfers);
        var page = Assert.IsType<TransfersPageViewModel>(view.DataContext);
        // The page shows its list first.
        await StartTests.Until(() => page.IsListShowing);
        Assert.True(page.OpenTransfer(draft.Result.TransferUid));
        shop.Window.UpdateLayout();
        // Layout brings the opened document into the tree.
        return (view, page);
    }

    [AvaloniaFact]
    public async Task A_transfer_awaiting_approval_names_who_asked_for_it()
    {
        using Shop shop = await OpenShopAsync();
        shop.Host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockTransfer, BranchUid = shop.Host.BranchUid,
            BranchCode = "MAIN", Prefix = "TRF-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });
        Guid product = await shop.AddProductAsync("Shan Biryani Masala 50g");
        Guid floor = shop.Host.Locations.ListOf(shop.Host.BranchUid).Single().Uid, store = Guid.NewGuid();
        shop.Host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = store, BranchUid = shop.Host.BranchUid, Name = "Back store" });
        // Created from the destination side, store to floor, which makes it a request.
        var asked = await shop.Host.CreateTransfer!.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewTransferDocument(store, floor, TransferOrigin.Destination, null, null,
            [new TransferLineRequest(product, Quantity.FromDecimal(4m, shop.Host.StockedProducts.Find(product)!.Value.BaseUnit))]));
        // The transfer waits as requested.
        Assert.Equal(TransferStatus.Requested, shop.Host.Transfers!.Find(asked.Result.TransferUid).Status);
        var page = Assert.IsType<TransfersPageViewModel>(shop.Open<TransfersPageView>(NavigationDestination.StockTransfers).DataContext);
        // The requested transfer is listed.
        await StartTests.Until(() => page.Rows.Any(row => row.Uid == asked.Result.TransferUid));
        // Its row names who asked.
        Assert.StartsWith("Asked by ", page.Rows.Single(row => row.Uid == asked.Result.TransferUid).Who);
    }

    [AvaloniaFact]
    public async Task Escape_on_the_leave_question_of_a_transfer_closes_the_question_and_keeps_the_transfer_open()
    {
        using Shop shop = await OpenShopAsync();
        var (view, page) = await OpenDraftTransferAsync(shop);
        // Leaving is asked for, which opens the leave question.
        page.AskToLeave(() => { });
        Assert.True(page.LeaveQuestion.IsOpen);

        // Escape is raised as a key-down event on the view itself.
        view.RaiseEvent(new Avalonia.Input.KeyEventArgs { RoutedEvent = Avalonia.Input.InputElement.KeyDownEvent, Key = Avalonia.Input.Key.Escape, Source = view });

        // The question is closed.
        Assert.False(page.LeaveQuestion.IsOpen);
        // The transfer is still open.
        Assert.True(page.IsDocumentOpen);
    }

    [AvaloniaFact]
    public async Task The_close_button_of_a_transfers_cancel_reason_closes_it_and_keeps_the_transfer()
    {
        using Shop shop = await OpenShopAsync();
        var (view, page) = await OpenDraftTransferAsync(shop);
        var document = page.Document!;
        // The cancel asks for a reason first.
        document.BeginCancel();
        shop.Window.UpdateLayout();
        // The reason panel is open.
        Assert.True(document.IsCancelReasonOpen);

        // Dismiss is raised on the panel named CancelReasonPanel, as its close button raises it.
        view.GetVisualDescendants().OfType<FormPanel>().Single(panel => panel.Name == "CancelReasonPanel")
            .RaiseEvent(new RoutedEventArgs(FormPanel.DismissEvent));

        // No dialog is open.
        Assert.False(document.IsDialogOpen);
        // The transfer is still open and can still be cancelled.
        Assert.True(page.IsDocumentOpen && document.CanCancel);
    }

    [AvaloniaFact]
    public async Task A_product_given_a_reorder_level_above_its_stock_is_listed_for_reorder()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Sugar 1kg");
        var view = shop.Open<ReorderPageView>(NavigationDestination.StockReorder);
        var page = Assert.IsType<ReorderPageViewModel>(view.DataContext);
        // The reorder page settles into its no-levels state or its list; on a timeout its refusal
        // is the message.
        await StartTests.Until(() => page.IsNoLevels || page.HasList, () => page.Refusal);

        // The levels editor opens.
        page.OpenLevels();
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();
        // Its grid has content.
        Assert.NotNull(view.GetVisualDescendants().OfType<ReorderLevelsGrid>().Single().Content);
        // The product is found by the start of its name.
        page.Levels.AddText = "Sugar";
        await page.Levels.SearchAsync();
        page.Levels.Add(Assert.Single(page.Levels.Found));
        // One levels row.
        var row = Assert.Single(page.Levels.Rows);
        row.Minimum = "5";
        row.ReorderPoint = "10";
        row.ReorderQuantity = "20";
        // The levels are saved.
        Assert.True(await page.Levels.SaveAsync());

        // With no stock, below the reorder point of 10, the product is listed.
        await StartTests.Until(() => page.Rows.Any(listed => listed.ProductUid == product));
        // Orders can be created from the list.
        Assert.True(page.CanCreateOrders);
        // The tile counts the products listed with a level, and its words say so.
        Assert.Equal(("1", "With a reorder level"), (page.LevelsText, page.LevelsLabel));
    }

    [AvaloniaFact]
    public async Task Levels_saved_with_no_reorder_quantity_open_with_an_empty_box_and_save_again()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Sugar 1kg");
        var page = Assert.IsType<ReorderPageViewModel>(shop.Open<ReorderPageView>(NavigationDestination.StockReorder).DataContext);
        // The reorder page settles into its no-levels state or its list.
        await StartTests.Until(() => page.IsNoLevels || page.HasList, () => page.Refusal);
        // Two rounds: the quantity is saved as 0, then as empty.
        foreach (var quantity in new[] { "0", "" })
        {
            // The levels editor is opened again each round.
            page.OpenLevels();
            page.Levels.AddText = "Sugar";
            await page.Levels.SearchAsync();
            page.Levels.Add(Assert.Single(page.Levels.Found));
            var row = Assert.Single(page.Levels.Rows);
            (row.Minimum, row.ReorderPoint) = ("5", "10");
            // The quantity box opens empty in both rounds, including after 0 was saved.
            Assert.Equal("", row.ReorderQuantity);
            row.ReorderQuantity = quantity;
            // The save answers true; its notice is the failure message.
            Assert.True(await page.Levels.SaveAsync(), page.Levels.Notice);
            // The product is listed after each save.
            await StartTests.Until(() => page.Rows.Any(listed => listed.ProductUid == product));
        }
    }

    [AvaloniaFact]
    public async Task A_batch_is_found_by_its_lot_number_and_traced()
    {
        using Shop shop = await OpenShopAsync();
        // The opening stock needs the adjustments' numbering.
        shop.NumberAdjustments();
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Panadol 500mg", Price = Money.FromDecimal(30m, shop.Host.BaseCurrency), UnitCode = "piece", BatchTracked = true, ExpiryTracked = true,
        });
        // The lot id ties the batch record to the line below.
        Guid product = created.Result.ProductUid, lot = Guid.NewGuid();
        ((IBatchWriter)shop.Host.BatchRecords).Add(new Batch(lot, product, "LOT-2207", null, DateOnly.FromDateTime(DateTime.Today.AddDays(40)), null, null, null, null, BatchState.Active));
        var adjustments = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext);
        await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
        var editor = adjustments.BeginNew();
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        var line = Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(product));
        line.QuantityText = "12";
        // The batch is chosen on the line.
        line.ChooseBatch(lot);
        // On failure the editor's refusal is the message.
        Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);

        var view = shop.Open<BatchesPageView>(NavigationDestination.StockBatches);
        var page = Assert.IsType<BatchesPageViewModel>(view.DataContext);
        // The batches page has content.
        Assert.NotNull(view.Content);
        // The page is ready before searching.
        await StartTests.Until(() => page.IsReady);
        page.SearchText = "LOT-2207";
        // Searching by the lot number.
        await page.SearchAsync();
        // The one row for the batch is traced.
        await page.TraceRowAsync(Assert.Single(page.Rows, row => row.BatchUid == lot));
        // The trace is there; on failure its notice is the message.
        Assert.True(page.HasTrace, page.TraceNotice);
        // Received today, not at the start of the clock.
        Assert.Contains(shop.Host.Clock.Effective.Year.ToString(), page.ReceivedOnText);
    }

    [AvaloniaFact]
    public async Task Labels_for_two_listed_products_go_to_the_label_printer()
    {
        using Shop shop = await OpenShopAsync();
        // A label-roll printer named Shelf labels, speaking TSPL, is configured first.
        Assert.Equal(TalroVia.Application.Security.GuardVerdict.Executed, (await shop.Host.ConfigurePrinter.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.Printing.PrinterConfigurationRequest(Guid.NewGuid(), "Shelf labels", "127.0.0.1:9101",
                TalroVia.Application.Printing.PaperWidth.LabelRoll, null, false, false, true, TalroVia.Application.Printing.PrinterLanguage.Tspl))).Verdict);
        // Two products with their own barcodes.
        await shop.AddProductAsync("Sugar 1kg", "8964000123471");
        await shop.AddProductAsync("Tea 950g", "8964000123488");
        // The labels page for the two listed products.
        var labels = await shop.LabelsForListedAsync(2);
        // Two rows, on a roll, ready to print; on a timeout the row count and roll state are the
        // message.
        await StartTests.Until(() => labels.Rows.Count == 2 && labels.IsRoll && labels.CanPrint, () => labels.Rows.Count + " rows, roll " + labels.IsRoll);
        // The preview draws the first label's plan, sized from the plan itself.
        shop.Window.UpdateLayout();
        // The one label plan picture.
        var preview = shop.Window.GetVisualDescendants().OfType<TalroVia.Presentation.Features.Labels.LabelPlanPicture>().Single();
        // It shows a label with a plan and has a width.
        Assert.True(labels.ShowsLabel && preview.Plan is not null && preview.Bounds.Width > 0);
        // Printing queues the job.
        await labels.PrintAsync();
        await StartTests.Until(() => shop.Host.PrintJobs.Pending().Count > 0, () => labels.Rows.Count + " rows");
        // The job goes to the configured printer.
        Assert.Equal("Shelf labels", Assert.Single(shop.Host.PrintJobs.Pending()).TargetName);
    }

    [AvaloniaFact]
    public async Task A_price_list_price_is_saved_with_the_bar_save_button()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Tea 950g");
        // The group is saved with an empty id; the id used below comes from the result.
        var saved = await shop.Host.CustomerAdmin.SaveGroup.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Domain.Customers.CustomerGroup(Guid.Empty, "Trade counter", string.Empty, null));
        Guid group = saved.Result.Uid;
        var view = shop.Open<TalroVia.Presentation.Features.PriceLists.PriceListsPageView>(NavigationDestination.ProductsPriceLists);
        var page = Assert.IsType<TalroVia.Presentation.Features.PriceLists.PriceListsPageViewModel>(view.DataContext);

        // The page opens on the group.
        await page.OpenGroupAsync(group);
        // The product is listed; on a timeout the grid refusal, page refusal, notice and group
        // count are the message.
        await StartTests.Until(() => page.Rows.Any(row => row.ProductUid == product), () => page.GridRefusal + "|" + page.Refusal + "|" + page.Notice + "|" + page.Groups.Count);
        // Typing 90 in the row's cell makes a pending change.
        page.Rows.First(row => row.ProductUid == product).Cell.Field.Text = "90";
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();

        // The bar with pending changes.
        var bar = view.GetVisualDescendants().OfType<PendingChangesBar>().Single();
        // It is shown.
        Assert.True(bar.IsVisible);
        // Its save part is found by name, PART_Save.
        var save = bar.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PART_Save");
        // Save is enabled.
        Assert.True(save.IsEnabled);
        save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Nothing is left pending once saved.
        await StartTests.Until(() => !page.HasPending);

        // Opened again, the group is read from the store.
        await page.OpenGroupAsync(group);
        // The product's set price is 90.
        await StartTests.Until(() => page.Rows.Any(row => row.ProductUid == product && row.Source.SetPrice == Money.FromDecimal(90m, shop.Host.BaseCurrency)));
    }

    [AvaloniaFact]
    public async Task A_price_list_opens_on_the_page_put_back_in_its_window()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Tea 950g");
        var saved = await shop.Host.CustomerAdmin.SaveGroup.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Domain.Customers.CustomerGroup(Guid.Empty, "Trade counter", string.Empty, null));
        var view = shop.Open<TalroVia.Presentation.Features.PriceLists.PriceListsPageView>(NavigationDestination.ProductsPriceLists);
        var page = Assert.IsType<TalroVia.Presentation.Features.PriceLists.PriceListsPageViewModel>(view.DataContext);
        // The view leaves the window and comes back, before the group is opened.
        shop.Window.Content = null;
        shop.Window.Content = view;
        Dispatcher.UIThread.RunJobs();
        // The group opens on the page that was put back.
        await page.OpenGroupAsync(saved.Result.Uid);
        // The product is listed; on a timeout the grid refusal and notice are the message.
        await StartTests.Until(() => page.Rows.Any(row => row.ProductUid == product), () => page.GridRefusal + "|" + page.Notice);
    }
    [AvaloniaFact]
    public async Task A_saved_products_suppliers_tab_loads_and_saves_its_preferred_supplier()
    {
        using Shop shop = await OpenShopAsync();
        // A supplier saved with an empty id and a name; its id comes from the result.
        var saved = await shop.Host.Procurement.Administration.Save.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.Procurement.SaveSupplier(Guid.Empty, string.Empty, "Metro Wholesale", null, null, null, "03001234567", null, null, null, null, null, 0, 0, null));
        Guid supplier = saved.Result.SupplierUid;
        Guid product = await shop.AddProductAsync("Tapal Danedar 950g");
        // The products page is reached through the menu.
        var view = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var model = Assert.IsType<ProductsPageViewModel>(view.DataContext);
        // The page is loaded before the edit.
        await StartTests.Until(() => model.IsLoaded);
        ProductsViewModel page = model.Page;

        // The product opens on the form.
        page.BeginEdit(product);
        // The suppliers tab of the form.
        var tab = page.SuppliersTab!;
        // The tab's loading is awaited before choosing.
        await tab.Loading;
        // The tab is for a saved product.
        Assert.False(tab.IsNew);
        // The supplier is picked by its key.
        tab.SelectedSupplierOption = tab.SupplierOptions.Single(option => Equals(option.Key, supplier));
        // Adding puts it in the tab's rows.
        tab.AddChosen();
        // The one row is marked preferred.
        Assert.Single(tab.Rows).IsPreferred = true;
        bool formSaved = false;
        // Changed marks the end of the form's save.
        page.Changed += (_, _) => formSaved = true;
        Press(view, page.SaveLabel);
        await StartTests.Until(() => formSaved);
        // The preferred supplier for the product is read from the store.
        Assert.Equal(supplier, shop.Host.ProductSuppliers!.Store.PreferredFor([product]).GetValueOrDefault(product));
    }

    [AvaloniaFact]
    public async Task A_supplier_added_on_one_products_form_is_offered_on_the_next()
    {
        using Shop shop = await OpenShopAsync();
        // Two products with their own barcodes.
        Guid dalda = await shop.AddProductAsync("Dalda Oil 1L");
        Guid tapal = await shop.AddProductAsync("Tapal Danedar 950g", "8964000123464");
        var model = Assert.IsType<ProductsPageViewModel>(shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts).DataContext);
        // The page is loaded before the edit.
        await StartTests.Until(() => model.IsLoaded);
        ProductsViewModel page = model.Page;

        // The first product opens on the form.
        page.BeginEdit(dalda);
        // The suppliers tab loads first.
        await page.SuppliersTab!.Loading;
        // Starting a new supplier answers true once it can; the wait retries until then.
        await StartTests.Until(() => page.BeginNewSupplier("Metro Wholesale"));
        // The supplier is saved.
        Assert.True(await page.SupplierEditor!.SaveAsync());
        // The second product opens on the form.
        page.BeginEdit(tapal);
        // The tab loads for the second product.
        await page.SuppliersTab.Loading;
        // The new supplier is offered.
        await StartTests.Until(() => page.SuppliersTab.SupplierOptions.Any(option => option.Title == "Metro Wholesale"));
    }

    [AvaloniaFact]
    public async Task A_category_and_a_brand_made_from_the_product_form_are_chosen_in_their_fields()
    {
        using Shop shop = await OpenShopAsync();
        var view = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var model = Assert.IsType<ProductsPageViewModel>(view.DataContext);
        // The page is loaded before a new product is begun.
        await StartTests.Until(() => model.IsLoaded);
        ProductsViewModel page = model.Page;
        // A blank form for a new product.
        page.BeginCreate();

        // The brand editor opens with the typed name.
        Assert.True(await page.BeginNewBrandAsync("Shezan"));
        Assert.Equal("Shezan", page.GroupEditor!.BrandName);
        shop.Window.UpdateLayout();
        // Jobs run so the editor can take the key.
        Dispatcher.UIThread.RunJobs();
        // Ctrl+S saves the brand editor.
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, Avalonia.Input.Key.S, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.S, "s");
        // The new brand is chosen in the brand field; on a timeout the brand name and whether its
        // editor is open are the message.
        await StartTests.Until(() => page.Brand.Name == "Shezan", () => page.Brand.Name + "|" + page.IsBrandEditorOpen);

        // The category editor opens with the typed name.
        Assert.True(await page.BeginNewCategoryAsync("Beverages"));
        // The category is saved.
        await page.GroupEditor!.SaveCategoryAsync();
        // The new category is chosen in the category field.
        await StartTests.Until(() => page.Category.Name == "Beverages", () => page.Category.Name);
    }

    [AvaloniaFact]
    public async Task A_product_added_back_from_the_library_keeps_its_price()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Lays Masala 70g");
        // One actor for both actions.
        var actor = shop.Host.Permissions.BeginActionAs();
        // The product moves to the library.
        var moved = await shop.Host.MoveToLibrary.InvokeAsync(actor, new TalroVia.Application.Interchange.Library.MoveToLibraryRequest([product]));
        // One moved.
        Assert.Equal(1, moved.Result.Moved);
        // Its library item.
        var item = shop.Host.Library.AllItems().Single(each => each.ProductUid == product);

        // Adding back all matching library items, with that item named.
        await shop.Host.AddAllFromLibrary.InvokeAsync(actor, new TalroVia.Application.Interchange.Library.AddAllFromLibraryRequest(
            new TalroVia.Application.Interchange.Library.LibrarySearchRequest(), Guid.NewGuid(), [new(item.Uid)]));
        // Back in the product store, its price is still 100.
        Assert.Equal(Money.FromDecimal(100m, shop.Host.BaseCurrency), shop.Host.Products.Find(product)?.RetailPrice);
    }

    [AvaloniaFact]
    public async Task Never_stocked_products_picked_on_the_list_are_archived_by_tidy()
    {
        using Shop shop = await OpenShopAsync();
        // Sugar, tea and rusk each have their own barcode.
        Guid sugar = await shop.AddProductAsync("Sugar 1kg", "8964000123471");
        Guid tea = await shop.AddProductAsync("Tea 950g", "8964000123488");
        // A product edited after it was made has a use: tidy only archives it.
        Guid rusk = await shop.AddProductAsync("Rusk 200g", "8964000123495");
        // The rusk is edited after it was made.
        await shop.Host.Catalog.Edit.InvokeAsync(shop.Host.Permissions.BeginActionAs(), shop.Host.Products.Find(rusk)! with { Name = "Rusk 250g" });
        var view = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var list = Assert.IsType<ProductsPageViewModel>(view.DataContext).List;
        // The list shows three products.
        await StartTests.Until(() => list.Rows.Count == 3);
        // The never-stocked chip.
        list.SelectedChip = list.Chips.Single(chip => chip.Key == nameof(TalroVia.Application.Catalog.ProductWorklist.NeverStocked));
        // All three are never stocked.
        await StartTests.Until(() => list.IsNeverStockedList && list.Rows.Count == 3);
        // Every row on the page is picked.
        list.SelectPage();
        // Tidy can be confirmed; on a timeout the picked count is the message.
        await StartTests.Until(() => list.CanConfirmTidy, () => list.SelectedCount + " picked");
        // The tidy dialog opens by its name.
        Press(view, list.TidyDialogName);
        Assert.True(list.IsTidyOpen);
        // Confirming tidies the picked products.
        Press(view, list.TidyConfirmLabel);
        // All three end archived.
        await StartTests.Until(() => new[] { sugar, tea, rusk }.All(uid => shop.Host.Products.Find(uid)?.State == TalroVia.Domain.Catalog.ProductState.Archived));
        // Two moved to the library and one, the edited rusk, only archived.
        await StartTests.Until(() => shop.Shell.Toasts.Entries.Any(toast => toast.Text == "2 moved to the library, 1 archived."), () => string.Join("|", shop.Shell.Toasts.Entries.Select(toast => toast.Text)));
    }

    [AvaloniaFact]
    public async Task A_bulk_price_edit_is_listed_in_its_history_and_undone()
    {
        using Shop shop = await OpenShopAsync();
        // Sugar and tea, each at 100.
        Guid sugar = await shop.AddProductAsync("Sugar 1kg", "8964000123471");
        Guid tea = await shop.AddProductAsync("Tea 950g", "8964000123488");
        var view = shop.Open<TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditPageView>(NavigationDestination.ProductsBulkEdit);
        var page = Assert.IsType<TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditPageViewModel>(view.DataContext);
        // Edit many starts from all active products.
        page.Choose.Select(TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditStart.AllActive);
        Press(view, page.Choose.Words["add_all"]);
        await StartTests.Until(() => page.Choose.CanOpen);
        await page.OpenAsync();
        // The grid holds both.
        await StartTests.Until(() => page.IsGrid && page.Grid.Sheet.RowCount == 2);
        // The selling price column is found by its header.
        int price = page.Grid.Sheet.Columns.Select((column, index) => (column, index)).First(each => each.column.Header == "Selling price").index;
        // 120 for the first row.
        page.Grid.CommitText(0, price, "120");
        // 135 for the second.
        page.Grid.CommitText(1, price, "135");
        // The review comes before saving.
        await page.ReviewAsync();
        await StartTests.Until(() => page.CanSave);
        // The save is written.
        await page.SaveAsync();
        // The history shows one row.
        await StartTests.Until(() => page.History.Rows.Count == 1 && page.IsHistoryShowing);
        // The lead names the last 24 hours.
        Assert.StartsWith("Bulk changes of the last 24 hours.", page.History.Words["lead"]);
        // Sugar's price is 120.
        Assert.Equal(Money.FromDecimal(120m, shop.Host.BaseCurrency), shop.Host.Products.Find(sugar)?.RetailPrice);
        // The history is closed.
        Press(view, page.History.Words["close"]);
        // And opened again from the page.
        Press(view, page.Words["history_open"]);
        await StartTests.Until(() => page.IsHistoryShowing);
        // The undo puts the prices back.
        Press(view, page.History.Words["undo"]);
        // Both back at 100.
        await StartTests.Until(() => shop.Host.Products.Find(tea)?.RetailPrice == Money.FromDecimal(100m, shop.Host.BaseCurrency)
            && shop.Host.Products.Find(sugar)?.RetailPrice == Money.FromDecimal(100m, shop.Host.BaseCurrency));
    }

    [AvaloniaFact]
    public async Task A_test_sheet_for_pre_cut_sticker_sheets_is_sent()
    {
        using Shop shop = await OpenShopAsync();
        await shop.AddProductAsync("Sugar 1kg");
        // The labels page for one listed product.
        var labels = await shop.LabelsForListedAsync(1);
        // The labels page prints on sheets.
        await StartTests.Until(() => labels.IsSheet && labels.CanPrint);
        // The paper is set to pre-cut sheets.
        labels.PaperIndex = (int)TalroVia.Presentation.Features.Labels.BarcodeLabelsPaper.PreCut;
        // A test sheet can be sent; on a timeout pre-cut, busy and sheet states are the message.
        await StartTests.Until(() => labels.CanTestSheet, () => labels.IsPreCut + "|" + labels.IsBusy + "|" + labels.IsSheet);
        // The test sheet button is found anywhere in the window.
        Press(shop.Window, labels.TestSheetLabel);
        // A job is pending; on a timeout the dialog lead and text are the message.
        await StartTests.Until(() => shop.Host.PrintJobs.Pending().Count > 0, () => labels.DialogLead + "|" + labels.DialogText);
    }

    [AvaloniaFact]
    public async Task The_columns_step_lists_every_named_column_past_the_thirtieth()
    {
        using Shop shop = await OpenShopAsync();
        var view = shop.Open<TalroVia.Presentation.Features.Interchange.ProductsImportView>(NavigationDestination.ProductsImport);
        // The import flow of the page.
        var flow = Assert.IsType<TalroVia.Presentation.Features.Interchange.ProductsImportPageViewModel>(view.DataContext).Flow;
        // Name, price, and note 1 to note 33: 2 + 33 = 35 columns.
        string header = string.Join(",", new[] { "name", "price" }.Concat(Enumerable.Range(1, 33).Select(each => "note " + each)));
        // One data row with 33 trailing commas leaves each note empty.
        byte[] file = System.Text.Encoding.UTF8.GetBytes(header + "\nBasmati Rice 5kg,1850" + new string(',', 33) + "\n");
        // The file is chosen by name and its bytes.
        await flow.ChooseFileAsync("wide.csv", () => Task.FromResult(file));
        // The flow can go on; on a timeout the file refusal is the message.
        await StartTests.Until(() => flow.Wizard.CanGoNext, () => flow.FileRefusal);
        flow.Wizard.NextCommand.Execute(null);
        // 35 match rows are shown, all of them past the thirtieth.
        await StartTests.Until(() => flow.ShowMatch && flow.ShownMatchRows.Count == 35, () => flow.ShownMatchRows.Count + " of " + flow.MatchRows.Count);
    }

    [AvaloniaFact]
    public async Task A_used_unit_added_on_add_units_saves_the_lowest_price_typed_on_its_row()
    {
        using Shop shop = await OpenShopAsync();
        // One unit already registered, so the product exists.
        Guid nokia = await NokiaWithUnitAsync(shop, "NK105SN0081");
        var view = shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices);
        var page = Assert.IsType<SerialNumbersPageViewModel>(view.DataContext);
        // The add units form opens for the product.
        page.BeginAdd(nokia);
        await StartTests.Until(() => page.Add.AllGroups.Count == 1);
        // Opening stock is the reason.
        page.Add.SelectedReason = page.Add.Reasons.First(reason => reason.Reason == MovementReason.OpeningStock);
        var group = page.Add.AllGroups[0];
        // The group's condition is used.
        group.SelectedCondition = group.Conditions.Single(choice => choice.Value == DeviceCondition.Used);
        group.ScanField.Text = "NK105SN0082";
        // The scanned code becomes a row.
        var row = group.PromoteScan()!;
        // Its cost is 4000.
        row.CostField.Text = "4000";
        shop.Window.UpdateLayout();
        // A used unit is priced on its row, and its lowest price is asked there in its own box.
        view.GetVisualDescendants().OfType<TextBox>().Single(box => box.IsEffectivelyVisible && Avalonia.Automation.AutomationProperties.GetName(box) == row.MinPriceName).Text = "5500";
        // The units are registered; on failure the form's refusal is the message.
        Assert.True((await page.Add.PostAsync())?.Registered, page.Add.Refusal);
        // The new unit's page is opened.
        await page.OpenUnitAsync("NK105SN0082");
        // The lowest price typed on the row is stored.
        Assert.Equal(Money.FromDecimal(5500m, shop.Host.BaseCurrency), page.Unit.Device!.Passport.MinPrice);
    }

    [AvaloniaFact]
    public async Task A_used_unit_of_a_product_with_no_warranty_asks_for_its_brand_warranty_end_by_its_name()
    {
        using Shop shop = await OpenShopAsync();
        // One unit already registered, so the product exists.
        Guid nokia = await NokiaWithUnitAsync(shop, "NK105SN0091");
        var page = Assert.IsType<SerialNumbersPageViewModel>(shop.Open<SerialNumbersPageView>(NavigationDestination.ProductsDevices).DataContext);
        page.BeginAdd(nokia);
        await StartTests.Until(() => page.Add.AllGroups.Count == 1);
        var group = page.Add.AllGroups[0];
        // The group's condition is used.
        group.SelectedCondition = group.Conditions.Single(choice => choice.Value == DeviceCondition.Used);
        group.ScanField.Text = "NK105SN0092";
        // The product has no covers of its own, so the used unit's row asks for the brand warranty
        // end by name.
        Assert.StartsWith("Brand warranty", Assert.Single(group.PromoteScan()!.CoverEnds).Header);
    }

    /// <summary>A sale at the till holding a used Galaxy taken in trade (its own brand cover ending on <paramref name="end"/>),
    /// reopened on the Trade in form for editing; the form once it has its product again.</summary>
    private static async Task<(Shop Shop, TradeInModalViewModel Form)> TradeInReopenedAsync(DateOnly end)
    {
        // Launched and seeded by hand, then wrapped in Shop, which callers dispose.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        // Buying from customers is turned on before the till opens.
        await host.SettingsAdministration.General.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
            TalroVia.Application.Settings.SettingsCatalog.BuyFromCustomers.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            TalroVia.Application.Settings.SettingValue.FromFlag(true), ConsequenceAccepted: true));
        // A non-stocked item with a barcode is the sale's line.
        await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Phone case", UnitCode = "piece",
            Price = Money.FromDecimal(100m, host.BaseCurrency), Barcode = "8964000123457", Type = TalroVia.Domain.Catalog.ProductType.NonStocked });
        // The traded-in product has a price of 0 and one brand cover of 12 months from sale, for
        // new devices.
        Guid galaxy = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Galaxy A15", UnitCode = "piece",
            Price = Money.FromDecimal(0m, host.BaseCurrency), SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode,
            DeviceType = TalroVia.Core.Devices.DeviceType.Phone, WarrantyCovers = [new TalroVia.Domain.Catalog.WarrantyCover(TalroVia.Domain.Catalog.WarrantyCoverKind.Brand,
                "Samsung warranty", 12, TalroVia.Domain.Catalog.WarrantyUnit.Month, TalroVia.Domain.Catalog.WarrantyStartRule.FromSale) { For = TalroVia.Domain.Catalog.WarrantyCoverFor.NewDevices }] })).Result.ProductUid;
        // A register session is opened with 1000.
        await host.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
            host.RegisterUid!.Value, Money.FromDecimal(1000m, host.BaseCurrency), string.Empty, string.Empty), TestContext.Current.CancellationToken);
        var (shown, shell, window) = StartTests.OpenShell(host);
        var shop = new Shop(folder, launch, host, shell, shown, window);
        // The shell goes to Customers before the till page is opened.
        shell.NavigateTo(NavigationDestination.Customers);
        var view = shop.Open<TalroVia.Presentation.Sales.SalesView>(NavigationDestination.Sales);
        // The page is told it is shown.
        view.OnPageShown(true);
        var screen = Assert.IsType<SalesViewModel>(view.DataContext);
        // The till's search box is found by its template part name.
        view.GetVisualDescendants().OfType<ProductSearchField>().Single().GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
        Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(window, "8964000123457");
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
        // The sale has one line.
        await StartTests.Until(() => screen.Lines.Count == 1);
        // The payment is opened as a till command.
        screen.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
        await StartTests.Until(() => screen.Payment is not null);
        var payment = screen.Payment!;
        // Cash is the method.
        payment.SelectMethod(payment.Methods.Single(each => each.Name == "Cash").Uid);
        // Two codes, a used condition, battery details, a note, and the cover end keyed by the
        // cover's name.
        var taken = new TalroVia.Application.Payments.TradeInEntry(galaxy, new DeviceUnitEntry(
            [new DeviceCode("GA15SN0001", DeviceCodeKind.SerialNumber), new DeviceCode("356938035643809", DeviceCodeKind.Imei)], DeviceCondition.Used,
            BatteryHealthPercent: 87, BatteryCycleCount: 412, ConditionNote: "Cracked back",
            Facts: new DeviceFacts { PtaApproved = true, CarrierLocked = false, LocksCleared = true, CoverEnds = new Dictionary<string, DateOnly> { ["Samsung warranty"] = end } }),
            payment.TradeInCustomerUid, "", Money.FromDecimal(60m, host.BaseCurrency), null, "Galaxy A15");
        // The trade-in is applied to the payment.
        Assert.Equal(TalroVia.Application.Payments.TradeInVerdict.Applied, payment.ApplyTradeIn(taken));
        var form = screen.TradeInModal!;
        await form.OpenForEditAsync(payment, Enumerable.Range(1, 9).First(payment.Session.IsTradeInLine), taken);
        // The form has its product and its row again.
        await StartTests.Until(() => form.ShowsChosenProduct && form.Panel.FormRow is not null);
        // Jobs run so the row's values are shown.
        Dispatcher.UIThread.RunJobs();
        return (shop, form);
    }

    [AvaloniaFact]
    public async Task A_trade_in_reopened_for_editing_keeps_its_IMEI_once_its_product_is_back()
    {
        // Five months ahead, still running.
        var (shop, form) = await TradeInReopenedAsync(DateOnly.FromDateTime(DateTime.Now).AddMonths(5));
        // The shop is disposed after the assert.
        using (shop)
            Assert.Equal("356938035643809", form.Panel.FormRow!.SecondField.Text);
    }

    [AvaloniaFact]
    public async Task A_trade_in_reopened_for_editing_keeps_the_end_day_of_its_products_own_cover()
    {
        // Five months ahead, still running.
        DateOnly end = DateOnly.FromDateTime(DateTime.Now).AddMonths(5);
        var (shop, form) = await TradeInReopenedAsync(end);
        // The row shows the warranty left with the given end day; on a timeout each cover box's
        // name and text is the message.
        using (shop)
            await StartTests.Until(() => form.Panel.FormRow is { WarrantyLeft: true } row && row.CoverEnds.Any(box => box.SelectedDate == end),
                () => string.Join(",", form.Panel.FormRow!.CoverEnds.Select(box => box.CoverName + "=" + box.Text)));
    }

    /// <summary>
    /// Presses a key with its modifiers on the window, then runs jobs and layout so the key's
    /// effect is in the tree.
    /// </summary>
    private static void Key(Shop shop, Avalonia.Input.Key key, Avalonia.Input.RawInputModifiers modifiers, Avalonia.Input.PhysicalKey physical)
    {
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, key, modifiers, physical, null);
        Dispatcher.UIThread.RunJobs();
        shop.Window.UpdateLayout();
    }

    [AvaloniaFact]
    public async Task Control_H_on_edit_many_products_opens_change_selected_in_words_which_raises_two_prices_and_escape_closes_it()
    {
        using Shop shop = await OpenShopAsync();
        await shop.AddProductAsync("Sugar 1kg", "8964000123471");
        await shop.AddProductAsync("Tea 950g", "8964000123488");
        var view = shop.Open<TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditPageView>(NavigationDestination.ProductsBulkEdit);
        var page = Assert.IsType<TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditPageViewModel>(view.DataContext);
        // Edit many starts from all active products.
        page.Choose.Select(TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditStart.AllActive);
        Press(view, page.Choose.Words["add_all"]);
        await StartTests.Until(() => page.Choose.CanOpen);
        await page.OpenAsync();
        // The grid holds both.
        await StartTests.Until(() => page.IsGrid && page.Grid.Sheet.RowCount == 2);
        // The selling price column is found by its header.
        int price = page.Grid.Sheet.Columns.Select((column, index) => (column, index)).First(each => each.column.Header == "Selling price").index;
        // Both rows of the price column are selected, with the anchor at row 0.
        page.Grid.SetSelection(new SheetRange(0, price, 1, price), 0, price);
        shop.Window.UpdateLayout();
        // Focus goes to the sheet so the key reaches it.
        view.GetVisualDescendants().OfType<BrarivanSheet>().Single().Focus();
        // Ctrl+H opens the change dialog.
        Key(shop, Avalonia.Input.Key.H, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.H);
        Assert.True(page.Grid.ChangeDialog.IsOpen);
        // The dialog's view.
        var dialog = view.GetVisualDescendants().OfType<TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditChangeSelectedView>().Single();
        // Its visible words.
        var words = dialog.GetVisualDescendants().OfType<TextBlock>().Where(each => each.IsEffectivelyVisible).Select(each => each.Text).ToList();
        // An increase by a percentage is offered.
        Assert.Contains("Increase by a percentage", words);
        Assert.Contains("Enter", words);
        // 10 is the operand.
        page.Grid.ChangeDialog.OperandText = "10";
        // Apply is found by its name.
        dialog.GetVisualDescendants().OfType<Button>().Single(each => each.Name == "ApplyButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // 100 raised by 10 percent starts with 110 on both rows.
        Assert.All(new[] { 0, 1 }, row => Assert.StartsWith("110", page.Grid.Sheet.Cell(row, price).Text));
        // Ctrl+H opens it again.
        Key(shop, Avalonia.Input.Key.H, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.H);
        Assert.True(page.Grid.ChangeDialog.IsOpen);
        // Escape closes it.
        Key(shop, Avalonia.Input.Key.Escape, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Escape);
        Assert.False(page.Grid.ChangeDialog.IsOpen);
    }

    [AvaloniaFact]
    public async Task Control_shift_O_on_add_many_products_opens_the_variants_panel_in_words()
    {
        using Shop shop = await OpenShopAsync();
        var view = shop.Open<TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreatePageView>(NavigationDestination.ProductsBulkCreate);
        var page = view.Model;
        // The sheet is usable and has rows.
        await StartTests.Until(() => page.IsSheet && page.IsUsable && page.Grid.Sheet.RowCount > 0);
        // The name is committed on row 0 at column -1, and that same cell is selected.
        page.Grid.CommitText(0, -1, "Cotton T-Shirt", null);
        page.Grid.SetSelection(SheetRange.Single(0, -1), 0, -1);
        // Options can be opened for the row; on a timeout the available options are the message.
        await StartTests.Until(() => page.Grid.CanOpenOptions, () => "variants " + page.Grid.OptionsAvailable);
        // Focus goes to the sheet so the key reaches it.
        view.GetVisualDescendants().OfType<BrarivanSheet>().Single().Focus();
        // Ctrl+Shift+O opens the variants panel.
        Key(shop, Avalonia.Input.Key.O, Avalonia.Input.RawInputModifiers.Control | Avalonia.Input.RawInputModifiers.Shift, Avalonia.Input.PhysicalKey.O);
        Assert.True(page.IsOptionsShowing);
        // The one options panel.
        var panel = view.GetVisualDescendants().OfType<TalroVia.Presentation.Features.Variants.BulkCreateOptions.BulkCreateOptionsPanel>().Single();
        Assert.True(panel.IsEffectivelyVisible);
        var words = panel.GetVisualDescendants().OfType<TextBlock>().Where(each => each.IsEffectivelyVisible).Select(each => each.Text).ToList();
        // The panel names the row.
        Assert.Contains("Variants of Cotton T-Shirt", words);
        // It offers made-up barcodes for variants without one.
        Assert.Contains("Make up barcodes for variants without one", words);
    }

    [AvaloniaFact]
    public async Task Shan_typed_into_an_empty_brand_cell_of_add_many_products_keeps_its_first_letter()
    {
        using Shop shop = await OpenShopAsync();
        var view = shop.Open<TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreatePageView>(NavigationDestination.ProductsBulkCreate);
        var page = view.Model;
        // The sheet is usable and has rows.
        await StartTests.Until(() => page.IsSheet && page.IsUsable && page.Grid.Sheet.RowCount > 0);
        // The brand column is found by its header.
        int brand = page.Grid.Sheet.Columns.Select((column, index) => (column, index)).First(each => each.column.Header == "Brand").index;
        var sheet = view.GetVisualDescendants().OfType<BrarivanSheet>().Single();
        // The empty brand cell on row 0 is selected.
        sheet.SelectCell(0, brand);
        sheet.Focus();
        // The first letter is typed alone.
        Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(shop.Window, "S");
        // Jobs run, so the choice popover opens between the letters.
        Dispatcher.UIThread.RunJobs();
        // The rest follows.
        Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(shop.Window, "han");
        Dispatcher.UIThread.RunJobs();
        // The popover's query keeps the first letter.
        Assert.Equal("Shan", page.Grid.ChoicePopover.Query);
    }

    [AvaloniaFact]
    public async Task A_label_design_saved_with_no_name_says_why_in_words()
    {
        using Shop shop = await OpenShopAsync();
        var view = shop.Open<TalroVia.Presentation.Features.Labels.BarcodeDesignsPageView>(NavigationDestination.ProductsBarcodeDesigns);
        var model = view.GetVisualDescendants().Select(each => (each as Control)?.DataContext).OfType<TalroVia.Presentation.Features.Labels.DesignsPageViewModel>().First();
        // The design cards are read.
        await StartTests.Until(() => model.AllCards.Count > 0);
        // The first card opens in the editor.
        await model.EditAsync(model.AllCards[0]);
        shop.Window.UpdateLayout();
        var editor = view.GetVisualDescendants().OfType<TalroVia.Presentation.Features.Labels.DesignEditorView>().Single();
        // The name box, found by its automation name, takes a single space.
        editor.GetVisualDescendants().OfType<TextBox>().Single(box => Avalonia.Automation.AutomationProperties.GetName(box) == model.Editor.NameBoxName).Text = " ";
        // The editor's save is pressed.
        Press(editor, model.Editor.SaveText);
        shop.Window.UpdateLayout();
        // The editor asks for a name in words.
        Assert.Contains(editor.GetVisualDescendants().OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == "Enter a name.");
    }

    [AvaloniaFact]
    public async Task Each_product_import_step_shows_its_words_once_and_the_result_its_whole_record_number()
    {
        using Shop shop = await OpenShopAsync();
        // A pictures folder inside the shop folder.
        string pictures = Directory.CreateDirectory(Path.Combine(shop.Folder, "pictures")).FullName;
        // The picture named on the CSV's first data row.
        File.WriteAllBytes(Path.Combine(pictures, "lassi.png"), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));
        var view = shop.Open<TalroVia.Presentation.Features.Interchange.ProductsImportView>(NavigationDestination.ProductsImport);
        var flow = Assert.IsType<TalroVia.Presentation.Features.Interchange.ProductsImportPageViewModel>(view.DataContext).Flow;
        // Two rows, one with a picture and one without.
        byte[] file = System.Text.Encoding.UTF8.GetBytes("name,price,picture\nMango Lassi 250ml,180,lassi.png\nSaunf Pack 50g,95,\n");
        // The file is chosen with the pictures folder.
        await flow.ChooseFileAsync("drinks.csv", () => Task.FromResult(file), pictures);
        // Counts visible text blocks with exactly these words, after layout.
        int Shown(string words)
        {
            shop.Window.UpdateLayout();
            return view.GetVisualDescendants().OfType<TextBlock>().Count(text => text.IsEffectivelyVisible && text.Text == words);
        }
        // Each step is waited for after Next.
        foreach (Func<bool> ready in new Func<bool>[] { () => flow.ShowMatch, () => flow.ShowProducts, () => flow.NamesReady, () => flow.ShowCheck, () => flow.HasConfirm })
        {
            // Next is possible; on a timeout the reason Next is disabled is the message.
            await StartTests.Until(() => flow.Wizard.CanGoNext, () => flow.NextDisabledReason);
            flow.Wizard.NextCommand.Execute(null);
            await StartTests.Until(ready, () => flow.NextDisabledReason);
            // On the names step, the intro is not shown and the no-names words show once.
            if (flow.ShowNames)
                Assert.Equal((0, 1), (Shown(flow.Words.NamesIntro), Shown(flow.Words.NamesNone)));
        }
        // One picture is listed before the last step.
        Assert.Equal(1, Shown("1 picture"));
        flow.Wizard.NextCommand.Execute(null);
        // The picture result is in; on a timeout the outcome message is the message.
        await StartTests.Until(() => flow.HasPictureResult, () => flow.OutcomeMessage);
        // Done and Import another file each show once.
        Assert.Equal((1, 1), (Shown("Done"), Shown("Import another file")));
        // The import's record number.
        var number = view.GetVisualDescendants().OfType<TextBlock>().Single(text => text.IsEffectivelyVisible && text.Text == "IMP-0001");
        // Its right edge sits at least 8 units inside the view's right side.
        Assert.True(Avalonia.VisualExtensions.TranslatePoint(number, new Avalonia.Point(number.Bounds.Width, 0), view)!.Value.X <= view.Bounds.Width - 8);
    }

    /// <summary>Haleeb Cheese Slices, which tracks batches and expiry dates.</summary>
    private static async Task<Guid> AddCheeseAsync(Shop shop) => (await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
    {
        Name = "Haleeb Cheese Slices 200g", Price = Money.FromDecimal(640m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "8964000222336", BatchTracked = true, ExpiryTracked = true,
    })).Result.ProductUid;

    [AvaloniaFact]
    public async Task A_delivery_of_a_batch_tracked_product_with_no_batch_number_is_refused_on_its_line()
    {
        using Shop shop = await OpenShopAsync();
        // A supplier saved with an empty id and a name.
        var supplier = await shop.Host.Procurement.Administration.Save.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.SaveSupplier(
            Guid.Empty, string.Empty, "Lahore Dairy Traders", null, null, null, "04235551234", null, null, null, null, null, 0, 0, null));
        Guid cheese = await AddCheeseAsync(shop);
        // The goods received page.
        var receipts = Assert.IsType<TalroVia.Presentation.Purchases.GoodsReceivedPageViewModel>(
            shop.Open<TalroVia.Presentation.Purchases.GoodsReceivedPageView>(NavigationDestination.PurchasesReceipts).DataContext);
        // A new delivery from the supplier.
        var editor = await receipts.BeginNewAsync(supplier.Result.SupplierUid);
        // The product added to the delivery.
        await editor.AddProductAsync(cheese);
        (editor.Lines[0].ExpiryDate, editor.Lines[0].Quantity.Text, editor.Lines[0].Cost.Text) = (new DateOnly(2027, 3, 15), "10", "470");
        // The delivery is saved.
        await editor.SaveAsync();
        // Each cost question the save asks is answered until none is open.
        while (receipts.Editor is { IsCostDialogOpen: true } asked)
            await asked.AnswerCostAsync();
        // The line shows its problem.
        await StartTests.Until(() => editor.Lines[0].Problem.Length > 0);
        // The problem names the product and asks for the batch.
        Assert.Equal("Enter the batch of Haleeb Cheese Slices 200g.", editor.Lines[0].Problem);
        // Nothing was saved as a document.
        Assert.False(receipts.IsDocument);
    }

    [AvaloniaFact]
    public async Task A_till_line_raised_past_what_its_batch_holds_is_refused_in_words()
    {
        using Shop shop = await OpenShopAsync();
        // The opening stock needs the adjustments' numbering.
        shop.NumberAdjustments();
        Guid cheese = await AddCheeseAsync(shop), lot = Guid.NewGuid();
        ((IBatchWriter)shop.Host.BatchRecords).Add(new Batch(lot, cheese, "HC-101", null, new DateOnly(2027, 3, 15), null, null, null, null, BatchState.Active));
        var adjustments = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext);
        await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
        var editor = adjustments.BeginNew();
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        var line = Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(cheese));
        line.QuantityText = "1";
        line.ChooseBatch(lot);
        // One piece in the batch.
        Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);

        // The shell goes to Customers before the till page is opened.
        shop.Shell.NavigateTo(NavigationDestination.Customers);
        var till = Assert.IsType<SalesViewModel>(shop.Open<TalroVia.Presentation.Sales.SalesView>(NavigationDestination.Sales).DataContext);
        // Each toast's text is collected.
        var said = new List<string>();
        till.ToastRaised += (_, toast) => said.Add(toast.Text);
        // The barcode is entered.
        till.EntryText = "8964000222336";
        till.Submit();
        // The till asks which batch.
        await StartTests.Until(() => till.IsBatchChoiceOpen);
        // The batch is chosen.
        till.ChooseBatch(lot);
        await StartTests.Until(() => till.Lines.Count == 1);
        // The line is raised to 2.
        till.RequestCommand(TalroVia.Application.Sales.SalesCommand.IncreaseQuantity);
        // On a timeout, the line's quantity is the message.
        await StartTests.Until(() => said.Count > 0, () => "nothing said; quantity " + till.Lines[0].QuantityText);
        // A batch holding 1 refuses a line needing 2.
        Assert.Equal("Batch HC-101 of Haleeb Cheese Slices 200g holds only 1 piece, and this line needs 2 piece. Sell the rest on a line from another batch.", said[^1]);
    }

    [AvaloniaFact]
    public async Task An_unknown_serial_typed_at_the_till_is_refused_in_words_and_stays_in_its_box()
    {
        using Shop shop = await OpenShopAsync();
        // The intake needs the adjustments' numbering.
        shop.NumberAdjustments();
        var kettle = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Anex Electric Kettle AG-4041", Price = Money.FromDecimal(4500m, shop.Host.BaseCurrency), UnitCode = "piece", Barcode = "8961000200017",
            SerialCaptureMode = TalroVia.Domain.Catalog.SerialCaptureMode.OneCode,
        });
        // One unit with its serial number.
        var intake = await shop.Host.Serials.Register.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new SerialIntake(Guid.NewGuid(),
            shop.Host.Locations.ListOf(shop.Host.BranchUid).First().Uid,
            [new DeviceIntakeRow(kettle.Result.ProductUid, [new DeviceCode("AX4041-0001", DeviceCodeKind.SerialNumber)], DeviceCondition.NewSealed)], Reason: MovementReason.OpeningStock));
        // On failure the verdict is the message.
        Assert.True(intake.Result!.Registered, intake.Result.Verdict.ToString());

        // The shell goes to Customers before the till page is opened.
        shop.Shell.NavigateTo(NavigationDestination.Customers);
        var till = Assert.IsType<SalesViewModel>(shop.Open<TalroVia.Presentation.Sales.SalesView>(NavigationDestination.Sales).DataContext);
        var said = new List<string>();
        // Each toast's text is collected.
        till.ToastRaised += (_, toast) => said.Add(toast.Text);
        till.EntryText = "8961000200017";
        // The barcode opens the serial dialog.
        till.Submit();
        await StartTests.Until(() => till.IsSerialDialogOpen);
        // A code that was never registered.
        till.SerialDialogCode = "AX4041-9999";
        till.ChooseSerialFromDialog();
        // Refused in words, with the code kept in the box and the dialog open.
        Assert.Equal(("This serial number is not registered.", "AX4041-9999", true), (said.LastOrDefault(), till.SerialDialogCode, till.IsSerialDialogOpen));
    }

    [AvaloniaFact]
    public async Task A_variant_price_that_is_not_a_number_names_its_row_and_keeps_what_was_typed()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Tang Drink Sachet");
        // One attribute with two values gives two variants.
        var (view, page, _) = await VariantsTabAsync(shop, product, ("Flavour", ["Orange", "Mango"]));
        // The second row.
        var mango = page.VariantGrid!.Rows.Single(row => row.Name.EndsWith("Mango"));
        (mango.Price, mango.Cost) = ("6a5", "48");
        // The page's save.
        Press(view, page.SaveLabel);
        // A toast names the row; on a timeout every toast is listed.
        await StartTests.Until(() => shop.Shell.Toasts.Entries.Any(toast => toast.Text.StartsWith(mango.Name + ": Type the price")),
            () => string.Join("|", shop.Shell.Toasts.Entries.Select(toast => toast.Text)));
        // The grid is rebuilt after the save.
        await page.VariantGridReady;
        var shown = page.VariantGrid.Rows.Single(row => row.Uid == mango.Uid);
        // The typed figures are still there.
        Assert.Equal(("6a5", "48"), (shown.Price, shown.Cost));
    }

    /// <summary>
    /// Finds the one visible check box whose content is the label.
    /// </summary>
    private static CheckBox TrackingBox(Control view, string label) =>
        view.GetVisualDescendants().OfType<CheckBox>().Single(box => box.IsEffectivelyVisible && Equals(box.Content, label));

    [AvaloniaFact]
    public async Task Track_expiry_dates_ticked_alone_saves_a_product_that_tracks_expiry_only()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Nurpur Cream 200ml");
        var (view, page) = await EditAsync(shop, product);
        // The form holds the product.
        await StartTests.Until(() => page.ProductUid == product);
        // The tracking boxes are on the stock tab.
        ShowTab(view, page.StockTabLabel);
        // Expiry tracking alone is ticked.
        TrackingBox(view, page.ExpiryTrackedLabel).IsChecked = true;
        // Batch tracking stays unticked.
        Assert.False(TrackingBox(view, page.BatchTrackedLabel).IsChecked);
        Press(view, page.SaveLabel);
        // The stored product tracks expiry; on a timeout the form's status is the message.
        await StartTests.Until(() => shop.Host.Products.Find(product)?.ExpiryTracked == true, () => page.Status);
        // It does not track batches.
        Assert.False(shop.Host.Products.Find(product)!.BatchTracked);
    }

    [AvaloniaFact]
    public async Task A_category_that_tracks_expiry_ticks_track_expiry_dates_on_a_new_products_stock_tab()
    {
        using Shop shop = await OpenShopAsync();
        // A category that tracks expiry, saved through its action.
        await shop.Host.CatalogGroups.SaveCategory.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new CategoryEdit(
            Guid.Empty, "Fresh Dairy", string.Empty, null, string.Empty, 0, new TalroVia.Domain.Catalog.CategoryExpiryDefaults(ExpiryTracked: true)));
        var view = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var model = Assert.IsType<ProductsPageViewModel>(view.DataContext);
        // The page is loaded before a new product is begun.
        await StartTests.Until(() => model.IsLoaded);
        model.Page.BeginCreate();
        // The tracking boxes are on the stock tab.
        ShowTab(view, model.Page.StockTabLabel);
        // The category is chosen.
        model.Page.Category = model.Page.Categories.Single(choice => choice.Name == "Fresh Dairy");
        view.UpdateLayout();
        // Expiry is ticked and batches are not.
        Assert.Equal((true, false), (TrackingBox(view, model.Page.ExpiryTrackedLabel).IsChecked, TrackingBox(view, model.Page.BatchTrackedLabel).IsChecked));
    }

    [AvaloniaFact]
    public async Task Receive_goods_asks_for_the_batch_and_expiry_date_once()
    {
        using Shop shop = await OpenShopAsync();
        var supplier = await shop.Host.Procurement.Administration.Save.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.SaveSupplier(
            Guid.Empty, string.Empty, "Okara Milk Distributors", null, null, null, "04235551234", null, null, null, null, null, 0, 0, null));
        Guid cheese = await AddCheeseAsync(shop);
        var view = shop.Open<TalroVia.Presentation.Purchases.GoodsReceivedPageView>(NavigationDestination.PurchasesReceipts);
        // A new delivery from the supplier.
        var editor = await Assert.IsType<TalroVia.Presentation.Purchases.GoodsReceivedPageViewModel>(view.DataContext).BeginNewAsync(supplier.Result.SupplierUid);
        // A batch-tracked product is added.
        await editor.AddProductAsync(cheese);
        Dispatcher.UIThread.RunJobs();
        view.UpdateLayout();
        // The batch and expiry request shows once.
        Assert.Single(view.GetVisualDescendants().OfType<TextBlock>(),
            text => text.IsEffectivelyVisible && text.Text?.Contains("Enter the batch and expiry date for products that track them.") == true);
    }

    [AvaloniaFact]
    public async Task An_adjustment_line_shows_its_cost_each_and_its_value()
    {
        using Shop shop = await OpenShopAsync();
        // A cost price of 110.
        Guid product = await shop.AddProductAsync("Shan Kheer Mix", cost: 110m);
        var view = shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments);
        var adjustments = Assert.IsType<AdjustmentsPageViewModel>(view.DataContext);
        // The page settles into its table or its empty state.
        await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
        var editor = adjustments.BeginNew();
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        var line = Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(product));
        // 4 pieces.
        line.QuantityText = "4";
        Dispatcher.UIThread.RunJobs();
        view.UpdateLayout();
        var shown = view.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text).ToList();
        // The cost each, 110.00.
        Assert.Contains("110.00", shown);
        // The line value: 4 × 110 = 440.00.
        Assert.Contains(shown, text => text == line.ValueText && text.EndsWith("440.00"));
        // Stock already held at 110 each takes 2 more at that average, not at the raised cost price.
        shop.NumberAdjustments();
        // The 4 are posted.
        Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);
        // The cost price is raised to 150.
        await shop.Host.Catalog.Edit.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            shop.Host.Products.Find(product)! with { CostPrice = Money.FromDecimal(150m, shop.Host.BaseCurrency) });
        editor = adjustments.BeginNew();
        // Found is the reason.
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.Found);
        line = Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(product));
        // 2 more.
        line.QuantityText = "2";
        // 2 × 110 = 220.00, the average held, not 2 × 150.
        Assert.EndsWith("220.00", line.ValueText);
        Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);
        Guid floor = shop.Host.Locations.ListOf(shop.Host.BranchUid).Single().Uid;
        // 6 × 110 = 660.
        Assert.Equal(660m, shop.Host.StockPositions.At(product, floor, shop.Host.StockedProducts.Find(product)!.Value.BaseUnit).TotalValue.ToDecimal());
    }

    [AvaloniaFact]
    public async Task A_scanned_line_past_what_its_chosen_batch_holds_is_refused_with_the_batch_named()
    {
        using Shop shop = await OpenShopAsync();
        // The opening stock needs the adjustments' numbering.
        shop.NumberAdjustments();
        Guid cheese = await AddCheeseAsync(shop), lot = Guid.NewGuid();
        ((IBatchWriter)shop.Host.BatchRecords).Add(new Batch(lot, cheese, "HC-101", null, new DateOnly(2027, 3, 15), null, null, null, null, BatchState.Active));
        var editor = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext).BeginNew();
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        var line = Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(cheese));
        line.QuantityText = "1";
        line.ChooseBatch(lot);
        // One piece in the batch.
        Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);

        // The shell goes to Customers before the till page is opened.
        shop.Shell.NavigateTo(NavigationDestination.Customers);
        var till = Assert.IsType<SalesViewModel>(shop.Open<TalroVia.Presentation.Sales.SalesView>(NavigationDestination.Sales).DataContext);
        var said = new List<string>();
        // Each toast's text is collected.
        till.ToastRaised += (_, toast) => said.Add(toast.Text);
        // The same batch is scanned twice.
        foreach (int scan in new[] { 1, 2 })
        {
            till.EntryText = "8964000222336";
            till.Submit();
            await StartTests.Until(() => till.IsBatchChoiceOpen);
            // The batch is chosen each time.
            till.ChooseBatch(lot);
        }
        // The second scan did not add a line.
        Assert.Equal(1, till.Lines.Count);
        // A batch holding 1 refuses a line needing 2.
        Assert.Equal("Batch HC-101 of Haleeb Cheese Slices 200g holds only 1 piece, and this line needs 2 piece. Sell the rest on a line from another batch.", said.LastOrDefault());
    }

    [AvaloniaFact]
    public async Task Picking_the_batch_on_an_adjustment_line_clears_the_refusal_that_asked_for_it()
    {
        using Shop shop = await OpenShopAsync();
        // The numbering is in place before the post.
        shop.NumberAdjustments();
        Guid cheese = await AddCheeseAsync(shop), lot = Guid.NewGuid();
        ((IBatchWriter)shop.Host.BatchRecords).Add(new Batch(lot, cheese, "HC-101", null, new DateOnly(2027, 3, 15), null, null, null, null, BatchState.Active));
        var editor = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext).BeginNew();
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        var line = Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(cheese));
        // One piece, with no batch chosen.
        line.QuantityText = "1";
        // The post is refused.
        Assert.Equal(AdjustmentPostResult.Refused, await editor.PostAsync());
        Assert.True(editor.HasRefusal);
        // The batch is picked on the line.
        line.SelectedBatch = line.Batches.Single(option => option.Uid == lot);
        // The refusal is gone.
        Assert.False(editor.HasRefusal, editor.Refusal);
    }

    [AvaloniaFact]
    public async Task A_transfer_past_what_its_batch_holds_is_refused_with_what_the_batch_holds()
    {
        using Shop shop = await OpenShopAsync();
        // The opening stock needs the adjustments' numbering.
        shop.NumberAdjustments();
        // The transfer needs its own numbering.
        shop.Host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockTransfer, BranchUid = shop.Host.BranchUid,
            BranchCode = "MAIN", Prefix = "TRF-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });
        Guid cheese = await AddCheeseAsync(shop), lot = Guid.NewGuid();
        ((IBatchWriter)shop.Host.BatchRecords).Add(new Batch(lot, cheese, "HC-101", null, new DateOnly(2027, 3, 15), null, null, null, null, BatchState.Active));
        var editor = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext).BeginNew();
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        var line = Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(cheese));
        // 3 in the batch.
        line.QuantityText = "3";
        line.ChooseBatch(lot);
        // The post goes through.
        Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);
        Guid floor = shop.Host.Locations.ListOf(shop.Host.BranchUid).Single().Uid, room = Guid.NewGuid();
        shop.Host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = room, BranchUid = shop.Host.BranchUid, Name = "Back storeroom" });
        // The base unit for the quantity.
        var unit = shop.Host.StockedProducts.Find(cheese)!.Value.BaseUnit;

        // 5 are sent from the batch.
        var sent = await shop.Host.DispatchTransfer!.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new NewTransfer(floor, room, null, null, [new TransferLineRequest(cheese, Quantity.FromDecimal(5m, unit), lot)]));

        // The transfer is refused for short stock.
        Assert.Equal(TalroVia.Domain.Inventory.TransferVerdict.RefusedStockShort, sent.Result.Verdict);
        // The batch holds 3.
        Assert.Equal(3m, sent.Result.Available!.Value.ToDecimal());
    }

    [AvaloniaFact]
    public async Task The_product_header_sorts_the_list_by_name_both_ways()
    {
        using Shop shop = await OpenShopAsync();
        // Names at either end of the alphabet.
        await shop.AddProductAsync("Almond Oil 100ml", "8964000123461");
        await shop.AddProductAsync("Zafran Tea 50g", "8964000123478");
        var view = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var list = Assert.IsType<ProductsPageViewModel>(view.DataContext).List;
        // Both are listed.
        await StartTests.Until(() => list.Rows.Count == 2);
        // The name header is found by its column's sort path.
        var header = view.GetVisualDescendants().OfType<Button>().Single(button => button.Tag is BrarivanTableColumn { SortMemberPath: "Name" });
        // The first click sorts by name.
        header.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Almond first.
        await StartTests.Until(() => list.Rows[0].Name == "Almond Oil 100ml");
        // The second click reverses.
        header.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Zafran first.
        await StartTests.Until(() => list.Rows[0].Name == "Zafran Tea 50g");
    }

    [AvaloniaFact]
    public async Task New_variants_with_one_refused_row_name_it_and_keep_every_typed_figure_for_the_next_save()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Rooh Afza Sharbat");
        var view = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var page = Assert.IsType<ProductsPageViewModel>(view.DataContext).Page;
        // The form opens on the product.
        page.BeginEdit(product);
        // Variant vocabulary can only be made once the form says so.
        await StartTests.Until(() => page.ShowsVariants && page.CanMakeVariantVocabulary);
        page.BeginNewVariantAttribute();
        page.NewAttributeName = "Bottle";
        foreach (string value in new[] { "300ml", "800ml" })
        {
            page.NewAttributeTyped = value;
            page.CommitNewAttributeToken();
        }
        // The attribute is created.
        Assert.True(await page.CreateVariantAttributeAsync(), page.NewAttributeProblem);
        // Variant barcodes are off.
        page.IssueVariantBarcodes = false;
        // The 800ml price 220 is below its minimum of 250; the 300ml price 90 is above its minimum
        // of 80.
        foreach (var row in page.NewVariantRows)
            (row.Price, row.Cost, row.MinPrice) = row.Name.EndsWith("800ml") ? ("220", "160", "250") : ("90", "70", "80");
        // Generating is applied.
        Assert.Equal(CatalogEditVerdict.Applied, await page.GenerateVariantsAsync());
        // A toast names the refused 800ml row.
        await StartTests.Until(() => shop.Shell.Toasts.Entries.Any(toast => toast.Text.StartsWith("Rooh Afza Sharbat 800ml: the price is below")));

        // The minimum is lowered to 200, below its price of 220.
        page.VariantGrid!.Rows.Single(row => row.Name.EndsWith("800ml")).MinPrice = "200";
        // The grid's save.
        await page.VariantGrid.SaveConfirmedAsync();
        // The 300ml cost of 70 typed before is saved.
        Assert.Equal(Money.FromDecimal(70m, shop.Host.BaseCurrency), shop.Host.Products.VariantsOf(product, true).Single(each => each.Name.EndsWith("300ml")).CostPrice);
    }

    /// <summary>The promotions page with a new campaign's details typed: its name, a week from today and the kind of discount.</summary>
    private static async Task<(Control View, TalroVia.Presentation.Features.Promotions.PromotionsPageViewModel Page)> NewPromotionAsync(Shop shop, string name, bool amount)
    {
        // The promotions page is reached through the menu.
        var view = shop.Open<TalroVia.Presentation.Features.Promotions.PromotionsPageView>(NavigationDestination.ProductsPromotions);
        var page = Assert.IsType<TalroVia.Presentation.Features.Promotions.PromotionsPageViewModel>(view.DataContext);
        // The page reads first.
        await page.LoadAsync();
        // A new campaign.
        page.StartNew();
        page.NameText = name;
        // Kind is set only when an amount is wanted.
        if (amount) page.SelectedKind = page.KindChoices.Single(choice => choice.Kind == TalroVia.Domain.Sales.PromotionKind.Amount);
        DateOnly today = DateOnly.FromDateTime(DateTime.Now);
        // From today for seven days.
        page.SetDays(today, today.AddDays(7));
        return (view, page);
    }

    [AvaloniaFact]
    public async Task A_promotion_saved_as_a_draft_shows_edit_on_its_page_at_once()
    {
        using Shop shop = await OpenShopAsync();
        var (view, page) = await NewPromotionAsync(shop, "Eid Sweets Week", amount: false);
        // 12 as the value.
        page.ValueText = "12";
        // Saved as a draft.
        await page.SaveDraftAsync();
        // The detail is shown.
        Assert.True(page.HasDetail);
        view.UpdateLayout();
        // An edit button is visible.
        Assert.Contains(view.GetVisualDescendants().OfType<Button>(), button => button.IsEffectivelyVisible && Equals(button.Content, page.Words["detail_edit"]));
    }

    [AvaloniaFact]
    public async Task A_promotion_saved_as_a_draft_on_the_page_put_back_in_its_window_shows_its_page()
    {
        using Shop shop = await OpenShopAsync();
        var (view, page) = await NewPromotionAsync(shop, "Eid Sweets Week", amount: false);
        // 12 as the value.
        page.ValueText = "12";
        // The view leaves the window and comes back.
        shop.Window.Content = null;
        shop.Window.Content = view;
        Dispatcher.UIThread.RunJobs();
        // Saved as a draft.
        await page.SaveDraftAsync();
        // The detail is shown.
        Assert.True(page.HasDetail);
    }

    [AvaloniaFact]
    public async Task An_amount_off_of_zero_is_refused_in_words_about_an_amount()
    {
        using Shop shop = await OpenShopAsync();
        var (_, page) = await NewPromotionAsync(shop, "Ramzan Dates Offer", amount: true);
        // Zero as the amount.
        page.ValueText = "0";
        // The message asks for an amount.
        Assert.StartsWith("Enter an amount", page.ValueMessage);
    }

    [AvaloniaFact]
    public async Task The_dashed_new_design_tile_starts_a_design_as_the_new_design_button_does()
    {
        using Shop shop = await OpenShopAsync();
        var view = shop.Open<TalroVia.Presentation.Features.Labels.BarcodeDesignsPageView>(NavigationDestination.ProductsBarcodeDesigns);
        var model = view.GetVisualDescendants().Select(each => (each as Control)?.DataContext).OfType<TalroVia.Presentation.Features.Labels.DesignsPageViewModel>().First();
        // The design cards are read.
        await StartTests.Until(() => model.AllCards.Count > 0);
        shop.Window.UpdateLayout();
        // The dashed tile is found by its DataContext type.
        var tile = view.GetVisualDescendants().OfType<Border>().First(border => border.DataContext is TalroVia.Presentation.Features.Labels.NewDesignTileViewModel);
        // Brought into view so the pointer lands on it.
        tile.BringIntoView();
        shop.Window.UpdateLayout();
        // The middle of the tile in window coordinates.
        var centre = Avalonia.VisualExtensions.TranslatePoint(tile, new Avalonia.Point(tile.Bounds.Width / 2, tile.Bounds.Height / 2), shop.Window)!.Value;
        // A left press and release at that point.
        Avalonia.Headless.HeadlessWindowExtensions.MouseDown(shop.Window, centre, Avalonia.Input.MouseButton.Left);
        Avalonia.Headless.HeadlessWindowExtensions.MouseUp(shop.Window, centre, Avalonia.Input.MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        // A design is started.
        Assert.True(model.IsPaper);
    }

    [AvaloniaFact]
    public async Task Leaving_after_new_variants_were_refused_on_save_asks_first_with_the_refusal_in_view()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Tapal Danedar Tea");
        var page = Assert.IsType<ProductsPageViewModel>(shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts).DataContext).Page;
        // The form opens on the product.
        page.BeginEdit(product);
        // Variant vocabulary can only be made once the form says so.
        await StartTests.Until(() => page.ShowsVariants && page.CanMakeVariantVocabulary);
        page.BeginNewVariantAttribute();
        page.NewAttributeName = "Pack";
        foreach (string value in new[] { "Jar", "Pouch" })
        {
            page.NewAttributeTyped = value;
            page.CommitNewAttributeToken();
        }
        // The attribute is created.
        Assert.True(await page.CreateVariantAttributeAsync(), page.NewAttributeProblem);
        // Variant barcodes are off.
        page.IssueVariantBarcodes = false;
        // The Pouch price 900 is below its minimum of 950; the Jar price 500 is above its minimum
        // of 470.
        foreach (var row in page.NewVariantRows)
            (row.Price, row.Cost, row.MinPrice) = row.Name.EndsWith("Pouch") ? ("900", "800", "950") : ("500", "420", "470");
        // The page's save.
        await page.SaveAsync();
        // The grid keeps its edits.
        await StartTests.Until(() => page.VariantGrid!.HasEdits);
        Dispatcher.UIThread.RunJobs();

        // Cancelling asks to leave.
        page.CancelForm();
        // The leave question is open.
        Assert.True(page.IsLeaveOpen);
        // The refusal is still in view.
        Assert.StartsWith("Tapal Danedar Tea Pouch: the price is below", page.VariantGrid!.Status);
    }

    [AvaloniaFact]
    public async Task Enter_on_a_focused_product_row_opens_it()
    {
        using Shop shop = await OpenShopAsync();
        await shop.AddProductAsync("Shan Biryani Masala");
        var view = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var model = Assert.IsType<ProductsPageViewModel>(view.DataContext);
        // One row.
        await StartTests.Until(() => model.List.Rows.Count == 1);
        view.UpdateLayout();
        // The first row container of the table body takes focus.
        view.GetVisualDescendants().OfType<BrarivanTableBody>().First().ContainerFromIndex(0)!.Focus();
        // Enter opens it.
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
        // The product is open on the form.
        await StartTests.Until(() => model.IsPageOpen && model.Page.Name == "Shan Biryani Masala");
    }

    [AvaloniaFact]
    public async Task Ctrl_n_starts_a_new_product_from_the_form_asking_first_and_from_the_list()
    {
        using Shop shop = await OpenShopAsync();
        Guid product = await shop.AddProductAsync("Shan Biryani Masala");
        var view = shop.Open<ProductsPageView>(NavigationDestination.ProductsProducts);
        var model = Assert.IsType<ProductsPageViewModel>(view.DataContext);
        // One row.
        await StartTests.Until(() => model.List.Rows.Count == 1);
        // The product opens on the form.
        model.Page.BeginEdit(product);
        // A changed name, not yet saved.
        model.Page.Name = "Shan Karahi Masala";
        view.UpdateLayout();
        // Focus goes to the name box.
        view.Page!.FocusName();
        Dispatcher.UIThread.RunJobs();
        // Ctrl+N asks to leave first.
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, Avalonia.Input.Key.N, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.N, "n");
        // The leave question is open.
        Assert.True(model.Page.IsLeaveOpen);
        // Leaving is confirmed.
        model.Page.ConfirmLeave();
        // A new blank form.
        Assert.True(model.IsPageOpen && model.Page.IsNew);

        // The form is closed.
        model.Page.CancelForm();
        view.UpdateLayout();
        // The first row container takes focus.
        view.GetVisualDescendants().OfType<BrarivanTableBody>().First().ContainerFromIndex(0)!.Focus();
        // Ctrl+N from the list.
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(shop.Window, Avalonia.Input.Key.N, Avalonia.Input.RawInputModifiers.Control, Avalonia.Input.PhysicalKey.N, "n");
        // A new blank form.
        Assert.True(model.IsPageOpen && model.Page.IsNew);
    }

    /// <summary>Sets the shop's time zone to one whose day is not the UTC day at this hour (UTC+14 from 11:00 UTC, else UTC-11), and returns the zone.</summary>
    private static async Task<TalroVia.Core.Time.BusinessTimeZone> ZoneOffTheUtcDayAsync(Shop shop)
    {
        // At 11:00 UTC a UTC+14 zone reads 01:00 the next day; at 10:59 UTC a UTC−11 zone reads
        // 23:59 the day before.
        string zone = DateTime.UtcNow.Hour >= 11 ? "Pacific/Kiritimati" : "Pacific/Pago_Pago";
        // The zone is set through the guarded settings action.
        var saved = await shop.Host.SettingsAdministration.General.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Settings.SettingChange(
            TalroVia.Application.Settings.SettingsCatalog.BusinessTimeZoneId.Id, TalroVia.Application.Settings.SettingScope.Business, Guid.Empty,
            TalroVia.Application.Settings.SettingValue.FromText(zone), ConsequenceAccepted: true));
        // The change is executed.
        Assert.Equal(GuardVerdict.Executed, saved.Verdict);
        // The zone is returned for formatting the expected day.
        return TalroVia.Core.Time.BusinessTimeZone.Resolve(zone);
    }

    /// <summary>Posts an opening stock of a product, in a batch when one is given, on the adjustments page (the adjustments' numbering is set first).</summary>
    private static async Task OpeningStockAsync(Shop shop, Guid product, string quantity, Guid? batch = null)
    {
        // Callers add the adjustments' numbering before calling.
        var adjustments = Assert.IsType<AdjustmentsPageViewModel>(shop.Open<AdjustmentsPageView>(NavigationDestination.StockAdjustments).DataContext);
        // The page settles into its table or its empty state.
        await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
        var editor = adjustments.BeginNew();
        editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
        var line = Assert.IsType<AdjustmentLineViewModel>(await editor.AddProductAsync(product));
        // The quantity typed.
        line.QuantityText = quantity;
        // The batch is chosen only when given.
        if (batch is { } lot) line.ChooseBatch(lot);
        // On failure the editor's refusal is the message.
        Assert.True(AdjustmentPostResult.Posted == await editor.PostAsync(), editor.Refusal);
    }

    [AvaloniaFact]
    public async Task A_transfers_cancel_reason_box_is_labelled_as_why_it_is_cancelled()
    {
        using Shop shop = await OpenShopAsync();
        // A draft transfer opened on its page.
        var (view, page) = await OpenDraftTransferAsync(shop);
        // The cancel asks for a reason first.
        page.Document!.BeginCancel();
        shop.Window.UpdateLayout();
        // The one field inside the panel named CancelReasonPanel.
        var field = view.GetVisualDescendants().OfType<FormPanel>().Single(panel => panel.Name == "CancelReasonPanel").GetVisualDescendants().OfType<FormField>().Single();
        // Its label.
        Assert.Equal("Why cancelled", field.Label);
    }

    [AvaloniaFact]
    public async Task A_transfer_note_gives_the_shops_day_of_dispatch()
    {
        using Shop shop = await OpenShopAsync();
        // The shop's zone is off the UTC day.
        var zone = await ZoneOffTheUtcDayAsync(shop);
        // The numbering is in place before the opening stock.
        shop.NumberAdjustments();
        // A cost of 262.
        Guid product = await shop.AddProductAsync("Nimko Spicy Mix 400g", "8964000100011", 262m);
        // The draft brings the back store and the transfers' numbering; the stock is then posted and sent.
        await OpenDraftTransferAsync(shop);
        // 30 come in as opening stock.
        await OpeningStockAsync(shop, product, "30");
        Guid floor = shop.Host.Locations.ListOf(shop.Host.BranchUid).Single(place => place.Name == "Shop floor").Uid;
        Guid store = shop.Host.Locations.ListOf(shop.Host.BranchUid).Single(place => place.Name == "Back store").Uid;
        // 2 are sent from the floor to the store.
        var sent = await shop.Host.DispatchTransfer!.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewTransfer(floor, store, null, null,
            [new TransferLineRequest(product, Quantity.FromDecimal(2m, shop.Host.StockedProducts.Find(product)!.Value.BaseUnit))]));
        var page = Assert.IsType<TransfersPageViewModel>(shop.Open<TransfersPageView>(NavigationDestination.StockTransfers).DataContext);
        await StartTests.Until(() => page.IsListShowing);
        // The transfer opens.
        Assert.True(page.OpenTransfer(sent.Result.TransferUid));
        // The PDF bytes are kept from the save.
        byte[] pdf = [];
        // The writer delegate keeps the bytes and names the file.
        Assert.True(await page.Document!.SaveNoteAsync((bytes, _) => { pdf = bytes; return Task.FromResult("note.pdf"); }));
        // The dispatch time as a day in the shop's zone.
        var day = new TalroVia.Core.Formatting.ValueFormatter(TalroVia.Core.Formatting.FormatProfile.Default, zone).DateOf(shop.Host.Transfers!.Find(sent.Result.TransferUid).DispatchedAt!.Value);
        // The page's words are in the note's first stream, Flate-compressed.
        int start = pdf.AsSpan().IndexOf("stream\n"u8) + 7, end = pdf.AsSpan().IndexOf("\nendstream"u8);
        // The stream between "stream\n", 7 bytes, and "\nendstream" is zlib-wrapped Flate data
        // that ZLibStream reads.
        using var words = new System.IO.Compression.ZLibStream(new MemoryStream(pdf[start..end]), System.IO.Compression.CompressionMode.Decompress);
        // The note names the shop's day of dispatch.
        Assert.Contains("Dispatched: " + day, new StreamReader(words, System.Text.Encoding.Latin1).ReadToEnd());
    }

    [AvaloniaFact]
    public async Task A_batch_trace_gives_the_shops_day_it_was_received()
    {
        using Shop shop = await OpenShopAsync();
        // The shop's zone is off the UTC day.
        await ZoneOffTheUtcDayAsync(shop);
        // The numbering is in place before the opening stock.
        shop.NumberAdjustments();
        var created = await shop.Host.Catalog.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new NewProduct
        {
            Name = "Dalda Banaspati Tin 2.5kg", Price = Money.FromDecimal(1450m, shop.Host.BaseCurrency), UnitCode = "piece", BatchTracked = true, ExpiryTracked = true,
        });
        Guid product = created.Result.ProductUid, lot = Guid.NewGuid();
        ((IBatchWriter)shop.Host.BatchRecords).Add(new Batch(lot, product, "DB-2611", null, DateOnly.FromDateTime(DateTime.Today.AddDays(40)), null, null, null, null, BatchState.Active));
        // 6 come in the batch.
        await OpeningStockAsync(shop, product, "6", lot);
        var page = Assert.IsType<BatchesPageViewModel>(shop.Open<BatchesPageView>(NavigationDestination.StockBatches).DataContext);
        // The page is ready before searching.
        await StartTests.Until(() => page.IsReady);
        page.SearchText = "DB-2611";
        // Searching by the lot number.
        await page.SearchAsync();
        // The one row for the batch is traced.
        await page.TraceRowAsync(Assert.Single(page.Rows, row => row.BatchUid == lot));
        // The received day is formatted in the shop's zone.
        Assert.Equal(page.Formatter.DateOf(shop.Host.Clock.Effective), page.ReceivedOnText);
    }

    [AvaloniaFact]
    public async Task Create_orders_with_nothing_ticked_orders_only_the_listed_rows()
    {
        using Shop shop = await OpenShopAsync();
        // The numbering is in place before the opening stock.
        shop.NumberAdjustments();
        Guid surf = await shop.AddProductAsync("Surf Excel 1kg", "8964000123471");
        Guid bonus = await shop.AddProductAsync("Bonus Tristar 1kg", "8964000123488");
        // 18 come in.
        await OpeningStockAsync(shop, surf, "18");
        var page = Assert.IsType<ReorderPageViewModel>(shop.Open<ReorderPageView>(NavigationDestination.StockReorder).DataContext);
        // The reorder page settles into its no-levels state or its list.
        await StartTests.Until(() => page.IsNoLevels || page.HasList, () => page.Refusal);
        page.OpenLevels();
        foreach (string name in new[] { "Surf", "Bonus" })
        {
            page.Levels.AddText = name;
            await page.Levels.SearchAsync();
            page.Levels.Add(Assert.Single(page.Levels.Found));
        }
        // Minimum 10, reorder point 20, quantity 30 for both.
        foreach (var row in page.Levels.Rows) (row.Minimum, row.ReorderPoint, row.ReorderQuantity) = ("10", "20", "30");
        // The save answers true; its notice is the failure message.
        Assert.True(await page.Levels.SaveAsync(), page.Levels.Notice);
        // Bonus, with no stock, is listed.
        await StartTests.Until(() => page.Rows.Any(listed => listed.ProductUid == bonus));
        // Surf, holding 18, is not.
        Assert.DoesNotContain(page.Rows, listed => listed.ProductUid == surf);

        // Orders are created with nothing ticked.
        await page.CreateOrdersAsync();
        // Neither has a supplier, so each product ordered is named as still on the list: Bonus alone.
        Assert.StartsWith("Bonus Tristar 1kg", Assert.Single(page.OrdersNotPlaced));
    }

    [AvaloniaFact]
    public async Task Counts_typed_in_two_rows_are_kept_and_stored_when_a_third_product_is_scanned()
    {
        using Shop shop = await OpenShopAsync();
        // Three products with their own barcodes.
        await shop.AddProductAsync("Kiran Soap", "8964001100011");
        await shop.AddProductAsync("Shan Masala", "8964001100035");
        await shop.AddProductAsync("Tapal Tea", "8964001100042");
        // A numbering series for stock counts.
        shop.Host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockCount, BranchUid = shop.Host.BranchUid,
            BranchCode = "MAIN", Prefix = "CNT-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });
        var page = Assert.IsType<StockCountsPageViewModel>(shop.Open<StockCountsPageView>(NavigationDestination.StockCounts).DataContext);
        page.BeginNew();
        // A full count.
        page.ScopeKind = page.ScopeKinds.Single(kind => kind.Key == (int)CountScopeKind.Full);
        // Products with no stock are included, so all three get lines.
        page.IncludeZeroStock = true;
        await page.OpenAsync();
        // Three lines; on a timeout the page's refusal is the message.
        await StartTests.Until(() => page.Lines.Count == 3, () => page.NewRefusal);
        // 3 typed on one line.
        page.Lines.Single(line => line.ProductName == "Kiran Soap").Entry = "3";
        // 5 on another.
        page.Lines.Single(line => line.ProductName == "Shan Masala").Entry = "5";

        // The third product's barcode is scanned.
        page.ScanText = "8964001100042";
        // The scan is taken.
        Assert.True(page.Scan());
        // The sheet is painted again from the store, so the typed figures show as counted.
        Assert.Equal(("3 piece", "5 piece"), (page.Lines.Single(line => line.ProductName == "Kiran Soap").Counted, page.Lines.Single(line => line.ProductName == "Shan Masala").Counted));
    }

    [AvaloniaFact]
    public async Task A_box_scanned_into_a_count_says_in_words_what_the_count_took()
    {
        using Shop shop = await OpenShopAsync();
        // The box unit is seeded.
        new UnitSeeder(shop.Host.Units).Seed([TalroVia.Domain.Catalog.ShippedUnits.ByCode("box")!]);
        Guid tea = await shop.AddProductAsync("Tapal Danedar 95g", "8964001100059");
        // A box of 6 at 560.
        var box = new TalroVia.Domain.Catalog.PackLevel(Guid.NewGuid(), tea, "box", 6, Money.FromDecimal(560m, shop.Host.BaseCurrency), null, true, true, false, false, false, 1);
        // Saved straight into the pack store.
        shop.Host.PackLevels.Save([box]);
        // A second barcode is tied to the box pack.
        await shop.Host.Catalog.AssignBarcode.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new AssignBarcodeRequest(tea, "8964001100066", 1, box.Uid));
        // A numbering series for stock counts.
        shop.Host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockCount, BranchUid = shop.Host.BranchUid,
            BranchCode = "MAIN", Prefix = "CNT-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });
        var page = Assert.IsType<StockCountsPageViewModel>(shop.Open<StockCountsPageView>(NavigationDestination.StockCounts).DataContext);
        page.BeginNew();
        // A full count.
        page.ScopeKind = page.ScopeKinds.Single(kind => kind.Key == (int)CountScopeKind.Full);
        // Products with no stock are included.
        page.IncludeZeroStock = true;
        await page.OpenAsync();
        // One line; on a timeout the page's refusal is the message.
        await StartTests.Until(() => page.Lines.Count == 1, () => page.NewRefusal);

        (page.ScanText, page.ScanQuantity) = ("8964001100066", "1");
        // The scan is taken.
        Assert.True(page.Scan());
        // 1 box × 6 = 6 pieces.
        Assert.Equal("6 pieces", Assert.Single(page.Lines).Counted);
        // The scan's words say what the box holds and how it was counted.
        Assert.Equal(("Tapal Danedar 95g: a Box holds 6.", "A box added, counted by the piece."), (page.ScanInfoLead, page.ScanInfoText));
    }

    [AvaloniaFact]
    public async Task Creating_every_row_of_add_many_products_leaves_no_draft_to_bring_back()
    {
        using Shop shop = await OpenShopAsync();
        // The draft is written into the shop folder.
        shop.Host.BulkEditUserFolder = shop.Folder;
        // The draft's known path.
        string draft = Path.Combine(shop.Folder, "bulk-create-draft.json");
        var view = shop.Open<TalroVia.Presentation.Features.Interchange.BulkCreate.BulkCreatePageView>(NavigationDestination.ProductsBulkCreate);
        var page = view.Model;
        // The sheet is usable and has rows.
        await StartTests.Until(() => page.IsSheet && page.IsUsable && page.Grid.Sheet.RowCount > 0);
        var headers = page.Grid.Sheet.Columns.Select(column => column.Header).ToList();
        // A name on row 0.
        page.Grid.CommitText(0, headers.IndexOf("Name"), "Zafran Tea 50g", null);
        // A price on row 0.
        page.Grid.CommitText(0, headers.IndexOf("Selling price"), "250", null);
        // The draft is written now.
        page.Grid.FlushDraft();
        // The draft exists.
        Assert.True(File.Exists(draft));
        // The review comes before creating.
        await page.ReviewAsync();
        await StartTests.Until(() => page.CanCreate);
        // Every row is created.
        await page.CreateAsync();
        // Creating has ended.
        await StartTests.Until(() => !page.IsCreating);
        // The draft is written again.
        page.Grid.FlushDraft();
        // No draft remains.
        Assert.False(File.Exists(draft));
    }
}
