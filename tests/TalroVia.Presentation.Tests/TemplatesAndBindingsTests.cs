using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>
/// A binding that casts to a type of the layout's xmlns resolves it: reflection bindings cannot find a "using:"
/// prefix's type at run time.
/// </summary>
public sealed class TemplatesAndBindingsTests
{
    [AvaloniaFact]
    public void A_typed_cast_binding_resolves_its_type()
    {
        // The return flow's receipt row binds its amount's colour through $parent[views:RecordRow]; an unresolved
        // type throws "Unable to resolve type" as the row is shown.
        var row = ((Avalonia.Controls.Templates.IDataTemplate)new ReturnFlowView().Resources["ReturnReceiptTemplate"]!).Build(null);
        var host = new Window { Content = row };
        host.Show();
        host.UpdateLayout();
        host.Close();
    }

    /// <summary>A count's keys reach the page's own handler with the keyboard on the page and in its boxes: Ctrl+N opens a new
    /// count, Ctrl+Enter starts it, and Ctrl+M in the find box switches what a scan does.</summary>
    [AvaloniaFact]
    public async Task A_stock_count_answers_its_keys_with_the_keyboard_on_the_page_and_in_its_boxes() => await OnPageAsync(Navigation.NavigationDestination.StockCounts, async (host, window, page) =>
    {
        var model = Assert.IsType<ViewModels.StockCountsPageViewModel>(page.DataContext);
        await StartTests.Until(() => model.CanCreate);
        page.Focus();
        Press(window, Avalonia.Input.Key.N, Avalonia.Input.PhysicalKey.N);
        await StartTests.Until(() => model.IsNewOpen);
        model.IncludeZeroStock = true;
        model.ScopeKind = model.ScopeKinds[1];
        await StartTests.Until(() => window.FocusManager?.GetFocusedElement() is TextBox);
        Press(window, Avalonia.Input.Key.Enter, Avalonia.Input.PhysicalKey.Enter);
        await StartTests.Until(() => model.IsCounting, () => model.Refusal);
        bool adds = model.ScanAccumulates;
        await StartTests.Until(() => window.FocusManager?.GetFocusedElement() is TextBox);
        Press(window, Avalonia.Input.Key.M, Avalonia.Input.PhysicalKey.M);
        Assert.NotEqual(adds, model.ScanAccumulates);
    });

    /// <summary>A count's Name mode finds products by name: the page shows the product picker over the count's picking.</summary>
    [AvaloniaFact]
    public async Task A_stock_count_in_Name_mode_offers_a_product_picker_over_its_picking() => await OnPageAsync(Navigation.NavigationDestination.StockCounts, async (host, window, page) =>
    {
        var model = Assert.IsType<ViewModels.StockCountsPageViewModel>(page.DataContext);
        await StartTests.Until(() => model.CanCreate);
        model.BeginNew();
        model.IncludeZeroStock = true;
        model.ScopeKind = model.ScopeKinds[1];
        await model.OpenAsync();
        model.SelectedFindMode = model.FindModes[1];
        window.UpdateLayout();
        var picker = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<ProductPicker>().Single(each => each.IsEffectivelyVisible);
        Assert.Same(model.Picking, picker.Source);
    });

    /// <summary>Attendance's Ctrl+M asks to mark everyone present with the keyboard in the page's date box.</summary>
    [AvaloniaFact]
    public async Task Attendance_asks_to_mark_everyone_present_on_its_key_from_the_date_box() => await OnPageAsync(Navigation.NavigationDestination.StaffAttendance, async (host, window, page) =>
    {
        var model = Assert.IsType<Features.StaffPay.StaffAttendancePageViewModel>(page.DataContext);
        await StartTests.Until(() => model.Today.Rows.Count > 0);
        Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<TextBox>().First(box => box.IsEffectivelyVisible).Focus();
        Press(window, Avalonia.Input.Key.M, Avalonia.Input.PhysicalKey.M);
        await StartTests.Until(() => model.Today.IsConfirmOpen);
    });

    /// <summary>Barcode labels: with the keyboard in the search box, Ctrl+T saves the pre-cut test sheet and Ctrl+Delete clears the list.</summary>
    [AvaloniaFact]
    public async Task Barcode_labels_print_a_test_and_clear_the_list_on_their_keys() => await OnPageAsync(Navigation.NavigationDestination.ProductsBarcodeLabels, async (host, window, page) =>
    {
        var labels = await ListTwoAsync(host, page);
        labels.PaperIndex = (int)Features.Labels.BarcodeLabelsPaper.PreCut;
        await StartTests.Until(() => labels.CanTestSheet);
        Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<ProductPicker>().First().Box!.Focus();
        Press(window, Avalonia.Input.Key.T, Avalonia.Input.PhysicalKey.T);
        await StartTests.Until(() => host.PrintJobs.Pending().Count > 0 && !labels.IsSending, () => labels.DialogLead);
        labels.Dismiss();
        Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<ProductPicker>().First().Box!.Focus();
        Press(window, Avalonia.Input.Key.Delete, Avalonia.Input.PhysicalKey.Delete);
        Assert.False(labels.HasRows);
    });

    /// <summary>A sheet's preview draws the page as it prints, each listed label in its cell.</summary>
    [AvaloniaFact]
    public async Task A_label_sheet_preview_draws_its_labels_on_the_page() => await OnPageAsync(Navigation.NavigationDestination.ProductsBarcodeLabels, async (host, window, page) =>
    {
        var labels = await ListTwoAsync(host, page);
        await StartTests.Until(() => labels.IsSheet && labels.PagePicture is not null);
        window.UpdateLayout();
        var sheet = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<Features.Labels.LabelSheetPicture>().Single();
        Assert.Same(labels.PagePicture, sheet.Picture);
    });

    /// <summary>The label design editor lists the design's fields to tick and previews what prints; a tick changes what the design carries.</summary>
    [AvaloniaFact]
    public async Task The_label_design_editor_chooses_and_previews_a_design_s_fields() => await OnPageAsync(Navigation.NavigationDestination.ProductsBarcodeDesigns, async (host, window, page) =>
    {
        var model = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).Select(each => (each as Control)?.DataContext).OfType<Features.Labels.DesignsPageViewModel>().First();
        await StartTests.Until(() => model.AllCards.Count > 0);
        await model.EditAsync(model.AllCards[0]);
        await StartTests.Until(() => model.Editor.HasPicture);
        window.UpdateLayout();
        var editor = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<Features.Labels.DesignEditorView>().Single();
        Assert.Contains(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(editor).OfType<Features.Labels.LabelPlanPicture>(), picture => picture.IsEffectivelyVisible && picture.Plan == model.Editor.Picture);
        var shop = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(editor).OfType<CheckBox>()
            .First(box => box.DataContext is Features.Labels.TickRowViewModel { IsOffered: true, IsTicked: false });
        shop.IsChecked = true;
        Assert.Contains(((Features.Labels.TickRowViewModel)shop.DataContext!).Field, model.Editor.Current().Shown);
    });

    /// <summary>A whole-window key overlaps every place: giving "Lock this computer" F4 clashes with Resume held sale and offers
    /// its choices, and choosing a different key leaves both as they were.</summary>
    [AvaloniaFact]
    public async Task Giving_the_lock_a_till_key_offers_the_clash_choices() => await OnPageAsync(Navigation.NavigationDestination.SetupPointOfSale, async (host, window, page) =>
    {
        Assert.IsAssignableFrom<Setup.SettingsPageViewModel>(page.DataContext).SelectTab("shortcuts");
        await StartTests.Until(() => Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<ShortcutSettingsView>().Any(view => view.IsEffectivelyVisible));
        var model = Assert.IsType<ViewModels.ShortcutSettingsViewModel>(Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).OfType<ShortcutSettingsView>().Single().DataContext);
        model.Editor.BeginCapture(Application.Sales.SalesCommand.LockTerminal);
        model.Editor.TryCapture(Application.Sales.ShortcutChord.Of(Application.Sales.ShortcutKey.F4));
        Assert.True(model.Editor.HasClash);
        var asking = model.Rows.First(row => row.ClashOptions.Count > 0);
        model.Editor.SelectClashChoice(asking.ClashOptions.Count - 1);
        model.Editor.ApplyClash();
        model.Editor.CancelCapture();
        Assert.False(model.Editor.HasUnsavedEdits);
    });

    private static void Press(Window window, Avalonia.Input.Key key, Avalonia.Input.PhysicalKey physical)
    {
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, key, Avalonia.Input.RawInputModifiers.Control, physical, null);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
    }

    /// <summary>The barcode labels' print tab with two products of the shop listed.</summary>
    private static async Task<Features.Labels.BarcodeLabelsPrintTabViewModel> ListTwoAsync(Composition.ApplicationHost host, Control page)
    {
        var labels = Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(page).Select(each => (each as Control)?.DataContext).OfType<Features.Labels.BarcodeLabelsPrintTabViewModel>().First();
        // The tab reads its printer and designs in the background; products are listed once it has.
        await StartTests.Until(() => labels.IsLoaded);
        foreach (var product in host.Products.List(true, 10).Items.Take(2))
        {
            await labels.AddMatchAsync(new Receipts.LabelRunProductMatch(product.Uid, product.Name, true, Guid.Empty));
        }
        await StartTests.Until(() => labels.HasRows && labels.Rows.Count == 2);
        return labels;
    }

    /// <summary>A page the menu opens on a seeded shop with two products of its own, shown in the window.</summary>
    private static async Task OnPageAsync(Navigation.NavigationDestination destination, Func<Composition.ApplicationHost, Window, Control, Task> walk)
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            foreach (var (name, barcode) in new[] { ("Shan Biryani Masala 50g", "8964000445566"), ("Tomato Ketchup 800g", "8964000112233") })
            {
                await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new Application.Catalog.NewProduct
                {
                    Name = name, Price = Core.Monetary.Money.FromDecimal(250m, host.BaseCurrency), UnitCode = "piece", Barcode = barcode,
                });
            }
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(destination);
            window.Content = shown[^1];
            window.UpdateLayout();
            await walk(host, window, shown[^1]);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
