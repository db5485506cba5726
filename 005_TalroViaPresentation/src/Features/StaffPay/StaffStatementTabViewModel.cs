using System.Collections.ObjectModel;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Threading;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Finance.StaffPay;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>The tab opened for one person from the card grid: their picture month by month
/// (earned days under the basis in force then, less what had been paid), their loan, the
/// outstanding balance wording as paid/owed, and their newest-first statement of every payment,
/// advance, loan, payslip and plain correction recorded under them. Visiting and changing the
/// sort never write.</summary>
[EditionFeature(Feature.Troubleshooting)]
public sealed class StaffStatementTabViewModel : LocalisedViewModel, IStaffPersonTab, IStaffPersonDialogHost,
    IDisposable
{
    /// <summary>The person's statement grows without bound, so the list page-steps it in
    /// twenty-fives instead of rendering every row at once.</summary>
    public const int StatementPageSize = 25;

    private readonly StaffStatementServices services;
    private readonly StaffStatementWording wording;
    private readonly PayWording payWording;
    private readonly DialogHost host;

    private Guid staffUid;
    private string personName = string.Empty;
    private int generation;
    private bool disposed;
    private bool available;
    private bool newestFirst = true;

    // The last succeeded read, every line frozen then reworded under the culture in force now, and
    // the signed-in rights it was made under. Row composition reads all four.
    private Snapshot? snapshot;
    private IReadOnlyList<StatementLineRowViewModel> chronologicalRows = Array.Empty<StatementLineRowViewModel>();
    private PayDialogRights rights = new(false, false, false);
    private string failure = string.Empty;
    private ActiveDialog? dialog;

    // The kept dialog views, built once and pointed at a new form per opening, never cleared,
    // exactly as on the pay page (its method note: the view binds to properties and commands
    // only, so kept instances need no teardown and lose no bindings).
    private GiveAdvanceView? advanceView;
    private PersonMoneyView? balancesView;
    private PayDialogView? payView;
    private FinalPayDialogView? finalView;

    public StaffStatementTabViewModel(StaffStatementServices services,
        Func<StaffStatementTabViewModel, Control> createView)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(createView);
        this.services = services;
        wording = new StaffStatementWording(services);
        payWording = new PayWording(services.Pay);
        host = new DialogHost(this);
        Affix = MoneyAffix.From(services.Formatter);
        Resolve();
        View = createView(this);
    }

    public string Title { get; private set; } = string.Empty;

    public string Aside { get; private set; } = string.Empty;

    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    public string Between { get; private set; } = string.Empty;

    public string BalanceWords { get; private set; } = string.Empty;

    public string LoanLine { get; private set; } = string.Empty;

    public string EarnedNumber { get; private set; } = string.Empty;

    public string EarnedCaption { get; private set; } = string.Empty;

    public string HeldWarning { get; private set; } = string.Empty;

    public string PayText { get; private set; } = string.Empty;

    /// <summary>Bounds the statement the way the invoice list does; block sizes and page index
    /// live in the paged rows.</summary>
    public PagedRows<StatementLineRowViewModel> StatementPaging { get; } = new();

    public string EmptyText { get; private set; } = string.Empty;

    public string NoteLoan { get; private set; } = string.Empty;

    public ObservableCollection<PersonLoanRowViewModel> Loans { get; } = new();

    /// <summary>The bubble note a finished dialog asks for; the container shows it.</summary>
    public event EventHandler<string>? Completed;

    /// <summary>False until the first read succeeds: a holder without the rights sees no body at
    /// all. Once a refresh fails the last picture stays, with the one calm failure line.</summary>
    public bool IsAvailable => available;

    // === IStaffPersonTab
    public Control View { get; }

    public bool ShowsActions => available;

    // No action row, and therefore nothing to save, discard or cancel: Escape simply closes the
    // tab, as on the pay dashboard.
    public bool ShowsCancel => false;

    public bool CanSave => false;

    public bool IsDirty => false;

    public TableChromeText TableChrome { get; private set; }

    /// <summary>How the one money word is kept apart from the text meeting it, for the
    /// statement's paid and owed columns and the held line.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>The word the picture card's status dot is drawn in, paid, owed or nothing:
    /// the same story the balance line carries, read as a colour. Refreshed whenever the
    /// picture is composed, which a read always does.</summary>
    public BalanceDirection BalanceDirection { get; private set; }

    public bool HasLoanLine => LoanLine.Length > 0;

    public bool HasHeldWarning => HeldWarning.Length > 0;

    /// <summary>Advancing an amount the person will repay: shown with the advance right.</summary>
    public bool ShowsAdvance => available && rights.CanAdvance;

    /// <summary>The pay action shows with the pay right when there is something to pay or days
    /// are held.</summary>
    public bool ShowsPay =>
        available && rights.CanPay && (Choice != PayChoice.None || Estimate is { HeldDays.Count: > 0 });

    /// <summary>Whether the card's pay action has anything to record.</summary>
    public bool CanPayNow => Choice != PayChoice.None;

    public ObservableCollection<StatementLineRowViewModel> Rows => StatementPaging.Page;

    public ListSortDirection DateSortDirection =>
        newestFirst ? ListSortDirection.Descending : ListSortDirection.Ascending;

    public void SortByDate(ListSortDirection direction)
    {
        var descending = direction == ListSortDirection.Descending;
        if (descending == newestFirst)
        {
            return;
        }

        newestFirst = descending;
        Notify(nameof(DateSortDirection));
        // A change of sort sends the reader back to the first page. Only recomposition keeps the
        // current page.
        ShowRows(keepPage: false);
    }

    public string Failure => failure;

    public bool HasFailure => failure.Length > 0;

    /// <summary>What the action does before a closing date is suggested: the tenths, or a
    /// recorded payment towards what is owed.</summary>
    private PayEstimate? Estimate => snapshot?.Estimate;

    /// <summary>What the one action beside the picture records: a payslip when one can be made,
    /// otherwise a payment towards what is owed; otherwise nothing (one wording rule, so the
    /// button and the row read the same).</summary>
    private PayChoice Choice
    {
        get
        {
            if (snapshot is not { } shown)
            {
                return PayChoice.None;
            }

            if (shown.Estimate.CanBeMade)
            {
                return PayChoice.Payslip;
            }

            // The owed amount counts only when it is strictly positive. Zero or a negative owed
            // amount means no action.
            return shown.Statement.Balances.Owed.ScaledUnits > 0 ? PayChoice.Owed : PayChoice.None;
        }
    }

    // === Reading

    public async Task OpenAsync(Guid staffUid, string name)
    {
        this.staffUid = staffUid;
        personName = name;
        // A fresh visit starts at the newest line, whatever sort the last visit ended on.
        newestFirst = true;
        Refresh();
        await ReadAsync(first: true).ConfigureAwait(true);
    }

    /// <summary>The registrar's "looked again" hook (<see cref="IStaffPersonTab"/>): a
    /// substantive change reaches every tab open, calm reads included.</summary>
    public Task ReassessAsync() => ReadAsync(first: true);

    public Task ReloadAsync() => available ? ReadAsync(first: false) : Task.CompletedTask;

    private async Task ReadAsync(bool first)
    {
        // Each read takes a fresh generation number; a later read, a supersede or Close bumps it,
        // so only the newest read may write back what it found.
        var mine = ++generation;
        var who = services.Actor();
        if (who is null)
        {
            // No one is signed in any more, so whatever this tab last computed is nobody's
            // picture: the same plain unavailable body as every surface's first load.
            SetAvailable(false);
            return;
        }

        // The reads are the provider's two direct queries plus the estimate and the register:
        // everything composed against the one actor copied above, awaited on the thread pool so
        // the human waits on screen.
        var picture = await Task.Run(() => LoadAsync(who)).ConfigureAwait(true);

        // Dispose and the registrar's supersede both discard the finished read; whoever
        // disposed cleans up.
        if (disposed || mine != generation)
        {
            return;
        }

        if (picture is null)
        {
            // On a first read, or when nothing was ever shown, a failure hides the body. Only a
            // refresh over a picture already on screen keeps that picture with the failure line.
            if (first || !available)
            {
                SetAvailable(false);
            }
            else
            {
                // A refresh that fails keeps the last picture on screen, with one calm line that
                // says the page is now out of date; the next pass tries again.
                failure = wording.Text(StaffStatementStringKeys.StateLoadFailed);
                Notify(string.Empty);
            }

            return;
        }

        // The snapshot is replaced before the rights and the composition, because Compose, Choice
        // and the dialog host all read the snapshot.
        snapshot = picture;
        // The dialog rights refresh on every pass, the actor having been copied at its start
        // like any table's.
        rights = new PayDialogRights(who.Permissions.Has(Permissions.PayPay),
            who.Permissions.Has(Permissions.PayAdvance), who.Permissions.Has(Permissions.FinanceView));
        failure = string.Empty;
        Compose();
        SetAvailable(true);
    }

    private async Task<Snapshot?> LoadAsync(UserActor who)
    {
        var today = services.Today();

        // The single query the card and the statement share: current basis, agreed instalment,
        // every loan and the deep checks, one read for the whole person.
        var setup = await services.PaySetup.InvokeAsync(who, staffUid).ConfigureAwait(false);
        // Any guard refusal, non-Done verdict, missing value or missing current basis makes the
        // whole read fail. The card is never composed from part of the data.
        if (setup.Verdict != GuardVerdict.Executed || setup.Result is not { Verdict: StaffPayReadVerdict.Read } sv
            || sv.Value is null || sv.Value.Current is null)
        {
            return null;
        }

        var statement = await services.Statement.InvokeAsync(who, staffUid).ConfigureAwait(false);
        if (statement.Verdict != GuardVerdict.Executed || statement.Result is not { Verdict: PayReadVerdict.Read } rv
            || rv.Value is null)
        {
            return null;
        }

        var estimate = await services.Estimate.InvokeAsync(who, new PayEstimateRequest(staffUid, today))
            .ConfigureAwait(false);
        if (estimate.Verdict != GuardVerdict.Executed || estimate.Result is not { Verdict: PayReadVerdict.Read } ev
            || ev.Value is null)
        {
            return null;
        }

        // The register read fetches the person's payslips, advances and loans since 2000, up to
        // a thousand, so each statement line can find its record.
        var register = await services.Register
            .InvokeAsync(who, new PayRegisterQuery(staffUid, new DateOnly(2000, 1, 1), today, 1000))
            .ConfigureAwait(false);
        if (register.Verdict != GuardVerdict.Executed || register.Result is not { Verdict: PayReadVerdict.Read } rgv
            || rgv.Value is null)
        {
            return null;
        }

        return new Snapshot(sv.Value, rv.Value, ev.Value, rgv.Value);
    }

    private void SetAvailable(bool value)
    {
        var changed = available != value;
        available = value;
        if (!value)
        {
            // An unavailable tab drops its snapshot, so Choice answers None and every Begin method
            // returns early until a read succeeds again.
            snapshot = null;
        }

        // Empty name raises a change for every property at once, so the whole card and body
        // re-read their bindings after any availability change.
        Notify(string.Empty);
        if (changed)
        {
            Notify(nameof(IsAvailable));
        }
    }

    // === Wording

    protected override void Resolve()
    {
        var loc = services.Localiser;
        Title = loc.Text(StaffStatementStringKeys.TabTitle);
        var words = StaffStatementStringKeys.Labels.ToDictionary(pair => pair.Key, pair => loc.Text(pair.Value));

        // The column heads sit under this page's strings, exactly as the card's do, and order
        // the same way after it.
        foreach (var pair in StaffPayRoundTwoStringKeys.Labels)
        {
            words[pair.Key] = loc.Text(pair.Value);
        }

        Words = words;
        TableChrome = TableChromeText.From(loc, services.Formatter);
        EmptyText = Words["table_empty"];
        // Compose returns early until the first read succeeds, so rewording before any read is
        // harmless.
        Compose();
        // Whatever dialog is open rewords too: the title is read live and every word is the
        // form's own.
        dialog?.Form.Refresh();
    }

    /// <summary>Fills the card's words, the loans list and the statement rows from the last
    /// read.</summary>
    private void Compose()
    {
        if (snapshot is null)
        {
            return;
        }

        var shown = snapshot;
        var staff = StaffStatementWording.FirstName(shown.Statement.Name.Length > 0 ? shown.Statement.Name : personName);
        var balances = shown.Statement.Balances;
        var basis = shown.Setup.Current;
        Aside = basis is null ? string.Empty
            : wording.Text(StaffStatementStringKeys.AsideFrom, ("date", wording.Formatter.BusinessDate(basis.EffectiveFrom)));
        Between = wording.Text(StaffStatementStringKeys.CardBetween, ("name", staff));

        (BalanceWords, BalanceDirection) = wording.BalanceWords(balances, staff);
        LoanLine = balances.Loan.ScaledUnits <= 0
            ? string.Empty
            : wording.Text(StaffStatementStringKeys.CardLoan,
                ("amount", wording.Amount(balances.Loan)), ("instalment", wording.Amount(shown.Statement.AgreedInstalment)));
        // When no earned amount is known, zero in the tab's currency is shown instead.
        EarnedNumber = wording.Plain(shown.Statement.EarnedSince ?? Money.Zero(services.Currency));
        var estimate = shown.Estimate;
        EarnedCaption = estimate is { Refusal: null, From: { } window }
            ? wording.Text(StaffStatementStringKeys.CardEarnedRange, ("range", wording.Range(window, estimate.To)))
            : shown.Statement.PaidThrough is { } through
                ? wording.Text(StaffStatementStringKeys.CardPaidThrough, ("date", wording.ShortDate(through)))
                : wording.Text(StaffStatementStringKeys.CardNothingYet);
        HeldWarning = shown.Statement.EarnedSinceHasHeldDays
            ? wording.Text(StaffStatementStringKeys.CardHeld)
            : string.Empty;

        // The one action beside the picture: pays what is owed when there is that to record,
        // otherwise the person's pay.
        PayText = Choice == PayChoice.Owed
            ? wording.Text(StaffStatementStringKeys.ActionPayOwed)
            : wording.Text(StaffStatementStringKeys.ActionPay, ("date", wording.ShortDate(services.Today())));
        NoteLoan = wording.Text(balances.Loan.ScaledUnits > 0
                ? StaffStatementStringKeys.NoteHasLoan : StaffStatementStringKeys.NoteNoLoan,
            ("name", staff));

        var board = new PayWorkingRows(payWording);
        Loans.Clear();
        foreach (var loan in shown.Statement.Loans)
        {
            Loans.Add(new PersonLoanRowViewModel(loan, loan.Instalment.ScaledUnits > 0
                ? wording.Text(StaffPayRoundTwoStringKeys.LoanRowLine,
                    ("loan", board.LoanName(loan)), ("left", wording.Amount(loan.Outstanding)),
                    ("instalment", wording.Amount(loan.Instalment)))
                : wording.Text(StaffPayRoundTwoStringKeys.LoanRowNone,
                    ("loan", board.LoanName(loan)), ("left", wording.Amount(loan.Outstanding))),
                rights.CanAdvance));
        }

        Notify(nameof(HasLoans));

        RebuildRows(shown, staff);
    }

    private void RebuildRows(Snapshot shown, string first)
    {
        // Built oldest first (that is the order the "after" balances accumulate in, computed
        // once), owned, and shown the way the sort asks for.
        var rows = new List<StatementLineRowViewModel>();

        // The earliest standing, non-None basis gives the opening row. Its row time is
        // DateTimeOffset.MinValue so it stays at the oldest end under either sort.
        if (shown.Setup.History.Where(row => row.Stands && row.Kind != PayBasisKind.None)
                .OrderBy(row => row.EffectiveFrom).FirstOrDefault() is { } clear)
        {
            // The owed set to nothing when this basis began: stated at its true position in the
            // past, under a label that says clear and not owed, rather than invented as a
            // payment.
            rows.Add(new StatementLineRowViewModel(wording.ShortDate(clear.EffectiveFrom),
                wording.Text(StaffStatementStringKeys.LineStarted), string.Empty, string.Empty,
                string.Empty, false, wording.Text(StaffStatementStringKeys.AfterClear),
                BalanceDirection.Clear, string.Empty, false, Guid.Empty, false, DateTimeOffset.MinValue));
        }

        // These lookups throw on a duplicate Uid in the register. They are looked up by the line's
        // DocumentUid, and a line with no match just shows without its window or note.
        var payslips = shown.Register.Payslips.ToDictionary(each => each.Uid);
        var advances = shown.Register.Advances.ToDictionary(each => each.Uid);
        var loans = shown.Register.Loans.ToDictionary(each => each.Uid);
        foreach (var line in shown.Statement.Lines)
        {
            rows.Add(RowOf(line, first, payslips, advances, loans));
        }

        // What has been earned since the last payslip, shown as an unsaved projection rather
        // than statement evidence.
        if (shown.Statement.EarnedSince is { } earnedSince && earnedSince.ScaledUnits != 0
            && shown.Estimate is { Refusal: null, From: { } earnWindow })
        {
            rows.Add(new StatementLineRowViewModel(wording.Text(StaffStatementStringKeys.LineTodayWhen),
                wording.Text(StaffStatementStringKeys.LineToday, ("range", wording.Range(earnWindow, shown.Estimate.To))),
                string.Empty, wording.Plain(earnedSince), string.Empty, false,
                wording.Text(StaffStatementStringKeys.LineWillBeOwed), BalanceDirection.Clear, string.Empty, true,
                Guid.Empty, false, DateTimeOffset.MaxValue));
        }

        chronologicalRows = rows;
        ShowRows(keepPage: true);
    }

    /// <summary>Lays the one held chronological list out for the sort the reader asked for: the
    /// oldest-first line order reversed for newest first, no second query and no second account
    /// of the balances, and then breaks it into its pages. Composition rebuilds the list and
    /// keeps the page; a change of sort does not.</summary>
    private void ShowRows(bool keepPage)
    {
        // Reversing copies the list, so the held oldest-first list, whose after-balances were
        // accumulated in that order, is never reordered in place.
        IReadOnlyList<StatementLineRowViewModel> ordered = newestFirst ? [.. chronologicalRows.Reverse()] : chronologicalRows;
        StatementPaging.Replace(ordered, keepPage);
    }

    private StatementLineRowViewModel RowOf(PayStatementLine line, string first,
        Dictionary<Guid, PayslipRecord> payslips, Dictionary<Guid, StaffAdvanceRecord> advances,
        Dictionary<Guid, StaffLoanRecord> loans)
    {
        var window = payslips.TryGetValue(line.DocumentUid, out var payslip)
            ? wording.Range(payslip.From, payslip.To) : string.Empty;
        // Only a payslip line opens a payslip.
        var payUid = line.DocumentType == (int)TalroVia.Core.Numbering.NumberedDocumentType.Payslip ? line.DocumentUid : Guid.Empty;
        string did;
        string paid = string.Empty, owed = string.Empty;
        var note = false;
        switch (line.Entry)
        {
            case PayEntryType.Payslip:
                did = wording.Text(StaffStatementStringKeys.LinePayslip, ("range", window));
                // A made payslip that leaves the owed balance where it was shows its amount
                // negated.
                owed = line.OwedDelta.ScaledUnits == 0 ? wording.Plain(-line.Amount) : wording.Plain(line.Amount);
                break;
            case PayEntryType.PayslipVoided:
                did = wording.Text(StaffStatementStringKeys.LinePayslipVoided, ("range", window));
                paid = wording.Plain(line.Amount);
                break;
            case PayEntryType.Payment:
                did = wording.Text(StaffStatementStringKeys.LinePayment, ("account", line.AccountName));
                paid = wording.Plain(line.Amount);
                note = true;
                break;
            case PayEntryType.AdvanceRecovered:
                did = wording.Text(StaffStatementStringKeys.LineRecovered);
                paid = wording.Plain(line.Amount);
                break;
            case PayEntryType.LoanInstalment:
                did = wording.Text(StaffStatementStringKeys.LineInstalment);
                paid = wording.Plain(line.Amount);
                break;
            case PayEntryType.AdvanceGiven:
                did = advances.TryGetValue(line.DocumentUid, out var given) && given.Note.Length > 0
                    ? wording.Text(StaffStatementStringKeys.LineAdvanceNote, ("note", given.Note))
                    : wording.Text(StaffStatementStringKeys.LineAdvance);
                paid = wording.Plain(line.Amount);
                note = true;
                break;
            case PayEntryType.LoanGiven:
                did = loans.TryGetValue(line.DocumentUid, out var loan) && loan.Note.Length > 0
                    ? wording.Text(StaffStatementStringKeys.LineLoanNote, ("note", loan.Note))
                    : wording.Text(StaffStatementStringKeys.LineLoan);
                paid = wording.Plain(line.Amount);
                note = true;
                break;
            case PayEntryType.LoanRepaid:
                did = wording.Text(StaffStatementStringKeys.LineRepaid);
                paid = wording.Plain(line.Amount);
                break;
            case PayEntryType.AdvanceWrittenOff:
                did = wording.Text(StaffStatementStringKeys.LineWrittenOffAdvance);
                paid = wording.Plain(line.Amount);
                break;
            case PayEntryType.LoanWrittenOff:
                did = wording.Text(StaffStatementStringKeys.LineWrittenOffLoan);
                paid = wording.Plain(line.Amount);
                break;
            case PayEntryType.OpeningBalances:
                did = wording.Text(StaffStatementStringKeys.LineOpening);
                // A positive opening delta is shown as owed. Otherwise the opening amount is shown
                // as paid, so exactly one column is filled.
                owed = line.OwedDelta.ScaledUnits > 0 ? wording.Plain(line.OwedDelta) : string.Empty;
                paid = line.OwedDelta.ScaledUnits > 0 ? string.Empty : wording.Plain(line.Amount);
                break;
            default:
                did = wording.Text(StaffStatementStringKeys.LineReclassified);
                paid = wording.Plain(line.Amount);
                break;
        }

        (var balance, var direction) = wording.AfterWords(line.After, first);
        // The loan note appears only on lines that moved the loan while some of it is still left
        // afterwards.
        var loanNote = line.LoanDelta.ScaledUnits != 0 && line.After.Loan.ScaledUnits > 0
            ? wording.Text(StaffStatementStringKeys.AfterLoan, ("amount", wording.Amount(line.After.Loan)))
            : string.Empty;
        return new StatementLineRowViewModel(wording.When(line.At, line.BusinessDay), did, line.DocumentNumber,
            owed, paid, note, balance, direction, loanNote, false, payUid,
            payUid != Guid.Empty && services.PayslipRoute?.CanOpen() == true, line.At);
    }

    /// <summary>Double-click a payslip line opens its payslip.</summary>
    public void OpenPayslip(StatementLineRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        if (row.PayslipUid != Guid.Empty && services.PayslipRoute is { } route && route.CanOpen())
        {
            route.Open(row.PayslipUid);
        }
    }

    // === Dialogs (IStaffPersonTab)

    /// <inheritdoc />
    public bool IsDialogOpen => dialog is not null;

    /// <inheritdoc />
    public string DialogTitle => dialog?.Title ?? string.Empty;

    /// <inheritdoc />
    public double DialogWidth => dialog?.Width ?? 680d;

    /// <inheritdoc />
    public Control? DialogView => dialog?.View;

    /// <summary>Whether the person has any loan to list. Composition writes <see cref="Loans"/>
    /// and raises this.</summary>
    public bool HasLoans => Loans.Count > 0;

    private sealed record Snapshot(PersonPaySetup Setup, PayStatement Statement, PayEstimate Estimate,
        PayRegister Register);

    private sealed record ActiveDialog(Control View, PayFormViewModel Form, Func<string> TitleOf, double Width,
        IDisposable? Disposable = null)
    {
        public string Title => TitleOf();
    }

    private enum PayChoice
    {
        None,
        Payslip,
        Owed,
    }

    /// <summary>Opens the advance dialog for this person.</summary>
    public void BeginAdvance()
    {
        // Every Begin method refuses while a dialog is open, because only one dialog slot exists
        // and opening another would orphan the first form.
        if (snapshot is null || !rights.CanAdvance || dialog is not null)
        {
            return;
        }

        var form = new GiveAdvanceViewModel(services.Pay, payWording, host);
        // The dialog is set and announced before the form's opening is awaited, so the overlay
        // shows at once. ShowAsync then closes it if the opening left the form shut.
        var opened = dialog = new ActiveDialog(Shown(ref advanceView, form), form, () => form.Title, 620d);
        NotifyDialog();
        PayViewTasks.Observe(ShowAsync(opened, form.OpenAsync(staffUid)));
    }

    /// <summary>Opens the card's one pay action: the pay dialog when a payslip can be made,
    /// otherwise the balances dialog paying what is owed, exactly as <see cref="Choice"/> picks
    /// the button.</summary>
    public void BeginPay()
    {
        if (snapshot is not { } shown || !rights.CanPay || Choice == PayChoice.None || dialog is not null)
        {
            return;
        }

        // This branches on the same Choice that chose the button's text in Compose, so the button
        // and the dialog it opens always agree.
        if (Choice == PayChoice.Owed)
        {
            var owed = new PersonMoneyViewModel(services.Pay, payWording, host);
            var opened = dialog = new ActiveDialog(Shown(ref balancesView, owed), owed, () => owed.Title, 480d);
            NotifyDialog();
            PayViewTasks.Observe(ShowAsync(opened, owed.OpenFormAsync(PersonRow(shown), PersonMoneyMode.PayOwed)));
            return;
        }

        var pay = new PayDialogViewModel(services.Pay, payWording, host);
        var sat = dialog = new ActiveDialog(Shown(ref payView, pay), pay, () => pay.Title, 900d, pay);
        NotifyDialog();
        PayViewTasks.Observe(ShowAsync(sat, pay.OpenAsync(staffUid, shown.Statement.Name.Length > 0 ? shown.Statement.Name : personName,
            payWording.Basis(BasisOf(shown)), services.Today())));
    }

    /// <summary>Changes what deducts towards one loan instalment: the balances dialog in
    /// instalment mode over this statement's answer, nothing else changing.</summary>
    private void BeginChangeInstalment(PersonLoanRowViewModel loan)
    {
        if (snapshot is not { } shown || !rights.CanAdvance || dialog is not null)
        {
            return;
        }

        var instalment = new PersonMoneyViewModel(services.Pay, payWording, host);
        var opened = dialog = new ActiveDialog(Shown(ref balancesView, instalment), instalment, () => instalment.Title, 480d);
        NotifyDialog();
        PayViewTasks.Observe(ShowAsync(opened, instalment.OpenFormAsync(PersonRow(shown), PersonMoneyMode.Instalment, loan.Loan)));
    }

    /// <summary>The instalment line's discreet operation: its own dialog, carrying this person's
    /// answer for that loan.</summary>
    public void ChangeInstalment(PersonLoanRowViewModel loan)
    {
        ArgumentNullException.ThrowIfNull(loan);
        BeginChangeInstalment(loan);
    }

    /// <summary>Opens the final pay dialog that settles the person before archiving, re-reading
    /// first so an outdated card never opens it. Answers false when the read failed or nothing
    /// is left to settle.</summary>
    public async Task<bool> TryBeginArchiveAsync()
    {
        if (!available || dialog is not null)
        {
            return false;
        }

        // The tab re-reads before settling, so a card that is out of date never seeds the final
        // dialog. A failed refresh leaves available true but sets the failure line, and the check
        // below then refuses the outdated snapshot.
        await ReadAsync(first: false).ConfigureAwait(true);
        // A failed read leaves no picture to settle from; a closed tab or a dialog opened meanwhile
        // leaves no room for this one.
        if (disposed || dialog is not null || !available || HasFailure || snapshot is not { } shown)
        {
            return false;
        }

        var balances = shown.Statement.Balances;
        // The final pay dialog opens only while something is still owed, advanced, lent, held
        // or earned.
        if (!(balances.Owed.ScaledUnits > 0 || balances.Advance.ScaledUnits > 0 || balances.Loan.ScaledUnits > 0
            || shown.Estimate.HeldDays.Count > 0 || shown.Estimate is { CanBeMade: true, EarnedSince.ScaledUnits: not 0 }))
        {
            return false;
        }

        var final = new FinalPayDialogViewModel(services.Pay, payWording, host);
        var view = Shown(ref finalView, final);
        var shown2 = dialog = new ActiveDialog(view, final, () => final.Title, 780d, final);
        NotifyDialog();
        PayViewTasks.Observe(ShowAsync(shown2, final.OpenAsync(staffUid, shown.Statement.Name.Length > 0 ? shown.Statement.Name : personName,
            services.Today(),
            (uid, why, lastDay, token) => ArchiveAsync(uid, why, lastDay, token))));
        // Focus is placed after the dialog is announced and the view is bound to the final form.
        view.FocusSafeChoice();
        return true;
    }

    /// <summary>The write path of the archive dialog: the services' provider operation. A
    /// signed-out host answers like every other command-time check, discreetly.</summary>
    private Task<StaffMemberOutcome> ArchiveAsync(Guid uid, string why, DateOnly lastDay, System.Threading.CancellationToken token)
    {
        var who = services.Actor();
        return who is null
            ? Task.FromResult(new StaffMemberOutcome(StaffMemberVerdict.PermissionDenied, uid))
            : services.Archive(who, uid, why, lastDay, token);
    }

    /// <summary>The dialog's opening, observed: an opening that left the form closed closes the
    /// overlay again.</summary>
    private async Task ShowAsync(ActiveDialog shown, Task opening)
    {
        await opening.ConfigureAwait(true);
        // The reference check matters because a later dialog may have taken the slot by the time
        // this opening finishes, and that dialog must not be closed here.
        if (dialog == shown && !shown.Form.IsOpen)
        {
            DisposeDialog();
        }
    }

    /// <summary>Drops the live form and swaps the kept view back for the card area; the view
    /// instance stays alive for the next opening, as on the pay page.</summary>
    private void DisposeDialog()
    {
        if (dialog is not { } shown)
        {
            return;
        }

        // The slot is cleared before the form is disposed, so a change raised during disposal
        // cannot find the dialog still open and close it twice.
        dialog = null;
        shown.Disposable?.Dispose();
        // The kept view loses its form but the view itself is kept, ready for the next opening.
        shown.View.DataContext = null;
        NotifyDialog();
    }

    private static T Shown<T>(ref T? kept, object form) where T : Control, new()
    {
        // One instance per view type is created lazily and reused. The balances view serves both
        // the pay-owed and the instalment dialogs.
        kept ??= new T();
        kept.DataContext = form;
        return kept;
    }

    private void NotifyDialog()
    {
        Notify(nameof(IsDialogOpen));
        Notify(nameof(DialogTitle));
        Notify(nameof(DialogWidth));
        Notify(nameof(DialogView));
    }

    /// <summary>The open dialog's confirm (title bar icon, Enter): the same write its button
    /// makes.</summary>
    public Task ConfirmDialogAsync() => dialog?.Form.SaveAsync() ?? Task.CompletedTask;

    /// <summary>The open dialog's close: Escape, X or Cancel, by the form's own rule.</summary>
    public bool CloseDialog() => dialog?.Form.Escape() ?? false;

    /// <summary>Passes a finished dialog's bubble note on.</summary>
    private void OnDialogNotice(string sentence) => Completed?.Invoke(this, sentence);

    /// <summary>
    /// The read is started and not awaited. The generation check stops an older pass from
    /// overwriting a newer one.
    /// </summary>
    private void OnDialogChanged() => _ = ReadAsync(first: false);

    /// <summary>A form that led on to another page hands the swap itself to the boundary: a
    /// form no longer open closes the overlay here.</summary>
    private void OnDialogSurfaceChanged()
    {
        if (dialog?.Form is { IsOpen: false })
        {
            DisposeDialog();
        }
    }

    /// <summary>Shows a dialog's failure line on the tab.</summary>
    private void OnDialogFailure(string sentence)
    {
        failure = sentence;
        Notify(nameof(Failure));
        Notify(nameof(HasFailure));
    }

    /// <summary>The one row every person action of the statement opens from on this tab, every
    /// part of it carried off the same read.</summary>
    private PayListRow PersonRow(Snapshot shown) => new(staffUid, shown.Statement.Name.Length > 0
        ? shown.Statement.Name : personName, shown.Statement.JobTitle, BasisOf(shown), shown.Statement.PaidThrough,
        shown.Estimate.From, shown.Estimate.Refusal, shown.Statement.EarnedSince ?? Money.Zero(services.Currency),
        shown.Estimate.HeldDays.Count, shown.Estimate.UnmarkedDays.Count, shown.Statement.Balances,
        shown.Statement.AgreedInstalment) { Loans = shown.Statement.Loans };

    /// <summary>The basis the read had in force: the none state and a missing answer alike open
    /// as no basis at all.</summary>
    private static PayBasis? BasisOf(Snapshot shown) => shown.Setup.Current is { Kind: not PayBasisKind.None } current
        ? new PayBasis(current.EffectiveFrom, current.Kind, current.Amount) : null;

    /// <summary>The tab's share of the protocol save: it is read-only, so there is nothing to
    /// write home and nothing to resolve.</summary>
    public Task SaveAsync() => Task.CompletedTask;

    /// <summary>Nothing composed here is unsaved, so there is nothing to discard.</summary>
    public void Discard()
    {
    }

    /// <summary>The host the tab's dialogs answer to: the person row is built from the last read
    /// at the moment a form asks, so the card, the statement and every open form answer the
    /// same. Not yet composed simply answers nothing.</summary>
    private sealed class DialogHost : IPayPageHost
    {
        private StaffStatementTabViewModel tab;

        public DialogHost(StaffStatementTabViewModel tab)
        {
            this.tab = tab;
        }

        /// <summary>
        /// The list is rebuilt from the current snapshot every time it is asked for, so a form sees
        /// the latest read. Before the first read it is empty.
        /// </summary>
        public IReadOnlyList<PayListRow> People => tab.snapshot is { } shown
            ? [tab.PersonRow(shown)] : Array.Empty<PayListRow>();

        // A form's write finished: the tab raises its bubble note.
        public void Notice(string sentence) => tab.OnDialogNotice(sentence);

        // A form's failure shows as the tab's failure line.
        public void Failure(string sentence) => tab.OnDialogFailure(sentence);

        // A write changed the person: the tab reads again.
        public void Changed() => tab.OnDialogChanged();

        // A form that led on to another page reaches it itself; the tab only closes a form that
        // is no longer open.
        public void SurfaceChanged() => tab.OnDialogSurfaceChanged();

        // The tab is a fixed personal screen: the picture never jumps to another person's tab.
        public void OpenPay(Guid staffUid)
        {
        }

        // The dialog's own statement route is withdrawn in the view already; this closes the
        // contract against a caller that asks anyway.
        public void OpenPayslip(Guid payslipUid) { }

        // The card's loan ledger offers the advance on the person this tab shows.
        public void OpenAdvance(Guid? staffUid) => tab.BeginAdvance();
    }

    /// <summary>Stops taking answers, repeatedly the same: reads in flight are superseded so
    /// nothing finishes after, and any open dialog closes.</summary>
    public void Close()
    {
        disposed = true;
        // Bumping the generation makes any read already in flight discard its result. Close can be
        // called again with the same effect.
        generation++;
        DisposeDialog();
    }

    /// <inheritdoc />
    public void Dispose() => Close();
}
