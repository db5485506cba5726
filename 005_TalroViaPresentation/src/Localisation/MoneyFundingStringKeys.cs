/*
 * Holds the resource keys for moving cash into or out of one account, and maps the engine's
 * AccountFundingVerdict to the key a screen shows when a movement is refused. Each key is a static
 * readonly field built once from a dotted "money.funding." id through ResourceKey.For. RefusalFor
 * returns null for Applied and a Refused* or Reason* key for seven named verdicts. Any other
 * value, including one the switch does not list, falls through to RefusedFailed, so a refusal
 * always gets some text rather than null.
 */
using TalroVia.Application.Finance;


namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The keys of the funding routine: the one screen that puts cash INTO a named account or takes
/// cash OUT of one as an owner draw, and the one refusal for every
/// reason the engine names for one that did not happen.
/// </summary>
public static class MoneyFundingStringKeys
{
    /// <summary>
    /// Screen phrases come as In/Out pairs (title, explanation, submit, done, source), and the
    /// caller picks one by direction; this line declares both titles.
    /// </summary>
    public static readonly ResourceKey TitleIn = ResourceKey.For("money.funding.title.in");    public static readonly ResourceKey TitleOut = ResourceKey.For("money.funding.title.out");
    public static readonly ResourceKey ExplainIn = ResourceKey.For("money.funding.explain.in");
    public static readonly ResourceKey ExplainOut = ResourceKey.For("money.funding.explain.out");
    /// <summary>
    /// Immutable and FieldAmount share this line; the amount label starts the field labels, and the
    /// date and note labels follow.
    /// </summary>
    public static readonly ResourceKey Immutable = ResourceKey.For("money.funding.immutable");            public static readonly ResourceKey FieldAmount = ResourceKey.For("money.funding.field.amount");
    public static readonly ResourceKey FieldDate = ResourceKey.For("money.funding.field.date");
    public static readonly ResourceKey FieldNote = ResourceKey.For("money.funding.field.note");
    /// <summary>
    /// BalanceNow and BalanceAfter are two separate keys, one for the balance now and one for the
    /// balance after.
    /// </summary>
    public static readonly ResourceKey BalanceNow = ResourceKey.For("money.funding.balance.now");
    public static readonly ResourceKey BalanceAfter = ResourceKey.For("money.funding.balance.after");
    public static readonly ResourceKey SubmitIn = ResourceKey.For("money.funding.submit.in");
    public static readonly ResourceKey SubmitOut = ResourceKey.For("money.funding.submit.out");
    public static readonly ResourceKey Cancel = ResourceKey.For("money.funding.cancel");

    // --- Why some money cannot be put in or took out ---
    public static readonly ResourceKey ReasonAmount = ResourceKey.For("money.funding.reason.amount");
    /// <summary>
    /// Of the Reason* keys, RefusalFor returns only ReasonDay (for DayInFuture) and
    /// ReasonInsufficient (for InsufficientBalance); it never returns ReasonAmount,
    /// ReasonUnreadable or ReasonEmpty.
    /// </summary>
    public static readonly ResourceKey ReasonUnreadable = ResourceKey.For("money.funding.reason.unreadable");
    public static readonly ResourceKey ReasonDay = ResourceKey.For("money.funding.reason.day");
    public static readonly ResourceKey ReasonInsufficient = ResourceKey.For("money.funding.reason.insufficient");
    public static readonly ResourceKey ReasonEmpty = ResourceKey.For("money.funding.reason.empty");
    /// <summary>
    /// RefusalFor returns RefusedKey for AmountRequired; RefusedPermission and RefusedMainComputer
    /// have no verdict mapped to them in that switch.
    /// </summary>
    public static readonly ResourceKey RefusedKey = ResourceKey.For("money.funding.refused.key");
    public static readonly ResourceKey RefusedTooLarge = ResourceKey.For("money.funding.refused.too_large");
    public static readonly ResourceKey RefusedNote = ResourceKey.For("money.funding.refused.note");
    public static readonly ResourceKey RefusedUnknown = ResourceKey.For("money.funding.refused.unknown");
    public static readonly ResourceKey RefusedArchived = ResourceKey.For("money.funding.refused.archived");
    public static readonly ResourceKey RefusedPermission = ResourceKey.For("money.funding.refused.permission");
    public static readonly ResourceKey RefusedMainComputer = ResourceKey.For("money.funding.refused.main_computer");
    /// <summary>
    /// RefusedFailed is also the switch's fallback, so it covers every verdict the switch does not
    /// name.
    /// </summary>
    public static readonly ResourceKey RefusedFailed = ResourceKey.For("money.funding.refused.failed");

    // --- What the shop does once a movement lands ---
    public static readonly ResourceKey DoneIn = ResourceKey.For("money.funding.done.in");
    public static readonly ResourceKey DoneOut = ResourceKey.For("money.funding.done.out");
    /// <summary>
    /// BelowZero, FixHint and FixLine have no In/Out pair, so the same text serves both directions.
    /// </summary>
    public static readonly ResourceKey BelowZero = ResourceKey.For("money.funding.below_zero");
    public static readonly ResourceKey FixHint = ResourceKey.For("money.funding.fix.hint");
    public static readonly ResourceKey FixLine = ResourceKey.For("money.funding.fix.line");
    public static readonly ResourceKey SourceIn = ResourceKey.For("money.funding.source.in");
    public static readonly ResourceKey SourceOut = ResourceKey.For("money.funding.source.out");

    /// <summary>
    /// The reason a movement was refused, or null when it was not.
    /// </summary>
    public static ResourceKey? RefusalFor(AccountFundingVerdict verdict) => verdict switch
    {
        AccountFundingVerdict.Applied => null,
        AccountFundingVerdict.AmountRequired => RefusedKey,
        AccountFundingVerdict.AmountTooLarge => RefusedTooLarge,
        AccountFundingVerdict.NoteTooLong => RefusedNote,
        AccountFundingVerdict.UnknownAccount => RefusedUnknown,
        AccountFundingVerdict.AccountArchived => RefusedArchived,
        AccountFundingVerdict.DayInFuture => ReasonDay,
        AccountFundingVerdict.InsufficientBalance => ReasonInsufficient,
        _ => RefusedFailed
    };
}
