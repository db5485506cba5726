using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using FluentIcons.Common;
using TalroVia.Application.Customers;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Core.Quantities;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The returns flow at the counter: find the sale, choose the lines with their quantities and
/// reasons, then either exchange against the cart or settle the refund through a method or store
/// credit. A return without a receipt runs through <see cref="NoReceipt"/> instead of a sale.
/// </summary>
/// <remarks>
/// The flow reads and commits nothing itself; every lookup and commit goes through
/// <see cref="ReturnFlowActions"/>, and the host answers back through the Show/Report methods.
/// </remarks>
public sealed class ReturnFlowViewModel : LocalisedViewModel
{
    /// <summary>The glyph a returning line wears in place of a quantity stepper's minus.</summary>
    public const string MinusGlyph = "\u2212";

    /// <summary>One whole unit in a quantity's scaled units.</summary>
    private const long OneUnit = (long)Quantity.ScaleFactor;

    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly ReturnFlowActions actions;
    private readonly IReadOnlyList<string> cartItemNames;
    private readonly IReadOnlyList<SaleReturnReason> reasons;
    private readonly Currency currency;

    /// <summary>The chosen units and reason of one sale line.</summary>
    private sealed class Choice
    {
        internal long Units { get; set; }
        internal string Reason { get; set; } = string.Empty;
    }

    private ReturnFlowStep step = ReturnFlowStep.FindSale;
    private ReturnFindMode findMode = ReturnFindMode.Everything;
    private string searchText = string.Empty;
    private bool searchPending;
    private int busyCount;
    private string notice = string.Empty;
    private bool noticeIsError;
    private IReadOnlyList<SaleSummary> matches = Array.Empty<SaleSummary>();
    private string matchedTerm = string.Empty;
    private int selectedMatch;
    private SaleHistoryDocument? sale;
    private IReadOnlyDictionary<Guid, long> remaining = new Dictionary<Guid, long>();
    private readonly Dictionary<Guid, Choice> chosen = [];
    private readonly Dictionary<Guid, ReturnDeviceStepViewModel> devices = [];
    private int focusedLine;
    private ReturnRefundOptions? refundOptions;
    private bool settlementIsExchange;
    private Money settlementAmount;
    private Money replacementTotal;
    private int replacementCount;
    private int selectedMethod = -1;
    private CounterCustomerViewModel? creditCustomer;
    private Guid? noReceiptApprover;
    private Money outstanding;
    private bool pickerOpen;
    private Guid pickerLine;
    private bool pickerForNoReceipt;
    private int selectedReason;
    private string correctingNumber = string.Empty;

    /// <summary>Creates the flow at its find step.</summary>
    public ReturnFlowViewModel(ILocaliser localiser, IValueFormatter formatter, ReturnFlowActions actions,
        IReadOnlyList<string> cartItemNames, IReadOnlyList<SaleReturnReason> reasons, Currency currency,
        ScanInputSettings scanInput)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(actions);
        ArgumentNullException.ThrowIfNull(cartItemNames);
        ArgumentNullException.ThrowIfNull(reasons);
        ArgumentNullException.ThrowIfNull(scanInput);
        this.localiser = localiser;
        this.formatter = formatter;
        this.actions = actions;
        this.cartItemNames = cartItemNames;
        this.reasons = reasons;
        this.currency = currency;
        ScanInput = scanInput;
        settlementAmount = Money.Zero(currency);
        replacementTotal = Money.Zero(currency);
        outstanding = Money.Zero(currency);
        Resolve();
    }

    /// <summary>Raised when the flow asks the counter to close it.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>The scan affixes the search box reads a scanned receipt code with.</summary>
    public ScanInputSettings ScanInput { get; }

    /// <summary>The keystroke shown beside the credit-customer action.</summary>
    public string CreditCustomerKeystroke { get; init; } = string.Empty;

    // --- where the flow stands ---

    /// <summary>The step on screen.</summary>
    public ReturnFlowStep Step => step;
    public bool IsFindStep => step == ReturnFlowStep.FindSale;
    public bool IsSelectStep => step == ReturnFlowStep.SelectLines;
    public bool IsExchangeStep => step == ReturnFlowStep.Exchange;
    public bool IsSettleStep => step == ReturnFlowStep.Settle;
    public bool IsNoReceiptItemsStep => step == ReturnFlowStep.NoReceiptItems;

    /// <summary>False while the exchange runs on the counter's own cart, so the surface steps aside.</summary>
    public bool IsSurfaceVisible => step != ReturnFlowStep.Exchange;

    /// <summary>True while a lookup or a commit handed to the host is running.</summary>
    public bool IsBusy => busyCount > 0;

    /// <summary>The last work handed to the host; completed when nothing is running.</summary>
    public Task PendingWork { get; private set; } = Task.CompletedTask;

    /// <summary>The flow's notice line, or the empty string.</summary>
    public string Notice => notice;
    public bool HasNotice => notice.Length > 0;
    public bool IsNoticeError => noticeIsError;

    // --- the find step ---

    /// <summary>The text keyed or scanned into the search box; a change waits for <see cref="SearchNow"/>.</summary>
    public string SearchText
    {
        get => searchText;
        set
        {
            var text = value ?? string.Empty;
            if (text == searchText)
            {
                return;
            }
            searchText = text;
            searchPending = true;
            Notify();
            Notify(nameof(IsSearchPending));
        }
    }

    /// <summary>True when the search text changed since the last search ran.</summary>
    public bool IsSearchPending => searchPending;

    public ReturnFindMode FindMode => findMode;
    public string FindTitle { get; private set; } = string.Empty;
    public string FindHint { get; private set; } = string.Empty;
    public string FindModeCaption { get; private set; } = string.Empty;
    public string ResultsCaption { get; private set; } = string.Empty;

    /// <summary>The found sales as rows.</summary>
    public IReadOnlyList<ReturnReceiptViewModel> Receipts { get; private set; } = Array.Empty<ReturnReceiptViewModel>();
    public bool HasReceipts => Receipts.Count > 0;

    /// <summary>The highlighted row among <see cref="Receipts"/>.</summary>
    public int SelectedMatchIndex
    {
        get => selectedMatch;
        set
        {
            var index = matches.Count == 0 ? 0 : Math.Clamp(value, 0, matches.Count - 1);
            if (index == selectedMatch)
            {
                return;
            }
            selectedMatch = index;
            BuildReceipts();
            Notify();
            Notify(nameof(Receipts));
        }
    }

    /// <summary>Whether the return without a receipt is offered here.</summary>
    public bool IsNoReceiptOffered => actions.NoReceiptItems is not null && (actions.NoReceiptOffered?.Invoke() ?? true);

    // --- the chosen sale and its lines ---

    public string Heading { get; private set; } = string.Empty;
    public string SaleReference { get; private set; } = string.Empty;

    /// <summary>The bar's and the steps' button words.</summary>
    public string BackToCartLabel => localiser.Text(ReturnFlowStringKeys.BackToCart);
    public string NoReceiptLabel => localiser.Text(NoReceiptStringKeys.CommandName);
    public string ContinueLabel => localiser.Text(HasCartItems ? ReturnFlowStringKeys.ContinueExchange : ReturnFlowStringKeys.ContinueRefund);
    public string ConfirmLabel => localiser.Text(IsSettlingExchange ? ReturnFlowStringKeys.ConfirmExchange : ReturnFlowStringKeys.ConfirmRefund);
    public string CreditCustomerLabel => localiser.Text(ReturnFlowStringKeys.CreditCustomerLabel);
    public string ReasonCancelLabel => localiser.Text(ReturnFlowStringKeys.ReasonPickerCancel);
    public string SaleSummaryText { get; private set; } = string.Empty;

    /// <summary>The sale's lines with what is chosen of each.</summary>
    public IReadOnlyList<ReturnLineChoiceViewModel> Lines { get; private set; } = Array.Empty<ReturnLineChoiceViewModel>();

    /// <summary>The line the keyboard stands on.</summary>
    public int FocusedLineIndex
    {
        get => focusedLine;
        set
        {
            var count = sale?.Lines.Count ?? 0;
            var index = count == 0 ? 0 : Math.Clamp(value, 0, count - 1);
            if (index == focusedLine)
            {
                return;
            }
            focusedLine = index;
            BuildLines();
            Notify();
            Notify(nameof(Lines));
        }
    }

    /// <summary>The window facts shown beside the sale, when the host gave them.</summary>
    public ReturnWindowFacts? Window => refundOptions?.Window;

    /// <summary>What the chosen lines are worth back: their share of each line's gross.</summary>
    public Money ReturnCredit
    {
        get
        {
            if (IsNoReceipt)
            {
                return NoReceipt!.Total;
            }
            var total = Money.Zero(currency);
            if (sale is null)
            {
                return total;
            }
            foreach (var line in sale.Lines)
            {
                if (chosen.TryGetValue(line.Uid, out var choice) && choice.Units > 0)
                {
                    total += ShareOf(line, choice.Units);
                }
            }
            return total;
        }
    }

    public string ReturnCreditText => formatter.Amount(ReturnCredit);

    /// <summary>How many lines are coming back.</summary>
    public int ReturnedLineCount => IsNoReceipt ? NoReceipt!.LineCount : chosen.Count(each => each.Value.Units > 0);

    /// <summary>The returning half's heading.</summary>
    public string ReturningHeading { get; private set; } = string.Empty;

    /// <summary>The lines coming back, as the exchange's returning half shows them.</summary>
    public IReadOnlyList<ReturningLineViewModel> ReturningLines
    {
        get
        {
            if (IsNoReceipt)
            {
                return NoReceipt!.ReturningLines();
            }
            if (sale is null)
            {
                return Array.Empty<ReturningLineViewModel>();
            }
            var badge = localiser.Text(ReturnFlowStringKeys.ReturningBadge);
            var rows = new List<ReturningLineViewModel>();
            foreach (var line in sale.Lines)
            {
                if (!chosen.TryGetValue(line.Uid, out var choice) || choice.Units <= 0)
                {
                    continue;
                }
                var quantity = QuantityOf(line, choice.Units);
                var unit = line.Quantity.IsSpecified ? line.Quantity.Unit.Code : string.Empty;
                rows.Add(new ReturningLineViewModel(
                    line.ProductName,
                    badge,
                    formatter.QuantityPlain(quantity),
                    actions.UnitShortName?.Invoke(unit) ?? unit,
                    formatter.AmountPlain(UnitPriceOf(line)),
                    formatter.AmountPlain(ShareOf(line, choice.Units))));
            }
            return rows;
        }
    }

    /// <summary>The names of what is already in the cart, which an exchange goes into.</summary>
    public IReadOnlyList<string> CartItemNames => cartItemNames;
    public bool HasCartItems => cartItemNames.Count > 0;

    // --- the reason picker ---

    /// <summary>True while the reason picker is open over the flow.</summary>
    public bool IsReasonPickerOpen => pickerOpen;

    public string ReasonPickerTitle { get; private set; } = string.Empty;

    /// <summary>The configured reasons, each with its disposition.</summary>
    public IReadOnlyList<ReturnReasonOptionViewModel> ReasonOptions { get; private set; } = Array.Empty<ReturnReasonOptionViewModel>();

    public int SelectedReasonIndex => selectedReason;

    // --- the settle step ---

    /// <summary>True when the settlement closes an exchange rather than a plain refund.</summary>
    public bool IsSettlingExchange => settlementIsExchange;

    /// <summary>What goes back to the customer at this settlement.</summary>
    public Money SettlementAmount => settlementAmount;
    public string SettlementAmountText => formatter.Amount(settlementAmount);
    public Money ReplacementTotal => replacementTotal;
    public int ReplacementCount => replacementCount;

    /// <summary>The customer's outstanding balance, shown beside a no-receipt settlement.</summary>
    public Money Outstanding => outstanding;

    /// <summary>The ways the refund can go back.</summary>
    public IReadOnlyList<ReturnMethodViewModel> Methods { get; private set; } = Array.Empty<ReturnMethodViewModel>();

    public int SelectedMethodIndex => selectedMethod;

    /// <summary>The customer store credit goes to when the sale named none.</summary>
    public CounterCustomerViewModel? CreditCustomer => creditCustomer;
    public string CreditCustomerText { get; private set; } = string.Empty;

    // --- the return without a receipt ---

    /// <summary>The no-receipt composer while that return runs; null otherwise.</summary>
    public NoReceiptItemsViewModel? NoReceipt { get; private set; }

    public bool IsNoReceipt => NoReceipt is not null;

    // --- a correction of a recorded return ---

    /// <summary>The recorded return being put right, or <see cref="Guid.Empty"/>.</summary>
    public Guid CorrectingReturnUid { get; private set; }

    /// <summary>Why the recorded return is being corrected.</summary>
    public string CorrectionReason { get; private set; } = string.Empty;

    public bool IsCorrection => CorrectingReturnUid != Guid.Empty;

    // --- approvals ---

    /// <summary>Who approved a return outside its window, once someone has.</summary>
    public Guid? WindowApprover { get; private set; }

    /// <summary>The display name of whoever approved this return, or the empty string.</summary>
    public string ApprovedByName { get; private set; } = string.Empty;

    /// <summary>Starts a correction of the recorded return; the original sale is opened next.</summary>
    public void BeginCorrection(Guid returnUid, string businessNumber, string reason)
    {
        CorrectingReturnUid = returnUid;
        correctingNumber = businessNumber ?? string.Empty;
        CorrectionReason = reason ?? string.Empty;
        Refresh();
    }

    /// <summary>Records the manager who let a return through outside its window.</summary>
    public void RecordWindowApprover(Guid approver)
    {
        WindowApprover = approver;
        Notify(nameof(WindowApprover));
    }

    /// <summary>Records the manager who approved the return without a receipt.</summary>
    public void RecordNoReceiptApprover(Guid approver, string name)
    {
        noReceiptApprover = approver;
        ApprovedByName = name ?? string.Empty;
        Notify(nameof(ApprovedByName));
    }

    // --- find ---

    /// <summary>Runs the search for the text in the box now, in the current find mode.</summary>
    public void SearchNow()
    {
        searchPending = false;
        Notify(nameof(IsSearchPending));
        var term = searchText.Trim();
        Run(actions.Search(findMode, term.Length == 0 ? null : term));
    }

    /// <summary>Moves to the next find mode; a keyed term is searched again in it.</summary>
    public void CycleFindMode()
    {
        findMode = findMode switch
        {
            ReturnFindMode.Everything => ReturnFindMode.Code,
            ReturnFindMode.Code => ReturnFindMode.Title,
            _ => ReturnFindMode.Everything,
        };
        if (searchText.Trim().Length > 0)
        {
            searchPending = true;
        }
        Refresh();
    }

    /// <summary>Shows the sales a search found; a narrowed list says so.</summary>
    public void ShowMatches(IReadOnlyList<SaleSummary> found, bool narrowedToOwn, string term)
    {
        matches = found ?? Array.Empty<SaleSummary>();
        matchedTerm = term ?? string.Empty;
        selectedMatch = 0;
        if (narrowedToOwn)
        {
            SetNotice(localiser.Text(SalesReturnStringKeys.NarrowedToOwn), false);
        }
        else if (matches.Count == 0 && matchedTerm.Trim().Length > 0)
        {
            SetNotice(localiser.Text(SalesReturnStringKeys.NoMatches), false);
        }
        else
        {
            SetNotice(string.Empty, false);
        }
        if (step != ReturnFlowStep.FindSale && sale is null && !IsNoReceipt)
        {
            step = ReturnFlowStep.FindSale;
        }
        Refresh();
    }

    /// <summary>Clears the matches and says why the search was refused.</summary>
    public void ReportSearchRefusal(ResourceKey reason)
    {
        matches = Array.Empty<SaleSummary>();
        selectedMatch = 0;
        SetNotice(localiser.Text(reason), true);
        Refresh();
    }

    /// <summary>Opens the sale with the given UID.</summary>
    public void OpenSale(Guid saleUid)
    {
        if (saleUid == Guid.Empty)
        {
            return;
        }
        Run(actions.Open(saleUid));
    }

    /// <summary>Shows a sale to return from: its lines, what is left of each, and how a refund may go back.</summary>
    public void ShowSale(SaleHistoryDocument document, IReadOnlyDictionary<Guid, long> returnable, ReturnRefundOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);
        sale = document;
        remaining = returnable ?? new Dictionary<Guid, long>();
        refundOptions = options;
        chosen.Clear();
        devices.Clear();
        focusedLine = 0;
        selectedMethod = -1;
        step = ReturnFlowStep.SelectLines;
        SetNotice(string.Empty, false);
        Refresh();
    }

    /// <summary>Chooses again the lines, quantities and reasons of the return being corrected.</summary>
    public void Preselect(IEnumerable<(Guid SaleLineUid, long ScaledUnits, string Reason)> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        if (sale is null)
        {
            return;
        }
        foreach (var (uid, units, reason) in lines)
        {
            var left = RemainingOf(uid);
            if (units <= 0 || left <= 0 || sale.Lines.All(line => line.Uid != uid))
            {
                continue;
            }
            chosen[uid] = new Choice { Units = Math.Min(units, left), Reason = reason ?? string.Empty };
        }
        Refresh();
    }

    // --- lines ---

    /// <summary>Chooses all that is left of the line, or lets it go again.</summary>
    public void ToggleLine(Guid lineUid)
    {
        if (!IsSelectStep || IsBusy)
        {
            return;
        }
        FocusLine(lineUid);
        SetNotice(string.Empty, false);
        if (chosen.Remove(lineUid))
        {
            Refresh();
            return;
        }
        var left = RemainingOf(lineUid);
        if (left <= 0)
        {
            return;
        }
        chosen[lineUid] = new Choice { Units = left };
        Refresh();
        // A line taken without a reason asks for one at once when reasons are configured.
        if (reasons.Count > 0)
        {
            OpenPicker(lineUid, forNoReceipt: false);
        }
    }

    /// <summary>Steps the line's chosen quantity by whole units, between nothing and what is left.</summary>
    public void AdjustLine(Guid lineUid, int delta)
    {
        if (!IsSelectStep || IsBusy || delta == 0)
        {
            return;
        }
        FocusLine(lineUid);
        SetNotice(string.Empty, false);
        var left = RemainingOf(lineUid);
        var current = chosen.TryGetValue(lineUid, out var choice) ? choice.Units : 0;
        var next = Math.Clamp(current + delta * OneUnit, 0, left);
        // A fractional remainder is reached from a whole step rather than skipped over.
        if (delta > 0 && next == current && current < left)
        {
            next = left;
        }
        if (next == current)
        {
            return;
        }
        if (next == 0)
        {
            chosen.Remove(lineUid);
        }
        else if (choice is null)
        {
            chosen[lineUid] = new Choice { Units = next };
        }
        else
        {
            choice.Units = next;
        }
        Refresh();
        if (choice is null && next > 0 && reasons.Count > 0)
        {
            OpenPicker(lineUid, forNoReceipt: false);
        }
    }

    /// <summary>Opens the reason picker for a chosen line.</summary>
    public void ChangeLineReason(Guid lineUid)
    {
        if (!IsSelectStep || !chosen.ContainsKey(lineUid) || reasons.Count == 0)
        {
            return;
        }
        FocusLine(lineUid);
        OpenPicker(lineUid, forNoReceipt: false);
    }

    // --- the reason picker ---

    /// <summary>Moves the picker's highlight by the given number of reasons, wrapping around.</summary>
    public void MoveReasonOption(int delta)
    {
        if (!pickerOpen || reasons.Count == 0)
        {
            return;
        }
        selectedReason = ((selectedReason + delta) % reasons.Count + reasons.Count) % reasons.Count;
        Notify(nameof(SelectedReasonIndex));
    }

    /// <summary>Gives the highlighted reason to the line the picker was opened for.</summary>
    public void ChooseReasonOption() => ChooseReasonAt(selectedReason);

    /// <summary>Gives the reason at <paramref name="index"/> to the line the picker was opened for.</summary>
    public void ChooseReasonAt(int index)
    {
        if (!pickerOpen || index < 0 || index >= reasons.Count)
        {
            return;
        }
        var reason = reasons[index].Name;
        if (pickerForNoReceipt)
        {
            NoReceipt?.SetReason(pickerLine, reason);
        }
        else if (chosen.TryGetValue(pickerLine, out var choice))
        {
            choice.Reason = reason;
        }
        ClosePicker();
    }

    /// <summary>Closes the picker without a choice.</summary>
    public void CancelReasonPicker() => ClosePicker();

    // --- continue, exchange and settle ---

    /// <summary>
    /// Moves on from the current step: the chosen lines go to the exchange when the cart holds
    /// replacements, otherwise straight to the refund; the no-receipt lines go to review; the
    /// settlement is confirmed.
    /// </summary>
    public void Continue()
    {
        if (IsBusy)
        {
            return;
        }
        switch (step)
        {
            case ReturnFlowStep.SelectLines:
                if (ReturnedLineCount == 0)
                {
                    SetNotice(localiser.Text(SalesReturnStringKeys.NothingSelected), true);
                    Refresh();
                    return;
                }
                if (reasons.Count > 0 && chosen.Values.Any(each => each.Units > 0 && each.Reason.Length == 0))
                {
                    SetNotice(localiser.Text(SalesReturnStringKeys.ReasonRequired), true);
                    Refresh();
                    var missing = chosen.First(each => each.Value.Units > 0 && each.Value.Reason.Length == 0).Key;
                    OpenPicker(missing, forNoReceipt: false);
                    return;
                }
                SetNotice(string.Empty, false);
                if (HasCartItems)
                {
                    step = ReturnFlowStep.Exchange;
                    Refresh();
                    return;
                }
                SettleDifference();
                return;
            case ReturnFlowStep.NoReceiptItems:
                NoReceipt?.Review();
                return;
            case ReturnFlowStep.Settle:
                Confirm();
                return;
        }
    }

    /// <summary>Settles the difference between the return credit and the cart.</summary>
    public void SettleDifference()
    {
        if (IsBusy)
        {
            return;
        }
        Run(actions.SettleDifference());
    }

    /// <summary>Shows the settlement: what goes back, against what replacement, and through which method.</summary>
    public void ShowSettlement(bool isExchange, Money refund, Money replacement, int replacementLines)
    {
        settlementIsExchange = isExchange;
        settlementAmount = refund;
        replacementTotal = replacement;
        replacementCount = replacementLines;
        selectedMethod = DefaultMethodIndex();
        step = ReturnFlowStep.Settle;
        SetNotice(string.Empty, false);
        Refresh();
    }

    /// <summary>Shows the no-receipt return as an exchange against the cart.</summary>
    public void ShowNoReceiptExchange(ReturnRefundOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        refundOptions = options;
        step = ReturnFlowStep.Exchange;
        Refresh();
    }

    /// <summary>Shows the settlement of a no-receipt return, with its approver and the customer's balance.</summary>
    public void ShowNoReceiptSettlement(ReturnRefundOptions options, Guid? approver, string approverName, Money balance)
    {
        ArgumentNullException.ThrowIfNull(options);
        refundOptions = options;
        noReceiptApprover = approver;
        ApprovedByName = approverName ?? string.Empty;
        outstanding = balance;
        ShowSettlement(false, ReturnCredit, Money.Zero(currency), 0);
    }

    /// <summary>Chooses the refund method at <paramref name="index"/> when it is available.</summary>
    public void ChooseMethod(int index)
    {
        if (!IsSettleStep || IsBusy || index < 0 || index >= MethodCount())
        {
            return;
        }
        if (!IsMethodAvailable(index))
        {
            // A row that cannot take the refund says why rather than doing nothing.
            SetNotice(refundOptions is { AllowMoneyBack: false } ? localiser.Text(RefundsStringKeys.RefusedMoneyBack)
                : localiser.Text(ReturnFlowStringKeys.MethodUnavailable, Args("method", refundOptions!.Methods[index].Name)), true);
            Refresh();
            return;
        }
        selectedMethod = index;
        SetNotice(string.Empty, false);
        Refresh();
    }

    /// <summary>Asks for the customer store credit is recorded against.</summary>
    public void ChooseCreditCustomer()
    {
        actions.PickCreditCustomer?.Invoke(customer =>
        {
            // A dismissed picker hands back no customer.
            if (customer.Uid == Guid.Empty)
            {
                return;
            }
            creditCustomer = customer;
            Refresh();
        });
    }

    /// <summary>Commits the settlement through the host.</summary>
    public void Confirm()
    {
        if (!IsSettleStep || IsBusy)
        {
            return;
        }
        if (selectedMethod < 0)
        {
            SetNotice(localiser.Text(ReturnFlowStringKeys.RefundMethod), true);
            Refresh();
            return;
        }
        if (SelectedMode() == RefundMode.StoreCredit && CreditCustomerUid() == Guid.Empty)
        {
            SetNotice(localiser.Text(ReturnFlowStringKeys.CreditCustomerNeeded), true);
            Refresh();
            return;
        }
        if (IsNoReceipt)
        {
            if (CurrentNoReceiptRequest() is { } ask && actions.NoReceiptConfirm is { } confirm)
            {
                Run(confirm(ask));
            }
            return;
        }
        if (CurrentRequest() is not { } request)
        {
            SetNotice(localiser.Text(SalesReturnStringKeys.NothingSelected), true);
            Refresh();
            return;
        }
        Run(settlementIsExchange ? actions.SettleExchange(request) : actions.Refund(request));
    }

    /// <summary>The refund order for what is chosen, or null when nothing is.</summary>
    public ReturnRefundRequest? CurrentRequest()
    {
        if (sale is null)
        {
            return null;
        }
        var lines = new List<ReturnedLine>();
        var lineReasons = new List<string>();
        foreach (var line in sale.Lines)
        {
            if (!chosen.TryGetValue(line.Uid, out var choice) || choice.Units <= 0)
            {
                continue;
            }
            // A device line carries the code typed in its device box, which the return checks against the unit sold.
            var device = devices.GetValueOrDefault(line.Uid);
            device?.Confirm();
            lines.Add(new ReturnedLine(line.Uid, QuantityOf(line, choice.Units)) { Reason = choice.Reason, PresentedSerial = device?.PresentedCode ?? string.Empty });
            if (choice.Reason.Length > 0 && !lineReasons.Contains(choice.Reason, StringComparer.Ordinal))
            {
                lineReasons.Add(choice.Reason);
            }
        }
        if (lines.Count == 0)
        {
            return null;
        }
        return new ReturnRefundRequest(sale.Summary.Uid, lines, string.Join(", ", lineReasons),
            SelectedMode(), SelectedMethodUid(), SelectedMode() == RefundMode.StoreCredit ? DefaultExpiry() : null,
            CreditCustomerUid());
    }

    /// <summary>The no-receipt commit for what is composed, or null when nothing is.</summary>
    public NoReceiptConfirmRequest? CurrentNoReceiptRequest()
    {
        if (NoReceipt?.ToRequest() is not { } request)
        {
            return null;
        }
        var exchange = step == ReturnFlowStep.Exchange || settlementIsExchange;
        var mode = exchange ? RefundMode.StoreCredit : SelectedMode();
        return new NoReceiptConfirmRequest(request, mode,
            mode == RefundMode.StoreCredit ? DefaultExpiry() : null, noReceiptApprover, exchange);
    }

    // --- the return without a receipt ---

    /// <summary>Starts the return without a receipt, when it is offered.</summary>
    public void BeginNoReceipt()
    {
        if (actions.NoReceiptItems is not { } items)
        {
            return;
        }
        if (actions.NoReceiptOffered is { } offered && !offered())
        {
            SetNotice(localiser.Text(NoReceiptStringKeys.RefusedNotOffered), true);
            Refresh();
            return;
        }
        if (NoReceipt is null)
        {
            var composer = new NoReceiptItemsViewModel(localiser, formatter, items, reasons, currency)
            {
                CustomerKeystroke = CreditCustomerKeystroke,
            };
            composer.ReasonRequested += OnNoReceiptReasonRequested;
            composer.ReviewRequested += OnNoReceiptReviewRequested;
            composer.PropertyChanged += (_, _) =>
            {
                Notify(nameof(ReturnCredit));
                Notify(nameof(ReturnCreditText));
            };
            NoReceipt = composer;
        }
        sale = null;
        chosen.Clear();
        step = ReturnFlowStep.NoReceiptItems;
        SetNotice(string.Empty, false);
        Refresh();
    }

    // --- refusals and notices ---

    /// <summary>Shows a notice on the flow.</summary>
    public void ShowNotice(string text, bool error = false)
    {
        SetNotice(text ?? string.Empty, error);
        Notify(nameof(Notice));
        Notify(nameof(HasNotice));
        Notify(nameof(IsNoticeError));
    }

    /// <summary>Says why the host refused the return.</summary>
    public void ReportRefusal(GuardVerdict guard, ReturnVerdict verdict, Quantity remainingOnLine, Money drawerHolds)
    {
        ShowNotice(RefusalText(guard, verdict, remainingOnLine, drawerHolds, string.Empty, default), error: true);
    }

    /// <summary>Says why the host refused the return without a receipt, naming the line it tripped on.</summary>
    public void ReportNoReceiptRefusal(GuardVerdict guard, ReturnVerdict verdict, int lineIndex, Money todaysPrice,
        Quantity remainingOnLine, Money drawerHolds)
    {
        var name = NoReceipt?.NameOfLine(lineIndex) ?? string.Empty;
        var text = RefusalText(guard, verdict, remainingOnLine, drawerHolds, name, todaysPrice);
        ShowNotice(text, error: true);
    }

    /// <summary>Closes the reason picker when it is open, otherwise asks the counter to close the flow.</summary>
    public void RequestClose()
    {
        if (pickerOpen)
        {
            ClosePicker();
            return;
        }
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <inheritdoc />
    protected override void Resolve()
    {
        FindTitle = localiser.Text(ReturnFlowStringKeys.FindTitle);
        FindHint = localiser.Text(findMode switch
        {
            ReturnFindMode.Code => ReturnFlowStringKeys.FindHintCode,
            ReturnFindMode.Title => ReturnFlowStringKeys.FindHintTitle,
            _ => ReturnFlowStringKeys.FindHintEverything,
        });
        FindModeCaption = localiser.Text(findMode switch
        {
            ReturnFindMode.Code => ReturnFlowStringKeys.ModeCode,
            ReturnFindMode.Title => ReturnFlowStringKeys.ModeTitle,
            _ => ReturnFlowStringKeys.ModeEverything,
        });
        ResultsCaption = matchedTerm.Trim().Length == 0
            ? localiser.Text(ReturnFlowStringKeys.RecentSales)
            : localiser.Text(ReturnFlowStringKeys.ResultsFor, Args("term", matchedTerm));
        Heading = IsCorrection
            ? localiser.Text(ReturnFlowStringKeys.CorrectingHeading, Args("number", correctingNumber))
            : localiser.Text(ReturnFlowStringKeys.Heading);
        SaleReference = sale is null
            ? string.Empty
            : localiser.Text(ReturnFlowStringKeys.Reference, Args("number", sale.Summary.BusinessNumber));
        SaleSummaryText = sale is null
            ? string.Empty
            : localiser.Text(SalesReturnStringKeys.SaleSummary, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["date"] = formatter.DateAndTime(sale.Summary.OccurredAtUtc),
                ["customer"] = sale.Summary.CustomerName,
                ["total"] = formatter.Amount(sale.Summary.Total),
            });
        ReturningHeading = localiser.Text(ReturnFlowStringKeys.ReturningHeading);
        ReasonPickerTitle = localiser.Text(ReturnFlowStringKeys.ReasonPickerTitle);
        ReasonOptions = reasons.Select(reason => new ReturnReasonOptionViewModel(
            reason.Name,
            localiser.Text(reason.Disposition switch
            {
                ReturnDisposition.Sellable => ReturnFlowStringKeys.ReasonToShelf,
                ReturnDisposition.Quarantine => ReturnFlowStringKeys.ReasonToDamaged,
                _ => ReturnFlowStringKeys.ReasonWrittenOff,
            }),
            reason.Disposition switch
            {
                ReturnDisposition.Sellable => Symbol.Box,
                ReturnDisposition.Quarantine => Symbol.Warning,
                _ => Symbol.Delete,
            })).ToList();
        CreditCustomerText = creditCustomer?.Name
            ?? (refundOptions is { HasCustomer: true } known ? known.CustomerName : localiser.Text(ReturnFlowStringKeys.CreditCustomerNone));
        BuildReceipts();
        BuildLines();
        BuildMethods();
    }

    // --- helpers ---

    private void Run(Task work)
    {
        PendingWork = Track(work);
    }

    private async Task Track(Task work)
    {
        busyCount++;
        Notify(nameof(IsBusy));
        try
        {
            await work.ConfigureAwait(true);
        }
        catch (Exception)
        {
            // A failed lookup or commit leaves the flow where it stood and says so.
            ShowNotice(localiser.Text(ReturnFlowStringKeys.ActionFailed), error: true);
        }
        finally
        {
            busyCount--;
            Notify(nameof(IsBusy));
        }
    }

    private void SetNotice(string text, bool error)
    {
        notice = text;
        noticeIsError = error && text.Length > 0;
    }

    private void OpenPicker(Guid line, bool forNoReceipt)
    {
        pickerLine = line;
        pickerForNoReceipt = forNoReceipt;
        var current = forNoReceipt
            ? NoReceipt?.ReasonOf(line) ?? string.Empty
            : chosen.TryGetValue(line, out var choice) ? choice.Reason : string.Empty;
        var at = -1;
        for (var i = 0; i < reasons.Count; i++)
        {
            if (string.Equals(reasons[i].Name, current, StringComparison.Ordinal))
            {
                at = i;
                break;
            }
        }
        selectedReason = Math.Max(at, 0);
        pickerOpen = true;
        Notify(nameof(SelectedReasonIndex));
        Notify(nameof(IsReasonPickerOpen));
    }

    private void ClosePicker()
    {
        pickerOpen = false;
        pickerLine = Guid.Empty;
        pickerForNoReceipt = false;
        Refresh();
    }

    private void OnNoReceiptReasonRequested(object? sender, Guid lineUid)
    {
        if (reasons.Count > 0)
        {
            OpenPicker(lineUid, forNoReceipt: true);
        }
    }

    private void OnNoReceiptReviewRequested(object? sender, EventArgs e)
    {
        if (NoReceipt?.ToRequest() is not { } request || actions.NoReceiptReview is not { } review)
        {
            return;
        }
        // The review drafts an exchange when the cart already holds replacements.
        Run(review(request, HasCartItems));
    }

    private void FocusLine(Guid lineUid)
    {
        if (sale is null)
        {
            return;
        }
        for (var i = 0; i < sale.Lines.Count; i++)
        {
            if (sale.Lines[i].Uid == lineUid)
            {
                focusedLine = i;
                return;
            }
        }
    }

    private long RemainingOf(Guid lineUid) => remaining.TryGetValue(lineUid, out var left) ? Math.Max(left, 0) : 0;

    private static Quantity QuantityOf(SaleHistoryLine line, long units) =>
        line.Quantity.IsSpecified ? Quantity.FromScaledUnits(units, line.Quantity.Unit) : default;

    /// <summary>The line's gross shared out over the chosen units, e.g. 2 of 3 units of 90.00 give 60.00.</summary>
    private static Money ShareOf(SaleHistoryLine line, long units)
    {
        var sold = line.Quantity.ScaledUnits;
        if (sold <= 0 || units >= sold)
        {
            return line.Gross;
        }
        return line.Gross.Multiply((decimal)units / sold);
    }

    private static Money UnitPriceOf(SaleHistoryLine line)
    {
        var sold = line.Quantity.ToDecimal();
        return sold <= 0 ? line.Gross : line.Gross.Divide(sold);
    }

    private void BuildReceipts()
    {
        var rows = new List<ReturnReceiptViewModel>(matches.Count);
        for (var i = 0; i < matches.Count; i++)
        {
            var each = matches[i];
            var items = localiser.Text(each.LineCount == 1 ? ReturnFlowStringKeys.ItemsOne : ReturnFlowStringKeys.ItemsMany,
                Args("count", formatter.Count(each.LineCount)));
            var meta = each.PaymentMethods.Length > 0
                ? localiser.Text(ReturnFlowStringKeys.RowMeta, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["date"] = formatter.DateAndTime(each.OccurredAtUtc),
                    ["items"] = items,
                    ["method"] = each.PaymentMethods,
                })
                : localiser.Text(ReturnFlowStringKeys.RowMetaNoMethod, new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["date"] = formatter.DateAndTime(each.OccurredAtUtc),
                    ["items"] = items,
                });
            var matched = new List<ReturnMatchViewModel>();
            var term = matchedTerm.Trim();
            if (term.Length > 0 && each.CustomerName.Contains(term, StringComparison.CurrentCultureIgnoreCase))
            {
                matched.Add(new ReturnMatchViewModel(localiser.Text(ReturnFlowStringKeys.MatchedCustomer), Segments(each.CustomerName, term)));
            }
            if (each.MatchedProduct.Length > 0)
            {
                matched.Add(new ReturnMatchViewModel(localiser.Text(ReturnFlowStringKeys.MatchedProduct), Segments(each.MatchedProduct, term)));
            }
            // A found sale carries no window facts; the window is judged when the sale is opened.
            rows.Add(new ReturnReceiptViewModel(each.Uid, each.BusinessNumber, meta, formatter.Amount(each.Total),
                false, string.Empty, matched, i == selectedMatch));
        }
        Receipts = rows;
    }

    /// <summary>Splits <paramref name="text"/> into runs, marking each occurrence of <paramref name="term"/> as a hit.</summary>
    private static IReadOnlyList<ReturnMatchSegment> Segments(string text, string term)
    {
        var segments = new List<ReturnMatchSegment>();
        if (term.Length == 0)
        {
            segments.Add(new ReturnMatchSegment(text, false));
            return segments;
        }
        var at = 0;
        while (at < text.Length)
        {
            var hit = text.IndexOf(term, at, StringComparison.CurrentCultureIgnoreCase);
            if (hit < 0)
            {
                segments.Add(new ReturnMatchSegment(text[at..], false));
                break;
            }
            if (hit > at)
            {
                segments.Add(new ReturnMatchSegment(text[at..hit], false));
            }
            segments.Add(new ReturnMatchSegment(text.Substring(hit, term.Length), true));
            at = hit + term.Length;
        }
        return segments;
    }

    private void BuildLines()
    {
        if (sale is null)
        {
            Lines = Array.Empty<ReturnLineChoiceViewModel>();
            return;
        }
        var rows = new List<ReturnLineChoiceViewModel>(sale.Lines.Count);
        for (var i = 0; i < sale.Lines.Count; i++)
        {
            var line = sale.Lines[i];
            var left = RemainingOf(line.Uid);
            var units = chosen.TryGetValue(line.Uid, out var choice) ? choice.Units : 0;
            var detail = left <= 0
                ? localiser.Text(ReturnFlowStringKeys.LineAllReturned)
                : localiser.Text(SalesReturnStringKeys.LineRemaining, Args("remaining", formatter.Quantity(QuantityOf(line, left))));
            var reason = choice is { Reason.Length: > 0 }
                ? localiser.Text(ReturnFlowStringKeys.LineReason, Args("reason", choice.Reason))
                : string.Empty;
            rows.Add(new ReturnLineChoiceViewModel(
                line.Uid,
                DeviceOf(line) is { } unit
                    ? localiser.Text(ReturnFlowStringKeys.LineUnit, new Dictionary<string, string>(StringComparer.Ordinal)
                        { ["product"] = line.ProductName, ["unit"] = unit.SoldCodes(), ["price"] = formatter.Amount(line.UnitPrice) })
                    : line.ProductName,
                detail,
                units > 0,
                i == focusedLine,
                left > 0,
                formatter.QuantityPlain(QuantityOf(line, units)),
                formatter.Amount(units > 0 ? ShareOf(line, units) : Money.Zero(line.Gross.Currency)),
                units > 0,
                units < left,
                reason,
                units > 0 ? DeviceOf(line) : null));
        }
        Lines = rows;
    }

    /// <summary>
    /// A returning serial line's device check: the code brought back is confirmed against the one sold. One per line,
    /// kept while the sale is shown, so a code typed in stays through the line's other changes.
    /// </summary>
    private ReturnDeviceStepViewModel? DeviceOf(SaleHistoryLine line)
    {
        if (line.SerialNo.Length == 0 || sale is null)
        {
            return null;
        }

        if (!devices.TryGetValue(line.Uid, out var device))
        {
            var sold = sale.Lines;
            device = new ReturnDeviceStepViewModel(line, sale.Summary.BusinessDay, localiser, formatter,
                () => DateOnly.FromDateTime(DateTime.Now), actions.ShopCountry ?? (() => string.Empty),
                code => ScanInput.Affixes.Apply(new ScanEvent(code, ScanSource.Scanner, TimeSpan.Zero)).Text, _ => { },
                code => sold.FirstOrDefault(other => other.Uid != line.Uid && ReturnSerialMatch.Matches(other, code)));
            devices[line.Uid] = device;
        }

        return device;
    }

    private int MethodCount() => refundOptions is null ? 0 : refundOptions.Methods.Count + (HasStoreCredit() ? 1 : 0);

    private bool HasStoreCredit() => refundOptions is { AllowStoreCredit: true, StoreCreditName.Length: > 0 };

    private bool IsStoreCreditIndex(int index) => refundOptions is not null && index == refundOptions.Methods.Count && HasStoreCredit();

    private bool IsMethodAvailable(int index)
    {
        if (refundOptions is null)
        {
            return false;
        }
        if (IsStoreCreditIndex(index))
        {
            return true;
        }
        // Cash is uncapped; any other method takes back only while its cap has something left,
        // and the refund plan sends the rest to cash.
        return index < refundOptions.Methods.Count && refundOptions.AllowMoneyBack
            && (refundOptions.Methods[index].IsCash || refundOptions.Methods[index].Cap > 0);
    }

    private int DefaultMethodIndex()
    {
        if (refundOptions is null)
        {
            return -1;
        }
        if (refundOptions.DefaultMode == RefundMode.StoreCredit && HasStoreCredit())
        {
            return refundOptions.Methods.Count;
        }
        for (var i = 0; i < refundOptions.Methods.Count; i++)
        {
            if (refundOptions.Methods[i].Uid == refundOptions.DefaultMethodUid && IsMethodAvailable(i))
            {
                return i;
            }
        }
        for (var i = 0; i < MethodCount(); i++)
        {
            if (IsMethodAvailable(i))
            {
                return i;
            }
        }
        return -1;
    }

    private RefundMode SelectedMode()
    {
        if (refundOptions is null || selectedMethod < 0)
        {
            return refundOptions?.DefaultMode ?? RefundMode.Cash;
        }
        if (IsStoreCreditIndex(selectedMethod))
        {
            return RefundMode.StoreCredit;
        }
        var method = refundOptions.Methods[selectedMethod];
        if (method.IsCash)
        {
            return RefundMode.Cash;
        }
        return method.IsOriginal ? RefundMode.OriginalMethod : RefundMode.SpecificMethod;
    }

    private Guid SelectedMethodUid() =>
        refundOptions is null || selectedMethod < 0 || selectedMethod >= refundOptions.Methods.Count
            ? Guid.Empty
            : refundOptions.Methods[selectedMethod].Uid;

    private StoreCreditExpiry DefaultExpiry() => new(refundOptions?.DefaultExpiry ?? StoreCreditExpiryKind.None);

    private Guid CreditCustomerUid() =>
        creditCustomer?.Uid ?? NoReceipt?.Customer?.Uid ?? (IsNoReceipt ? Guid.Empty : sale?.Summary.CustomerUid ?? Guid.Empty);

    private void BuildMethods()
    {
        if (refundOptions is null)
        {
            Methods = Array.Empty<ReturnMethodViewModel>();
            return;
        }
        var paidWith = refundOptions.OriginalMethodName.Length > 0
            ? localiser.Text(ReturnFlowStringKeys.PaidWith, Args("method", refundOptions.OriginalMethodName))
            : string.Empty;
        var rows = new List<ReturnMethodViewModel>(MethodCount());
        for (var i = 0; i < refundOptions.Methods.Count; i++)
        {
            var method = refundOptions.Methods[i];
            rows.Add(new ReturnMethodViewModel(i, method.Name, method.Icon, i == selectedMethod, IsMethodAvailable(i),
                method.IsOriginal, method.IsOriginal ? paidWith : string.Empty));
        }
        if (HasStoreCredit())
        {
            var index = refundOptions.Methods.Count;
            rows.Add(new ReturnMethodViewModel(index, refundOptions.StoreCreditName, Symbol.Gift, index == selectedMethod,
                true, false, string.Empty));
        }
        Methods = rows;
    }

    /// <summary>The sentence a refusal reads as: the guard's first, then the return's own verdict.</summary>
    private string RefusalText(GuardVerdict guard, ReturnVerdict verdict, Quantity remainingOnLine, Money drawerHolds,
        string lineName, Money todaysPrice)
    {
        if (guard != GuardVerdict.Executed)
        {
            return localiser.Text(guard == GuardVerdict.ApprovalRequired
                ? SalesReturnStringKeys.RefundNeedsApproval
                : SalesReturnStringKeys.NotPermitted);
        }
        var args = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["remaining"] = remainingOnLine.IsSpecified ? formatter.Quantity(remainingOnLine) : string.Empty,
            ["amount"] = formatter.Amount(drawerHolds),
            ["name"] = lineName,
            ["price"] = todaysPrice.Currency.Equals(default(Currency)) ? string.Empty : formatter.Amount(todaysPrice),
        };
        var key = verdict switch
        {
            ReturnVerdict.UnknownSale => SalesReturnStringKeys.UnknownSale,
            ReturnVerdict.NothingSelected => SalesReturnStringKeys.NothingSelected,
            ReturnVerdict.ExceedsRemaining => SalesReturnStringKeys.ExceedsRemaining,
            ReturnVerdict.ReasonRequired => SalesReturnStringKeys.ReasonRequired,
            ReturnVerdict.SaleVoided => SalesReturnStringKeys.SaleVoided,
            ReturnVerdict.DrawerCannotCover => SalesReturnStringKeys.DrawerCannotCover,
            ReturnVerdict.NoOpenSession => SalesReturnStringKeys.NoOpenSession,
            ReturnVerdict.RefundNotPermitted => SalesReturnStringKeys.RefundNotPermitted,
            ReturnVerdict.RefundNeedsApproval => SalesReturnStringKeys.RefundNeedsApproval,
            ReturnVerdict.UnknownProduct => SalesReturnStringKeys.UnknownProduct,
            ReturnVerdict.ReasonNotConfigured => SalesReturnStringKeys.ReasonNotConfigured,
            ReturnVerdict.CostUnknown => SalesReturnStringKeys.CostUnknown,
            ReturnVerdict.PriceNotStated => SalesReturnStringKeys.PriceNotStated,
            ReturnVerdict.SerialNeedsBuyback => SalesReturnStringKeys.SerialNeedsBuyback,
            ReturnVerdict.SerialMismatch => ReturnFlowStringKeys.SerialMismatch,
            ReturnVerdict.StoreCreditNeedsCustomer => ReturnFlowStringKeys.StoreCreditNeedsCustomer,
            ReturnVerdict.StoreCreditUnavailable => ReturnFlowStringKeys.StoreCreditUnavailable,
            ReturnVerdict.NeedsWindowApproval => ReturnFlowStringKeys.WindowNeedsApproval,
            ReturnVerdict.ApproverNotEntitled => ReturnFlowStringKeys.WindowApproverNotEntitled,
            ReturnVerdict.ApproverIsRequester => ReturnFlowStringKeys.WindowApproverIsRequester,
            ReturnVerdict.NoReceiptNeedsApproval => NoReceiptStringKeys.RefusedNotApproved,
            ReturnVerdict.NoReceiptNotOffered => NoReceiptStringKeys.RefusedNotOffered,
            ReturnVerdict.PriceAboveToday => NoReceiptStringKeys.RefusedPriceAbove,
            ReturnVerdict.CustomerRequired => NoReceiptStringKeys.RefusedCustomer,
            ReturnVerdict.CustomerNeedsPhone => NoReceiptStringKeys.RefusedPhone,
            ReturnVerdict.UnknownLot => NoReceiptStringKeys.RefusedLot,
            ReturnVerdict.NoPriceToday => NoReceiptStringKeys.RefusedNoPrice,
            _ => SalesReturnStringKeys.NotPermitted,
        };
        return localiser.Text(key, args);
    }

    private static Dictionary<string, string> Args(string name, string value) =>
        new(StringComparer.Ordinal) { [name] = value };
}
