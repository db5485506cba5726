using TalroVia.Application.Printing;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// One label shape, offered or said-nothing-fits. Offered tiles show
/// the real picture, the format name, its purpose, the mm size and
/// the plain facts (what code, and any text that would leave out).
/// Nothing-fits tiles say their whole reason.
/// </summary>
[EditionFeature(Feature.Labels)]
public sealed class FormatTileViewModel : LocalisedViewModel
{
    /// <summary>
    /// Tile text comes from this localiser, so it follows the current language on every read.
    /// </summary>
    private readonly DesignsWords words;
    private LabelPicturePlan? picture;
    private bool isDrawn;
    private string unavailable = string.Empty;
    private string facts = string.Empty;
    private bool isOffered = true;

    public FormatTileViewModel(
        DesignsWords words, LabelFormat format, LabelStock stock)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(stock);
        this.words = words;
        Format = format;
        Stock = stock;
    }

    public LabelFormat Format { get; }

    public LabelStock Stock { get; }

    public string Name => words.FormatName(Format);

    public string Purpose => words.FormatPurpose(Format);

    /// <summary>Paper width in millimetres.</summary>
    public double PaperWidthMillimetres => Stock.WidthMicrometres / 1000d;

    /// <summary>Paper height in millimetres.</summary>
    public double PaperHeightMillimetres => Stock.HeightMicrometres / 1000d;

    /// <summary>Corner radius in millimetres.</summary>
    public double CornerMillimetres => Stock.CornerMicrometres / 1000d;

    /// <summary>False when the tile says a shape cannot be printed.</summary>
    public bool IsOffered => isOffered;

    /// <summary>False until the picture is drawn.</summary>
    public bool IsDrawn => isDrawn;

    /// <summary>The preview picture (null until drawn or when nothing
    /// fits — the notes speak instead).</summary>
    public LabelPicturePlan? Picture => picture;

    /// <summary>True when there is a picture to draw.</summary>
    public bool HasPicture => picture is not null;

    /// <summary>The multi-sentence reason this shape is not offered
    /// (empty when it is).</summary>
    public string Unavailable => unavailable;

    /// <summary>True when there is a reason to show.</summary>
    public bool HasUnavailable => unavailable.Length > 0;

    /// <summary>The facts every offered tile lists (empty when nothing fits).</summary>
    public string Facts => facts;

    /// <summary>True when there are facts to show.</summary>
    public bool HasFacts => facts.Length > 0;

    /// <summary>
    /// One shape's answer: the picture (or the nothing-fits notes)
    /// and the plain facts about the code and any text left out.
    /// </summary>
    public void Show(LabelDrawing drawing)
    {
        ArgumentNullException.ThrowIfNull(drawing);
        var explanation = drawing.Explanation;
        // Set together with the other fields before one notification, so the view never sees a
        // drawn tile without its picture or notes.
        isDrawn = true;
        isOffered = explanation.IsOffered;
        picture = drawing.Plan;
        // The reason is worded against this tile's own format and paper, so the same reason can
        // read differently per tile.
        unavailable = explanation.Unsuitable is { } reason
            ? words.Unsuitable(reason, Format, Stock)
            : string.Empty;
        // Nothing-fits tiles keep facts empty, so HasFacts and HasUnavailable never both hold for
        // them through this path.
        facts = isOffered ? FactsOf(explanation) : string.Empty;
        // An empty name announces every property at once, since the picture, notes, facts and
        // flags all change together.
        Notify(string.Empty);
    }

    protected override void Resolve()
    {
    }

    private string FactsOf(LabelExplanation explanation)
    {
        string code;
        // A QR line is shown only when the catalogue marks the format as a QR format; otherwise a
        // QR result falls through to the barcode line or the no-code line.
        if (explanation.Qr is { } qr
            && LabelFormatCatalogue.Of(Format).IsQrFormat)
            code = words.Text(
                BarcodeLabelsDesignsStringKeys.FormatQrLine,
                ("side", words.Mm(qr.WidthMicrometres)));
        else if (explanation.Barcode is { } bar)
            code = words.Text(
                BarcodeLabelsDesignsStringKeys.FormatBarcodeLine,
                ("type", words.CodeName(bar.Type)),
                ("width", words.Mm(bar.WidthMicrometres)));
        else
            code = words.Text(BarcodeLabelsDesignsStringKeys.FormatNoBarcode);

        if (explanation.Result is { } result)
        {
            // Fields the user did not choose are not reported as left out; only material the shape
            // could not hold counts.
            var material = result.LeftOut
                .Where(each => each.Reason != LabelLeftOutReason.NoValue)
                .ToArray();
            if (material.Length > 0)
            {
                // Several left-out entries can name the same field, so fields are de-duplicated
                // before joining, e.g. two entries for one field list it once.
                var fields = string.Join(", ", material
                    .Select(each => each.Field)
                    .Distinct()
                    .Select(words.LeftOutName));
                // The left-out note is joined onto the code line, so facts stay one text.
                code = DesignsWords.Join(
                [
                    code,
                    words.Text(
                        BarcodeLabelsDesignsStringKeys.FormatLeavesOut,
                        ("fields", fields)),
                ]);
            }
        }
        return code;
    }
}
