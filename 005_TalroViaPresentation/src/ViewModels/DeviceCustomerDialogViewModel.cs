using TalroVia.Application.Customers;
using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Input;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The dialog the buying screen opens to add a customer, or to change one already
/// named on the form
/// </summary>
[EditionFeature(Feature.CreateCustomer)]
public sealed class DeviceCustomerDialogViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly IActorSource actors;
    private readonly CreateCustomerOperation? create;
    private readonly EditCustomerOperation? edit;
    private readonly Func<System.Guid, CustomerEdit>? read;
    private CustomerEdit? baseline;
    private bool isOpen;
    private bool isBusy;
    private string refusal = string.Empty;

    /// <summary>Wires the dialog to the operations the edition carries</summary>
    public DeviceCustomerDialogViewModel(
        ILocaliser localiser,
        IActorSource actors,
        CreateCustomerOperation? create,
        EditCustomerOperation? edit = null,
        Func<System.Guid, CustomerEdit>? read = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(actors);
        this.localiser = localiser;
        this.actors = actors;
        this.create = create;
        this.edit = edit;
        this.read = read;
        NameField = new InputField(InputRules.For(InputKind.PersonName), localiser, false, null);
        PhoneField = new InputField(InputRules.For(InputKind.Phone), localiser, false, null);
        Resolve();
    }

    /// <summary>Raised when the dialog opens</summary>
    public event EventHandler? Opened;

    /// <summary>Raised when it is dismissed, however it went</summary>
    public event EventHandler? Closed;

    /// <summary>Raised when the customer was added; the named form closes then</summary>
    public event EventHandler<DeviceCustomerCreated>? Created;

    /// <summary>Raised when the customer was changed; the named form closes then</summary>
    public event EventHandler<DeviceCustomerEdited>? Edited;

    /// <summary>The field the dialog's title names</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>The field the dialog's lead line names</summary>
    public string Intro { get; private set; } = string.Empty;

    /// <summary>The field the customer's name prompts</summary>
    public string NameLabel { get; private set; } = string.Empty;

    /// <summary>The field the customer's number prompts</summary>
    public string PhoneLabel { get; private set; } = string.Empty;

    /// <summary>The field the dialog's optional-details note names</summary>
    public string Note { get; private set; } = string.Empty;

    /// <summary>The field the add button names</summary>
    public string AddLabel { get; private set; } = string.Empty;

    /// <summary>The field the cancel button names</summary>
    public string CancelLabel { get; private set; } = string.Empty;

    /// <summary>The field the escape hint names</summary>
    public string EscapeKey { get; private set; } = string.Empty;

    /// <summary>The field the enter hint names</summary>
    public string EnterKey { get; private set; } = string.Empty;

    /// <summary>The name, through its shared rules</summary>
    public InputField NameField { get; }

    /// <summary>The number, through its shared rules</summary>
    public InputField PhoneField { get; }

    /// <summary>Whether the dialog shows itself</summary>
    public bool IsOpen => isOpen;

    /// <summary>
    /// Whether the add is running, so a second Save while the first is in flight
    /// has nothing to collide with
    /// </summary>
    public bool IsBusy => isBusy;

    /// <summary>Whether the dialog is taking input (binding helper)</summary>
    public bool IsIdle => !isBusy;

    /// <summary>The reason the last add was refused, empty while there is none</summary>
    public string Refusal => refusal;

    /// <summary>Whether the reason the last add was refused is filled in (binding helper)</summary>
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>Whether the edition carries the capability at all</summary>
    public bool IsAvailable => create is not null;

    /// <summary>Whether the named form can open this dialog to change a customer as well as to add one</summary>
    public bool IsEditAvailable => edit is not null && read is not null;

    /// <summary>Whether <see cref="BeginEditAsync"/> opened it (binding helper)</summary>
    public bool IsEditing => baseline is not null;

    /// <summary>Asks the dialog to open empty, or to collect the name already typed in the search</summary>
    public void Begin(string name = "")
    {
        ArgumentNullException.ThrowIfNull(name);
        baseline = null;
        refusal = string.Empty;
        NameField.Text = name.Trim();
        NameField.ClearMessage();
        PhoneField.Text = string.Empty;
        PhoneField.ClearMessage();
        isOpen = true;
        Resolve();
        Notify(string.Empty);
        Opened?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Opens the dialog to change a customer already named on the form, its current
    /// name and number read afresh
    /// </summary>
    public async Task BeginEditAsync(Guid customerUid)
    {
        // Edit needs both the operation and the reader, and a dialog already open is left as it
        // is.
        if (edit is null || read is null || isOpen) { return; }
        var current = await Task.Run(() => read(customerUid)).ConfigureAwait(true);
        // The read runs off the UI thread, so Begin may have opened the dialog meanwhile; that
        // session wins and this result is dropped.
        if (current is null || isOpen) { return; }
        baseline = current;
        refusal = string.Empty;
        NameField.Text = current.Name;
        NameField.ClearMessage();
        PhoneField.Text = current.Phone;
        PhoneField.ClearMessage();
        isOpen = true;
        Resolve();
        Notify(string.Empty);
        Opened?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Dismisses without adding anyone, waiting on nobody</summary>
    public void Close()
    {
        if (!isOpen) { return; }
        isOpen = false;
        refusal = string.Empty;
        baseline = null;
        Resolve();
        Notify(string.Empty);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Adds or changes the customer named, or refuses and stays open. True when it
    /// went through; the dialog then told the world already
    /// </summary>
    public async Task<bool> SubmitAsync(CancellationToken cancellationToken = default)
    {
        // A change needs the edit operation and an add needs the create one, and a submit while
        // one is running does nothing.
        if (!isOpen || isBusy || (baseline is null ? create is null : edit is null)) { return false; }
        refusal = string.Empty;
        var name = NameField.Text.Trim();
        var phone = PhoneField.Text.Trim();
        // Either a name or a number is enough; only both empty is refused here, before any staff
        // rights are asked for.
        if (name.Length == 0 && phone.Length == 0)
        {
            NameField.RequestFocus();
            return Refuse(localiser.Text(DeviceBuyingStringKeys.NcVName));
        }
        // Busy is raised before the first await so a second submit meets the guard above instead
        // of starting another add or change.
        isBusy = true;
        Notify(nameof(IsBusy));
        Notify(nameof(IsIdle));
        try
        {
            GuardedOutcome<CustomerOutcome> outcome;
            if (baseline is { } previous)
            {
                // The read record is copied with only the name and number replaced, so every other
                // field goes back as it was read.
                outcome = await edit!.InvokeAsync(actors.BeginActionAs(), previous with { Name = name, Phone = phone }, cancellationToken).ConfigureAwait(true);
            }
            else
            {
                outcome = await create!.InvokeAsync(actors.BeginActionAs(),
                    new CustomerEdit { Name = name, Phone = phone },
                    cancellationToken).ConfigureAwait(true);
            }
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                // A locked back office gets its own message; any other refusal of the staff rights
                // is worded for an add or a change.
                return Refuse(localiser.Text(outcome.Verdict == GuardVerdict.LicenceLocked
                    ? AccessStringKeys.LockedBackOffice
                    : baseline is not null ? DeviceBuyingStringKeys.EcVDenied : DeviceBuyingStringKeys.NcVDenied));
            }
            var result = outcome.Result;
            // Updated only counts as success while editing; on an add, only Added does.
            if (result.Verdict != CustomerVerdict.Applied
                && !(baseline is not null && result.Verdict == CustomerVerdict.Applied))
            {
                // A taken number names the customer already holding it where one is returned, or
                // else repeats the number typed.
                var message = result.Verdict switch
                {
                    CustomerVerdict.NameOrPhoneRequired => localiser.Text(DeviceBuyingStringKeys.NcVName),
                    CustomerVerdict.DuplicatePhone => localiser.Text(DeviceBuyingStringKeys.NcVPhoneTaken, new Dictionary<string, string>
                    {
                        ["customer"] = result.Candidates.Count > 0 ? result.Candidates[0].Existing.Name : phone,
                    }),
                    _ => localiser.Text(baseline is not null ? DeviceBuyingStringKeys.EcVFailed : DeviceBuyingStringKeys.NcVFailed),
                };
                return Refuse(message);
            }
            // The mode and the uid are taken before the baseline is cleared, since both depend on
            // it.
            var edited = baseline is not null;
            var carried = baseline?.Uid ?? Guid.Empty;
            // The dialog is shut before the event is raised, so a handler sees it closed and may
            // open it again.
            isOpen = false;
            baseline = null;
            if (edited)
            {
                // The event carries the name, or the number when no name was given, so the form
                // always has something to show.
                Edited?.Invoke(this, new DeviceCustomerEdited(carried, name.Length > 0 ? name : phone));
            }
            else
            {
                Created?.Invoke(this, new DeviceCustomerCreated(result.Uid, name.Length > 0 ? name : phone));
            }
            Resolve();
            Notify(string.Empty);
            Closed?.Invoke(this, EventArgs.Empty);
            return true;
        }
        finally
        {
            // This runs on refusal and on an exception alike, so the dialog never stays stuck
            // busy.
            isBusy = false;
            Notify(nameof(IsBusy));
            Notify(nameof(IsIdle));
        }
    }

    /// <summary>
    /// Every label is read again here, so opening in one mode after the other also swaps the title,
    /// lead line, note and button text.
    /// </summary>
    protected override void Resolve()
    {
        var editing = baseline is not null;
        Title = localiser.Text(editing ? DeviceBuyingStringKeys.EcTitle : DeviceBuyingStringKeys.NcTitle);
        Intro = localiser.Text(editing ? DeviceBuyingStringKeys.EcIntro : DeviceBuyingStringKeys.NcIntro);
        NameLabel = localiser.Text(DeviceBuyingStringKeys.NcName);
        PhoneLabel = localiser.Text(DeviceBuyingStringKeys.NcPhone);
        Note = localiser.Text(editing ? DeviceBuyingStringKeys.EcNote : DeviceBuyingStringKeys.NcNote);
        AddLabel = localiser.Text(editing ? DeviceBuyingStringKeys.EcSave : DeviceBuyingStringKeys.NcAdd);
        CancelLabel = localiser.Text(DeviceCaptureStringKeys.Cancel);
        EscapeKey = localiser.Text(DeviceCaptureStringKeys.KeyEscape);
        EnterKey = localiser.Text(DeviceCaptureStringKeys.KeyEnter);
    }

    /// <summary>
    /// Refusing keeps the dialog open and the typed text in place, and the empty name refreshes
    /// every bound property at once.
    /// </summary>
    private bool Refuse(string message)
    {
        refusal = message;
        Notify(string.Empty);
        return false;
    }
}
