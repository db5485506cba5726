/*
 * Builds the localised words for the barcode label print tab. Fixed captions are looked up by key
 * through T on every read. Composed texts (foot counts, banner, print button, footer line, preview
 * captions) are written into backing fields by UpdateTexts and its helpers, and the read-only
 * properties only return those fields, so UpdateTexts has to run again after rows, plan, selection
 * or preview state change. WordRow does the same job for a single row's accessible names and copy
 * count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels;

public sealed partial class BarcodeLabelsPrintTabViewModel : LocalisedViewModel
{
    // ---------- Page texts ----------
    public string NudgeAcrossLabel => T(BarcodeLabelsPrintStringKeys.NudgeAcross);
    public string NudgeDownLabel => T(BarcodeLabelsPrintStringKeys.NudgeDown);
    public string UnitMm => T(BarcodeLabelsPrintStringKeys.UnitMm);
    public string TestSheetLabel => T(BarcodeLabelsPrintStringKeys.TestSheet);
    public string CutLabel => T(BarcodeLabelsPrintStringKeys.CutLabel);
    public string CutScissorsLabel => T(BarcodeLabelsPrintStringKeys.CutScissors);
    public string CutRulerLabel => T(BarcodeLabelsPrintStringKeys.CutRuler);
    public string CutName => T(BarcodeLabelsPrintStringKeys.CutName);
    public string LayoutName => T(BarcodeLabelsPrintStringKeys.LayoutName);
    public string OneLabelCaption => T(BarcodeLabelsPrintStringKeys.OneLabel);
    public string StockHeading => T(BarcodeLabelsPrintStringKeys.StockHeading);
    public string StockAll => T(BarcodeLabelsPrintStringKeys.StockAll);
    /// <summary>
    /// Returns the composed stock-source line, which is empty when no stock source is set.
    /// </summary>
    public string StockLine => StockSourceText;
    public string StockSwitch => T(BarcodeLabelsPrintStringKeys.StockSwitch);

    /// <summary>
    /// With no stockSource the text is empty rather than a sentence with a blank location.
    /// </summary>
    private string StockSourceText => stockSource is null
        ? ""
        : localiser.Text(BarcodeLabelsPrintStringKeys.StockSource, Args(("location", stockSource.LocationName)));
    /// <summary>
    /// Step markers are the numbers 1 and 2 run through formatter.Count, not looked up as string
    /// keys.
    /// </summary>
    public string StepWhere => formatter.Count(1);
    public string StepProducts => formatter.Count(2);
    public string SectionWhere => T(BarcodeLabelsPrintStringKeys.SectionWhere);
    public string SectionProducts => T(BarcodeLabelsPrintStringKeys.SectionProducts);
    public string PreviewHeading => T(BarcodeLabelsPrintStringKeys.PreviewHeading);
    public string PreviewEmptyTitle => T(BarcodeLabelsPrintStringKeys.PreviewEmptyTitle);
    public string PreviewEmptyText => T(BarcodeLabelsPrintStringKeys.PreviewEmptyText);
    public string PreviewPreviousLabel => T(BarcodeLabelsPrintStringKeys.PreviewPrevious);
    public string PreviewNextLabel => T(BarcodeLabelsPrintStringKeys.PreviewNext);
    public string PreviewName => T(BarcodeLabelsPrintStringKeys.PreviewName);
    public string HeldTitle => T(BarcodeLabelsPrintStringKeys.HeldTitle);
    public string PagePreviousLabel => T(BarcodeLabelsPrintStringKeys.PagePrevious);
    public string PageNextLabel => T(BarcodeLabelsPrintStringKeys.PageNext);
    /// <summary>
    /// Pre-cut sheets and other media use different page-name keys.
    /// </summary>
    public string PageName => T(IsPreCut ? BarcodeLabelsPrintStringKeys.PageName : BarcodeLabelsPrintStringKeys.PageNamePlain);
    public string PreviewFailed => T(BarcodeLabelsPrintStringKeys.PreviewFailed);
    public string TestOneLabel => T(BarcodeLabelsPrintStringKeys.TestOne);
    /// <summary>
    /// Key captions come from PageKeys for the sales command, not from the string table.
    /// </summary>
    public string TestKey => PageKeys.Label(SalesCommand.LabelsTestPrint);
    public string PrintKey => PageKeys.Label(SalesCommand.PagePrint);
    public string EscapeKey => T(BarcodeLabelsPrintStringKeys.KeyEsc);
    public string DialogTitle => T(BarcodeLabelsPrintStringKeys.DialogTitle);
    public string CancelLabel => T(BarcodeLabelsPrintStringKeys.Cancel);
    public string PrintAgainLabel => T(BarcodeLabelsPrintStringKeys.PrintAgain);
    public string DoneLabel => T(BarcodeLabelsPrintStringKeys.Done);

    /// <summary>
    /// Inserts the row name into each per-row accessible name and snapshots Copies into CopiesText,
    /// so it must be called again when the name or the copy count changes.
    /// </summary>
    private void WordRow(BarcodeLabelsPrintRow row)
    {
        row.CopiesName = localiser.Text(BarcodeLabelsPrintStringKeys.CopiesName, Args(("name", row.Name)));
        row.FewerName = localiser.Text(BarcodeLabelsPrintStringKeys.CopiesFewer, Args(("name", row.Name)));
        row.MoreName = localiser.Text(BarcodeLabelsPrintStringKeys.CopiesMore, Args(("name", row.Name)));
        row.RemoveName = localiser.Text(BarcodeLabelsPrintStringKeys.RemoveRow, Args(("name", row.Name)));
        row.BatchName = localiser.Text(BarcodeLabelsPrintStringKeys.BatchName, Args(("name", row.Name)));
        row.LevelName = localiser.Text(BarcodeLabelsLevelStringKeys.PickerName, Args(("name", row.Name)));
        row.WeightName = localiser.Text(BarcodeLabelsPrintStringKeys.WeightName, Args(("name", row.Name)));
        row.WeightLabel = T(BarcodeLabelsPrintStringKeys.WeightLabel);
        row.UseSkuLabel = T(BarcodeLabelsPrintStringKeys.UseSku);
        row.ChooseBiggerLabel = T(BarcodeLabelsPrintStringKeys.ChooseBigger);
        row.CopiesText = formatter.Count(row.Copies);
    }

    // ---------- Page texts ----------
    public string FootProducts => footProducts;
    public string FootLabels => footLabels;
    public string FootHeld => footHeld;
    /// <summary>
    /// True exactly when footHeld is filled, because both depend on HeldLabels being above zero.
    /// </summary>
    public bool HasFootHeld => HeldLabels > 0;
    /// <summary>
    /// Computed on each read, unlike the foot fields that UpdateTexts caches.
    /// </summary>
    public string FootHint => Rows.Count == 0 ? T(BarcodeLabelsPrintStringKeys.FootEmpty) : T(BarcodeLabelsPrintStringKeys.FootKeys);
    public string BannerTitle => bannerTitle;
    /// <summary>
    /// Only a promotion banner has its own note. Every other banner kind, including none, uses the
    /// general note.
    /// </summary>
    public string BannerNote => T(banner == BannerKind.Promotion ? BarcodeLabelsPrintStringKeys.BannerPromotionNote : BarcodeLabelsPrintStringKeys.BannerNote);
    public string PrintLabel => printLabel;

    /// <summary>
    /// The button is lit only when the press would print: labels to print, nothing busy, and a plan
    /// without a refusal.
    /// </summary>
    public bool CanPrint => PrintingLabels > 0 && !IsBusy && plan is { Refusal: null };

    /// <summary>
    /// Offered only for a labels roll, and only while the focused row fits.
    /// </summary>
    public bool CanTest => IsRoll && selectedRow is { Fits: true } && PrintingLabels > 0 && !IsBusy;

    /// <summary>The sheet-proving action is offered only for a pre-cut sheet.</summary>
    public bool CanTestSheet => IsPreCut && !IsBusy;
    /// <summary>
    /// Uses the same key as the bold lead that UpdateFooterLine sets for sheets.
    /// </summary>
    public string SheetFootLead => T(BarcodeLabelsPrintStringKeys.SheetFoot);

    public string FooterLead => footerLead;
    public string FooterRest => footerRest;
    public bool FooterIsWarning => footerIsWarning;

    /// <summary>Whether the line above the buttons has any words — the lead is a separate bold phrase,
    /// and a line of only the rest must leave no empty phrase behind.</summary>
    public bool HasFooterLine => footerLead.Length > 0 || footerRest.Length > 0;
    /// <summary>
    /// Lets the view drop the bold phrase when only the rest of the footer has words.
    /// </summary>
    public bool HasFooterLead => footerLead.Length > 0;

    public string PreviewNav => previewNav;
    public string PreviewNavSub => previewNavSub;
    /// <summary>
    /// Only a held (non-fitting) row fills previewNavSub, so this is false while a label is
    /// previewed.
    /// </summary>
    public bool HasPreviewNavSub => previewNavSub.Length > 0;
    public string PreviewCaption1 => previewCaption1;
    public string PreviewCaption2 => previewCaption2;
    public string HeldText => heldText;
    public string HeldFoot => heldFoot;

    /// <summary>
    /// Set by UpdateSheetTexts.
    /// </summary>
    public string SheetBig => sheetBig;
    public string SheetWord => sheetWord;

    // ---------- Side panel ----------
    public string SideLine1 => sideLine1;
    public string SideLine2 => sideLine2;
    public string SideLine3 => sideLine3;
    public string PageCaption => pageCaption;
    /// <summary>
    /// Read-only view over the lines kept in pageLines.
    /// </summary>
    public IReadOnlyList<string> PageLines => pageLines;

    /// <summary>
    /// Recomputes every cached text from the current rows, counts, banner, plan and selection, then
    /// hands off to the footer, preview and sheet helpers.
    /// </summary>
    private void UpdateTexts()
    {
        var count = Rows.Count;
        // With no rows the foot shows the empty-labels wording and the labels count stays empty.
        footProducts = count == 0
            ? T(BarcodeLabelsPrintStringKeys.FootEmptyLabels)
            : localiser.Plural(BarcodeLabelsPrintStringKeys.FootProducts, count, Args(("count", formatter.Count(count))));
        // The plural form follows AskedLabels, meaning every label requested. The print button
        // below counts only PrintingLabels.
        footLabels = count == 0
            ? ""
            : localiser.Plural(BarcodeLabelsPrintStringKeys.FootLabels, AskedLabels, Args(("count", formatter.Count(AskedLabels))));
        footHeld = HeldLabels == 0
            ? ""
            : localiser.Text(BarcodeLabelsPrintStringKeys.FootHeld, Args(("count", formatter.Count(HeldLabels))));

        // Each banner case needs its matching object. For example, Goods with a null
        // bannerDocument falls to the empty title. Goods names the party, Count does not, and
        // Promotion shows its end date through BusinessDate.
        bannerTitle = banner switch
        {
            BannerKind.Goods when bannerDocument is { } goods => localiser.Text(
                BarcodeLabelsPrintStringKeys.BannerGoods,
                Args(("number", goods.Number), ("party", goods.PartyName), ("date", formatter.DateOf(goods.At)))),
            BannerKind.Count when bannerDocument is { } counted => localiser.Text(
                BarcodeLabelsPrintStringKeys.BannerCount,
                Args(("number", counted.Number), ("date", formatter.DateOf(counted.At)))),
            BannerKind.Promotion when bannerPromotion is { } promotion => localiser.Text(
                BarcodeLabelsPrintStringKeys.BannerPromotion,
                Args(("name", promotion.Name), ("date", formatter.BusinessDate(promotion.EndsOn)))),
            _ => "",
        };

        // No rows gives the generic caption. A roll counts the labels that will print, so 12
        // printing picks the plural form for 12. Sheets get the save-as-PDF-and-print wording
        // instead.
        printLabel = count == 0
            ? T(BarcodeLabelsPrintStringKeys.PrintLabels)
            : IsRoll
                ? localiser.Plural(BarcodeLabelsPrintStringKeys.PrintCount, PrintingLabels, Args(("count", formatter.Count(PrintingLabels))))
                : T(BarcodeLabelsPrintStringKeys.SavePdfAndPrint);

        // These fill the remaining cached fields from the same state.
        UpdateFooterLine();
        UpdatePreviewTexts();
        UpdateSheetTexts();
    }

    /// <summary>
    /// Picks at most one message, checked in this order: refusal, held labels, run limit, size
    /// gaps, sheet note, then a printer that does not report status. The first match wins. All
    /// three fields are cleared first so an earlier message never lingers, and with no rows the
    /// line stays empty.
    /// </summary>
    private void UpdateFooterLine()
    {
        footerLead = "";
        footerRest = "";
        footerIsWarning = false;
        if (Rows.Count == 0) return;

        if (plan?.Refusal is { } refusal)
        {
            // A refusal is a warning with no bold lead.
            footerRest = WordRefusal(refusal);
            footerIsWarning = true;
            return;
        }

        if (HeldLabels > 0)
        {
            // Two sentences joined by a space. The first gives the held count together with the
            // printing count, and the second gives how many products were held back.
            footerRest = localiser.Plural(BarcodeLabelsPrintStringKeys.HeldFootLabels, HeldLabels,
                             Args(("count", formatter.Count(HeldLabels)), ("printing", formatter.Count(PrintingLabels))))
                         + " "
                         + localiser.Plural(BarcodeLabelsPrintStringKeys.HeldFootProducts, HeldBackProducts,
                             Args(("count", formatter.Count(HeldBackProducts))));
            footerIsWarning = true;
            return;
        }

        if (plan is { DroppedByLimit: > 0 } limited)
        {
            // The maximum shown is the fixed count 500. A plan that dropped 20 labels picks the
            // plural form for 20, with max 500.
            footerRest = localiser.Plural(BarcodeLabelsPrintStringKeys.RunLimit, limited.DroppedByLimit,
                Args(("max", formatter.Count(500)), ("count", formatter.Count(limited.DroppedByLimit))));
            footerIsWarning = true;
            return;
        }

        if (sizeGaps.CodeLabels > 0 || sizeGaps.WordsLabels > 0)
        {
            // When the gaps carry no attribute name, the usual-attribute wording is put in its
            // place.
            var attribute = sizeGaps.Attribute.Length > 0
                ? sizeGaps.Attribute
                : T(BarcodeLabelsPrintStringKeys.SizeAttributeUsual);
            var parts = new List<string>();
            if (sizeGaps.CodeLabels > 0)
            {
                parts.Add(localiser.Plural(BarcodeLabelsPrintStringKeys.SizeCodeMissing, sizeGaps.CodeLabels,
                    Args(("count", formatter.Count(sizeGaps.CodeLabels)), ("attribute", attribute))));
            }
            if (sizeGaps.WordsLabels > 0)
            {
                parts.Add(localiser.Plural(BarcodeLabelsPrintStringKeys.SizeWordsMissing, sizeGaps.WordsLabels,
                    Args(("count", formatter.Count(sizeGaps.WordsLabels)), ("attribute", attribute))));
            }
            // If both code and words are missing, both sentences appear, separated by a space.
            footerRest = string.Join(" ", parts);
            footerIsWarning = true;
            return;
        }

        // The sheet note is plain, not a warning, and has a bold lead.
        if (IsSheet)
        {
            footerLead = T(BarcodeLabelsPrintStringKeys.SheetFoot);
            footerRest = T(BarcodeLabelsPrintStringKeys.SheetFootRest);
            return;
        }

        // This only applies when a printer exists but does not report status, and the lead names
        // that printer. Otherwise the line is left empty.
        if (printer.HasPrinter && !printer.ReportsStatus)
        {
            footerLead = localiser.Text(BarcodeLabelsPrintStringKeys.NotReportedLead, Args(("printer", printer.Name)));
            footerRest = T(BarcodeLabelsPrintStringKeys.NotReportedRest);
        }
    }

    /// <summary>
    /// A LabelFitsNoPage refusal that carries a page states the label size against the usable page
    /// area in millimetres. Any other refusal, including LabelFitsNoPage without a page, lists the
    /// clashing paper sizes.
    /// </summary>
    private string WordRefusal(LabelRunRefusal refusal)
    {
        if (refusal is { Kind: LabelRunRefusalKind.LabelFitsNoPage, Page: { } page })
        {
            return localiser.Text(BarcodeLabelsPrintStringKeys.RefusedNoPage, Args(
                ("width", Millimetres(page.LabelWidthMicrometres)),
                ("height", Millimetres(page.LabelHeightMicrometres)),
                ("usable_width", Millimetres(page.UsableWidthMicrometres)),
                ("usable_height", Millimetres(page.UsableHeightMicrometres))));
        }

        // Sizes are joined with a comma and space, so two papers read "first, second".
        var sizes = string.Join(", ", refusal.Papers.Select(paper => SizeText(paper.WidthMicrometres, paper.HeightMicrometres)));
        return localiser.Text(
            IsRoll ? BarcodeLabelsPrintStringKeys.RefusedMixed : BarcodeLabelsPrintStringKeys.RefusedMixedSheet,
            Args(("sizes", sizes)));
    }

    /// <summary>
    /// Clears every preview field first. No selection or no rows leaves them all empty.
    /// </summary>
    private void UpdatePreviewTexts()
    {
        previewNav = "";
        previewNavSub = "";
        previewCaption1 = "";
        previewCaption2 = "";
        heldText = "";
        heldFoot = "";
        if (selectedRow is not { } row || Rows.Count == 0) return;

        // A row that does not fit shows the held panel instead of a label preview.
        if (!row.Fits)
        {
            var index = Rows.IndexOf(row);
            // Plan rows are matched to Rows by position, so the index is trusted only when both
            // lists have the same count. Otherwise -1 makes HeldPanelText fall back to the row
            // warning.
            var plannedIndex = index >= 0 && plan is { } current && current.Rows.Count == Rows.Count ? index : -1;
            previewNav = T(BarcodeLabelsPrintStringKeys.HeldNav);
            // The row number is 1-based, so the third of five rows reads 3 of 5.
            previewNavSub = localiser.Text(BarcodeLabelsPrintStringKeys.HeldRow,
                Args(("number", formatter.Count(index + 1)), ("total", formatter.Count(Rows.Count))));
            heldText = HeldPanelText(row, plannedIndex);
            // The plural form follows the row's copy count.
            heldFoot = localiser.Plural(BarcodeLabelsPrintStringKeys.HeldFoot, row.Copies,
                Args(("name", row.Name), ("count", formatter.Count(row.Copies))));
            return;
        }

        // A fitting row shows its position among all preview labels.
        previewNav = localiser.Text(BarcodeLabelsPrintStringKeys.PreviewLabelOf,
            Args(("number", formatter.Count(PreviewNumber)), ("total", formatter.Count(PreviewTotal))));
        // A variant is appended after a middle dot.
        var name = row.HasVariant ? row.Name + " · " + row.Variant : row.Name;
        previewCaption1 = localiser.Text(BarcodeLabelsPrintStringKeys.PreviewCaption,
            Args(("name", name), ("copy", formatter.Count(copyIndex)), ("copies", formatter.Count(row.Copies))));
        // previewZoom is scaled to a whole percent. 0.756 gives 76, and because Math.Round
        // defaults to rounding halves to even, 0.125 gives 12. Exactly 100 selects the true-size
        // wording, and anything else selects the scaled wording.
        var percent = (int)Math.Round(previewZoom * 100);
        var sizeArgs = Args(
            ("width", Millimetres(previewMicrometres.Item1)),
            ("height", Millimetres(previewMicrometres.Item2)),
            ("percent", formatter.Count(percent)));
        previewCaption2 = localiser.Text(
            percent == 100 ? BarcodeLabelsPrintStringKeys.PreviewTrueSize : BarcodeLabelsPrintStringKeys.PreviewScaled,
            sizeArgs);
    }

    /// <summary>
    /// Gives the detailed no-barcode message only when the planned index is valid, that plan row is
    /// unsuitable because no barcode fits, and planRequests reaches the same index. The label
    /// design size comes from that request. Any other case returns the row's own warning. The plan
    /// is non-null here because a plannedIndex of 0 or more is only produced when a plan exists.
    /// </summary>
    private string HeldPanelText(BarcodeLabelsPrintRow row, int plannedIndex)
    {
        if (plannedIndex >= 0
            && plan!.Rows[plannedIndex] is { Unsuitable: { Reason: LabelUnsuitableReason.NoBarcodeFits } unsuitable }
            && plannedIndex < planRequests.Count)
        {
            var request = planRequests[plannedIndex];
            return localiser.Text(BarcodeLabelsPrintStringKeys.PreviewNoBarcode, Args(
                ("width", Millimetres(request.Design.WidthMicrometres)),
                ("height", Millimetres(request.Design.HeightMicrometres)),
                ("code", CodeName(unsuitable.CodeType)),
                ("needed", Millimetres(unsuitable.RequiredMicrometres)),
                ("available", Millimetres(unsuitable.AvailableMicrometres))));
        }
        return row.Warning;
    }

    /// <summary>
    /// Maps a code type to its display name. Any type not listed falls to the Code 128 wording.
    /// </summary>
    private string CodeName(LabelCodeType type) => T(type switch
    {
        LabelCodeType.Ean13 => BarcodeLabelsPrintStringKeys.CodeEan13,
        LabelCodeType.Ean8 => BarcodeLabelsPrintStringKeys.CodeEan8,
        LabelCodeType.UpcA => BarcodeLabelsPrintStringKeys.CodeUpcA,
        LabelCodeType.Qr => BarcodeLabelsPrintStringKeys.CodeQr,
        _ => BarcodeLabelsPrintStringKeys.CodeCode128,
    });
}
