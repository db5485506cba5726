using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Core.Input;
using TalroVia.Domain.Security;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>The supervisor-approval prompt.</summary>
/// <remarks>
///   The prompt opens on a review step. On a warning (<see cref="IsWarning"/>) that step
///   is a choice the cashier answers directly. Otherwise continuing leads to the approver
///   step, where an approver is chosen first and only then is a password asked for.
///   The review and the selection share one window; the host turns the answer into a
///   policy decision.
/// </remarks>
public sealed partial class ApprovalPromptViewModel : LocalisedViewModel
{
    private readonly ApprovalRequest request;
    private readonly Action<ApprovalCredential> approve;
    private readonly Action cancel;
    private readonly Action? proceed;
    private readonly Action? sellAtMinimum;
    private readonly ResourceKey reassurance;
    private readonly Dictionary<Guid, SignInCandidate> candidates;
    private bool answered;
    private SignInUserRow? selected;
    private object? rowsLanguage;
    private ResourceKey? refusal;
    private string password = string.Empty;
    private ApprovalWindowStep step = ApprovalWindowStep.Review;
    private string reviewStepText = string.Empty;
    private string approverStepText = string.Empty;

    /// <summary>Raised when focus should move to the prompt's current input.</summary>
    public event EventHandler? FocusRequested;

    /// <summary>The localiser the prompt's texts are read from.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>
    ///   Whether the approver is on screen, rather than the review. Deliberately a
    ///   plain property and not a <c>HasSelection</c> stand-in: forward has to work
    ///   before anyone has been chosen.
    /// </summary>
    public ApprovalWindowStep Step => step;

    /// <summary>Whether this prompt is on the review step.</summary>
    public bool IsReviewStep => Step == ApprovalWindowStep.Review;

    /// <summary>Whether this prompt is on the approver step.</summary>
    public bool IsApproverStep => Step == ApprovalWindowStep.Approver;

    /// <summary>Which of the two steps the prompt is on, as words. Empty on a
    /// warning, which has no second step to say anything about.</summary>
    public string StepLabel => IsWarning ? string.Empty
                            : Step == ApprovalWindowStep.Review ? reviewStepText : approverStepText;

    /// <summary>Whether the prompt is asking a choice rather than announcing a sentence.</summary>
    public bool IsWarning => proceed is not null;

    /// <summary>Whether there is a requester to say the prompt is for. Otherwise the
    /// line is left out rather than printed empty.</summary>
    public bool HasRequestedBy => RequestedByLine.Length > 0;

    /// <inheritdoc cref="HasRequestedBy"/>
    public bool HasWhoCanApprove => WhoCanApproveLine.Length > 0;

    /// <summary>Whether anyone is able to approve at all.</summary>
    public bool HasApprovers => Users.Count > 0;

    /// <summary>Shown on a prompt with nobody who can approve, in place of Continue.
    /// Absent on a warning, which the cashier answers on their own authority, and when the
    /// cashier was instead offered selling at the minimum, because one exit is enough.</summary>
    public bool ShowsNobodyNotice => HasNoApprovers && !OffersMinimum && !IsWarning;

    /// <summary>Every candidate who can approve.</summary>
    public IReadOnlyList<SignInUserRow> Users { get; private set; }

    /// <summary>Who is being answered for. Choosing a name moves focus to the password.</summary>
    public SignInUserRow? SelectedUser
    {
        get => selected;
        set
        {
            if (value is null || value == selected)
            {
                // A choice cannot be cleared, and re-choosing the one already chosen
                // changes nothing.
                return;
            }

            Select(value, true);
        }
    }

    /// <summary>Whether an approver has been chosen.</summary>
    public bool HasSelection => selected is not null;

    /// <summary>The chosen row's name, for the credential.</summary>
    public string SelectedName => selected?.DisplayName ?? string.Empty;

    /// <summary>The chosen row's role, for the credential beside it.</summary>
    public string SelectedRole => selected?.Role ?? string.Empty;

    /// <summary>The chosen row's initials, for the avatar beside it.</summary>
    public string SelectedInitials => selected?.Initials ?? string.Empty;

    /// <summary>Whether the credential is on screen at all: nothing to type it for
    /// until somebody is chosen.</summary>
    public bool ShowsCredential => HasSelection;

    /// <summary>The lines that ask for the choice, shown before anyone is chosen.</summary>
    public bool ShowsChoosePrompt => HasApproverList && HasApprovers && !HasSelection;

    /// <summary>Whether the primary exit is on screen.</summary>
    public bool ShowsContinue => IsReviewStep && (IsWarning || !HasNoApprovers)
                                                && !OffersMinimum;

    /// <summary>Whether the explicit exit of selling at the minimum is offered.</summary>
    public bool ShowsSellAtMinimum => IsReviewStep && OffersMinimum;

    /// <summary>Whether authorising below the minimum is offered beside it.</summary>
    public bool ShowsAuthoriseBelow => IsReviewStep
                                    && OffersMinimum && (IsWarning || HasApprovers);

    /// <summary>Whether the prompt said this request could not be granted.</summary>
    public bool HasRefusal => Refusal.Length > 0;

    private static readonly string[] StepMoved =
    [
        nameof(Step),
        nameof(IsReviewStep), nameof(IsApproverStep), nameof(StepLabel),
        nameof(ShowsContinue), nameof(ShowsSellAtMinimum), nameof(ShowsAuthoriseBelow),
    ];

    private static readonly string[] SelectionMoved =
    [
        nameof(SelectedUser), nameof(HasSelection),
        nameof(SelectedName), nameof(SelectedRole), nameof(SelectedInitials),
        nameof(ShowsCredential), nameof(ShowsChoosePrompt), nameof(Password),
    ];

    private static readonly string[] RefusalMoved =
    [
        nameof(Refusal), nameof(HasRefusal),
    ];

    /// <summary>The prompt's title.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The sentence heading the review.</summary>
    public string ReviewHeading { get; private set; } = string.Empty;

    /// <summary>Introduces the name field's value.</summary>
    public string ApprovingLabel { get; private set; } = string.Empty;

    /// <summary>What the request is for, in plain words.</summary>
    public string Description { get; private set; } = string.Empty;

    /// <summary>Who the request is for. Empty when the prompt has no requester to name.</summary>
    public string RequestedByLine { get; private set; } = string.Empty;

    /// <summary>Who could approve this request.</summary>
    public string WhoCanApproveLine { get; private set; } = string.Empty;

    /// <summary>Why approval was asked.</summary>
    public string Reassurance { get; private set; } = string.Empty;

    /// <summary>Says nobody can approve, instead of Continue which then answers nothing.</summary>
    public string NobodyCanApproveLine { get; private set; } = string.Empty;

    /// <summary>Introduces the approvers' names.</summary>
    public string ListHeading { get; private set; } = string.Empty;

    /// <summary>The deliberate exit of selling at the minimum.</summary>
    public string SellAtMinimumLabel { get; private set; } = string.Empty;

    /// <summary>The choice of authorising below the minimum.</summary>
    public string AuthoriseBelowLabel { get; private set; } = string.Empty;

    /// <summary>How a row is chosen.</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <inheritdoc cref="EnterKey"/>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <inheritdoc cref="EnterKey"/>
    public string UpKey { get; } = "↑";

    /// <inheritdoc cref="EnterKey"/>
    public string DownKey { get; } = "↓";

    /// <summary>The single word heading the choice.</summary>
    public string ChooseWord { get; private set; } = string.Empty;

    /// <summary>Asks for the choice the way it is made here.</summary>
    public string ChoosePrompt { get; private set; } = string.Empty;

    /// <summary>The credential's heading.</summary>
    public string PasswordLabel { get; private set; } = string.Empty;
    /// <summary>The toggle that shows the typed password.</summary>
    public string ShowPasswordLabel { get; private set; } = string.Empty;

    /// <inheritdoc cref="ShowPasswordLabel"/>
    public string HidePasswordLabel { get; private set; } = string.Empty;
    /// <summary>Spells out that Caps Lock is on.</summary>
    public string CapsLockText { get; private set; } = string.Empty;

    /// <summary>The step forward.</summary>
    public string ContinueLabel { get; private set; } = string.Empty;

    /// <summary>Back, to the review.</summary>
    public string BackLabel { get; private set; } = string.Empty;

    /// <summary>The button that gives the answer.</summary>
    public string ApproveLabel { get; private set; } = string.Empty;

    /// <summary>Declined, which needs no reason behind it.</summary>
    public string CancelLabel { get; private set; } = string.Empty;

    /// <summary>Why the last attempt was refused, in words, once there has been one.</summary>
    public string Refusal { get; private set; } = string.Empty;

    /// <summary>The rule the password field's input follows.</summary>
    public IInputRule PasswordRule { get; } = InputRules.Password(CredentialPolicy.Default, false);

    /// <summary>The typed password. It is cleared once it has been sent.</summary>
    public string Password
    {
        get => password;
        set => password = value ?? string.Empty;
    }

    /// <summary>
    ///   Builds the prompt for <paramref name="request"/>. With a single approver, that
    ///   approver is chosen from the start.
    /// </summary>
    public ApprovalPromptViewModel(
        ILocaliser localiser,
        ApprovalRequest request,
        Action<ApprovalCredential> approve,
        Action cancel,
        ResourceKey? reassurance = null,
        Action? proceed = null,
        Action? sellAtMinimum = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(approve);
        ArgumentNullException.ThrowIfNull(cancel);

        Localiser = localiser;
        this.request = request;
        this.approve = approve;
        this.cancel = cancel;
        // A prompt asking for someone else's authority cannot be acknowledged or settled at the
        // minimum by the cashier, so both exits are dropped unless the request carries
        // OwnAuthority; IsWarning and OffersMinimum then stay false.
        this.proceed = request.OwnAuthority ? proceed : null;
        this.sellAtMinimum = request.OwnAuthority ? sellAtMinimum : null;
        this.reassurance = reassurance ?? ApprovalStringKeys.Reassurance;

        // Keyed by Uid so Approve can look up the username behind a chosen row; two approvers with
        // the same Uid make ToDictionary throw, and a null list becomes an empty prompt with no
        // approvers.
        candidates = (request.Approvers ?? Array.Empty<SignInCandidate>()).ToDictionary(candidate => candidate.Uid);

        Users = [];

        Resolve();

        if (Users.Count == 1)
        {
            // Selected without announcing, because no view is bound yet; Select then runs Resolve
            // so the texts reflect the preselected approver.
            Select(Users[0], announce: false);
        }
    }

    /// <summary>A prompt with placeholder content, for warming up the window before a
    /// real one is shown. Its callbacks do nothing.</summary>
    public static ApprovalPromptViewModel ForWarmUp(ILocaliser localiser)
    {
        ArgumentNullException.ThrowIfNull(localiser);

        ApprovalRequest warm = new(
            ApprovableOperation.Refund,
            PermissionKey.For("sales.refund"),
            PermissionKey.For("approve.refund"),
            0L, null, null, string.Empty)
        {
            PromptValues = new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["amount"] = "0",
                ["reason"] = "-",
            },
            RequesterName = "-",
            Approvers =
            [
                new SignInCandidate(Guid.NewGuid(), "warm.up", "Warm Up", ["-"], false, false, false, true, null),
                new SignInCandidate(Guid.NewGuid(), "warm.down", "Warm Down", ["-"], false, false, false, true, null),
            ],
        };

        return new ApprovalPromptViewModel(localiser, warm, _ => { }, () => { });
    }

    /// <summary>The distinct role names <paramref name="people"/> hold, sorted, as one line.</summary>
    private string RolesOf(IEnumerable<SignInCandidate> people)
    {
        List<string> names = [];
        foreach (SignInCandidate candidate in people)
        {
            foreach (string role in candidate.RoleNames)
            {
                // Roles are merged case-insensitively in the current culture, so "Manager" and
                // "manager" from two candidates are listed once, under whichever came first.
                if (!names.Contains(role, StringComparer.CurrentCultureIgnoreCase))
                {
                    names.Add(role);
                }
            }

            // An administrator is listed under the administrator role name as well.
            if (candidate.IsAdministrator)
            {
                string administrator = Localiser.Text(SignInStringKeys.RoleAdministrator);
                if (!names.Contains(administrator, StringComparer.CurrentCultureIgnoreCase))
                {
                    names.Add(administrator);
                }
            }
        }

        names.Sort(StringComparer.CurrentCultureIgnoreCase);
        return string.Join(", ", names);
    }

    /// <summary>Who <paramref name="candidate"/> is. A person's name is data, not text to
    /// translate; the role line is plain words, or the word for no role.</summary>
    private SignInUserRow Describe(SignInCandidate candidate)
    {
        string role = RolesOf([candidate]);
        return new SignInUserRow(
            candidate.Uid,
            candidate.DisplayName,
            role.Length > 0 ? role : Localiser.Text(SignInStringKeys.RoleNone),
            TextInitials.From(candidate.DisplayName));
    }

    /// <summary>The row holding <paramref name="row"/>'s identity, or -1 if it is not
    /// on the list.</summary>
    private int IndexOf(SignInUserRow row)
    {
        for (int i = 0; i < Users.Count; i++)
        {
            if (Users[i].Uid == row.Uid)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>Chooses <paramref name="row"/>. Clears whatever was typed for the previous choice,
    /// because a password already entered for one approver is not this one's, and clears a
    /// refusal with it. Focus moves to the password when the choice is announced.</summary>
    private void Select(SignInUserRow row, bool announce)
    {
        selected = row;
        // Cleared on every selection, including the keyboard moving one row, so a password never
        // carries over to another approver.
        ClearTyped();
        SetRefusal(null);

        // An announced choice notifies only the selection and refusal names; the unannounced path
        // instead rebuilds everything through Resolve.
        if (announce)
        {
            Announce(SelectionMoved);
            Announce(RefusalMoved);
            FocusRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        Resolve();
    }

    private void ClearTyped()
    {
        password = string.Empty;
    }

    /// <summary>Says why, or stops saying anything.</summary>
    private void SetRefusal(ResourceKey? reason)
    {
        refusal = reason;
        Refusal = reason is { } key ? Localiser.Text(key) : string.Empty;
    }

    private void Announce(string[] names)
    {
        foreach (string name in names)
        {
            Notify(name);
        }
    }

    /// <summary>The sentence describing what <paramref name="request"/> asks to approve.</summary>
    private static ResourceKey DescriptionKey(ApprovalRequest request) => request.Operation switch
    {
        ApprovableOperation.StockAdjustment => request.ProposedAmount.HasValue
            ? ApprovalStringKeys.StockAdjustment
            : ApprovalStringKeys.StockAdjustmentNoValue,
        ApprovableOperation.StockLoss => request.ProposedAmount.HasValue
            ? ApprovalStringKeys.StockLoss
            : ApprovalStringKeys.StockLossNoValue,
        ApprovableOperation.StockAdjustmentVoid => request.ProposedAmount.HasValue
            ? ApprovalStringKeys.StockAdjustmentVoid
            : ApprovalStringKeys.StockAdjustmentVoidNoValue,
        ApprovableOperation.NegativeStockSale => ApprovalStringKeys.NegativeStockSale,
        ApprovableOperation.Refund => ApprovalStringKeys.Refund,
        ApprovableOperation.RegisterClose => ApprovalStringKeys.RegisterClose,
        ApprovableOperation.CashVariance => ApprovalStringKeys.CashVariance,
        ApprovableOperation.SessionReopen => ApprovalStringKeys.SessionReopen,
        ApprovableOperation.TransferDispatch => ApprovalStringKeys.TransferDispatch,
        ApprovableOperation.BatchOverride => ApprovalStringKeys.BatchOverride,
        ApprovableOperation.CreditLimitOverride => ApprovalStringKeys.CreditLimitOverride,
        ApprovableOperation.LineDiscount => ApprovalStringKeys.LineDiscount,
        ApprovableOperation.InvoiceDiscount => ApprovalStringKeys.InvoiceDiscount,
        ApprovableOperation.PriceOverride => ApprovalStringKeys.PriceOverride,
        ApprovableOperation.StockCount => ApprovalStringKeys.StockCount,
        ApprovableOperation.PurchaseOrder => request.PromptValues.ContainsKey("unpriced")
            ? ApprovalStringKeys.PurchaseOrderUnpriced
            : ApprovalStringKeys.PurchaseOrder,
        ApprovableOperation.ReturnWithoutReceipt => ApprovalStringKeys.ReturnWithoutReceipt,
        ApprovableOperation.TradeIn => ApprovalStringKeys.TradeIn,
        ApprovableOperation.ReturnAfterWindow => ApprovalStringKeys.ReturnAfterWindow,
        ApprovableOperation.SellBelowMinimum => ApprovalStringKeys.SellBelowMinimum,
        _ => throw new ArgumentOutOfRangeException(
            nameof(request),
            request.Operation,
            "That operation has no plain-language description, so the prompt cannot say what is being approved (SEC-APR-003). Only the operations something in this build raises have one; add the sentence with the caller."),
    };

    /// <summary>Chooses with the keyboard: one row along, never past the ends.</summary>
    public void MoveSelection(int stepBy)
    {
        if (Users.Count == 0)
        {
            return;
        }

        // With nothing chosen the start is -1, so the first Down lands on row 0 and an Up clamps
        // to row 0 too; a stale row not on the list also counts as -1.
        int current = selected is null ? -1 : IndexOf(selected);
        // Clamped, not wrapped: at the last of 3 rows, current 2 plus 1 gives 3, clamped back to
        // 2, which equals current and so changes nothing.
        int next = Math.Clamp(current + stepBy, 0, Users.Count - 1);
        if (next != current)
        {
            Select(Users[next], announce: true);
        }
    }

    /// <summary>
    ///   Answers for the request with the chosen approver's password. The credential is
    ///   not judged here; the caller's policy decides whether it is accepted.
    /// </summary>
    public void Approve()
    {
        if (answered)
        {
            // A second exit from the same modal does nothing.
            return;
        }

        // Nobody chosen: say so rather than answering for nobody.
        SignInUserRow? chosen = selected;
        if (chosen is null)
        {
            SetRefusal(ApprovalStringKeys.ChooseFirst);
            Announce(RefusalMoved);
            return;
        }

        // Nothing typed: say so and return focus to the password.
        if (password.Length == 0)
        {
            SetRefusal(ApprovalStringKeys.EnterSecret);
            Announce(RefusalMoved);
            FocusRequested?.Invoke(this, EventArgs.Empty);
            return;
        }

        ApprovalMethod method = ApprovalMethod.Password;

        // The username comes from the candidate, not the row, so a row whose Uid is missing from
        // the candidates would throw here.
        ApprovalCredential credential = new(
            method,
            candidates[chosen.Uid].Username,
            password.AsMemory(),
            chosen.Uid);

        // Marked answered before the callback, so a second click raised while approve runs returns
        // at the top instead of sending again.
        answered = true;
        // Only the local field is cleared; the credential still holds the memory taken from the
        // string before this line.
        password = string.Empty;
        approve(credential);
    }

    /// <summary>
    ///   Goes back to the approver step with nothing typed and <paramref name="reason"/>
    ///   shown, so that another answer can be given.
    /// </summary>
    public void Reopen(ResourceKey reason)
    {
        step = ApprovalWindowStep.Approver;
        ClearTyped();
        SetRefusal(reason);
        // Reopening is the one path that lets a prompt answer twice: the host calls it after
        // rejecting a credential, and the chosen approver is kept so only the password is asked
        // again.
        answered = false;
        Announce(StepMoved);
        Announce(RefusalMoved);
        Notify(nameof(Password));
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Acknowledges a warning (<see cref="IsWarning"/>), or steps along to the
    /// approver.</summary>
    public void Continue()
    {
        // Continue is bound for both steps, so it is ignored on the approver step instead of
        // acknowledging or moving again.
        if (answered || Step != ApprovalWindowStep.Review)
        {
            // A second exit does nothing, and so does one that is already on the
            // next step.
            return;
        }

        if (proceed is { } acknowledge)
        {
            answered = true;
            acknowledge();
            return;
        }

        // Nobody to choose from: there is no approver step to go to.
        if (HasNoApprovers)
        {
            return;
        }

        step = ApprovalWindowStep.Approver;
        SetRefusal(null);
        Announce(StepMoved);
        Announce(RefusalMoved);
        FocusRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Sells at the minimum instead of stopping: through the caller's callback
    /// when there is one, otherwise as a credential of that method.</summary>
    public void SellAtMinimum()
    {
        if (answered || !OffersMinimum)
        {
            return;
        }

        // Set before either route so a repeated click cannot sell twice, whichever exit is then
        // taken.
        answered = true;

        if (sellAtMinimum is { } allow)
        {
            allow();
            return;
        }

        // Without a callback the choice goes through approve as a credential with no user and no
        // password; the host tells it apart by its method.
        approve(new ApprovalCredential(
            ApprovalMethod.SellAtMinimum, string.Empty, ReadOnlyMemory<char>.Empty));
    }

    /// <summary>Back to the review. Nothing typed survives it.</summary>
    public void Back()
    {
        if (answered || step != ApprovalWindowStep.Approver)
        {
            // A second escape does nothing, and so does one that is not on the
            // approver step.
            return;
        }

        step = ApprovalWindowStep.Review;
        ClearTyped();
        SetRefusal(null);
        Announce(StepMoved);
        Announce(RefusalMoved);
        // Password is notified separately because the field was cleared without any list carrying
        // it on this path.
        Notify(nameof(Password));
    }

    /// <summary>Declines the request. Only the first answer counts.</summary>
    public void Cancel()
    {
        if (answered)
        {
            return;
        }

        answered = true;
        cancel();
    }
}
