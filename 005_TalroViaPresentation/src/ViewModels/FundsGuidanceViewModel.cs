using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentIcons.Common;
using TalroVia.Application.Finance;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Status;

namespace TalroVia.Presentation.ViewModels;

/// <summary>What is the cashier being asked about, as one readable value.</summary>
/// <param name="AccountName">The account the cash would come from; empty means the till in their hand.</param>
/// <param name="Available">What it holds right now; <see langword="null"/> when that cannot be worked out.</param>
/// <param name="Needed">How much there must be.</param>
/// <param name="SupplierName">The recipient, where the question is about a payment.</param>
/// <param name="AccountUid">Where "put money in" points, when there is somewhere to put it.</param>
/// <param name="IsTill">Whether the account is the till itself.</param>
/// <param name="Offer">Which ways of going ahead are on the table.</param>
/// <param name="Movable">How much the scheme would move over, when it grades.</param>
public sealed record FundsShortfall(
    string AccountName,
    Money? Available,
    Money Needed,
    string SupplierName,
    Guid? AccountUid,
    bool IsTill,
    FundsOffer Offer,
    Money? Movable = null);

/// <summary>What a cashier hears when the till goes below zero, said in one place so the checkout and the register do not write it twice.</summary>
public static class FundsNotices
{
    /// <summary>
    /// Tells a cashier that taking their cash put the till below zero. Said <b>once, at the
    /// moment it happens</b>.
    /// </summary>
    public static void WentBelowZero(
        INotifier notifier,
        ILocaliser localiser,
        string accountName)
    {
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(localiser);

        // An empty name is the store's own account — the till — and is said as that.
        string name = accountName.Length == 0 ? localiser.Text(FundsGuidanceStringKeys.TillName) : accountName;

        notifier.Warning(localiser.Text(
            FundsGuidanceStringKeys.WentBelowZero,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["account"] = name }));
    }
}

/// <summary>One way of going ahead, as the cashier is offered it.</summary>
/// <param name="Answer">The answer this offer is.</param>
/// <param name="Title">What to call it.</param>
/// <param name="Line">What it will do, in words a cashier reads.</param>
/// <param name="Glyph">The picture beside it.</param>
/// <param name="IsEnabled"><see langword="false"/> when it cannot be done now, with the line saying why.</param>
public sealed record FundsChoiceItem(
    FundsAnswer Answer,
    string Title,
    string Line,
    Symbol Glyph,
    bool IsEnabled = true);

/// <summary>
/// Drives <c>Components.FundsGuidance</c>.
///
/// <para>
/// Asked only when money runs short: public methods to show the form and wait until a cashier
/// answers, plus the picked choice and the commands it drives. Holds no reference to the
/// control, so the flow can be driven in a headless test.
/// </para>
/// </summary>
public sealed class FundsGuidanceViewModel : LocalisedViewModel, IFundsGuidance
{
    private readonly ObservableCollection<FundsChoiceItem> choices = new();
    private readonly IValueFormatter formatter;
    private readonly ILocaliser localiser;
    private TaskCompletionSource<FundsAnswer>? pending;
    private FundsShortfall? current;
    private FundsChoiceItem? selected;
    private bool isOpen;
    private bool isBusy;
    private string title = string.Empty;
    private string headline = string.Empty;

    /// <summary>The text on the Continue button.</summary>
    public string ContinueLabel { get; private set; } = string.Empty;

    /// <summary>The text on the Back button.</summary>
    public string BackLabel { get; private set; } = string.Empty;

    /// <summary>The name of the key that continues.</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>The name of the key that backs out.</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>The label over the choices.</summary>
    public string ChoicesLabel { get; private set; } = string.Empty;

    /// <summary>
    /// Creates the ViewModel reading the text and formatting the amounts from the ports it is
    /// given.
    /// </summary>
    public FundsGuidanceViewModel(ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        this.localiser = localiser;
        this.formatter = formatter;

        Choices = new ReadOnlyObservableCollection<FundsChoiceItem>(choices);
        // Called here with no shortfall yet, so only the fixed labels are read; the headline waits
        // for Bind.
        Resolve();
    }

    /// <summary>
    /// What happens when a cashier chooses to put money in — handed down by whoever holds a data
    /// scope. <see langword="null"/> leaves the choice unoffered, which is right where there
    /// simply is no account to put money into.
    /// </summary>
    public Func<Guid, Task<bool>>? PutMoneyInto { get; set; }

    /// <summary>
    /// Says why money cannot go into the account right now; <see langword="null"/> when it is
    /// allowed.
    /// </summary>
    public Func<string?>? PutMoneyBlockedReason { get; set; }

    /// <summary>Reads the store's policy when the shortfall appears, so one set while the till has been waiting is not the one that decides now. <see langword="null"/> is taken as the standard one.</summary>
    public Func<BelowZeroPolicy>? PolicyNow { get; set; }

    /// <inheritdoc />
    public bool IsOpen => isOpen;

    /// <summary>The form's heading, read from the ports once.</summary>
    public string Title => title;

    /// <summary>The sentence that answers the question, on a sheet of its own so it reads as the headline at a glance.</summary>
    public string Headline => headline;

    /// <summary>
    /// The ways of going ahead that this shortfall offers. <see cref="FundsChoiceItem.Line"/>
    /// says what each <b>will do</b>, not what it means.
    /// </summary>
    public ReadOnlyObservableCollection<FundsChoiceItem> Choices { get; }

    /// <summary>The choice a cashier has made, bound to the options control.</summary>
    public FundsChoiceItem? Selected
    {
        get => selected;
        set
        {
            // Records compare by value, so reference equality is used; a rebuilt item equal in
            // content to the old one still counts as a new selection.
            if (ReferenceEquals(selected, value))
            {
                return;
            }

            selected = value;
            Notify(nameof(Selected));
            Notify(nameof(CanContinue));
        }
    }

    /// <summary>
    /// Whether Continue is live: the form is open, nobody else is busy applying their answer, and
    /// the choice made is one that can be done now.
    /// </summary>
    public bool CanContinue => isOpen && !isBusy && selected is { IsEnabled: true };

    /// <inheritdoc />
    public async Task<FundsAnswer> AskAsync(FundsShortfall shortfall, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shortfall);

        // With the policy on print-and-allow there is nothing to decide and nothing to ask.
        if (shortfall.Offer.HasFlag(FundsOffer.PayAnyway) && PolicyNow?.Invoke() == BelowZeroPolicy.Allow)
        {
            return FundsAnswer.PayAnyway;
        }

        // The form is asked again when putting money in did not go through.
        while (true)
        {
            // Checked before each showing, so a token cancelled while money was being put in never
            // reopens the form.
            if (cancellationToken.IsCancellationRequested)
            {
                return FundsAnswer.Back;
            }

            // A previous call still waiting is answered Back, so it is not left wedged forever.
            pending?.TrySetResult(FundsAnswer.Back);
            // Continuations run asynchronously, so Close finishes its own state changes before
            // this flow resumes and may call Bind again from inside TrySetResult.
            var completion = new TaskCompletionSource<FundsAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending = completion;

            Bind(shortfall);

            // Registered once per showing and disposed at the end of each pass, so a cancellation
            // closes only the form now on screen.
            using var registration = cancellationToken.Register(() => Close(FundsAnswer.Back));

            // Resumes on the captured context because Bind and Notify change properties the
            // control is bound to.
            FundsAnswer answer = await completion.Task.ConfigureAwait(true);
            if (answer != FundsAnswer.PutMoney)
            {
                return answer;
            }

            // Putting money in is its own record written against the account the cash would be
            // coming from, done by whoever holds a data scope, so it is asked of the host here.
            // It is committed before the answer passes on, and the await resumes on the context
            // it was started on.
            if (shortfall.AccountUid is { } uid && PutMoneyInto is { } put &&
                await put(uid).ConfigureAwait(true))
            {
                return FundsAnswer.PutMoney;
            }

            // The deposit did not go through — there was no scope to write it with, or the save
            // failed, which its caller has already said. Nothing went into the account, so the
            // cashier is asked again.
        }
    }

    /// <inheritdoc />
    public void Continue()
    {
        // Re-checks CanContinue so a key press while closed, busy or on a disabled choice does
        // nothing.
        if (!CanContinue || selected is not { } answer)
        {
            return;
        }

        Close(answer.Answer);
    }

    /// <summary>Picks a way of going ahead — the options control's handler.</summary>
    public void Select(FundsChoiceItem choice)
    {
        ArgumentNullException.ThrowIfNull(choice);

        // A choice that cannot be done now only says why; it is not selectable.
        if (!choice.IsEnabled)
        {
            return;
        }

        Selected = choice;
    }

    /// <summary>Backs out, leaving things unchanged.</summary>
    public void Back() => Close(FundsAnswer.Back);

    protected override void Resolve()
    {
        title = localiser.Text(FundsGuidanceStringKeys.Title);
        ContinueLabel = localiser.Text(FundsGuidanceStringKeys.Continue);
        BackLabel = localiser.Text(FundsGuidanceStringKeys.Back);
        EnterKey = localiser.Text(SignInStringKeys.KeyEnter);
        EscapeKey = localiser.Text(SignInStringKeys.KeyEscape);
        ChoicesLabel = localiser.Text(FundsGuidanceStringKeys.ChoicesLabel);

        // The headline embeds the account and the amounts, so it is rebuilt against the figures
        // already on the form rather than resolved once here.
        if (current is { } shortfall)
        {
            Fill(shortfall);
        }
    }

    /// <summary>
    /// Shows the form for the given shortfall and returns to a clean state — which also clears any
    /// application left in Busy by a prior flow whose caller was cancelled.
    /// </summary>
    private void Bind(FundsShortfall shortfall)
    {
        current = shortfall;
        Fill(shortfall);
        // Reset on every showing, so Continue cannot stay dead from an earlier flow.
        isBusy = false;
        isOpen = true;
        Notify(nameof(Headline));
        Notify(nameof(IsOpen));
        Notify(nameof(CanContinue));
    }

    /// <summary>Closes the form and completes the flow with the given answer; a closed form completes nothing, so the flow cannot be completed twice.</summary>
    private void Close(FundsAnswer answer)
    {
        // Both Back and the cancellation callback can reach here; only the first one while open
        // completes the flow.
        if (!isOpen)
        {
            return;
        }

        isOpen = false;
        current = null;
        Notify(nameof(IsOpen));
        Notify(nameof(CanContinue));

        // Pending is cleared before the result is set, so anything the answer triggers starts from
        // an empty slot.
        TaskCompletionSource<FundsAnswer>? source = pending;
        pending = null;
        source?.TrySetResult(answer);
    }

    /// <summary>Lays out the figures, the sentence and the offered ways of going ahead.</summary>
    private void Fill(FundsShortfall shortfall)
    {
        // The till is the one register drawer and has no proper name of its own.
        string account = shortfall.IsTill || shortfall.AccountName.Length == 0
            ? localiser.Text(FundsGuidanceStringKeys.TillName)
            : shortfall.AccountName;
        string supplier = shortfall.SupplierName.Length == 0
            ? localiser.Text(FundsGuidanceStringKeys.TheSupplier)
            : shortfall.SupplierName;

        var with = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["account"] = account,
            ["needed"] = formatter.Amount(shortfall.Needed),
            ["supplier"] = supplier,
        };

        // Only a figure that is known is laid out.
        Money? shortBy = null;
        if (shortfall.Available is { } available)
        {
            with["available"] = formatter.Amount(available);
            // With Needed 50.00 and Available 30.00, the headline reads short by 20.00.
            shortBy = shortfall.Needed - available;
            with["short"] = formatter.Amount(shortBy.Value);
        }

        // The no-figure sentence is used whenever Available is null, since it has no available or
        // short values to fill in.
        headline = localiser.Text(shortfall.Available is null
            ? FundsGuidanceStringKeys.HeadlineNoFigure
            : FundsGuidanceStringKeys.Headline, with);

        // Cleared and refilled in this order, which is the order the cashier sees the choices.
        choices.Clear();

        // A cashier is never offered to "put money in" to the till — it is the till in their own
        // hand, and there is no record to write against it.
        bool intoAnAccount = !shortfall.IsTill;
        // Put money in depends only on the account, its id and a handler, not on the Offer flags.
        if (intoAnAccount && shortfall.AccountUid is not null && PutMoneyInto is not null)
        {
            // A choice that cannot be made right now is shown disabled, with the reason in words.
            string? blocked = PutMoneyBlockedReason?.Invoke();
            // A blocked reason replaces the usual line and disables the item, so the cashier reads
            // why instead of what it would do.
            choices.Add(new FundsChoiceItem(
                FundsAnswer.PutMoney,
                localiser.Text(FundsGuidanceStringKeys.PutMoneyTitle, with),
                blocked ?? localiser.Text(FundsGuidanceStringKeys.PutMoneyLine),
                Symbol.Add,
                IsEnabled: blocked is null));
        }

        if (shortfall.Offer.HasFlag(FundsOffer.PayLater))
        {
            choices.Add(new FundsChoiceItem(
                FundsAnswer.PayLater,
                localiser.Text(FundsGuidanceStringKeys.PayLaterTitle),
                localiser.Text(FundsGuidanceStringKeys.PayLaterLine, with),
                Symbol.ClockArrowDownload));
        }

        if (shortfall.Offer.HasFlag(FundsOffer.MoveWhatItHolds) &&
            shortfall.Available is not null && shortfall.Movable is { } movable && movable.ScaledUnits > 0)
        {
            with["movable"] = formatter.Amount(movable);
            choices.Add(new FundsChoiceItem(
                FundsAnswer.MoveWhatItHolds,
                localiser.Text(FundsGuidanceStringKeys.MoveUpToTitle, with),
                localiser.Text(FundsGuidanceStringKeys.MoveUpToLine, with),
                Symbol.ArrowSwap));
        }

        // Another account the store holds.
        if (shortfall.Offer.HasFlag(FundsOffer.OtherAccount))
        {
            choices.Add(new FundsChoiceItem(
                FundsAnswer.OtherAccount,
                localiser.Text(FundsGuidanceStringKeys.OtherAccountTitle),
                localiser.Text(FundsGuidanceStringKeys.OtherAccountLine),
                Symbol.Wallet));
        }

        // Going ahead anyway is offered unless the store refuses going below zero.
        if (shortfall.Offer.HasFlag(FundsOffer.PayAnyway) && PolicyNow?.Invoke() != BelowZeroPolicy.Refuse)
        {
            choices.Add(new FundsChoiceItem(
                FundsAnswer.PayAnyway,
                localiser.Text(FundsGuidanceStringKeys.PayAnywayTitle),
                localiser.Text(shortBy is null
                    ? FundsGuidanceStringKeys.PayAnywayLineNoFigure
                    : FundsGuidanceStringKeys.PayAnywayLine, with),
                Symbol.ArrowUndo));
        }

        // A sensible default: the first choice a cashier can actually take — never paying
        // anyway, and never one that cannot be done now.
        selected = choices.FirstOrDefault(each => each.Answer != FundsAnswer.PayAnyway && each.IsEnabled);
        Notify(nameof(Selected));
    }
}
