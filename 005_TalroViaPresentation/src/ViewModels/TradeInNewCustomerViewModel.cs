using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Input;
using TalroVia.Core.Editions;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.TradeIn;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The new-customer panel inside the trade-in seller step. The shopkeeper types a seller who is
/// not yet in the book - name, phone and CNIC are all required, because a seller is a walk-in
/// off the street and those are the three fields that tell one seller from another - and the
/// panel creates them there and then, handing the seller back for the step to select.
/// </summary>
[EditionFeature(Feature.TradeIn)]
public sealed class TradeInNewCustomerViewModel : LocalisedViewModel
{
    private readonly ILocaliser localiser;
    private readonly ITradeInSellers sellers;
    private bool isOpen;
    private bool isBusy;
    private string refusal = string.Empty;

    public TradeInNewCustomerViewModel(ILocaliser localiser, ITradeInSellers sellers)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(sellers);

        this.localiser = localiser;
        this.sellers = sellers;

        NameField = new InputField(InputRules.For(Core.Input.InputKind.CustomerName), localiser);
        PhoneField = new InputField(InputRules.For(Core.Input.InputKind.Phone), localiser);
        CnicField = new InputField(InputRules.For(Core.Input.InputKind.CustomerNationalId), localiser);

        // The three fields of one panel move the Add affordance together - any one of them
        // changes whether the seller can be created.
        foreach (InputField field in new[] { NameField, PhoneField, CnicField })
            field.PropertyChanged += (_, e) =>
            {
                // Only text edits can change CanAdd, so other property changes on a field are
                // ignored.
                if (e.PropertyName == "Text")
                    Notify(nameof(CanAdd));
            };

        // Fills the surface text once at construction; the base class calls it again when the
        // language changes.
        Resolve();
    }

    /// <summary>Raised when the panel opens.</summary>
    public event EventHandler? Opened;

    /// <summary>Raised when the panel closes - after the seller is created, or when it is cancelled.</summary>
    public event EventHandler? Closed;

    /// <summary>Raised when a seller is created, carrying what to adopt and the CNIC, normalised.</summary>
    public event EventHandler<TradeInCustomerAdded>? Added;

    #region Surface text

    public string Title { get; private set; } = string.Empty;
    public string NameLabel { get; private set; } = string.Empty;
    public string PhoneLabel { get; private set; } = string.Empty;
    public string CnicLabel { get; private set; } = string.Empty;
    public string CnicNote { get; private set; } = string.Empty;
    public string RequiredText { get; private set; } = string.Empty;
    public string AddLabel { get; private set; } = string.Empty;
    public string CancelLabel { get; private set; } = string.Empty;
    public string EscapeKey { get; private set; } = string.Empty;
    public string EnterKey { get; private set; } = string.Empty;

    #endregion

    #region Fields

    public InputField NameField { get; }
    public InputField PhoneField { get; }
    public InputField CnicField { get; }

    #endregion

    #region State

    public bool IsOpen => isOpen;
    public bool IsBusy => isBusy;

    /// <summary>The localised reason an add was refused, empty when there is none.</summary>
    public string Refusal => refusal;
    public bool HasRefusal => refusal.Length > 0;

    /// <summary>False - and the panel refuses the add - while a field is blank or a create is running.</summary>
    public bool CanAdd =>
        !isBusy
        && NameField.Text.Trim().Length > 0
        && PhoneField.Text.Trim().Length > 0
        && HasANationalId(CnicField.Text);

    #endregion

    #region Opening and closing

    /// <summary>
    /// Opens the panel, carrying the name the shopkeeper already typed into the seller search
    /// box across, so they do not type the one thing they have most certainly typed.
    /// </summary>
    public void Begin(string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        // Clears any busy flag and refusal left from an earlier use, so reopening always starts
        // from an idle panel.
        refusal = string.Empty;
        isBusy = false;

        // Only the name is carried in; phone and CNIC always start empty.
        NameField.Text = name.Trim();
        NameField.ClearMessage();
        PhoneField.Clear();
        PhoneField.ClearMessage();
        CnicField.Clear();
        CnicField.ClearMessage();

        isOpen = true;
        // An empty property name tells bindings that every property may have changed.
        Notify(string.Empty);
        Opened?.Invoke(this, EventArgs.Empty);
    }

    public void Close()
    {
        // Closing twice raises Closed only once.
        if (!isOpen)
            return;

        isOpen = false;
        refusal = string.Empty;
        NameField.Clear();
        PhoneField.Clear();
        CnicField.Clear();
        Notify(string.Empty);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    #endregion

    #region Submission

    public async Task<bool> SubmitAsync(CancellationToken cancellationToken = default)
    {
        // A second submit while one is running, or after close, does nothing and reports false.
        if (!isOpen || isBusy)
            return false;

        refusal = string.Empty;

        string name = NameField.Text.Trim();
        string phone = PhoneField.Text.Trim();

        // The checks run in field order and stop at the first blank one, so focus lands on the
        // topmost field still missing.
        if (name.Length == 0)
        {
            NameField.RequestFocus();
            return Refuse(TradeInStringKeys.CustomerNameRequired);
        }

        if (phone.Length == 0)
        {
            PhoneField.RequestFocus();
            return Refuse(TradeInStringKeys.CustomerPhoneRequired);
        }

        // The CNIC counts as present only if something survives normalisation, so text that
        // normalises to nothing is refused like a blank.
        if (!HasANationalId(CnicField.Text))
        {
            CnicField.RequestFocus();
            return Refuse(TradeInStringKeys.CustomerCnicRequired);
        }

        // Read before the create runs, so a cancel that clears the fields meanwhile cannot empty it.
        string cnic = CustomerIdentifiers.NormaliseNationalId(CnicField.Text);

        isBusy = true;
        Notify(string.Empty);

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the field, state and event
            // work below stays on the UI thread.
            TradeInCustomerCreation created = await sellers.CreateAsync(name, phone, cancellationToken)
                .ConfigureAwait(true);

            TradeInSeller? seller = created.Seller;
            if (seller is null)
            {
                // A refused create leaves the panel open with the typed values kept, so the
                // shopkeeper can correct and resubmit.
                refusal = created.Refusal switch
                {
                    TradeInCustomerRefusal.Denied => localiser.Text(TradeInStringKeys.CustomerDenied),
                    TradeInCustomerRefusal.PhoneTaken => localiser.Text(
                        TradeInStringKeys.CustomerPhoneTaken,
                        new Dictionary<string, string>(StringComparer.Ordinal)
                        {
                            ["customer"] = created.ExistingName.Length > 0 ? created.ExistingName : phone,
                        }),
                    TradeInCustomerRefusal.Incomplete => localiser.Text(TradeInStringKeys.CustomerNameRequired),
                    _ => localiser.Text(TradeInStringKeys.CustomerFailed),
                };
                return false;
            }

            // The CNIC is handed on only once the create above has gone through.
            bool wasOpen = isOpen;

            isOpen = false;
            isBusy = false;
            NameField.Clear();
            PhoneField.Clear();
            CnicField.Clear();
            Notify(string.Empty);

            // The adopted seller is marked as having no CNIC on record; the keyed CNIC travels
            // beside it, normalised, so the step can attach it separately.
            Added?.Invoke(this, new TradeInCustomerAdded(seller with { HasCnic = false }, cnic));
            if (wasOpen)
                Closed?.Invoke(this, EventArgs.Empty);
            return true;
        }
        finally
        {
            // Runs on every exit, including a refusal or a thrown create, so the panel never stays
            // stuck busy and CanAdd comes back once the call ends.
            isBusy = false;
            Notify(string.Empty);
        }
    }

    #endregion

    protected override void Resolve()
    {
        Title = localiser.Text(TradeInStringKeys.CustomerTitle);
        NameLabel = localiser.Text(TradeInStringKeys.CustomerName);
        PhoneLabel = localiser.Text(TradeInStringKeys.CustomerPhone);
        CnicLabel = localiser.Text(TradeInStringKeys.CustomerCnic);
        CnicNote = localiser.Text(TradeInStringKeys.CustomerCnicNote);
        RequiredText = localiser.Text(CommonStringKeys.Required);
        AddLabel = localiser.Text(TradeInStringKeys.CustomerAdd);
        CancelLabel = localiser.Text(DeviceCaptureStringKeys.Cancel);
        EscapeKey = localiser.Text(DeviceCaptureStringKeys.KeyEscape);
        EnterKey = localiser.Text(DeviceCaptureStringKeys.KeyEnter);
    }

    private static bool HasANationalId(string typed) =>
        CustomerIdentifiers.NormaliseNationalId(typed).Length > 0;

    private bool Refuse(ResourceKey key)
    {
        refusal = localiser.Text(key);
        Notify(string.Empty);
        return false;
    }
}
