using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// One line of the checks on a finished size — pure arithmetic over this stock and the
/// available samples, no window involved, so it's the part a test goes through.
///
/// Every line answers the same two questions — what is needed, and what is there — and an
/// EAN that's too wide is still named *with the size* it would fit in.
/// </summary>
[EditionFeature(Feature.CustomLabels)]
public sealed record FitRowViewModel(bool IsOk, string Title, string Detail);

[EditionFeature(Feature.CustomLabels)]
public static class LabelSizeFit
{
    /// <summary>The code is printed as a short number, so its fit is judged on that.</summary>
    public const int ShortCodeDigits = 8;

    /// <summary>The fit lines for this stock: the EAN, the short code, the QR code, and how
    /// many formats are offered.</summary>
    public static IReadOnlyList<FitRowViewModel> Compute(
        DesignedLabelComposer composer,
        DesignsWords words,
        LabelStock stock,
        int dotsPerInch,
        LabelPreviewSampleSet samples)
    {
        ArgumentNullException.ThrowIfNull(composer);
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(samples);

        var sample = samples.General;
        var safe = MarginMicrometres(stock.WidthMicrometres, stock.HeightMicrometres);
        // The usable width is the stock width less the margin on both sides. A 38 mm roll with its
        // 1.5 mm margin leaves 35,000 µm.
        var usable = stock.WidthMicrometres - (2 * safe);
        var output = LabelDesignDrawing.OutputFor(stock, dotsPerInch);
        var rows = new List<FitRowViewModel>();

        // — the code: what the barcode needs, and whether it fits the usable width.
        var code = LabelCodes.Choose(sample.Subject.Barcode, LabelCodeType.Ean13, usable, dotsPerInch);
        if (code is not null)
        {
            var need = words.Mm(code.Fit.RequiredMicrometres);
            var have = words.Mm(usable);

            rows.Add(code.Fit.Fits
                ? new FitRowViewModel(true,
                    words.Text(BarcodeLabelsDesignsStringKeys.AddFitEanTitle),
                    words.Text(BarcodeLabelsDesignsStringKeys.AddFitEanOk, ("need", need), ("available", have)))
                : new FitRowViewModel(false,
                    words.Text(BarcodeLabelsDesignsStringKeys.AddFitEanTitle),
                    words.Text(BarcodeLabelsDesignsStringKeys.AddFitEanNo,
                        ("need", need), ("available", have),
                        ("wider", words.Mm(RoundUp(code.Fit.RequiredMicrometres + (2 * safe), 100))))));
        }

        // — the serial code, fitted as a short number: the same two questions, on that number
        // rather than the raw serial code behind it.
        var serialCode = LabelCodes.Choose(new string('0', ShortCodeDigits), LabelCodeType.Code128, usable, dotsPerInch);
        if (serialCode is not null)
        {
            var need = words.Mm(serialCode.Fit.RequiredMicrometres);
            var have = words.Mm(usable);

            rows.Add(new FitRowViewModel(
                serialCode.Fit.Fits,
                words.Text(BarcodeLabelsDesignsStringKeys.AddFitCodeTitle,
                    ("digits", words.Formatter.Count(ShortCodeDigits))),
                serialCode.Fit.Fits
                    ? words.Text(BarcodeLabelsDesignsStringKeys.AddFitCodeOk,
                        ("need", need), ("available", have))
                    : words.Text(BarcodeLabelsDesignsStringKeys.AddFitCodeNo,
                        ("need", need), ("available", have))));
        }

        // — the QR code: whether one is drawn on this stock, and the side it gets.
        var noCode = WithCode(stock);
        // The QR check runs on fixed choices, so its answer depends on the stock and sample alone
        // and not on what the user picked.
        var qrChoices = new LabelChoices(new[] { LabelShownField.Name, LabelShownField.Price },
            LabelTextSize.Medium, LabelCodeValue.Sku,
            true, LabelCodeValue.Sku, "|", "", null, LabelTextSize.Medium, LabelNameMode.FullName);
        var qrExplanation = composer.Explain(LabelDesignDrawing.RequestFor(LabelFormat.QrCode, noCode, qrChoices, sample.Subject), output);
        var longest = qrExplanation.Qr;

        // A null Qr from the explanation means no QR code is drawn on this stock, and that gives
        // the failing row.
        rows.Add((longest is not null)
            ? new FitRowViewModel(true,
                words.Text(BarcodeLabelsDesignsStringKeys.AddFitQrTitle),
                words.Text(BarcodeLabelsDesignsStringKeys.AddFitQrOk, ("side", words.Mm(longest.WidthMicrometres))))
            : new FitRowViewModel(false,
                words.Text(BarcodeLabelsDesignsStringKeys.AddFitQrTitle),
                words.Text(BarcodeLabelsDesignsStringKeys.AddFitQrNo)));

        // — the job itself: how many of the things the design makes fit this label. Naming
        // what fits isn't enough if nothing can be printed.
        var fitting = 0;
        foreach (var info in LabelFormatCatalogue.All)
        {
            // Each format is judged on its own default choices and its own sample, so one format's
            // sample can't hide another's fit.
            var explanation = composer.Explain(
                LabelDesignDrawing.RequestFor(info.Format, noCode,
                    LabelFormatCatalogue.DefaultChoices(info.Format), samples.For(info.Format).Subject),
                output);
            if (explanation.IsOffered)
            {
                fitting++;
            }
        }

        // This row passes only if at least one format is offered; zero offered makes the whole
        // size unusable.
        rows.Add(new FitRowViewModel(
            fitting > 0,
            words.Text(BarcodeLabelsDesignsStringKeys.AddFitFormatsTitle,
                ("offered", words.Formatter.Count(fitting)), ("total", words.Formatter.Count(LabelFormatCatalogue.All.Count)))
            ,
            words.Text(BarcodeLabelsDesignsStringKeys.AddFitFormatsText, ("product", sample.Subject.Product.Name))));

        return rows;
    }

    /// <summary>
    /// One and a half millimetres on a 38 × 25 roll, three on a 100 × 150 sheet — a fixed
    /// margin leaves a small label no room for a barcode at all.
    /// </summary>
    public static int MarginMicrometres(int widthMicrometres, int heightMicrometres)
        => Math.Clamp((int)(((Math.Min(widthMicrometres, heightMicrometres) * 6L) + 25_000) / 50_000) * 500, 1_500, 3_000);

    /// <summary>
    /// The same stock under the code "proposed".
    /// </summary>
    private static LabelStock WithCode(LabelStock stock) => stock with { Code = "proposed" };

    /// <summary>
    /// Rounds a non-negative value up to the next multiple of step: (40,250 + 99) / 100 * 100 =
    /// 40,300.
    /// </summary>
    private static int RoundUp(int value, int step) => (value + step - 1) / step * step;
}
