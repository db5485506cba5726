/*
 * Holds the state of the customer add/edit drawer. Fill loads it from a read customer, or blanks
 * it for a new one, and ToEdit hands the trimmed fields to a save. The caller reports back through
 * Saved, ShowDuplicates, SetRefusal and Reveal. IsDirty goes true on any real change to a typed
 * field and is reset by Fill, Saved and Close. Resolve rebuilds every localised label and the
 * three opening choices; Fill and Saved run it again because the title, subtitle and archive label
 * depend on the record.
 */
namespace TalroVia.Presentation.ViewModels;

using System;
using System.Collections.ObjectModel;

using TalroVia.Application.Customers;
using TalroVia.Application.Input;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;

/// <summary>
/// The customers page's drawer: a new customer or the one being edited, its name and phone always, the
/// code, second name, CNIC, NTN, email, address and note behind "more details", and the duplicate notice a
/// save can leave.
/// </summary>
[EditionFeature(Feature.Customers)]
public sealed class CustomerFormViewModel : LocalisedViewModel
{
    /// <summary>
    /// Kept for Resolve and for building the duplicate notice, which both read text after
    /// construction.
    /// </summary>
    private readonly ILocaliser localiser;
    private DrawerMode drawerMode = DrawerMode.Closed;
    private bool showsMoreDetails;
    private string duplicateText = string.Empty;
    private string refusal = string.Empty;
    /// <summary>
    /// Null only until Resolve runs. Fill resets it to null on purpose, so the following Resolve
    /// falls back to the first choice.
    /// </summary>
    private OpeningChoiceViewModel? selectedOpeningChoice;

    /// <summary>
    /// The constructor ends by calling Resolve, so the labels and the three opening choices exist
    /// before any drawer opens, with "nothing owed" selected.
    /// </summary>
    public CustomerFormViewModel(ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        this.localiser = localiser;
        NameField = new InputField(InputRules.For(InputKind.PersonName), localiser);
        PhoneField = new InputField(InputRules.For(InputKind.Phone), localiser);
        // Only the name and phone fields are subscribed below, so typing an opening amount on its
        // own leaves IsDirty false.
        OpeningAmount = new InputField(InputRules.Money(formatter.Profile), localiser);
        Affix = MoneyAffix.From(formatter);
        // Typing in the name, the phone or a "more details" field marks the drawer as holding work; Fill clears the mark after it writes them.
        NameField.PropertyChanged += OnFieldChanged;
        PhoneField.PropertyChanged += OnFieldChanged;
        Resolve();
    }

    /// <summary>The customer being edited; empty for a new one.</summary>
    public Guid Uid { get; private set; }

    /// <summary>
    /// After the first save of a new customer, Saved writes the returned uid, so the same drawer
    /// turns into an edit without being refilled.
    /// </summary>
    public bool IsNew => Uid == Guid.Empty;

    /// <summary>The record as it was read, so fields the drawer does not show are saved unchanged.</summary>
    public Customer? Original { get; private set; }

    public DrawerMode DrawerMode
    {
        get => drawerMode;
        // A notice is raised only on a real change, so setting the same mode twice is quiet.
        private set { if (drawerMode != value) { drawerMode = value; Notify(); } }
    }

    public InputField NameField { get; }
    public InputField PhoneField { get; }

    /// <summary>
    /// These setters go through Mark, which can set IsDirty but raises no change notice. Fill and
    /// Reveal end with a notice for every property so the view reads what they wrote.
    /// </summary>
    public string Code { get; set => Mark(ref field, value); } = string.Empty;
    public string NameUrdu { get; set => Mark(ref field, value); } = string.Empty;
    public string SecondPhone { get; set => Mark(ref field, value); } = string.Empty;
    public string Email { get; set => Mark(ref field, value); } = string.Empty;
    public string Cnic { get; set => Mark(ref field, value); } = string.Empty;
    public string Ntn { get; set => Mark(ref field, value); } = string.Empty;
    public string AddressLine { get; set => Mark(ref field, value); } = string.Empty;
    public string Area { get; set => Mark(ref field, value); } = string.Empty;
    public string City { get; set => Mark(ref field, value); } = string.Empty;
    public string Landmark { get; set => Mark(ref field, value); } = string.Empty;
    public string Note { get; set => Mark(ref field, value); } = string.Empty;
    /// <summary>
    /// Not routed through Mark, so changing the group alone does not mark the drawer dirty.
    /// </summary>
    public Guid? GroupUid { get; set; }

    /// <summary>The customer may not buy on credit; kept with the rest of the record on save.</summary>
    public bool IsCreditBlocked { get; set; }

    public bool ShowsMoreDetails
    {
        get => showsMoreDetails;
        set { if (showsMoreDetails != value) { showsMoreDetails = value; Notify(); } }
    }

    /// <summary>The customers a save found sharing a number or code with this one; empty when none.</summary>
    public string DuplicateText => duplicateText;
    /// <summary>
    /// Follows the text, so clearing the text through ShowDuplicates with an empty list also clears
    /// this flag.
    /// </summary>
    public bool HasDuplicate => duplicateText.Length > 0;

    /// <summary>The customer the duplicate notice names first.</summary>
    public Guid? DuplicateUid { get; private set; }

    /// <summary>Why the last save was refused.</summary>
    public string Refusal => refusal;

    public string Title { get; private set; } = string.Empty;
    public string Subtitle { get; private set; } = string.Empty;
    public string NameLabel { get; private set; } = string.Empty;
    public string PhoneLabel { get; private set; } = string.Empty;
    public string MoreDetailsLabel { get; private set; } = string.Empty;
    public string GenerateCodeLabel { get; private set; } = string.Empty;
    public string RevealLabel { get; private set; } = string.Empty;
    public string SeeHistoryLabel { get; private set; } = string.Empty;
    public string OpenDuplicateLabel { get; private set; } = string.Empty;
    public string SaveAnywayLabel { get; private set; } = string.Empty;
    public string ArchiveLabel { get; private set; } = string.Empty;
    public string CloseLabel { get; private set; } = string.Empty;
    public string SaveLabel { get; private set; } = string.Empty;
    public string CreditBlockedLabel { get; private set; } = string.Empty;
    public string CodeLabel { get; private set; } = string.Empty;
    public string NameUrduLabel { get; private set; } = string.Empty;
    public string SecondPhoneLabel { get; private set; } = string.Empty;
    public string EmailLabel { get; private set; } = string.Empty;
    public string CnicLabel { get; private set; } = string.Empty;
    public string NtnLabel { get; private set; } = string.Empty;
    public string AddressLabel { get; private set; } = string.Empty;
    public string AreaLabel { get; private set; } = string.Empty;
    public string CityLabel { get; private set; } = string.Empty;
    public string LandmarkLabel { get; private set; } = string.Empty;
    public string NoteLabel { get; private set; } = string.Empty;

    /// <summary>Whether a new customer is asked for the balance owed either way before the program (the account's opening
    /// balance); set where the account is composed.</summary>
    internal bool OffersOpening { get; set; }

    /// <summary>Nothing owed (0), they owe me (1), I owe them (2).</summary>
    public ObservableCollection<OpeningChoiceViewModel> OpeningChoices { get; } = [];

    public OpeningChoiceViewModel? SelectedOpeningChoice
    {
        get => selectedOpeningChoice;
        set
        {
            // A null from the view is ignored, so a binding can never leave the list without a
            // choice. Only Fill clears it, through the field.
            if (value is null || selectedOpeningChoice == value)
                return;
            selectedOpeningChoice = value;
            Notify();
            // The amount field's visibility depends on the chosen kind, so it is announced with
            // the choice.
            Notify(nameof(IsOpeningAmountVisible));
        }
    }

    public InputField OpeningAmount { get; }
    public MoneyAffix Affix { get; }
    /// <summary>
    /// The opening balance is asked only once credit has switched OffersOpening on, and only for a
    /// customer not yet saved.
    /// </summary>
    public bool IsOpeningBalanceVisible => OffersOpening && IsNew;
    public bool IsOpeningAmountVisible => IsOpeningBalanceVisible && selectedOpeningChoice is { Kind: > 0 };
    public string OpeningDirectionLabel { get; private set; } = string.Empty;
    public string OpeningDirectionHint { get; private set; } = string.Empty;
    public string OpeningAmountLabel { get; private set; } = string.Empty;

    /// <summary>Whether anything was typed since the drawer opened.</summary>
    public bool IsDirty { get; private set; }

    /// <summary>Opens the drawer on a new customer.</summary>
    public void BeginNew()
    {
        // With a null customer, Fill leaves Uid empty, so IsNew is true for the title, the
        // subtitle and the opening balance.
        Fill(null);
        DrawerMode = DrawerMode.FullyRevealed;
    }

    /// <summary>Opens the drawer on a read customer.</summary>
    public void BeginEdit(Customer customer)
    {
        ArgumentNullException.ThrowIfNull(customer);
        Fill(customer);
        DrawerMode = DrawerMode.FullyRevealed;
    }

    public void Close()
    {
        DrawerMode = DrawerMode.Closed;
        // The field values stay as they were, but a closed drawer no longer counts as holding
        // typed work.
        IsDirty = false;
    }

    private void OnFieldChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only text edits count. Other changes to the input field, such as its message, do not
        // mark work.
        if (e.PropertyName == nameof(InputField.Text))
            IsDirty = true;
    }

    private void Mark(ref string field, string value)
    {
        // The comparison is ordinal, so writing the same value is not a change, while "ab"
        // becoming "Ab" is.
        if (!string.Equals(field, value, StringComparison.Ordinal))
            IsDirty = true;
        field = value;
    }

    /// <summary>What the drawer holds, as the save operations take it.</summary>
    public CustomerEdit ToEdit() => new()
    {
        Uid = Uid,
        Code = Code.Trim(),
        Name = NameField.Text.Trim(),
        NameUrdu = NameUrdu.Trim(),
        Phone = PhoneField.Text.Trim(),
        SecondPhone = SecondPhone.Trim(),
        Email = Email.Trim(),
        Cnic = Cnic.Trim(),
        Ntn = Ntn.Trim(),
        AddressLine = AddressLine.Trim(),
        Area = Area.Trim(),
        City = City.Trim(),
        Landmark = Landmark.Trim(),
        GroupUid = GroupUid,
        Note = Note.Trim(),
        IsCreditBlocked = IsCreditBlocked,
    };

    /// <summary>After a save: the saved uid, and the duplicates it was warned about.</summary>
    internal void Saved(Guid uid, System.Collections.Generic.IReadOnlyList<DuplicateCandidate> duplicates)
    {
        // The saved record is the new baseline, so typed work and the old refusal are cleared
        // before the duplicate notice is shown.
        Uid = uid;
        IsDirty = false;
        SetRefusal(string.Empty);
        ShowDuplicates(duplicates);
        // Resolve raises no notices itself, so the properties that change when a new customer
        // becomes an existing one are announced by name below.
        Resolve();
        Notify(nameof(IsNew));
        Notify(nameof(Title));
        Notify(nameof(Subtitle));
    }

    internal void ShowDuplicates(System.Collections.Generic.IReadOnlyList<DuplicateCandidate> duplicates)
    {
        // The first candidate is the one "open duplicate" jumps to, and an empty list leaves
        // nothing to open.
        DuplicateUid = duplicates.Count > 0 ? duplicates[0].Existing.Uid : null;
        // Two candidates named A and B read as the lead text, a space, then "A, B".
        duplicateText = duplicates.Count == 0
            ? string.Empty
            : localiser.Text(CustomerPageStringKeys.DuplicateLead) + " " + string.Join(", ",
                System.Linq.Enumerable.Select(duplicates, candidate => candidate.Existing.Name));
        Notify(nameof(DuplicateText));
        Notify(nameof(HasDuplicate));
        Notify(nameof(DuplicateUid));
    }

    internal void ClearDuplicates() => ShowDuplicates([]);

    internal void SetRefusal(string text)
    {
        refusal = text;
        Notify(nameof(Refusal));
    }

    /// <summary>Fills the personal details a reveal read.</summary>
    internal void Reveal(PersonalDataReveal data)
    {
        // A reveal that found nothing leaves every field as it was.
        if (!data.Found)
            return;
        // The typed phone is replaced only when a phone came back, and the second phone is kept
        // when fewer than two did. Each write that differs from the field marks the drawer dirty.
        if (data.Phones.Count > 0)
            PhoneField.Text = data.Phones[0].Typed;
        SecondPhone = data.Phones.Count > 1 ? data.Phones[1].Typed : SecondPhone;
        // Email, CNIC and NTN are overwritten with whatever the reveal holds, even when it is
        // empty.
        Email = data.Email;
        Cnic = data.Cnic;
        Ntn = data.Ntn;
        // Address fields are replaced only when the reveal holds at least one address.
        if (data.Addresses.Count > 0)
        {
            var address = data.Addresses[0];
            AddressLine = address.Line;
            Area = address.Area;
            City = address.City;
            Landmark = address.Landmark;
        }
        // The revealed details live behind "more details", so that section is opened for them.
        ShowsMoreDetails = true;
        Notify(string.Empty);
    }

    /// <summary>
    /// Every field is written through its setter, which may set IsDirty along the way. The reset
    /// further down has to stay after all these writes.
    /// </summary>
    private void Fill(Customer? customer)
    {
        Original = customer;
        Uid = customer?.Uid ?? Guid.Empty;
        NameField.Text = customer?.Name ?? string.Empty;
        PhoneField.Text = customer?.PrimaryPhone?.Typed ?? string.Empty;
        Code = customer?.Code ?? string.Empty;
        NameUrdu = customer?.NameUrdu ?? string.Empty;
        // With no customer the lifted comparison null > 1 is false, so the second phone reads
        // empty. It is also empty when the record holds only one phone.
        SecondPhone = customer?.Phones.Count > 1 ? customer.Phones[1].Typed : string.Empty;
        Email = customer?.Email ?? string.Empty;
        Cnic = customer?.Cnic ?? string.Empty;
        Ntn = customer?.Ntn ?? string.Empty;
        // Only the first address is shown. A customer with none, or no customer at all, gives
        // empty address fields.
        CustomerAddress? address = customer?.Addresses.Count > 0 ? customer.Addresses[0] : null;
        AddressLine = address?.Line ?? string.Empty;
        Area = address?.Area ?? string.Empty;
        City = address?.City ?? string.Empty;
        Landmark = address?.Landmark ?? string.Empty;
        Note = customer?.Note ?? string.Empty;
        GroupUid = customer?.GroupUid;
        IsCreditBlocked = customer?.IsCreditBlocked ?? false;
        ShowsMoreDetails = false;
        OpeningAmount.Text = string.Empty;
        OpeningAmount.ClearMessage();
        // The field is written directly because the property setter refuses null. Resolve then
        // picks kind 0, "nothing owed".
        selectedOpeningChoice = null;
        IsDirty = false;
        // These are written without notices; the notice for every property at the end covers them.
        refusal = string.Empty;
        duplicateText = string.Empty;
        DuplicateUid = null;
        // Runs after Uid and Original are set, so the title and the archive or restore label match
        // the record just loaded.
        Resolve();
        Notify(string.Empty);
    }

    protected override void Resolve()
    {
        Title = localiser.Text(IsNew ? CustomersStringKeys.AddHeading : CustomersStringKeys.EditHeading);
        Subtitle = localiser.Text(IsNew ? CustomerPageStringKeys.DrawerNewSubtitle : CustomerPageStringKeys.DrawerEditSubtitle);
        NameLabel = localiser.Text(CustomersStringKeys.NameLabel);
        PhoneLabel = localiser.Text(CustomersStringKeys.PhoneLabel);
        MoreDetailsLabel = localiser.Text(CustomersStringKeys.RevealBusinessDetails);
        GenerateCodeLabel = localiser.Text(CustomersStringKeys.GenerateCode);
        RevealLabel = localiser.Text(CustomersStringKeys.RevealPersonalData);
        SeeHistoryLabel = localiser.Text(CustomerHistoryStringKeys.SeeHistory);
        OpenDuplicateLabel = localiser.Text(CustomerPageStringKeys.DuplicateOpen);
        SaveAnywayLabel = localiser.Text(CustomerPageStringKeys.DuplicateSaveAnyway);
        // An archived record offers restore and any other record offers archive, matching what the
        // archive action does.
        ArchiveLabel = localiser.Text(Original?.IsArchived == true ? CustomerPageStringKeys.RestoreCustomer : CustomerPageStringKeys.ArchiveCustomer);
        CloseLabel = localiser.Text(CustomerPageStringKeys.Cancel);
        SaveLabel = localiser.Text(CustomerPageStringKeys.Save);
        CreditBlockedLabel = localiser.Text(CustomersStringKeys.CreditBlockedLabel);
        CodeLabel = localiser.Text(CustomersStringKeys.CodeLabel);
        NameUrduLabel = localiser.Text(CustomersStringKeys.NameUrduLabel);
        SecondPhoneLabel = localiser.Text(CustomersStringKeys.SecondPhoneLabel);
        EmailLabel = localiser.Text(CustomersStringKeys.EmailLabel);
        CnicLabel = localiser.Text(CustomersStringKeys.CnicLabel);
        NtnLabel = localiser.Text(CustomersStringKeys.NtnLabel);
        AddressLabel = localiser.Text(CustomersStringKeys.AddressLabel);
        AreaLabel = localiser.Text(CustomersStringKeys.AreaLabel);
        CityLabel = localiser.Text(CustomersStringKeys.CityLabel);
        LandmarkLabel = localiser.Text(CustomersStringKeys.LandmarkLabel);
        NoteLabel = localiser.Text(CustomersStringKeys.NoteLabel);
        OpeningDirectionLabel = localiser.Text(CustomerPageStringKeys.OpeningQuestion);
        OpeningDirectionHint = localiser.Text(CustomerPageStringKeys.OpeningHint);
        OpeningAmountLabel = localiser.Text(CustomerPageStringKeys.OpeningAmount);
        // The chosen kind outlives the rebuild because kinds equal list positions. For example,
        // with kind 2 selected, a change of language rebuilds the list and selects the new item at
        // index 2.
        int chosen = selectedOpeningChoice?.Kind ?? 0;
        OpeningChoices.Clear();
        OpeningChoices.Add(new OpeningChoiceViewModel(0, localiser.Text(CustomerPageStringKeys.OpeningNothing)));
        OpeningChoices.Add(new OpeningChoiceViewModel(1, localiser.Text(CustomerPageStringKeys.OpeningTheyOwe)));
        OpeningChoices.Add(new OpeningChoiceViewModel(2, localiser.Text(CustomerPageStringKeys.OpeningIOwe)));
        selectedOpeningChoice = OpeningChoices[chosen];
    }
}
