using System.Collections.ObjectModel;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// The "Pay everyone" sheet of the pay page: one row per person who can be paid up to the chosen day,
/// with what they earned, what is taken back and what is paid now from which account; the people who
/// can't be paid are listed apart with why. Paying makes every payslip in one go and lists what came
/// of each.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed class PayEveryoneViewModel : PayFormViewModel, IDisposable
{
    private Guid requestKey;
    private bool disposed;

    /// <summary>Builds the sheet; it stays closed until <see cref="OpenAsync"/>.</summary>
    public PayEveryoneViewModel(StaffPayPageServices services, PayWording wording, IPayPageHost host)
        : base(services, wording, host)
    {
    }

    /// <summary>The sheet's title.</summary>
    public string Title => Services.Localiser.Text(StaffPayStringKeys.AllTitle);

    /// <summary>The day everyone is paid up to.</summary>
    public DateOnly To { get; private set; }

    /// <summary>The people who will be paid.</summary>
    public ObservableCollection<PayEveryoneRowViewModel> Rows { get; } = [];

    /// <summary>The people who can't be paid now, with why.</summary>
    public ObservableCollection<PayEveryoneSkippedViewModel> Skipped { get; } = [];

    /// <summary>Whether anyone is left out.</summary>
    public bool HasSkipped => Skipped.Count > 0;

    /// <summary>What came of each person once paid.</summary>
    public ObservableCollection<PayResultLineViewModel> Results { get; } = [];

    /// <summary>Whether the sheet shows what came of paying.</summary>
    public bool HasResult => Results.Count > 0;

    /// <summary>The line summing up what was paid.</summary>
    public string ResultSummary { get; private set; } = string.Empty;

    /// <summary>Whether paying may start: someone to pay, an account, and every amount read.</summary>
    public bool CanSave => IsOpen && !IsBusy && !HasResult && Rows.Count > 0 && !Rows.Any(row => row.IsRefreshing)
        && Rows.All(row => TryPayNow(row, out _));

    /// <summary>Opens the sheet for everyone who can be paid up to <paramref name="to"/>.</summary>
    public async Task OpenAsync(DateOnly to)
    {
        To = to;
        requestKey = Guid.CreateVersion7();
        Results.Clear();
        ResultSummary = string.Empty;
        SetError(string.Empty);
        IsOpen = true;
        await LoadAccountsAsync().ConfigureAwait(true);
        BuildRows();
        Notify(string.Empty);
    }

    /// <inheritdoc />
    public override async Task SaveAsync()
    {
        if (!CanSave)
        {
            return;
        }

        var rows = new List<PayEveryoneRow>();
        foreach (PayEveryoneRowViewModel row in Rows)
        {
            TryPayNow(row, out Money? payNow);
            rows.Add(new PayEveryoneRow(row.StaffUid)
            {
                PayNow = payNow,
                AccountUid = row.SelectedAccount.Uid,
                IncludeNotMarkedDays = row.IncludeNotMarkedDays,
            });
        }

        SetBusy(true);
        SetError(string.Empty);
        try
        {
            var request = new PayEveryone(To, requestKey) { Rows = rows, DefaultAccountUid = SelectedAccount?.Uid };
            GuardedOutcome<PayEveryoneResult> outcome = await Services.PayAll
                .InvokeAsync(Services.Actors.BeginActionAs(), request).ConfigureAwait(true);
            if (Wording.Refusal(outcome) is { } refused)
            {
                SetError(refused);
                return;
            }

            PayEveryoneResult result = outcome.Result;
            if (Wording.Refusal(result.Verdict) is { } verdictRefused && result.People.Count == 0)
            {
                SetError(verdictRefused);
                return;
            }

            Results.Clear();
            foreach (PayEveryoneLine line in result.People)
            {
                Results.Add(new PayResultLineViewModel(line.Name,
                    line.Outcome.Succeeded
                        ? Wording.Text(StaffPayStringKeys.AllResultMade, ("number", line.Outcome.DocumentNumber))
                        : Wording.Refusal(line.Outcome.Verdict) ?? Wording.Text(StaffPayStringKeys.AllResultNotMade),
                    !line.Outcome.Succeeded));
            }

            ResultSummary = Wording.Text(StaffPayStringKeys.AllResultSummary,
                ("made", Services.Formatter.Count(result.Made)),
                ("skipped", Services.Formatter.Count(result.Skipped + Skipped.Count)),
                ("total", Wording.Money(result.TotalPaid)));
            Host.Changed();
            Notify(string.Empty);
        }
        finally
        {
            SetBusy(false);
            Notify(nameof(CanSave));
        }
    }

    /// <inheritdoc />
    public override void Cancel()
    {
        Rows.Clear();
        Skipped.Clear();
        Results.Clear();
        base.Cancel();
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        Rows.Clear();
        Skipped.Clear();
    }

    /// <inheritdoc />
    protected override void ResolveForm()
    {
        // Open rows keep what was typed; only the words of the left-out people follow the language.
        if (IsOpen && !HasResult)
        {
            BuildSkipped();
        }
    }

    private void BuildRows()
    {
        Rows.Clear();
        AccountChoice? account = SelectedAccount ?? Accounts.FirstOrDefault();
        foreach (PayListRow person in Host.People.Where(person => person.CanBePaid && person.NextFrom is { } from && from <= To))
        {
            if (account is null)
            {
                break;
            }

            string range = Wording.Range(person.NextFrom!.Value, To);
            // Taken off and paying as the payslip settles them: the advance held and the loan instalment come back first.
            PaySettlements.Resolve(person.EarnedSince, person.Balances, person.Loans, null, null, null, out PaySettlement? made);
            Rows.Add(new PayEveryoneRowViewModel(
                person.StaffUid,
                person.Name,
                range,
                Wording.Money(person.EarnedSince),
                Wording.Money(made is null ? person.Instalment : made.Recovered + made.Instalment),
                Wording.Plain(made?.PaidNow ?? person.EarnedSince - person.Instalment),
                Accounts,
                account,
                Services.Localiser.Text(StaffPayStringKeys.AllAccountName),
                Services.Localiser.Text(StaffPayStringKeys.AllPayingName),
                () => Notify(nameof(CanSave))));
        }

        BuildSkipped();
    }

    private void BuildSkipped()
    {
        Skipped.Clear();
        foreach (PayListRow person in Host.People.Where(person => !person.CanBePaid))
        {
            string reason = person.Refusal is { } refusal
                ? Wording.Refusal(refusal) ?? string.Empty
                : Wording.Plural(StaffPayStringKeys.AllSkipHeld, person.HeldDays, ("count", Services.Formatter.Count(person.HeldDays)));
            Skipped.Add(new PayEveryoneSkippedViewModel(person.StaffUid, person.Name,
                Services.Localiser.Text(StaffPayStringKeys.AllSkipped), reason,
                person.HeldDays > 0, Services.Localiser.Text(StaffPayStringKeys.AllFix)));
        }

        Notify(nameof(HasSkipped));
    }

    /// <summary>Reads a row's pay-now amount; an empty box pays nothing now.</summary>
    private bool TryPayNow(PayEveryoneRowViewModel row, out Money? amount)
    {
        amount = null;
        string text = row.PayNowText.Trim();
        if (text.Length == 0)
        {
            return true;
        }

        if (!Services.Formatter.TryParseAmount(text, out Money parsed) || parsed.IsNegative)
        {
            return false;
        }

        amount = parsed;
        return true;
    }
}
