/*
 * Gathers the cash drawer's resource keys as static fields, grouped by the part of the screen or
 * printout that uses them. Every key text starts with cash., but member names and key texts do not
 * always line up, so search for a catalogue entry by its key text rather than by the member name.
 * Words inside a key are mostly joined by hyphens, and a few use underscores, so new keys should
 * copy the exact spelling of their neighbours. Changing a key text changes what gets looked up,
 * while renaming a member does not.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The cash drawer screen's words: the session, opening and closing, the counted figures,
/// cash in and out, the movement and session lists, and the printed X and Z reports.
/// </summary>
public static class CashStringKeys
{
    public static readonly ResourceKey Title = ResourceKey.For("cash.title");
    public static readonly ResourceKey Intro = ResourceKey.For("cash.intro");

    // The session state.
    public static readonly ResourceKey SessionOpen = ResourceKey.For("cash.session.open");
    public static readonly ResourceKey SessionClosed = ResourceKey.For("cash.session.closed");
    public static readonly ResourceKey NoRegister = ResourceKey.For("cash.session.no-register");
    public static readonly ResourceKey PreviousClose = ResourceKey.For("cash.session.previous-close");

    // Headings.
    public static readonly ResourceKey OpenHeading = ResourceKey.For("cash.open.heading");
    /// <summary>
    /// Each heading keeps its own section in the key text (cash.open, cash.close, cash.report,
    /// cash.count) rather than sharing a heading section.
    /// </summary>
    public static readonly ResourceKey CloseHeading = ResourceKey.For("cash.close.heading");
    public static readonly ResourceKey ReportHeading = ResourceKey.For("cash.report.heading");
    public static readonly ResourceKey CountHeading = ResourceKey.For("cash.count.heading");

    // Opening and closing.
    public static readonly ResourceKey FloatLabel = ResourceKey.For("cash.open.float");
    /// <summary>
    /// Member names and key texts differ here: CountLabel reads cash.close.counted, and OpenLabel
    /// and CloseLabel read the .submit keys. ReasonLabel and NoteLabel sit at cash.reason and
    /// cash.note, with no open or close segment.
    /// </summary>
    public static readonly ResourceKey CountLabel = ResourceKey.For("cash.close.counted");
    public static readonly ResourceKey ReasonLabel = ResourceKey.For("cash.reason");
    public static readonly ResourceKey NoteLabel = ResourceKey.For("cash.note");
    public static readonly ResourceKey OpenLabel = ResourceKey.For("cash.open.submit");
    public static readonly ResourceKey CloseLabel = ResourceKey.For("cash.close.submit");
    /// <summary>
    /// UseTotalLabel reads a cash.count key, not a cash.close one, even though it is listed with
    /// the close keys.
    /// </summary>
    public static readonly ResourceKey UseTotalLabel = ResourceKey.For("cash.count.use-total");
    public static readonly ResourceKey BlindCount = ResourceKey.For("cash.close.blind");
    /// <summary>
    /// Expected is the close form's key. The session figures, the sessions list and the printout
    /// each have their own expected key (FigureExpected, SessionExpectedCaption, PrintExpected), so
    /// rewording one leaves the others unchanged.
    /// </summary>
    public static readonly ResourceKey Expected = ResourceKey.For("cash.close.expected");

    // The variance between counted and expected.
    public static readonly ResourceKey VarianceNone = ResourceKey.For("cash.variance.none");
    /// <summary>
    /// Variance has three separate keys, none, over and short, rather than one key for every case.
    /// </summary>
    public static readonly ResourceKey VarianceOver = ResourceKey.For("cash.variance.over");
    public static readonly ResourceKey VarianceShort = ResourceKey.For("cash.variance.short");

    // Results.
    public static readonly ResourceKey Opened = ResourceKey.For("cash.result.opened");
    public static readonly ResourceKey ClosedSquare = ResourceKey.For("cash.result.closed-square");
    public static readonly ResourceKey ClosedWithVariance = ResourceKey.For("cash.result.closed-variance");

    // Refusals.
    public static readonly ResourceKey AlreadyOpen = ResourceKey.For("cash.refused.already-open");
    /// <summary>
    /// All these refusals share the cash.refused section, and the movement refusals further down
    /// reuse it.
    /// </summary>
    public static readonly ResourceKey NotOpen = ResourceKey.For("cash.refused.not-open");
    public static readonly ResourceKey OpeningReasonRequired = ResourceKey.For("cash.refused.opening-reason");
    public static readonly ResourceKey ClosingReasonRequired = ResourceKey.For("cash.refused.closing-reason");
    public static readonly ResourceKey AmountUnreadable = ResourceKey.For("cash.refused.amount");
    public static readonly ResourceKey NotPermitted = ResourceKey.For("cash.refused.not-permitted");

    // The session's figures.
    public static readonly ResourceKey FigureFloat = ResourceKey.For("cash.figure.float");
    public static readonly ResourceKey FigureGross = ResourceKey.For("cash.figure.gross");
    public static readonly ResourceKey FigureDiscounts = ResourceKey.For("cash.figure.discounts");
    public static readonly ResourceKey FigureNet = ResourceKey.For("cash.figure.net");
    public static readonly ResourceKey FigureTax = ResourceKey.For("cash.figure.tax");
    public static readonly ResourceKey FigureCash = ResourceKey.For("cash.figure.cash");
    public static readonly ResourceKey FigureNonCash = ResourceKey.For("cash.figure.non-cash");
    public static readonly ResourceKey FigureExpected = ResourceKey.For("cash.figure.expected");
    public static readonly ResourceKey FigureExpectedWithheld = ResourceKey.For("cash.figure.expected-withheld");
    /// <summary>
    /// FigureSales and FigureItems read sale-count and item-count in their key texts, which is the
    /// form to search for.
    /// </summary>
    public static readonly ResourceKey FigureSales = ResourceKey.For("cash.figure.sale-count");
    public static readonly ResourceKey FigureItems = ResourceKey.For("cash.figure.item-count");
    public static readonly ResourceKey FigureAverage = ResourceKey.For("cash.figure.average");

    // Cash in and cash out.
    public static readonly ResourceKey CashInHeading = ResourceKey.For("cash.in.heading");
    public static readonly ResourceKey CashOutHeading = ResourceKey.For("cash.out.heading");
    /// <summary>
    /// Movement amount and reason labels sit under the singular cash.movement, while the list keys
    /// below use the plural cash.movements.
    /// </summary>
    public static readonly ResourceKey MovementAmountLabel = ResourceKey.For("cash.movement.amount");
    public static readonly ResourceKey MovementReasonLabel = ResourceKey.For("cash.movement.reason");
    public static readonly ResourceKey CashInSubmit = ResourceKey.For("cash.in.submit");
    public static readonly ResourceKey CashOutSubmit = ResourceKey.For("cash.out.submit");

    // The movements list.
    public static readonly ResourceKey MovementsHeading = ResourceKey.For("cash.movements.heading");
    /// <summary>
    /// The movements list has several separate empty-state keys: empty, none-matched, no-session,
    /// plus none-on-that-till in the filter group. MovementsTruncated is a separate key again.
    /// </summary>
    public static readonly ResourceKey MovementsEmpty = ResourceKey.For("cash.movements.empty");
    public static readonly ResourceKey MovementsNoneMatched = ResourceKey.For("cash.movements.none-matched");
    public static readonly ResourceKey MovementsNoSession = ResourceKey.For("cash.movements.no-session");
    public static readonly ResourceKey MovementsTruncated = ResourceKey.For("cash.movements.truncated");

    // The movements filter.
    public static readonly ResourceKey PeriodLabel = ResourceKey.For("cash.filter.period");
    /// <summary>
    /// The period options share the cash.filter.period prefix, and PeriodLabel is the bare prefix
    /// key itself.
    /// </summary>
    public static readonly ResourceKey PeriodAny = ResourceKey.For("cash.filter.period.any");
    public static readonly ResourceKey PeriodToday = ResourceKey.For("cash.filter.period.today");
    public static readonly ResourceKey PeriodYesterday = ResourceKey.For("cash.filter.period.yesterday");
    public static readonly ResourceKey PeriodThisWeek = ResourceKey.For("cash.filter.period.this-week");
    public static readonly ResourceKey PeriodThisMonth = ResourceKey.For("cash.filter.period.this-month");
    /// <summary>
    /// PersonLabel and TillLabel read cash.filter.user and cash.filter.register; the member names
    /// say person and till, but the key texts do not.
    /// </summary>
    public static readonly ResourceKey PersonLabel = ResourceKey.For("cash.filter.user");
    public static readonly ResourceKey PersonAnyone = ResourceKey.For("cash.filter.user.anyone");
    public static readonly ResourceKey TillLabel = ResourceKey.For("cash.filter.register");
    public static readonly ResourceKey TillThis = ResourceKey.For("cash.filter.register.this");
    /// <summary>
    /// MovementsNoneOnThatTill is listed with the filter keys, but its key text lives under
    /// cash.movements.
    /// </summary>
    public static readonly ResourceKey MovementsNoneOnThatTill = ResourceKey.For("cash.movements.none-on-that-till");

    // The sessions list.
    public static readonly ResourceKey SessionsHeading = ResourceKey.For("cash.sessions.heading");
    /// <summary>
    /// The sessions list uses the plural cash.sessions, which is separate from the singular
    /// cash.session prefix of the state keys above.
    /// </summary>
    public static readonly ResourceKey SessionsEmpty = ResourceKey.For("cash.sessions.empty");
    public static readonly ResourceKey SessionStillOpen = ResourceKey.For("cash.sessions.still-open");
    public static readonly ResourceKey SessionOpenedBy = ResourceKey.For("cash.sessions.opened-by");
    public static readonly ResourceKey SessionClosedBy = ResourceKey.For("cash.sessions.closed-by");
    public static readonly ResourceKey SessionUnknownPerson = ResourceKey.For("cash.sessions.unknown-person");
    public static readonly ResourceKey SessionFloatCaption = ResourceKey.For("cash.sessions.float");
    public static readonly ResourceKey SessionCountedCaption = ResourceKey.For("cash.sessions.counted");
    public static readonly ResourceKey SessionExpectedCaption = ResourceKey.For("cash.sessions.expected");

    // Movement refusals and results.
    public static readonly ResourceKey ExceedsDrawer = ResourceKey.For("cash.refused.exceeds-drawer");
    /// <summary>
    /// NoOpenSession reads cash.refused.no-session, a different key from MovementsNoSession under
    /// cash.movements.
    /// </summary>
    public static readonly ResourceKey NoOpenSession = ResourceKey.For("cash.refused.no-session");
    public static readonly ResourceKey MovementReasonRequired = ResourceKey.For("cash.refused.movement-reason");
    public static readonly ResourceKey CashInRecorded = ResourceKey.For("cash.result.in");
    public static readonly ResourceKey CashOutRecorded = ResourceKey.For("cash.result.out");
    public static readonly ResourceKey ApprovalNeeded = ResourceKey.For("cash.refused.approval");
    /// <summary>
    /// CloseApprovalRefused and ReopenUnavailable sit outside cash.refused, under cash.close and
    /// cash.reopen, and CloseApprovalRefused joins its words with an underscore.
    /// </summary>
    public static readonly ResourceKey CloseApprovalRefused = ResourceKey.For("cash.close.approval_refused");
    public static readonly ResourceKey ReopenUnavailable = ResourceKey.For("cash.reopen.unavailable");

    // The printed X and Z reports.
    public static readonly ResourceKey PrintXHeading = ResourceKey.For("cash.print.x-heading");
    /// <summary>
    /// The print keys sit under cash.print, apart from the on-screen figure keys, so the printout's
    /// float, cash and expected wording can differ from FigureFloat, FigureCash and FigureExpected.
    /// </summary>
    public static readonly ResourceKey PrintZHeading = ResourceKey.For("cash.print.z-heading");
    public static readonly ResourceKey PrintReport = ResourceKey.For("cash.print.report");
    public static readonly ResourceKey PrintDuplicate = ResourceKey.For("cash.print.duplicate");
    public static readonly ResourceKey PrintFloat = ResourceKey.For("cash.print.float");
    public static readonly ResourceKey PrintSales = ResourceKey.For("cash.print.sales");
    public static readonly ResourceKey PrintCash = ResourceKey.For("cash.print.cash");
    public static readonly ResourceKey PrintNonCash = ResourceKey.For("cash.print.non-cash");
    public static readonly ResourceKey PrintRefunded = ResourceKey.For("cash.print.refunded");
    public static readonly ResourceKey PrintExpected = ResourceKey.For("cash.print.expected");
    public static readonly ResourceKey PrintCounted = ResourceKey.For("cash.print.counted");
    public static readonly ResourceKey PrintVariance = ResourceKey.For("cash.print.variance");

    // The movement kind filter and export.
    public static readonly ResourceKey ShowEverything = ResourceKey.For("cash.filter.everything");
    /// <summary>
    /// The kind filter's options and the export keys all sit under cash.filter, so ExportMovements
    /// reads cash.filter.export.
    /// </summary>
    public static readonly ResourceKey OnlyIn = ResourceKey.For("cash.filter.only-in");
    public static readonly ResourceKey OnlyOut = ResourceKey.For("cash.filter.only-out");
    public static readonly ResourceKey ExportMovements = ResourceKey.For("cash.filter.export");
    public static readonly ResourceKey MovementsExported = ResourceKey.For("cash.filter.exported");
    public static readonly ResourceKey MovementsExportRefused = ResourceKey.For("cash.filter.export-refused");
}
