
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The lockout wall's words.
/// </summary>
public static class LicenceLockoutStringKeys
{
    // The title line, then the body: one line saying where this computer stands.
    public static readonly ResourceKey Title = ResourceKey.For("lockout.title");
    /// <summary>
    /// One body line per standing of this computer; the wall shows exactly one of these under the
    /// title.
    /// </summary>
    public static readonly ResourceKey BodyElapsed = ResourceKey.For("lockout.body.elapsed");
    public static readonly ResourceKey BodyEnded = ResourceKey.For("lockout.body.ended");
    public static readonly ResourceKey BodyLocked = ResourceKey.For("lockout.body.locked");
    public static readonly ResourceKey BodyNone = ResourceKey.For("lockout.body.none");
    public static readonly ResourceKey BodyNoRecord = ResourceKey.For("lockout.body.no_record");

    // The records heading, then each row's word for where that computer stands.
    public static readonly ResourceKey Records = ResourceKey.For("lockout.records");
    /// <summary>
    /// Row words for each computer in the records list, read alongside the body line above.
    /// </summary>
    public static readonly ResourceKey ClientBoth = ResourceKey.For("lockout.client.both");
    public static readonly ResourceKey ClientEnded = ResourceKey.For("lockout.client.ended");
    public static readonly ResourceKey ClientLocked = ResourceKey.For("lockout.client.locked");
    public static readonly ResourceKey ClientNone = ResourceKey.For("lockout.client.none");
    public static readonly ResourceKey ClientActivate = ResourceKey.For("lockout.client.activate");

    // The ways to reach support.
    public static readonly ResourceKey ByPhone = ResourceKey.For("lockout.by_phone");
    /// <summary>
    /// Support channels offered on the wall, shown after the records.
    /// </summary>
    public static readonly ResourceKey WhatsApp = ResourceKey.For("lockout.whatsapp");
    public static readonly ResourceKey Support = ResourceKey.For("lockout.support");

    // The phone section and its answers.
    public static readonly ResourceKey PhoneTitle = ResourceKey.For("lockout.phone.title");
    /// <summary>
    /// Answers the phone check can give, from not yet to the server failing.
    /// </summary>
    public static readonly ResourceKey AnswerNotYet = ResourceKey.For("lockout.answer.not_yet");
    public static readonly ResourceKey AnswerUnreachable = ResourceKey.For("lockout.answer.unreachable");
    public static readonly ResourceKey AnswerServerError = ResourceKey.For("lockout.answer.server_error");

    // The message drafted to Brarivan's WhatsApp account.
    public static readonly ResourceKey Message = ResourceKey.For("lockout.message");

    // The line the wall reports a computer's standing in.
    public static readonly ResourceKey StatusLocksIn = ResourceKey.For("lockout.status.locks_in");
    /// <summary>
    /// Tomorrow and today have their own keys instead of a count, so the near days read naturally
    /// rather than as "in 1 day" or "in 0 days".
    /// </summary>
    public static readonly ResourceKey StatusLocksTomorrow = ResourceKey.For("lockout.status.locks_tomorrow");
    public static readonly ResourceKey StatusLocksToday = ResourceKey.For("lockout.status.locks_today");
    /// <summary>
    /// The after-sale wording is separate from the countdown keys, so a standing tied to a sale
    /// never shows a day count.
    /// </summary>
    public static readonly ResourceKey StatusAfterSale = ResourceKey.For("lockout.status.after_sale");

    // What the local activation is about to do, said before it happens.
    public static readonly ResourceKey ActivateWarning = ResourceKey.For("lockout.activate.warning");
    /// <summary>
    /// The after-sale form of the warning, chosen when the activation concerns a computer after a
    /// sale.
    /// </summary>
    public static readonly ResourceKey ActivateWarningAfterSale = ResourceKey.For("lockout.activate.warning_after_sale");

    // The standing of one computer's licence and the lockout dates that underlie it.
    public static readonly ResourceKey StateEndedLocksOn = ResourceKey.For("lockout.state.ended_locks_on");
    /// <summary>
    /// Locked out with a date, and a separate form for when no date is known, so the text never
    /// shows an empty date.
    /// </summary>
    public static readonly ResourceKey StateLockedOut = ResourceKey.For("lockout.state.locked_out");
    public static readonly ResourceKey StateLockedOutNoDate = ResourceKey.For("lockout.state.locked_out_no_date");
}
