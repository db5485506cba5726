/*
 * Holds the card settlement tab's localisation keys as static readonly ResourceKey fields built
 * from money.card resource names. A Labels table maps twelve card_-prefixed screen codes to some
 * of those fields with ordinal comparison. RefusalFor maps each CardSettlementVerdict it knows to
 * a refusal key, returning null for Applied and throwing ArgumentOutOfRangeException for any other
 * value.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The Card Settlement tab's own sentences: the fee, the delay, the settlement mode, the waiting card sales and
/// their approval.
/// </summary>
public static class MoneyCardSettlementStringKeys
{
    public static readonly ResourceKey Heading = ResourceKey.For("money.card.heading");
    public static readonly ResourceKey FeeLabel = ResourceKey.For("money.card.fee_label");
    public static readonly ResourceKey FeeHint = ResourceKey.For("money.card.fee_hint");
    public static readonly ResourceKey DelayLabel = ResourceKey.For("money.card.delay_label");
    public static readonly ResourceKey DelayHint = ResourceKey.For("money.card.delay_hint");
    public static readonly ResourceKey DelayUnit = ResourceKey.For("money.card.delay_unit");
    public static readonly ResourceKey ModeLabel = ResourceKey.For("money.card.mode_label");
    /// <summary>
    /// Of the mode keys, only ModeLabel is in Labels, as card_mode_label. The three mode names and
    /// their hints must be read as fields.
    /// </summary>
    public static readonly ResourceKey ModeAutomatic = ResourceKey.For("money.card.mode_automatic");
    public static readonly ResourceKey ModeApproval = ResourceKey.For("money.card.mode_approval");
    public static readonly ResourceKey ModeManual = ResourceKey.For("money.card.mode_manual");
    public static readonly ResourceKey ModeAutomaticHint = ResourceKey.For("money.card.mode_automatic_hint");
    public static readonly ResourceKey ModeApprovalHint = ResourceKey.For("money.card.mode_approval_hint");
    public static readonly ResourceKey ModeManualHint = ResourceKey.For("money.card.mode_manual_hint");
    /// <summary>
    /// FeeUnreadable and DelayUnreadable have no Labels entry.
    /// </summary>
    public static readonly ResourceKey FeeUnreadable = ResourceKey.For("money.card.fee_unreadable");
    public static readonly ResourceKey DelayUnreadable = ResourceKey.For("money.card.delay_unreadable");
    public static readonly ResourceKey WaitingHeading = ResourceKey.For("money.card.waiting_heading");
    public static readonly ResourceKey WaitingHint = ResourceKey.For("money.card.waiting_hint");
    /// <summary>
    /// These keys are for each waiting card sale's row. RowHoldsLess appears alongside
    /// RefusedHoldsLess, which is returned for CardSettlementVerdict.CardHoldsLess.
    /// </summary>
    public static readonly ResourceKey RowTitle = ResourceKey.For("money.card.row_title");
    public static readonly ResourceKey RowFigures = ResourceKey.For("money.card.row_figures");
    public static readonly ResourceKey RowDue = ResourceKey.For("money.card.row_due");
    public static readonly ResourceKey RowHoldsLess = ResourceKey.For("money.card.row_holds_less");
    public static readonly ResourceKey ReceivedLabel = ResourceKey.For("money.card.received_label");
    public static readonly ResourceKey Approve = ResourceKey.For("money.card.approve");
    public static readonly ResourceKey Skip = ResourceKey.For("money.card.skip");
    /// <summary>
    /// Approved, Skipped, ReceivedUnreadable and NotPermitted are outside Labels. NotPermitted is
    /// also not among the verdict keys that RefusalFor returns.
    /// </summary>
    public static readonly ResourceKey Approved = ResourceKey.For("money.card.approved");
    public static readonly ResourceKey Skipped = ResourceKey.For("money.card.skipped");
    public static readonly ResourceKey ReceivedUnreadable = ResourceKey.For("money.card.received_unreadable");
    public static readonly ResourceKey NotPermitted = ResourceKey.For("money.card.not_permitted");

    /// <summary>
    /// The visible label keys, keyed by their screen codes.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyDictionary<string, ResourceKey> Labels { get; } =
        new System.Collections.Generic.Dictionary<string, ResourceKey>(System.StringComparer.Ordinal)
        {
            ["card_heading"] = Heading,
            ["card_fee_label"] = FeeLabel,
            ["card_fee_hint"] = FeeHint,
            ["card_delay_label"] = DelayLabel,
            ["card_delay_hint"] = DelayHint,
            ["card_delay_unit"] = DelayUnit,
            ["card_mode_label"] = ModeLabel,
            ["card_waiting_heading"] = WaitingHeading,
            ["card_waiting_hint"] = WaitingHint,
            ["card_received_label"] = ReceivedLabel,
            ["card_approve"] = Approve,
            ["card_skip"] = Skip,
        };

    /// <summary>The refusal key for a card settlement verdict, or null for an approved one. A verdict with no
    /// sentence throws.</summary>
    public static ResourceKey? RefusalFor(TalroVia.Application.Finance.CardSettlementVerdict verdict) =>
        verdict switch
        {
            TalroVia.Application.Finance.CardSettlementVerdict.Applied => null,
            TalroVia.Application.Finance.CardSettlementVerdict.Unknown => RefusedUnknown,
            TalroVia.Application.Finance.CardSettlementVerdict.NotWaiting => RefusedNotWaiting,
            TalroVia.Application.Finance.CardSettlementVerdict.CardHoldsLess => RefusedHoldsLess,
            TalroVia.Application.Finance.CardSettlementVerdict.ReceivedInvalid => RefusedReceivedInvalid,
            TalroVia.Application.Finance.CardSettlementVerdict.AccountUnavailable => RefusedAccountUnavailable,
            TalroVia.Application.Finance.CardSettlementVerdict.NoNumberingSeries => RefusedNoNumbering,
            _ => throw new System.ArgumentOutOfRangeException(
                nameof(verdict),
                verdict,
                "A card settlement verdict with no sentence."),
        };

    /// <summary>
    /// RefusalFor above returns these six keys. For example, CardHoldsLess gives RefusedHoldsLess,
    /// named money.card.refused.holds_less. NoNumberingSeries maps to RefusedNoNumbering, whose
    /// name is shorter than the verdict's. Labels is declared after the fields it reads, so they
    /// are set before it is built. RefusalFor is a method, so it is unaffected by where it is
    /// declared.
    /// </summary>
    public static readonly ResourceKey RefusedUnknown = ResourceKey.For("money.card.refused.unknown");
    public static readonly ResourceKey RefusedNotWaiting = ResourceKey.For("money.card.refused.not_waiting");
    public static readonly ResourceKey RefusedHoldsLess = ResourceKey.For("money.card.refused.holds_less");
    public static readonly ResourceKey RefusedReceivedInvalid = ResourceKey.For("money.card.refused.received_invalid");
    public static readonly ResourceKey RefusedAccountUnavailable = ResourceKey.For("money.card.refused.account_unavailable");
    public static readonly ResourceKey RefusedNoNumbering = ResourceKey.For("money.card.refused.no_numbering");
}
