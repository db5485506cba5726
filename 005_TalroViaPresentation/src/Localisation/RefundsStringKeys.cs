namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Refunds' own keys, held apart from <see cref="PrintingStringKeys"/> for one reason: its
/// uniqueness guard compares every wording that shares a file, and a key the catalogue never sends
/// cannot collide with one it did - the file boundary is how a key that is never printed is kept
/// out of the printed catalogue's way.
/// </summary>
public static class RefundsStringKeys
{
    /// <summary>The settings screen's heading.</summary>
    public static readonly ResourceKey SettingsTitle = ResourceKey.For("refunds.settings.title");

    /// <summary>What the whole screen is for, said once.</summary>
    public static readonly ResourceKey SettingsIntro = ResourceKey.For("refunds.settings.intro");

    /// <summary>The money-back path: the label and what offering it means from the next sale.</summary>
    public static readonly ResourceKey MoneyBackLabel = ResourceKey.For("refunds.settings.money_back.label");

    /// <summary>
    /// Explains what turning money-back on means from the next sale onward.
    /// </summary>
    public static readonly ResourceKey MoneyBackNote = ResourceKey.For("refunds.settings.money_back.note");

    /// <summary>
    /// The store-credit path: the label and what it means for the shop to allow it.
    /// </summary>
    public static readonly ResourceKey StoreCreditLabel = ResourceKey.For("refunds.settings.store_credit.label");

    /// <summary>
    /// Explains what allowing store credit means for the shop.
    /// </summary>
    public static readonly ResourceKey StoreCreditNote = ResourceKey.For("refunds.settings.store_credit.note");

    /// <summary>
    /// The expiry setting. Blank means a credit never runs out - the common case for a small shop,
    /// whose customer keeps the note for months - and a number of months is an honest limit.
    /// </summary>
    public static readonly ResourceKey ExpiryLabel = ResourceKey.For("refunds.settings.expiry.label");

    /// <summary>
    /// The hint beside the expiry box. It goes with the rule that a blank box means the credit
    /// never expires.
    /// </summary>
    public static readonly ResourceKey ExpiryHint = ResourceKey.For("refunds.settings.expiry.hint");

    /// <summary>
    /// Replacing the same product is exchange, not refund - it sits apart from the two settings
    /// because it is not one.
    /// </summary>
    public static readonly ResourceKey ExchangeOnlyNote = ResourceKey.For("refunds.settings.exchange_only");

    /// <summary>
    /// The settings screen's save action.
    /// </summary>
    public static readonly ResourceKey Save = ResourceKey.For("refunds.settings.save");

    /// <summary>
    /// A save is confirmed, and an edit that changed nothing is confirmed as no change at all.
    /// </summary>
    public static readonly ResourceKey Saved = ResourceKey.For("refunds.settings.saved");

    /// <summary>
    /// Confirms an edit that changed nothing, so the shop is not told a save took place.
    /// </summary>
    public static readonly ResourceKey NothingChanged = ResourceKey.For("refunds.settings.nothing_changed");

    /// <summary>Why a save was refused.</summary>
    public static readonly ResourceKey RefusedNotPermitted = ResourceKey.For("refunds.settings.refused.not_permitted");

    /// <summary>
    /// The refusal where the device saving is not the coordinator.
    /// </summary>
    public static readonly ResourceKey RefusedNotCoordinator = ResourceKey.For("refunds.settings.refused.not_coordinator");

    /// <summary>The refusal where the edition does not include the refund settings.</summary>
    public static readonly ResourceKey RefusedNotInEdition = ResourceKey.For("refunds.settings.refused.not_in_edition");

    /// <summary>
    /// The refusal for an expiry value that is not accepted.
    /// </summary>
    public static readonly ResourceKey RefusedExpiry = ResourceKey.For("refunds.settings.refused.expiry");

    /// <summary>
    /// Why the refund rail refused to pay money back.
    /// </summary>
    public static readonly ResourceKey RefusedMoneyBack = ResourceKey.For("refunds.refused.money_back");

    /// <summary>
    /// Why the settlement rail refused - nothing was offered to settle. Its own key, not a share of
    /// the credit note screen's.
    /// </summary>
    public static readonly ResourceKey RailNothingOffered = ResourceKey.For("refunds.rail.nothing_offered");
}
