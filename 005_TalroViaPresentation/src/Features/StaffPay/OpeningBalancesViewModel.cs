/*
 * Builds one row of opening-balance boxes per worker and sends each filled row as its own opening
 * request. OpenAsync first asks which workers already carry an opening event, then rebuilds Rows
 * from Host.People in name order and marks those workers' rows done. SaveAsync parses every open
 * row and holds back all requests if any row fails to parse. It then sends the rows one by one and
 * marks each row done or leaves it open with a message. CanSave stays false until OpenAsync has
 * set IsOpen.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>One worker's opening row: the owed box and the advance, loan and instalment boxes, each one read only when the actor holds the permission it needs.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class OpeningRowViewModel(Guid staffUid, string name, string sub, Guid requestKey, IReadOnlyList<string> boxNames, bool canEnterOwed, bool canEnterAdvanceAndLoan) : INotifyPropertyChanged
{
    /// <summary>
    /// Only MarkDone sets this and nothing clears it, so a done row stays read only for the life of
    /// the row object.
    /// </summary>
    private bool done;
    /// <summary>
    /// Boxes start as "0", so an untouched row parses as all zero and is skipped at save rather
    /// than refused.
    /// </summary>
    private string owed = "0", advance = "0", loan = "0", instalment = "0";
    private string message = string.Empty;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool CanEnterOwed { get; } = canEnterOwed;

    public bool CanEnterAdvanceAndLoan { get; } = canEnterAdvanceAndLoan;

    public Guid StaffUid { get; } = staffUid;

    public string Name { get; } = name;

    public string Sub { get; } = sub;

    public Guid RequestKey { get; } = requestKey;

    public IReadOnlyList<string> BoxNames { get; } = boxNames;

    public string OwedText
    {
        get => owed;
        set => Set(ref owed, value, nameof(OwedText));
    }

    public string AdvanceText
    {
        get => advance;
        set => Set(ref advance, value, nameof(AdvanceText));
    }

    public string LoanText
    {
        get => loan;
        set => Set(ref loan, value, nameof(LoanText));
    }

    public string InstalmentText
    {
        get => instalment;
        set => Set(ref instalment, value, nameof(InstalmentText));
    }
    public bool IsDone => done;

    public bool IsEditable => !done;

    public string Message => message;

    public bool HasMessage => message.Length > 0;

    /// <summary>
    /// IsEditable and HasMessage are derived from done and message, so their names are raised here
    /// too.
    /// </summary>
    public void MarkDone(string sentence)
    {
        done = true;
        message = sentence;
        Raise(nameof(IsDone));
        Raise(nameof(IsEditable));
        Raise(nameof(Message));
        Raise(nameof(HasMessage));
    }

    public void SetMessage(string sentence)
    {
        message = sentence;
        Raise(nameof(Message));
        Raise(nameof(HasMessage));
    }

    private void Set(ref string field, string value, string name)
    {
        // A null value is stored as empty, which Read then treats as a blank box worth zero.
        field = value ?? string.Empty;
        Raise(name);
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>The owed, advance, loan and instalment opening balances, one row per worker, every row judged on its own. The form is never loaded from history: a save only ever adds an event.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class OpeningBalancesViewModel : PayFormViewModel
{
    public ObservableCollection<OpeningRowViewModel> Rows { get; } = [];

    public OpeningBalancesViewModel(StaffPayPageServices services, PayWording wording, IPayPageHost host) : base(services, wording, host) => Resolve();

    public bool HasRows => Rows.Count > 0;

    public bool IsEmpty => IsOpen && Rows.Count == 0;

    public string Title => Words["open_title"];

    /// <summary>
    /// False before OpenAsync, while a save runs, or once every row is done. OnBusyChanged and the
    /// end of SaveAsync raise it.
    /// </summary>
    public bool CanSave => IsOpen && !IsBusy && Rows.Any(row => !row.IsDone);

    public bool ShowsOwed => Services.Permissions.Has(Permissions.PayPay);

    public bool ShowsAdvanceAndLoan => Services.Permissions.Has(Permissions.PayAdvance);

    public async Task OpenAsync(CancellationToken cancellationToken = default)
    {
        // A repeated call while busy, or an actor holding neither permission, leaves Rows
        // untouched.
        if ((!ShowsOwed && !ShowsAdvanceAndLoan) || IsBusy)
        {
            return;
        }

        // Which workers already carry an opening event; the read is a courtesy only, the handler remains the boundary.
        IReadOnlySet<Guid> entered = new HashSet<Guid>();
        // A failed read, other than out-of-memory or cancellation, leaves entered empty. Every row
        // then opens editable, and the handler's OpeningAlreadyEntered verdict closes it at save.
        try
        {
            var actor = Services.Actors.BeginActionAs();
            var read = await Task.Run(() => Services.OpeningState.InvokeAsync(actor, new OpeningStateRequest(), cancellationToken), cancellationToken).ConfigureAwait(true);
            // Any verdict other than Read, or a null value, counts the same as a failed read.
            if (read.Result is { Verdict: PayReadVerdict.Read, Value: { } state })
            {
                entered = state.Entered;
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not OperationCanceledException)
        {
        }

        // Rows are rebuilt on each open, so every row draws a fresh request key.
        Rows.Clear();
        SetError(string.Empty);

        foreach (var person in Host.People.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            Rows.Add(new OpeningRowViewModel(person.StaffUid, person.Name, Wording.Basis(person.Basis), Services.NewKey(),
                [
                    Wording.Text(StaffPayStringKeys.OpenBoxName, ("column", Words["open_col_owed"]), ("name", person.Name)),
                    Wording.Text(StaffPayStringKeys.OpenBoxName, ("column", Words["open_col_advance"]), ("name", person.Name)),
                    Wording.Text(StaffPayStringKeys.OpenBoxName, ("column", Words["open_col_loan"]), ("name", person.Name)),
                    Wording.Text(StaffPayStringKeys.OpenBoxName, ("column", Words["open_col_instalment"]), ("name", person.Name)),
                ],
                ShowsOwed, ShowsAdvanceAndLoan));

            // Rows[^1] is the row just added for this person.
            if (entered.Contains(person.StaffUid))
            {
                Rows[^1].MarkDone(Words["open_row_entered"]);
            }
        }

        IsOpen = true;
        Refresh();
    }

    public override async Task SaveAsync()
    {
        if (!CanSave)
        {
            return;
        }

        SetError(string.Empty);
        var pending = new List<(OpeningRowViewModel Row, EnterOpeningBalances Request)>();
        // One unreadable row stops the whole send, even for rows that parsed.
        var honest = true;
        foreach (var row in Rows.Where(row => !row.IsDone))
        {
            row.SetMessage(string.Empty);
            // A box the actor may not enter keeps this zero whatever its text says.
            var owed = Money.Zero(Services.Currency);
            var advance = owed;
            var loan = owed;
            var instalment = owed;
            // The owed box is read only with CanEnterOwed, and the other three only with
            // CanEnterAdvanceAndLoan. For example, owed "abc" under CanEnterOwed refuses the row.
            if ((row.CanEnterOwed && !Read(row.OwedText, out owed)) || (row.CanEnterAdvanceAndLoan && (!Read(row.AdvanceText, out advance) || !Read(row.LoanText, out loan) || !Read(row.InstalmentText, out instalment))))
            {
                row.SetMessage(Words["pay_bad_amount"]);
                honest = false;
                continue;
            }

            // Instalment is not tested here, so a row of 0, 0, 0 and 50 is skipped as empty.
            if (owed.IsZero && advance.IsZero && loan.IsZero)
            {
                // Nothing entered is not an opening event; the panel simply skips it.
                continue;
            }

            // RequestKey was fixed at open, so retrying a refused row resends the same key.
            pending.Add((row, new EnterOpeningBalances(row.StaffUid, owed, advance, loan, instalment, row.RequestKey)));
        }

        if (!honest)
        {
            return;
        }

        // Reached only when every open row parsed and all of them were empty.
        if (pending.Count == 0)
        {
            SetError(Words["open_nothing"]);
            return;
        }

        SetBusy(true);
        var saved = 0;
        try
        {
            var actor = Services.Actors.BeginActionAs();
            // Requests go in row order, each awaited before the next is sent.
            foreach (var (row, request) in pending)
            {
                var outcome = await Services.Opening.InvokeAsync(actor, request).ConfigureAwait(true);
                var sentence = Wording.Refusal(outcome);

                // A row counts as saved only with no refusal sentence and a succeeded result.
                if (sentence is null && outcome.Result.Succeeded)
                {
                    row.MarkDone(Words["open_row_saved"]);
                    saved++;
                    continue;
                }

                // Falls back from the outcome's sentence to the verdict's sentence, then to empty.
                sentence ??= Wording.Refusal(outcome.Result.Verdict) ?? string.Empty;
                if (outcome.Result.Verdict == PayVerdict.OpeningAlreadyEntered)
                {
                    // Already carried — done and closed, never edited.
                    row.MarkDone(sentence);
                    continue;
                }

                // Any other refusal leaves the row open for a retry.
                row.SetMessage(sentence);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // An exception ends the loop. Rows already handled keep their state, and saved still
            // counts them below.
            SetError(Services.Localiser.Text(StaffPayStringKeys.SaveFailed));
        }
        finally
        {
            SetBusy(false);
        }

        if (saved > 0)
        {
            // Runs whenever at least one row saved, including a run cut short by an exception.
            Host.Notice(Wording.Plural(StaffPayStringKeys.NoticeOpening, saved));
            Host.Changed();
        }

        // Only sent rows count; skipped empty rows never block closing. With two sent and one
        // refused, the panel stays open.
        if (pending.All(item => item.Row.IsDone))
        {
            IsOpen = false;
        }

        Notify(nameof(CanSave));
    }

    protected override void OnBusyChanged() => Notify(nameof(CanSave));

    /// <summary>One opening box — blank is zero, anything else must be a read non-negative amount.</summary>
    private bool Read(string text, out Money amount)
    {
        // A blank or whitespace box is zero. Any other text goes to TryAmount, with zero allowed.
        if (string.IsNullOrWhiteSpace(text))
        {
            amount = Money.Zero(Services.Currency);
            return true;
        }

        return TryAmount(text, out amount, allowZero: true);
    }
}
