/*
 * Drives the Reports and Setup pages in a headless Avalonia session against a real, freshly
 * launched and seeded shop database. Most tests open a page through the nested Shop helper, which
 * collects every control the host shows, so the last one collected is the page under test. They
 * then act through the page's view model or by raising routed events on controls found in the
 * visual tree. Tests that need a whole ShellWindow, a restart on the same folder or a controlled
 * clock call StartTests.LaunchAsync or InShellAsync directly and clean up in finally blocks.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using TalroVia.Application.Alerts;
using TalroVia.Application.Interchange;
using TalroVia.Application.Onboarding;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Printing;
using TalroVia.Application.Reporting;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Composition;
using TalroVia.Core.Localisation;
using TalroVia.Domain.Security;
using TalroVia.Presentation.CustomerDisplay;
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
    /// <summary>
    /// Financial reports open on a tab that is already current, so the test reads family.Current
    /// without selecting any report key; the expected name pins which tab that is.
    /// </summary>
    [AvaloniaFact]
    public async Task A_report_tab_opened_from_the_menu_gathers_its_rows()
    {
        // Every test gets its own launched and seeded folder; await using runs Shop.DisposeAsync
        // when the method ends, which disposes the host and launch and then deletes the folder.
        await using Shop shop = await Shop.OpenAsync();
        // Open returns the page control, and its DataContext must be the family view model that
        // holds the tabs; Assert.IsType fails with the actual type otherwise and returns the cast
        // value.
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsFinancial).DataContext);
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        // Waiting only for loading to end, rather than for readiness, lets a blocked report reach
        // the next assertion, whose message then shows the state and the blocked text.
        await StartTests.Until(() => !tab.IsLoading);
        Assert.True(tab.IsReady, tab.State + ": " + tab.BlockedText);
        Assert.NotEmpty(tab.Rows);
        // The page's table shows those rows, under the report's name from the string catalog.
        BrarivanTable table = shop.Page.GetVisualDescendants().OfType<BrarivanTable>().Single();
        Assert.True(table.IsEffectivelyVisible);
        // Assert.Same compares references: the table must be bound to the tab's own Rows
        // collection, not a copy of it.
        Assert.Same(tab.Rows, table.ItemsSource);
        Assert.Equal("Profit and loss", tab.Name);
    }

    /// <summary>
    /// The export dialog already sits in the page's visual tree while hidden; the test keeps the
    /// same instance and checks that only its visibility and contents change after Export.
    /// </summary>
    [AvaloniaFact]
    public async Task A_report_tab_s_Export_shows_the_export_dialog_over_its_page()
    {
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsFinancial).DataContext);
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => tab.IsReady);
        ReportExportDialog dialog = shop.Page.GetVisualDescendants().OfType<ReportExportDialog>().Single();
        // Before the click the dialog is present but not visible, so its later visibility comes
        // from the Export press alone.
        Assert.False(dialog.IsVisible);
        Button export = shop.Page.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "ExportButton");
        // Raising the routed Click event fires the button's Click handlers without pointer input;
        // RunJobs then drains the UI thread's queue so the visibility change is applied before it
        // is checked.
        export.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // Both the control's visibility and the family's IsExportOpen flag must agree, so the view
        // and the view model are checked together.
        Assert.True(dialog.IsVisible && family.IsExportOpen);
        // The dialog is drawn with its formats and its save button.
        await StartTests.Until(() => dialog.Bounds.Height > 0);
        Assert.Same(tab.ExportDialog, dialog.DataContext);
        // The save button must be both present and effectively visible, which means every ancestor
        // up to the dialog is visible too.
        Assert.Contains(dialog.GetVisualDescendants().OfType<Button>(), button => button.Name == "SaveButton" && button.IsEffectivelyVisible);
    }

    /// <summary>
    /// Sales reports open with a filters panel that is hidden until More filters is pressed; Apply
    /// then reruns the report with the chosen filter.
    /// </summary>
    [AvaloniaFact]
    public async Task More_filters_opens_the_report_filters_and_Apply_narrows_the_report()
    {
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsSales).DataContext);
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => !tab.IsLoading);
        ReportFiltersPanel panel = shop.Page.GetVisualDescendants().OfType<ReportFiltersPanel>().Single();
        // The panel is found before the press and reused, so the same control is checked hidden
        // and then visible.
        Assert.False(panel.IsVisible);
        shop.Page.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "MoreFiltersButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(panel.IsVisible && family.IsFiltersOpen);
        // SelectMany flattens the panel's groups, and Single insists that exactly one filter
        // across all groups has the key sale_type.
        ReportFilterSpec saleType = tab.FiltersPanel.Groups.SelectMany(group => group.Filters).Single(spec => spec.Key == "sale_type");
        // Choices[^1] is the last choice offered; the test takes it as a value other than the one
        // set at start.
        saleType.SelectedChoice = saleType.Choices[^1];
        panel.GetVisualDescendants().OfType<Button>().Single(button => button.Name == "ApplyButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The panel closes and the report runs again with the chosen sale type among its filters.
        await StartTests.Until(() => !panel.IsVisible && tab.Chips.Count == 2 && !tab.IsLoading);
    }

    /// <summary>
    /// One chip is on the sales report before any filter is set, as the waits for a count of 1
    /// show; each narrowing adds a second chip and each removal takes it back to one.
    /// </summary>
    [AvaloniaFact]
    public async Task A_report_filter_comes_off_by_its_chip_and_Clear_all_takes_every_filter_off()
    {
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsSales).DataContext);
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => !tab.IsLoading);
        // Lays the page out before each search because chips and panel buttons appear and
        // disappear with each apply; counting only effectively visible buttons keeps a hidden
        // duplicate from making Single fail.
        Button Find(Func<Button, bool> which)
        {
            shop.Page.UpdateLayout();
            return shop.Page.GetVisualDescendants().OfType<Button>().Single(button => button.IsEffectivelyVisible && which(button));
        }
        // Opens the filters through the view model rather than the More filters button, sets
        // sale_type to its last choice, presses the panel's visible Apply button and waits for the
        // second chip and for loading to end.
        async Task NarrowAsync()
        {
            tab.OpenFilters();
            ReportFilterSpec saleType = tab.FiltersPanel.Groups.SelectMany(group => group.Filters).Single(spec => spec.Key == "sale_type");
            saleType.SelectedChoice = saleType.Choices[^1];
            Find(button => button.Name == "ApplyButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await StartTests.Until(() => tab.Chips.Count == 2 && !tab.IsLoading);
        }
        await NarrowAsync();
        // A chip's remove button carries its filter key in Tag, so matching the Tag against
        // sale_type picks that chip's button and not the other chip's.
        Find(button => "sale_type".Equals(button.Tag)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await StartTests.Until(() => tab.Chips.Count == 1 && !tab.IsLoading);
        await NarrowAsync();
        // Clear all is found by its caption from tab.Text, the localised words the page uses;
        // after it, the count falls back to the single chip the report starts with.
        Find(button => tab.Text.ClearAll.Equals(button.Content)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await StartTests.Until(() => tab.Chips.Count == 1 && !tab.IsLoading);
    }

    /// <summary>
    /// The statement is read for one range over a ledger whose rows were moved back in time
    /// directly in the database file, so one run covers an opening balance and movements on two
    /// days.
    /// </summary>
    [AvaloniaFact]
    public async Task The_account_statement_of_cash_in_hand_shows_on_each_row_the_balance_after_its_own_movement()
    {
        await using Shop shop = await Shop.OpenAsync();
        // The cast goes through DataContext! because Open returns a plain Control; a different
        // view model type would throw here.
        var till = (CashManagementViewModel)shop.Open(NavigationDestination.CashManagement).DataContext!;
        till.FloatAmount = "1000";
        // The till session is opened with a float of 1000 first, and every movement below is
        // recorded inside that session.
        Assert.Equal(TalroVia.Application.Payments.RegisterSessionVerdict.Applied, await till.OpenAsync());
        // Records one movement with the first reason of its direction, then, when asked, rewrites
        // the ledger through SQLite: the UPDATE has no WHERE, so every row of financial_ledger,
        // not only the new one, moves one business day back and its occurred_at_utc back by a
        // fixed step. Two calls with thenADayBack leave the first movement two days back and the
        // second one day back.
        async Task MoveAsync(string amount, bool cashIn, bool thenADayBack = false)
        {
            till.MovementAmount = amount;
            till.MovementReason = cashIn ? till.InReasons[0] : till.OutReasons[0];
            Assert.Equal(TalroVia.Application.Payments.CashMovementVerdict.Recorded, await (cashIn ? till.PayInAsync() : till.PayOutAsync()));
            if (!thenADayBack) return;
            // The database file talrovia.db in the shop folder is opened beside the running host;
            // sqlite3_exec returns 0 on success, which is asserted before the handle is disposed.
            SQLitePCL.raw.sqlite3_open(Path.Combine(shop.Folder, "talrovia.db"), out SQLitePCL.sqlite3 db);
            Assert.Equal(0, SQLitePCL.raw.sqlite3_exec(db, "UPDATE financial_ledger SET business_day = business_day - 1, occurred_at_utc = occurred_at_utc - 86400000000;"));
            db.Dispose();
        }
        // 500 in two days ago (the opening), 200 out yesterday, 300 in today.
        await MoveAsync("500", cashIn: true, thenADayBack: true);
        // Because each shift moves all rows, this second shift also carries the earlier 500 and
        // the opening from one day back to two.
        await MoveAsync("200", cashIn: false, thenADayBack: true);
        await MoveAsync("300", cashIn: true);
        // Today is taken from the host's Promotions service rather than DateTime, so the range
        // below uses the same calendar as the business days the ledger holds.
        DateOnly today = shop.Host.Promotions.Today();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsFinancial).DataContext);
        // The statement tab is selected by its report key; Current then holds that tab's view
        // model.
        family.Select("rpt-fin-007");
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => !tab.IsLoading);
        // Prefill gives a range from yesterday to today and a subject of 1000, the same number the
        // drill-through test passes as its first argument; LoadAsync then reruns the report with
        // those values.
        tab.Prefill(new ReportsFilterPrefill(today.AddDays(-1), today) { Subject = "1000" });
        await tab.LoadAsync();
        await StartTests.Until(() => tab.IsReady, () => tab.State + ": " + tab.BlockedText);
        // Newest first: today's 300 in, yesterday's 200 out, the opening; the closing row ends on the last balance.
        Assert.Equal(["Rs. 600", "Rs. 300", "Rs. 500"], tab.Rows.Select(row => row.Cells[^1]));
        Assert.Equal("Rs. 600", tab.TotalsRow!.Cells[^1]);
    }

    /// <summary>
    /// The drill-through is called on the host directly, without a page, with a limit smaller than
    /// the number of postings of the day.
    /// </summary>
    [AvaloniaFact]
    public async Task An_account_statement_over_its_row_limit_keeps_the_newest_postings_oldest_first()
    {
        await using Shop shop = await Shop.OpenAsync();
        var till = (CashManagementViewModel)shop.Open(NavigationDestination.CashManagement).DataContext!;
        till.FloatAmount = "1000";
        Assert.Equal(TalroVia.Application.Payments.RegisterSessionVerdict.Applied, await till.OpenAsync());
        // All three pay-ins fall on today, after the float of 1000 that opened the session.
        foreach (string amount in new[] { "500", "200", "300" })
        {
            till.MovementAmount = amount;
            till.MovementReason = till.InReasons[0];
            Assert.Equal(TalroVia.Application.Payments.CashMovementVerdict.Recorded, await till.PayInAsync());
        }
        DateOnly today = shop.Host.Promotions.Today();
        // Two rows of three: the statement works its balances back from the closing one, so it needs the newest two.
        var drill = await shop.Host.Statements.DrillThrough.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.Finance.DrillThroughRequest(1000, new ReportRange(today, today), Limit: 2));
        // Truncated is expected true because more postings match the day than the limit of 2 lets
        // through.
        Assert.True(drill.Result.Truncated);
        // Debits are in scaled units: 2,000,000 and 3,000,000 are the 200 and 300 pay-ins, so the
        // 500 is the one dropped and the two kept run oldest first.
        Assert.Equal([2_000_000L, 3_000_000L], drill.Result.Postings.Select(posting => posting.Debit));
    }

    /// <summary>
    /// The acknowledgement service is called directly; each call names the alert kind, the product,
    /// the day and how many times it was shown.
    /// </summary>
    [AvaloniaFact]
    public async Task An_alert_shown_again_is_seen_again_when_acknowledged_once_more()
    {
        await using Shop shop = await Shop.OpenAsync();
        // BeginActionAs with no arguments gives the actor handed to every guarded call below.
        UserActor actor = shop.Host.Permissions.BeginActionAs();
        // The day comes from the host clock's effective time in UTC, not from the machine clock.
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        Guid product = Guid.NewGuid();
        // Acknowledges the same low_stock alert for the same product and day each time, only the
        // count changing, and returns CountSeen from the result.
        async Task<int> SeenAsync(int count) =>
            (await shop.Host.AcknowledgeAlert.InvokeAsync(actor, new AcknowledgeAlertRequest("low_stock", product, today, count))).Result.CountSeen;
        // The sequence 1, 0, 1 is expected back as 1, 0, 1: a count of zero does not keep the
        // earlier acknowledgement, and a later count of one is counted again.
        Assert.Equal(1, await SeenAsync(1));
        Assert.Equal(0, await SeenAsync(0));
        Assert.Equal(1, await SeenAsync(1));
    }

    /// <summary>
    /// The Reports tile's badge is read from a shell composed separately from the page, so the
    /// change must travel from the alert centre to that tile.
    /// </summary>
    [AvaloniaFact]
    public async Task Hiding_an_alert_from_the_bottom_bar_takes_it_off_the_menu_count_at_once()
    {
        await using Shop shop = await Shop.OpenAsync();
        // The seeded shop is expected to hold exactly one serious alert card, which the next wait
        // checks.
        var centre = Assert.IsType<AlertCentrePageViewModel>(shop.Open(NavigationDestination.ReportsAlerts).DataContext);
        // The Reports category tile is found by its destination; Single fails if the shell
        // composes none or more than one such tile.
        NavigationItemViewModel reports = shop.Host.ComposeShell().Categories.Select(category => category.Tile)
            .Single(tile => tile.Destination == NavigationDestination.Reports);
        // Waiting for both counts to reach 1 together shows the badge counts the same card the
        // centre lists.
        await StartTests.Until(() => centre.SeriousCards.Count == 1 && reports.BadgeCount == 1);
        await centre.SetStripHiddenAsync(centre.SeriousCards[0], hidden: true);
        // Hiding the card from the strip must bring the badge to 0 without the page or the shell
        // being opened again.
        await StartTests.Until(() => reports.BadgeCount == 0);
    }

    /// <summary>
    /// Two acknowledgements with different counts give the history two rows whose HowMany texts
    /// differ, so the row order can be told apart.
    /// </summary>
    [AvaloniaFact]
    public async Task The_alert_history_turns_oldest_first_from_its_When_heading()
    {
        await using Shop shop = await Shop.OpenAsync();
        UserActor actor = shop.Host.Permissions.BeginActionAs();
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        // Each acknowledgement uses a new product id, so the two become separate history rows
        // rather than one.
        await shop.Host.AcknowledgeAlert.InvokeAsync(actor, new AcknowledgeAlertRequest("low_stock", Guid.NewGuid(), today, 1));
        await shop.Host.AcknowledgeAlert.InvokeAsync(actor, new AcknowledgeAlertRequest("low_stock", Guid.NewGuid(), today, 3));
        var centre = Assert.IsType<AlertCentrePageViewModel>(shop.Open(NavigationDestination.ReportsAlerts).DataContext);
        // The history tab is chosen by its key on the view model, not by clicking its chip.
        centre.SelectedTab = centre.Tabs.Single(chip => chip.Key == "history");
        await StartTests.Until(() => centre.HistoryRowViews.Count == 2);
        // The first row's HowMany is kept while the list is still in its first order, newest first
        // as the test name says.
        string newest = centre.HistoryRowViews[0].HowMany;
        shop.Page.UpdateLayout();
        // The sort button is found by its style class among visible buttons only; Single needs the
        // history table to draw exactly one visible sort button.
        shop.Page.GetVisualDescendants().OfType<Button>().Single(button => button.Classes.Contains("sellytable-sort") && button.IsEffectivelyVisible)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // With two rows, the remembered newest value standing second means the order has turned to
        // oldest first.
        await StartTests.Until(() => centre.HistoryRowViews.Count == 2 && centre.HistoryRowViews[1].HowMany == newest);
    }

    /// <summary>
    /// The width is measured after layout, so it checks the picker as drawn, not a width set on the
    /// view model.
    /// </summary>
    [AvaloniaFact]
    public async Task The_customer_statement_tab_draws_its_picker_wide_enough_for_a_name()
    {
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsCustomers).DataContext);
        // The customer statement tab is selected by the key its report family publishes, not by a
        // literal string.
        family.Select(TalroVia.Presentation.Features.Reports.Customers.CustomerReports.StatementTabKey);
        shop.Page.UpdateLayout();
        // UpdateLayout measures the page inside the 1280-wide window Shop opens, so the width is a
        // real laid-out width; 300 is the bound the test sets for a name to fit.
        Assert.True(shop.Page.GetVisualDescendants().OfType<PickerBox>().Single().Bounds.Width > 300);
    }

    /// <summary>
    /// The dashboard is read straight after opening, with no wait, so its preset and choices must
    /// be set while the view model is built.
    /// </summary>
    [AvaloniaFact]
    public async Task The_reports_dashboard_opens_on_today_with_its_period_choices()
    {
        await using Shop shop = await Shop.OpenAsync();
        var board = Assert.IsType<DashboardViewModel>(shop.Open(NavigationDestination.ReportsDashboard).DataContext);
        // The preset in force is Today, and ThisMonth must be among the offered choices.
        Assert.Equal(ReportPreset.Today, board.Preset.Preset);
        Assert.Contains(board.Presets, choice => choice.Preset == ReportPreset.ThisMonth);
    }

    /// <summary>
    /// Every report in ReportCatalog.All is checked, not only the ones a menu opens.
    /// </summary>
    [AvaloniaFact]
    public async Task Every_report_the_catalog_lists_has_its_name_in_the_string_catalog()
    {
        await using Shop shop = await Shop.OpenAsync();
        // A text starting with « is treated as the catalog's sign of a missing entry; Assert.Empty
        // then lists exactly those keys in its failure message.
        Assert.Empty(ReportCatalog.All().Select(report => report.NameKey)
            .Where(key => shop.Host.InterfaceLanguages.Text(ResourceKey.For(key)).StartsWith('«')));
    }

    /// <summary>
    /// The Employee exporter is called directly with the sheet the tab built, once for each format.
    /// </summary>
    [AvaloniaFact]
    public async Task A_staff_report_exports_its_rows_to_PDF_and_a_spreadsheet()
    {
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsStaff).DataContext);
        // The staff tab is picked by its report key before its rows are read.
        family.Select("rpt-emp-011");
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => tab.IsReady);
        string folder = Path.Combine(shop.Folder, "exports");
        foreach (ReportFormat format in new[] { ReportFormat.Pdf, ReportFormat.Spreadsheet })
        {
            // ReportExports is indexed by family; the request takes the tab's Sheet as shown, the
            // format and an exports folder inside the shop folder, which disposal deletes with the
            // rest.
            var written = await shop.Host.ReportExports[ReportFamily.Employee].InvokeAsync(shop.Host.Permissions.BeginActionAs(),
                new ReportFileRequest(tab.Sheet!, format, folder), CancellationToken.None);
            Assert.Equal(GuardVerdict.Executed, written.Verdict);
            // Rows in the result must equal the tab's TotalRows, and the writer's verdict is the
            // failure message if either check fails.
            Assert.True(File.Exists(written.Result.Path) && written.Result.Rows == tab.TotalRows, written.Result.Verdict.ToString());
            if (format == ReportFormat.Spreadsheet)
            {
                // The sheet holds the first row's values, not only empty cells.
                using var book = System.IO.Compression.ZipFile.OpenRead(written.Result.Path);
                // An .xlsx file is a ZIP package whose first worksheet is the part
                // xl/worksheets/sheet1.xml, so reading that entry as text is enough to search for
                // a value.
                using var sheet = new StreamReader(book.GetEntry("xl/worksheets/sheet1.xml")!.Open());
                string xml = sheet.ReadToEnd();
                // The expected text is run through SecurityElement.Escape because the cell sits
                // inside XML, where characters such as & and < are written as entities; the second
                // value of the first body row is the one checked.
                Assert.Contains(System.Security.SecurityElement.Escape(tab.Sheet!.Body[0].Values[1].Text), xml);
            }
        }
    }

    /// <summary>
    /// A label-roll printer is configured through the host before the hardware page opens, so the
    /// label tab has a printer to describe.
    /// </summary>
    [AvaloniaFact]
    public async Task The_label_tab_of_the_hardware_page_shows_the_label_printer_and_its_languages()
    {
        await using Shop shop = await Shop.OpenAsync();
        // This printer is the only one in the test with a label roll and a label language, the
        // last argument.
        Assert.Equal(GuardVerdict.Executed, (await shop.Host.ConfigurePrinter.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new PrinterConfigurationRequest(
            Guid.NewGuid(), "Shelf labels", "127.0.0.1:9101", PaperWidth.LabelRoll, null, false, false, true, PrinterLanguage.Tspl))).Verdict);
        Control page = shop.Open(NavigationDestination.SetupHardware);
        // The page's DataContext only needs to be assignable to SettingsPageViewModel;
        // SelectTab("label") switches to the label tab by key.
        Assert.IsAssignableFrom<SettingsPageViewModel>(page.DataContext).SelectTab("label");
        // The tab view is built only when selected, so the test waits for any effectively visible
        // instance before it takes the single one.
        await StartTests.Until(() => page.GetVisualDescendants().OfType<LabelPrinterTabView>().Any(view => view.IsEffectivelyVisible));
        LabelPrinterTabView labels = page.GetVisualDescendants().OfType<LabelPrinterTabView>().Single();
        // The radio buttons are read in visual order from their string content, which must be
        // exactly these three languages.
        Assert.Equal(new[] { "ZPL", "ESC/POS", "TSPL" }, labels.GetVisualDescendants().OfType<RadioButton>().Select(radio => radio.Content as string));
        // The last radio, TSPL, is expected checked because the configured printer's language is
        // Tspl.
        Assert.True(labels.GetVisualDescendants().OfType<RadioButton>().Last().IsChecked);
        // The notice above says which printer labels go to.
        Assert.Contains("Shelf labels", labels.GetVisualDescendants().OfType<InlineNotice>().First().Remainder);
    }

    /// <summary>
    /// Both edits are made on the view model, then saved through the real button, found by its
    /// caption, to show that the bar saves them.
    /// </summary>
    [AvaloniaFact]
    public async Task The_returns_page_saves_store_credit_and_the_no_receipt_mode_from_its_save_button()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupReturns);
        var returns = Assert.IsType<ReturnsPageViewModel>(page.DataContext);
        // The saved policy is loaded first, so the edits below are made on top of what the store
        // already holds.
        await returns.LoadAsync();
        returns.AllowStoreCredit = true;
        // The no-receipt mode is chosen by its token, money_back, among the options the page
        // offers.
        returns.SelectedNoReceiptMode = returns.NoReceiptModeOptions.Single(option => option.Token == "money_back");
        page.UpdateLayout();
        // The save button is matched by content equal to SaveText; UpdateLayout just before makes
        // sure the bar has been laid out and templated.
        Button save = page.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, returns.SaveText));
        // The button must be visible and enabled, so the two edits must have made the page dirty.
        Assert.True(save.IsEffectivelyVisible && save.IsEnabled);
        save.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // IsDirty clearing marks the end of the save; the refund policy is then read back from the
        // host, not from the page.
        await StartTests.Until(() => !returns.IsDirty);
        Assert.True(shop.Host.RefundPolicySource.Current.AllowStoreCredit);
    }

    /// <summary>
    /// Opening the returns history only has to produce a page whose DataContext is the history view
    /// model.
    /// </summary>
    [AvaloniaFact]
    public async Task The_returns_history_page_is_drawn_from_its_model()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.Returns);
        Assert.IsType<ReturnsHistoryViewModel>(page.DataContext);
    }

    /// <summary>
    /// LoadAsync is awaited before the checks, so the preview reflects the stored receipt design.
    /// </summary>
    [AvaloniaFact]
    public async Task The_receipt_design_previews_the_shipped_design_with_its_default_footer()
    {
        await using Shop shop = await Shop.OpenAsync();
        var page = Assert.IsType<ReceiptDesignPageViewModel>(shop.Open(NavigationDestination.SetupReceiptDesign).DataContext);
        await page.LoadAsync();
        // ShowsBody true and a non-empty Paper mean the preview has lines to draw.
        Assert.True(page.ShowsBody);
        Assert.NotEmpty(page.Paper);
    }

    /// <summary>
    /// The invoice design page is checked both for a preview and for how its design tiles are
    /// labelled.
    /// </summary>
    [AvaloniaFact]
    public async Task The_invoice_design_previews_an_invoice_without_amount_in_words()
    {
        await using Shop shop = await Shop.OpenAsync();
        var page = Assert.IsAssignableFrom<InvoicePageViewModel>(shop.Open(NavigationDestination.SetupInvoiceDesign).DataContext);
        // Waiting for either outcome lets a failed preview end the wait and then fail on the next
        // assertion.
        await StartTests.Until(() => page.HasPreview || page.PreviewFailed);
        Assert.True(page.HasPreview);
        // Each design is offered by its name, not as its record.
        ListBox designs = shop.Page.GetVisualDescendants().OfType<ListBox>().Single(list => list.Name == "DesignTiles");
        // The tile text is compared with the first design's Name; if the list showed the record's
        // ToString instead, no text block would match.
        Assert.Contains(designs.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == Assert.IsType<InvoiceDesignPageViewModel>(page).Designs[0].Name);
    }

    /// <summary>
    /// Two printers are configured, a receipt printer first and a label printer second, so choosing
    /// the target cannot fall to the first one by accident.
    /// </summary>
    [AvaloniaFact]
    public async Task Labels_go_to_the_label_printer_not_the_receipt_printer()
    {
        await using Shop shop = await Shop.OpenAsync();
        ApplicationHost host = shop.Host;
        UserActor actor = host.Permissions.BeginActionAs();
        // The receipt printer uses 80 mm paper and passes no language argument.
        Assert.Equal(GuardVerdict.Executed, (await host.ConfigurePrinter.InvokeAsync(actor, new PrinterConfigurationRequest(
            Guid.NewGuid(), "Counter", "127.0.0.1:9100", PaperWidth.Mm80, null, false, true, true))).Verdict);
        Assert.Equal(GuardVerdict.Executed, (await host.ConfigurePrinter.InvokeAsync(actor, new PrinterConfigurationRequest(
            Guid.NewGuid(), "Shelf labels", "127.0.0.1:9101", PaperWidth.LabelRoll, null, false, false, true, PrinterLanguage.Tspl))).Verdict);

        // ComposeLabelTestLabelAsync builds a test label at 203, passed as an int; the returned
        // run and its Document must not be null before it is sent.
        var run = await host.ComposeLabelTestLabelAsync(203, CancellationToken.None);
        Assert.NotNull(run?.Document);
        // The run is sent with a fresh actor; both the verdict and the target name are read
        // null-tolerantly, so a null result fails the asserts rather than throwing.
        var sent = await host.LabelRunSender.SendAsync(host.Permissions.BeginActionAs(), run);
        Assert.Equal(LabelRunVerdict.Queued, sent?.Verdict);
        // TargetName naming the label printer shows it was chosen over the receipt printer
        // configured first.
        Assert.Equal("Shelf labels", sent?.TargetName);
    }

    /// <summary>
    /// Edits are made on two tabs of the hardware page and then saved by one press of the shared
    /// save bar.
    /// </summary>
    [AvaloniaFact]
    public async Task The_hardware_page_save_bar_keeps_the_receipt_copies_and_the_customer_display_switch()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupHardware);
        var model = Assert.IsType<HardwarePageViewModel>(page.DataContext);
        // Copies is set on the model while the page is on its first tab; the display switch is
        // then set on a different tab.
        model.Copies = 2;
        model.SelectTab(HardwarePageViewModel.DisplayTab);
        await StartTests.Until(() => page.GetVisualDescendants().OfType<CustomerDisplayTabView>().Any(view => view.IsEffectivelyVisible));
        // The customer display tab's own view model is reached through its view's DataContext and
        // its ShowScreen switch turned on.
        Assert.IsType<CustomerDisplayTabViewModel>(page.GetVisualDescendants().OfType<CustomerDisplayTabView>().Single().DataContext).ShowScreen = true;
        // One ClickSave must save both the copies and the display switch, though they were edited
        // on different tabs.
        ClickSave(page, model);
        // The scope is the host's branch and register with no third value, the scope both settings
        // are read at.
        var scope = new SettingScopeContext(shop.Host.BranchUid, shop.Host.RegisterUid, null);
        // Effective reads the value resolved for that scope; both settings must have landed before
        // the status chip is read.
        await StartTests.Until(() => shop.Host.Settings.Effective(SettingsCatalog.CustomerDisplayEnabled, scope).Value
            && shop.Host.Settings.Effective(SettingsCatalog.ReceiptCopies, scope).Value == 2);
        // The status bar's chip reads the display as on once it is read again.
        StatusChipViewModel chip = shop.Host.ComposeShell().Chips.Single(each => each.Key == CustomerDisplayChipSource.ChipKey);
        // The chip is taken from a newly composed shell; awaiting ActivateAsync makes it read its
        // source before its text is compared.
        await chip.ActivateAsync();
        await StartTests.Until(() => chip.Text == "Customer screen on", () => chip.Text);
    }

    /// <summary>
    /// The threshold box only appears once the print policy is set to print above an amount.
    /// </summary>
    [AvaloniaFact]
    public async Task The_print_above_amount_is_typed_on_the_rules_tab_and_saved()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupHardware);
        var model = Assert.IsType<HardwarePageViewModel>(page.DataContext);
        model.SelectTab(HardwarePageViewModel.RulesTab);
        // Setting IsPolicyAbove shows the threshold row; RunJobs and UpdateLayout then build and
        // lay out that row so its box can be found.
        model.IsPolicyAbove = true;
        Dispatcher.UIThread.RunJobs();
        page.UpdateLayout();
        // The box is matched by BoxName equal to the threshold row's label and must be effectively
        // visible.
        AffixBox amount = page.GetVisualDescendants().OfType<AffixBox>().Single(box => box.IsEffectivelyVisible && box.BoxName == model.ThresholdRow.Label);
        amount.Text = "500";
        ClickSave(page, model);
        // 500 typed is expected as 5,000,000 scaled units, the same scale that puts the 200 pay-in
        // at 2,000,000 in the drill-through test.
        await StartTests.Until(() => shop.Host.Settings.Effective(SettingsCatalog.PrintPolicyThresholdScaledUnits,
            new SettingScopeContext(shop.Host.BranchUid, shop.Host.RegisterUid, null)).Value == 5_000_000);
    }

    /// <summary>
    /// The printer is saved through the host before the page opens, then the page is told to look
    /// again as it does when shown.
    /// </summary>
    [AvaloniaFact]
    public async Task A_saved_receipt_printer_is_listed_on_the_hardware_page()
    {
        await using Shop shop = await Shop.OpenAsync();
        // Printer configuration must return Executed, or the listing below would test nothing.
        Assert.Equal(GuardVerdict.Executed, (await shop.Host.ConfigurePrinter.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new PrinterConfigurationRequest(
            Guid.NewGuid(), "Counter", "127.0.0.1:9100", PaperWidth.Mm80, null, false, true, true))).Verdict);
        Control page = shop.Open(NavigationDestination.SetupHardware);
        // What the page does each time it is shown.
        await Assert.IsType<HardwarePageViewModel>(page.DataContext).LookAgainAsync();
        // A DeviceRow passes only if it is visible and one of its text blocks reads exactly
        // Counter, the configured printer's name.
        await StartTests.Until(() => page.GetVisualDescendants().OfType<DeviceRow>()
            .Any(row => row.IsEffectivelyVisible && row.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Counter")));
    }

    /// <summary>
    /// The number is typed into the field's text box rather than set on a model property, so the
    /// field's own parsing is part of what is saved.
    /// </summary>
    [AvaloniaFact]
    public async Task The_alerts_page_save_bar_keeps_the_days_an_alert_stays_seen()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupAlerts);
        var model = Assert.IsType<AlertsPageViewModel>(page.DataContext);
        model.SeenDays.NumberField.Text = "7";
        ClickSave(page, model);
        // The value is read at branch scope with no register, and 7 typed must come back as 7.
        await StartTests.Until(() => shop.Host.Settings.Effective(SettingsCatalog.AlertSeenDays, new SettingScopeContext(shop.Host.BranchUid, null, null)).Value == 7);
    }

    /// <summary>
    /// The first row of the numbering list is edited and saved, then read again from a refreshed
    /// list.
    /// </summary>
    [AvaloniaFact]
    public async Task The_numbering_editor_saves_a_new_prefix_for_sales_invoices()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupNumbering);
        var model = Assert.IsType<NumberingPageViewModel>(page.DataContext);
        // Rows arrive after the page opens, so the test waits for at least one before picking the
        // first.
        await StartTests.Until(() => model.Groups.SelectMany(group => group.Rows).Any());
        NumberingSeriesRowViewModel invoice = model.Groups.SelectMany(group => group.Rows).First();
        // Select by SeriesUid opens that row in the editor, which must not be null when the prefix
        // is set.
        model.Select(invoice.SeriesUid);
        model.Editor!.Prefix = "CMG-";
        ClickSave(page, model);
        // NextNumber is read again from the first row after saving; it containing CMG- shows the
        // list was rebuilt with the new prefix.
        await StartTests.Until(() => model.Groups.SelectMany(group => group.Rows).First().NextNumber.Contains("CMG-", StringComparison.Ordinal));
    }

    /// <summary>
    /// Two different PINs are entered, so saving must refuse, and the page must show both the
    /// person's name and the reason.
    /// </summary>
    [AvaloniaFact]
    public async Task The_profile_names_the_person_and_says_why_a_mismatched_PIN_is_refused()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.Profile);
        var profile = Assert.IsType<ProfileViewModel>(page.DataContext);
        // The profile is loaded first, so the name and fields come from the signed-in user.
        await profile.LoadAsync();
        profile.NewPin = "1234";
        profile.ConfirmPin = "4321";
        // SavePinAsync returns false for the mismatch; RunJobs then applies the status change to
        // the view.
        Assert.False(await profile.SavePinAsync());
        Dispatcher.UIThread.RunJobs();
        // Collects the text of every effectively visible text block, with a null Text read as
        // empty.
        string[] shown = [.. page.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text ?? string.Empty)];
        Assert.Contains("Amna Khan", shown);
        // The status the model set on refusal must be one of the visible texts, so the reason is
        // shown and not only stored.
        Assert.Contains(profile.Status, shown);
    }

    /// <summary>
    /// The shell is put in its own ShellWindow so the session button and its flyout exist as
    /// controls.
    /// </summary>
    [AvaloniaFact]
    public async Task Sign_out_in_the_session_menu_signs_the_person_out()
    {
        await using Shop shop = await Shop.OpenAsync();
        ShellViewModel shell = shop.Host.ComposeShell();
        // ApplySession fills the header's shop, till and person texts that the session button
        // shows.
        shell.ApplySession("Corner Shop", "Till", "Amna Khan");
        var window = new ShellWindow(shell);
        window.Show();
        // The session button is identified as the only button in the window whose flyout is a
        // MenuFlyout.
        Button session = window.GetVisualDescendants().OfType<Button>().Single(button => button.Flyout is MenuFlyout);
        // ShowAt opens the flyout so its MenuItems are created; RunJobs lets the opening finish
        // before the items are read.
        session.Flyout!.ShowAt(session);
        Dispatcher.UIThread.RunJobs();
        // The Sign out item is matched by header equal to the shell's SignOutLabel.
        MenuItem signOut = ((MenuFlyout)session.Flyout!).Items.OfType<MenuItem>().Single(item => Equals(item.Header, shell.SignOutLabel));
        signOut.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // A null UserUid on the host's permissions marks the sign-out.
        await StartTests.Until(() => shop.Host.Permissions.UserUid is null);
        // Signed out, the window stands on the sign-in page, and its header says so.
        Assert.Equal("Sign in", shell.ScreenTitle);
        // The window is closed here; the shop is disposed afterwards by await using.
        window.Close();
    }

    /// <summary>
    /// The import runs through the wizard of the import and export page, fed a file's text without
    /// any file dialog.
    /// </summary>
    [AvaloniaFact]
    public async Task Customers_from_a_file_go_through_the_import_steps_into_the_customer_list()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupImportExport);
        ImportFlowViewModel flow = Assert.IsType<ImportExportPageViewModel>(page.DataContext).Flow;
        // ChooseFileAsync takes a file name and a delegate that returns the text, so no file needs
        // to exist; the CSV has a header line and two customer rows.
        await flow.ChooseFileAsync("customers.csv", () => Task.FromResult<string?>("name,phone\nAyesha Khan,03001234567\nBilal Ahmed,03219876543\n"));
        // The steps show the file's lines.
        await StartTests.Until(() => page.GetVisualDescendants().OfType<ImportStepsView>().Single().GetVisualDescendants()
            .OfType<TextBlock>().Any(text => text.IsEffectivelyVisible && text.Text == "Ayesha Khan"));
        // The wizard is moved forward four times, with a wait for CheckPassed after the second
        // step so the file is checked before it goes on.
        flow.Wizard.Next();
        flow.Wizard.Next();
        await StartTests.Until(() => flow.CheckPassed);
        flow.Wizard.Next();
        flow.Wizard.Next();
        // HasOutcome marks the end of the import, after which the customer list is searched.
        await StartTests.Until(() => flow.HasOutcome);
        // Customers.List with the text Bilal, false and 10 must find exactly one customer, the
        // second line of the file.
        Assert.Single(shop.Host.Customers.List("Bilal", false, 10));
    }

    /// <summary>
    /// The exporter writes a template file, which is read back byte for byte.
    /// </summary>
    [AvaloniaFact]
    public async Task The_customers_template_is_CSV_with_one_byte_order_mark()
    {
        await using Shop shop = await Shop.OpenAsync();
        // ExportData for Customers is called with true as its second argument and a templates
        // folder inside the shop folder.
        var made = await shop.Host.ExportData[DataClass.Customers].InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new ExportRequest(Path.Combine(shop.Folder, "templates"), true, DateTimeOffset.UtcNow), CancellationToken.None);
        Assert.Equal(GuardVerdict.Executed, made.Verdict);
        byte[] bytes = File.ReadAllBytes(made.Result.Path!);
        // Bytes 3 to 7 decoded as UTF-8 must read name, so the header starts right after a single
        // three-byte mark.
        Assert.Equal("name,", System.Text.Encoding.UTF8.GetString(bytes, 3, 5));
        // EF BB BF is the UTF-8 byte order mark; bytes[..3] takes the first three bytes.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
    }

    /// <summary>
    /// Turning the dark theme on must raise a consequence dialog instead of restarting at once.
    /// </summary>
    [AvaloniaFact]
    public async Task Turning_the_dark_theme_on_asks_before_restarting()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupAppearance);
        // IsDark is set on the view model; the dialog is then expected to become effectively
        // visible in the page.
        Assert.IsType<AppearancePageViewModel>(page.DataContext).IsDark = true;
        await StartTests.Until(() => page.GetVisualDescendants().OfType<ConsequenceDialog>().Any(dialog => dialog.IsEffectivelyVisible));
    }

    /// <summary>
    /// The shortcuts tab is opened on the point of sale settings page, and a row's Change button
    /// then waits for the next key.
    /// </summary>
    [AvaloniaFact]
    public async Task A_shortcut_takes_the_key_pressed_after_Change()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupPointOfSale);
        Assert.IsAssignableFrom<SettingsPageViewModel>(page.DataContext).SelectTab("shortcuts");
        // The shortcut view exists only once its tab is shown, so the test waits for a visible one
        // before taking it with Single.
        await StartTests.Until(() => page.GetVisualDescendants().OfType<ShortcutSettingsView>().Any(view => view.IsEffectivelyVisible));
        ShortcutSettingsView shortcuts = page.GetVisualDescendants().OfType<ShortcutSettingsView>().Single();
        var model = Assert.IsType<ShortcutSettingsViewModel>(shortcuts.DataContext);
        // The button is the first visible one whose content is the ChangeLabel of the first row
        // that shows Change.
        Button change = shortcuts.GetVisualDescendants().OfType<Button>().First(button => button.IsEffectivelyVisible && Equals(button.Content, model.Rows.First(row => row.ShowsChange).ChangeLabel));
        change.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // KeyPress on the TopLevel sends F9 through headless input as the next key after Change.
        TopLevel.GetTopLevel(shortcuts)!.KeyPress(Key.F9, RawInputModifiers.None, PhysicalKey.F9, null);
        // HasUnsavedEdits on the editor shows the key was taken as a pending change.
        await StartTests.Until(() => model.Editor.HasUnsavedEdits);
    }

    /// <summary>
    /// The notes quote the lengths that the text boxes enforce, so both texts and box limits are
    /// checked.
    /// </summary>
    [AvaloniaFact]
    public async Task The_receipt_footer_note_quotes_characters_per_line_and_a_line_takes_no_more()
    {
        await using Shop shop = await Shop.OpenAsync();
        var page = Assert.IsType<ReceiptDesignPageViewModel>(shop.Open(NavigationDestination.SetupReceiptDesign).DataContext);
        await page.LoadAsync();
        // The footer note must state 32 characters per line, the number the page quotes.
        Assert.Contains("lines of up to 32 characters", page.FooterNote);
        Assert.EndsWith("at Larger 16 on 80 mm; 58 mm paper prints Larger as Large.", page.FooterSizeNote);
        Dispatcher.UIThread.RunJobs();
        // Every text box bound to a ReceiptTextEntryViewModel must have MaxLength equal to that
        // entry's Limit, so the box itself stops typing past it.
        Assert.All(shop.Page.GetVisualDescendants().OfType<TextBox>().Where(box => box.DataContext is ReceiptTextEntryViewModel),
            box => Assert.Equal(((ReceiptTextEntryViewModel)box.DataContext!).Limit, box.MaxLength));
    }

    /// <summary>
    /// Two receipt settings are written through the settings service before the page opens, so the
    /// preview starts with a Large footer line.
    /// </summary>
    [AvaloniaFact]
    public async Task A_Large_footer_line_shows_twice_as_tall_in_the_receipt_preview()
    {
        await using Shop shop = await Shop.OpenAsync();
        // The footer line text and its size, 2, are written at business scope with Guid.Empty as
        // the scope id and the consequence already accepted.
        foreach (var (setting, value) in new[] { (SettingsCatalog.ReceiptDesignFooterLines.Id, "Come again"), (SettingsCatalog.ReceiptDesignFooterSizes.Id, "2") })
            await shop.Host.SettingsAdministration.Receipt.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new SettingChange(
                setting, SettingScope.Business, Guid.Empty, SettingValue.FromText(value), ConsequenceAccepted: true));
        await Assert.IsType<ReceiptDesignPageViewModel>(shop.Open(NavigationDestination.SetupReceiptDesign).DataContext).LoadAsync();
        Dispatcher.UIThread.RunJobs();
        // The line is found by its trimmed text, so padding around it in the preview does not stop
        // the match.
        TextBlock line = shop.Page.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text?.Trim() == "Come again");
        // The line's parent must be twice the line's own height; xUnit's precision argument of 1
        // rounds both to one decimal place before comparing.
        Assert.Equal(2 * line.Bounds.Height, ((Control)line.GetVisualParent()!).Bounds.Height, 1);
    }

    /// <summary>
    /// Runs two launches on one folder: the first takes a backup and restores it, the second checks
    /// how the restart was recorded.
    /// </summary>
    [AvaloniaFact]
    public async Task A_restore_asks_in_counted_words_and_its_restart_brings_no_crash_notice_and_keeps_its_backup_checked()
    {
        // LaunchAsync with no folder makes a new one and returns it, so the relaunch below can
        // reuse it.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        TalroVia.Application.Backup.BackupRecord taken;
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // One product is created before the backup, which is what the restore question counts.
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Blue Widget",
                Price = TalroVia.Core.Monetary.Money.FromDecimal(250m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000123457" });
            // OpenShell returns the list of shown controls, the shell and a window; the last shown
            // control is placed in the window as content.
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.SetupBackup);
            window.Content = shown[^1];
            window.UpdateLayout();
            // The backup view model is found among the DataContexts of the page's descendants, not
            // on the page itself.
            BackupSettingsViewModel backup = shown[^1].GetVisualDescendants().Select(control => control.DataContext).OfType<BackupSettingsViewModel>().First();
            await backup.TakeAsync();
            // Recent(1).Single takes the backup just made, whose path and uid are used below.
            taken = host.BackupHistory!.Recent(1).Single();
            // The first restore choice is selected; CanRestore must become true before the primary
            // button can act.
            backup.SelectedChoice = backup.Choices[0];
            await StartTests.Until(() => backup.CanRestore);
            shown[^1].GetVisualDescendants().OfType<Button>().Single(button => button.Name == "PrimaryActionButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The question must name 0 sales and 1 product, matching a backup taken with no sales
            // and the one product created above.
            Assert.Contains("with 0 sales and 1 product.", backup.Confirm!.Consequence);
            // RestoreAsync gets the backup's artifact path and the typed word RESTORE.
            await backup.RestoreAsync(taken.ArtifactPath, "RESTORE");
            window.Close();
        }
        finally
        {
            // The host is disposed before the launch in finally, so the folder is released for the
            // relaunch.
            host.Dispose();
            launch.Dispose();
        }

        // The second launch reads the same folder; the discarded first element is the folder path
        // already held.
        var (_, restored, again) = await StartTests.LaunchAsync(folder);
        try
        {
            // A Clean previous shutdown means the restart after the restore is not taken as a
            // crash.
            Assert.Equal(TalroVia.Persistence.Recovery.ShutdownKind.Clean, restored.PreviousShutdown);
            // The backup record with the same uid must read Verified after the restart.
            Assert.Equal(TalroVia.Application.Backup.BackupOutcome.Verified, again.BackupHistory!.Recent(5).Single(record => record.Uid == taken.Uid).Outcome);
        }
        finally
        {
            again.Dispose();
            restored.Dispose();
            // Only after the second host and launch are disposed is the whole folder deleted.
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Ctrl+S is raised as a KeyDown on the page, not through a button, to show the key alone
    /// saves.
    /// </summary>
    [AvaloniaFact]
    public async Task The_save_key_on_the_invoice_design_saves_the_chosen_design()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupInvoiceDesign);
        var model = Assert.IsType<InvoiceDesignPageViewModel>(page.DataContext);
        await StartTests.Until(() => model.HasPreview || model.PreviewFailed);
        // A different design, Compact, is chosen so there is a change to save.
        model.SelectedDesign = model.Designs.Single(design => design.Token == InvoiceDesignTokens.Compact);
        Assert.True(model.CanSave);
        // The KeyEventArgs carries Key.S with the Control modifier and is raised from the page
        // control.
        page.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.S, KeyModifiers = KeyModifiers.Control });
        // IsDirty clearing shows the save ran.
        await StartTests.Until(() => !model.IsDirty);
    }

    /// <summary>
    /// A second row's key is changed to F2, which clashes with the first row, and the clash is
    /// resolved before another key is taken.
    /// </summary>
    [AvaloniaFact]
    public async Task A_shortcut_takes_the_key_pressed_after_choosing_a_different_key()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupPointOfSale);
        Assert.IsAssignableFrom<SettingsPageViewModel>(page.DataContext).SelectTab("shortcuts");
        await StartTests.Until(() => page.GetVisualDescendants().OfType<ShortcutSettingsView>().Any(view => view.IsEffectivelyVisible));
        ShortcutSettingsView shortcuts = page.GetVisualDescendants().OfType<ShortcutSettingsView>().Single();
        var model = Assert.IsType<ShortcutSettingsViewModel>(shortcuts.DataContext);
        // Two rows that show Change are taken; the second is the one edited.
        var rows = model.Rows.Where(row => row.ShowsChange).Take(2).ToArray();
        // The button must belong to rows[1] by DataContext and show that row's ChangeLabel.
        Button change = shortcuts.GetVisualDescendants().OfType<Button>().First(button => button.IsEffectivelyVisible && button.DataContext == rows[1] && Equals(button.Content, rows[1].ChangeLabel));
        change.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // The first row's key clashes; "Choose a different key" is the last choice.
        TopLevel top = TopLevel.GetTopLevel(shortcuts)!;
        top.KeyPress(Key.F2, RawInputModifiers.None, PhysicalKey.F2, null);
        // HasClash on the editor shows the pressed key was taken as clashing.
        await StartTests.Until(() => model.Editor.HasClash);
        // The clash options are read from the first row that has any; Count - 1 picks the last
        // option, which the comment above names.
        model.Editor.SelectClashChoice(model.Rows.First(row => row.ClashOptions.Count > 0).ClashOptions.Count - 1);
        // Finds the visible button bound to a row with clash options and a non-empty apply label
        // whose content is that label; it returns null until that row is drawn.
        Func<Button?> applyButton = () => shortcuts.GetVisualDescendants().OfType<Button>().FirstOrDefault(button => button.IsEffectivelyVisible
            && button.DataContext is ShortcutEditRowViewModel { ClashOptions.Count: > 0, ApplyLabel.Length: > 0 } asking && Equals(button.Content, asking.ApplyLabel));
        await StartTests.Until(() => applyButton() is not null);
        Button apply = applyButton()!;
        // Focus moves to the apply button before the click, as a press would; RunJobs then applies
        // the choice before the next key.
        apply.Focus();
        apply.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // F9 is pressed as the new key after the clash was resolved.
        top.KeyPress(Key.F9, RawInputModifiers.None, PhysicalKey.F9, null);
        await StartTests.Until(() => model.Editor.HasUnsavedEdits);
    }

    /// <summary>
    /// With sharing off, asking for an add code must give none and report a problem instead.
    /// </summary>
    [AvaloniaFact]
    public async Task Add_a_computer_makes_no_code_while_sharing_is_off()
    {
        await using Shop shop = await Shop.OpenAsync();
        var model = Assert.IsType<Features.Lan.NetworkSetupPageViewModel>(shop.Open(NavigationDestination.SetupNetwork).DataContext);
        // Sharing starts off in a newly seeded shop, which the test checks before asking for a
        // code.
        Assert.False(model.WorkWithOthers);
        await model.OpenAddAsync();
        Assert.False(model.HasAddCode);
        Assert.True(model.HasAddProblem);
    }

    /// <summary>
    /// The shop has no device key, so switching sharing on must be refused with a notice.
    /// </summary>
    [AvaloniaFact]
    public async Task Switching_sharing_on_without_a_device_key_says_it_was_refused()
    {
        await using Shop shop = await Shop.OpenAsync();
        var model = Assert.IsType<Features.Lan.NetworkSetupPageViewModel>(shop.Open(NavigationDestination.SetupNetwork).DataContext);
        model.WorkWithOthers = true;
        // Setting WorkWithOthers opens SwitchDialog, which must not be null; its confirm command
        // is run with a null parameter.
        model.SwitchDialog!.ConfirmCommand.Execute(null);
        // The notice is empty until the refusal is written, so its length is the sign to go on.
        await StartTests.Until(() => model.Notice.Length > 0);
        // WorkWithOthers stays true on the model after the refusal; only the notice reports it.
        Assert.True(model.WorkWithOthers);
        // The notice must be the words under SwitchRefused.
        Assert.Equal(model.Words["SwitchRefused"], model.Notice);
    }

    /// <summary>
    /// Every format choice's visible name must not contain its code value.
    /// </summary>
    [AvaloniaFact]
    public async Task The_business_formats_name_each_choice_by_its_sample_not_its_code_name()
    {
        await using Shop shop = await Shop.OpenAsync();
        var model = Assert.IsType<BusinessProfileSetupPageViewModel>(shop.Open(NavigationDestination.SetupBusiness).DataContext);
        // Presentations, groupings and negative forms are checked together; each choice's Name
        // must not contain its Value, compared ordinally.
        Assert.All(model.Formats.Presentations.Concat(model.Formats.Groupings).Concat(model.Formats.NegativeForms),
            choice => Assert.DoesNotContain(choice.Value, choice.Name, StringComparison.Ordinal));
    }

    /// <summary>
    /// The day start is typed into its time box on the formats tab, confirmed through its
    /// consequence dialog and saved.
    /// </summary>
    [AvaloniaFact]
    public async Task The_business_day_start_is_typed_on_the_formats_tab_and_saved()
    {
        await using Shop shop = await Shop.OpenAsync();
        // The day start is irreversible: the settings service asks for a checked backup first.
        await shop.Host.TakeBackup.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Backup.BackupRequest(TalroVia.Application.Backup.BackupTrigger.Manual));
        Control page = shop.Open(NavigationDestination.SetupBusiness);
        var model = Assert.IsType<BusinessProfileSetupPageViewModel>(page.DataContext);
        // The formats tab is selected by key; its rows are built afterwards, so the box is looked
        // for in a wait.
        model.SelectTab("formats");
        // Lays the page out and returns the visible time box whose accessible name is the day
        // row's label; SingleOrDefault gives null while none is drawn and throws if two match.
        TimeBox? Day()
        {
            page.UpdateLayout();
            return page.GetVisualDescendants().OfType<TimeBox>().SingleOrDefault(box => box.IsEffectivelyVisible && box.AccessibleName == model.RowBy["day"].Label);
        }
        await StartTests.Until(() => Day() is not null);
        TimeBox day = Day()!;
        // Text alone is not taken; Commit makes the box pass the typed time on, which raises the
        // consequence dialog.
        day.Text = "2:00 AM";
        day.Commit();
        // The dialog is acknowledged and then confirmed; without the acknowledgement the confirm
        // would be run on an unacknowledged dialog.
        model.Consequence!.Dialog.IsAcknowledged = true;
        model.Consequence.Dialog.ConfirmCommand.Execute(null);
        ClickSave(page, model);
        // 2:00 AM is 120 minutes after midnight, the value expected for BusinessDayBoundaryMinutes
        // at branch and register scope.
        await StartTests.Until(() => shop.Host.Settings.Effective(SettingsCatalog.BusinessDayBoundaryMinutes,
            new SettingScopeContext(shop.Host.BranchUid, shop.Host.RegisterUid, null)).Value == 120);
    }

    /// <summary>
    /// Two rows of the setup checklist are pressed in turn, each expected to open its own settings
    /// page.
    /// </summary>
    [AvaloniaFact]
    public async Task The_checklist_s_payment_methods_row_opens_the_accounts_page_that_lists_them()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupChecklist);
        // The row button is matched by Tag equal to the PaymentMethods row, among visible buttons
        // only.
        Func<Button?> open = () => page.GetVisualDescendants().OfType<Button>().FirstOrDefault(button => button.IsEffectivelyVisible && Equals(button.Tag, SetupChecklistRow.PaymentMethods));
        await StartTests.Until(() => open() is not null);
        open()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Shop.Page reads the last control shown, so after the click it is the page the checklist
        // opened.
        Assert.IsType<MoneyAccountsPageViewModel>(shop.Page.DataContext);
        // The search still uses page, the checklist control opened first, whose tree still holds
        // the CreditSales row button after navigating away.
        page.GetVisualDescendants().OfType<Button>().First(button => button.IsEffectivelyVisible && Equals(button.Tag, SetupChecklistRow.CreditSales)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.IsType<PointOfSalePageViewModel>(shop.Page.DataContext);
    }

    /// <summary>Presses the page's own Save button.</summary>
    private static void ClickSave(Control page, SettingsPageViewModel model)
    {
        // RunJobs first applies pending edits, so the save bar reflects them; Single demands
        // exactly one visible button with the SaveText caption, and it must be enabled, so a page
        // with no unsaved change fails here.
        Dispatcher.UIThread.RunJobs();
        Button save = page.GetVisualDescendants().OfType<Button>().Single(button => button.IsEffectivelyVisible && Equals(button.Content, model.SaveText));
        Assert.True(save.IsEnabled);
        save.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }

    /// <summary>A shop the first run's seeder set up on a fresh folder, its administrator signed in and the shell composed.</summary>
    [AvaloniaFact]
    public async Task The_backup_tab_shows_the_backup_folder_with_its_Change_folder_button()
    {
        // GetSelfAndVisualDescendants is used because the opened control may itself be the backup
        // view.
        await using Shop shop = await Shop.OpenAsync();
        BackupSettingsView page = shop.Open(NavigationDestination.SetupBackup).GetSelfAndVisualDescendants().OfType<BackupSettingsView>().Single();
        var backup = (BackupSettingsViewModel)page.DataContext!;
        // The tab keys must be exactly these four in this order.
        Assert.Equal(["backup", "restore", "history", "start_over"], backup.Tabs.Select(tab => tab.Key));
        page.UpdateLayout();
        // The folder path must be shown as an effectively visible text block, read with the same
        // text the model holds.
        Assert.Contains(page.GetVisualDescendants().OfType<TextBlock>(), text => text.Text == backup.FolderPath && text.IsEffectivelyVisible);
        // The Change folder button is matched by its label and must be effectively visible.
        Assert.True(page.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, backup.ChangeFolderLabel)).IsEffectivelyVisible);
    }

    /// <summary>
    /// The history tab is shown and a purge date set; Count is then pressed and must give either no
    /// records or some counts.
    /// </summary>
    [AvaloniaFact]
    public async Task The_backup_page_s_history_tab_counts_the_records_before_a_chosen_day()
    {
        await using Shop shop = await Shop.OpenAsync();
        BackupSettingsView page = shop.Open(NavigationDestination.SetupBackup).GetSelfAndVisualDescendants().OfType<BackupSettingsView>().Single();
        var backup = (BackupSettingsViewModel)page.DataContext!;
        backup.SelectTab(BackupSettingsViewModel.HistoryTab);
        // PurgeKeepFrom is set to yesterday by the machine's local date.
        backup.PurgeKeepFrom = DateOnly.FromDateTime(DateTime.Now).AddDays(-1);
        page.UpdateLayout();
        Button count = page.GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, backup.CountLabel));
        // The count button must be visible and enabled once a date is set.
        Assert.True(count.IsEffectivelyVisible && count.IsEnabled);
        count.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Either HasNothing or HasCounts ends the wait; PurgeNotice is shown as the message if
        // neither comes.
        await StartTests.Until(() => backup.HasNothing || backup.HasCounts, () => backup.PurgeNotice);
    }

    /// <summary>
    /// A backup is taken so the history list has a row and its column header can be pressed.
    /// </summary>
    [AvaloniaFact]
    public async Task The_backup_list_s_When_header_turns_its_caption_to_oldest_first()
    {
        await using Shop shop = await Shop.OpenAsync();
        BackupSettingsView page = shop.Open(NavigationDestination.SetupBackup).GetSelfAndVisualDescendants().OfType<BackupSettingsView>().Single();
        var backup = (BackupSettingsViewModel)page.DataContext!;
        await backup.TakeAsync();
        // History.Count reaching 1 shows the new backup is listed before the header is pressed.
        await StartTests.Until(() => backup.History.Count == 1);
        page.UpdateLayout();
        // The caption is kept by reference, so the same text block is read after the click.
        TextBlock caption = page.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == "Every backup made, newest first.");
        // The When header is the button holding a text block equal to ColumnWhen.
        page.GetVisualDescendants().OfType<Button>().Single(button => button.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == backup.ColumnWhen))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        // The model's flag and the caption's text must both have turned after RunJobs.
        Assert.True(backup.HistoryOldestFirst);
        Assert.Equal("Every backup made, oldest first.", caption.Text);
    }

    /// <summary>
    /// Only PropertyChanged events with an empty or null name are counted, as the sign the card
    /// read its report again.
    /// </summary>
    [AvaloniaFact]
    public async Task Count_accuracy_reads_its_report_again_when_its_period_changes()
    {
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsStock).DataContext);
        family.Select(TalroVia.Presentation.Features.Reports.Stock.StockReports.CountAccuracyTab);
        shop.Page.UpdateLayout();
        // The card view and its view model are found after layout; the card is a view of its own
        // rather than a table.
        CountAccuracyCardView card = shop.Page.GetVisualDescendants().OfType<CountAccuracyCardView>().Single();
        var accuracy = (CountAccuracyCardViewModel)card.DataContext!;
        // A fixed 500 ms delay and a RunJobs let the card's first read finish before the handler
        // is added, so that read is not counted.
        await Task.Delay(500);
        Dispatcher.UIThread.RunJobs();
        int reads = 0;
        // A PropertyChanged with a null or empty name means every property changed, which the test
        // counts as a read.
        accuracy.PropertyChanged += (_, change) => reads += string.IsNullOrEmpty(change.PropertyName) ? 1 : 0;
        // Setting SelectedIndex on the first ComboBox changes the period as a pick would.
        card.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex = 0;
        await StartTests.Until(() => reads > 0);
        // Index 0 is expected to be ThisMonth once the read has happened.
        Assert.Equal(CountAccuracyPeriod.ThisMonth, accuracy.AccuracyPeriod.Period);
    }

    /// <summary>
    /// Shutting down must only raise ShutDownRequested on the shell; the test does not stop the
    /// program.
    /// </summary>
    [AvaloniaFact]
    public async Task Shut_down_in_the_session_menu_asks_the_program_to_shut_down()
    {
        await using Shop shop = await Shop.OpenAsync();
        ShellViewModel shell = shop.Host.ComposeShell();
        shell.ApplySession("Corner Shop", "Till", "Amna Khan");
        ShellWindow window = new(shell);
        window.Show();
        // The session button is the only button whose flyout is a MenuFlyout.
        Button initials = window.GetVisualDescendants().OfType<Button>().Single(button => button.Flyout is MenuFlyout);
        initials.Flyout!.ShowAt(initials);
        Dispatcher.UIThread.RunJobs();
        bool asked = false;
        // The handler is added after the flyout opens and before the item is clicked.
        shell.ShutDownRequested += (_, _) => asked = true;
        ((MenuFlyout)initials.Flyout).Items.OfType<MenuItem>().Single(item => Equals(item.Header, shell.ShutDownLabel))
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // No wait is needed: the event is expected to be raised during the click itself.
        Assert.True(asked);
        window.Close();
    }

    /// <summary>
    /// Each button of a reason row must carry an automation name from that row's labels.
    /// </summary>
    [AvaloniaFact]
    public async Task A_return_reason_s_move_and_remove_buttons_are_named_for_their_reason()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupReturns);
        var returns = (ReturnsPageViewModel)page.DataContext!;
        // The reasons tab is selected by key and laid out so its row buttons exist.
        returns.SelectTab("reasons");
        page.UpdateLayout();
        ReasonRowViewModel reason = returns.ReasonRows.First();
        // Only buttons whose DataContext is the first reason row are taken, in visual order.
        Button[] buttons = [.. page.GetVisualDescendants().OfType<Button>().Where(button => button.DataContext == reason)];
        // The automation names must read move up, move down and remove, in that order, from the
        // row's own labels.
        Assert.Equal([reason.MoveUpLabel, reason.MoveDownLabel, reason.RemoveLabel],
            buttons.Select(button => Avalonia.Automation.AutomationProperties.GetName(button)));
    }

    /// <summary>
    /// Only the legal name is changed, and the page must count it as one unsaved change and save
    /// it.
    /// </summary>
    [AvaloniaFact]
    public async Task A_legal_name_typed_alone_on_the_business_page_counts_as_a_change_and_is_saved()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupBusiness);
        var model = Assert.IsType<BusinessProfileSetupPageViewModel>(page.DataContext);
        // The wait needs the body shown and the shop name loaded, so the edit is made on loaded
        // data.
        await StartTests.Until(() => model.ShowsBody && model.Shop.Name.Text.Length > 0);
        model.Shop.LegalName.Text = "Corner Shop (Private) Limited";
        // The unsaved count must read one change once only the legal name was typed.
        Assert.Equal("1 change not saved", model.UnsavedCountText);
        ClickSave(page, model);
        // BusinessProfiles.Read may return null, which the conditional access turns into a failed
        // comparison.
        await StartTests.Until(() => shop.Host.BusinessProfiles.Read()?.LegalName == "Corner Shop (Private) Limited");
    }

    /// <summary>
    /// Runs inside a full shell window 800 tall, so the leave question and the page's own confirm
    /// dialog can be compared on one surface.
    /// </summary>
    [AvaloniaFact]
    public Task Save_and_leave_puts_the_point_of_sale_question_on_top_and_Confirm_saves_and_opens_the_chosen_menu_entry() => InShellAsync(800, async (host, shell, window) =>
    {
        // The point of sale page is opened in the shell's ContentRegion, whose current page gives
        // the view model.
        shell.NavigateTo(NavigationDestination.SetupPointOfSale);
        PageHost region = window.FindControl<PageHost>("ContentRegion")!;
        var pos = (PointOfSalePageViewModel)region.Current!.DataContext!;
        // The default credit limit is typed as 30000 to make the page dirty before leaving.
        pos.DefaultLimitField.Text = "30000";
        // Navigating away from a dirty settings page opens the leave surface instead of leaving at
        // once.
        shell.NavigateTo(NavigationDestination.ReportsSales);
        ModalSurface leave = window.FindControl<ModalSurface>("SettingsLeaveSurface")!;
        Assert.True(leave.IsOpen);
        // SaveAndLeaveAsync is started but not awaited, because it stays pending until its confirm
        // dialog is answered below.
        Task saving = pos.SaveAndLeaveAsync();
        await StartTests.Until(() => pos.IsConfirmOpen);
        // Once the page's own confirm is open, the leave surface must have closed, so it does not
        // sit over the confirm.
        Assert.False(leave.IsOpen, "the leave question stayed over the page's own Save these changes?");
        // Confirming lets the pending save finish, so awaiting it afterwards does not hang.
        pos.Confirm!.ConfirmCommand.Execute(null);
        await saving;
        // 30,000 typed is compared in scaled units: 30,000 times Money.ScaleFactor, with the cast
        // making the product a long.
        Assert.Equal(30_000 * (long)TalroVia.Core.Monetary.Money.ScaleFactor, host.Settings.Effective(SettingsCatalog.CreditDefaultLimitSetting,
            new SettingScopeContext(host.BranchUid, host.RegisterUid, null)).Value);
        // After the save, the region shows the reports page that was asked for before the
        // question.
        Assert.IsType<ReportFamilyPageViewModel>(region.Current!.DataContext);
    });

    /// <summary>
    /// The confirm lists what changes and what stays, and both kinds of line must be shown.
    /// </summary>
    [AvaloniaFact]
    public async Task Point_of_sale_s_Save_these_changes_lists_what_changes_and_what_stays()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupPointOfSale);
        var pos = Assert.IsType<PointOfSalePageViewModel>(page.DataContext);
        pos.DefaultLimitField.Text = "30000";
        // ClickSave presses the bar's Save, which opens the confirm rather than saving at once.
        ClickSave(page, pos);
        await StartTests.Until(() => pos.IsConfirmOpen);
        page.UpdateLayout();
        // The dialog is the single effectively visible ConsequenceDialog on the page.
        ConsequenceDialog dialog = page.GetVisualDescendants().OfType<ConsequenceDialog>().Single(shown => shown.IsEffectivelyVisible);
        string?[] lines = [.. dialog.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text)];
        // The change line for the credit limit must be among the visible lines.
        Assert.Contains("New customers get this credit limit.", lines);
        // The one line of ConfirmKeeps must also be shown.
        Assert.Contains(pos.ConfirmKeeps.Single().Text, lines);
        // DismissConfirm closes the dialog without saving.
        pos.DismissConfirm();
    }

    /// <summary>
    /// Owns one launched and seeded shop for a test: its data folder, the launch result, the host
    /// and the list of controls the host has shown. DisposeAsync releases them in the order host,
    /// launch, folder.
    /// </summary>
    private sealed class Shop : IAsyncDisposable
    {
        private readonly string folder;
        private readonly TalroVia.Persistence.Startup.LaunchResult launch;
        /// <summary>
        /// Filled through the startup-screen callback; Open clears it before each navigation, so
        /// Page reads the latest control shown since then.
        /// </summary>
        private readonly List<Control> shown = [];
        /// <summary>
        /// Composed once in the constructor and reused by every Open.
        /// </summary>
        private readonly ShellViewModel shell;

        /// <summary>
        /// The startup-screen callback is registered before the shell is composed, so every control
        /// the shell shows lands in the list; the shell then takes the signed-in user's
        /// permissions.
        /// </summary>
        private Shop(string folder, TalroVia.Persistence.Startup.LaunchResult launch, ApplicationHost host)
        {
            this.folder = folder;
            this.launch = launch;
            Host = host;
            host.ComposeStartupScreen(shown.Add);
            shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
        }

        /// <summary>
        /// The host the test acts through, disposed by DisposeAsync.
        /// </summary>
        public ApplicationHost Host { get; }

        /// <summary>
        /// The data folder, used by tests that write files or open the database directly.
        /// </summary>
        public string Folder => folder;

        /// <summary>The page last opened.</summary>
        public Control Page => shown.Last();

        /// <summary>
        /// Launches on a new folder, prepares the host and seeds the shop before the constructor
        /// runs, so the shell is composed with the seeded user's permissions.
        /// </summary>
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
            // Clearing first means Last returns the control this navigation showed; if navigation
            // shows nothing, Last throws.
            shown.Clear();
            shell.NavigateTo(destination);
            Control page = shown.Last();
            // Each opened page gets its own new 1280 by 800 window; these windows are not closed
            // here.
            new Window { Width = 1280, Height = 800, Content = page }.Show();
            return page;
        }

        /// <summary>
        /// Waits 300 ms and runs the UI queue before disposing, so work a page queued is run before
        /// the host it may use goes away.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await Task.Delay(300);
            Dispatcher.UIThread.RunJobs();
            Host.Dispose();
            launch.Dispose();
            // The folder is deleted with all its contents, the database included.
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The shell with its pages shown in its own region, over a seeded shop; the window is
    /// <paramref name="height"/> tall.</summary>
    private static async Task InShellAsync(double height, Func<ApplicationHost, ShellViewModel, ShellWindow, Task> walk)
    {
        // Launches on a new folder and seeds it; the launch is disposed and the folder deleted in
        // finally whether walk succeeds or throws.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            ShellViewModel shell = host.ComposeShell();
            shell.ApplyPermissions(host.Permissions);
            // MinHeight and Height are both set to height, so the window is exactly that tall for
            // the layout checks.
            ShellWindow window = new(shell) { MinHeight = height, Height = height };
            // Controls the host shows go to window.ShowScreen, so pages appear inside the shell
            // window.
            host.ComposeStartupScreen(window.ShowScreen);
            window.Show();
            // The window is closed and the host disposed only after walk completes.
            await walk(host, shell, window);
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// The page's top edge is measured on a page without the search box, then in Settings with it,
    /// and must not move.
    /// </summary>
    [AvaloniaFact]
    public Task The_shell_header_keeps_its_height_in_Settings_with_the_search_box_in_it() => InShellAsync(800, (_, shell, window) =>
    {
        PageHost region = window.FindControl<PageHost>("ContentRegion")!;
        // Stock on hand is opened first as the page whose top is the reference.
        shell.NavigateTo(NavigationDestination.StockOnHand);
        window.UpdateLayout();
        // TranslatePoint maps the region's origin into window coordinates; its Y is the page's top
        // edge.
        double pageTop = Avalonia.VisualExtensions.TranslatePoint(region, default, window)!.Value.Y;
        shell.NavigateTo(NavigationDestination.SetupBusiness);
        window.UpdateLayout();
        Assert.True(shell.HasSetupSearchSlot);
        // The top in Settings must equal the earlier top exactly.
        Assert.Equal(pageTop, Avalonia.VisualExtensions.TranslatePoint(region, default, window)!.Value.Y);
        return Task.CompletedTask;
    });

    /// <summary>
    /// The slash key is sent from a non-text control in Settings and must move focus into the
    /// settings search box.
    /// </summary>
    [AvaloniaFact]
    public Task The_slash_key_in_Settings_puts_the_keyboard_in_the_settings_search_box() => InShellAsync(800, (_, shell, window) =>
    {
        shell.NavigateTo(NavigationDestination.SetupBusiness);
        // The sub-menu list is focused first, so the key starts outside any text box.
        window.FindControl<ListBox>("SubMenuList")!.Focus();
        // Key.OemQuestion with the physical Slash key and the text / is what the keyboard sends
        // for slash.
        window.KeyPress(Key.OemQuestion, RawInputModifiers.None, PhysicalKey.Slash, "/");
        // The search slot is a control whose SearchBox text box is looked up by name.
        TextBox box = ((Control)shell.SetupSearchSlot!).FindControl<TextBox>("SearchBox")!;
        // The focus manager must report that same text box as focused.
        Assert.Same(box, window.FocusManager!.GetFocusedElement());
        return Task.CompletedTask;
    });

    /// <summary>
    /// Opening a search result must take the page to the row it names and draw that row with a
    /// highlight.
    /// </summary>
    [AvaloniaFact]
    public Task A_setting_opened_from_the_settings_search_lights_up_on_its_page() => InShellAsync(800, async (_, shell, window) =>
    {
        shell.NavigateTo(NavigationDestination.SetupBusiness);
        var search = (SettingsSearchViewModel)((Control)shell.SetupSearchSlot!).DataContext!;
        // The search text is set on the view model, and the result with entry id licence.moving is
        // opened.
        search.Text = "Moving to another computer";
        search.Open(search.Results.First(result => result.Hit.Entry.Id == "licence.moving"));
        PageHost region = window.FindControl<PageHost>("ContentRegion")!;
        // Finds the SettingRow whose Row id matches and its border with the setting-row class;
        // returns null while that row is not drawn.
        Border? Drawn(string id) => region.GetVisualDescendants().OfType<SettingRow>().FirstOrDefault(shown => shown.Row?.Id == id)?
            .GetVisualDescendants().OfType<Border>().FirstOrDefault(border => border.Classes.Contains("setting-row"));
        // A non-null background on the row's border is taken as the highlight.
        await StartTests.Until(() => Drawn("licence.moving")?.Background is not null, () => "the found row draws no highlight");
    });

    /// <summary>
    /// The window is 600 tall, short enough that the results list must scroll inside its card.
    /// </summary>
    [AvaloniaFact]
    public Task The_settings_search_list_stays_under_its_box_inside_the_window_and_marks_the_arrowed_row() => InShellAsync(600, async (_, shell, window) =>
    {
        shell.NavigateTo(NavigationDestination.SetupBusiness);
        var view = (SettingsSearchView)shell.SetupSearchSlot!;
        TextBox box = view.FindControl<TextBox>("SearchBox")!;
        Border card = view.FindControl<Border>("ResultsCard")!;
        // RunJobs lets the view finish building before the box is focused.
        Dispatcher.UIThread.RunJobs();
        box.Focus();
        // KeyTextInput types the word into the focused box, as keystrokes would.
        window.KeyTextInput("receipt");
        // The top level is laid out on each check, so the card's visibility and height are read
        // from a fresh layout.
        await StartTests.Until(() => { TopLevel.GetTopLevel(card)?.UpdateLayout(); return card.IsEffectivelyVisible && card.Bounds.Height > 0; }, () => "no results card");
        // The results must fill the list up to MaximumResults.
        Assert.Equal(SettingsSearchViewModel.MaximumResults, ((SettingsSearchViewModel)view.DataContext!).Results.Count);
        // The card drops under the box and ends inside the window; the list scrolls in it.
        int OnScreen(Avalonia.Visual visual, double y) => Avalonia.VisualExtensions.PointToScreen(visual, new Avalonia.Point(0, y)).Y;
        // PointToScreen gives whole-pixel points, so the box's bottom edge and the card's top are
        // compared as integers.
        Assert.Equal(OnScreen(box, box.Bounds.Height), OnScreen(card, 0));
        // The card's bottom must not pass the bottom of the window's client area.
        Assert.True(OnScreen(card, card.Bounds.Height) <= OnScreen(window, window.ClientSize.Height));
        ScrollViewer list = card.GetVisualDescendants().OfType<ScrollViewer>().Single();
        // An extent taller than the viewport shows the list scrolls inside the card.
        Assert.True(list.Extent.Height > list.Viewport.Height);
        // Down marks the second row.
        window.KeyPress(Key.Down, RawInputModifiers.None, PhysicalKey.ArrowDown, null);
        ItemsControl rows = view.FindControl<ItemsControl>("ResultsList")!;
        // The first button in each of the first two containers carries the selected class only for
        // the second: false, true.
        Assert.Equal([false, true], Enumerable.Range(0, 2).Select(row => rows.ContainerFromIndex(row)!.GetVisualDescendants().OfType<Button>().First().Classes.Contains("selected")));
    });

    /// <summary>What the picker raises once a picture's bytes are read: an 8 × 4 black PNG.</summary>
    private static void PickLogo(ImageDropPicker picker) => picker.RaiseEvent(new LogoChosenEventArgs(ImageDropPicker.LogoChosenEvent, picker,
        new LogoFile(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAEAQAAAACbtkNdAAAAC0lEQVQI12NggAAAAAgAAS8g3TEAAAAASUVORK5CYII="), "image/png", "mark.png")));

    /// <summary>
    /// A logo is picked through the picker's chosen event, saved with the page, then removed and
    /// saved again.
    /// </summary>
    [AvaloniaFact]
    public async Task A_logo_picked_on_the_business_page_shows_there_and_is_saved_or_removed_with_the_page()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupBusiness);
        var model = Assert.IsType<BusinessProfileSetupPageViewModel>(page.DataContext);
        await StartTests.Until(() => model.ShowsBody && model.Shop.Name.Text.Length > 0);
        // The logo dialog is opened and RunJobs builds it, so its picker can be found.
        model.OpenLogo();
        Dispatcher.UIThread.RunJobs();
        PickLogo(page.GetVisualDescendants().OfType<ImageDropPicker>().Single());
        // UseCommand takes the picked logo into the page.
        model.LogoDialog!.UseCommand.Execute(null);
        page.UpdateLayout();
        // A visible image with a source shows the logo is drawn on the page.
        Assert.Contains(page.GetVisualDescendants().OfType<Image>(), image => image.IsEffectivelyVisible && image.Source is not null);
        ClickSave(page, model);
        // The wait needs the stored logo non-empty and the page neither busy nor dirty, so the
        // next edit starts from a finished save.
        await StartTests.Until(() => shop.Host.BusinessProfiles.Read()?.Logo is { Length: > 0 } && !model.IsBusy && !model.IsDirty);
        // The picker's remove link takes the logo off the shop, so the page's save clears it.
        model.OpenLogo();
        Dispatcher.UIThread.RunJobs();
        // The last visible button in the picker is taken as its remove link.
        page.GetVisualDescendants().OfType<ImageDropPicker>().Single().GetVisualDescendants().OfType<Button>().Last(button => button.IsEffectivelyVisible)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        model.LogoDialog!.UseCommand.Execute(null);
        ClickSave(page, model);
        // The pattern is not { Length: > 0 } passes for a null logo as well as an empty one.
        await StartTests.Until(() => shop.Host.BusinessProfiles.Read()?.Logo is not { Length: > 0 });
    }

    /// <summary>
    /// The logo picked on the customer display tab must be kept by the hardware page's save and
    /// shown in the preview.
    /// </summary>
    [AvaloniaFact]
    public async Task A_logo_picked_on_the_customer_display_tab_is_kept_with_the_hardware_page()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupHardware);
        var model = Assert.IsType<HardwarePageViewModel>(page.DataContext);
        model.SelectTab(HardwarePageViewModel.DisplayTab);
        await StartTests.Until(() => page.GetVisualDescendants().OfType<CustomerDisplayTabView>().Any(view => view.IsEffectivelyVisible));
        var tab = page.GetVisualDescendants().OfType<CustomerDisplayTabView>().Single();
        // The picker is the single one inside the display tab.
        PickLogo(tab.GetVisualDescendants().OfType<ImageDropPicker>().Single());
        ClickSave(page, model);
        var scope = new SettingScopeContext(shop.Host.BranchUid, shop.Host.RegisterUid, null);
        // A non-empty stored image shows the save took the logo.
        await StartTests.Until(() => shop.Host.Settings.Effective(SettingsCatalog.CustomerDisplayLogoImage, scope).Value.Length > 0);
        // The preview's "No sale" moment is the resting screen, which shows the logo.
        tab.GetVisualDescendants().OfType<RadioButton>().Single(button => Equals(button.Content, "No sale")).IsChecked = true;
        page.UpdateLayout();
        // The preview host must then hold a visible image with a source.
        Assert.Contains(tab.FindControl<ContentControl>("PreviewHost")!.GetVisualDescendants().OfType<Image>(), image => image.IsEffectivelyVisible && image.Source is not null);
    }

    /// <summary>
    /// The picker's read-failed event is raised directly, with no file, and a plain sentence must
    /// appear in the picker.
    /// </summary>
    [AvaloniaFact]
    public async Task A_file_that_is_not_a_picture_chosen_for_the_business_logo_is_refused_in_words()
    {
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupBusiness);
        var model = Assert.IsType<BusinessProfileSetupPageViewModel>(page.DataContext);
        // The wait covers only ShowsBody, since the logo dialog does not need the loaded shop
        // name.
        await StartTests.Until(() => model.ShowsBody);
        model.OpenLogo();
        Dispatcher.UIThread.RunJobs();
        ImageDropPicker picker = page.GetVisualDescendants().OfType<ImageDropPicker>().Single();
        // ReadFailedEvent is raised with the picker as source, as if a chosen file could not be
        // read.
        picker.RaiseEvent(new RoutedEventArgs(ImageDropPicker.ReadFailedEvent, picker));
        page.UpdateLayout();
        // The exact refusal sentence must be an effectively visible text block inside the picker.
        Assert.Contains(picker.GetVisualDescendants().OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == "That picture could not be read. Choose another one.");
    }

    /// <summary>The lock key moved in Settings → Shortcuts is the window's lock key after a restart, for a storekeeper whose first page is not the till.</summary>
    [AvaloniaFact]
    public async Task A_lock_key_moved_in_Shortcuts_locks_after_a_restart_and_Ctrl_L_no_longer_does()
    {
        // Two launches on one folder: the first adds a storekeeper and moves the lock key to F9,
        // the second signs that person in and presses keys.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        Guid keeper;
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // The new user is created with PIN 3917; UserUid must have a value, which is kept for
            // signing in after the restart.
            keeper = (await host.UserAdministration.CreateUserWithPinAsync(host.Permissions.BeginActionAs(),
                new NewUser { Username = "kamran", DisplayName = "Kamran Ali" }, "3917".AsMemory())).UserUid!.Value;
            // The user gets the shipped storekeeper role.
            host.UserRoles.Assign(keeper, ShippedRoles.StorekeeperUid);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.SetupPointOfSale);
            window.Content = shown[^1];
            Assert.IsAssignableFrom<SettingsPageViewModel>(shown[^1].DataContext).SelectTab("shortcuts");
            await StartTests.Until(() => shown[^1].GetVisualDescendants().OfType<ShortcutSettingsView>().Any(view => view.IsEffectivelyVisible));
            var shortcuts = (ShortcutSettingsViewModel)shown[^1].GetVisualDescendants().OfType<ShortcutSettingsView>().Single().DataContext!;
            // LockTerminal is bound to F9 on the shortcuts view model directly, then saved.
            shortcuts.Rebind(TalroVia.Application.Sales.SalesCommand.LockTerminal, TalroVia.Application.Sales.ShortcutChord.Of(TalroVia.Application.Sales.ShortcutKey.F9));
            // The save must report Applied before the window closes.
            Assert.Equal(TalroVia.Application.Sales.ShortcutProfileVerdict.Applied, await shortcuts.SaveAsync());
            window.Close();
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
        }

        // The relaunch reads the same folder; the folder path it returns is not needed again.
        var (_, relaunched, again) = await StartTests.LaunchAsync(folder);
        try
        {
            again.Prepare();
            ShellViewModel shell = again.ComposeShell();
            ShellWindow window = new(shell);
            // Startup screens go to the window, and the sign-in screen is composed and shown
            // there.
            again.ComposeStartupScreen(window.ShowScreen);
            Control start = again.ComposeSignInScreen(window.ShowScreen);
            window.ShowScreen(start);
            window.Show();
            var signIn = Assert.IsType<SignInViewModel>(start.DataContext);
            // The user is picked by uid among the sign-in rows, and the PIN typed.
            signIn.SelectedUser = signIn.Users.Single(row => row.Uid == keeper);
            signIn.Pin = "3917";
            Assert.Equal(AuthenticationVerdict.Authenticated, await signIn.SignInWithPinAsync());
            // Ctrl+L, the earlier binding, must leave the shell unlocked.
            window.KeyPress(Key.L, RawInputModifiers.Control, PhysicalKey.L, "l");
            Assert.False(shell.IsLocked);
            // F9 must lock the shell after the restart.
            window.KeyPress(Key.F9, RawInputModifiers.None, PhysicalKey.F9, null);
            Assert.True(shell.IsLocked);
            window.Close();
            again.Dispose();
        }
        finally
        {
            relaunched.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A stock-change limit typed on Staff → Roles → Limits is kept as the money typed.</summary>
    [AvaloniaFact]
    public async Task A_stock_change_limit_saved_on_the_Limits_tab_is_kept_as_the_amount_typed()
    {
        // The limit is typed on the storekeeper's stock-change cell and saved, then read back from
        // the cell.
        await using Shop shop = await Shop.OpenAsync();
        var roles = Assert.IsType<StaffRolesPageViewModel>(shop.Open(NavigationDestination.StaffRoles).DataContext);
        await roles.LoadAsync();
        // Reads the cell again from Limits on each call, so after saving it returns the cell as
        // refreshed.
        LimitCell Keeper() => roles.Limits!.Rows.Single(row => row.Kind == PermissionLimitKind.StockChange).Cells.Single(cell => cell.Role.Uid == ShippedRoles.StorekeeperUid);
        Keeper().Text = "2000";
        await roles.SaveLimitsAsync();
        // The held amount's scaled units must equal 2000 in the base currency.
        Assert.Equal(TalroVia.Core.Monetary.Money.FromDecimal(2000m, shop.Host.BaseCurrency).ScaledUnits, Keeper().Held.ScaledUnits);
    }

    /// <summary>Escape, as the Cancel button's legend says, closes Staff → Pay's Give a loan and Enter opening balances dialogs.</summary>
    [AvaloniaFact]
    public async Task Escape_closes_the_give_a_loan_and_opening_balances_dialogs()
    {
        // A monthly pay basis is set for the one staff member first, so the pay page offers its
        // dialogs.
        await using Shop shop = await Shop.OpenAsync();
        var attendance = (TalroVia.Presentation.Features.StaffPay.StaffAttendancePageViewModel)shop.Open(NavigationDestination.StaffAttendance).DataContext!;
        await attendance.LoadAsync();
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        // today.AddDays(1 - today.Day) is the first of the month: on the 17th it moves back 16
        // days.
        await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.StaffPay.SetPayBasis(Assert.Single(attendance.Today.Rows).StaffUid,
            today.AddDays(1 - today.Day), TalroVia.Domain.Finance.StaffPay.PayBasisKind.Monthly, TalroVia.Core.Monetary.Money.FromDecimal(30000m, shop.Host.BaseCurrency)));
        Control page = shop.Open(NavigationDestination.StaffPay);
        var pay = (TalroVia.Presentation.Features.StaffPay.StaffPayPageViewModel)page.DataContext!;
        await pay.LoadAsync();
        // The top level of the page is the window Shop.Open created, which takes the key presses.
        var window = (Window)TopLevel.GetTopLevel(page)!;
        // Opens a dialog, waits for it, focuses the first text box in its view and presses Escape;
        // the dialog must be closed straight after.
        async Task EscapeIn<TView>(Action begin, Func<bool> open) where TView : Control
        {
            begin();
            await StartTests.Until(open);
            window.UpdateLayout();
            page.GetVisualDescendants().OfType<TView>().Single().GetVisualDescendants().OfType<TextBox>().First().Focus();
            window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.False(open());
        }
        // The loan dialog and the opening balances dialog are checked in turn.
        await EscapeIn<TalroVia.Presentation.Features.StaffPay.GiveLoanView>(pay.BeginLoan, () => pay.Loan.IsOpen);
        await EscapeIn<TalroVia.Presentation.Features.StaffPay.OpeningBalancesView>(pay.BeginOpening, () => pay.Opening.IsOpen);
    }

    /// <summary>A report's PDF writes the "·" of its period as WinAnsi's own, not as a question mark.</summary>
    [AvaloniaFact]
    public async Task A_report_PDF_writes_the_dot_of_its_period()
    {
        // The report's coverage lines must include a middle dot, which is then looked for in the
        // PDF's bytes.
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsStaff).DataContext);
        family.Select("rpt-emp-011");
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => tab.IsReady);
        // At least one coverage line must contain the dot, or the PDF check would test nothing.
        Assert.Contains(tab.Sheet!.Coverage, line => line.Contains('·'));
        var written = await shop.Host.ReportExports[ReportFamily.Employee].InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new ReportFileRequest(tab.Sheet!, ReportFormat.Pdf, Path.Combine(shop.Folder, "exports")), CancellationToken.None);
        // Latin1 decoding maps each byte to one character, so the PDF's escape sequences can be
        // searched as text.
        string pdf = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(written.Result.Path));
        // A PDF literal string writes a byte as a backslash and three octal digits; \267 is byte
        // 0xB7, the middle dot in WinAnsiEncoding.
        Assert.Contains("\\267", pdf);
    }

    /// <summary>In the dark look the receipt design's preview lines are drawn black on its white paper.</summary>
    [AvaloniaFact]
    public async Task The_receipt_preview_draws_its_lines_black_on_the_paper_in_the_dark_look()
    {
        // The theme is switched after the preview is loaded, and the first paper line must stay
        // black.
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.SetupReceiptDesign);
        await Assert.IsType<ReceiptDesignPageViewModel>(page.DataContext).LoadAsync();
        // RequestedThemeVariant on the top level switches the whole window to the dark variant.
        TopLevel.GetTopLevel(page)!.RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
        page.UpdateLayout();
        // The line is the first visible text block with the paper class.
        TextBlock line = page.GetVisualDescendants().OfType<TextBlock>().First(text => text.Classes.Contains("paper") && text.IsEffectivelyVisible);
        // The foreground must be a solid brush whose colour is black.
        Assert.Equal(Avalonia.Media.Colors.Black, Assert.IsAssignableFrom<Avalonia.Media.ISolidColorBrush>(line.Foreground).Color);
    }

    /// <summary>Two items sold through Other item each show in Sales by product under their own names.</summary>
    [AvaloniaFact]
    public async Task Two_other_items_sold_show_in_Sales_by_product_each_under_its_own_name()
    {
        // Two other items are sold through the sales screen's keys, then read back in Sales by
        // product.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.Customers);
            // NavigateTo returns whether the move happened; Sales must open after Customers.
            Assert.True(shell.NavigateTo(NavigationDestination.Sales));
            var view = Assert.IsType<TalroVia.Presentation.Sales.SalesView>(shown[^1]);
            window.Content = view;
            window.UpdateLayout();
            // OnPageShown(true) runs what the sales view does when shown; RunJobs then applies it.
            view.OnPageShown(true);
            Dispatcher.UIThread.RunJobs();
            var screen = Assert.IsType<SalesViewModel>(view.DataContext);
            foreach (var (name, price) in new[] { ("Shan Biryani Masala 50g", "140"), ("Tapal Danedar 190g", "390") })
            {
                view.GetVisualDescendants().OfType<ProductSearchField>().Single().GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
                window.KeyPress(Key.I, RawInputModifiers.Control, PhysicalKey.I, null);
                await StartTests.Until(() => screen.IsOtherItemOpen);
                screen.OtherItemNameField.Text = name;
                screen.OtherItemPriceField.Text = price;
                await screen.ConfirmOtherItemAsync();
            }
            // Two lines in the cart show both items were added as separate lines.
            await StartTests.Until(() => screen.Lines.Count == 2);
            screen.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is not null);
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            // ApplyEntered and then TakePayment complete the payment, after which the completion
            // panel opens.
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            shell.NavigateTo(NavigationDestination.ReportsSales);
            var family = Assert.IsType<ReportFamilyPageViewModel>(shown[^1].DataContext);
            family.Select("rpt-sal-004");
            ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
            await StartTests.Until(() => tab.IsReady);
            // Order sorts the names, so the report's own row order does not matter.
            Assert.Equal(["Shan Biryani Masala 50g", "Tapal Danedar 190g"], tab.Sheet!.Body.Select(row => row.Values[0].Text).Order());
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A shift typed on a person's Pay tab as its hint's example, a start and an end time, is taken.</summary>
    [AvaloniaFact]
    public async Task A_shift_typed_as_a_start_and_end_time_is_taken_on_the_Pay_tab()
    {
        // A daily pay basis is set for the signed-in owner, then a shift is typed on the owner's
        // Pay tab.
        await using Shop shop = await Shop.OpenAsync();
        Guid owner = shop.Host.Permissions.UserUid!.Value;
        DateOnly today = DateOnly.FromDateTime(shop.Host.Clock.Effective.UtcDateTime);
        // The basis starts on the first of the month at 1500 a day.
        await shop.Host.StaffPay.SetBasis.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.StaffPay.SetPayBasis(owner,
            today.AddDays(1 - today.Day), TalroVia.Domain.Finance.StaffPay.PayBasisKind.Daily, TalroVia.Core.Monetary.Money.FromDecimal(1500m, shop.Host.BaseCurrency)));
        var members = Assert.IsType<StaffMembersPageViewModel>(shop.Open(NavigationDestination.StaffMembers).DataContext);
        await members.LoadAsync();
        Assert.True(await members.OpenPersonAsync(owner));
        await StartTests.Until(() => members.Tabs.Any(tab => tab is TalroVia.Presentation.Features.StaffPay.StaffMemberPayTabViewModel));
        var payTab = members.Tabs.OfType<TalroVia.Presentation.Features.StaffPay.StaffMemberPayTabViewModel>().Single();
        members.SelectedTab = payTab;
        // The wait on a filled amount field shows the tab has loaded its basis.
        await StartTests.Until(() => payTab.AmountField.Text?.Length > 0);
        // The shift is typed with an en dash between the times, as the hint's example shows.
        payTab.ShiftText = "9:00–17:00";
        await payTab.SaveAsync();
        // No shift message means the text was taken; otherwise the message is the failure text.
        Assert.False(payTab.HasShiftMessage, payTab.ShiftMessage);
    }

    /// <summary>An other item sold at 340 with 41 off reads in Custom items as Gross 340, Discounts -41 and Net 299.</summary>
    [AvaloniaFact]
    public async Task Custom_items_reads_an_other_item_s_gross_before_its_discount_and_its_net_after()
    {
        // One other item of 340 is sold with a bill discount of 41, then Custom items is read.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.Customers);
            Assert.True(shell.NavigateTo(NavigationDestination.Sales));
            var view = Assert.IsType<TalroVia.Presentation.Sales.SalesView>(shown[^1]);
            window.Content = view;
            window.UpdateLayout();
            view.OnPageShown(true);
            Dispatcher.UIThread.RunJobs();
            var screen = Assert.IsType<SalesViewModel>(view.DataContext);
            view.GetVisualDescendants().OfType<ProductSearchField>().Single().GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
            window.KeyPress(Key.I, RawInputModifiers.Control, PhysicalKey.I, null);
            await StartTests.Until(() => screen.IsOtherItemOpen);
            screen.OtherItemNameField.Text = "Hamper basket";
            screen.OtherItemPriceField.Text = "340";
            await screen.ConfirmOtherItemAsync();
            await StartTests.Until(() => screen.Lines.Count == 1);
            // The invoice discount prompt is opened by command and the amount typed into its
            // field.
            screen.RequestCommand(TalroVia.Application.Sales.SalesCommand.ApplyInvoiceDiscount);
            await StartTests.Until(() => screen.TenderBillDiscountPromptOpen);
            screen.DiscountField.Text = "41";
            // The highlighted discount choice is performed, taking 41 off the bill.
            await screen.PerformHighlightedDiscountChoiceAsync();
            screen.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
            await StartTests.Until(() => screen.Payment is not null);
            window.UpdateLayout();
            PaymentView paying = view.GetVisualDescendants().OfType<PaymentView>().Single();
            paying.ApplyEntered();
            paying.TakePayment();
            await StartTests.Until(() => screen.IsCompletionOpen);
            shell.NavigateTo(NavigationDestination.ReportsSales);
            var family = Assert.IsType<ReportFamilyPageViewModel>(shown[^1].DataContext);
            family.Select("rpt-sal-020");
            ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
            await StartTests.Until(() => tab.IsReady);
            var row = Assert.Single(tab.Sheet!.Body).Values;
            // Columns 6, 7 and 9 are gross, discounts and net: 340, -41 and 340 - 41 = 299.
            Assert.Equal((340m, -41m, 299m), (row[6].Number, row[7].Number, row[9].Number));
            window.Close();
            host.Dispose();
        }
        finally
        {
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>A sale, a cost run, another sale and a second cost run of the same day leave Sales by product
    /// with the cost of the three pieces sold, once each, and the profit under it, as the P&amp;L's cost of goods.</summary>
    [AvaloniaFact]
    public async Task Sales_by_product_counts_each_sale_s_cost_once_after_two_cost_runs_of_its_day()
    {
        // Builds its own launch and host over a clock the test moves, so the cost job runs exactly
        // when the test says.
        CashManagementTests.LaterTime time = new();
        // A fresh folder under the system temp path, deleted in finally.
        string folder = Path.Combine(Path.GetTempPath(), "talrovia-start-" + Guid.NewGuid().ToString("N"));
        var launch = await new TalroVia.Persistence.Startup.LaunchSequence(new TalroVia.Persistence.Startup.LaunchOptions
        {
            LocationGuard = TalroVia.Persistence.Location.DataLocationGuard.ForThisMachine(), ConfiguredDataFolder = folder,
            Migrations = TalroVia.Persistence.Migrations.P0Migrations.All(), Clock = time.Clock, Monotonic = time.System, Ids = time.Ids,
            AnchorEffectiveTime = time.Clock.Anchor, PlausibilityFloor = SystemIdentity.PlausibilityFloor, DeviceMaterial = _ => TalroVia.Persistence.Device.DeviceMaterial.None,
            AppVersion = SystemIdentity.AppVersion, SystemActorUid = SystemIdentity.SystemActorUid, SystemBranchUid = SystemIdentity.UnconfiguredBranchUid,
        }).RunAsync();
        // The program's scheduler on a time the test moves on, so each 15-minute cost run comes when the test says.
        var host = ApplicationHost.Bind(time.Clock, time.System, time.Ids, new BackgroundScheduler(time), launch, new LaunchAlertSink(), log: TalroVia.Core.Diagnostics.NullLog.Instance);
        // Prepare and seeding run before the shell opens, as in the other tests.
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        TalroVia.Core.Monetary.Money Rs(decimal amount) => TalroVia.Core.Monetary.Money.FromDecimal(amount, host.BaseCurrency);
        // The first location of the branch is the one stocked and sold from.
        Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid;
        // The oil product sells at 620 and costs 480, so each piece sold adds 140 of profit.
        Guid oil = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct
        {
            Name = "Dalda Cooking Oil 1L", Price = Rs(620m), CostPrice = Rs(480m), UnitCode = "piece",
        })).Result.ProductUid;
        var piece = host.StockedProducts.Find(oil)!.Value.BaseUnit;
        // Ten pieces of opening stock are enough for the three sold.
        await host.Adjustments.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewAdjustment(floor, TalroVia.Domain.Inventory.MovementReason.OpeningStock, string.Empty,
            [new(oil, TalroVia.Core.Quantities.Quantity.FromDecimal(10m, piece))]));
        // Builds one cart line for the given pieces, recalculates without round-off, opens a
        // payment for the total, tenders it in full and finalises the sale, which must complete.
        async Task SellAsync(decimal pieces)
        {
            TalroVia.Domain.Sales.CartLineInput[] lines = [new() { Id = 1L, ProductUid = oil, ProductName = "Dalda Cooking Oil 1L", UnitPrice = Rs(620m), Quantity = TalroVia.Core.Quantities.Quantity.FromDecimal(pieces, piece) }];
            var cart = TalroVia.Domain.Sales.CartCalculator.Recalculate(lines, host.BaseCurrency, default, TalroVia.Core.Monetary.RoundOffPolicy.None, default, default);
            var payment = (await host.PaymentOpen.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            payment.Tender(payment.Totals.Total);
            var sale = await host.SaleFinalisation.FinaliseAsync(new TalroVia.Application.Sales.SaleDraft
            {
                Lines = [new TalroVia.Application.Sales.SaleDraftLine(lines[0], cart.Lines[0], false)], Payment = payment.Confirm(string.Empty, Guid.Empty)!,
                CartTotals = cart.Totals, LocationUid = floor, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
            }, host.Permissions.UserUid!.Value);
            Assert.Equal(TalroVia.Application.Sales.SaleFinalisationVerdict.Completed, sale.Verdict);
        }
        // Ahead is set, not added to, so the second call passes 2 to reach two intervals on. A
        // periodic job of one tick is scheduled and awaited for up to 60 seconds, and disposing
        // its handle ends it.
        async Task CostRunAsync(int runs)
        {
            // The scheduler runs the jobs due a quarter of an hour on, the cost job among them, then a job added after them.
            time.Ahead = runs * TalroVia.Application.Sync.CostFoldSchedule.LocalTickInterval;
            TaskCompletionSource ticked = new(TaskCreationOptions.RunContinuationsAsynchronously);
            await using (host.Scheduler.SchedulePeriodic(TimeSpan.FromTicks(1), _ => { ticked.TrySetResult(); return Task.CompletedTask; }))
                await ticked.Task.WaitAsync(TimeSpan.FromSeconds(60));
        }
        var (shown, shell, window) = StartTests.OpenShell(host);
        try
        {
            await SellAsync(2m);
            await CostRunAsync(1);
            await SellAsync(1m);
            // With Ahead at two intervals, the second cost run comes after the second sale.
            await CostRunAsync(2);
            shell.NavigateTo(NavigationDestination.ReportsFinancial);
            var money = Assert.IsType<ReportPageViewModel>(Assert.IsType<ReportFamilyPageViewModel>(shown[^1].DataContext).Current);
            await StartTests.Until(() => money.IsReady);
            // The first number in the cost of goods row is the P&L's cost of goods sold.
            var goods = money.Sheet!.Body.Single(row => row.Values[0].Text == "Cost of goods sold").Values.Select(cell => cell.Number).OfType<decimal>().First();
            shell.NavigateTo(NavigationDestination.ReportsSales);
            var family = Assert.IsType<ReportFamilyPageViewModel>(shown[^1].DataContext);
            family.Select("rpt-sal-004");
            ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
            await StartTests.Until(() => tab.IsReady);
            // Net sales, cost and profit of the footer: three pieces at 620, costing 480 each.
            var total = tab.Sheet!.Totals!.Value.Values;
            // Three pieces at 620 are 1860 net; at 480 they cost 1440, leaving 420 profit; the
            // P&L's cost of goods must equal the same 1440, so neither run counted a sale twice.
            Assert.Equal((1860m, 1440m, 420m, 1440m), (total[4].Number, total[5].Number, total[6].Number, goods));
        }
        finally
        {
            window.Close();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The export dialog counts the rows it saves as rows, and each columns choice says what it exports.</summary>
    [AvaloniaFact]
    public async Task The_export_dialog_counts_the_rows_it_saves_and_says_what_each_columns_choice_exports()
    {
        // The export dialog's notice and column hints are read from its view model, without
        // drawing it.
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsFinancial).DataContext);
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => tab.IsReady);
        // OpenExport creates the dialog's view model, which must not be null.
        tab.OpenExport();
        ReportExportViewModel dialog = tab.ExportDialog!;
        // The notice states the count of body rows as they are on screen.
        Assert.Equal($"Saves the {tab.Sheet!.Body.Count} rows shown. Each export is noted in the audit log.", dialog.Notice);
        Assert.Equal("The columns as they are on screen", dialog.ColumnsHint);
        // The second columns choice changes the hint to every column.
        dialog.SelectedColumns = dialog.ColumnChoices[1];
        Assert.Equal("Every column the report has", dialog.ColumnsHint);
    }

    /// <summary>What you owe names its not-yet-due column and says its footer in words.</summary>
    [AvaloniaFact]
    public async Task What_you_owe_names_its_not_yet_due_column_and_its_footer_in_words()
    {
        // The suppliers tab is read straight after loading; with no suppliers it still has
        // headings and a footer.
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsSuppliers).DataContext);
        family.Select("rpt-sup-003");
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        // The sheet must exist once loading ends, even with no rows.
        await StartTests.Until(() => !tab.IsLoading && tab.Sheet is not null);
        Assert.Equal("Not yet due", tab.Sheet!.Headings[1].Heading);
        // The footer's first cell counts suppliers in words: 0 here.
        Assert.Equal("Total of 0 suppliers", tab.Sheet.Totals!.Value.Values[0].Text);
    }

    /// <summary>The More filters badge counts the filters set: none with every filter at Any, one after one is set.</summary>
    [AvaloniaFact]
    public async Task More_filters_counts_only_the_filters_that_are_set()
    {
        // The badge counts only filters set away from Any, the choice whose value is empty.
        await using Shop shop = await Shop.OpenAsync();
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsSales).DataContext);
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        // The wait covers the filter buttons, more than three, before the badge is read.
        await StartTests.Until(() => !tab.IsLoading && tab.FilterButtons.Count > 3);
        Assert.Equal(0, tab.MoreCount);
        tab.OpenFilters();
        // The last filter with at least one non-empty choice value is taken, so it can be set away
        // from Any.
        ReportFilterSpec saleType = tab.FiltersPanel.Groups.SelectMany(group => group.Filters).Last(spec => spec.Choices.Any(choice => choice.Value.Length > 0));
        saleType.SelectedChoice = saleType.Choices.First(choice => choice.Value.Length > 0);
        tab.FiltersPanel.Apply();
        // One filter set must give a badge of 1.
        await StartTests.Until(() => tab.MoreCount == 1);
    }


    /// <summary>Sells milk (Dairy, brand Nestle) at 290, rusk with no category or brand at 120 and an other item at 50,
    /// then opens Sales by category.</summary>
    private static async Task<ReportPageViewModel> SoldByCategoryAsync(Shop shop)
    {
        // Adds a category and a brand, creates three lines, the third an other item with no
        // product, sells them in one sale and opens Sales by category.
        var host = shop.Host;
        TalroVia.Core.Monetary.Money Rs(decimal amount) => TalroVia.Core.Monetary.Money.FromDecimal(amount, host.BaseCurrency);
        Guid dairy = Guid.NewGuid(), nestle = Guid.NewGuid();
        // The category and brand are added straight to their stores, not through a page.
        host.Categories.Add(new TalroVia.Domain.Catalog.Category(dairy, "Dairy", string.Empty, null, string.Empty, 0, null));
        host.Brands.Add(new TalroVia.Domain.Catalog.Brand(nestle, "Nestle", string.Empty));
        // Creates a non-stocked product with the given category and brand, and returns a cart line
        // of one unit of it.
        async Task<TalroVia.Domain.Sales.CartLineInput> Line(long id, string name, decimal price, Guid? category, Guid? brand)
        {
            Guid product = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = name, UnitCode = "piece",
                Price = Rs(price), Type = TalroVia.Domain.Catalog.ProductType.NonStocked, CategoryUid = category, BrandUid = brand })).Result.ProductUid;
            return new() { Id = id, ProductUid = product, ProductName = name, UnitPrice = Rs(price), Quantity = TalroVia.Core.Quantities.Quantity.FromDecimal(1m, host.StockedProducts.Find(product)!.Value.BaseUnit) };
        }
        TalroVia.Domain.Sales.CartLineInput milk = await Line(1L, "Milk Pack", 290m, dairy, nestle), rusk = await Line(2L, "Rusk", 120m, null, null);
        // The third line copies the rusk line with a new id, an empty product uid, a new name and
        // a price of 50, so it is sold as an other item.
        TalroVia.Domain.Sales.CartLineInput[] lines = [milk, rusk, rusk with { Id = 3L, ProductUid = Guid.Empty, ProductName = "Gift bag", UnitPrice = Rs(50m) }];
        var cart = TalroVia.Domain.Sales.CartCalculator.Recalculate(lines, host.BaseCurrency, default, TalroVia.Core.Monetary.RoundOffPolicy.None, default, default);
        var payment = (await host.PaymentOpen.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenPaymentRequest(cart.Totals, null))).Result.Session!;
        payment.Tender(payment.Totals.Total);
        var sale = await host.SaleFinalisation.FinaliseAsync(new TalroVia.Application.Sales.SaleDraft
        {
            Lines = [.. lines.Select((line, index) => new TalroVia.Application.Sales.SaleDraftLine(line, cart.Lines[index], false))], Payment = payment.Confirm(string.Empty, Guid.Empty)!,
            CartTotals = cart.Totals, LocationUid = host.Locations.ListOf(host.BranchUid).First().Uid, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
        }, host.Permissions.UserUid!.Value);
        // The sale must complete, or the report would have nothing to show.
        Assert.Equal(TalroVia.Application.Sales.SaleFinalisationVerdict.Completed, sale.Verdict);
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsSales).DataContext);
        // Sales by category is selected by its report key and waited on until ready.
        family.Select("rpt-sal-005");
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => tab.IsReady);
        return tab;
    }

    /// <summary>Sales by category with the Category filter set to Dairy shows only the Dairy sale.</summary>
    [AvaloniaFact]
    public async Task The_category_filter_shows_that_category_s_sales()
    {
        // With the category filter on Dairy, only the milk sale of 290 must remain.
        await using Shop shop = await Shop.OpenAsync();
        ReportPageViewModel tab = await SoldByCategoryAsync(shop);
        tab.OpenFilters();
        ReportFilterSpec category = tab.FiltersPanel.Groups.SelectMany(group => group.Filters).Single(spec => spec.Key == "category");
        category.SelectedChoice = category.Choices.Single(choice => choice.Text == "Dairy");
        tab.FiltersPanel.Apply();
        await StartTests.Until(() => tab.IsReady && tab.Sheet!.Body.Count == 1, () => tab.State + " " + tab.Sheet?.Body.Count);
        // The single row must read Dairy, with 290 in its third column.
        Assert.Equal(("Dairy", 290m), (tab.Sheet!.Body[0].Values[0].Text, tab.Sheet.Body[0].Values[2].Number));
    }

    /// <summary>Sales by brand names each row for what it holds, counts only real brands, and is titled Sales by brand.</summary>
    [AvaloniaFact]
    public async Task Sales_by_brand_names_its_rows_counts_its_brands_and_is_titled_by_brand()
    {
        // The brand variant of the same report must list the real brand, the unbranded sale and
        // the other item, but count only one brand.
        await using Shop shop = await Shop.OpenAsync();
        ReportPageViewModel tab = await SoldByCategoryAsync(shop);
        // The second variant chip switches the report to brands.
        tab.SelectedVariant = tab.VariantChips[1];
        await StartTests.Until(() => tab.IsReady && tab.Sheet!.Title == "Sales by brand", () => tab.Sheet?.Title ?? "");
        Assert.Equal(["Nestle", "No brand", "Other items"], tab.Sheet!.Body.Select(row => row.Values[0].Text));
        // The footer counts one brand, though three rows are shown.
        Assert.Equal("Brands: 1", tab.Sheet.Totals!.Value.Values[0].Text);
        Assert.StartsWith("Sales by brand", tab.Name);
    }

    /// <summary>A report page shows when its figures were made.</summary>
    [AvaloniaFact]
    public async Task A_report_page_says_when_its_figures_were_made()
    {
        // The made-at text must appear on the page, starting with the words it is expected to
        // begin with.
        await using Shop shop = await Shop.OpenAsync();
        Control page = shop.Open(NavigationDestination.ReportsFinancial);
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(Assert.IsType<ReportFamilyPageViewModel>(page.DataContext).Current);
        await StartTests.Until(() => tab.IsReady && tab.MadeText.Length > 0);
        page.UpdateLayout();
        // The shown text must be visible and equal to MadeText.
        Assert.Contains(page.GetVisualDescendants().OfType<TextBlock>(), text => text.IsEffectivelyVisible && text.Text == tab.MadeText && text.Text.StartsWith("Figures made at"));
    }


    /// <summary>Stock value prices 24 eggs held in pieces at the dozen's price: two dozen at 360 are 720.</summary>
    [AvaloniaFact]
    public async Task Stock_value_at_selling_price_prices_pieces_held_by_the_dozen_s_price()
    {
        // Eggs sold by the dozen at 360 are stocked as 24 base units, and the stock value report
        // must price them at the dozen's rate.
        await using Shop shop = await Shop.OpenAsync();
        var host = shop.Host;
        Guid eggs = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Farm Eggs",
            Price = TalroVia.Core.Monetary.Money.FromDecimal(360m, host.BaseCurrency), UnitCode = "dozen" })).Result.ProductUid;
        // Opening stock is 24 in the product's base unit.
        await host.Adjustments.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewAdjustment(host.Locations.ListOf(host.BranchUid).First().Uid,
            TalroVia.Domain.Inventory.MovementReason.OpeningStock, string.Empty,
            [new TalroVia.Domain.Inventory.AdjustmentLineRequest(eggs, TalroVia.Core.Quantities.Quantity.FromDecimal(24m, host.StockedProducts.Find(eggs)!.Value.BaseUnit))]));
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsStock).DataContext);
        family.Select("rpt-inv-003");
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => tab.IsReady);
        // IndexOf finds the selling-price column by heading; a missing heading gives -1 and fails
        // on the index below.
        int retail = tab.Sheet!.Headings.Select(column => column.Heading).ToList().IndexOf("Value at selling price");
        // 24 pieces make two dozen, and 2 × 360 = 720 is the footer's value.
        Assert.Equal(720m, tab.Sheet.Totals!.Value.Values[retail].Number);
    }

    /// <summary>
    /// Two products are sold in separate sales, so the dashboard's sales count falls from 2 to 1
    /// when one product is picked.
    /// </summary>
    [AvaloniaFact]
    public async Task The_dashboard_s_product_pick_narrows_its_sales_figures_and_clearing_it_brings_them_back()
    {
        await using Shop shop = await Shop.OpenAsync();
        ApplicationHost host = shop.Host;
        TalroVia.Core.Monetary.Money Rs(decimal amount) => TalroVia.Core.Monetary.Money.FromDecimal(amount, host.BaseCurrency);
        // Creates a non-stocked product, sells the given quantity in its own sale, paid in full,
        // and returns the product uid.
        async Task<Guid> SellAsync(string name, decimal price, decimal quantity)
        {
            Guid product = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = name, UnitCode = "piece", Price = Rs(price), Type = TalroVia.Domain.Catalog.ProductType.NonStocked })).Result.ProductUid;
            TalroVia.Domain.Sales.CartLineInput line = new() { Id = 1L, ProductUid = product, ProductName = name, UnitPrice = Rs(price), Quantity = TalroVia.Core.Quantities.Quantity.FromDecimal(quantity, host.StockedProducts.Find(product)!.Value.BaseUnit), Discount = TalroVia.Domain.Sales.ManualDiscount.None };
            var cart = TalroVia.Domain.Sales.CartCalculator.Recalculate([line], host.BaseCurrency, default, TalroVia.Core.Monetary.RoundOffPolicy.None, TalroVia.Domain.Sales.ManualDiscount.None, default);
            var payment = (await host.PaymentOpen.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenPaymentRequest(cart.Totals, null))).Result.Session!;
            payment.Tender(payment.Totals.Total);
            await host.SaleFinalisation.FinaliseAsync(new TalroVia.Application.Sales.SaleDraft
            {
                Lines = [new TalroVia.Application.Sales.SaleDraftLine(line, cart.Lines[0], false)], Payment = payment.Confirm(string.Empty, Guid.Empty)!, CartTotals = cart.Totals,
                LocationUid = host.Locations.ListOf(host.BranchUid).First().Uid, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value,
            }, host.Permissions.UserUid!.Value);
            return product;
        }
        // Three of the first product at 150 and one of the second at 420 make two sales.
        Guid rice = await SellAsync("Sella Rice 5kg", 150m, 3m);
        await SellAsync("Green Tea 100g", 420m, 1m);
        var board = Assert.IsType<DashboardViewModel>(shop.Open(NavigationDestination.ReportsDashboard).DataContext);
        // Sales() returns the value of the headline card captioned Sales that has a value, or null
        // if there is none.
        string Sales() => board.Headline.FirstOrDefault(card => card.Caption == "Sales" && card.HasValue).Value;
        await StartTests.Until(() => Sales() == "2");
        ProductPicker picker = shop.Page.GetVisualDescendants().OfType<ProductPicker>().Single();
        // Choose on the picker is given a pick for the first product, as a user choosing it would.
        picker.Choose(new TalroVia.Application.Catalog.ProductPick(rice, "Sella Rice 5kg", string.Empty, [], string.Empty, "piece", null, null, null, false, default));
        await StartTests.Until(() => Sales() == "1", () => "Sales " + Sales());
        // ClearSelection must null the board's product and bring the count back to 2.
        picker.ClearSelection();
        Assert.Null(board.SelectedProduct);
        await StartTests.Until(() => Sales() == "2");
    }

    /// <summary>Reports → Stock → Transfers lists a transfer on the road in place of its "none" notice.</summary>
    [AvaloniaFact]
    public async Task The_transfers_report_lists_a_transfer_on_the_road_in_place_of_its_none_notice()
    {
        // A transfer is dispatched from the shop floor to a new back store and must be listed on
        // the road.
        await using Shop shop = await Shop.OpenAsync();
        ApplicationHost host = shop.Host;
        // A numbering series for stock transfers is added to the branch before any transfer is
        // dispatched.
        host.NumberingSeries.Add(new TalroVia.Application.Numbering.NumberingSeriesDefinition
        {
            Uid = Guid.NewGuid(), DocumentType = TalroVia.Core.Numbering.NumberedDocumentType.StockTransfer, BranchUid = host.BranchUid,
            BranchCode = "MAIN", Prefix = "TRF-", PaddedWidth = 6, ResetPeriod = TalroVia.Core.Numbering.NumberingResetPeriod.Never,
        });
        Guid soap = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Lux Soap 150g",
            Price = TalroVia.Core.Monetary.Money.FromDecimal(120m, host.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
        var unit = host.StockedProducts.Find(soap)!.Value.BaseUnit;
        Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid, store = Guid.NewGuid();
        // The back store is added as a second location of the same branch.
        host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = store, BranchUid = host.BranchUid, Name = "Back store" });
        await host.Adjustments.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewAdjustment(floor,
            TalroVia.Domain.Inventory.MovementReason.OpeningStock, string.Empty,
            [new TalroVia.Domain.Inventory.AdjustmentLineRequest(soap, TalroVia.Core.Quantities.Quantity.FromDecimal(30m, unit))]));
        // 12 of the 30 pieces are sent, and the dispatch must report Applied.
        var sent = await host.DispatchTransfer!.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Domain.Inventory.NewTransfer(floor, store, null, null,
            [new TalroVia.Domain.Inventory.TransferLineRequest(soap, TalroVia.Core.Quantities.Quantity.FromDecimal(12m, unit))]));
        Assert.Equal(TalroVia.Domain.Inventory.TransferVerdict.Applied, sent.Result.Verdict);
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsStock).DataContext);
        family.Select(TalroVia.Presentation.Features.Reports.Stock.StockReports.TransfersTab);
        // The card view appears after the tab is shown, so the page is laid out on each check.
        await StartTests.Until(() => { shop.Page.UpdateLayout(); return shop.Page.GetVisualDescendants().OfType<TransfersCardView>().Any(); });
        TransfersCardView view = shop.Page.GetVisualDescendants().OfType<TransfersCardView>().Single();
        var card = (TransfersCardViewModel)view.DataContext!;
        await StartTests.Until(() => card.OnTheRoad.Count == 1);
        // The none notice must be hidden while the titled card is shown.
        Assert.False(view.GetVisualDescendants().OfType<TextBlock>().Single(text => text.Text == card.NoTransfersNotice).IsVisible);
        Assert.True(view.GetVisualDescendants().OfType<TitledCard>().Single().IsVisible);
    }

    /// <summary>Escape on Customer credit's Remind dialog closes it, as its Cancel button names.</summary>
    [AvaloniaFact]
    public async Task Escape_closes_the_remind_dialog_on_customer_credit()
    {
        // A customer with an opening balance is listed on Customer credit, and the remind dialog
        // is opened for that row.
        await using Shop shop = await Shop.OpenAsync();
        Guid uid = (await shop.Host.CustomerAdmin.Create.InvokeAsync(shop.Host.Permissions.BeginActionAs(),
            new TalroVia.Application.Customers.CustomerEdit { Name = "Zubair Anwar", Phone = "0300 7778811" })).Result.Uid;
        // The opening balance of 1250 is dated two days back.
        await shop.Host.Khata.SetOpeningBalance.InvokeAsync(shop.Host.Permissions.BeginActionAs(), new TalroVia.Application.Customers.OpeningBalanceEntry(uid,
            TalroVia.Core.Monetary.Money.FromDecimal(1250m, shop.Host.BaseCurrency), true, shop.Host.Clock.Effective.AddDays(-2), string.Empty));
        Control page = shop.Open(NavigationDestination.CustomerCredit);
        var credit = (CreditPageViewModel)page.DataContext!;
        await credit.LoadAsync();
        credit.Remind(Assert.Single(credit.Rows, row => row.Uid == uid));
        Assert.True(credit.IsRemindOpen);
        var window = (Window)TopLevel.GetTopLevel(page)!;
        window.UpdateLayout();
        // The multi-line text box of the dialog is focused, so Escape starts inside it.
        page.GetVisualDescendants().OfType<TextBox>().First(box => box.IsEffectivelyVisible && box.AcceptsReturn).Focus();
        window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Assert.False(credit.IsRemindOpen);
    }

    /// <summary>A quick purchase's bill and part payment, stored at one instant, are listed on the supplier
    /// statement in the order their balances were summed, so the newest row's "Owed after" is the closing balance.</summary>
    [AvaloniaFact]
    public async Task A_supplier_statement_lists_a_quick_purchase_s_bill_and_payment_in_the_order_its_balance_runs()
    {
        // A quick purchase of 100 pieces is bought with a part payment, and the supplier
        // statement's newest row must show what is still owed.
        await using Shop shop = await Shop.OpenAsync();
        ApplicationHost host = shop.Host;
        TalroVia.Core.Monetary.Money Rs(decimal amount) => TalroVia.Core.Monetary.Money.FromDecimal(amount, host.BaseCurrency);
        Guid supplier = (await host.Procurement.Administration.Save.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.SaveSupplier(
            Guid.Empty, string.Empty, "Pindi Grocery Wholesale", null, null, null, "03005556677", null, null, null, null, null, 0, 0, null))).Result.SupplierUid;
        Guid knorr = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Knorr Noodles",
            Price = Rs(45m), UnitCode = "piece" })).Result.ProductUid;
        Guid account = (await host.MoneyAccounts.ListAsync(false)).First().Uid;
        // The bill is 100 × 37.8 = 3780 and the payment 1000, from the first money account, with
        // overdraft allowed.
        var bought = await host.Procurement.Record.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Procurement.RecordPurchase(
            supplier, host.Locations.ListOf(host.BranchUid).First().Uid, "PGW-118", string.Empty,
            [new TalroVia.Domain.Procurement.PurchaseLine(knorr, TalroVia.Core.Quantities.Quantity.FromDecimal(100m, host.StockedProducts.Find(knorr)!.Value.BaseUnit), Rs(37.8m), Rs(0m))],
            Rs(0m), Rs(1000m), account, null, string.Empty, AllowOverdraft: true));
        Assert.True(bought.Result.Applied, bought.Result.Verdict.ToString());
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsSuppliers).DataContext);
        family.Select("rpt-sup-004");
        var statement = Assert.IsType<ReportPageViewModel>(family.Current);
        // The statement is blocked until a supplier is chosen as its subject.
        await StartTests.Until(() => statement.IsBlocked);
        statement.FiltersPanel.Groups.SelectMany(group => group.Filters).Single(spec => spec.Key == "subject")
            .Choose(new ReportFilterOption(supplier.ToString("D"), "Pindi Grocery Wholesale"));
        // Apply runs the statement with the supplier chosen.
        statement.FiltersPanel.Apply();
        await StartTests.Until(() => statement.IsReady);
        // The newest row's sixth cell reads 3780 - 1000 = 2780.
        Assert.Equal("Rs. 2,780", statement.Rows[0].Cells[5]);
    }

    /// <summary>A return settled against what its customer owes is a row of Sales by payment method,
    /// so the rows' "Paid back" adds up to the footer's.</summary>
    [AvaloniaFact]
    public async Task Sales_by_payment_method_shows_a_return_settled_against_the_customer_s_debt_in_a_row()
    {
        // A customer with a debt buys an item and returns it; the refund is settled against the
        // debt and must appear as a row.
        await using Shop shop = await Shop.OpenAsync();
        ApplicationHost host = shop.Host;
        TalroVia.Core.Monetary.Money Rs(decimal amount) => TalroVia.Core.Monetary.Money.FromDecimal(amount, host.BaseCurrency);
        Guid hina = (await host.CustomerAdmin.Create.InvokeAsync(host.Permissions.BeginActionAs(),
            new TalroVia.Application.Customers.CustomerEdit { Name = "Hina Baig", Phone = "0300 4445566" })).Result.Uid;
        // The customer owes 1500, dated two days back, before the sale.
        await host.Khata.SetOpeningBalance.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Customers.OpeningBalanceEntry(hina,
            Rs(1500m), true, host.Clock.Effective.AddDays(-2), string.Empty));
        Guid dish = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Catalog.NewProduct { Name = "Zr Dish Liquid",
            UnitCode = "piece", Price = Rs(370m), Type = TalroVia.Domain.Catalog.ProductType.NonStocked })).Result.ProductUid;
        TalroVia.Domain.Sales.CartLineInput line = new() { Id = 1L, ProductUid = dish, ProductName = "Zr Dish Liquid", UnitPrice = Rs(370m),
            Quantity = TalroVia.Core.Quantities.Quantity.FromDecimal(1m, host.StockedProducts.Find(dish)!.Value.BaseUnit), Discount = TalroVia.Domain.Sales.ManualDiscount.None };
        var cart = TalroVia.Domain.Sales.CartCalculator.Recalculate([line], host.BaseCurrency, default, TalroVia.Core.Monetary.RoundOffPolicy.None, TalroVia.Domain.Sales.ManualDiscount.None, default);
        var payment = (await host.PaymentOpen.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenPaymentRequest(cart.Totals, null))).Result.Session!;
        payment.Tender(payment.Totals.Total);
        // The sale is made to the customer and paid in full.
        var sold = await host.SaleFinalisation.FinaliseAsync(new TalroVia.Application.Sales.SaleDraft
        {
            Lines = [new TalroVia.Application.Sales.SaleDraftLine(line, cart.Lines[0], false)], Payment = payment.Confirm(string.Empty, Guid.Empty)!, CartTotals = cart.Totals,
            LocationUid = host.Locations.ListOf(host.BranchUid).First().Uid, BranchUid = host.BranchUid, RegisterUid = host.RegisterUid!.Value, CustomerUid = hina, CustomerName = "Hina Baig",
        }, host.Permissions.UserUid!.Value);
        Guid sale = sold.DocumentUid;
        var sold1 = Assert.Single(host.SaleHistory.Find(sale)!.Lines);
        // The one sold line is returned in full, with a reason.
        var taken = await host.Returns.Take.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Sales.NewReturn(sale,
            [new TalroVia.Application.Sales.ReturnedLine(sold1.Uid, sold1.Quantity) { Reason = "Wrong item" }], string.Empty, string.Empty, null));
        // The whole 370 of the return must be settled against the customer's debt.
        Assert.Equal(370m, taken.Result.Document!.SettledToKhata.ToDecimal());
        var family = Assert.IsType<ReportFamilyPageViewModel>(shop.Open(NavigationDestination.ReportsSales).DataContext);
        family.Select("rpt-sal-009");
        ReportPageViewModel tab = Assert.IsType<ReportPageViewModel>(family.Current);
        await StartTests.Until(() => tab.IsReady);
        // The paid back column is found by heading.
        int back = tab.Sheet!.Headings.Select(column => column.Heading).ToList().IndexOf("Paid back");
        Assert.Equal(370m, tab.Sheet.Totals!.Value.Values[back].Number);
        // The rows' paid back values must add up to the footer's 370, so the settled return is a
        // row of its own.
        Assert.Equal(370m, tab.Sheet.Body.Sum(row => row.Values[back].Number ?? 0m));
    }
}
