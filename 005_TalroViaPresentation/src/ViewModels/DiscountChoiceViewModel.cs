/*
 * Backs a dialog that asks which discount sources to apply to sale lines. Load takes a question,
 * clears the ticks and previews the outcome with no sources. Each tick change previews again with
 * the ticked sources, and the choose methods pass a source set to the apply callback. Resolve
 * turns the question lines and the latest preview results into localised labels and rows. A null
 * preview result or a false from apply sets the refusal state exposed through HasRefusal and
 * RefusedText.
 */
using TalroVia.Application.Sales;
using TalroVia.Core.Formatting;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

namespace TalroVia.Presentation.ViewModels;

public sealed record DiscountChoiceRow(string Name, string Before, IReadOnlyList<string> Sources, string Result, string Held, bool IsHeld);

public sealed class DiscountChoiceViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    /// <summary>
    /// Returns per-line results for a source set; a null return is treated as a refusal by Tick.
    /// </summary>
    private readonly Func<DiscountSources, IReadOnlyList<DiscountChoiceResult>> preview;
    /// <summary>
    /// Returns false when the chosen sources are refused, which Answer turns into the refusal
    /// state.
    /// </summary>
    private readonly Func<DiscountSources, bool> apply;
    private DiscountChoiceQuestion question = new([], 0, false);
    private IReadOnlyList<DiscountChoiceResult> results = [];
    private bool tickPromotion;
    private bool tickLine;
    private bool tickGroup;
    private bool tickBill;
    private bool refused;

    public DiscountChoiceViewModel(ILocaliser localiser, IValueFormatter formatter,
        Func<DiscountSources, IReadOnlyList<DiscountChoiceResult>> preview, Func<DiscountSources, bool> apply)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(preview);
        ArgumentNullException.ThrowIfNull(apply);
        this.localiser = localiser;
        this.formatter = formatter;
        this.preview = preview;
        this.apply = apply;
        Title = string.Empty;
        Lead = string.Empty;
        SourcesHeading = string.Empty;
        PromotionLabel = string.Empty;
        LineLabel = string.Empty;
        GroupLabel = string.Empty;
        BillLabel = string.Empty;
        NothingTickedText = string.Empty;
        BestOnlyLabel = string.Empty;
        ApplyAllLabel = string.Empty;
        ApplyTickedLabel = string.Empty;
        RefusedText = string.Empty;
        EnterKey = string.Empty;
        EscKey = string.Empty;
        // Resolve runs here with the empty question, so Rows starts empty.
        Rows = [];
        Resolve();
    }

    public string Title { get; private set; }
    public string Lead { get; private set; }
    public string SourcesHeading { get; private set; }
    public string PromotionLabel { get; private set; }
    public string LineLabel { get; private set; }
    public string GroupLabel { get; private set; }
    public string BillLabel { get; private set; }
    public string NothingTickedText { get; private set; }
    public string BestOnlyLabel { get; private set; }
    public string ApplyAllLabel { get; private set; }
    public string ApplyTickedLabel { get; private set; }
    public string RefusedText { get; private set; }
    public bool HasRefusal => refused;
    public string EnterKey { get; private set; }
    public string EscKey { get; private set; }
    public IReadOnlyList<DiscountChoiceRow> Rows { get; private set; }

    /// <summary>
    /// Promotion, line and group come from the Offered flags, while the bill discount is tested
    /// through BillDiscountPresent instead.
    /// </summary>
    public bool OffersPromotion => (question.Offered & DiscountSources.PromotionOffer) != 0;
    public bool OffersLine => (question.Offered & DiscountSources.LineDiscount) != 0;
    public bool OffersGroup => (question.Offered & DiscountSources.GroupDiscount) != 0;
    public bool OffersBill => question.BillDiscountPresent;

    public bool PromotionTicked
    {
        get => tickPromotion;
        // Every change goes through Tick, which previews again and refreshes.
        set => Tick(ref tickPromotion, value);
    }

    public bool LineTicked
    {
        get => tickLine;
        set => Tick(ref tickLine, value);
    }

    public bool GroupTicked
    {
        get => tickGroup;
        set => Tick(ref tickGroup, value);
    }

    public bool BillTicked
    {
        get => tickBill;
        set => Tick(ref tickBill, value);
    }

    /// <summary>
    /// Counts only ticks for sources on offer, so ticking an unoffered source alone leaves
    /// NothingTicked true.
    /// </summary>
    public bool HasTicked => Ticked != 0;
    public bool NothingTicked => !HasTicked;

    public void Load(DiscountChoiceQuestion newQuestion)
    {
        ArgumentNullException.ThrowIfNull(newQuestion);
        question = newQuestion;
        tickPromotion = false;
        tickLine = false;
        tickGroup = false;
        tickBill = false;
        refused = false;
        // The baseline preview with no extra sources fills the rows before anything is ticked.
        results = preview(DiscountSources.None);
        Refresh();
    }

    public void ChooseBestOnly()
    {
        Answer(DiscountSources.None);
    }

    public void ChooseAll()
    {
        // The bill flag is turned into InvoiceDiscount, so every offered source plus the bill
        // discount when present is applied.
        Answer(question.Offered | (question.BillDiscountPresent ? DiscountSources.InvoiceDiscount : DiscountSources.None));
    }

    public void ChooseTicked()
    {
        Answer(Ticked);
    }

    public void Confirm()
    {
        ChooseTicked();
    }

    protected override void Resolve()
    {
        Title = localiser.Text(DiscountChoiceStringKeys.Title);
        Lead = localiser.Text(DiscountChoiceStringKeys.Lead);
        SourcesHeading = localiser.Text(DiscountChoiceStringKeys.SourcesHeading);
        PromotionLabel = localiser.Text(DiscountChoiceStringKeys.SourcePromotion);
        LineLabel = localiser.Text(DiscountChoiceStringKeys.SourceLine);
        GroupLabel = localiser.Text(DiscountChoiceStringKeys.SourceGroup);
        BillLabel = localiser.Text(DiscountChoiceStringKeys.SourceBill);
        NothingTickedText = localiser.Text(DiscountChoiceStringKeys.NothingTicked);
        BestOnlyLabel = localiser.Text(DiscountChoiceStringKeys.BestOnly);
        ApplyAllLabel = localiser.Text(DiscountChoiceStringKeys.ApplyAll);
        ApplyTickedLabel = localiser.Text(DiscountChoiceStringKeys.ApplyTicked);
        // Refusal text is shown only while refused is set.
        RefusedText = refused ? localiser.Text(DiscountChoiceStringKeys.Refused) : string.Empty;
        EnterKey = SalesText.Chord(localiser, ShortcutChord.Of(ShortcutKey.Enter));
        EscKey = SalesText.Chord(localiser, ShortcutChord.Of(ShortcutKey.Escape));

        List<DiscountChoiceRow> rows = new(question.Lines.Count);
        foreach (DiscountChoiceLine line in question.Lines)
        {
            // Uses the first result with this line's id; when results are null after a refused
            // preview, or no result matches, the row falls back to the line's BestOnly figure.
            DiscountChoiceResult result = results?.FirstOrDefault(candidate => candidate.LineId == line.LineId);
            string amount = formatter.Amount(result?.Figure ?? line.BestOnly);
            bool held = result?.HeldAtMinimum ?? false;
            // Held rows name the capping amount when HeldBy is present, fall back to a plain held
            // word when it is absent, and unheld rows get empty text.
            string heldWord = held
                ? result?.HeldBy is { } ceiling
                    ? localiser.Text(DiscountChoiceStringKeys.RowHeldBy,
                        new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = formatter.Amount(ceiling) })
                    : localiser.Text(DiscountChoiceStringKeys.RowHeld)
                : string.Empty;
            rows.Add(new DiscountChoiceRow(
                line.ProductName,
                localiser.Text(DiscountChoiceStringKeys.RowBefore,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = formatter.Amount(line.Before) }),
                [.. line.Sources.Select(source => localiser.Text(DiscountChoiceStringKeys.RowSource,
                    new Dictionary<string, string>(StringComparer.Ordinal)
                    {
                        ["source"] = SourceName(source.Source),
                        ["amount"] = formatter.Amount(source.Amount)
                    }))],
                localiser.Text(DiscountChoiceStringKeys.RowResult,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = amount }),
                heldWord,
                held));
        }

        Rows = rows;
    }

    /// <summary>
    /// Each tick counts only when its source is offered: a ticked bill box adds InvoiceDiscount
    /// only while a bill discount is present.
    /// </summary>
    private DiscountSources Ticked =>
        (tickPromotion && OffersPromotion ? DiscountSources.PromotionOffer : DiscountSources.None) |
        (tickLine && OffersLine ? DiscountSources.LineDiscount : DiscountSources.None) |
        (tickGroup && OffersGroup ? DiscountSources.GroupDiscount : DiscountSources.None) |
        (tickBill && OffersBill ? DiscountSources.InvoiceDiscount : DiscountSources.None);

    private string SourceName(DiscountSources source)
    {
        // Any source other than promotion, line or group gets the bill label.
        return localiser.Text(source switch
        {
            DiscountSources.PromotionOffer => DiscountChoiceStringKeys.SourcePromotion,
            DiscountSources.LineDiscount => DiscountChoiceStringKeys.SourceLine,
            DiscountSources.GroupDiscount => DiscountChoiceStringKeys.SourceGroup,
            _ => DiscountChoiceStringKeys.SourceBill
        });
    }

    private void Tick(ref bool field, bool value)
    {
        if (field == value)
        {
            return;
        }

        field = value;
        // Cleared first so a successful preview removes an earlier refusal; a null result sets it
        // again.
        refused = false;
        results = preview(Ticked);
        refused = results == null;
        Refresh();
    }

    private void Answer(DiscountSources applied)
    {
        // On success nothing changes here; on refusal the ticks are kept, the refusal flag is set
        // and the view refreshes.
        if (apply(applied))
        {
            return;
        }

        refused = true;
        Refresh();
    }
}
