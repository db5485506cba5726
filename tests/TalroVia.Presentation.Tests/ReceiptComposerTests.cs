/*
 * Headless Avalonia tests that start a full application host on a throwaway data folder, seed a
 * shop, and then drive screens, view models or composers to check what receipts, invoices,
 * exported PDFs, barcode labels and product forms show. Each test gets its folder, launch handle
 * and host from StartTests.LaunchAsync and tears them down in that reverse order, host then launch
 * then folder, most of them after running the UI dispatcher's queued jobs. The payment helper
 * leaves a sale at its payment step and returns a close action that does the teardown, while
 * OnProductForm, OnLabels and OnBulkEdit open one page and hand its parts to a test's walk
 * delegate. Waits on asynchronous screen work go through StartTests.Until rather than fixed
 * delays.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TalroVia.Adapters.Hardware.Layout;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Printing;
using TalroVia.Application.Settings;
using TalroVia.Core.Documents;
using TalroVia.Core.Monetary;
using TalroVia.Core.Numbering;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Features.ReceiptSettings;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.Tests;

/// <summary>The receipt design's styles and switches reach the receipt the composer builds: the page's preview and a sale's receipt.</summary>
public sealed class ReceiptComposerTests
{
    /// <summary>
    /// Drives the receipt design page's view model directly, switching style and options and
    /// reading its Paper lines after each change; the window is needed only for the label, the
    /// layout and the compare checks.
    /// </summary>
    [AvaloniaFact]
    public async Task Each_style_and_switch_of_the_receipt_design_changes_its_preview()
    {
        // LaunchAsync gives a fresh data folder plus two disposables; the finally block deletes
        // the folder only after both of them are disposed.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // OpenShell returns the list of views the shell has shown, the shell itself and the
            // headless window; shown[^1] is always the most recent view.
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.SetupReceiptDesign);
            // After navigation the last shown view is the receipt design page, and its DataContext
            // must be the design view model or the test stops here.
            var page = Assert.IsType<ReceiptDesignPageViewModel>(shown[^1].DataContext);
            // LoadAsync fills the styles, widths, code choices and paper lines before any of them
            // is read.
            await page.LoadAsync();
            // The label over the paper width choice reads its text: the page binds Words[Width], filled from SetupReceiptStringKeys.All.
            window.Content = shown[^1];
            // Putting the page in the window and forcing layout builds its visual tree, which the
            // search for the width box below needs.
            window.UpdateLayout();
            // The width ComboBox is told apart by its ItemsSource being the very Widths
            // collection, not by its name or position.
            ComboBox widths = shown[^1].GetVisualDescendants().OfType<ComboBox>().Single(box => box.ItemsSource == page.Widths);
            // The label is taken as the sibling just before the box in their shared panel, so the
            // box and its label must stay in one panel, label first.
            var above = ((Panel)widths.GetVisualParent()!).Children;
            Assert.Equal("Paper width", Assert.IsType<TextBlock>(above[above.IndexOf(widths) - 1]).Text);
            // Paper rebuilds the trimmed line list on each call, so every assertion reads the
            // preview as it stands after the latest property change rather than an earlier copy.
            List<string> Paper() => [.. page.Paper.Select(line => line.Text.Trim())];
            // Styles offers choices carrying integer values, so a style is picked by matching its
            // enum's int; Single fails if a style has no choice or more than one.
            void Style(ReceiptStyle style) => page.SelectedStyle = page.Styles.Single(choice => choice.Value == (int)style);
            // The sample's one MRP line saves, and nothing else on it does: "You saved" is that saving, counted once.
            string saving = Paper().Single(line => line.Contains("you save")).Split(' ')[^1];
            Assert.EndsWith(" " + saving, Paper().Single(line => line.StartsWith("You saved")));

            // Boxed draws its frame with box-drawing characters, so a line opening with the
            // top-left corner shows the style took effect.
            Style(ReceiptStyle.Boxed);
            Assert.Contains(Paper(), line => line.StartsWith('┌'));
            Style(ReceiptStyle.TaxColumn);
            // The tax column style adds a header row naming both Item and Tax.
            Assert.Contains(Paper(), line => line.StartsWith("Item") && line.Contains("Tax"));
            // The sample's taxed lines carry their rate, and the note counts the line's characters, not the paper's mm.
            Assert.Contains(Paper(), line => line.StartsWith("Fresh milk") && line.Contains("18%"));
            // The note is compared word for word, so a change in this style's column budget or in
            // the selected width changes the expected 18 or 48.
            Assert.Equal("Item names get 18 of the 48 characters on a line.", page.ItemsNote);
            Style(ReceiptStyle.Compact);
            // Compact joins the shop's address and phone on one line with a middle dot, and heads
            // the subtotal with the item count; the sample receipt has 3 items.
            Assert.Contains("12 Mall Road, Lahore · Phone: +923001234567", Paper());
            Assert.Contains(Paper(), line => line.StartsWith("Subtotal (3 items)"));

            // Back on Standard with barcodes switched on, each item's code shows as its own line
            // of 13 characters, and the tax summary line names its rate.
            Style(ReceiptStyle.Standard);
            page.ShowBarcode = true;
            Assert.Contains(Paper(), line => line.Length == 13 && line.StartsWith("89"));
            Assert.Contains(Paper(), line => line.StartsWith("Tax 18%"));
            // Boxed keeps each item's barcode inside its row, with no empty band of two rules.
            Style(ReceiptStyle.Boxed);
            // Rule holds for a non-empty line made only of box-drawing rule characters, such as a
            // separator between boxed rows.
            static bool Rule(string line) => line.Length > 0 && line.All("─┌┐└┘├┤┬┴┼".Contains);
            // In Boxed the code sits between the row's side bars; trimming bars and spaces must
            // leave exactly the 13-character code.
            Assert.Contains(Paper(), line => line.StartsWith('│') && line.Trim('│', ' ') is { Length: 13 } code && code.StartsWith("89"));
            // Zip pairs each line with the one after it; two rules in a row would be the empty
            // band the comment above rules out.
            Assert.DoesNotContain(Paper().Zip(Paper().Skip(1)), pair => Rule(pair.First) && Rule(pair.Second));
            Style(ReceiptStyle.Standard);
            // A barcode of the number beside the number, before the date; unticked, the number is printed once only.
            page.SelectedCodeKind = page.CodeKinds.Single(choice => choice.Value == (int)ReceiptCodeKind.Barcode);
            page.SelectedCodePlace = page.CodePlaces.Single(choice => choice.Value == (int)ReceiptCodePlace.WithNumber);
            // The receipt number is the last word of the Receipt no. line.
            string number = Paper().Single(line => line.StartsWith("Receipt no.")).Split(' ')[^1];
            // IndexOf matches whole lines, so it finds only the standalone number and not the
            // Receipt no. line; it must come after the first line and before the Date line, and
            // the pattern binds that index to code for the second comparison.
            Assert.True(Paper().IndexOf(number) is > 0 and var code && code < Paper().FindIndex(line => line.StartsWith("Date")));
            page.CodeRow.IsTicked = false;
            // Unticked, the standalone line is gone; the number still appears inside the Receipt
            // no. line, which this exact-line check does not match.
            Assert.DoesNotContain(number, Paper());
            // Compare shows all five papers within a 1280-wide window.
            (window.Width, window.Height) = (1280, 800);
            page.ToggleCompare();
            // Compare adds a new items list, so layout has to run again before its containers are
            // realized.
            window.UpdateLayout();
            // The compare list is found by its ItemsSource being the page's ComparePapers
            // collection.
            ItemsControl papers = shown[^1].GetVisualDescendants().OfType<ItemsControl>().Single(list => list.ItemsSource == page.ComparePapers);
            // Five realized containers means one paper per style, with none left unrealized.
            Assert.Equal(5, papers.GetRealizedContainers().Count());
            // Each paper's top-right corner is mapped into window coordinates; its X must not pass
            // 1280, so no paper runs off the window's right edge.
            Assert.All(papers.GetRealizedContainers(), paper => Assert.True(Avalonia.VisualExtensions.TranslatePoint(paper, new(paper.Bounds.Width, 0), window)!.Value.X <= 1280));
            window.Close();
        }
        finally
        {
            // Running the queued UI jobs first lets work posted by the closed window finish before
            // the host it may use is disposed.
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            // The data folder goes last, once the host and launch handle no longer hold its files.
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Builds a finalised sale by hand and composes its receipt through the host's sale receipt
    /// service, with the discount column and batch display switched on, then lays it out at 80 mm.
    /// </summary>
    [AvaloniaFact]
    public async Task A_sale_receipt_prints_its_line_discount_column_and_its_batch_expiry()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            // The product is batch- and expiry-tracked so that a batch record with an expiry can
            // belong to it.
            var created = await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct
            {
                Name = "Sunflower oil", Price = Money.FromDecimal(650m, host.BaseCurrency), UnitCode = "piece", Barcode = "8961012345683",
                BatchTracked = true, ExpiryTracked = true,
            });
            Guid batch = Guid.NewGuid();
            ((IBatchWriter)host.BatchRecords).Add(new Batch(batch, created.Result.ProductUid, "SO-2611", null, new DateOnly(2027, 6, 30), null, null, null, null, BatchState.Active));
            // Both receipt settings are switched on for the whole business, with the consequence
            // already accepted so the change goes through.
            foreach (var setting in new[] { SettingsCatalog.ReceiptDesignDiscountColumn.Id, SettingsCatalog.ReceiptShowsBatch.Id })
                await host.SettingsAdministration.Receipt.InvokeAsync(host.Permissions.BeginActionAs(), new SettingChange(
                    setting, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(true), ConsequenceAccepted: true));

            Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            var piece = Unit.CreateBase("piece", 0);
            // 1330 is the sum of the two line totals, 680 for 2 × 340 of dal and 650 for one oil.
            // The dal line carries its own 45 discount for the discount column, and the oil line
            // names its batch and product so the batch text can be printed.
            var sale = new FinalisedDocumentReceipt(Guid.NewGuid(), NumberedDocumentType.Sale, "INV-000042", new DateOnly(2026, 12, 15),
                DocumentTotals.Compute(Rs(1330m), Rs(0m)),
                [
                    new("Chana dal", null, Quantity.FromDecimal(2m, piece), Rs(340m), Rs(680m), "", "", "", "", OwnDiscount: Rs(45m)),
                    new("Sunflower oil", null, Quantity.FromDecimal(1m, piece), Rs(650m), Rs(650m), "SO-2611", "", "", "", StockBatchUid: batch,
                        ProductUid: created.Result.ProductUid),
                ],
                []);
            // IsType both checks and casts: Compose is called on the spooling implementation, so
            // the host must be wired with it.
            ReceiptDocument receipt = Assert.IsType<SpoolingSaleReceipts>(host.SaleReceipts).Compose(sale);
            // ReceiptLayout turns the document into printed lines for an 80 mm profile; trimming
            // drops the padding so the StartsWith checks line up.
            List<string> paper = [.. ReceiptLayout.Compose(receipt, PrinterProfile.ForWidth(PaperWidth.Mm80)).Select(line => line.Text.Trim())];
            Assert.Contains(paper, line => line.StartsWith("Item") && line.Contains("Discount"));
            // The dal row must show its 45 in the discount column, apart from its 680 line total.
            Assert.Contains(paper, line => line.StartsWith("Chana dal") && line.Contains("45.00"));
            // Joining the lines with spaces lets the check pass even if the batch text is split
            // over two printed lines.
            Assert.Contains("Batch SO-2611 · expires 30 Jun 2027", string.Join(" ", paper));
        }
        finally
        {
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Checks that a promotion held both on each line's own discount and on the sale's promotion
    /// total is counted once in You saved.
    /// </summary>
    [AvaloniaFact]
    public async Task You_saved_on_a_sale_receipt_counts_each_promotion_once()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            var piece = Unit.CreateBase("piece", 0);
            // Each line's own discount, as the sale's receipt gets it, already holds its promotion.
            var sale = new FinalisedDocumentReceipt(Guid.NewGuid(), NumberedDocumentType.Sale, "INV-000077", new DateOnly(2026, 12, 16),
                DocumentTotals.Compute(Rs(516m), Rs(0m)),
                [
                    new("Mango Lassi 250ml", null, Quantity.FromDecimal(2m, piece), Rs(180m), Rs(306m), "", "", "", "",
                        PromotionName: "Lassi Week", PromotionDiscount: Rs(-54m), OwnDiscount: Rs(54m)),
                    new("Mint Chutney 200g", null, Quantity.FromDecimal(1m, piece), Rs(240m), Rs(210m), "", "", "", "",
                        PromotionName: "Chutney Rs 30 off", PromotionDiscount: Rs(-30m), OwnDiscount: Rs(30m)),
                ],
                [])
            { PromotionDiscount = Rs(-84m) };
            ReceiptDocument receipt = Assert.IsType<SpoolingSaleReceipts>(host.SaleReceipts).Compose(sale);
            List<string> paper = [.. ReceiptLayout.Compose(receipt, PrinterProfile.ForWidth(PaperWidth.Mm80)).Select(line => line.Text.Trim())];
            // 84.00 is 54 plus 30; adding the line discounts and the sale's promotion together
            // would give 168.00.
            Assert.EndsWith(" 84.00", paper.Single(line => line.StartsWith("You saved")));
        }
        finally
        {
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>The counter with a 120 rupee box of masala on the sale to Rukhsana Stores, its payment open.</summary>
    private static async Task<(TalroVia.Composition.ApplicationHost Host, TalroVia.Presentation.ViewModels.SalesViewModel Screen, Action Close)> PayingRukhsanaAsync(bool credit)
    {
        // On success nothing is disposed here: the window, host, launch handle and folder pass to
        // the returned close action, which each caller runs in its finally block.
        var (folder, launch, host) = await StartTests.LaunchAsync();
        host.Prepare();
        await StartTests.SeedShopAsync(host);
        // A non-stocked product can be sold without putting stock on hand first.
        await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Shan Biryani Masala 50g",
            Price = Money.FromDecimal(120m, host.BaseCurrency), UnitCode = "piece", Barcode = "2965309865157", Type = TalroVia.Domain.Catalog.ProductType.NonStocked });
        // The credit method is enabled only when the caller asks, by saving a copy of it with
        // IsEnabled set; otherwise the seeded payment methods stay as they are.
        if (credit)
            await host.ConfigurePaymentMethod.InvokeAsync(host.Permissions.BeginActionAs(), host.PaymentMethods.List()
                .Single(method => method.BehaviourClass == TalroVia.Domain.Payments.PaymentBehaviourClass.Credit) with { IsEnabled = true });
        var (shown, shell, window) = StartTests.OpenShell(host);
        shell.NavigateTo(NavigationDestination.Customers);
        shell.NavigateTo(NavigationDestination.Sales);
        var view = Assert.IsType<TalroVia.Presentation.Sales.SalesView>(shown[^1]);
        window.Content = view;
        window.UpdateLayout();
        // The view is told it is showing before any typing starts.
        view.OnPageShown(true);
        var screen = Assert.IsType<TalroVia.Presentation.ViewModels.SalesViewModel>(view.DataContext);
        // Focus goes to the PART_Box text box inside the product search field, so the typed
        // barcode and the Enter key land there.
        view.GetVisualDescendants().OfType<TalroVia.Presentation.Views.ProductSearchField>().Single().GetVisualDescendants().OfType<TextBox>().Single(each => each.Name == "PART_Box").Focus();
        Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(window, "2965309865157");
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
        // Entering the barcode adds one sale line; Until waits for the screen's lookup to finish.
        await StartTests.Until(() => screen.Lines.Count == 1);
        screen.RequestCommand(TalroVia.Application.Sales.SalesCommand.SelectCustomer);
        await StartTests.Until(() => screen.IsCustomerPickerOpen);
        screen.CustomerQuickAddName = "Rukhsana Stores";
        // The customer is created from the picker's quick-add name, and the wait below holds until
        // it is the sale's customer.
        await screen.CreateCustomerFromSearchAsync();
        await StartTests.Until(() => screen.CustomerName == "Rukhsana Stores");
        screen.RequestCommand(TalroVia.Application.Sales.SalesCommand.OpenPayment);
        // The screen comes back with its Payment open, the point every caller starts from.
        await StartTests.Until(() => screen.Payment is not null);
        return (host, screen, () =>
        {
            window.Close();
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        });
    }

    [AvaloniaFact]
    public async Task A_credit_sales_reprint_shows_what_is_outstanding_and_no_amount_paid()
    {
        var (host, screen, close) = await PayingRukhsanaAsync(credit: true);
        try
        {
            // Choosing Credit settles the whole 120 on account with nothing tendered.
            var payment = screen.Payment!;
            payment.SelectMethod(payment.Methods.Single(each => each.Name == "Credit").Uid);
            Guid sale = Guid.Empty;
            // Settled hands back the finalised document; its Guid is the sale that the reprint
            // below reads.
            payment.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
            payment.ApplyEntered();
            await payment.ConfirmAsync(TestContext.Current.CancellationToken);
            // The wait ends once Settled has fired; the payment's refusal text is passed as the
            // second argument, the state to report if confirming was refused.
            await StartTests.Until(() => sale != Guid.Empty, () => payment.Refusal);
            FinalisedDocumentReceipt reprint = host.SaleHistory.Receipt(sale);
            // A credit sale has nothing tendered, so AmountTendered is null, and Outstanding is
            // the full 120.
            Assert.Equal((null, (Money?)Money.FromDecimal(120m, host.BaseCurrency)), (reprint.AmountTendered, reprint.Outstanding));
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_cash_sale_taken_with_the_till_closed_and_voided_in_an_open_session_pays_its_cash_out_of_that_session()
    {
        var (host, screen, close) = await PayingRukhsanaAsync(credit: false);
        try
        {
            var payment = screen.Payment!;
            Guid sale = Guid.Empty;
            payment.Settled += (_, settled) => sale = settled.Outcome.Completion!.Value.Finalisation.DocumentUid;
            // No method is chosen here, so the entered amount goes to the screen's preselected
            // method.
            payment.ApplyEntered();
            await payment.ConfirmAsync(TestContext.Current.CancellationToken);
            await StartTests.Until(() => sale != Guid.Empty, () => payment.Refusal);
            Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            // The session is opened only after the sale, with a 1500 float, so the sale's takings
            // belong to no session.
            await host.Sessions.Open.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Payments.OpenRegisterSession(
                host.RegisterUid!.Value, Rs(1500m), string.Empty, string.Empty), TestContext.Current.CancellationToken);
            // The void happens while that session is open.
            await host.Returns.Void.InvokeAsync(host.Permissions.BeginActionAs(), new TalroVia.Application.Sales.SaleVoid(sale, "Wanted 3 boxes only", null), TestContext.Current.CancellationToken);
            Guid session = host.RegisterSessions.OpenFor(host.RegisterUid!.Value).Uid;
            var report = (await host.Sessions.Report.InvokeAsync(host.Permissions.BeginActionAs(), session, TestContext.Current.CancellationToken)).Result;
            // 1380 is the 1500 float less the 120 paid back out of this session; the sale's own
            // takings were never counted in it.
            Assert.Equal(Rs(1380m), report.Totals.ExpectedCash);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task The_payment_screen_says_why_it_cannot_confirm_and_a_bank_transfer_offers_its_reference_boxes()
    {
        var (_, screen, close) = await PayingRukhsanaAsync(credit: false);
        try
        {
            var payment = screen.Payment!;
            // Only 50 of the 120 is applied, leaving a remainder to settle.
            payment.AmountField.Text = "50";
            payment.ApplyEntered();
            Assert.False(payment.CanConfirm);
            // With credit not enabled in this setup, confirming is refused and the refusal names
            // the missing credit method.
            Assert.Equal("No credit payment method is set up.", payment.Refusal);
            payment.SelectMethod(payment.Methods.Single(each => each.Name == "Bank transfer").Uid);
            // Bank transfer is the method that asks for reference fields.
            Assert.True(payment.HasReferenceFields);
            foreach (var field in payment.ReferenceFields)
                payment.CaptureReference(field.Code, "MZN7781204");
            // Filling every reference field leaves the session with no missing reference.
            Assert.Null(payment.Session.MissingReference);
        }
        finally
        {
            close();
        }
    }

    [AvaloniaFact]
    public async Task A_tax_rate_that_cannot_be_read_is_refused_in_the_tax_boxs_own_words()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            // The picture renderer is set before Prepare, as OnProductForm also does for the
            // products page.
            host.PictureRenderer = new TalroVia.Presentation.Catalog.AvaloniaPictureRenderer();
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.ProductsProducts);
            var model = Assert.IsType<TalroVia.Presentation.ViewModels.ProductsPageViewModel>(shown[^1].DataContext);
            await StartTests.Until(() => model.IsLoaded);
            model.Page.BeginCreate();
            (model.Page.Name, model.Page.Price, model.Page.TaxRate) = ("Shan Biryani Masala 50g", "120", "250");
            await model.Page.SaveAsync();
            Assert.Equal("That tax rate is not valid.", model.Page.Status);
            window.Close();
        }
        finally
        {
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task A_short_transfer_left_open_asks_why_and_is_saved_partly_received()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Guid product = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct { Name = "Shan Biryani Masala 50g",
                Price = Money.FromDecimal(120m, host.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.StockAdjustments);
            var adjustments = Assert.IsType<TalroVia.Presentation.ViewModels.AdjustmentsPageViewModel>(shown[^1].DataContext);
            await StartTests.Until(() => adjustments.ShowsTable || adjustments.IsEmptyShop);
            var editor = adjustments.BeginNew();
            editor.Reason = editor.Reasons.First(choice => choice.Reason == MovementReason.OpeningStock);
            // An opening stock of 24 is posted first so there is stock to send.
            Assert.IsType<TalroVia.Presentation.ViewModels.AdjustmentLineViewModel>(await editor.AddProductAsync(product)).QuantityText = "24";
            Assert.Equal(TalroVia.Presentation.ViewModels.AdjustmentPostResult.Posted, await editor.PostAsync());
            // The first location listed for the branch is the source, and a new location is added
            // as the destination.
            Guid floor = host.Locations.ListOf(host.BranchUid).First().Uid, godown = Guid.NewGuid();
            host.Locations.Add(new TalroVia.Application.Settings.Location { Uid = godown, BranchUid = host.BranchUid, Name = "Godown Gulberg" });
            // 8 are dispatched in the product's base unit.
            var sent = await host.DispatchTransfer!.InvokeAsync(host.Permissions.BeginActionAs(), new NewTransfer(floor, godown, null, null,
                [new TransferLineRequest(product, Quantity.FromDecimal(8m, host.StockedProducts.Find(product)!.Value.BaseUnit))]));
            shell.NavigateTo(NavigationDestination.StockTransfers);
            var page = Assert.IsType<TalroVia.Presentation.ViewModels.TransfersPageViewModel>(shown[^1].DataContext);
            window.Content = shown[^1];
            await StartTests.Until(() => page.IsListShowing);
            Assert.True(page.OpenTransfer(sent.Result.TransferUid));
            var document = page.Document!;
            document.BeginReceive();
            // 6 of the 8 arrive, leaving 2 short.
            document.Lines[0].ArrivedText = "6";
            // Disposition 0 leaves the short 2 on the road; layout then runs so the reason box's
            // visibility is current before it is checked.
            document.DispositionIndex = 0;
            window.UpdateLayout();
            // Leaving the two missing boxes on the road asks why, as the receive operation requires.
            Assert.True(shown[^1].GetVisualDescendants().OfType<ComboBox>().Single(box => box.ItemsSource == document.Reasons).IsEffectivelyVisible);
            document.Reason = document.Reasons[0];
            Assert.Equal(TransferVerdict.Applied, await document.ReceiveAsync());
            // With a reason given the receive is applied, and with 2 still open the transfer is
            // saved as partly received.
            Assert.Equal(TransferStatus.PartiallyReceived, host.Transfers!.Find(sent.Result.TransferUid)!.Status);
            window.Close();
        }
        finally
        {
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    [AvaloniaFact]
    public async Task The_A4_invoice_prints_the_shops_NTN_and_STRN_as_the_receipt_does()
    {
        var (host, screen, close) = await PayingRukhsanaAsync(credit: false);
        // A fresh temp folder receives the invoice, so the PDF can be found as the only file
        // there; it is removed after close.
        string saved = Directory.CreateTempSubdirectory("talrovia-invoices-").FullName;
        try
        {
            // The two registration numbers and the save folder are business settings, and each
            // change must come back applied.
            foreach (var (id, text) in new[] { (SettingsCatalog.BusinessTaxRegistrationNumber.Id, "4412987-3"),
                (SettingsCatalog.BusinessSalesTaxNumber.Id, "1700345678901"), (SettingsCatalog.InvoiceSaveFolder.Id, saved) })
                Assert.Equal(SettingChangeVerdict.Applied, (await host.SettingsAdministration.ChangeAsync(host.Permissions.BeginActionAs(), new SettingChange(
                    id, SettingScope.Business, Guid.Empty, SettingValue.FromText(text), ConsequenceAccepted: true))).Result.Verdict);
            screen.Payment!.ApplyEntered();
            await screen.Payment.ConfirmAsync(TestContext.Current.CancellationToken);
            await StartTests.Until(() => screen.Completion is not null);
            // Performing the invoice destination writes the A4 PDF into the save folder.
            await screen.Completion!.PerformAsync(CompletionDestination.Invoice, null);
            // The page's text is drawn from its Flate streams.
            byte[] pdf = File.ReadAllBytes(Directory.GetFiles(saved, "*.pdf").Single());
            // Latin1 maps each byte to one char, so offsets in file are the same as byte offsets
            // in pdf.
            string file = System.Text.Encoding.Latin1.GetString(pdf), words = string.Empty;
            // Each match of a dictionary end followed by the stream keyword marks the start of one
            // stream.
            for (int at = file.IndexOf(">>\nstream\n", StringComparison.Ordinal); at >= 0; at = file.IndexOf(">>\nstream\n", at + 1, StringComparison.Ordinal))
            {
                // 10 is the length of the matched marker, so start is the stream's first data
                // byte; end is where endstream begins.
                int start = at + 10, end = file.IndexOf("\nendstream", start, StringComparison.Ordinal);
                // ZLibStream reads zlib-format data, the format of Flate streams.
                using var inflate = new System.IO.Compression.ZLibStream(new MemoryStream(pdf, start, end - start), System.IO.Compression.CompressionMode.Decompress);
                using var reader = new StreamReader(inflate, System.Text.Encoding.Latin1);
                // A stream that is not zlib data throws InvalidDataException and adds nothing;
                // text from the others is appended to words.
                try { words += reader.ReadToEnd(); } catch (InvalidDataException) { }
            }
            // PDF text is drawn from strings in parentheses, so a label and its number drawn as
            // one string appear enclosed like this.
            Assert.Contains("(NTN: 4412987-3)", words);
            Assert.Contains("(STRN: 1700345678901)", words);
        }
        finally
        {
            close();
            if (Directory.Exists(saved)) Directory.Delete(saved, recursive: true);
        }
    }

    /// <summary>Exports: a supplier's address too long for its column wraps onto more lines of its row instead of being cut.</summary>
    [AvaloniaFact]
    public async Task A_PDF_table_wraps_a_long_supplier_address_instead_of_cutting_it()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            // The PDF renderer is picked from the host's table export renderers by its format.
            var pdf = host.TableExportRenderers.Single(renderer => renderer.Format == TalroVia.Application.Interchange.TableExportFormat.Pdf);
            string[] values = ["Sialkot Wholesale Mart", "", "Sialkot Wholesale Mart Pvt Ltd", "Imran Baig", "03001234567", "orders@sialkotwholesale.com.pk",
                "Plot 45-B, Small Industrial Estate, Sialkot-Wazirabad Road, near Allama Iqbal Chowk, Sialkot Cantonment", "Sialkot", "4455667-1", "3277876543210"];
            // Ten columns with default settings and one row of ten text cells; the address is the
            // long value.
            var table = new TalroVia.Application.Interchange.TableExport("Suppliers", string.Empty,
                [.. "name,name_urdu,company,contact,phone,email,address,city,ntn,strn".Split(',').Select(header => new TalroVia.Application.Interchange.TableExportColumn(header, default))],
                [[.. values.Select(TalroVia.Application.Interchange.TableExportCell.Text)]], 2);
            byte[] bytes = pdf.Render(table).Bytes;
            // The bytes from the first stream keyword to the last endstream are read as the page's
            // content; 7 is the length of the keyword and its newline.
            int start = bytes.AsSpan().IndexOf("stream\n"u8) + 7, end = bytes.AsSpan().LastIndexOf("\nendstream"u8);
            using var page = new System.IO.Compression.ZLibStream(new MemoryStream(bytes[start..end]), System.IO.Compression.CompressionMode.Decompress);
            string text = new StreamReader(page, System.Text.Encoding.Latin1).ReadToEnd();
            Assert.DoesNotContain("...", text);
            // No ellipsis means nothing was cut, and the address's last word closing a string
            // means its whole text was drawn.
            Assert.Contains("Cantonment)", text);
        }
        finally
        {
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Printing: an X report printed with no printer set up is saved as a PDF in the receipts folder, so it leaves the queue and holds back no later print.</summary>
    [AvaloniaFact]
    public async Task An_x_report_printed_with_no_printer_is_saved_and_leaves_the_print_queue()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.CashManagement);
            var till = Assert.IsType<TalroVia.Presentation.ViewModels.CashManagementViewModel>(shown[^1].DataContext);
            till.FloatAmount = "2000";
            // Opening the till with a 2000 float gives an open session for the X report.
            Assert.Equal(TalroVia.Application.Payments.RegisterSessionVerdict.Applied, await till.OpenAsync());
            till.PrintReport();
            // Draining runs the queued print job; with no printer set up it must end saved rather
            // than pending.
            await host.DrainPrintQueueAsync(TestContext.Current.CancellationToken);
            Assert.Empty(host.PrintJobs.Pending());
            // The PDF lands in the receipts folder under the data location, named after the
            // report's title.
            Assert.True(File.Exists(Path.Combine(host.Location.Folder, "receipts", "X report (till so far).pdf")));
            window.Close();
        }
        finally
        {
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Products: the product form has a minimum price box; the price typed in it is saved on the product.</summary>
    [AvaloniaFact]
    public async Task The_minimum_price_typed_in_the_product_form_is_kept_on_the_product() => await OnProductForm(async (host, model, form) =>
    {
        // The minimum price box stands on the Pricing tab; its watermark reads the same words, so the label is the one standing in the form's panel.
        PricingBox(model, form, model.Page.PricingMinPriceLabel).Text = "450";
        await model.Page.SaveAsync();
        // The wait reads the stored product until its minimum price is 450, and shows the page's
        // status if it never gets there.
        await StartTests.Until(() => host.Products.Find(model.Page.ProductUid!.Value)?.MinSellingPrice == Money.FromDecimal(450m, host.BaseCurrency), () => model.Page.Status);
    });

    /// <summary>Products: on the product form's Pricing tab a typed cost works out the markup and shows what the price earns.</summary>
    [AvaloniaFact]
    public async Task The_pricing_tab_works_out_the_markup_and_the_earning_from_the_cost_typed_in_it() => await OnProductForm((_, model, form) =>
    {
        // A cost of 400 against the product's price of 500 gives a markup of (500 − 400) / 400 =
        // 25%.
        PricingBox(model, form, model.Page.PricingCostLabel).Text = "400";
        // Running the jobs and layout lets the bound text blocks catch up before the visible text
        // is gathered.
        Dispatcher.UIThread.RunJobs();
        form.UpdateLayout();
        // Only effectively visible text blocks count, so text on hidden tabs or collapsed panels
        // is left out.
        var seen = form.GetVisualDescendants().OfType<TextBlock>().Where(block => block.IsEffectivelyVisible).Select(block => block.Text).ToList();
        Assert.Equal("25", model.Page.Markup);
        Assert.Contains(model.Page.WorkedOutTag, seen);
        Assert.Contains(model.Page.EarnRows[^1].Label, seen);
        Assert.Contains(model.Page.EarnRows[^1].Value, seen);
        return Task.CompletedTask;
    });

    /// <summary>The box under a label on the form's Pricing tab, once that tab is shown.</summary>
    private static TextBox PricingBox(TalroVia.Presentation.ViewModels.ProductsPageViewModel model, TalroVia.Presentation.Views.ProductPageView form, string label)
    {
        // The Pricing tab is found by its header text and selected; the jobs and layout that
        // follow bring its content into the visual tree.
        form.GetVisualDescendants().OfType<TabItem>().Single(tab => Equals(tab.Header, model.Page.PricingTabLabel)).IsSelected = true;
        Dispatcher.UIThread.RunJobs();
        form.UpdateLayout();
        // The label's parent must be a StackPanel, which leaves out the box's watermark carrying
        // the same words.
        var named = form.GetVisualDescendants().OfType<TextBlock>().Single(block => block.Text == label && block.GetVisualParent() is StackPanel);
        var around = ((Panel)named.GetVisualParent()!).Children;
        // The box is taken as the next child after its label, so the two must stay side by side in
        // that order.
        return Assert.IsType<TextBox>(around[around.IndexOf(named) + 1]);
    }

    /// <summary>Products: the product form's tabs follow ProductFormTab: a clicked tab tells the model, and the model's tab (Warranty, index 5) is the one shown.</summary>
    [AvaloniaFact]
    public async Task The_product_form_tabs_and_the_model_tab_follow_each_other() => await OnProductForm((_, model, form) =>
    {
        // Selecting the tab in the view must move the model's SelectedTab to Pricing.
        form.GetVisualDescendants().OfType<TabItem>().Single(tab => Equals(tab.Header, model.Page.PricingTabLabel)).IsSelected = true;
        Assert.Equal((int)TalroVia.Presentation.ViewModels.ProductFormTab.Pricing, model.Page.SelectedTab);
        model.Page.SelectedTab = (int)TalroVia.Presentation.ViewModels.ProductFormTab.Warranty;
        Dispatcher.UIThread.RunJobs();
        // Setting the model to Warranty must make that tab the TabControl's selected item, checked
        // by its header.
        Assert.Equal(model.Page.WarrantyTabLabel, form.GetVisualDescendants().OfType<TabControl>().First().SelectedItem is TabItem { Header: var header } ? header : null);
        return Task.CompletedTask;
    });

    /// <summary>Products: the Pricing tab of a saved product shows the group prices card with its Edit price lists link.</summary>
    [AvaloniaFact]
    public async Task The_pricing_tab_shows_the_group_prices_with_the_price_lists_link() => await OnProductForm((_, model, form) =>
    {
        model.Page.SelectedTab = (int)TalroVia.Presentation.ViewModels.ProductFormTab.Pricing;
        Dispatcher.UIThread.RunJobs();
        // Both the link button and the card title must be effectively visible, not merely present
        // in the tree.
        Assert.Contains(form.GetVisualDescendants().OfType<Button>(), button => Equals(button.Content, model.Page.GroupPricesLink) && button.IsEffectivelyVisible);
        Assert.Contains(form.GetVisualDescendants().OfType<TextBlock>(), block => block.Text == model.Page.GroupPricesTitle && block.IsEffectivelyVisible);
        return Task.CompletedTask;
    });

    /// <summary>Products: the Pricing tab's tax rows say the rate with its % sign, and the MRP line gives its share to one decimal.</summary>
    [AvaloniaFact]
    public async Task The_pricing_tab_says_the_tax_rate_and_the_mrp_share_as_percentages() => await OnProductForm((_, model, form) =>
    {
        model.Page.TaxRate = "17";
        model.Page.Mrp = "520";
        Assert.Contains(model.Page.TaxLiveRows, row => row.Label.EndsWith("(17%)", StringComparison.Ordinal));
        // With price 500 and MRP 520, the gap of 20 is 20 / 520 ≈ 3.85% of the MRP, shown to one
        // decimal as 3.8%.
        Assert.Contains("(3.8%)", model.Page.MrpDiscountNotice, StringComparison.Ordinal);
        return Task.CompletedTask;
    });

    /// <summary>
    /// Creates a product priced 500, opens it for editing on the products page and passes the host,
    /// the page model and the form's view to walk; the window is closed only if walk returns.
    /// </summary>
    private static async Task OnProductForm(Func<TalroVia.Composition.ApplicationHost, TalroVia.Presentation.ViewModels.ProductsPageViewModel, TalroVia.Presentation.Views.ProductPageView, Task> walk)
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.PictureRenderer = new TalroVia.Presentation.Catalog.AvaloniaPictureRenderer();
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            Guid product = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
                new NewProduct { Name = "Saffron Tea 250g", Price = Money.FromDecimal(500m, host.BaseCurrency), UnitCode = "piece" })).Result.ProductUid;
            shell.NavigateTo(NavigationDestination.ProductsProducts);
            var model = Assert.IsType<TalroVia.Presentation.ViewModels.ProductsPageViewModel>(shown[^1].DataContext);
            await StartTests.Until(() => model.IsLoaded);
            model.Page.BeginEdit(product);
            window.Content = shown[^1];
            // The wait holds until the form has loaded that product, so walk never sees an empty
            // form.
            await StartTests.Until(() => model.Page.ProductUid == product);
            window.UpdateLayout();
            await walk(host, model, shown[^1].GetVisualDescendants().OfType<TalroVia.Presentation.Views.ProductPageView>().Single());
            window.Close();
        }
        finally
        {
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>Barcode labels: a count typed into a row's box is the count the run prints.</summary>
    [AvaloniaFact]
    public async Task A_count_typed_in_a_label_row_is_the_count_printed() => await OnLabels(async (_, _, labels, page) =>
    {
        var row = labels.Rows.Single();
        // The copies box is found by its row as data context and by its automation name, which
        // tells it apart from the row's other boxes.
        page.GetVisualDescendants().OfType<TextBox>().Single(box => box.DataContext == row && Avalonia.Automation.AutomationProperties.GetName(box) == row.CopiesName).Text = "4";
        // Typing 4 must reach the row's copies and the run's total; with a single row the total is
        // also 4.
        await StartTests.Until(() => row.Copies == 4 && labels.PrintingLabels == 4, () => row.Copies + "|" + labels.PrintingLabels);
    });

    /// <summary>Barcode labels: a Set-all count that is not a whole number of at least 1 is refused in words.</summary>
    [AvaloniaFact]
    public async Task A_bad_count_for_every_label_is_refused_in_words() => await OnLabels((_, _, labels, _) =>
    {
        labels.SetAllText = "0";
        // 0 is below the minimum of 1, so SetAll returns false and the status says why.
        Assert.False(labels.SetAll());
        Assert.Equal("This must be at least 1.", labels.Status);
        return Task.CompletedTask;
    });

    /// <summary>Barcode labels: a design that shows the MRP prints the product's MRP.</summary>
    [AvaloniaFact]
    public async Task A_label_design_that_shows_the_mrp_prints_the_products_mrp() => await OnLabels(async (_, _, labels, _) =>
    {
        labels.SelectedRow = labels.Rows.Single();
        // Selecting the row builds its preview plan; the wait looks for an MRP drawing with the
        // product's 190 and otherwise lists every drawing's field and text.
        await StartTests.Until(() => labels.PreviewPlan?.Plan.Drawings.Any(drawing => drawing.Field == TalroVia.Application.Printing.LabelFieldKind.MaximumRetailPrice && drawing.Text.Contains("190")) == true,
            () => string.Join("|", labels.PreviewPlan?.Plan.Drawings.Select(drawing => drawing.Field + "=" + drawing.Text) ?? []));
    });

    /// <summary>Barcode labels: "Choose a bigger label" opens the row's design in the label designs editor.</summary>
    [AvaloniaFact]
    public async Task Choose_a_bigger_label_opens_the_design() => await OnLabels(async (_, shown, labels, page) =>
    {
        // With its row removed, EditDesign must still open the design editor.
        labels.Remove(labels.Rows.Single());
        Assert.True(labels.EditDesign());
        var window = (Window)TopLevel.GetTopLevel(page)!;
        window.Content = shown[^1];
        window.UpdateLayout();
        // The newly shown view goes into the window, and the wait looks for a designs view model
        // in Editor mode among its controls' data contexts.
        await StartTests.Until(() => shown[^1].GetVisualDescendants().Select(each => (each as Control)?.DataContext)
            .OfType<TalroVia.Presentation.Features.Labels.DesignsPageViewModel>().FirstOrDefault() is { Mode: TalroVia.Presentation.Features.Labels.DesignsMode.Editor });
    });

    /// <summary>Edit many products: a reorder level typed for a kilogram product stocked in grams reads in grams, as it is stored.</summary>
    [AvaloniaFact]
    public async Task A_reorder_level_typed_in_edit_many_products_is_labelled_in_the_unit_it_is_stored_in() => await OnBulkEdit((_, page, _, row, reorder) =>
    {
        page.Grid.CommitText(row, reorder, "8000");
        // 8000 is committed to the reorder cell and must read back as 8,000 with gram as its
        // suffix.
        Assert.Equal(("8,000", "gram"), (page.Grid.Sheet.Cell(row, reorder).Text, page.Grid.Sheet.Cell(row, reorder).Suffix));
        return Task.CompletedTask;
    });

    /// <summary>Edit many products: Enter on an empty cell opens an empty editor, so a typed number is taken.</summary>
    [AvaloniaFact]
    public async Task A_number_typed_into_an_empty_edit_many_products_cell_is_taken() => await OnBulkEdit((window, page, sheet, row, reorder) =>
    {
        // The empty reorder cell is selected and the sheet focused, so the keys below go to that
        // cell.
        sheet.SelectCell(row, reorder);
        sheet.Focus();
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
        Avalonia.Headless.HeadlessWindowExtensions.KeyTextInput(window, "5");
        Avalonia.Headless.HeadlessWindowExtensions.KeyPress(window, Avalonia.Input.Key.Enter, Avalonia.Input.RawInputModifiers.None, Avalonia.Input.PhysicalKey.Enter, null);
        // Enter opens the editor, 5 is typed and Enter commits it; running the jobs applies the
        // commit before the cell is read.
        Dispatcher.UIThread.RunJobs();
        Assert.Equal("5", page.Grid.Sheet.Cell(row, reorder).Text);
        return Task.CompletedTask;
    });

    /// <summary>
    /// Creates a product with a 190 MRP, opens the barcode labels page, adds that product as one
    /// row and hands the host, the shown list, the labels view model and the page view to walk.
    /// </summary>
    private static async Task OnLabels(Func<TalroVia.Composition.ApplicationHost, List<Control>, TalroVia.Presentation.Features.Labels.BarcodeLabelsPrintTabViewModel, Control, Task> walk)
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Guid biscuit = (await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct
            {
                Name = "Zafrani Biscuit 150g", Price = Money.FromDecimal(165m, host.BaseCurrency), Mrp = Money.FromDecimal(190m, host.BaseCurrency), UnitCode = "piece", Barcode = "8964000778899",
            })).Result.ProductUid;
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.ProductsBarcodeLabels);
            window.Content = shown[^1];
            window.UpdateLayout();
            // The labels view model is taken from the first control inside the page whose
            // DataContext is of that type.
            var labels = shown[^1].GetVisualDescendants().Select(each => (each as Control)?.DataContext).OfType<TalroVia.Presentation.Features.Labels.BarcodeLabelsPrintTabViewModel>().First();
            await StartTests.Until(() => labels.IsLoaded);
            // Adding the match starts a run with one row for the product.
            await labels.AddMatchAsync(new TalroVia.Presentation.Receipts.LabelRunProductMatch(biscuit, "Zafrani Biscuit 150g", true, Guid.Empty));
            await StartTests.Until(() => labels.HasRows);
            window.UpdateLayout();
            await walk(host, shown, labels, shown[^1]);
            window.Close();
        }
        finally
        {
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Seeds the gram and kilogram units, creates one product sold by the kilogram, opens edit many
    /// products with all active products added and hands walk the window, page model, sheet
    /// control, row 0 and the Reorder at column's index.
    /// </summary>
    private static async Task OnBulkEdit(Func<Window, TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditPageViewModel, TalroVia.Presentation.Views.BrarivanSheet, int, int, Task> walk)
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            new UnitSeeder(host.Units).Seed([TalroVia.Domain.Catalog.ShippedUnits.ByCode("gram")!, TalroVia.Domain.Catalog.ShippedUnits.ByCode("kilogram")!]);
            await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(),
                new NewProduct { Name = "Chana Daal Loose", Price = Money.FromDecimal(320m, host.BaseCurrency), UnitCode = "kilogram" });
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.ProductsBulkEdit);
            window.Content = shown[^1];
            window.UpdateLayout();
            var page = Assert.IsType<TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditPageViewModel>(shown[^1].DataContext);
            page.Choose.Select(TalroVia.Presentation.Features.Interchange.BulkEdit.BulkEditStart.AllActive);
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            // The add-all button is found by its Words text among visible buttons, Last taking the
            // final match, and clicked by raising its Click event.
            shown[^1].GetVisualDescendants().OfType<Button>().Last(button => button.IsEffectivelyVisible && Equals(button.Content, page.Choose.Words["add_all"]))
                .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            await StartTests.Until(() => page.Choose.CanOpen);
            await page.OpenAsync();
            // The grid must hold exactly the one product before the walk starts.
            await StartTests.Until(() => page.IsGrid && page.Grid.Sheet.RowCount == 1);
            window.UpdateLayout();
            // The column is found by its header text rather than a fixed index.
            int reorder = page.Grid.Sheet.Columns.Select((column, index) => (column, index)).First(each => each.column.Header == "Reorder at").index;
            await walk(window, page, shown[^1].GetVisualDescendants().OfType<TalroVia.Presentation.Views.BrarivanSheet>().Single(), 0, reorder);
            window.Close();
        }
        finally
        {
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
    /// <summary>Barcode labels: after a run on another design is ended, the next product is labelled in the design the page shows.</summary>
    [AvaloniaFact]
    public async Task After_a_run_is_ended_the_next_label_is_in_the_design_shown() => await OnLabels(async (_, _, labels, _) =>
    {
        Guid biscuit = labels.Rows.Single().ProductUid;
        // A design other than the one now selected is chosen, and the run is then ended.
        labels.SelectedDesign = labels.DesignChoices.First(choice => choice.Uid != labels.SelectedDesign.Uid);
        labels.EndRun();
        // Adding the product again starts a new run.
        await labels.AddMatchAsync(new TalroVia.Presentation.Receipts.LabelRunProductMatch(biscuit, "Zafrani Biscuit 150g", true, Guid.Empty));
        await StartTests.Until(() => labels.HasRows);
        // The new row must carry the design the page now shows, not the one the ended run used.
        Assert.Equal(labels.SelectedDesign.Uid, labels.Rows.Single().DesignUid);
    });

    /// <summary>A4 invoice: a sale read back with no invoice discount (stored as zero) calls its line discounts plain "Discount".</summary>
    [AvaloniaFact]
    public async Task An_invoice_with_no_invoice_discount_calls_its_line_discounts_discount()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            var piece = Unit.CreateBase("piece", 0);
            // 680 is 2 × 340; the line's own 45 discount makes it 635 and the totals carry -45.
            // InvoiceDiscount is set to zero rather than left unset.
            var sale = new FinalisedDocumentReceipt(Guid.NewGuid(), NumberedDocumentType.Sale, "INV-000043", new DateOnly(2026, 12, 15),
                DocumentTotals.Compute(Rs(680m), Rs(0m), discounts: Rs(-45m)),
                [new("Chana dal", null, Quantity.FromDecimal(2m, piece), Rs(340m), Rs(635m), "", "", "", "", OwnDiscount: Rs(45m))],
                [])
            { InvoiceDiscount = Rs(0m) };
            // InvoiceComposer is called directly with the default format profile in the UTC time
            // zone.
            var invoice = TalroVia.Presentation.Receipts.InvoiceComposer.Compose(host.InterfaceLanguages,
                new TalroVia.Core.Formatting.ValueFormatter(TalroVia.Core.Formatting.FormatProfile.Default, TalroVia.Core.Time.BusinessTimeZone.Resolve("UTC")),
                sale, new TalroVia.Presentation.Receipts.InvoiceSeller("Corner Mart", "", "", "", "", "", null!));
            Assert.Contains("Discount", invoice.Totals.Select(total => total.Label));
            // With a zero invoice discount the line discounts are labelled Discount, and the Item
            // discount label must not appear.
            Assert.DoesNotContain("Item discount", invoice.Totals.Select(total => total.Label));
        }
        finally
        {
            Dispatcher.UIThread.RunJobs();
            host.Dispose();
            launch.Dispose();
            Directory.Delete(folder, recursive: true);
        }
    }
}
