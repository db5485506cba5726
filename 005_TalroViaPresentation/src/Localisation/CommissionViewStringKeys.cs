using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The words of the salesperson's* own page — the link on Reports, the summary, the
/// Entries drill-down — by key. One word for
/// one meaning, checked by the localisation tests.
///
/// The page is part of the same surface as setting someone up as a salesperson: the
/// Salesperson value block, the keypad, the staff page, the chooser. It is read here: the
/// Reports page links to it by a <see cref="ResourceKey"/> + a parameter value.
/// </summary>
[EditionFeature(Feature.SalespersonCommission)]
public static class CommissionViewStringKeys
{
    /// <summary>The link to the page, on the Reports page.</summary>
    public static readonly ResourceKey Link = ResourceKey.For("salesperson.view.link");

    /// <summary>The page's title — both on the summary and on the drill-down's.</summary>
    public static readonly ResourceKey Title = ResourceKey.For("salesperson.view.title");

    /// <summary>
    /// The way back — the head's, the Stock page's <c>◂ Reports home</c> way: a
    /// back-arrow with the words, not the back word alone, because drilling in put a head between
    /// the body and the page it came from and the body no longer covers the page. "Reports home"
    /// rather than "Reports": this line block's <c>Back</c> key is the selling back ladder's,
    /// four languages of it, and keys are not renamed.
    /// </summary>
    public static readonly ResourceKey Back = ResourceKey.For("salesperson.view.back");

    /// <summary>
    /// The head's object in the client's own phrasing — "staff" as named, "salespeople" when
    /// the formidable client is not chosen.
    /// </summary>
    public static readonly ResourceKey Subtitle = ResourceKey.For("salesperson.view.subtitle");

    /// <summary>The name column's head in the list — as the client names the people.</summary>
    public static readonly ResourceKey TableName = ResourceKey.For("salesperson.view.table_name");

    /// <summary>The person's column head in the list.</summary>
    public static readonly ResourceKey ColPerson = ResourceKey.For("salesperson.view.col.person");

    /// <summary>The earned column head — credit as a number, and what else sits on it.</summary>
    public static readonly ResourceKey ColEarned = ResourceKey.For("salesperson.view.col.earned");

    /// <summary>The given-back column head, shown only when it is not empty.</summary>
    public static readonly ResourceKey ColGivenBack = ResourceKey.For("salesperson.view.col.given_back");

    /// <summary>The net column head — what is still owed to the person.</summary>
    public static readonly ResourceKey ColNet = ResourceKey.For("salesperson.view.col.net");

    /// <summary>The settled column head — what was paid, and what else settled has.</summary>
    public static readonly ResourceKey ColSettled = ResourceKey.For("salesperson.view.col.settled");

    /// <summary>The waiting column head — days as a number, and the figure it is about.</summary>
    public static readonly ResourceKey ColWaiting = ResourceKey.For("salesperson.view.col.waiting");

    /// <summary>The body is not showing someone in this month.</summary>
    public static readonly ResourceKey NotOnPay = ResourceKey.For("salesperson.view.not_on_pay");

    /// <summary>"This month." — the caption's parameter.</summary>
    public static readonly ResourceKey NotOnPayNote = ResourceKey.For("salesperson.view.not_on_pay_note");

    /// <summary>The tail after an item block — a column's emptiness is not a statement.</summary>
    public static readonly ResourceKey NotRecovered = ResourceKey.For("salesperson.view.not_recovered");

    /// <summary>"Earned before the page could tell a return from a sale."</summary>
    public static readonly ResourceKey NotRecoveredNote = ResourceKey.For("salesperson.view.not_recovered_note");

    /// <summary>The card's name for credit withheld until the hold period passes.</summary>
    public static readonly ResourceKey Held = ResourceKey.For("salesperson.view.held");

    /// <summary>The note under the held card.</summary>
    public static readonly ResourceKey HeldNote = ResourceKey.For("salesperson.view.held_note");

    /// <summary>The card's name for credit held by someone who has left.</summary>
    public static readonly ResourceKey PayableAfterLeaving = ResourceKey.For("salesperson.view.payable_after_leaving");

    /// <summary>Does not count in the no-returns rate — money by definition.</summary>
    public static readonly ResourceKey PayableAfterLeavingNote = ResourceKey.For("salesperson.view.payable_after_leaving_note");

    /// <summary>The per-person pay-out button name on the held card.</summary>
    public static readonly ResourceKey PayAfterLeavingButton = ResourceKey.For("salesperson.view.pay_after_leaving");

    /// <summary>The pay-out button's Automation name — needs the person's name.</summary>
    public static readonly ResourceKey PayAfterLeavingName = ResourceKey.For("salesperson.view.pay_after_leaving_name");

    /// <summary>"Waiting, so far — {n}". "{n}" is the longest waiting time, in weeks.</summary>
    public static readonly ResourceKey WaitingCount = ResourceKey.For("salesperson.view.waiting_count");

    /// <summary>A person with coming credit and nothing settled yet.</summary>
    public static readonly ResourceKey NothingSettled = ResourceKey.For("salesperson.view.nothing_settled");

    /// <summary>The Automation name of a person's block — needs the name.</summary>
    public static readonly ResourceKey OpenName = ResourceKey.For("salesperson.view.open_name");

    /// <summary>The footer — count, then the shop's month in money.</summary>
    public static readonly ResourceKey Totals = ResourceKey.For("salesperson.view.totals");

    /// <summary>No salespeople — not a problem, not a bill.</summary>
    public static readonly ResourceKey Empty = ResourceKey.For("salesperson.view.empty");

    /// <summary>The Automation name of the 1 / 3 / 6 / 12 months control.</summary>
    public static readonly ResourceKey DurationName = ResourceKey.For("salesperson.view.duration_name");

    /// <summary>The drill-down's name on the head.</summary>
    public static readonly ResourceKey EntriesBack = ResourceKey.For("salesperson.view.entries.back");

    /// <summary>The drill-down's title — the person's name interpolated.</summary>
    public static readonly ResourceKey EntriesTitle = ResourceKey.For("salesperson.view.entries.title");

    /// <summary>The drill-down list's name for its screen reader.</summary>
    public static readonly ResourceKey EntriesTableName = ResourceKey.For("salesperson.view.entries.table_name");

    /// <summary>The body is not showing anyone.</summary>
    public static readonly ResourceKey EntriesEmpty = ResourceKey.For("salesperson.view.entries.empty");

    /// <summary>"{n} entries not shown." — the recovery line's count parameter.</summary>
    public static readonly ResourceKey EntriesMore = ResourceKey.For("salesperson.view.entries.more");

    /// <summary>A column of the entry list — the sale and how it is read.</summary>
    public static readonly ResourceKey ColSale = ResourceKey.For("salesperson.view.col.sale");

    /// <summary>A column of the entry list — the day the sale was dated.</summary>
    public static readonly ResourceKey ColDay = ResourceKey.For("salesperson.view.col.day");

    /// <summary>A column of the entry list — its kind and its statement.</summary>
    public static readonly ResourceKey ColKind = ResourceKey.For("salesperson.view.col.kind");

    /// <summary>A column of the entry list — the amount the rate was taken from.</summary>
    public static readonly ResourceKey ColBase = ResourceKey.For("salesperson.view.col.base");

    /// <summary>A column of the entry list — the person's rate at the time.</summary>
    public static readonly ResourceKey ColRate = ResourceKey.For("salesperson.view.col.rate");

    /// <summary>A column of the entry list — what the line means in money.</summary>
    public static readonly ResourceKey ColAmount = ResourceKey.For("salesperson.view.col.amount");

    /// <summary>A column of the entry list — where the line rides to, or "—".</summary>
    public static readonly ResourceKey ColPayslip = ResourceKey.For("salesperson.view.col.payslip");

    /// <summary>An entry that has not entered a payslip — "Waiting.".</summary>
    public static readonly ResourceKey EntryWaiting = ResourceKey.For("salesperson.view.entry.waiting");

    /// <summary>A line's word for the period's own earning — "Earned".</summary>
    public static readonly ResourceKey KindSale = ResourceKey.For("salesperson.view.kind.sale");

    /// <summary>A line's word for a return inside the period — "Returned".</summary>
    public static readonly ResourceKey KindReturn = ResourceKey.For("salesperson.view.kind.return");

    /// <summary>A line's word for a sale struck out with its return — "Void".</summary>
    public static readonly ResourceKey KindVoid = ResourceKey.For("salesperson.view.kind.void");

    /// <summary>A line's word for an entry put back.</summary>
    public static readonly ResourceKey KindRestored = ResourceKey.For("salesperson.view.kind.restored");

    /// <summary>"Rate" — a word, not the abbreviation of the rate columns.</summary>
    public static readonly ResourceKey RateText = ResourceKey.For("salesperson.view.rate");

    /// <summary>A flat line's basis — "Each".</summary>
    public static readonly ResourceKey PerSale = ResourceKey.For("salesperson.view.per_sale");
}
