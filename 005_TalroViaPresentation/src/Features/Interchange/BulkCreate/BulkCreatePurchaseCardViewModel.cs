using System.Collections.ObjectModel;
using TalroVia.Application.Input;
using TalroVia.Application.Interchange.BulkCreate;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Suppliers;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Interchange.BulkCreate;

/// <summary>
/// The "bought" card and the settle actions that act on it: the supplier, the payment method and
/// account it is paid from, and what is paid now. The card builds the
/// <see cref="BulkCreatePurchaseTerms"/> the service settles with.
/// </summary>
[EditionFeature(Feature.Core)]
public sealed partial class BulkCreatePurchaseCardViewModel : LocalisedViewModel, IDisposable
{
    private readonly ILocaliser localiser;

    private readonly IValueFormatter formatter;

    private readonly BulkCreatePageServices services;

    private readonly Currency currency;

    private readonly SupplierQuickAdd quickAdd;

    private readonly SupplierEditorViewModel? panel;

    public ObservableCollection<PickerOption> SupplierOptions { get; } = [];

    public ObservableCollection<PayOptionItem> PayOptions { get; } = [];

    private readonly List<QuickSupplier> suppliers = [];

    private readonly List<PayMethod> methods = [];

    private readonly List<PayAccount> accounts = [];

    public string Title { get; private set; } = string.Empty;

    public string FromLabel { get; private set; } = string.Empty;

    public string SupplierPlaceholder { get; private set; } = string.Empty;

    public string SupplierNone { get; private set; } = string.Empty;

    public string SupplierClear { get; private set; } = string.Empty;
    public string BillLabel { get; private set; } = string.Empty;

    public string PaidLabel { get; private set; } = string.Empty;

    public string PaidHint { get; private set; } = string.Empty;

    public string HowLabel { get; private set; } = string.Empty;

    public string NoMethodText { get; private set; } = string.Empty;

    public string RequiredText { get; private set; } = string.Empty;

    public BulkCreatePurchaseCardViewModel(
        ILocaliser localiser,
        IValueFormatter formatter,
        BulkCreatePageServices services,
        Currency currency)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(services);
        this.localiser = localiser;
        this.formatter = formatter;
        this.services = services;
        this.currency = currency;
        total = Money.Zero(currency);
        Affix = MoneyAffix.From(formatter);
        panel = services.SupplierPanel;
        // Without a permission check supplied, adding suppliers is treated as not allowed.
        quickAdd = new SupplierQuickAdd(panel, services.MayCreateSupplier ?? (() => false), localiser);
        if (panel is not null)
        {
            panel.Created += OnSupplierCreated;
            panel.ExistingChosen += OnSupplierChosen;
            panel.Closed += OnPanelClosed;
            panel.Opened += OnPanelOpened;
        }

        // Texts are resolved once here; the base class calls this again when the language changes.
        Resolve();
    }

    public event EventHandler? PanelChanged;

    public event EventHandler? FiguresChanged;

    /// <summary>
    /// The add-supplier sub-page, whose choices overlay the page.
    /// </summary>
    public SupplierEditorViewModel? Panel => panel;

    public bool IsPanelOpen => panel is { IsOpen: true };

    public MoneyAffix Affix { get; }

    private bool isNeeded;

    public bool IsNeeded => isNeeded;

    private bool isRetry;

    /// <summary>Showing a bill reopened to finish, rather than the bill it holds by nature.</summary>
    public bool IsRetry => isRetry;

    /// <summary>False on a retry, where changing the supplier would break the reopen.</summary>
    public bool CanChangeSupplier => !isRetry;

    private Money total;

    public Money Total => total;

    private int rows;

    /// <summary>How many product rows the bill holds.</summary>
    public int Products => rows;

    /// <summary>False until the payment methods are read.</summary>
    public bool HasMethods => PayOptions.Count > 0;

    private PickerOption? selectedSupplier;

    public PickerOption? SelectedSupplier
    {
        get => selectedSupplier;
        set
        {
            if (Equals(selectedSupplier, value))
            {
                return;
            }

            selectedSupplier = value;
            supplierMessage = string.Empty;
            refusal = string.Empty;
            Notify(nameof(SelectedSupplier));
            Notify(nameof(SupplierMessage));
            Notify(nameof(Refusal));
            Notify(nameof(HasRefusal));
            RaiseFigures();
        }
    }

    private PayOptionItem? selectedOption;

    public PayOptionItem? SelectedOption
    {
        get => selectedOption;
        set
        {
            if (value is null || Equals(selectedOption, value))
            {
                return;
            }

            selectedOption = value;
            refusal = string.Empty;
            Notify(nameof(SelectedOption));
            Notify(nameof(Refusal));
            Notify(nameof(HasRefusal));
            RaiseFigures();
        }
    }

    // True once the payer has typed their own figure; until then the paid amount simply follows the
    // total, so a user who never opens this pays the whole bill with no extra step.
    private bool paidTouched;

    // True while the figure is being set programmatically, so doing so does not read as the payer typing.
    private bool settingPaid;

    private string paidText = string.Empty;

    /// <summary>Reads the paid box in the business's number format: blank is nothing paid; a negative or unreadable
    /// amount does not read.</summary>
    private bool TryReadPaid(out Money paid)
    {
        if (paidText.Trim().Length == 0)
        {
            paid = Money.Zero(currency);
            return true;
        }

        return NumericInput.TryParseAmount(paidText, formatter.Profile, currency, out paid) && !paid.IsNegative;
    }

    /// <summary>Whether two paid texts say the same amount — "500" and "500.00", or both blank.</summary>
    private bool SameAmount(string first, string second)
    {
        if (string.Equals(first.Trim(), second.Trim(), StringComparison.Ordinal))
        {
            return true;
        }

        return NumericInput.TryParseAmount(first, formatter.Profile, currency, out var one)
            && NumericInput.TryParseAmount(second, formatter.Profile, currency, out var other)
            && one == other;
    }

    /// <summary>What is paid now, as typed.</summary>
    public string PaidText
    {
        get => paidText;
        set
        {
            var was = paidText;
            paidText = value ?? string.Empty;
            // A formatting-only change, such as the view reformatting the same amount, does not
            // count as the payer typing.
            if (!settingPaid && !SameAmount(was, paidText))
            {
                paidTouched = true;
            }

            paidMessage = string.Empty;
            refusal = string.Empty;
            Notify(nameof(PaidText));
            Notify(nameof(PaidMessage));
            Notify(nameof(Refusal));
            Notify(nameof(HasRefusal));
            RaiseFigures();
        }
    }

    private string billNumber = string.Empty;

    public string BillNumber
    {
        get => billNumber;
        set
        {
            billNumber = value ?? string.Empty;
            Notify(nameof(BillNumber));
        }
    }

    private string supplierMessage = string.Empty;

    public string SupplierMessage => supplierMessage;

    private string paidMessage = string.Empty;

    public string PaidMessage => paidMessage;

    private string refusal = string.Empty;

    public string Refusal => refusal;

    public bool HasRefusal => refusal.Length > 0;

    private IInputRule? paidRule;

    private FormatProfile? paidRuleProfile;

    /// <summary>The paid amount's typing rule, rebuilt when the formatting profile changes.</summary>
    public IInputRule PaidRule
    {
        get
        {
            var profile = formatter.Profile;
            // Compared by reference, so a new profile object rebuilds the rule even when its
            // settings are equal.
            if (paidRule is null || !ReferenceEquals(paidRuleProfile, profile))
            {
                paidRule = InputRules.Money(profile);
                paidRuleProfile = profile;
            }

            return paidRule;
        }
    }

    public string Lead => localiser.Text(isRetry
        ? BulkCreateBoughtStringKeys.RetryLead
        : BulkCreateBoughtStringKeys.CardLead);

    /// <summary>What the bill is now, and so what a settle would record.</summary>
    public string TotalLine => localiser.Plural(
        BulkCreateBoughtStringKeys.CardTotal,
        rows,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["value"] = formatter.Amount(total),
            ["count"] = formatter.Count(rows),
        });

    /// <summary>
    /// Whether the bill needs the card at all: it is needed once there is at least one product row.
    /// </summary>
    public void Need(int productCount, Money amount)
    {
        // A fresh need always leaves retry mode, so the supplier becomes changeable again.
        if (isRetry)
        {
            // The retried figure no longer applies, so the paid figure follows the total again.
            paidTouched = false;
        }

        isRetry = false;
        isNeeded = productCount > 0;
        rows = productCount;
        total = amount;
        refusal = string.Empty;
        // Run after the total is set, so an untouched paid figure follows the new total.
        FollowTotal();
        NotifyAll();
    }

    public void NotNeeded()
    {
        if (isRetry)
        {
            // Leaving a retry here too, so the next bill's paid figure follows its own total.
            paidTouched = false;
        }

        isNeeded = false;
        isRetry = false;
        rows = 0;
        total = Money.Zero(currency);
        refusal = string.Empty;
        NotifyAll();
    }

    /// <summary>
    /// Reopens the card on a bill whose settle did not finish, from the bill's own lines and the
    /// terms it was first settled with.
    /// </summary>
    public void BeginRetry(IReadOnlyList<BulkCreatePurchaseLine> lines, BulkCreatePurchaseTerms first)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(first);
        isRetry = true;
        isNeeded = true;
        rows = lines.Count;
        // The total is recomputed from the bill's own lines, not taken from the page, so it
        // matches what the reopened bill holds.
        total = BulkCreatePurchaseRecorder.TotalOf(lines, currency);
        refusal = string.Empty;
        supplierMessage = string.Empty;
        paidMessage = string.Empty;
        // On a retry the bill's original supplier is matched by key; when it is no longer in the
        // list the current pick stays rather than clearing.
        selectedSupplier = SupplierOptions.FirstOrDefault(option => option.Key is Guid g && g == first.SupplierUid)
            ?? selectedSupplier;
        // The option is matched on method name and account key together, so the same method paid
        // from two accounts reopens on the one first used.
        selectedOption = PayOptions.FirstOrDefault(option =>
            option.Method.Name == first.PaymentMethodName
            && Nullable.Equals(option.Account?.Uid, first.AccountUid))
            ?? selectedOption;
        billNumber = first.SupplierBillNumber;
        // Marked as typed so a later total change cannot overwrite the figure first settled with.
        paidTouched = true;
        settingPaid = true;
        try
        {
            // A zero figure shows as an empty box rather than a formatted zero.
            paidText = first.AmountPaid.ScaledUnits > 0 ? formatter.Editable(first.AmountPaid) : string.Empty;
        }
        finally
        {
            settingPaid = false;
        }

        NotifyAll();
    }

    /// <summary>Settled again; the open is no longer a retry.</summary>
    public void EndRetry()
    {
        isRetry = false;
        isNeeded = false;
        rows = 0;
        total = Money.Zero(currency);
        // Without this a retried figure would stay fixed against the next bill's total.
        paidTouched = false;
        NotifyAll();
    }

    /// <summary>
    /// A set of lines settled: the next bill starts with the bill's own number empty, so the
    /// next settle is never handed the previous one. The paid amount is the user's to keep or
    /// clear: they may be recording a second payment against the same supplier.
    /// </summary>
    public void Settle()
    {
        // Cleared so the next bill's paid figure follows its own total again, while the text
        // itself is left as typed.
        paidTouched = false;
        billNumber = string.Empty;
        refusal = string.Empty;
        Notify(nameof(BillNumber));
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
    }

    /// <summary>
    /// States why an add did not happen, as the card's notice. The reason is a sentence the
    /// service itself wrote, reused rather than reworded.
    /// </summary>
    public void Refuse(string reason)
    {
        // The reason is placed unchanged into the localised frame.
        refusal = localiser.Text(BulkCreateBoughtStringKeys.RefusedBeforeText, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["reason"] = reason,
        });
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
    }

    /// <summary>
    /// Begins adding a supplier by their typed name, for when the dropdown has no match. Gated on
    /// the card being needed and not on a retry.
    /// </summary>
    public bool RequestAddSupplier(string? typed)
        => isNeeded && !isRetry && quickAdd.Begin(typed);

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var read = services.ReadPurchaseLists;
        if (read is null)
        {
            return;
        }

        // Taken before either await, so only the newest read may apply its lists; an older one
        // that lands late returns without touching the card.
        var mine = ++loadGeneration;
        var standing = quickAdd.RefreshAsync(cancellationToken);
        var found = await Task.Run(read, cancellationToken)
            .ConfigureAwait(true);

        // Its own choices too: the add-supplier pickers read from there when the overlay opens.
        await standing.ConfigureAwait(true);
        // Also dropped after disposal, since the panel handlers are already detached and the lists
        // no longer shown.
        if (mine != loadGeneration || disposed)
        {
            return;
        }

        Apply(found);
        Notify(nameof(SupplierActionText));
    }

    /// <summary>
    /// Validates the card and builds the settle for the service, and the figures the saved-bill
    /// notice reports. False, with the messages set, when something is wrong.
    /// </summary>
    public bool TryBuild(Guid runKey, out BulkCreatePurchaseTerms? terms, out BulkCreatePaymentFigures? figures)
    {
        terms = null;
        figures = null;
        supplierMessage = string.Empty;
        paidMessage = string.Empty;
        refusal = string.Empty;
        var valid = true;

        if (selectedSupplier?.Key is not Guid)
        {
            supplierMessage = localiser.Text(QuickPurchaseStringKeys.VSupplierRequired);
            valid = false;
        }

        if (!TryReadPaid(out var paid))
        {
            paidMessage = localiser.Text(QuickPurchaseStringKeys.VPaidInvalid);
            valid = false;
        }
        else if (paid > total)
        {
            paidMessage = localiser.Text(QuickPurchaseStringKeys.VPaidExceeds);
            valid = false;
        }

        // With nothing paid no method is needed, and any selected one is ignored so the terms
        // record no method or account.
        var option = paid.ScaledUnits > 0 ? selectedOption : null;
        if (paid.ScaledUnits > 0 && option is null)
        {
            refusal = localiser.Text(QuickPurchaseStringKeys.NoMethod);
            valid = false;
        }

        Notify(nameof(SupplierMessage));
        Notify(nameof(PaidMessage));
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
        // The supplier test is repeated here only to bind its key; valid already implies it.
        if (!valid || selectedSupplier?.Key is not Guid chosenSupplier)
        {
            return false;
        }

        var account = option?.Account;
        // Counts as cash only when the method is cash and the account, if any, is a cash account
        // too; a cash method paid into a bank account does not.
        var cash = option?.Method is { IsCash: true } && (account is null || account.IsCash);
        terms = new BulkCreatePurchaseTerms(chosenSupplier, runKey, paid, account?.Uid, option?.Method.Name ?? string.Empty, cash)
        {
            SupplierBillNumber = billNumber.Trim(),
        };
        figures = new BulkCreatePaymentFigures(
            paid,
            total,
            chosenSupplier,
            selectedSupplier.Title,
            option?.Name ?? string.Empty,
            account?.Uid);

        return true;
    }

    /// <summary>The account the payment is taken from, for the confirmation to name.</summary>
    public string SelectedAccountName => selectedOption?.Account?.Name ?? string.Empty;

    public string SupplierActionText => quickAdd.ActionText;

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        if (panel is not null)
        {
            panel.Created -= OnSupplierCreated;
            panel.ExistingChosen -= OnSupplierChosen;
            panel.Closed -= OnPanelClosed;
            panel.Opened -= OnPanelOpened;
        }
    }

    protected override void Resolve()
    {
        Title = localiser.Text(BulkCreateBoughtStringKeys.CardTitle);
        FromLabel = localiser.Text(QuickPurchaseStringKeys.FieldFrom);
        SupplierPlaceholder = localiser.Text(QuickPurchaseStringKeys.SupplierPlaceholder);
        SupplierNone = localiser.Text(QuickPurchaseStringKeys.SupplierNoResults);
        SupplierClear = localiser.Text(QuickPurchaseStringKeys.PickerClear);
        BillLabel = localiser.Text(QuickPurchaseStringKeys.FieldBill);
        PaidLabel = localiser.Text(QuickPurchaseStringKeys.FieldPaid);
        PaidHint = localiser.Text(QuickPurchaseStringKeys.PaidHint);
        HowLabel = localiser.Text(QuickPurchaseStringKeys.FieldHow);
        NoMethodText = localiser.Text(QuickPurchaseStringKeys.NoMethod);
        RequiredText = localiser.Text(CommonStringKeys.Required);

        // Rebuilt, not walked in place, so the options' labels follow the language.
        if (methods.Count > 0 || PayOptions.Count > 0)
        {
            var was = selectedOption is null
                ? (ValueTuple<string, Guid?>?)null
                : (selectedOption.Method.Name, selectedOption.Account?.Uid);
            // Rebuilding resets the pick to the first option, so the earlier method and account
            // are looked up again afterwards.
            BuildPayOptions();
            if (was is { } kept)
            {
                selectedOption = PayOptions.FirstOrDefault(option =>
                    option.Method.Name == kept.Item1
                    && Nullable.Equals(option.Account?.Uid, kept.Item2))
                    ?? selectedOption;
            }
        }
    }

    // One generation per read, so a slower read that lands after a newer one is dropped.
    private int loadGeneration;

    private bool disposed;

    private void Apply(BulkCreatePurchaseLists found)
    {
        // Compared element by element, so a read returning the same lists leaves selections and
        // notifications untouched.
        var suppliersChanged = !suppliers.SequenceEqual(found.Suppliers);
        var methodsChanged = !methods.SequenceEqual(found.Methods)
                             || !accounts.SequenceEqual(found.Accounts);
        if (!suppliersChanged && !methodsChanged)
        {
            return;
        }

        if (suppliersChanged)
        {
            // Rebuilt, keeping the supplier that was picked when it is still in the list.
            var wasKey = selectedSupplier?.Key as Guid?;
            suppliers.Clear();
            suppliers.AddRange(found.Suppliers);
            BuildSupplierOptions();
            // A supplier gone from the new list leaves no pick rather than a stale one.
            selectedSupplier = wasKey is { } key
                ? SupplierOptions.FirstOrDefault(option => option.Key is Guid g && g == key)
                : null;
            Notify(nameof(SelectedSupplier));
        }

        if (methodsChanged)
        {
            var was = selectedOption is null
                ? (ValueTuple<string, Guid?>?)null
                : (selectedOption.Method.Name, selectedOption.Account?.Uid);
            methods.Clear();
            methods.AddRange(found.Methods);
            accounts.Clear();
            accounts.AddRange(found.Accounts);
            // Falls back to the first option when the earlier method and account are no longer
            // offered.
            BuildPayOptions();
            if (was is { } kept)
            {
                selectedOption = PayOptions.FirstOrDefault(option =>
                    option.Method.Name == kept.Item1
                    && Nullable.Equals(option.Account?.Uid, kept.Item2))
                    ?? selectedOption;
            }

            Notify(nameof(SelectedOption));
            Notify(nameof(HasMethods));
        }

        RaiseFigures();
    }

    private void BuildSupplierOptions()
    {
        SupplierOptions.Clear();
        foreach (var supplier in suppliers)
        {
            SupplierOptions.Add(new PickerOption(supplier.Uid, supplier.Name, supplier.Phone));
        }
    }

    private void BuildPayOptions()
    {
        PayOptions.Clear();
        foreach (var method in methods)
        {
            // An account belongs to a method when their codes match.
            var mine = accounts.Where(account => account.Code == method.AccountCode).ToArray();

            // The accounts of the method's own code are offered; with none, every account is.
            var offered = mine.Length > 0 ? mine : accounts.ToArray();
            if (offered.Length == 0)
            {
                // No books yet: just the method. Recording works with no account at all, so it must
                // not be missing from this list while it works everywhere else.
                PayOptions.Add(new PayOptionItem(method, null, method.Name));
                continue;
            }

            foreach (var account in offered)
            {
                PayOptions.Add(new PayOptionItem(
                    method,
                    account,
                    localiser.Text(
                        QuickPurchaseStringKeys.PayOption,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["method"] = method.Name,
                            ["account"] = account.Name,
                        })));
            }
        }

        // Always picks the first option, or none when there are no methods; callers restore an
        // earlier pick afterwards.
        selectedOption = PayOptions.Count > 0 ? PayOptions[0] : null;
    }

    /// <summary>Fills the paid amount with the current total, unless the payer typed their own.</summary>
    private void FollowTotal()
    {
        if (paidTouched)
        {
            return;
        }

        // A zero total leaves the box empty rather than showing zero.
        var due = total.ScaledUnits > 0 ? formatter.Editable(total) : string.Empty;
        // Left alone when it already shows the due amount, even formatted differently, so no
        // needless change notice fires.
        if (due == paidText || (due.Length > 0 && SameAmount(due, paidText)))
        {
            return;
        }

        // Guarded so this write is not taken as the payer typing.
        settingPaid = true;
        try
        {
            paidText = due;
            Notify(nameof(PaidText));
        }
        finally
        {
            settingPaid = false;
        }
    }

    /// <summary>
    /// Selects the supplier the add dialog made, so the new supplier is seen picked.
    /// </summary>
    private void OnSupplierCreated(object? sender, SupplierCreated created) => SelectAfterAddAsync(created.SupplierUid);

    /// <summary>An existing supplier chosen from the add dialog picks itself, the same as one made there.</summary>
    private void OnSupplierChosen(object? sender, Guid uid) => SelectAfterAddAsync(uid);

    private async Task SelectAfterAddAsync(Guid supplierUid)
    {
        try
        {
            // A supplier just made may not be in the list yet, so the lists are reread before
            // picking.
            if (!suppliers.Any(supplier => supplier.Uid == supplierUid))
            {
                await RefreshAsync().ConfigureAwait(true);
            }

            SelectedSupplier = SupplierOptions.FirstOrDefault(option =>
                option.Key is Guid uid && uid == supplierUid);
        }
        catch (OperationCanceledException)
        {
            // Closed before the reload landed; nothing to update.
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // A failed reread is reported as a warning instead of escaping from an event handler.
            services.Notifier.Warning(localiser.Text(BulkCreateStringKeys.ReadFailed));
        }
    }

    private void OnPanelOpened(object? sender, EventArgs e) => PanelChanged?.Invoke(this, EventArgs.Empty);

    private void OnPanelClosed(object? sender, EventArgs e) => PanelChanged?.Invoke(this, EventArgs.Empty);

    private void RaiseFigures() => FiguresChanged?.Invoke(this, EventArgs.Empty);

    private void NotifyAll()
    {
        // An empty name tells bindings every property may have changed.
        Notify(string.Empty);
        RaiseFigures();
    }
}
