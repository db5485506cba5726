using System.Collections.ObjectModel;
using TalroVia.Application.Procurement;
using TalroVia.Application.Network;
using TalroVia.Application.Input;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Parties;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
namespace TalroVia.Presentation.Suppliers;

/// <summary>
/// The same full-page card clients use for supply to a walk-in: a stand-alone floor in its own right,
/// with its own keys, its own float, and every way out the same as the page beneath it. It is not sales
/// promoted: a floor that had to be turned into a receipt because a supplier was missing would still be a
/// willingness to accept an invoice, and a supplier costs nothing to admit.
///
/// A bill can only name a supplier that exists (`p_supplier_uid uuid not null`), so this floor does not ask
/// "should this stranger be allowed in", it asks the person who already has a bill in their hand to make one
/// supplier so that bill has somewhere to go. Admission is the procurement module's own decision
/// (`supplier.create`), kept on its side of the wall. The page works without it: this floor is how a supplier
/// is *created*, and that is its whole job.
/// </summary>
public sealed class SupplierEditorViewModel : LocalisedViewModel
{
    private const string TermsPrefix = "terms:";
    private static readonly int[] PresetDays = [0, 7, 15, 30];
    private const string OpeningNone = "none";
    private const string OpeningOwe = "owe";
    private const string OpeningOwed = "owed";

    public event EventHandler? Opened;
    public event EventHandler? Closed;
    public event EventHandler<SupplierCreated>? Created;
    public event EventHandler<SupplierCreated>? Saved;
    public event EventHandler<Guid>? ExistingChosen;

    private readonly SupplierAdministration administration;
    private readonly ISupplierMoneySlice? money;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly Currency currency;
    private readonly Func<UserActor?> actor;
    private readonly Func<DateTimeOffset> now;
    private readonly INotifier notifier;
    private readonly TalroVia.Application.Network.IWriteOwnershipQuery? writeOwnership;
    private TalroVia.Domain.Procurement.Supplier? editing;
    private bool isOpen;
    private bool isSaving;
    private bool offersOpening;
    private bool showsMore;

    /// <summary>
    /// The supplier's own standing, asked from the coordinator the instant the card opens. It was known
    /// before only *after* the first save was refused — too late to shape a screen that a shop is
    /// already mid-sentence on. It says whether *this* terminal is the authoring one, whether someone
    /// else is, or whether whoever writes is unknown right now.
    /// </summary>
    private TalroVia.Application.Network.CoordinatorStanding standing =
        TalroVia.Application.Network.CoordinatorStanding.Solo;
    private int generation;
    private SupplierOption? selectedTerms;
    private SupplierOption? selectedOpening;
    private string offeredFor = string.Empty;

    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();
    public string KeyEscape { get; private set; } = string.Empty;

    public ObservableCollection<SupplierOption> TermsChoices { get; } = [];
    public ObservableCollection<SupplierOption> OpeningChoices { get; } = [];
    public ObservableCollection<SupplierOffer> Offers { get; } = [];

    /// <summary>
    /// Carried on from the floor that was open when this one was summoned: what was being done is where it
    /// is still done, so the screen below already holds what was said and this card only adds to it.
    /// </summary>
    public string ContextNote { get; private set; } = string.Empty;

    public SupplierEditorViewModel(
        SupplierAdministration administration,
        ISupplierMoneySlice? money,
        ILocaliser localiser,
        IValueFormatter formatter,
        Currency currency,
        Func<UserActor?> actor,
        Func<DateTimeOffset> now,
        INotifier notifier,
        TalroVia.Application.Network.IWriteOwnershipQuery? writeOwnership = null)
    {
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(now);
        ArgumentNullException.ThrowIfNull(notifier);

        this.administration = administration;
        this.money = money;
        this.localiser = localiser;
        this.formatter = formatter;
        this.currency = currency;
        this.actor = actor;
        this.now = now;
        this.notifier = notifier;
        this.writeOwnership = writeOwnership;

        NameField = new InputField(InputRules.For(InputKind.PersonName), localiser);
        PhoneField = new InputField(InputRules.For(InputKind.Phone), localiser);
        CityField = new InputField(InputRules.For(InputKind.PersonName), localiser);
        CompanyField = new InputField(InputRules.For(InputKind.PersonName), localiser);
        ContactField = new InputField(InputRules.For(InputKind.PersonName), localiser);
        AddressField = new InputField(InputRules.For(InputKind.PersonName), localiser);
        NtnField = new InputField(InputRules.For(InputKind.StateTaxNumber), localiser);
        CodeField = new InputField(InputRules.For(InputKind.FreeText), localiser);
        NoteField = new InputField(InputRules.For(InputKind.FreeText), localiser);

        OpeningAmountField = new InputField(InputRules.Money(formatter.Profile), localiser);

        PageKeys = new PageKeys(localiser, null, SalesCommand.PageSave);
        LeaveQuestion = new DraftLeaveQuestion(localiser, Close);

        Resolve();
    }

    public PageKeys PageKeys { get; }
    public DraftLeaveQuestion LeaveQuestion { get; }
    /// <summary>
    /// The dirty check compares the current signature with the one taken in Open; it is always
    /// false while the card is closed.
    /// </summary>
    public bool IsDirty => isOpen && !string.Equals(Signature(), baseline, StringComparison.Ordinal);
    public string KeySave => PageKeys.Label(SalesCommand.PageSave);

    public InputField NameField { get; }
    public InputField PhoneField { get; }
    public InputField CityField { get; }
    public InputField CompanyField { get; }
    public InputField ContactField { get; }
    public InputField AddressField { get; }
    public InputField NtnField { get; }
    public InputField CodeField { get; }
    public InputField NoteField { get; }

    /// <summary>
    /// What this shop already owes — or is already owed — when it is put into the system, for the books that
    /// came before the day the system did. Read only when a new supplier is being created and <see
    /// cref="OffersOpening" /> is switched on: a supplier that never carried a balance before this day
    /// simply does not get one, and the field is never shown for them.
    /// </summary>
    public InputField OpeningAmountField { get; }

    private string baseline = string.Empty;
    public SupplierOption? SelectedTerms
    {
        get => selectedTerms;
        set
        {
            // A null value is ignored so that a list that briefly clears its selection while
            // TermsChoices is rebuilt cannot wipe the chosen terms.
            if (value is null || ReferenceEquals(selectedTerms, value)) return;
            selectedTerms = value;
            Notify(nameof(SelectedTerms));
        }
    }

    public SupplierOption? SelectedOpening
    {
        get => selectedOpening;
        set
        {
            if (value is null || ReferenceEquals(selectedOpening, value)) return;
            selectedOpening = value;
            // An empty name asks for every binding to refresh, because HasOpeningAmount and the
            // amount field's visibility depend on this choice.
            Notify(string.Empty);
        }
    }

    public bool IsOpen => isOpen;
    public bool IsEdit => editing is not null;
    public string Title => localiser.Text(IsEdit ? SuppliersPageStringKeys.EditorEditTitle : SuppliersPageStringKeys.EditorNewTitle);
    public string Subtitle => localiser.Text(SuppliersPageStringKeys.EditorSubtitle);
    public bool HasContextNote => ContextNote.Length > 0;

    public void UseContextNote(string note)
    {
        ArgumentNullException.ThrowIfNull(note);
        ContextNote = note;
        Notify(nameof(ContextNote));
        Notify(nameof(HasContextNote));
    }
    public bool IsSaving => isSaving;
    public bool HasOffers => Offers.Count > 0;
    public bool ShowsMore => showsMore;

    public void ToggleMore()
    {
        showsMore = !showsMore;
        Notify(string.Empty);
    }

    public bool OffersOpening => offersOpening && !IsEdit;

    /// <summary>
    /// The amount, and which side of the books it sits on, only when one genuinely applies: nothing to
    /// ask for when "no opening balance" is what the operator chose.
    /// </summary>
    public bool HasOpeningAmount => OffersOpening
        && SelectedOpening?.Key is OpeningOwe or OpeningOwed;

    public MoneyAffix Mark => MoneyAffix.From(formatter);

    public string CoordinatorNotice => CoordinatorSentence.For(standing, localiser);
    public bool HasCoordinatorNotice => CoordinatorNotice.Length > 0;
    public bool ThisTerminalOriginates => standing.ThisTerminalOriginates;

    /// <summary>
    /// Asks the coordinator who currently holds ownership so the context note can name it and the save
    /// affordance can be fenced the moment the card opens — which was only possible after a save had
    /// already been refused. Best effort: an unreadable
    /// answer leaves the shop alone rather than announcing an outage it has not experienced.
    /// </summary>
    public async Task RefreshStandingAsync(CancellationToken cancellationToken = default)
    {
        // Resuming on the captured context lets the standing be written and announced on the UI
        // thread.
        var observed = await Presentation.Localisation.OffThreadStanding
            .ReadAsync(writeOwnership, cancellationToken).ConfigureAwait(true);
        standing = observed;
        Notify(nameof(ThisTerminalOriginates));
        Notify(nameof(CoordinatorNotice));
        Notify(nameof(HasCoordinatorNotice));
    }

    /// <summary>
    /// The record this card is working on, shown above its own form while it is open — nothing the
    /// operator sees is hidden behind a screen of their own making.
    /// </summary>
    public PartyLinkViewModel? PartyLink { get; private set; }

    public bool HasPartyLink => PartyLink is not null;

    /// <summary>
    /// Called once by whoever listens: the window knows where its own button lives, this model
    /// does not.
    /// </summary>
    public void UsePartyLink(PartyLinkViewModel card)
    {
        ArgumentNullException.ThrowIfNull(card);
        PartyLink = card;
        Notify(nameof(PartyLink));
        Notify(nameof(HasPartyLink));
    }

    /// <summary>
    /// Opens the card for a new supplier, its name seeded from the text that was being searched
    /// when there is one. Only a new supplier may record an opening balance, and only where the
    /// money slice is there to post it.
    /// </summary>
    public void BeginNew(string? name = null)
    {
        editing = null;
        PartyLink?.Hide();
        Reset();
        NameField.Text = name ?? string.Empty;
        OfferTerms(0);
        selectedOpening = OpeningChoices.FirstOrDefault(choice => choice.Key == OpeningNone);
        offersOpening = money is not null;
        Open();
    }

    public void BeginEdit(TalroVia.Domain.Procurement.Supplier stored)
    {
        ArgumentNullException.ThrowIfNull(stored);
        editing = stored;
        _ = PartyLink?.ShowAsync(stored.Uid);
        // Reset runs after editing is set and before the fields are filled, so the values from a
        // previous supplier are cleared first.
        Reset();
        NameField.Text = stored.Name;
        PhoneField.Text = stored.PrimaryPhone.Typed;
        CityField.Text = stored.City;
        CompanyField.Text = stored.CompanyName;
        ContactField.Text = stored.ContactPerson;
        AddressField.Text = stored.Address;
        NtnField.Text = stored.Ntn;
        CodeField.Text = stored.Code ?? string.Empty;
        NoteField.Text = stored.Note;
        // The optional section starts expanded when any of its stored fields holds text, so an
        // edit never hides data the supplier already has.
        showsMore = new[] { stored.CompanyName, stored.ContactPerson, stored.Address, stored.Ntn, stored.Code ?? string.Empty, stored.Note }.Any(value => value.Length > 0);
        OfferTerms(stored.PaymentTermsDays);
        // An opening balance can only be recorded when creating; OffersOpening is also false
        // whenever IsEdit is true.
        offersOpening = false;
        Open();
    }

    /// <summary>
    /// Closing by command, exactly as the customer floor is closed: the bell summons and never dismisses, so
    /// the person who asked always has a way out that needs no pointer.
    /// </summary>
    public void Close()
    {
        if (!isOpen) return;
        isOpen = false;
        // Bumping the generation makes any duplicate lookup still running drop its answer.
        generation++;
        PartyLink?.Hide();
        LeaveQuestion.Dismiss();
        Notify(string.Empty);
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public void RequestClose()
    {
        if (!isOpen) return;
        // A second close request while the leave question is showing dismisses the question and
        // keeps the card open.
        if (LeaveQuestion.IsOpen) { LeaveQuestion.Dismiss(); return; }
        // The question's continuation does nothing; Close comes from the action given to
        // DraftLeaveQuestion in the constructor.
        if (IsDirty) { LeaveQuestion.Ask(() => { }); return; }
        Close();
    }

    /// <summary>
    /// The operator is asking to be let back out, not to be stopped: unsaved work is asked about and
    /// dropped only if they agree, and nothing is discarded until then.
    /// </summary>
    public void AskToLeave(Action proceed) => LeaveQuestion.Ask(proceed);

    public void ChooseExisting(Guid supplierUid)
    {
        Close();
        ExistingChosen?.Invoke(this, supplierUid);
    }

    public async Task CheckDuplicatesAsync()
    {
        if (!isOpen || actor() is not { } who) return;
        var name = NameField.Text.Trim();
        var phone = PhoneField.Text.Trim();
        // Every call bumps the generation, so an answer that comes back after a newer keystroke, a
        // close or a reopen is dropped at the check below; only the latest lookup may fill the
        // offers.
        var mine = ++generation;

        if (name.Length == 0 && phone.Length == 0)
        {
            ShowOffers([]);
            return;
        }

        var outcome = await Task.Run(() => administration.Duplicates.InvokeAsync(
            who, new SupplierDuplicateQuestion(name, phone, editing?.Uid ?? Guid.Empty))).ConfigureAwait(true);

        // Close, Open and a successful save also bump the generation, so an old answer must match
        // both the number and the open state before it replaces the offers.
        if (mine != generation || !isOpen) return;
        ShowOffers(outcome.Verdict == GuardVerdict.Executed ? outcome.Result.Items : []);
    }

    public async Task<bool> SaveAsync()
    {
        if (!isOpen || isSaving) return false;

        var fieldsAreValid = InputForm.Check([NameField, PhoneField, CityField, CompanyField, ContactField,
            AddressField, NtnField, CodeField, NoteField]);
        // Either the person says who this is, or there is no supplier at all: the bill would have nothing to
        // be written on.
        if (fieldsAreValid && NameField.Text.Trim().Length == 0 && PhoneField.Text.Trim().Length == 0)
        {
            NameField.Refuse(localiser.Text(SuppliersPageStringKeys.ErrorNameOrPhone));
            NameField.RequestFocus();
            fieldsAreValid = false;
        }

        // Stays 0 unless a positive amount passed validation, so the posting step below is skipped
        // when "none" is chosen or the supplier is being edited.
        var openingScaled = 0L;
        if (fieldsAreValid && HasOpeningAmount)
        {
            if (OpeningAmountField.Check().Blocks) fieldsAreValid = false;
            else if (!OpeningAmountField.TryGetMoney(currency, out var opening) || opening.ScaledUnits <= 0)
            {
                OpeningAmountField.Refuse(localiser.Text(SuppliersPageStringKeys.OpeningAmountRequired));
                fieldsAreValid = false;
            }
            else openingScaled = opening.ScaledUnits;
        }

        if (!fieldsAreValid)
        {
            Notify(string.Empty);
            return false;
        }

        if (actor() is not { } who)
        {
            notifier.Warning(localiser.Text(SuppliersPageStringKeys.ErrorPermission));
            Notify(string.Empty);
            return false;
        }

        isSaving = true;
        Notify(string.Empty);
        try
        {
            // Only new suppliers are checked against duplicates; an edit saves straight through.
            if (!IsEdit && !await ProceedPastOffersAsync(who).ConfigureAwait(true))
                return false;

            var request = Request();
            var outcome = await Task.Run(() => administration.Save.InvokeAsync(who, request)).ConfigureAwait(true);
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                notifier.Warning(RefusedText(outcome.Verdict));
                return false;
            }

            if (outcome.Result.Verdict != SupplierVerdict.Applied)
            {
                switch (outcome.Result.Verdict)
                {
                    case SupplierVerdict.CodeTaken:
                        showsMore = true;
                        CodeField.Refuse(localiser.Text(SuppliersPageStringKeys.ErrorCodeTaken));
                        CodeField.RequestFocus();
                        break;
                    case SupplierVerdict.UnknownSupplier:
                        notifier.Warning(localiser.Text(SuppliersPageStringKeys.ErrorUnknown));
                        break;
                    default:
                        NameField.Refuse(localiser.Text(SuppliersPageStringKeys.ErrorNameOrPhone));
                        NameField.RequestFocus();
                        break;
                }
                return false;
            }

            var uid = outcome.Result.SupplierUid;
            var name = DisplayNameOf(request);
            var created = !IsEdit;
            // The opening balance is posted only after the supplier exists, because it needs the
            // new uid; if the posting is refused the supplier stays saved and only a warning is
            // shown.
            if (created && openingScaled > 0 && money is not null)
                await PostOpeningAsync(who, uid, name, openingScaled).ConfigureAwait(true);

            notifier.Info(localiser.Text(created ? SuppliersPageStringKeys.ToastAdded : SuppliersPageStringKeys.ToastSaved,
                new Dictionary<string, string> { ["name"] = name }));
            // The card is marked closed and the generation bumped before Closed and Created or
            // Saved are raised, so a handler that reopens the card sees a closed one, and a late
            // duplicate answer is ignored.
            isOpen = false;
            generation++;
            PartyLink?.Hide();
            isSaving = false;
            Notify(string.Empty);
            Closed?.Invoke(this, EventArgs.Empty);
            (created ? Created : Saved)?.Invoke(this, new SupplierCreated(uid, name));
            return true;
        }
        finally
        {
            // This also runs on the success path; the flag is cleared both there and here so
            // listeners never see a saving card after it has closed.
            isSaving = false;
            Notify(string.Empty);
        }
    }

    protected override void Resolve()
    {
        Words = SuppliersPageStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        KeyEscape = localiser.Text(StringKeys.SalesKeyEscape);
        OpeningChoices.Clear();
        OpeningChoices.Add(new SupplierOption(OpeningNone, localiser.Text(SuppliersPageStringKeys.OpeningNone)));
        OpeningChoices.Add(new SupplierOption(OpeningOwe, localiser.Text(SuppliersPageStringKeys.OpeningOwe)));
        OpeningChoices.Add(new SupplierOption(OpeningOwed, localiser.Text(SuppliersPageStringKeys.OpeningOwed)));
        // The opening choices are rebuilt with new objects when the language changes, so the
        // selection is matched again by key; it falls back to "none" the first time through.
        selectedOpening = OpeningChoices.FirstOrDefault(choice => choice.Key == (selectedOpening?.Key ?? OpeningNone));
        // The terms list is rebuilt the same way, keeping the chosen number of days; the prefix is
        // skipped before the days are parsed.
        if (selectedTerms is not null && int.TryParse(selectedTerms.Key.AsSpan(TermsPrefix.Length), out var days))
            OfferTerms(days);
    }

    /// <summary>
    /// The evidence is shown once and acted on never: Save is the way past it, because declining landed
    /// nowhere useful (the "Yes said" dead-end on 15/05) and re-running the suggestion lookup unprompted
    /// is the "nagging process" of the North Star — made worse by firing mid-keystroke while the operator
    /// was still typing. The question is asked once,
    /// when the person has finished and would carry that name into every ledger, and only when there is
    /// something to show. Editing is never asked: an update is a correction to what is already there.
    /// </summary>
    private async Task<bool> ProceedPastOffersAsync(UserActor who)
    {
        var key = NameField.Text.Trim() + "|" + PhoneField.Text.Trim();
        var outcome = await Task.Run(() => administration.Duplicates.InvokeAsync(
            who, new SupplierDuplicateQuestion(NameField.Text.Trim(), PhoneField.Text.Trim(), Guid.Empty))).ConfigureAwait(true);
        // With no matches, or a lookup the guard did not apply, the save goes ahead; a failed
        // duplicate check never blocks a supplier from being created.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result.Items.Count == 0)
        {
            ShowOffers([]);
            return true;
        }
        // The key joins trimmed name and phone, so the same pair saved twice goes through on the
        // second Save; changing either one makes a new key and the matches are shown again before
        // the save is allowed.
        if (offeredFor == key) return true;
        ShowOffers(outcome.Result.Items);
        offeredFor = key;
        return false;
    }

    private async Task PostOpeningAsync(UserActor who, Guid uid, string name, long scaledUnits)
    {
        // Choosing "owe" posts the amount as a credit to the supplier; "owed" posts it as a debit.
        var credit = SelectedOpening?.Key == OpeningOwe;
        var result = await money!.PostOpeningBalanceAsync(
            who, uid, Money.FromScaledUnits(scaledUnits, currency), credit, now(), CancellationToken.None).ConfigureAwait(true);
        if (result == SupplierOpeningResult.Applied) return;

        var reason = result switch
        {
            SupplierOpeningResult.AlreadySet => SuppliersPageStringKeys.OpeningRefusedSet,
            SupplierOpeningResult.NotPermitted => SuppliersPageStringKeys.OpeningRefusedPermission,
            _ => SuppliersPageStringKeys.OpeningRefusedFailed,
        };
        notifier.Warning(localiser.Text(SuppliersPageStringKeys.OpeningRefusedLead,
            new Dictionary<string, string> { ["name"] = name }) + " " + localiser.Text(reason));
    }

    private SaveSupplier Request()
    {
        var days = TermsDays();

        // What this card does not own is carried through untouched from the stored record, exactly as the
        // customer card carries a monthly rate it does not own: dropping it would quietly revert something
        // another screen put there.
        return new SaveSupplier(
            editing?.Uid ?? Guid.Empty,
            CodeField.Text.Trim(),
            NameField.Text.Trim(),
            editing?.NameUrdu ?? string.Empty,
            CompanyField.Text.Trim(),
            ContactField.Text.Trim(),
            PhoneField.Text.Trim(),
            editing?.Email ?? string.Empty,
            AddressField.Text.Trim(),
            CityField.Text.Trim(),
            NtnField.Text.Trim(),
            editing?.Strn ?? string.Empty,
            days,
            editing?.CreditLimitScaledUnits ?? 0,
            NoteField.Text.Trim());
    }

    private int TermsDays()
    {
        var option = selectedTerms;
        // If no terms option is selected, or its key does not parse, the days fall back to 0,
        // which is shown as the "delivery" choice.
        return option is not null && int.TryParse(option.Key.AsSpan(TermsPrefix.Length), out var days) ? days : 0;
    }

    private static string DisplayNameOf(SaveSupplier request) =>
        request.Name.Length > 0 ? request.Name : request.Phone;

    private void OfferTerms(int selectedDays)
    {
        TermsChoices.Clear();
        foreach (var days in PresetDays) TermsChoices.Add(TermsOption(days));
        // A stored term that is not one of the presets, for example 45 days, is added as an extra
        // choice so the edit can select it; 0 is always a preset.
        if (!PresetDays.Contains(selectedDays) && selectedDays > 0) TermsChoices.Add(TermsOption(selectedDays));
        // First never fails for a non-negative value, because the selected days are always in the
        // list by now; a negative value has no matching key and would throw.
        selectedTerms = TermsChoices.First(option => option.Key == TermsPrefix + selectedDays.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Notify(nameof(SelectedTerms));
    }

    private SupplierOption TermsOption(int days) => new(
        TermsPrefix + days.ToString(System.Globalization.CultureInfo.InvariantCulture),
        days == 0
            ? localiser.Text(SuppliersPageStringKeys.TermsChoiceDelivery)
            : localiser.Plural(SuppliersPageStringKeys.TermsDays, days,
                new Dictionary<string, string> { ["count"] = formatter.Count(days) }));

    private void Reset()
    {
        foreach (var field in new[] { NameField, PhoneField, CityField, CompanyField, ContactField, AddressField,
                     NtnField, CodeField, NoteField, OpeningAmountField })
            field.Clear();
        offeredFor = string.Empty;
        showsMore = false;
        Offers.Clear();
        isSaving = false;
        // Refreshed here so the very first save of this card never pays a coordinator round trip
        // inside the save itself. Best effort, like the rest of this card's references.
        standing = writeOwnership?.Read()
            ?? TalroVia.Application.Network.CoordinatorStanding.Solo;
    }

    /// <summary>
    /// What a save would carry, as one comparable string: two of these are the same edit when they are
    /// the same text, wherever the two were read.
    /// </summary>
    private string Signature() =>
        string.Join('\u001f', NameField.Text, PhoneField.Text, CityField.Text, CompanyField.Text,
            ContactField.Text, AddressField.Text, NtnField.Text, CodeField.Text, NoteField.Text,
            OpeningAmountField.Text, selectedTerms?.Key, selectedOpening?.Key);

    private void Open()
    {
        isOpen = true;
        generation++;
        baseline = Signature();
        Notify(string.Empty);
        Opened?.Invoke(this, EventArgs.Empty);
    }

    private void ShowOffers(IReadOnlyList<SupplierMatch> matches)
    {
        Offers.Clear();
        foreach (var match in matches)
        {
            var reason = localiser.Text(match.Reason == SupplierDuplicateReason.SamePhone
                ? SuppliersPageStringKeys.DuplicatePhone : SuppliersPageStringKeys.DuplicateName);
            if (match.IsArchived) reason += " " + localiser.Text(SuppliersPageStringKeys.DuplicateArchived);
            var replacements = new Dictionary<string, string> { ["name"] = match.Name };
            Offers.Add(new SupplierOffer(
                match.SupplierUid,
                localiser.Text(SuppliersPageStringKeys.DuplicateLead, replacements),
                reason,
                localiser.Text(SuppliersPageStringKeys.DuplicateOpen, replacements)));
        }
        Notify(nameof(HasOffers));
    }

    // A refused write says *why it was refused*, and says the same thing on every screen that was ever
    // taught a different sentence: the coordinator's standing is resolved once, here, rather than each
    // caller deciding its own words for it.
    private string RefusedText(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.NotCoordinator
            => CoordinatorSentence.For(standing, localiser),
        GuardVerdict.LicenceLocked
            => localiser.Text(AccessStringKeys.LockedBackOffice),
        _ => localiser.Text(SuppliersPageStringKeys.ErrorPermission),
    };
}
