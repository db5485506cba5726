/*
 * Fills the hooks of a shared give form for two ways of paying money out: an advance and a loan.
 * Describe builds the give button text, any advisory and the summary sentence from the chosen
 * person and the parsed amount, and it can clear the valid flag. WriteAsync sends the matching
 * command with the chosen account, the trimmed note and the request key, and Done words the notice
 * with the returned number. The loan form adds an instalment and a first repayment day. Each
 * constructor calls Resolve last, the loan one only after startsOn is set.
 */
using System.Runtime.CompilerServices;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Views;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>Giving an advance. It has nothing to do with time, so it has no range and it can go
/// today or yesterday.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class GiveAdvanceViewModel : PayGiveViewModel
{
    public GiveAdvanceViewModel(
        StaffPayPageServices services,
        PayWording wording,
        IPayPageHost host)
        : base(services, wording, host) =>
        Resolve();

    public string Title => Words["adv_title"];

    /// <summary>
    /// Rebuilds PersonInfo from the chosen row; with nobody chosen it is blanked.
    /// </summary>
    protected override void OnPersonChanged()
    {
        PayListRow? chosen = Person;
        if (chosen is null)
        {
            PersonInfo = string.Empty;
            return;
        }

        string first = PayWording.FirstName(chosen.Name);
        TalroVia.Core.Monetary.Money balance = chosen.Balances.Pay;
        // A negative balance means the person owes, and it is negated so the amount shows as
        // positive: a balance of -50 is worded as owing 50.
        string state = balance.IsZero ? Words["adv_state_clear"]
            : balance.IsNegative
                ? Wording.Text(StaffPayStringKeys.AdvStateOwes,
                    ("amount", Wording.Money(-balance)))
                : Wording.Text(StaffPayStringKeys.AdvStateOwed,
                    ("amount", Wording.Money(balance)));

        // With a refusal, or with no next start day, there is no worked range to describe, so the
        // text leaves out the earned amount and the range.
        var frozen = chosen.Refusal.HasValue || chosen.NextFrom is null;
        PersonInfo = frozen
            ? Wording.Text(StaffPayStringKeys.AdvInfoNone,
                ("first", first), ("state", state))
            : Wording.Text(StaffPayStringKeys.AdvInfo,
                ("first", first),
                ("amount", Wording.Money(chosen.EarnedSince)),
                ("range", Wording.Range(chosen.NextFrom!.Value, Services.Today())),
                ("state", state));
    }

    protected override void Describe(
        PayListRow? person, Money? amount, ref bool valid)
    {
        // The button text is set even when no person is chosen, so the button never keeps a stale
        // amount.
        GiveText = amount is null
            ? Words["adv_give_none"]
            : Wording.Text(StaffPayStringKeys.AdvGive,
                ("amount", Wording.Money(amount.Value)));

        // The advisory and sentence need both a person and an amount.
        if (person is null || amount is null) { return; }

        string first = PayWording.FirstName(person.Name);
        // Over what has been worked is allowed, but it is said
        if (!person.Refusal.HasValue && amount.Value > person.EarnedSince)
        {
            // This only warns and leaves valid untouched, so giving more than was earned is still
            // allowed.
            Advisory = Wording.Text(StaffPayStringKeys.AdvMore,
                ("amount", Wording.Money(amount.Value)),
                ("earned", Wording.Money(person.EarnedSince)),
                ("first", first));
        }

        // An advance does not touch the worked range at all, so it says nothing about days:
        // it says where its owed amount will stand
        string sentence = Wording.Text(StaffPayStringKeys.AdvSentText,
            ("first", first),
            ("total", Wording.Money(person.Balances.Advance + amount.Value)));
        // The sentence gives the advance total after this one is added, for example 200 already
        // owed plus 50 shows 250.
        SetAccountSentence(SelectedAccount, amount.Value, sentence);
    }

    /// <summary>
    /// No cancellation token is passed, so the write cannot be cancelled from here.
    /// </summary>
    protected override Task<GuardedOutcome<PayOutcome>> WriteAsync(
        UserActor actor, PayListRow person, Money amount, AccountChoice account) =>
        Services.Advance.InvokeAsync(
            actor, new GiveAdvance(
                person.StaffUid, amount, account.Uid, NoteText.Trim(), RequestKey),
            default);

    protected override string Done(PayListRow person, Money amount, string number) =>
        Wording.Text(StaffPayStringKeys.NoticeAdvance,
            ("amount", Wording.Money(amount)),
            ("name", person.Name), ("number", number));

    protected override void ResolveForm()
    {
        // Does nothing while the form is closed; when open, the person text is rebuilt before
        // Recompute.
        if (IsOpen) { OnPersonChanged(); Recompute(); }
    }
}

/// <summary>Giving a loan, with the instalment and the first day of repayment.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class GiveLoanViewModel : PayGiveViewModel
{
    private string instalmentText = string.Empty;
    /// <summary>
    /// This is stored as a plain date, so the form always has a start day even though the bound
    /// property is nullable.
    /// </summary>
    private DateOnly startsOn;
    private string instalmentMessage = string.Empty;

    public GiveLoanViewModel(
        StaffPayPageServices services,
        PayWording wording,
        IPayPageHost host)
        : base(services, wording, host)
    {
        // Repayment starts today until the page says otherwise
        startsOn = services.Today();
        Resolve();
    }

    public string Title => Words["loan_title"];
    public TalroVia.Core.Input.IInputRule DateRule => Wording.DateRule;

    /// <summary>How much comes off each pay.</summary>
    public string InstalmentText
    {
        get => instalmentText;
        set
        {
            instalmentText = value ?? string.Empty;
            Notify(nameof(InstalmentText));
            // Every edit revalidates the whole form straight away.
            Recompute();
        }
    }

    /// <summary>The first day of repayment.</summary>
    public DateOnly? StartsOn
    {
        get => startsOn;
        set
        {
            // A null from a cleared date picker is ignored, and the last chosen day stays.
            if (value is { } chosen)
            {
                startsOn = chosen;
                Notify(nameof(StartsOn));
            }
        }
    }

    public string InstalmentMessage => instalmentMessage;
    public bool HasInstalmentMessage => instalmentMessage.Length > 0;

    protected override void OnOpening()
    {
        // Each opening clears the instalment and moves repayment back to today.
        instalmentText = string.Empty;
        instalmentMessage = string.Empty;
        startsOn = Services.Today();
    }

    protected override void Describe(
        PayListRow? person, Money? amount, ref bool valid)
    {
        // The message is cleared first, so only a fault found in this pass is shown.
        instalmentMessage = string.Empty;
        GiveText = amount is null
            ? Words["loan_give_none"]
            : Wording.Text(StaffPayStringKeys.LoanGive,
                ("amount", Wording.Money(amount.Value)));

        // A blank instalment fails parsing and makes the form invalid, but shows no message; only
        // text that does not parse gets one.
        if (!TryAmount(instalmentText, out Money instalment, allowZero: true))
        {
            valid = false;
            if (instalmentText.Trim().Length > 0)
            {
                instalmentMessage = Words["pay_bad_amount"];
            }
            Notify(nameof(InstalmentMessage));
            Notify(nameof(HasInstalmentMessage));
            SetSentence(string.Empty, string.Empty);
            return;
        }

        // An instalment larger than the whole loan is refused. A zero instalment is the
        // "decide later" case and passes.
        if (amount is not null && instalment > amount.Value)
        {
            instalmentMessage = Words["loan_too_big"];
            valid = false;
        }

        Notify(nameof(InstalmentMessage));
        Notify(nameof(HasInstalmentMessage));
        // With no person, no amount or a fault in the instalment, the sentence is cleared rather
        // than half built.
        if (person is null || amount is null || instalmentMessage.Length > 0) { SetSentence(string.Empty, string.Empty); return; }

        // How many pays it takes. Where a pay stops partway there is one more, which is why this is a
        // ceiling and not a division.
        int pays = instalment.IsZero ? 0 : (int)System.Math.Min(
            int.MaxValue,
            (amount.Value.ScaledUnits + instalment.ScaledUnits - 1) / instalment.ScaledUnits);

        string sentence = instalment.IsZero
            ? Words["loan_sent_none"]
            : Wording.Plural(StaffPayStringKeys.LoanSentText, pays,
                ("instalment", Wording.Money(instalment)));

        SetAccountSentence(SelectedAccount, amount.Value, sentence);
    }

    protected override Task<GuardedOutcome<PayOutcome>> WriteAsync(
        UserActor actor, PayListRow person, Money amount, AccountChoice account)
    {
        // The instalment is parsed again from the text at send time, and the parse result is not
        // checked here.
        TryAmount(instalmentText, out Money instalment, allowZero: true);

        return Services.Loan.InvokeAsync(
            actor, new GiveLoan(
                person.StaffUid,
                amount,
                account.Uid,
                instalment,
                startsOn,
                NoteText.Trim(),
                RequestKey),
            default(CancellationToken));
    }

    protected override string Done(PayListRow person, Money amount, string number) =>
        Wording.Text(StaffPayStringKeys.NoticeLoan,
            ("amount", Wording.Money(amount)),
            ("name", person.Name),
            ("number", number));

    protected override void ResolveForm()
    {
        // Unlike the advance form, there is no person text to rebuild, so only Recompute runs.
        if (IsOpen) { Recompute(); }
    }
}
