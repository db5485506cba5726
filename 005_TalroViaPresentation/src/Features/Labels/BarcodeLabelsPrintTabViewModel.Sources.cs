/*
 * Builds the localised texts for sheet printing: the sheet count, the page caption, the per-page
 * lines and up to three side-panel lines. It also searches products by trying an exact barcode
 * lookup before a general search, and declares the records used to load and render a label run.
 * UpdateSheetTexts reads plan, Rows, startLabel and pageSummary through the shared localiser and
 * formatter, and calls PageLinesOf for the page lines. LabelProductSource works for its owner and
 * writes any scanned pack into the owner's scannedPacks map.
 */
using System.Collections.Specialized;
using Avalonia.Controls.Selection;
using TalroVia.Application.Catalog;
using TalroVia.Application.Inventory;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Search;
using TalroVia.Domain.Inventory;
using TalroVia.Domain.Licensing;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels;

public sealed partial class BarcodeLabelsPrintTabViewModel
    : LocalisedViewModel
{
    private static readonly Core.Quantities.Unit Millimetre = Core.Quantities.Unit.CreateBase("mm", 1);
    private static readonly Core.Quantities.Unit Kilogram = Core.Quantities.Unit.CreateBase("kg", 3);

    /// <summary>
    /// Static, so a single one-slot gate is shared by every instance of this view model, not one
    /// per tab.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Every text is blanked first, so the early return below leaves no stale sheet texts behind
    /// when the tab is not in sheet mode, there is no plan or the rows are empty.
    /// </summary>
    private void UpdateSheetTexts()
    {
        sheetBig = string.Empty;
        sheetWord = string.Empty;
        sideLine1 = string.Empty;
        sideLine2 = string.Empty;
        sideLine3 = string.Empty;
        pageCaption = string.Empty;
        pageLines = [];

        if (!IsSheet || plan is not { } p || Rows.Count == 0) return;
        int sheets = p.Pages.Sheets;
        int labels = p.LabelsInRun;

        sheetBig = formatter.Count(sheets);
        sheetWord = localiser.Plural(
            IsPreCut ? BarcodeLabelsPrintStringKeys.SheetsWord : BarcodeLabelsPrintStringKeys.PagesWord,
            sheets);

        // Math.Max keeps the caption from reading "of 0" when the plan reports zero sheets.
        pageCaption = localiser.Text(BarcodeLabelsPrintStringKeys.PageOf,
            Args(("page", formatter.Count(PageNumber)), ("pages", formatter.Count(Math.Max(1, sheets)))));
        pageLines = PageLinesOf(pageSummary);

        if (IsPreCut)
        {
            sideLine1 = localiser.Plural(
                BarcodeLabelsPrintStringKeys.SideLabels,
                labels,
                Args(("count", formatter.Count(labels))));
            // startLabel 1 means a fresh sheet and 2 means one label already used. Anything higher
            // reports startLabel - 1 used labels, so startLabel 5 reads as 4 used, starting at 5.
            sideLine2 = startLabel switch
            {
                1 => T(BarcodeLabelsPrintStringKeys.SideNewSheet),
                2 => localiser.Text(BarcodeLabelsPrintStringKeys.SideUsedOne,
                    Args(("start", formatter.Count(startLabel)))),
                _ => localiser.Text(BarcodeLabelsPrintStringKeys.SideUsedMany,
                    Args(("used", formatter.Count(startLabel - 1)), ("start", formatter.Count(startLabel)))),
            };
            // A next start label of 1 after at least one label means the run ended exactly on a
            // sheet boundary. Otherwise the text offers the next start label, and this includes an
            // empty run whose next start is 1.
            sideLine3 = p.NextStartLabel == 1 && labels > 0
                ? T(BarcodeLabelsPrintStringKeys.SideFull)
                : localiser.Text(BarcodeLabelsPrintStringKeys.SideClick,
                    Args(("next", formatter.Count(p.NextStartLabel))));
        }
        else if (p.Layout is { } layout)
        {
            // The orientation word is resolved before the plural lookup because it is passed in as
            // an argument.
            string orientation = T(layout.Orientation == LabelPageOrientation.Turned
                ? BarcodeLabelsPrintStringKeys.OrientationTurned
                : BarcodeLabelsPrintStringKeys.OrientationUpright);
            sideLine1 = localiser.Plural(
                BarcodeLabelsPrintStringKeys.PlainCount,
                labels,
                Args(
                    ("count", formatter.Count(labels)),
                    ("per_page", formatter.Count(layout.PerSheet)),
                    ("orientation", orientation)));
        }
    }

    /// <summary>The page lines, left to right: the first (spelling the label
    /// it starts at on a pre-cut sheet), one line for the middle when there is
    /// any, the last. A single sheet is one line.</summary>
    private List<string> PageLinesOf(LabelRunPageSummary? summary)
    {
        // A missing summary or zero sheets gives no lines, not a page-1 line with a zero count.
        if (summary is null || summary.Sheets <= 0) return [];

        string Page(int page, int count) => localiser.Text(BarcodeLabelsPrintStringKeys.PageLine,
            Args(
                ("page", formatter.Count(page)),
                ("count", formatter.Count(count)),
                ("per_page", formatter.Count(summary.PerSheet))));

        // The first line names the starting label only on a pre-cut sheet that does not start at
        // label 1. Every other case uses the plain page form.
        List<string> lines =
        [
            IsPreCut && summary.StartLabel > 1
                ? localiser.Text(BarcodeLabelsPrintStringKeys.PageFirstFrom,
                    Args(
                        ("count", formatter.Count(summary.FirstPageLabels)),
                        ("start", formatter.Count(summary.StartLabel))))
                : Page(1, summary.FirstPageLabels),
        ];
        // With 3 sheets and one middle page the lines are page 1, page 2 at PerSheet and page 3.
        // With 5 sheets and three middle pages, the middle collapses into a single "2 to 4" range
        // line.
        if (summary.Sheets > 1)
        {
            if (summary.MiddlePages == 1)
                lines.Add(Page(2, summary.PerSheet));
            else if (summary.MiddlePages > 1)
                lines.Add(localiser.Text(BarcodeLabelsPrintStringKeys.PagesRange, Args(
                    ("from", formatter.Count(2)),
                    ("to", formatter.Count(summary.Sheets - 1)),
                    ("per_page", formatter.Count(summary.PerSheet)))));
            // The last page uses LastPageLabels, which can be smaller than PerSheet.
            lines.Add(Page(summary.Sheets, summary.LastPageLabels));
        }
        return lines;
    }

    private void RowsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => OnRowsChanged();

    /// <summary>
    /// Carries everything loaded for the tab in one object: printer facts, composer, request
    /// factory, source lists, saved start labels, promotion lines and devices.
    /// </summary>
    private sealed record Bootstrap(
        BarcodeLabelsPrinterFacts Printer,
        DesignedLabelComposer Composer,
        LabelRunRequestFactory Factory,
        IReadOnlyList<LabelRunSourceDocument> Goods,
        IReadOnlyList<LabelRunSourceDocument> Counts,
        IReadOnlyList<BarcodeLabelsSourceChoice> Categories,
        IReadOnlyList<BarcodeLabelsSourceChoice> Suppliers,
        BarcodeLabelsStockSource StockSource,
        IReadOnlyDictionary<string, int> StartLabels,
        LabelRunPromotionLines Promotion,
        IReadOnlyList<LabelRunSourceLine> Devices);

    private sealed class LabelProductSource(BarcodeLabelsPrintTabViewModel owner) : IProductPicking
    {
        public async Task<ProductPickResult> SearchAsync(
            string text,
            ProductPickScope scope,
            CancellationToken cancellationToken = default)
        {
            // Null text is treated as empty, and text that trims to nothing returns an empty
            // result without any lookup.
            string query = (text ?? string.Empty).Trim();
            if (query.Length == 0) return new ProductPickResult([], false);
            BarcodeLabelsPrintServices services = owner.services;
            Func<string, LabelRunProductMatch?>? lookup = services.FindBarcode;
            LabelRunProductMatch? exact = lookup is null
                ? null
                : await Task.Run(() => lookup(query), cancellationToken).ConfigureAwait(true);
            // The map is cleared on every non-empty search, so a pack from an earlier scan never
            // carries over to a later pick.
            owner.scannedPacks.Clear();
            if (exact is not null)
            {
                // Guid.Empty marks a match without a pack, and only real packs are recorded, keyed
                // by product.
                if (exact.PackUid != Guid.Empty) owner.scannedPacks[exact.ProductUid] = exact.PackUid;
                // An exact barcode hit returns just that product at the Exact tier, with the query
                // as the matched text, and skips the general search.
                return new ProductPickResult(
                    [
                        new ProductPick(
                            exact.ProductUid,
                            exact.Name,
                            string.Empty,
                            [],
                            query,
                            string.Empty,
                            null,
                            null,
                            null,
                            false,
                            SearchMatchTier.Exact),
                    ],
                    false);
            }
            // With no barcode match, the search falls back to the picking service. Without that
            // service the result is empty.
            IProductPicking? picking = services.Picking;
            return picking is null
                ? new ProductPickResult([], false)
                : await picking.SearchAsync(query, scope, cancellationToken).ConfigureAwait(true);
        }
    }

    private readonly record struct SizeGaps(int CodeLabels, int WordsLabels, string Attribute);

    /// <summary>The render's own inputs — the requests and the run's output
    /// plus the selected and page positions — captured once per build.</summary>
    private sealed partial record Snapshot(
        IReadOnlyList<DesignedLabelRequest> Requests,
        LabelRunOutput Output,
        int SelectedIndex,
        int PageIndex,
        DesignedLabelComposer Composer);
}
