namespace TalroVia.Presentation.Localisation;

/// <summary>
/// What a bill line says when its allocated amount reaches the product - the shop's sale price set from
/// what a bill paid. A sibling of the bill-line string keys, in its own file.
///
/// <para>The wording is plain on purpose, because it has to make one thing true: whatever the shop sets
/// here is the price its sales are charged at. So a line says what it will do - "sell at X" - not what
/// it is for.</para>
/// </summary>
public static class PurchasePriceStringKeys
{
    /// <summary>Heads the sale-price figure - what each unit sells for until the line raises it.</summary>
    public static readonly ResourceKey HeadPrice = ResourceKey.For("purchases.prices.head_price");

    /// <summary>Heads the MRP figure - the most the line may set.</summary>
    public static readonly ResourceKey HeadMrp = ResourceKey.For("purchases.prices.head_mrp");

    /// <summary>Names the new sale price being entered.</summary>
    public static readonly ResourceKey PriceName = ResourceKey.For("purchases.prices.price_name");

    /// <summary>Names the new MRP being entered.</summary>
    public static readonly ResourceKey MrpName = ResourceKey.For("purchases.prices.mrp_name");

    /// <summary>A price the shop may change - said with the computed suggestion.</summary>
    public static readonly ResourceKey CardEditable = ResourceKey.For("purchases.prices.card_editable");

    /// <summary>A price this line may not change - the card says so and offers no entry for it.</summary>
    public static readonly ResourceKey CardNotAllowed = ResourceKey.For("purchases.prices.card_not_allowed");

    /// <summary>The card's line naming a client whose amount stands in for the bill payment.</summary>
    public static readonly ResourceKey CardClient = ResourceKey.For("purchases.prices.card_client");

    /// <summary>Not a whole money figure.</summary>
    public static readonly ResourceKey ErrorAmount = ResourceKey.For("purchases.prices.error_amount");

    /// <summary>Above the item's MRP.</summary>
    public static readonly ResourceKey ErrorAboveMrp = ResourceKey.For("purchases.prices.error_above_mrp");

    /// <summary>Keeping the current price - said where the shop could have typed nothing.</summary>
    public static readonly ResourceKey HintKeeps = ResourceKey.For("purchases.prices.hint_keeps");

    /// <summary>Using the price the shop has entered.</summary>
    public static readonly ResourceKey HintUse = ResourceKey.For("purchases.prices.hint_use");

    /// <summary>Above the product's MRP - the shop can say so and still apply, for its own deals.</summary>
    public static readonly ResourceKey HintAboveMrp = ResourceKey.For("purchases.prices.hint_above_mrp");

    /// <summary>The same, where the price also leaves a loss.</summary>
    public static readonly ResourceKey HintAboveMrpLoss = ResourceKey.For("purchases.prices.hint_above_mrp_loss");

    /// <summary>Below what the line cost.</summary>
    public static readonly ResourceKey BelowCost = ResourceKey.For("purchases.prices.below_cost");

    /// <summary>The card line below what the line cost, against the MRP.</summary>
    public static readonly ResourceKey BelowCostMrp = ResourceKey.For("purchases.prices.below_cost_mrp");

    /// <summary>Saving it - the stock stays priced at what it cost.</summary>
    public static readonly ResourceKey BelowCostStays = ResourceKey.For("purchases.prices.below_cost_stays");

    /// <summary>Saving it below margin.</summary>
    public static readonly ResourceKey BelowCostSave = ResourceKey.For("purchases.prices.below_cost_save");

    /// <summary>The mark-up the entered amount leaves over a unit of this line's cost.</summary>
    public static readonly ResourceKey Markup = ResourceKey.For("purchases.prices.markup");

    /// <summary>Saving a line that could not be applied.</summary>
    public static readonly ResourceKey LotTick = ResourceKey.For("purchases.prices.lot_tick");

    /// <summary>With why each was refused.</summary>
    public static readonly ResourceKey LotTickDetail = ResourceKey.For("purchases.prices.lot_tick_detail");

    /// <summary>The forms of the toast - one line, two, or every line the table had.</summary>
    public static readonly ResourceKey AppliedOne = ResourceKey.For("purchases.prices.applied_one");

    /// <summary>
    /// The two-line form of the applied toast.
    /// </summary>
    public static readonly ResourceKey AppliedTwo = ResourceKey.For("purchases.prices.applied_two");

    /// <summary>
    /// The form for every line the table had.
    /// </summary>
    public static readonly ResourceKey AppliedMany = ResourceKey.For("purchases.prices.applied_many");

    /// <summary>{n} - {products}: the product's sale price is now X.</summary>
    public static readonly ResourceKey LotsSet = ResourceKey.For("purchases.prices.lots_set");

    /// <summary>The toast's line when the table could not be applied at all.</summary>
    public static readonly ResourceKey Refused = ResourceKey.For("purchases.prices.refused");

    /// <summary>
    /// The per-line refusal reasons listed inside LotsRefused and LotTickDetail.
    /// </summary>
    public static readonly ResourceKey ReasonAboveMrp = ResourceKey.For("purchases.prices.reason_above_mrp");
    public static readonly ResourceKey ReasonNotPermitted = ResourceKey.For("purchases.prices.reason_not_permitted");
    public static readonly ResourceKey ReasonNotHere = ResourceKey.For("purchases.prices.reason_not_here");
    public static readonly ResourceKey ReasonMissing = ResourceKey.For("purchases.prices.reason_missing");
    public static readonly ResourceKey ReasonNegative = ResourceKey.For("purchases.prices.reason_negative");
    public static readonly ResourceKey ReasonRefused = ResourceKey.For("purchases.prices.reason_refused");

    /// <summary>{n} - {lines}: the prices stand as they are: …</summary>
    public static readonly ResourceKey LotsRefused = ResourceKey.For("purchases.prices.lots_refused");

    /// <summary>The toast if the command fails at all.</summary>
    public static readonly ResourceKey ApplyFailed = ResourceKey.For("purchases.prices.apply_failed");

    /// <summary>When saving the price would leave shelf stock below what it cost.</summary>
    public static readonly ResourceKey BelowCostToast = ResourceKey.For("purchases.prices.below_cost_toast");
}
