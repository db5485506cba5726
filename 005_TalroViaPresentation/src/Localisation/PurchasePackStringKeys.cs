namespace TalroVia.Presentation.Localisation;

/// <summary>The keys by which the Packs editor speaks.</summary>
public static class PurchasePackStringKeys
{
    /// <summary>The wording of a supplier's pack.</summary>
    public static readonly ResourceKey Note = ResourceKey.For("purchases.packs.note");

    /// <summary>The figure pack 1's cost in this bill comes to where the bill does not pay for it whole.</summary>
    public static readonly ResourceKey NoteCost = ResourceKey.For("purchases.packs.note_cost");

    /// <summary>The note when another line could not be costed, so none is entered.</summary>
    public static readonly ResourceKey NoteCostHeld = ResourceKey.For("purchases.packs.note_cost_held");

    /// <summary>The label over pack 1's cost and what it breaks into.</summary>
    public static readonly ResourceKey CostUnit = ResourceKey.For("purchases.packs.cost_unit");

    /// <summary>The pack's detail field's caption - what the unit is made of.</summary>
    public static readonly ResourceKey DetailLevel = ResourceKey.For("purchases.packs.detail_level");

    /// <summary>Pack 1's price against every further price - the shop's own words for the two sizes.</summary>
    public static readonly ResourceKey SplitPair = ResourceKey.For("purchases.packs.split_pair");

    /// <summary>Pack 1's stock as it goes to the shelf - its marking and its accounting.</summary>
    public static readonly ResourceKey SentenceBills = ResourceKey.For("purchases.packs.sentence_bills");

    /// <summary>Pack 1 when no pack is billed - stock goes to the shelf without a document billing it.</summary>
    public static readonly ResourceKey SentenceNoBills = ResourceKey.For("purchases.packs.sentence_no_bills");

    /// <summary>The {unit} passed through where a pack's word had not been agreed.</summary>
    public static readonly ResourceKey UnitName = ResourceKey.For("purchases.packs.unit_name");

    /// <summary>The register would not take another pack.</summary>
    public static readonly ResourceKey TooMany = ResourceKey.For("purchases.packs.too_many");

    /// <summary>A found pack that is no longer billed - written with its wording so it is never lost.</summary>
    public static readonly ResourceKey Withdrawn = ResourceKey.For("purchases.packs.withdrawn");

    /// <summary>A scanned code that belongs to an archived product.</summary>
    public static readonly ResourceKey ScanArchived = ResourceKey.For("purchases.packs.scan_archived");

    /// <summary>A scan for a product this bill does not buy - said where it was read.</summary>
    public static readonly ResourceKey ScanNotBought = ResourceKey.For("purchases.packs.scan_not_bought");

    /// <summary>{n} - "no pack for V {n}".</summary>
    public static readonly ResourceKey VNotAvailable = ResourceKey.For("purchases.packs.v_not_available");

    /// <summary>
    /// The form of VNotAvailable that names no value.
    /// </summary>
    public static readonly ResourceKey VNotAvailableAny = ResourceKey.For("purchases.packs.v_not_available_any");

    /// <summary>{n} - V = {n} is not a valid value.</summary>
    public static readonly ResourceKey VInvalid = ResourceKey.For("purchases.packs.v_invalid");

    /// <summary>{n} - V = {n}: total is {q}.</summary>
    public static readonly ResourceKey VTotal = ResourceKey.For("purchases.packs.v_total");

    /// <summary>{units} setting.</summary>
    public static readonly ResourceKey Written = ResourceKey.For("purchases.packs.written");
}
