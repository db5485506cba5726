namespace TalroVia.Presentation.ViewModels;

using TalroVia.Application.Catalog;
using TalroVia.Application.Catalog.Search;

using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;

using TalroVia.Core.Quantities;
using TalroVia.Core.Search;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Sales;

/// <summary>
/// One result row in the product search — a card, not a word or a line.
/// Carries the row's unit, its price stepped to that unit's instances, live
/// stock, and the flags that decorate it: an open box, a price still to be added,
/// a pack that cannot be broken open.
/// </summary>
public sealed class SearchResultViewModel : LocalisedViewModel
{
    private PlannedRow? plan;
    private bool textBuilt;
/// <summary>
/// The planned row's kind; a row bound straight to a product hit reads as
/// <see cref="SearchRowKind.Product"/>.
/// </summary>
public SearchRowKind Kind => this.plan?.Kind ?? SearchRowKind.Product;

    private ProductHit hit;
    private readonly PackText? packWords;
    private readonly Func<bool>? refusesWhenEmpty;

private IReadOnlyList<TextSegment> nameSegments = [];
private IReadOnlyList<TextSegment> detailSegments = [];
private IReadOnlyList<OptionChip> optionChips = [];
private string leadLabel = string.Empty;

    /// <summary>
    /// Planned-row bind, so a divider renders its heading rather than the candidate inside it. Section 3.9.
    /// </summary>
    internal SearchResultViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        PlannedRow row,
        bool isSelected,
        PackText? packWords,
        Func<bool>? refusesWhenEmpty)
        : this(localiser, formatter, row.Hit, isSelected, packWords, refusesWhenEmpty) => this.Bind(row, isSelected);

    /// <summary>One result row for the given product hit.</summary>
    public SearchResultViewModel(
        ILocaliser localiser, IValueFormatter formatter, ProductHit hit, bool isSelected,
        PackText? packWords = null, Func<bool>? refusesWhenEmpty = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        this.Localiser = localiser;
        this.Formatter = formatter;
        this.hit = hit;
        this.packWords = packWords;
        this.refusesWhenEmpty = refusesWhenEmpty;
        this.IsSelected = isSelected;
        this.ProductName = string.Empty;
        this.Sku = string.Empty;
        this.PriceText = string.Empty;
        this.SelectionLabel = string.Empty;
        this.NoPriceLabel = string.Empty;
        this.StockText = string.Empty;
        this.StockConditionLabel = string.Empty;
        this.OptionsLabel = string.Empty;
        this.LooseBadge = string.Empty;
        this.RowContents = string.Empty;
        this.RowName = string.Empty;
        // Every string property is set to empty before Resolve, so nothing is read as null. The
        // planned-row constructor then binds again, which runs Resolve a second time with the plan
        // in place.
        this.Resolve();
    }

    /// <summary>The shell's localiser.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>The shell's value formatter.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>The result's product UUID — the value to recall when it is chosen.</summary>
    public Guid Uid => this.hit.Uid;

    /// <summary>
    /// Stable across rebinds — section 3.8. The pack branch keys on the pack's level;
    /// the base branch keys on the product itself. A planned divider and the synthetic
    /// "show all" row use fixed/derived keys.
    /// </summary>
    public Guid RowKey
    {
        get
        {
            // The plan's kind decides the key first. The fallback below covers rows bound straight
            // to a hit.
            if (this.plan is { Kind: var kind })
            {
                return kind switch
                {
                    SearchRowKind.Divider => Guid.Empty,
                    SearchRowKind.ShowAll => ShowAllKey(this.plan.Family!.Uid),
                    _ => this.hit.Pack?.LevelUid ?? this.hit.Uid,
                };
            }

            // A row bound without a plan (the public Bind) keys the same way as a planned
            // candidate: on the pack level when there is a pack, otherwise on the product.
            return this.hit.Pack?.LevelUid ?? this.hit.Uid;
        }
    }

    /// <summary>The pack row's contents phrase; empty on a base or unpacked row.</summary>
    public string RowContents { get; private set; }

    /// <summary>The row's name, naming its pack unit on a pack row.</summary>
    public string RowName { get; private set; }

    /// <summary>The product's display name.</summary>
    public string ProductName { get; private set; }

    /// <summary>The product's SKU.</summary>
    public string Sku { get; private set; }

    /// <summary>The formatted price, or the no-price label.</summary>
    public string PriceText { get; private set; }

    /// <summary>Whether this row is the highlighted one.</summary>
    public bool IsSelected { get; private set; }

    /// <summary>The marker drawn in front of the highlighted row.</summary>
    public string SelectionIndicator => this.IsSelected ? "▸" : string.Empty;

    /// <summary>The localised "selected" label; empty when not selected.</summary>
    public string SelectionLabel { get; private set; }

    private string NoPriceLabel { get; set; }

    /// <summary>
    /// The synthetic <see cref="SearchRowKind.ShowAll"/> row's key: the family's own uid with
    /// its low byte inverted, so it keys apart from the family's own uid.
    /// </summary>
    private static Guid ShowAllKey(Guid family)
    {
        byte[] bytes = family.ToByteArray();
        // Inverting every bit of byte 15 gives a key that is never equal to the family's own uid,
        // is reversible, and is the same for the same family on every rebind, so the "show all"
        // row keeps one stable key while the list is rebuilt.
        bytes[15] ^= 0xFF;
        return new Guid(bytes);
    }

    /// <summary>
    /// Build-once, NOT build-at-bind — section 3.9. The highlighted text is built the first
    /// time it is read and rebuilt only after the row is bound again.
    /// </summary>
    private void EnsureText()
    {
        if (this.textBuilt)
        {
            return;
        }

        // The flag is set before any work, so the early returns below for dividers, "show all" and
        // option rows still count as built until the next bind.
        this.textBuilt = true;
        this.nameSegments = [];
        this.detailSegments = [];
        this.optionChips = [];
        this.leadLabel = string.Empty;
        PlannedRow? planned = this.plan;
        // A row bound without a plan also ends up with empty name and detail segments and no lead
        // label. Dividers and "show all" rows carry no product text at all.
        if (planned is null || planned.Kind is SearchRowKind.Divider or SearchRowKind.ShowAll)
        {
            return;
        }

        ProductHighlight? marks = planned.Highlight;
        if (planned.Kind is SearchRowKind.Option)
        {
            // The option row is just its own chips on one line.
            this.optionChips = [.. this.hit.OptionWords.Select(word => new OptionChip(
                [new TextSegment(word, marks?.Fields.Any(each => each.Field == HighlightField.Options
                    && string.Equals(each.Text, word, StringComparison.Ordinal)) is true)]))];
            return;
        }

        // The name spans are used only when the highlight's text matches the displayed name
        // exactly. Spans measured against different text would mark the wrong characters, so any
        // mismatch falls back to plain text.
        this.nameSegments = marks?.Name is { } title && string.Equals(title.Text, this.ProductName, StringComparison.Ordinal) ? SearchText.Of(this.ProductName, title.Spans) : SearchText.Plain(this.ProductName);

        List<IReadOnlyList<TextSegment>> parts = [];
        FieldHighlight? lead = marks?.Lead;
        if (lead is not null)
        {
            // A close match has no type of its own — it may be the name, a brand or any
            // other field — so it names itself; the reason lands in its own language.
            this.leadLabel = LabelOf(lead.Field, lead.Text);
            if (lead.Field == HighlightField.CloseMatch)
            {
                string sentence = this.Localiser.Text(
                    FindProductStringKeys.CloseMatchSentence,
                    new Dictionary<string, string> { ["word"] = lead.Text });
                // The localised sentence may reword or inflect the word. If it is not found
                // verbatim, the whole sentence is shown unmarked instead of guessing where the
                // word is.
                int at = sentence.IndexOf(lead.Text, StringComparison.Ordinal);
                parts.Add(at < 0
                    ? SearchText.Plain(sentence)
                    : SearchText.Of(sentence, [new HighlightSpan(at, lead.Text.Length)]));
            }
            else
            {
                parts.Add(SearchText.Of(lead.Text, lead.Spans));
            }
        }

        if (this.hit.Pack is { } detailPack)
        {
            // A pack row's detail carries its contents, so the ladder reads on its own.
            parts.Add(SearchText.Plain(this.ContentsLine(detailPack)));
        }

        parts.Add(Field(marks, HighlightField.Brand, this.hit.Brand, lead));
        parts.Add(Field(marks, HighlightField.Category, this.hit.Category, lead));

        // The SKU belongs to a product, not to a pack.
        if (this.hit.Pack is null)
        {
            // The lead is passed as null here, so the SKU is never hidden because the lead also
            // matched on it.
            parts.Add(Field(marks, HighlightField.Sku, this.hit.Sku, lead: null));
        }

        this.detailSegments = SearchText.Join(parts, this.Localiser.Text(FindProductStringKeys.DetailSeparator));
    }

    private static IReadOnlyList<TextSegment> Field(
        ProductHighlight? marks, HighlightField field, string text, FieldHighlight? lead)
    {
        // An empty field adds nothing, and a field that already matched as the lead is left out so
        // the same text is not shown twice on the detail line.
        if (text.Length == 0 || (lead is not null && lead.Field == field))
        {
            return [];
        }

        FieldHighlight? mark = marks?.Of(field);
        return mark is not null && string.Equals(mark.Text, text, StringComparison.Ordinal)
            ? SearchText.Of(text, mark.Spans) : SearchText.Plain(text);
    }

    /// <summary>The pack's contents phrase for the detail line, inner count included.</summary>
    private string ContentsLine(PackRow pack)
    {
        if (this.packWords is null)
        {
            return string.Empty;
        }

        string contents = this.Localiser.Text(SalesEntryStringKeys.PacksRowContents, new Dictionary<string, string>
        {
            ["count"] = this.Formatter.Count(pack.Factor),
            ["unit"] = this.packWords.Words(pack.OwnUnitCode, pack.Factor is 1L),
        });

        // The inner phrase appears only when there is both a positive inner count and an inner
        // unit code. Otherwise only the outer contents are named.
        return pack.InnerCount <= 0 || pack.InnerUnitCode.Length == 0
            ? this.Localiser.Text(FindProductStringKeys.Contents, new Dictionary<string, string> { ["contents"] = contents })
            : this.Localiser.Text(FindProductStringKeys.ContentsInner, new Dictionary<string, string>
            {
                ["contents"] = contents,
                ["inner"] = this.Localiser.Text(SalesEntryStringKeys.PacksRowContents, new Dictionary<string, string>
                {
                    ["count"] = this.Formatter.Count(pack.InnerCount),
                    ["unit"] = this.packWords.Words(pack.InnerUnitCode, pack.InnerCount is 1L),
                }),
            });
    }

    /// <summary>
    /// Only an all-ASCII-digit value is labelled IMEI, and anything else under that field is
    /// labelled serial. An empty text also counts as all digits. Any field not listed falls back to
    /// the close-match label.
    /// </summary>
    private string LabelOf(HighlightField field, string text) => this.Localiser.Text(field switch
    {
        HighlightField.Brand => FindProductStringKeys.LabelBrand,
        HighlightField.Category => FindProductStringKeys.LabelCategory,
        HighlightField.GenericName => FindProductStringKeys.LabelGenericName,
        HighlightField.SaltComposition => FindProductStringKeys.LabelSalt,
        HighlightField.Tag => FindProductStringKeys.LabelTag,
        HighlightField.Barcode => FindProductStringKeys.LabelBarcode,
        HighlightField.DeviceCode => text.All(char.IsAsciiDigit) ? FindProductStringKeys.LabelImei : FindProductStringKeys.LabelSerial,
        _ => FindProductStringKeys.LabelCloseMatch,
    });

    /// <summary>Whether this row is a plain product candidate.</summary>
internal bool IsProductRow => this.Kind == SearchRowKind.Product;

/// <summary>Whether this row is a collapsible family header.</summary>
public bool IsFamilyRow => this.Kind == SearchRowKind.Family;

/// <summary>Whether this row is an indented option variant under an expanded family.</summary>
public bool IsOptionRow => this.Kind == SearchRowKind.Option;

/// <summary>Whether this row is a PLANNED DIVIDER — a heading, never a candidate; section 3.9.</summary>
public bool IsDividerRow => this.Kind == SearchRowKind.Divider;

/// <summary>Whether this row is the synthetic <see cref="SearchRowKind.ShowAll"/> link; section 3.13.</summary>
public bool IsShowAllRow => this.Kind == SearchRowKind.ShowAll;

/// <summary>Whether a keyboard step or pointer click may land on this row — everything but a divider (3.9).</summary>
public bool IsSelectable => this.Kind != SearchRowKind.Divider;

/// <summary>Whether the gallery LEADS this row's bed with an image gap — an icon, or a photo (3.13).</summary>
public bool ShowsTile => this.IsFamilyRow || (this.IsProductRow && !this.HasPackLabel);

/// <summary>Whether this family row is the expanded one — drives the header's open chevron (3.12).</summary>
internal bool IsExpanded => this.plan?.Kind is SearchRowKind.Family && this.plan.IsExpanded;

/// <summary>Whether this family row is collapsed — drives its single right-pointing chevron.</summary>
public bool ShowsClosedChevron => this.IsFamilyRow && !this.IsExpanded;

/// <summary>Whether this family row is expanded — drives its single downward chevron.</summary>
public bool ShowsOpenChevron => this.IsFamilyRow && this.IsExpanded;

/// <summary>The family uid of the planned row, when it belongs to a family.</summary>
internal Guid? FamilyUid => this.plan?.Family?.Uid;

/// <summary>Whether this option row is one of this family's matched options — it CARRIES the text/number hit (3.11).</summary>
public bool IsMatchedOption => this.plan is { Kind: SearchRowKind.Option, IsMatched: true };

/// <summary>Whether this row carries a pack label to decorate the bed with.</summary>
public bool HasPackLabel => this.PackLabel.Length > 0;

/// <summary>
/// The ladder position the label and bed hue key off — 0/1/2 pick the hue, 3+ shares the
/// last. A row without a pack reads as position 0.
/// </summary>
public bool IsPackLevel0 => this.HasPackLabel && this.PackPosition == 0;

/// <summary>Whether this pack row is the pack one level above the base.</summary>
public bool IsPackLevel1 => this.HasPackLabel && this.PackPosition == 1;

/// <summary>Whether this pack row is two levels above the base.</summary>
public bool IsPackLevel2 => this.HasPackLabel && this.PackPosition == 2;

/// <summary>Whether this pack row is box level or deeper — all share one hue.</summary>
public bool IsPackLevel3 => this.HasPackLabel && this.PackPosition >= 3;

/// <summary>
/// A row without a pack reads as position 0. The IsPackLevel flags also require a pack label, so
/// such a row takes no pack hue.
/// </summary>
private int PackPosition => this.hit.Pack?.Position ?? 0;

/// <summary>Whether this row carries a per-instance price to decorate the bed with.</summary>
public bool HasPerUnit => this.PerUnitText.Length > 0;

/// <summary>The label naming why the row matched; empty when it matched on its name.</summary>
public string LeadLabel
{
    get
    {
        this.EnsureText();
        return this.leadLabel;
    }
}

/// <summary>Whether there is a match label to show.</summary>
public bool HasLeadLabel => this.LeadLabel.Length > 0;

/// <summary>The product name, split into highlighted and plain segments.</summary>
public IReadOnlyList<TextSegment> NameSegments
{
    get
    {
        this.EnsureText();
        return this.nameSegments;
    }
}

/// <summary>The detail line, split into highlighted and plain segments.</summary>
public IReadOnlyList<TextSegment> DetailSegments
{
    get
    {
        this.EnsureText();
        return this.detailSegments;
    }
}

/// <summary>The option row's chips.</summary>
public IReadOnlyList<OptionChip> OptionChips
{
    get
    {
        this.EnsureText();
        return this.optionChips;
    }
}

/// <summary>The pack row's unit — BOX — upper-cased.</summary>
public string PackLabel { get; private set; } = string.Empty;

/// <summary>The stepped per-instance price, "₱35 / piece" — below the bold price.</summary>
public string PerUnitText { get; private set; } = string.Empty;

/// <summary>The pack unit's localized word used in the row's name.</summary>
private string packWord = string.Empty;

    /// <summary>The family's presentation chip, "4 OPTIONS" / "2 of 4 OPTIONS match" — section 3.12.</summary>
public string FamilyChip { get; private set; } = string.Empty;

/// <summary>The planned divider's section heading; empty on a candidate row (section 3.9).</summary>
public string DividerText { get; private set; } = string.Empty;

/// <summary>The synthetic row's "showing" words; empty on a candidate row (sections 3.12/3.13).</summary>
public string ShowingText { get; private set; } = string.Empty;

/// <summary>The synthetic row's "Show all" link text; empty on a candidate row (3.13).</summary>
public string ShowAllLinkText { get; private set; } = string.Empty;

    /// <summary>"Count + unit" stock figure, or empty when stock is untracked.</summary>
    public string StockText { get; private set; }

    /// <summary>Whether there is a stock figure to show at all.</summary>
    public bool HasStock => this.StockText.Length > 0;

    /// <summary>"Low stock" for a product at or below its reorder level; empty otherwise.</summary>
    public string StockConditionLabel { get; private set; }

    /// <summary>Whether there is a stock condition to flag to the cashier.</summary>
    public bool HasStockCondition => this.StockConditionLabel.Length > 0;

    /// <summary>Whether the row's stock is out — the red state.</summary>
    public bool IsOutOfStock => this.hit.Condition == StockCondition.OutOfStock || this.IsBlocked;

    /// <summary>
    /// Whether the product's pack is partly out, so the full pack cannot be sold
    /// (section 4.6.7) — the row is greyed and refused, never removed, because it
    /// is a sellable pack and a pack bought back will make it sellable again.
    /// </summary>
    public bool IsBlocked { get; private set; }

    /// <summary>The blocked row's reason; empty when the row is fine.</summary>
    public string BlockedReason { get; private set; } = string.Empty;

    /// <summary>Whether there is a reason to show on a blocked row.</summary>
    public bool HasBlockedReason => this.BlockedReason.Length > 0;

    /// <summary>Whether the row's stock is low — the amber state.</summary>
    public bool IsLowStock => this.hit.Condition == StockCondition.LowStock;

    /// <summary>"Available variants" badge shown on a row that has variants to choose from.</summary>
    public string OptionsLabel { get; private set; }

    /// <summary>Whether the row offers variant choices (the badge appears).</summary>
    public bool HasOptions => this.hit.HasVariants && !this.IsFamilyRow;

    /// <summary>Whether this product is opened on use rather than added whole — the loose badge.</summary>
    public bool IsLoose => this.hit.CapturesQuantityOnAdd;

    /// <summary>The loose badge label, localised.</summary>
    public string LooseBadge { get; private set; } = string.Empty;

    /// <summary>Amber "Incomplete" badge shown when the product has no retail price set.</summary>
    public bool IsIncomplete => !this.hit.HasVariants && this.hit.IsIncomplete && this.hit.RetailPrice is not { IsZero: false };

    /// <summary>The result's match tier — drives its badge and ordering.</summary>
    public SearchMatchTier MatchTier => this.hit.MatchTier;

    /// <summary>
    /// Rebinds the card to a new product and highlight state — the results
    /// list repaints in place as keystrokes arrive rather than tearing its rows down.
    /// </summary>
    public void Bind(ProductHit current, bool isSelected)
    {
        // Clearing the plan makes the row read as a plain Product with hit-derived keys. It also
        // means ResolveCounter leaves every pack and family decoration empty.
        this.plan = null;
        this.BindCore(current, isSelected);
    }

    /// <summary>Rebinds the card to a planned row and highlight state.</summary>
    internal void Bind(PlannedRow row, bool isSelected)
    {
        // The plan is set before BindCore, so Resolve and ResolveCounter see the new row's kind.
        this.plan = row;
        this.BindCore(row.Hit, isSelected);
    }

    private void BindCore(ProductHit current, bool isSelected)
    {
        this.hit = current;
        this.IsSelected = isSelected;
        this.Resolve();
    }

    /// <summary>
    /// Re-labels the card for its current highlight state without rebinding — section
    /// 3.9's selection move repaints two visible cards, not the whole list.
    /// </summary>
    public void Highlight(bool isSelected)
    {
        // This updates only the selection state. The hit, the plan and the built text are left
        // alone.
        this.IsSelected = isSelected;
        this.Refresh();
    }

    /// <summary>
    /// The product name, with the family's parent title in front of the option
    /// values — section 3.9. A variant reads "PARENT / VARIANT" instead of the bare
    /// variant name.
    /// </summary>
    internal static string DisplayName(ILocaliser localiser, ProductHit hit) => string.IsNullOrEmpty(hit.ParentName) || hit.OptionWords.Count <= 0 ? hit.Name : localiser.Text(SalesEntryStringKeys.SearchVariantRow, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["parent"] = hit.ParentName,
            ["option"] = string.Join(localiser.Text(SalesEntryStringKeys.VariantSeparator), hit.OptionWords),
        });

    /// <summary>
    /// The planned-row resolution: reset on every bind — the synthetic planned rows and a
    /// plain base candidate must never inherit a neighbour's pack state — then derived from
    /// the planned row or the candidate's own <see cref="PackRow"/>. The price steps to the
    /// row's own unit.
    /// </summary>
    private void ResolveCounter()
    {
        // Clearing the flag is what makes EnsureText rebuild. Without it, a rebound card would
        // keep the previous product's highlighted segments.
        this.textBuilt = false;
        this.PackLabel = string.Empty;
        this.PerUnitText = string.Empty;
        this.FamilyChip = string.Empty;
        this.DividerText = string.Empty;
        this.ShowingText = string.Empty;
        this.ShowAllLinkText = string.Empty;
        this.leadLabel = string.Empty;
        PlannedRow? planned = this.plan;
        if (planned is null)
        {
            return;
        }

        if (planned.Kind is SearchRowKind.Divider)
        {
            this.DividerText = planned.DividerText;
            return;
        }

        if (planned.Kind is SearchRowKind.ShowAll)
        {
            // "showing 30 of 512" + an inline link (section 3.13).
            this.ShowingText = this.Localiser.Text(
                FindProductStringKeys.FamilyShowing,
                new Dictionary<string, string> { ["matched"] = this.Formatter.Count(planned.Matched) });
            this.ShowAllLinkText = this.Localiser.Text(
                FindProductStringKeys.FamilyShowAll,
                new Dictionary<string, string> { ["count"] = this.Formatter.Count(planned.OptionCount) });
            return;
        }

        if (planned.Kind is SearchRowKind.Family)
        {
            // Always wears its count — "4 OPTIONS", or "2 OF 4 OPTIONS MATCH" for a
            // partial one — so a product and a family never look alike.
            this.FamilyChip = planned.IsPartial
                ? this.Localiser.Text(
                      FindProductStringKeys.FamilyOptionsMatch,
                      new Dictionary<string, string>
                      {
                          ["matched"] = this.Formatter.Count(planned.Matched),
                          ["count"] = this.Formatter.Count(planned.OptionCount),
                      })
                : this.Localiser.Text(
                      FindProductStringKeys.FamilyOptions,
                      new Dictionary<string, string> { ["count"] = this.Formatter.Count(planned.OptionCount) });

            // This replaces the hit's own price that Resolve set, so a family header always shows
            // the family aggregate or the no-price label.
            this.PriceText = this.FamilyPrice(planned);
            return;
        }

        PackRow? pack = this.hit.Pack;
        // Without pack words, no pack label, per-unit price or contents phrase can be worded, so
        // the row stays undecorated.
        if (pack is null || this.packWords is null)
        {
            return;
        }

        // The pill name is upper-cased with the invariant culture, so the casing does not vary
        // with the current UI culture.
        this.PackLabel = this.packWords.PillName(pack.UnitCode).ToUpperInvariant();
        // A base level or a factor of 1 already shows its per-instance price as the main price, so
        // the second line is skipped.
        if (!pack.IsBase && pack.Factor > 1L && this.hit.RetailPrice is { } retail)
        {
            // The price is divided by the factor and kept to four decimals, with halves rounded
            // away from zero before formatting. For example, 420 over a factor of 12 gives 35, and
            // 100 over 3 gives 33.3333.
            decimal perUnit = Math.Round(
                retail.ToDecimal() / pack.Factor,
                4,
                MidpointRounding.AwayFromZero);
            this.PerUnitText = this.Localiser.Text(
                FindProductStringKeys.PerUnit,
                new Dictionary<string, string>
                {
                    ["price"] = SalesText.Amount(this.Formatter, Money.FromDecimal(perUnit, retail.Currency)),
                    ["unit"] = this.packWords.Words(pack.OwnUnitCode, one: true),
                });
        }
    }

    /// <summary>
    /// The collapsed family header's single price: one value when the lowest and highest
    /// option prices agree, else a "low – high" range keyed off the family's aggregates;
    /// the no-price label when either is missing.
    /// </summary>
private string FamilyPrice(PlannedRow row)
    {
        Money low;
        Money high;
        // Both aggregates are required. If either one is missing, the no-price label is shown
        // rather than a one-sided range.
        if (row.Family?.LowestPrice is { } family0 && row.Family?.HighestPrice is { } family1)
        {
            low = family0;
            high = family1;
        }
        else
        {
            return this.Localiser.Text(SalesEntryStringKeys.ResultNoPrice);
        }

        // Equal low and high collapse to one amount. Otherwise the low bound is formatted through
        // SalesText.Amount and the high bound through AmountPlain.
        return low == high
            ? SalesText.Amount(this.Formatter, low)
            : this.Localiser.Text(
                      FindProductStringKeys.PriceRange,
                      new Dictionary<string, string>
                      {
                          ["low"] = SalesText.Amount(this.Formatter, low),
                          ["high"] = this.Formatter.AmountPlain(high),
                      });
    }

    /// <summary>Recomputes the localised labels, the price format and the status decorations from the current culture.</summary>
    protected override void Resolve()
    {
        // The parent title is added only when there is a parent name and at least one option word.
        // Otherwise the bare name is shown.
        this.ProductName = DisplayName(this.Localiser, this.hit);
        this.Sku = this.hit.Sku;
        this.NoPriceLabel = this.Localiser.Text(SalesEntryStringKeys.ResultNoPrice);
        // A zero price is treated like a missing one and shows the no-price label.
        this.PriceText = this.hit.RetailPrice is { IsZero: false } price ? SalesText.Amount(this.Formatter, price) : this.NoPriceLabel;
        this.SelectionLabel = this.IsSelected ? this.Localiser.Text(SalesEntryStringKeys.ResultSelected) : string.Empty;
        // Null stock means untracked. The text stays empty and HasStock turns false.
        this.StockText = this.hit.AvailableStock is { } stock
            ? this.packWords is null ? SalesText.QuantityWithUnit(this.Formatter, stock)
                : this.Localiser.Text(SalesEntryStringKeys.ResultStockCount, new Dictionary<string, string>
                {
                    ["available"] = this.packWords.StockFigure(stock),
                }) : string.Empty;

        // A product whose rolled-up pack stock is gone cannot sell its full packs
        // (section 4.6.7), so its row is greyed and refused — found, never removed.
        // A family that holds the stock is always refused: sell one of its variants.
        this.IsBlocked = this.hit.FamilyHoldsStock
            ? true
            : this.refusesWhenEmpty?.Invoke() is true && this.hit.AvailableStock is { } blockedStock && blockedStock.ToDecimal() <= 0;
        // The family case takes its own reason ahead of the general blocked reason, and an
        // unblocked row gets an empty reason.
        this.BlockedReason = this.hit.FamilyHoldsStock
            ? this.Localiser.Text(SalesEntryStringKeys.ResultFamilyHoldsStockReason)
            : this.IsBlocked ? this.Localiser.Text(SalesEntryStringKeys.ResultBlockedReason) : string.Empty;

        // The labels are checked in order: family holds stock, then blocked, then the hit's own
        // condition. A blocked row therefore shows "blocked" even if the hit is also low or out.
        this.StockConditionLabel = this.hit.FamilyHoldsStock
            ? this.Localiser.Text(SalesEntryStringKeys.ResultFamilyHoldsStock)
            : this.IsBlocked ? this.Localiser.Text(SalesEntryStringKeys.ResultBlocked) : this.hit.Condition switch
        {
            StockCondition.LowStock => this.Localiser.Text(SalesEntryStringKeys.ResultLowStock),
            StockCondition.OutOfStock => this.Localiser.Text(SalesEntryStringKeys.ResultOutOfStock),
            _ => string.Empty,
        };

        // The pack name and contents are reset first, so a row without a pack never keeps a
        // neighbour's values after a rebind.
        this.packWord = string.Empty;
        this.RowContents = string.Empty;
        if (this.hit.Pack is { } pack && this.packWords is not null)
        {
            // The row is the product AT THIS LEVEL — the name carries its own unit,
            // so the ladder reads at a glance instead of four answers to one query.
            this.packWord = this.Localiser.Text(
                SalesEntryStringKeys.PacksRowUnit,
                new Dictionary<string, string> { ["unit"] = this.packWords.PillName(pack.UnitCode) });
            // A base level names its unit but has no contents phrase.
            if (!pack.IsBase)
            {
                this.RowContents = this.Localiser.Text(SalesEntryStringKeys.PacksRowContents, new Dictionary<string, string>
                {
                    ["count"] = this.Formatter.Count(pack.Factor),
                    ["unit"] = this.packWords.Words(pack.OwnUnitCode, pack.Factor is 1L),
                });
            }
        }

        // A non-empty pack word is only set inside the block above, where both the pack and the
        // pack words exist, so both dereferences here have a value.
        this.RowName = this.packWord.Length == 0
            ? this.ProductName : this.Localiser.Text(SalesEntryStringKeys.PacksRowName, new Dictionary<string, string>
            {
                ["name"] = this.ProductName,
                ["unit"] = this.packWords!.PillName(this.hit.Pack!.UnitCode),
            });
        this.OptionsLabel = this.Localiser.Text(SalesEntryStringKeys.SearchHasOptions);
        this.LooseBadge = this.Localiser.Text(SalesEntryStringKeys.ResultLoose);
        this.IncompleteLabel = this.Localiser.Text(ProductsPageStringKeys.StatusIncomplete);
        // This must run after the price and name are set above. For a family row it overwrites
        // PriceText with the family's range, and it clears textBuilt so the next read of the
        // segments rebuilds them against the new hit.
        this.ResolveCounter();
    }

    /// <summary>Amber "Incomplete" badge label, localised.</summary>
    public string IncompleteLabel { get; private set; } = string.Empty;
}
