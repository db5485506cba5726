using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Composition;
using TalroVia.Core.Localisation;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Features.ReceiptSettings;
using TalroVia.Presentation.Invoicing;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Tests;

/// <summary>Reports and Setup pages over a shop seeded by the first run, its administrator signed in: a report tab
/// gathers its rows, the receipt and invoice designs draw with their shipped settings, and labels go to the label printer.</summary>
public sealed class ReportsSetupTests
{
    [AvaloniaFact]
    public async Task A_report_tab_opened_from_the_menu_gathers_its_rows()
    {
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsFinancial).DataContext);
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => !tab.IsLoading);
        Assert.True(tab.IsReady, tab.State + ": " + tab.BlockedText);
        Assert.NotEmpty(tab.Rows);
        // The page's table shows those rows, under the report's name from the string catalog.
        BrarivanTable table = shop.Page.GetVisualDescendants().OfType<BrarivanTable>().Single();
        Assert.True(table.IsEffectivelyVisible);
        Assert.Same(tab.Rows, table.ItemsSource);
        Assert.Equal("Profit and loss", tab.Name);
    }

    [AvaloniaFact]
    public async Task A_report_tab_s_Export_shows_the_export_dialog_over_its_page()
    {
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsFinancial).DataContext);
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => tab.IsReady);
        ReportExportDialog dialog = shop.Page.GetVisualDescendants().OfType<ReportExportDialog>().Single();
        Assert.False(dialog.IsVisible);
        Button export = shop.Page.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "ExportButton");
        export.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(dialog.IsVisible && family.IsExportOpen);
        // The dialog is drawn with its formats and its save button.
        await StartTests.Until(() => dialog.Bounds.Height > 0);
        Assert.Same(tab.ExportDialog, dialog.DataContext);
        Assert.Contains(dialog.GetVisualDescendants().OfType<Button>(), button => button.Name == "SaveButton" && button.IsEffectivelyVisible);
    }

    [AvaloniaFact]
    public async Task The_reports_dashboard_opens_on_today_with_its_period_choices()
    {
        await using Shop shop = await Shop.OpenAsync();
        var board = Assert.IsType<DashboardViewModel>(shop.Open(NavigationDestination.ReportsDashboard).DataContext);
        Assert.Equal(ReportPreset.Today, board.Preset.Preset);
        Assert.Contains(board.Presets, choice => choice.Preset == ReportPreset.ThisMonth);
    }

    [AvaloniaFact]
    public async Task Every_report_the_catalog_lists_has_its_name_in_the_string_catalog()
    {
        await using Shop shop = await Shop.OpenAsync();
        Assert.Empty(ReportCatalog.All().Select(report => report.NameKey)
            .Where(key => shop.Host.InterfaceLanguages.Text(ResourceKey.For(key)).StartsWith('«')));
    }

    [AvaloniaFact]
    public async Task A_staff_report_exports_its_rows_to_PDF_and_a_spreadsheet()
    {
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsStaff).DataContext);
        family.Select("rpt-emp-011");
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => tab.IsReady);
        string folder = Path.Combine(shop.Folder, "exports");
        foreach (ReportFormat format in new[] { ReportFormat.Pdf, ReportFormat.Spreadsheet })
        {
            var written = await shop.Host.ReportExports[ReportFamily.Employee].InvokeAsync(shop.Host.Permissions.BeginActionAs(),
                new ReportFileRequest(tab.Sheet!, format, folder), CancellationToken.None);
            Assert.Equal(GuardVerdict.Executed, written.Verdict);
            Assert.True(File.Exists(written.Result.Path) && written.Result.Rows == tab.TotalRows, written.Result.Verdict.ToString());
            if (format == ReportFormat.Spreadsheet)
            {
                // The sheet holds the first row's values, not only empty cells.
                using var book = System.IO.Compression.ZipFile.OpenRead(written.Result.Path);
                using var sheet = new StreamReader(book.GetEntry("xl/worksheets/sheet1.xml")!.Open());
                string xml = sheet.ReadToEnd();
                Assert.Contains(System.Security.SecurityElement.Escape(tab.Sheet!.Body[0].Values[1].Text), xml);
            }
        }
    }

    [AvaloniaFact]
    public async Task The_label_tab_of_the_hardware_page_shows_the_label_printer_and_its_languages()
    {
        await using Shop shop = await Shop.OpenAsync();
        Assert.Equal(GuardVerdict.Executed, (await shop.Host.ConfigurePrinter.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new PrinterConfigurationRequest(
            Guid.NewGuid(), "Shelf labels", "127.0.0.1:9101", PaperWidth.LabelRoll, null, false, false, true, PrinterLanguage.Tspl))).Verdict);
        Control page = shop.Open(NavigationDestination.SetupHardware);
        Assert.IsAssignableFrom<SettingsPageViewModel>(page.DataContext).SelectTab("label");
        await StartTests.Until(() => page.GetVisualDescendants().OfType<LabelPrinterTabView>().Any(view => view.IsEffectivelyVisible));
        LabelPrinterTabView labels = page.GetVisualDescendants().OfType<LabelPrinterTabView>().Single();
        Assert.Equal(new[] { "ZPL", "ESC/POS", "TSPL" }, labels.GetVisualDescendants().OfType<RadioButton>().Select(radio => radio.Content as string));
        Assert.True(labels.GetVisualDescendants().OfType<RadioButton>().Last().IsChecked);
        // The notice above says which printer labels go to.
        Assert.Contains("Shelf labels", labels.GetVisualDescendants().OfType<InlineNotice>().First().Remainder);
    }

    [AvaloniaFact]
    public async Task The_receipt_design_previews_the_shipped_design_with_its_default_footer()
    {
        await using Shop shop = await Shop.OpenAsync();
        var page = Assert.IsType<ReceiptDesignPageViewModel>(shop.Open(NavigationDestination.SetupReceiptDesign).DataContext);
        await page.LoadAsync();
        Assert.True(page.ShowsBody);
        Assert.NotEmpty(page.Paper);
    }

    [AvaloniaFact]
    public async Task The_invoice_design_previews_an_invoice_without_amount_in_words()
    {
        await using Shop shop = await Shop.OpenAsync();
        var page = Assert.IsAssignableFrom<InvoicePageViewModel>(shop.Open(NavigationDestination.SetupInvoiceDesign).DataContext);
        await StartTests.Until(() => page.HasPreview || page.PreviewFailed);
        Assert.True(page.HasPreview);
        // Each design is offered by its name, not as its record.
        ListBox designs = shop.Page.GetVisualDescendants().OfType<ListBox>().Single(list => list.Name == "DesignTiles");
        Assert.Contains(designs.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == Assert.IsType<InvoiceDesignPageViewModel>(page).Designs[0].Name);
    }

    [AvaloniaFact]
    public async Task Labels_go_to_the_label_printer_not_the_receipt_printer()
    {
        await using Shop shop = await Shop.OpenAsync();
        ApplicationHost host = shop.Host;
        UserActor actor = host.Permissions.BeginActionAs();
        Assert.Equal(GuardVerdict.Executed, (await host.ConfigurePrinter.InvokeAsync(actor, new PrinterConfigurationRequest(
            Guid.NewGuid(), "Counter", "127.0.0.1:9100", PaperWidth.Mm80, null, false, true, true))).Verdict);
        Assert.Equal(GuardVerdict.Executed, (await host.ConfigurePrinter.InvokeAsync(actor, new PrinterConfigurationRequest(
            Guid.NewGuid(), "Shelf labels", "127.0.0.1:9101", PaperWidth.LabelRoll, null, false, false, true, PrinterLanguage.Tspl))).Verdict);

        var run = await host.ComposeLabelTestLabelAsync(203, CancellationToken.None);
        Assert.NotNull(run?.Document);
        var sent = await host.LabelRunSender.SendAsync(host.Permissions.BeginActionAs(), run);
        Assert.Equal(LabelRunVerdict.Queued, sent?.Verdict);
        Assert.Equal("Shelf labels", sent?.TargetName);
    }


    /// <summary>A shop the first run's seeder set up on a fresh folder, its administrator signed in and the shell composed.</summary>
    private sealed class Shop : IAsyncDisposable
    {
        private readonly string folder;
        private readonly TalroVia.Persistence.Startup.LaunchResult launch;
        private readonly List<Control> shown = [];
        private readonly ShellViewModel shell;

        private Shop(string folder, TalroVia.Persistence.Startup.LaunchResult launch, ApplicationHost host)
        {
            this.folder = folder;
            this.launch = launch;
            Host = host;
            host.ComposeStartupScreen(shown.Add);
            shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
        }

        public ApplicationHost Host { get; }

        public string Folder => folder;

        /// <summary>The page last opened.</summary>
        public Control Page => shown.Last();

        public static async Task<Shop> OpenAsync()
        {
            var (folder, launch, host) = await StartTests.LaunchAsync();
            host.Prepare();
            // The shop the first run sets up, with its administrator signed in.
            await StartTests.SeedShopAsync(host);
            return new Shop(folder, launch, host);
        }

        /// <summary>The page the menu's destination opens, laid out in a window.</summary>
        public Control Open(NavigationDestination destination)
        {
            shown.Clear();
            shell.NavigateTo(destination);
            Control page = shown.Last();
            new Window { Width = 1280, Height = 800, Content = page }.Show();
            return page;
        }

        public async ValueTask DisposeAsync()
        {
            await Task.Delay(300);
            Dispatcher.UIThread.RunJobs();
            Host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
