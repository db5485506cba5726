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
    [AvaloniaFact]
    public async Task Each_style_and_switch_of_the_receipt_design_changes_its_preview()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var (shown, shell, window) = StartTests.OpenShell(host);
            shell.NavigateTo(NavigationDestination.SetupReceiptDesign);
            var page = Assert.IsType<ReceiptDesignPageViewModel>(shown[^1].DataContext);
            await page.LoadAsync();
            // The label over the paper width choice reads its text: the page binds Words[Width], filled from SetupReceiptStringKeys.All.
            window.Content = shown[^1];
            window.UpdateLayout();
            ComboBox widths = shown[^1].GetVisualDescendants().OfType<ComboBox>().Single(box => box.ItemsSource == page.Widths);
            var above = ((Panel)widths.GetVisualParent()!).Children;
            Assert.Equal("Paper width", Assert.IsType<TextBlock>(above[above.IndexOf(widths) - 1]).Text);
            List<string> Paper() => [.. page.Paper.Select(line => line.Text.Trim())];
            void Style(ReceiptStyle style) => page.SelectedStyle = page.Styles.Single(choice => choice.Value == (int)style);
            // The sample's one MRP line saves, and nothing else on it does: "You saved" is that saving, counted once.
            string saving = Paper().Single(line => line.Contains("you save")).Split(' ')[^1];
            Assert.EndsWith(" " + saving, Paper().Single(line => line.StartsWith("You saved")));

            Style(ReceiptStyle.Boxed);
            Assert.Contains(Paper(), line => line.StartsWith('┌'));
            Style(ReceiptStyle.TaxColumn);
            Assert.Contains(Paper(), line => line.StartsWith("Item") && line.Contains("Tax"));
            // The sample's taxed lines carry their rate, and the note counts the line's characters, not the paper's mm.
            Assert.Contains(Paper(), line => line.StartsWith("Fresh milk") && line.Contains("18%"));
            Assert.Equal("Item names get 18 of the 48 characters on a line.", page.ItemsNote);
            Style(ReceiptStyle.Compact);
            Assert.Contains("12 Mall Road, Lahore · Phone: +923001234567", Paper());
            Assert.Contains(Paper(), line => line.StartsWith("Subtotal (3 items)"));

            Style(ReceiptStyle.Standard);
            page.ShowBarcode = true;
            Assert.Contains(Paper(), line => line.Length == 13 && line.StartsWith("89"));
            Assert.Contains(Paper(), line => line.StartsWith("Tax 18%"));
            // Boxed keeps each item's barcode inside its row, with no empty band of two rules.
            Style(ReceiptStyle.Boxed);
            static bool Rule(string line) => line.Length > 0 && line.All("─┌┐└┘├┤┬┴┼".Contains);
            Assert.Contains(Paper(), line => line.StartsWith('│') && line.Trim('│', ' ') is { Length: 13 } code && code.StartsWith("89"));
            Assert.DoesNotContain(Paper().Zip(Paper().Skip(1)), pair => Rule(pair.First) && Rule(pair.Second));
            Style(ReceiptStyle.Standard);
            // A barcode of the number beside the number, before the date; unticked, the number is printed once only.
            page.SelectedCodeKind = page.CodeKinds.Single(choice => choice.Value == (int)ReceiptCodeKind.Barcode);
            page.SelectedCodePlace = page.CodePlaces.Single(choice => choice.Value == (int)ReceiptCodePlace.WithNumber);
            string number = Paper().Single(line => line.StartsWith("Receipt no.")).Split(' ')[^1];
            Assert.True(Paper().IndexOf(number) is > 0 and var code && code < Paper().FindIndex(line => line.StartsWith("Date")));
            page.CodeRow.IsTicked = false;
            Assert.DoesNotContain(number, Paper());
            // Compare shows all five papers within a 1280-wide window.
            (window.Width, window.Height) = (1280, 800);
            page.ToggleCompare();
            window.UpdateLayout();
            ItemsControl papers = shown[^1].GetVisualDescendants().OfType<ItemsControl>().Single(list => list.ItemsSource == page.ComparePapers);
            Assert.Equal(5, papers.GetRealizedContainers().Count());
            Assert.All(papers.GetRealizedContainers(), paper => Assert.True(Avalonia.VisualExtensions.TranslatePoint(paper, new(paper.Bounds.Width, 0), window)!.Value.X <= 1280));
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
    public async Task A_sale_receipt_prints_its_line_discount_column_and_its_batch_expiry()
    {
        var (folder, launch, host) = await StartTests.LaunchAsync();
        try
        {
            host.Prepare();
            await StartTests.SeedShopAsync(host);
            var created = await host.Catalog.Create.InvokeAsync(host.Permissions.BeginActionAs(), new NewProduct
            {
                Name = "Sunflower oil", Price = Money.FromDecimal(650m, host.BaseCurrency), UnitCode = "piece", Barcode = "8961012345683",
                BatchTracked = true, ExpiryTracked = true,
            });
            Guid batch = Guid.NewGuid();
            ((IBatchWriter)host.BatchRecords).Add(new Batch(batch, created.Result.ProductUid, "SO-2611", null, new DateOnly(2027, 6, 30), null, null, null, null, BatchState.Active));
            foreach (var setting in new[] { SettingsCatalog.ReceiptDesignDiscountColumn.Id, SettingsCatalog.ReceiptShowsBatch.Id })
                await host.SettingsAdministration.Receipt.InvokeAsync(host.Permissions.BeginActionAs(), new SettingChange(
                    setting, SettingScope.Business, Guid.Empty, SettingValue.FromFlag(true), ConsequenceAccepted: true));

            Money Rs(decimal amount) => Money.FromDecimal(amount, host.BaseCurrency);
            var piece = Unit.CreateBase("piece", 0);
            var sale = new FinalisedDocumentReceipt(Guid.NewGuid(), NumberedDocumentType.Sale, "INV-000042", new DateOnly(2026, 12, 15),
                DocumentTotals.Compute(Rs(1330m), Rs(0m)),
                [
                    new("Chana dal", null, Quantity.FromDecimal(2m, piece), Rs(340m), Rs(680m), "", "", "", "", OwnDiscount: Rs(45m)),
                    new("Sunflower oil", null, Quantity.FromDecimal(1m, piece), Rs(650m), Rs(650m), "SO-2611", "", "", "", StockBatchUid: batch,
                        ProductUid: created.Result.ProductUid),
                ],
                []);
            ReceiptDocument receipt = Assert.IsType<SpoolingSaleReceipts>(host.SaleReceipts).Compose(sale);
            List<string> paper = [.. ReceiptLayout.Compose(receipt, PrinterProfile.ForWidth(PaperWidth.Mm80)).Select(line => line.Text.Trim())];
            Assert.Contains(paper, line => line.StartsWith("Item") && line.Contains("Discount"));
            Assert.Contains(paper, line => line.StartsWith("Chana dal") && line.Contains("45.00"));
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
}
