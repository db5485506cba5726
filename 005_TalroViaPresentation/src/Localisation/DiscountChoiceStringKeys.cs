/*
 * Holds the resource keys for the discount-choice window as static readonly fields, each built
 * once from a fixed dotted name when the class is first used. Nearly all of the names share the
 * sales.discount_choice prefix and are grouped by segment into sources, rows and actions, so a new
 * key should keep that prefix and its underscore spelling; one key sits outside it.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Words the window that asks for a choice. Only built when the cashier pressed the key with something
/// selected, so it never names a promotion the way a receipt does — the customer can see those.
/// </summary>
public static class DiscountChoiceStringKeys
{
    public static readonly ResourceKey Title = ResourceKey.For("sales.discount_choice.title");
    public static readonly ResourceKey Lead = ResourceKey.For("sales.discount_choice.lead");
    public static readonly ResourceKey SourcesHeading = ResourceKey.For("sales.discount_choice.sources.heading");
    public static readonly ResourceKey SourcePromotion = ResourceKey.For("sales.discount_choice.source.promotion");
    public static readonly ResourceKey SourceLine = ResourceKey.For("sales.discount_choice.source.line");
    public static readonly ResourceKey SourceGroup = ResourceKey.For("sales.discount_choice.source.group");
    public static readonly ResourceKey SourceBill = ResourceKey.For("sales.discount_choice.source.bill");
    public static readonly ResourceKey NothingTicked = ResourceKey.For("sales.discount_choice.nothing_ticked");
    public static readonly ResourceKey BestOnly = ResourceKey.For("sales.discount_choice.best_only");
    public static readonly ResourceKey ApplyAll = ResourceKey.For("sales.discount_choice.apply_all");
    public static readonly ResourceKey ApplyTicked = ResourceKey.For("sales.discount_choice.apply_ticked");
    public static readonly ResourceKey RowBefore = ResourceKey.For("sales.discount_choice.row.before");
    public static readonly ResourceKey RowSource = ResourceKey.For("sales.discount_choice.row.source");
    public static readonly ResourceKey RowResult = ResourceKey.For("sales.discount_choice.row.result");
    public static readonly ResourceKey RowHeldBy = ResourceKey.For("sales.discount_choice.row.held_by");
    public static readonly ResourceKey RowHeld = ResourceKey.For("sales.discount_choice.row.held");
    public static readonly ResourceKey Refused = ResourceKey.For("sales.discount_choice.refused");
    /// <summary>
    /// Unlike the keys above, this name lies under sales.promotion and uses a hyphen. Renaming the
    /// sales.discount_choice entries does not carry it along, so its string has to be changed on
    /// its own.
    /// </summary>
    public static readonly ResourceKey NotChosen = ResourceKey.For("sales.promotion.not-chosen");
}
