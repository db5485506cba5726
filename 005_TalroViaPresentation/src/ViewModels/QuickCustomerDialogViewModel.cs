/*
 * Runs a small dialog that creates a customer from a name or a phone number alone. Begin opens it,
 * clears any refusal and both fields, and can prefill the name. SubmitAsync checks the input and
 * calls the create operation as the current actor. It then either sets a localised Refusal and
 * stays open, or raises Created and then Closed. Close dismisses the dialog without creating
 * anything. The isOpen and isBusy flags gate submission, so nothing is sent unless Begin ran first
 * and no earlier submit is still awaiting.
 */
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Customers;
using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Raised once a quick-created customer exists: its uid and the name it
/// is shown by, the caller choosing whether to select it.</summary>
[EditionFeature(Feature.SupplierPurchase)]
public sealed record QuickCustomerCreated(Guid CustomerUid, string Name);

/// <summary>
/// The addressless quick-create an operator opens from the partner picker when the
/// person is unknown: one name, or one number, is enough.
/// </summary>
[EditionFeature(Feature.SupplierPurchase)]
public sealed class QuickCustomerDialogViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IActorSource actors;
    /// <summary>
    /// When no create operation is supplied, SubmitAsync always returns false and sets no refusal
    /// message.
    /// </summary>
    private readonly CreateCustomerOperation? create;
    private bool isOpen;
    private bool isBusy;
    private string refusal = string.Empty;

    public QuickCustomerDialogViewModel(
        ILocaliser localiser, IActorSource actors, CreateCustomerOperation? create)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(actors);
        this.localiser = localiser;
        this.actors = actors;
        this.create = create;
        NameField = new InputField(InputRules.For(InputKind.PersonName), localiser);
        PhoneField = new InputField(InputRules.For(InputKind.Phone), localiser);
        // Calling Resolve here fills Words before anything reads it.
        Resolve();
    }

    public event EventHandler? Opened;
    public event EventHandler? Closed;
    public event EventHandler<QuickCustomerCreated>? Created;

    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
    public InputField NameField { get; }
    public InputField PhoneField { get; }
    public bool IsOpen => isOpen;
    public bool IsBusy => isBusy;
    public string Refusal => refusal;
    public bool HasRefusal => refusal.Length > 0;

    public void Begin(string name = "")
    {
        ArgumentNullException.ThrowIfNull(name);
        refusal = string.Empty;
        // The prefill is trimmed, so a name passed with surrounding spaces lands in the field
        // without them.
        NameField.Text = name.Trim();
        NameField.ClearMessage();
        PhoneField.Text = string.Empty;
        PhoneField.ClearMessage();
        isOpen = true;
        Notify(string.Empty);
        Opened?.Invoke(this, EventArgs.Empty);
    }

    public void Close()
    {
        // Closing a dialog that is already closed does nothing, so Closed is not raised twice in a
        // row by this method.
        if (!isOpen) return;
        isOpen = false;
        refusal = string.Empty;
        Notify(string.Empty);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>True only when a customer now exists, so the caller knows when to
    /// select it; false with Refusal set otherwise.</summary>
    public async Task<bool> SubmitAsync(CancellationToken cancellationToken = default)
    {
        // These early exits return false but leave Refusal exactly as it was.
        if (!isOpen || isBusy || create is null) return false;
        refusal = string.Empty;

        string name = NameField.Text.Trim();
        string phone = PhoneField.Text.Trim();
        // A submit is refused only when both fields are blank after trimming; either one alone is
        // enough.
        if (name.Length == 0 && phone.Length == 0)
        {
            NameField.RequestFocus();
            return Refuse(localiser.Text(QuickPurchaseStringKeys.NcVName));
        }

        isBusy = true;
        Notify(nameof(IsBusy));
        try
        {
            // ConfigureAwait(true) resumes on the captured context, where the later event
            // invocations and Notify calls run.
            var guarded = await create.InvokeAsync(actors.BeginActionAs(), new CustomerEdit
            {
                Name = name,
                Phone = phone,
            }, cancellationToken).ConfigureAwait(true);
            // Any guard verdict other than Executed ends here. A licence lock gets its own
            // message, and every other refusal gets the generic denied text.
            if (guarded.Verdict != GuardVerdict.Executed)
                return Refuse(localiser.Text(
                    guarded.Verdict == GuardVerdict.LicenceLocked
                        ? AccessStringKeys.LockedBackOffice
                        : QuickPurchaseStringKeys.NcVDenied));

            var outcome = guarded.Result;
            if (outcome.Verdict != CustomerVerdict.Applied)
            {
                // For a duplicate phone, the message names the first candidate's existing
                // customer. If the operation listed no candidates, it falls back to the typed
                // phone.
                string why = outcome.Verdict switch
                {
                    CustomerVerdict.NameOrPhoneRequired => localiser.Text(QuickPurchaseStringKeys.NcVName),
                    CustomerVerdict.DuplicatePhone => localiser.Text(
                        QuickPurchaseStringKeys.NcVPhoneTaken,
                        new Dictionary<string, string>
                        {
                            ["customer"] = outcome.Candidates.Count > 0
                                ? outcome.Candidates[0].Existing.Name : phone,
                        }),
                    _ => localiser.Text(QuickPurchaseStringKeys.NcVFailed),
                };
                return Refuse(why);
            }

            // The shown name is the typed name, or the phone when the name is blank. Created fires
            // before Closed.
            isOpen = false;
            Created?.Invoke(this, new QuickCustomerCreated(
                outcome.Uid, name.Length > 0 ? name : phone));
            Notify(string.Empty);
            Closed?.Invoke(this, EventArgs.Empty);
            return true;
        }
        finally
        {
            // Runs on every path, including refusals, exceptions and cancellation, so IsBusy never
            // stays stuck true.
            isBusy = false;
            Notify(nameof(IsBusy));
        }
    }

    /// <summary>
    /// Each label key maps to its localised text, and the whole dictionary is rebuilt each time
    /// Resolve runs.
    /// </summary>
    protected override void Resolve() => Words = QuickPurchaseStringKeys.Labels
        .ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));

    /// <summary>
    /// Returns false so that callers can return its result directly as the submit outcome.
    /// </summary>
    private bool Refuse(string message)
    {
        refusal = message;
        Notify(string.Empty);
        return false;
    }
}
