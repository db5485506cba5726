/*
 * Backs the popup that edits one customer's credit terms: the limit mode (inherited, a fixed
 * amount or none), the amount, and what happens when the limit is breached. Each edit to the mode
 * or the amount clears any refusal and refreshes the screen, and Resolve rebuilds every label, the
 * room left and the sentence that reads the choice back from the fields. SaveAsync is the only
 * step that calls the credit service, and it sends the period and blocked flag unchanged. The busy
 * flag shuts out saving and cancelling while a save is in flight, and Close is the single exit,
 * raising Closed.
 */
using System.Collections.ObjectModel;
using TalroVia.Application.Customers;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The credit-limit popup. Mode line, amount field, standing-in-force line
/// and the sentence that reads it back; no API call while the shopkeeper is
/// still deciding.
/// </summary>
/// <remarks>
/// It edits the customer's CREDIT TERMS (the limit is a term). Walk-in is
/// refused by name.
/// </remarks>
[EditionFeature(Feature.CreditLedger)]
public sealed partial class CreditLimitViewModel : LocalisedViewModel
{
    private readonly CreditAdministration credit;
    private readonly ICustomerGroupStore groups;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly IWriteOwnershipQuery? writeOwnership;
    private readonly Currency currency;
    /// <summary>
    /// The customer being edited. Every screen text keys off it, and Close sets it back to null.
    /// </summary>
    private Customer? opened;
    private Money owesNow;
    /// <summary>
    /// What the customer would get in Inherit mode. A missing Limit counts as zero in Resolve.
    /// </summary>
    private EffectiveCreditLimit inheritedLimit;
    /// <summary>
    /// Null until a policy is picked. SaveAsync then falls back to the business default.
    /// </summary>
    private CreditBreachChoice? selectedPolicy;
    private bool busy;
    /// <summary>
    /// The language Modes and Policies were last built in, so ReconcileChoices rebuilds them only
    /// when it changes.
    /// </summary>
    private LanguageTag choicesLanguage;
    /// <summary>
    /// True when the refusal concerns the amount field. It decides whether the text shows under the
    /// field or above the buttons.
    /// </summary>
    private bool limitRefusal;
    private CreditLimitMode mode = CreditLimitMode.Fixed;
    private string inheritedGroupName = string.Empty;
    private string limitText = string.Empty;
    private string refusal = string.Empty;
    /// <summary>
    /// The Signature taken when the screen was filled. IsDirty compares against it.
    /// </summary>
    private string openedSignature = string.Empty;

    public string Title { get; private set; } = string.Empty;
    public string Subtitle { get; private set; } = string.Empty;
    public string OwesNowLabel { get; private set; } = string.Empty;
    public string OwesNowText { get; private set; } = string.Empty;
    public string RoomLeftLabel { get; private set; } = string.Empty;
    public string RoomLeftText { get; private set; } = string.Empty;
    public string ModeLabel { get; private set; } = string.Empty;
    public string ModeHint { get; private set; } = string.Empty;
    public ObservableCollection<CreditLimitModeChoice> Modes { get; } = [];
    public string LimitLabel { get; private set; } = string.Empty;
    public string PolicyLabel { get; private set; } = string.Empty;
    public ObservableCollection<CreditBreachChoice> Policies { get; } = [];
    public string Sentence { get; private set; } = string.Empty;
    public string CloseLabel { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string SaveLabel { get; private set; } = string.Empty;
    public string EscapeKey { get; private set; } = string.Empty;

    public CreditLimitViewModel(
        ILocaliser localiser, IValueFormatter formatter, CreditAdministration credit,
        ICustomerGroupStore groups, IActorSource actors, IPermissionSet permissions,
        Currency currency, IWriteOwnershipQuery? writeOwnership = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(credit);
        ArgumentNullException.ThrowIfNull(groups);
        ArgumentNullException.ThrowIfNull(actors);
        ArgumentNullException.ThrowIfNull(permissions);
        Localiser = localiser;
        Formatter = formatter;
        // Sets up the page keyboard scope around the page-save command, which SaveKey reads its
        // mark from.
        PageKeys = new PageKeys(localiser, null, SalesCommand.PageSave);
        this.credit = credit;
        this.groups = groups;
        this.actors = actors;
        this.permissions = permissions;
        this.writeOwnership = writeOwnership;
        this.currency = currency;
        // Starts at zero in the given currency, so room arithmetic in Resolve never mixes
        // currencies.
        owesNow = Money.Zero(currency);
        Affix = MoneyAffix.From(formatter);
        // The question is built with Close, which is what agreeing to leave runs.
        LeaveQuestion = new DraftLeaveQuestion(localiser, Close);
        // Fills every label once so the view binds to real text before anything is opened.
        Resolve();
    }

    public DraftLeaveQuestion LeaveQuestion { get; }

    /// <summary>
    /// Whether the screen is open and its content no longer matches what the
    /// sheet showed.
    /// </summary>
    public bool IsDirty => IsOpen && !string.Equals(Signature(), openedSignature, StringComparison.Ordinal);

    /// <summary>Ask whether to turn the draft away; <paramref name="proceed"/> runs only when it is agreed.</summary>
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    /// <summary>
    /// Cancel means the cancel button's own promise, even from behind the
    /// question: the question quits only itself. A clean screen has nothing
    /// to turn away and leaves at once.
    /// </summary>
    public bool RequestCancel()
    {
        if (LeaveQuestion.IsOpen)
        {
            LeaveQuestion.Dismiss();
            return true;
        }
        if (!IsOpen || busy) return false;
        if (IsDirty)
        {
            // The callback is empty because the question already holds Close. Answering no simply
            // dismisses it.
            LeaveQuestion.Ask(() => { }); // Closed frees it via Dismiss
            return true;
        }
        Close();
        return true;
    }

    /// <summary>
    /// The unit-separator character keeps the mode, figure and policy from running into one
    /// another. The figure is normalised first, so only a real change in value alters the
    /// signature.
    /// </summary>
    private string Signature() => string.Join('\x1f', mode, LimitFigure(limitText), selectedPolicy?.Policy);

    /// <summary>
    /// The amount field as its whole figure, so "4000" and "4,000" confirm a
    /// person that changed nothing while a real change still counts. An
    /// unreadable figure keeps its own spelling.
    /// </summary>
    private string LimitFigure(string text)
    {
        var spelled = (text ?? string.Empty).Trim();
        if (spelled.Length == 0) return string.Empty;
        // Dividing by one with 28 decimal places strips trailing zeros from the decimal's scale.
        // For example, "4,000.00" parses to 4000.00 and comes out as "4000", the same as "4000".
        return NumericInput.TryParse(spelled, Formatter.Profile, out var figure)
            ? (figure / 1.0000000000000000000000000000m).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : spelled;
    }

    /// <summary>Emits the customer's uid so the parent refreshes both areas together.</summary>
    public event EventHandler<Guid>? Saved;
    public event EventHandler? Closed;

    public ILocaliser Localiser { get; }
    public IValueFormatter Formatter { get; }
    public MoneyAffix Affix { get; }
    public bool IsOpen { get; private set; }
    public Guid CustomerUid => opened?.Uid ?? Guid.Empty;
    public bool CanEditCredit => permissions.Has(Permissions.CustomerEditCredit);
    public bool CanSeeBalance => permissions.Has(Permissions.CustomerViewBalance);
    public bool IsOverLimit { get; private set; }
    public InlineNoticeTone SentenceTone =>
        IsOverLimit ? InlineNoticeTone.Warning : InlineNoticeTone.Positive;
    public CreditLimitModeChoice? SelectedMode
    {
        get => Modes.FirstOrDefault(choice => choice.Mode == mode);
        set
        {
            // A null or the mode already in force is ignored, so rebuilding Modes cannot reset the
            // mode.
            if (value is null || value.Mode == mode) return;
            mode = value.Mode;
            // Any earlier refusal referred to the old input, so it is cleared with each change.
            refusal = string.Empty;
            limitRefusal = false;
            Refresh();
        }
    }
    public bool HasLimit => mode == CreditLimitMode.Fixed;
    public string LimitText
    {
        get => limitText;
        set
        {
            if (string.Equals(limitText, value, StringComparison.Ordinal)) return;
            limitText = value ?? string.Empty;
            refusal = string.Empty;
            limitRefusal = false;
            Refresh();
        }
    }
    public CreditBreachChoice? SelectedPolicy
    {
        get => selectedPolicy;
        set
        {
            // A null is ignored, so this setter can replace the policy but never clear it.
            if (Equals(selectedPolicy, value) || value is null) return;
            selectedPolicy = value;
            Notify(nameof(SelectedPolicy));
        }
    }
    public bool HasSentence => Sentence.Length > 0;
    public string Refusal => refusal;
    public bool HasRefusal => refusal.Length > 0;
    /// <summary>The refusal only when the limit amount itself was unreadable.</summary>
    public string LimitMessage => limitRefusal ? refusal : string.Empty;

    /// <summary>The refusal when it is about something else — shown above the buttons.</summary>
    public bool HasPanelRefusal => refusal.Length > 0 && !limitRefusal;
    public string RequiredText => Localiser.Text(CommonStringKeys.Required);

    /// <summary>The page's single keyboard source: the scope the screen listens to and every mark's wording.</summary>
    public PageKeys PageKeys { get; }

    /// <summary>The save button's mark, from its command.</summary>
    public string SaveKey => PageKeys.Label(SalesCommand.PageSave);
    public bool CanSave
    {
        get
        {
            if (busy || opened is null) return false;
            // Inherit and Unlimited carry no figure, so only Fixed needs a readable amount.
            return mode != CreditLimitMode.Fixed || TryReadLimit(limitText, out _);
        }
    }

    public async Task<CreditTermsVerdict> SaveAsync(CancellationToken cancellationToken = default)
    {
        // Returns UnknownCustomer when a save is already running or nothing is open, without
        // touching the screen.
        if (busy || opened is not { } customer) return CreditTermsVerdict.UnknownCustomer;

        var clears = mode != CreditLimitMode.Fixed;
        Money? limit = null;
        if (!clears)
        {
            if (!TryReadLimit(limitText, out var read))
            {
                refusal = Localiser.Text(CreditPageStringKeys.AmountUnreadable);
                limitRefusal = true;
                Refresh();
                // An unreadable amount is reported with the LimitNegative verdict, the same one
                // the service uses for a bad amount.
                return CreditTermsVerdict.LimitNegative;
            }
            limit = read;
        }

        var policy = selectedPolicy?.Policy ?? credit.BusinessDefaultPolicy;
        // The policy is sent only when the customer already had one of their own, or the pick
        // differs from the business default. With default WarnOnly, no policy of their own and
        // WarnOnly picked, null goes out and the customer keeps following the default. Picking
        // Block sends Block.
        var wasExplicit = customer.Credit.Policy is not null || policy != credit.BusinessDefaultPolicy;
        var breach = wasExplicit ? policy : (CreditBreachPolicy?)null;

        // Set before the first await and published through CanSave, so a second press cannot start
        // a parallel save.
        busy = true;
        Notify(nameof(CanSave));
        try
        {
            var user = actors.BeginActionAs();
            var outcome = await credit.SetTerms.InvokeAsync(
                user,
                new CreditTermsEdit(
                    customer.Uid, limit, customer.Credit.PeriodDays, breach,
                    customer.IsCreditBlocked, InheritLimit: mode == CreditLimitMode.Inherit),
                cancellationToken);
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                // When the guard does not execute the action, the refusal wording depends on the
                // coordinator standing, which is taken as Solo without an ownership query.
                refusal = CreditRefusals.For(outcome.Verdict, Localiser, writeOwnership?.Read() ?? CoordinatorStanding.Solo);
                return CreditTermsVerdict.UnknownCustomer;
            }
            switch (outcome.Result.Verdict)
            {
                case CreditTermsVerdict.Applied:
                    // Close clears the opened customer, so Saved uses the uid captured as the
                    // local customer.
                    Close();
                    Saved?.Invoke(this, customer.Uid);
                    break;
                case CreditTermsVerdict.NoChange:
                    // Nothing changed, so the screen closes without raising Saved and the parent
                    // does not refresh.
                    Close();
                    break;
                default:
                    refusal = Localiser.Text(outcome.Result.Verdict switch
                    {
                        CreditTermsVerdict.WalkInTakesNoCredit    => CreditPageStringKeys.LimitWalkIn,
                        CreditTermsVerdict.LimitNegative
                                                     => CreditPageStringKeys.AmountUnreadable,
                        CreditTermsVerdict.UnknownCustomer
                                                     => CreditPageStringKeys.UnknownCustomer,
                        _                            => CreditPageStringKeys.NotPermitted,
                    });
                    // Only LimitNegative belongs under the amount field. Every other refusal goes
                    // to the panel.
                    limitRefusal = outcome.Result.Verdict == CreditTermsVerdict.LimitNegative;
                    break;
            }
            return outcome.Result.Verdict;
        }
        finally
        {
            // Runs on every exit, including exceptions and cancellation, so the screen can never
            // stay stuck in the busy state.
            busy = false;
            Refresh();
        }
    }

    public void Cancel()
    {
        // Unlike RequestCancel, this leaves at once without asking about unsaved changes.
        if (!IsOpen || busy) return;
        Close();
    }

    protected override void Resolve()
    {
        Title = Localiser.Text(CreditPageStringKeys.LimitTitle);
        OwesNowLabel = Localiser.Text(CreditPageStringKeys.LimitOwesNow);
        RoomLeftLabel = Localiser.Text(CreditPageStringKeys.LimitRoomLeft);
        ModeLabel = Localiser.Text(CreditPageStringKeys.LimitMode);
        ModeHint = Localiser.Text(CreditPageStringKeys.LimitModeHint);
        LimitLabel = Localiser.Text(CreditPageStringKeys.LimitAmount);
        PolicyLabel = Localiser.Text(CreditPageStringKeys.LimitPolicy);
        CloseLabel = Localiser.Text(CreditPageStringKeys.Close);
        CancelLabel = Localiser.Text(CreditPageStringKeys.Cancel);
        SaveLabel = Localiser.Text(CreditPageStringKeys.Save);
        EscapeKey = Localiser.Text(CreditPageStringKeys.KeyEscape);
        ReconcileChoices();

        var name = opened is { } customerAtOpen ? CustomerNames.Of(customerAtOpen) : string.Empty;
        // The group appears only when the customer has a group uid that the store still finds.
        // Otherwise the subtitle is the name alone.
        Subtitle = opened?.GroupUid is { } uid && groups.Find(uid) is { } group
            ? Localiser.Text(CreditPageStringKeys.LimitSubtitle,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["name"] = name, ["group"] = group.Name })
            : name;
        OwesNowText = Formatter.Amount(owesNow);

        Money limit;
        bool readable;
        if (mode == CreditLimitMode.Inherit)
        {
            limit = inheritedLimit.Limit ?? Money.Zero(currency);
            // An inherited limit counts as readable only while a customer is open.
            readable = opened is not null;
        }
        else
        {
            // Unlimited also reads the field here, but the unlimited checks below override the
            // result.
            readable = TryReadLimit(limitText, out limit);
        }
        var unlimited = mode == CreditLimitMode.Unlimited;
        // Room is the limit minus what is owed. With a limit of 500 and 650 owed, room is -150,
        // IsOverLimit is true, and the room text reads "over by 150".
        var room = readable ? limit - owesNow : Money.Zero(currency);
        IsOverLimit = !unlimited && readable && room.IsNegative;
        RoomLeftText = unlimited
            ? Localiser.Text(CreditPageStringKeys.LimitNone)
            : !readable ? string.Empty
            : IsOverLimit
                ? Localiser.Text(CreditPageStringKeys.LimitOverBy,
                    new Dictionary<string, string>(StringComparer.Ordinal) { ["amount"] = Formatter.Amount(-room) })
                : Formatter.Amount(room);
        // No sentence is shown until a customer is open.
        Sentence = opened is null ? string.Empty : SentenceFor(name, readable, limit, room);
    }

    private string InheritSource()
    {
        // The group wording is used only when the limit really comes from a group and its name is
        // known. Every other case is attributed to the shop.
        if (inheritedLimit.Source == CreditLimitSource.Group && inheritedGroupName.Length > 0)
            return Localiser.Text(CreditPageStringKeys.SourceGroup,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["group"] = inheritedGroupName });
        return Localiser.Text(CreditPageStringKeys.SourceShop);
    }

    private string SentenceFor(string name, bool readable, Money limit, Money room)
    {
        var tokens = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["name"] = name,
            ["limit"] = readable ? Formatter.Amount(limit) : string.Empty,
            ["now"] = Formatter.Amount(owesNow),
            ["room"] = Formatter.Amount(room.IsNegative ? -room : room),
        };
        if (mode == CreditLimitMode.Inherit)
        {
            tokens["source"] = InheritSource();
            // A zero limit is checked before the balance permission, so a zero-limit customer gets
            // the zero sentence even for users who cannot see balances. A missing inherited limit
            // arrives here as zero too.
            if (limit.IsZero) return Localiser.Text(CreditPageStringKeys.LimitSentenceInheritZero, tokens);
            if (!CanSeeBalance) return Localiser.Text(CreditPageStringKeys.LimitSentenceInheritHidden, tokens);
            return Localiser.Text(room.IsNegative
                ? CreditPageStringKeys.LimitSentenceInheritOver
                : CreditPageStringKeys.LimitSentenceInherit, tokens);
        }
        if (mode == CreditLimitMode.Unlimited)
            return Localiser.Text(CanSeeBalance
                ? CreditPageStringKeys.LimitSentenceUnlimited
                : CreditPageStringKeys.LimitSentenceUnlimitedHidden, tokens);
        // For Fixed mode, an unreadable amount leaves no sentence rather than a half-filled one.
        if (!readable) return string.Empty;
        if (limit.IsZero) return Localiser.Text(CreditPageStringKeys.LimitSentenceZero, tokens);
        if (!CanSeeBalance) return Localiser.Text(CreditPageStringKeys.LimitSentenceHidden, tokens);
        return Localiser.Text(room.IsNegative
            ? CreditPageStringKeys.LimitSentenceOver
            : CreditPageStringKeys.LimitSentence, tokens);
    }

    private void ReconcileChoices()
    {
        // The lists are rebuilt only when they are empty or the language has changed. Otherwise
        // their items and the current selection are kept.
        if (Modes.Count > 0 && Localiser.Language == choicesLanguage) return;
        choicesLanguage = Localiser.Language;
        // The chosen policy is remembered by value because the choice objects are replaced below.
        var policy = selectedPolicy?.Policy;
        Modes.Clear();
        Modes.Add(new CreditLimitModeChoice(CreditLimitMode.Inherit,
            Localiser.Text(CreditPageStringKeys.LimitInherit)));
        Modes.Add(new CreditLimitModeChoice(CreditLimitMode.Fixed,
            Localiser.Text(CreditPageStringKeys.LimitSome)));
        Modes.Add(new CreditLimitModeChoice(CreditLimitMode.Unlimited,
            Localiser.Text(CreditPageStringKeys.LimitNone)));
        Policies.Clear();
        Policies.Add(new CreditBreachChoice(CreditBreachPolicy.WarnOnly, Localiser.Text(CreditPageStringKeys.PolicyWarn)));
        Policies.Add(new CreditBreachChoice(CreditBreachPolicy.RequireApproval, Localiser.Text(CreditPageStringKeys.PolicyApproval)));
        Policies.Add(new CreditBreachChoice(CreditBreachPolicy.Block, Localiser.Text(CreditPageStringKeys.PolicyBlock)));
        if (policy is { } inForce)
            selectedPolicy = Policies.First(choice => choice.Policy == inForce);
    }

    private void Close()
    {
        // Dismisses any open leave question first, so it cannot outlive the screen.
        LeaveQuestion.Dismiss();
        IsOpen = false;
        // Mode, amount text and selected policy are left as they were. Only the customer and
        // refusal are cleared.
        opened = null;
        refusal = string.Empty;
        limitRefusal = false;
        Refresh();
        Closed?.Invoke(this, EventArgs.Empty);
    }
}
