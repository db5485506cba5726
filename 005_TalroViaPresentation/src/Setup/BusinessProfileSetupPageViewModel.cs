/*
 * Backs the setup page for the shop's business profile. It draws together the shop record, display
 * formats, business facts, rounding and, optionally, pages in menu, and shows them as rows, choice
 * fields and dialogs with a single save and discard. The constructor registers a row for each spec
 * and binds each ChoiceField to a getter and setter on formats or rounding. It also subscribes to
 * each source's Edited event, so every edit runs Changed, which resyncs option lists, announces
 * derived readings and reevaluates the edit state. One activeDialog slot holds whichever logo,
 * type-chooser or consequence dialog is open. SaveCoreAsync asks the rounding confirmation first,
 * then saves each source in turn and adds up their applied, refused and denied counts, while
 * Resolve rebuilds the localised word table the view reads by key.
 */
using System.Collections.Generic;

namespace TalroVia.Presentation.Setup;

using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Onboarding.Access;
using TalroVia.Application.Settings;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

/// <summary>The Business surface — name, address and contact, then the licence of the type;
/// optional logo, tax registration and live warnings.</summary>
public sealed class BusinessProfileSetupPageViewModel : SettingsPageViewModel
{
    /// <summary>
    /// These are the option values of the clock choice. The setter maps only an exact ordinal "12"
    /// to the twelve-hour clock, so any other value, including "24", turns it off.
    /// </summary>
    private const string TwelveHourValue = "12";
    private const string TwentyFourHourValue = "24";

    /// <summary>
    /// Both flags are fixed at construction. showsType decides the tab set, whether pages in menu
    /// can appear and whether OpenTypeChange does anything. showsLogo gates OpenLogo and is passed
    /// on to the spec list.
    /// </summary>
    private readonly bool showsType;
    private readonly bool showsLogo;

    /// <summary>
    /// Holds rows by the short key from AliasOf and is filled by Register in the constructor. An id
    /// with no alias keeps its full id as key, and a later row with the same key replaces the
    /// earlier one.
    /// </summary>
    private readonly Dictionary<string, SettingRowViewModel> rowByAlias = new(System.StringComparer.Ordinal);

    /// <summary>
    /// Holds the one open dialog, or null when none is open. LogoDialog, TypeChooser, Consequence
    /// and the open flags are all read from its runtime type, so it is set only through SetDialog,
    /// which announces them all.
    /// </summary>
    private object? activeDialog;
    /// <summary>
    /// Empty means there is no type-change outcome to show; HasTypeStatus tests its length.
    /// </summary>
    private string typeStatus = string.Empty;
    /// <summary>
    /// Resolve replaces this table as a whole rather than changing it, so a reader holding the old
    /// table keeps the old wording until Words is read again.
    /// </summary>
    private IReadOnlyDictionary<string, string> words = new Dictionary<string, string>(System.StringComparer.Ordinal);

    public BusinessProfileSetupPageViewModel(ILocaliser localiser,
        SetupNavigator navigator,
        ShopSettingsViewModel shop,
        FormatSettingsViewModel formats,
        BusinessFacts facts,
        RoundingSettingsViewModel rounding,
        CountrySettingViewModel? country,
        bool showsType,
        bool showsLogo,
        PagesInMenuViewModel? pagesInMenu = null)
        : base(localiser, NavigationDestination.SetupBusiness, SetupStringKeys.MenuBusiness, navigator)
    {
        // Shop, formats, facts and rounding are required and throw ArgumentNullException when
        // null. Country and pagesInMenu may be null, which HasCountry and ShowsPages then report.
        System.ArgumentNullException.ThrowIfNull(shop);
        System.ArgumentNullException.ThrowIfNull(formats);
        System.ArgumentNullException.ThrowIfNull(facts);
        System.ArgumentNullException.ThrowIfNull(rounding);

        Shop = shop;
        Formats = formats;
        Facts = facts;
        Rounding = rounding;
        Country = country;

        this.showsType = showsType;
        this.showsLogo = showsLogo;
        // Pages in menu is kept only when the type is shown, a model was passed and it has
        // choices. Otherwise it is null, which hides the card, leaves out its spec, skips its edit
        // subscription and skips its save.
        PagesInMenu = showsType && pagesInMenu is not null && pagesInMenu.HasChoices ? pagesInMenu : null;

        // Each ChoiceField pairs a getter and a setter over one property of formats or rounding,
        // so picking an option writes straight to that model. The option lists themselves come
        // from SyncChoices.
        PresentationChoice = new ChoiceField(() => formats.Presentation, value => formats.Presentation = value);
        GroupingChoice = new ChoiceField(() => formats.Grouping, value => formats.Grouping = value);
        SymbolChoice = new ChoiceField(() => formats.CurrencySymbol, value => formats.CurrencySymbol = value);
        NegativeChoice = new ChoiceField(() => formats.Negative, value => formats.Negative = value);
        DateChoice = new ChoiceField(() => formats.DatePattern, value => formats.DatePattern = value);
        WeekChoice = new ChoiceField(() => formats.WeekStart, value => formats.WeekStart = value);
        // Display decimals is a number carried as text. The getter prints it with the invariant
        // culture and the setter parses it back: "3" sets 3, while text that is not an integer
        // leaves the count unchanged.
        DecimalsChoice = new ChoiceField(() => formats.DisplayDecimals.ToString(System.Globalization.CultureInfo.InvariantCulture),
            value =>
            {
                if (long.TryParse(value, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var count))
                {
                    formats.DisplayDecimals = count;
                }
            });
        ClockChoice = new ChoiceField(() => formats.TwelveHourClock ? TwelveHourValue : TwentyFourHourValue,
            value => formats.TwelveHourClock = string.Equals(value, TwelveHourValue, System.StringComparison.Ordinal));
        DocumentLanguageChoice = new ChoiceField(() => formats.DocumentLanguage, value => formats.DocumentLanguage = value);
        BilingualChoice = new ChoiceField(() => formats.BilingualArrangement, value => formats.BilingualArrangement = value);
        DecimalSeparatorChoice = new ChoiceField(() => formats.DecimalSeparator, value => formats.DecimalSeparator = value);
        GroupSeparatorChoice = new ChoiceField(() => formats.GroupSeparator, value => formats.GroupSeparator = value);
        RoundChoice = new ChoiceField(() => rounding.Step, value => rounding.Step = value);
        RoundDirectionChoice = new ChoiceField(() => rounding.Direction, value => rounding.Direction = value);

        // The tabs depend on showsType. The specs also depend on showsLogo, on whether sales tax
        // is shown, on whether a document-language choice exists and on whether pages in menu
        // passed the check above, so these flags fix which rows exist for the page's lifetime.
        DeclareTabs([.. BusinessProfileSpecs.Tabs(showsType)]);

        foreach (var spec in BusinessProfileSpecs.For(
            showsType, showsLogo, facts.ShowsSalesTax, formats.HasDocumentLanguageChoice,
            showsPages: PagesInMenu is not null))
        {
            Register(spec);
        }

        if (PagesInMenu is not null)
        {
            PagesInMenu.Edited += (_, _) => Changed();
        }

        // The shop is no notifier of its own: its logo's picture is announced here as it is edited.
        shop.Edited += (_, _) => { Notify(nameof(LogoPreview)); Changed(); };
        // Edits to formats, facts and rounding all run the same Changed refresh. A question raised
        // by the facts opens a confirmation through OnAsk.
        formats.Edited += (_, _) => Changed();
        facts.Edited += (_, _) => Changed();
        rounding.Edited += (_, _) => Changed();
        facts.AskRequested += OnAsk;
        // Typing in one of these fact inputs runs only TextEdited, which reevaluates the edit
        // state when the Text property changed, rather than a full Changed.
        facts.TaxNumber.PropertyChanged += (_, e) => TextEdited(e.PropertyName);
        facts.SalesTaxNumber.PropertyChanged += (_, e) => TextEdited(e.PropertyName);
        facts.DrugLicenceNumber.PropertyChanged += (_, e) => TextEdited(e.PropertyName);
        facts.PharmacistName.PropertyChanged += (_, e) => TextEdited(e.PropertyName);
        facts.PharmacistRegistrationNumber.PropertyChanged += (_, e) => TextEdited(e.PropertyName);
        // The reload is registered to run when the page is shown. Initialise runs after every row
        // is registered, and SyncChoices then gives each choice field its first option list.
        RefreshWhenShown(() => LoadAsync());
        Initialise();
        SyncChoices();
    }

    /// <summary>Reads the shop's saved profile and refreshes what depends on it.</summary>
    public Task LoadAsync(CancellationToken cancellationToken = default) =>
        this.LoadPageAwaitingAsync<ShopReading>(() => Shop.ReadAsync(cancellationToken), reading =>
        {
            // The steps run in this order because the pages, keys and pharmacy and tax visibility
            // read the saved type and permission. ShowsTaxRegistration is announced only after
            // RefreshPermission, since it reads Facts.MayChangeTax.
            Shop.Apply(reading);
            PagesInMenu?.Reload();
            RefreshKeys();
            Notify(nameof(ShowsPharmacyLicence));
            Facts.RefreshPermission();
            Notify(nameof(ShowsTaxRegistration));
        }, cancellationToken);

    // ------------------------------------------------------------------ readings

    public ShopSettingsViewModel Shop { get; }

    public FormatSettingsViewModel Formats { get; }

    public BusinessFacts Facts { get; }

    public RoundingSettingsViewModel Rounding { get; }

    public CountrySettingViewModel? Country { get; }

    /// <summary>Pages in menu — a choice of only what the chosen type has. Null when not shown.</summary>
    public PagesInMenuViewModel? PagesInMenu { get; }

    /// <summary>
    /// Mirrors the constructor's decision on PagesInMenu.
    /// </summary>
    public bool ShowsPages => PagesInMenu is not null;

    public bool HasCountry => Country is not null;

    public bool ShowsLogo => showsLogo;

    /// <summary>The shop's logo as the 80 mm receipt prints it; none without a logo.</summary>
    public Avalonia.Media.IImage? LogoPreview => Shop.LogoPreview;

    public bool ShowsSalesTax => Facts.ShowsSalesTax;

    public bool ShowsTaxRegistration => Facts.MayChangeTax;

    // Bound two-way by the self-charging switch; writes through Facts.
    public bool ChargesSalesTax { get => Facts.ChargesSalesTax; set => Facts.ChargesSalesTax = value; }

    /// <summary>
    /// Reads the saved type rather than a pending choice, which is why LoadAsync and Changed
    /// announce it again.
    /// </summary>
    public bool ShowsPharmacyLicence => BusinessTypes.ShowsPharmacyFields(Shop.SavedBusinessType);

    public bool ShowsDocumentLanguage => Formats.HasDocumentLanguageChoice;

    /// <summary>
    /// The negation of ShowsDocumentLanguage, for the view's other branch.
    /// </summary>
    public bool ShowsDocumentLanguageOnly => !Formats.HasDocumentLanguageChoice;

    public bool ShowsRoundDirection => Rounding.ShowsDirection;

    public IReadOnlyDictionary<string, string> Words => words;

    public IReadOnlyDictionary<string, SettingRowViewModel> RowBy => rowByAlias;

    public ChoiceField PresentationChoice { get; }

    public ChoiceField GroupingChoice { get; }

    public ChoiceField SymbolChoice { get; }

    public ChoiceField NegativeChoice { get; }

    public ChoiceField DateChoice { get; }

    public ChoiceField WeekChoice { get; }

    public ChoiceField DecimalsChoice { get; }

    public ChoiceField ClockChoice { get; }

    public ChoiceField DocumentLanguageChoice { get; }

    public ChoiceField BilingualChoice { get; }

    public ChoiceField DecimalSeparatorChoice { get; }

    public ChoiceField GroupSeparatorChoice { get; }

    public ChoiceField RoundChoice { get; }

    public ChoiceField RoundDirectionChoice { get; }

    // ------------------------------------------------------------------ the type card

    // False until a type has been chosen.
    public bool HasType => Shop.SavedBusinessType != BusinessType.Unspecified;

    // The saved type's own name, or the no-type line before one is chosen.
    public string TypeName => HasType
        ? Localiser.Text(ResourceKey.For(BusinessTypes.ResourceKeyOf(Shop.SavedBusinessType)))
        : Localiser.Text(SetupBusinessStringKeys.TypeNotChosen);

    // The bit of domain behaviour the type switches on.
    public string TypeEffect => HasType
        ? Localiser.Text(SettingsStringKeys.BusinessTypeEffect(Shop.SavedBusinessType))
        : Localiser.Text(SetupBusinessStringKeys.TypeNotChosenNote);

    // The last change's outcome — shown where the type card stands when the change closes.
    public string TypeStatus => typeStatus;

    /// <summary>
    /// Becomes true once ApplyTypeChangeAsync has left a status line behind.
    /// </summary>
    public bool HasTypeStatus => typeStatus.Length > 0;

    // What a type change keeps; what would change is BusinessTypeChangeText's.
    public IReadOnlyList<DoDontItem> TypeKeeps =>
    [
        new(Localiser.Text(SetupBusinessStringKeys.TypeKeepsProducts), null),
        new(Localiser.Text(SetupBusinessStringKeys.TypeKeepsSales), null),
        new(Localiser.Text(SetupBusinessStringKeys.TypeKeepsOwn), null),
        new(Localiser.Text(SetupBusinessStringKeys.TypeKeepsAdded), null),
    ];

    // What the current formatting looks like — one example of amount, date and time.
    public string LooksLikeExample => Localiser.Text(SetupBusinessStringKeys.LooksLike, new Dictionary<string, string>(System.StringComparer.Ordinal)
    {
        ["amount"] = Formats.AmountPreview,
        ["date"] = Formats.DatePreview,
        ["time"] = Formats.TimePreview,
    });

    /// <summary>
    /// The refusal note is read straight through from Facts, so the view sees a new value only when
    /// Changed announces it.
    /// </summary>
    public string RefusalNote => Facts.RefusalNote;

    public bool HasRefusalNote => Facts.RefusalNote.Length > 0;

    // The shop's and the branch code's status lines, joined.
    public string ShopNote => string.Join(" ", new[] { Shop.Status, Shop.BranchStatus }.Where(text => !string.IsNullOrWhiteSpace(text)));

    /// <summary>
    /// For example, a Status of "Saved." with an empty BranchStatus gives "Saved.". When both are
    /// blank the note is empty and this is false.
    /// </summary>
    public bool HasShopNote => ShopNote.Length > 0;

    // ------------------------------------------------------------------ the dialogs

    public BusinessLogoDialogViewModel? LogoDialog => activeDialog as BusinessLogoDialogViewModel;

    public BusinessTypeChooserViewModel? TypeChooser => activeDialog as BusinessTypeChooserViewModel;

    public BusinessConsequenceViewModel? Consequence => activeDialog as BusinessConsequenceViewModel;

    public bool IsLogoDialogOpen => activeDialog is BusinessLogoDialogViewModel;

    public bool IsTypeChooserOpen => activeDialog is BusinessTypeChooserViewModel;

    public bool IsConsequenceOpen => activeDialog is BusinessConsequenceViewModel;

    public bool IsAnyDialogOpen => activeDialog is not null;

    /// <summary>
    /// The logo dialog is 760 wide; every other dialog, and the case with no dialog, gets 600.
    /// </summary>
    public double DialogMaxWidth => activeDialog is BusinessLogoDialogViewModel ? 760 : 600;

    /// <summary>
    /// A consequence dialog keeps its title on its inner dialog. With no dialog open the name is
    /// empty.
    /// </summary>
    public string DialogAccessibleName => activeDialog switch
    {
        BusinessLogoDialogViewModel m => m.Title,
        BusinessTypeChooserViewModel m => m.Title,
        BusinessConsequenceViewModel m => m.Dialog.Title,
        _ => string.Empty,
    };

    /// <summary>
    /// Tells the base page a dialog is open, under exactly the same test as IsAnyDialogOpen.
    /// </summary>
    protected override bool IsDialogOpen => activeDialog is not null;

    // The bilingual arrangement's pending edit counts alongside the format keys' own.
    protected override int OtherEditCount =>
        Formats.IsPending("documents.bilingual_arrangement") ? 1 : 0;

    // ------------------------------------------------------------------ commands

    public void OpenLogo()
    {
        // Does nothing when the logo is hidden or another dialog is open, so a dialog in progress
        // is never replaced from here. The new dialog gets CloseDialog as its close callback and
        // the page's escape key as CancelKey.
        if (!showsLogo || activeDialog is not null)
        {
            return;
        }

        SetDialog(new BusinessLogoDialogViewModel(Localiser, Shop, CloseDialog) { CancelKey = EscapeKey });
    }

    /// <summary>
    /// Delegates to the shop. The logo row's pending state and the save condition both read
    /// Shop.IsLogoEdited.
    /// </summary>
    public void RemoveLogo() => Shop.RemoveLogo();

    /// <summary>
    /// Uses the same guard as OpenLogo, keyed on showsType. The chooser starts from the saved type
    /// and hands its pick to ConfirmTypeChange, which replaces the chooser with the consequence
    /// dialog.
    /// </summary>
    public void OpenTypeChange()
    {
        if (!showsType || activeDialog is not null)
        {
            return;
        }

        SetDialog(new BusinessTypeChooserViewModel(
            Localiser,
            Shop.SavedBusinessType,
            ConfirmTypeChange,
            CloseDialog));
    }

    /// <summary>
    /// Routes to the open dialog's own Cancel so that dialog's cancel handling runs. With no dialog
    /// open nothing happens.
    /// </summary>
    public void DismissDialog()
    {
        switch (activeDialog)
        {
            case BusinessLogoDialogViewModel logo:
                logo.Cancel();
                break;

            case BusinessTypeChooserViewModel chooser:
                chooser.Cancel();
                break;

            case BusinessConsequenceViewModel consequence:
                consequence.Dialog.Cancel();
                break;
        }
    }

    /// <summary>
    /// Announces every property derived from activeDialog on each call, whichever dialog was set or
    /// cleared.
    /// </summary>
    private void SetDialog(object? dialog)
    {
        activeDialog = dialog;
        Notify(nameof(LogoDialog));
        Notify(nameof(TypeChooser));
        Notify(nameof(Consequence));
        Notify(nameof(IsLogoDialogOpen));
        Notify(nameof(IsTypeChooserOpen));
        Notify(nameof(IsConsequenceOpen));
        Notify(nameof(IsAnyDialogOpen));
        Notify(nameof(DialogMaxWidth));
        Notify(nameof(DialogAccessibleName));
    }

    /// <summary>
    /// Serves as the close callback for the logo dialog, the chooser and the type and fact
    /// consequence dialogs. After clearing the dialog it runs Changed so every derived reading is
    /// announced afresh.
    /// </summary>
    private void CloseDialog()
    {
        SetDialog(null);
        Changed();
    }

    // The type dialog names what the change to the target type changes and what it keeps;
    // the change list is BusinessTypeChangeText's, shared with Settings.
    private void ConfirmTypeChange(BusinessType target)
    {
        // The target's name fills the title and the confirm button. A from name exists only once a
        // type is saved; without it the title uses the single-placeholder form and the keep-button
        // text is null.
        var targetName = Localiser.Text(ResourceKey.For(BusinessTypes.ResourceKeyOf(target)));
        string? fromName = HasType ? Localiser.Text(ResourceKey.For(BusinessTypes.ResourceKeyOf(Shop.SavedBusinessType))) : null;
        var title = fromName is null
            ? Localiser.Text(SetupBusinessStringKeys.ConfirmTitle, Named("type", targetName))
            : Localiser.Text(SetupBusinessStringKeys.ConfirmTitleFrom, new Dictionary<string, string>(System.StringComparer.Ordinal)
            {
                ["from"] = fromName,
                ["to"] = targetName,
            });

        // The change notes come from the summary between the saved type and the target, together
        // with the target's effect line.
        var changeNotes = BusinessTypeChangeText.Describe(
            Localiser, BusinessTypeChangeSummary.Between(Shop.SavedBusinessType, target),
            Localiser.Text(SettingsStringKeys.BusinessTypeEffect(target)));

        var content = new ConsequenceDialogContent(
            title,
            Localiser.Text(SetupBusinessStringKeys.ConfirmNote),
            Localiser.Text(SetupBusinessStringKeys.ConfirmGo, Named("type", targetName)),
            fromName is null ? null : Localiser.Text(SetupBusinessStringKeys.ConfirmKeep, Named("type", fromName)),
            Localiser.Text(SetupBusinessStringKeys.ConfirmAcknowledge),
            Localiser.Text(SetupBusinessStringKeys.ConfirmWord));

        // Confirming runs the type change; cancelling only closes, leaving the saved type as it
        // was.
        var inner = new ConsequenceDialogViewModel(
            Localiser,
            content,
            () => ApplyTypeChangeAsync(target),
            CloseDialog);

        SetDialog(new BusinessConsequenceViewModel(
            inner,
            Localiser.Text(SetupPartsStringKeys.DoDontChanges),
            changeNotes,
            Localiser.Text(SetupPartsStringKeys.DoDontKeeps),
            TypeKeeps,
            EscapeKey));
    }

    private async Task ApplyTypeChangeAsync(BusinessType target)
    {
        // ConfigureAwait(true) resumes on the captured synchronization context, so the refreshes
        // and notifications below run there.
        var verdict = await Shop.ChangeBusinessTypeAsync(target).ConfigureAwait(true);
        // Pages, keys and the tax permission read the type, so they follow the change as in LoadAsync.
        PagesInMenu?.Reload();
        RefreshKeys();
        Facts.RefreshPermission();
        Notify(nameof(ShowsTaxRegistration));
        // The status stays empty only when the change succeeded and Announce returned true for the
        // shop's status. A failed change, or a status Announce did not take, stays on the type
        // card.
        typeStatus = verdict && Announce(Shop.Status) ? string.Empty : Shop.Status;
        SetDialog(null);
        Changed();
    }

    // Asks whether the rounding change may be applied; true on confirm, false on cancel.
    private Task<bool> AskRoundingAsync(IReadOnlyList<ResourceKey> lines)
    {
        // RunContinuationsAsynchronously keeps the awaiting save from resuming inside the dialog's
        // button callback, so SetDialog(null) finishes first. TrySetResult makes any later confirm
        // or cancel a no-op.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var content = new ConsequenceDialogContent(
            Localiser.Text(SetupBusinessStringKeys.RoundApplyTitle),
            Localiser.Text(SetupBusinessStringKeys.RoundApplyIntro),
            Localiser.Text(SetupBusinessStringKeys.RoundApplyConfirm),
            Localiser.Text(SetupBusinessStringKeys.RoundApplyCancel));

        var dialog = new ConsequenceDialogViewModel(
            Localiser,
            content,
            () =>
            {
                SetDialog(null);
                completion.TrySetResult(true);
                return Task.CompletedTask;
            },
            () =>
            {
                SetDialog(null);
                completion.TrySetResult(false);
            });

        // Each confirmation line becomes a change item, and the single keeps item is the fixed
        // rounding note. The returned task completes only when one of the two callbacks runs.
        SetDialog(new BusinessConsequenceViewModel(
            dialog,
            Localiser.Text(SetupPartsStringKeys.DoDontChanges),
            [.. lines.Select(line => new DoDontItem(Localiser.Text(line), null))],
            Localiser.Text(SetupPartsStringKeys.DoDontKeeps),
            [new DoDontItem(Localiser.Text(SetupBusinessStringKeys.RoundApplyKeeps), null)],
            EscapeKey));
        return completion.Task;
    }

    // A fact asked for confirmation: name the setting and what the answer changes, and
    // offer accept or revert.
    private void OnAsk(object? sender, BusinessFactAsk ask)
    {
        // Only the time-zone and registration-status ids are matched by name. Any other asked id
        // is described as the business-day boundary setting.
        var definition = ask.SettingId switch
        {
            "business.timezone" => (SettingDefinition)SettingsCatalog.BusinessTimeZoneId,
            "tax.registration_status" => SettingsCatalog.TaxRegistrationStatus,
            _ => SettingsCatalog.BusinessDayBoundaryMinutes,
        };
        var settingName = Localiser.Text(SettingsStringKeys.Label(definition));
        var title = Localiser.Text(SetupBusinessStringKeys.AskTitle, Named("name", settingName));
        // A definition with no consequence text gives an empty body.
        var body = SettingsStringKeys.Consequence(definition) is { } consequence
            ? Localiser.Text(consequence)
            : string.Empty;
        // The last flag is true only for a setting whose consequence class is irreversible.
        var content = new ConsequenceDialogContent(
            title,
            body,
            Localiser.Text(SetupBusinessStringKeys.AskGo),
            Localiser.Text(SetupBusinessStringKeys.AskKeep),
            Localiser.Text(SetupBusinessStringKeys.AskAcknowledge, Named("name", settingName)),
            null,
            definition.Consequence == ConsequenceClass.Irreversible);
        var inner = new ConsequenceDialogViewModel(
            Localiser,
            content,
            () =>
            {
                // Accepting keeps the answer, and cancelling reverts it through the ask itself.
                // Both paths close through CloseDialog, which also runs Changed.
                Facts.Accept(ask.SettingId);
                CloseDialog();
                return Task.CompletedTask;
            },
            () =>
            {
                Facts.Revert(ask);
                CloseDialog();
            });

        // Fact questions have no change or keep lists, so both headings and both lists are empty.
        SetDialog(new BusinessConsequenceViewModel(
            inner,
            string.Empty,
            [],
            string.Empty,
            [],
            EscapeKey));
    }

    /// <summary>Re-reads everything country-dependent — the tax wording, the trigger word — for a
    /// newly chosen country whose save has now landed. Clears every pending edit first: they were
    /// declared against the old country, and the new one's own facts are what should show now.</summary>
    public void AfterCountryChanged()
    {
        // Formats and rounding are reread from the store before the discards and SyncChoices, so
        // the option lists follow the new country. Resolve then rebuilds the words, since the tax
        // label and licence wording are read from Facts. The whole-page Notify and Reevaluate come
        // last, once every value has settled.
        Formats.ReloadFromStore();
        Rounding.Reload();
        Facts.Discard();
        Shop.Discard();
        SyncChoices();
        Resolve();
        Notify(string.Empty);
        Reevaluate();
    }

    // ------------------------------------------------------------------ wiring

    private void Register(SettingSpec spec)
    {
        // Each spec id chooses the pending, differs-from-shipped and reset callbacks of the model
        // that owns it. A null callback means the row has no such state here, as for the type,
        // country and currency rows, and the shop fields have no differs or reset callbacks. Any
        // id not listed is taken to be a format setting.
        var row = spec.Id switch
        {
            "business.shop.name" => RegisterField(spec, "name"),
            "business.shop.legal_name" => RegisterField(spec, "legal"),
            "business.shop.phone" => RegisterField(spec, "phone"),
            "business.shop.email" => RegisterField(spec, "email"),
            "business.shop.website" => RegisterField(spec, "website"),
            "business.shop.address" => RegisterField(spec, "address"),
            "business.shop.city" => RegisterField(spec, "city"),
            "business.shop.province" => RegisterField(spec, "province"),
            "business.logo" => RegisterSetting(spec, () => Shop.IsLogoEdited, null, null),
            "business.tax_registration_number" => RegisterSetting(spec, () => Facts.IsPending(spec.Id), null, null),
            "business.sales_tax_number" => RegisterSetting(spec, () => Facts.IsPending(spec.Id), null, null),
            "tax.registration_status" => RegisterSetting(spec, () => Facts.IsPending(spec.Id),
                () => Facts.DiffersFromShipped(spec.Id), () => Facts.ResetOne(spec.Id)),
            "business.drug_licence_number"
                or "business.pharmacist_name"
                or "business.pharmacist_registration_number"
                => RegisterSetting(spec, () => Facts.IsPending(spec.Id), null, null),
            "business.type" => RegisterSetting(spec, null, null, null),
            "navigation.hidden_pages"
                => RegisterSetting(spec,
                    () => PagesInMenu?.IsPending ?? false,
                    () => PagesInMenu?.DiffersFromShipped ?? false,
                    () => PagesInMenu?.ResetToShipped()),
            "business.country" => RegisterSetting(spec, null, null, null),
            "business.currency" => RegisterSetting(spec, null, null, null),
            "business.timezone" or "business.day_boundary_minutes"
                => RegisterSetting(spec,
                    () => Facts.IsPending(spec.Id),
                    () => Facts.DiffersFromShipped(spec.Id),
                    () => Facts.ResetOne(spec.Id)),
            "pos.round_off_step" or "pos.round_off_direction"
                => RegisterSetting(spec,
                    () => Rounding.IsPending(spec.Id),
                    () => Rounding.DiffersFromShipped(spec.Id),
                    () => Rounding.ResetOne(spec.Id)),
            _ => RegisterSetting(spec,
                () => Formats.IsPending(spec.Id),
                () => Formats.DiffersFromShipped(spec.Id),
                () => Formats.ResetOne(spec.Id)),
        };
        // The row is stored under its alias, so keys such as "ntn" and "licence" match the keys of
        // the same name in Words.
        rowByAlias[AliasOf(spec.Id)] = row;

        // Shop fields are tracked per field name through Shop.IsFieldEdited.
        SettingRowViewModel RegisterField(SettingSpec s, string field) =>
            RegisterSetting(s, () => Shop.IsFieldEdited(field), null, null);
    }

    /// <summary>
    /// Maps setting ids to the short keys of RowBy, for example "business.sales_tax_number" to
    /// "strn". Ids not listed, such as the shop fields, pass through unchanged.
    /// </summary>
    private static string AliasOf(string id) => id switch
    {
        "business.tax_registration_number" => "ntn",
        "business.sales_tax_number" => "strn",
        "business.drug_licence_number" => "licence",
        "business.pharmacist_name" => "pharmacist",
        "business.pharmacist_registration_number" => "pharmacist_reg",
        "business.country" => "country",
        "navigation.hidden_pages" => "pages",
        "business.currency" => "money",
        "business.currency_presentation" => "presentation",
        "business.digit_grouping" => "grouping",
        "business.negative_amount_form" => "negative",
        "business.display_decimals" => "decimals",
        "business.date_format" => "date",
        "business.twelve_hour_clock" => "clock",
        "business.first_day_of_week" => "week",
        "business.timezone" => "timezone",
        "business.day_boundary_minutes" => "day",
        "documents.language" => "doclanguage",
        "documents.amount_in_words" => "words",
        "business.currency_symbol" => "symbol",
        "business.currency_symbol_before" => "symbol_before",
        "business.currency_symbol_space" => "symbol_space",
        "business.decimal_separator" => "point",
        "business.group_separator" => "separator",
        "pos.round_off_step" => "round",
        "pos.round_off_direction" => "round_direction",
        _ => id,
    };

    /// <summary>
    /// Builds a one-placeholder argument table for Localiser.Text, with ordinal key comparison.
    /// </summary>
    private static Dictionary<string, string> Named(string name, string value) =>
        new(System.StringComparer.Ordinal) { [name] = value };

    /// <summary>
    /// The property name is compared ordinally with InputField.Text, so a null name or any other
    /// property changes nothing.
    /// </summary>
    private void TextEdited(string? property)
    {
        if (string.Equals(property, nameof(InputField.Text), System.StringComparison.Ordinal))
        {
            Reevaluate();
        }
    }

    /// <summary>
    /// Runs after a source edit, a dialog close or a save. Option lists come first, then every
    /// derived reading the view shows, and Reevaluate last so the edit state counts the current
    /// pending edits.
    /// </summary>
    private void Changed()
    {
        SyncChoices();
        Notify(nameof(LooksLikeExample));
        Notify(nameof(ShopNote));
        Notify(nameof(HasShopNote));
        Notify(nameof(RefusalNote));
        Notify(nameof(HasRefusalNote));
        Notify(nameof(TypeName));
        Notify(nameof(TypeEffect));
        Notify(nameof(HasType));
        Notify(nameof(TypeStatus));
        Notify(nameof(HasTypeStatus));
        Notify(nameof(ShowsRoundDirection));
        Notify(nameof(ShowsPharmacyLicence));
        Notify(nameof(ChargesSalesTax));
        Reevaluate();
    }

    /// <summary>
    /// The lists are rebuilt on each call, so labels follow the current language and the formats'
    /// current previews. Decimals offers 0 through 4 from Enumerable.Range(0, 5), each with the
    /// same text as value and name and no preview. Facts are relocalised last.
    /// </summary>
    private void SyncChoices()
    {
        PresentationChoice.Sync(ToTuples(Formats.Presentations));
        GroupingChoice.Sync(ToTuples(Formats.Groupings));
        SymbolChoice.Sync(ToTuples(Formats.CurrencySymbolChoices));
        NegativeChoice.Sync(ToTuples(Formats.NegativeForms));
        DateChoice.Sync(ToTuples(Formats.DatePatterns));
        WeekChoice.Sync(ToTuples(Formats.WeekDays));
        DocumentLanguageChoice.Sync(ToTuples(Formats.DocumentLanguages));
        BilingualChoice.Sync(ToTuples(Formats.BilingualArrangements));
        DecimalSeparatorChoice.Sync(ToTuples(Formats.DecimalSeparatorChoices));
        GroupSeparatorChoice.Sync(ToTuples(Formats.GroupSeparatorChoices));
        RoundChoice.Sync(Rounding.StepOptions);
        RoundDirectionChoice.Sync(Rounding.DirectionOptions);
        DecimalsChoice.Sync([.. Enumerable.Range(0, 5).Select(count =>
            (count.ToString(System.Globalization.CultureInfo.InvariantCulture),
                count.ToString(System.Globalization.CultureInfo.InvariantCulture), string.Empty))]);
        ClockChoice.Sync(
        [
            (TwelveHourValue, Localiser.Text(SetupBusinessStringKeys.ClockTwelve), string.Empty),
            (TwentyFourHourValue, Localiser.Text(SetupBusinessStringKeys.ClockTwentyFour), string.Empty),
        ]);

        Facts.Relocalise();
    }

    // ------------------------------------------------------------------ edit machine

    protected override async Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
    {
        // These totals are summed across all sources. Denied counts refusals from a source that
        // reported denial, and licenceLocked records whether any source reported a lock.
        int applied = 0;
        int refused = 0;
        int denied = 0;
        bool licenceLocked = false;

        // First, and declined or failed *nothing* is applied: a cancelled dialog raises
        // OperationCanceledException out of this save, which the SettingsPageViewModel
        // base turns into the "unsaved changes discarded" path — the proper wording.
        var roundLines = Rounding.ConfirmationLines();
        // Rounding asks only when it has confirmation lines; an empty list moves on without a
        // dialog.
        if (roundLines.Count > 0 && !await AskRoundingAsync(roundLines).ConfigureAwait(true))
        {
            throw new System.OperationCanceledException(cancellationToken);
        }

        // Profile fields and the logo share one save, and any verdict other than Applied counts as
        // one refusal.
        if (Shop.IsProfileDirty || Shop.IsLogoEdited)
        {
            if (await Shop.SaveAsync(cancellationToken).ConfigureAwait(true) == BusinessConfigVerdict.Applied)
            {
                applied++;
            }
            else
            {
                refused++;
            }
        }

        // The branch code is its own save.
        if (Shop.IsBranchCodeEdited)
        {
            if (await Shop.SaveBranchAsync(cancellationToken).ConfigureAwait(true) == BusinessConfigVerdict.Applied)
            {
                applied++;
            }
            else
            {
                refused++;
            }
        }

        // When a source reports denial, its whole refused count is added to denied as well. For
        // example, facts refusing 2 with denial reported add 2 to both totals.
        if (Facts.PendingCount > 0)
        {
            var (factApplied, factRefused, factDenied, factLock) = await Facts.ApplyAsync(cancellationToken).ConfigureAwait(true);
            applied += factApplied;
            refused += factRefused;
            denied += factDenied ? factRefused : 0;
            licenceLocked |= factLock;
        }

        if (Formats.PendingCount > 0)
        {
            var (formatApplied, formatRefused, formatDenied, formatLock) = await Formats.ApplyPendingAsync(cancellationToken).ConfigureAwait(true);
            applied += formatApplied;
            refused += formatRefused;
            denied += formatDenied ? formatRefused : 0;
            licenceLocked |= formatLock;

            // The step is read at format time; a save of one is what its example should follow.
            Rounding.RefreshFormatter();
        }

        // The var pattern always matches, so the condition rests on PendingCount alone and the
        // pattern only deconstructs the four results.
        if (Rounding.PendingCount > 0 && await Rounding.ApplyAsync(cancellationToken).ConfigureAwait(true) is var (roundApplied, roundRefused, roundDenied, roundLocked))
        {
            applied += roundApplied;
            refused += roundRefused;
            denied += roundDenied ? roundRefused : 0;
            licenceLocked |= roundLocked;
        }

        // Pages work the same way. The comparison with true skips them when PagesInMenu is null.
        if (PagesInMenu?.IsPending == true && await PagesInMenu.ApplyAsync(cancellationToken).ConfigureAwait(true) is var (pagesApplied, pagesRefused, pagesDenied, pagesLocked))
        {
            applied += pagesApplied;
            refused += pagesRefused;
            denied += pagesDenied ? pagesRefused : 0;
            licenceLocked |= pagesLocked;
        }

        // The final flag is true only when some refusal happened and every refusal was denied. A
        // shop refusal of 1 plus 2 denied fact refusals gives refused 3 and denied 2, so false;
        // the 2 fact refusals alone would give true.
        Changed();
        return new SettingsSaveResult(applied, refused, refused > 0 && denied == refused, licenceLocked);
    }

    protected override void DiscardCore()
    {
        // Each source drops its own pending edits, with facts receiving IsLeaveBlocked as their
        // leaving argument. SyncChoices and an empty-named Notify follow, the property-changed
        // convention for all properties at once.
        Shop.Discard();
        Formats.DiscardPending();
        Rounding.Discard();
        Facts.Discard(leaving: IsLeaveBlocked);
        PagesInMenu?.Discard();
        SyncChoices();
        Notify(string.Empty);
    }

    // ------------------------------------------------------------------ localisation

    protected override void Resolve()
    {
        // The base runs first, then the word table is rebuilt.
        base.Resolve();
        // The view reads these entries by key. Most values come from the localiser, while
        // money_value, document_language_only and identifier_note are taken as finished text from
        // Facts and Formats.
        words = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            ["card_about"] = Localiser.Text(SetupBusinessStringKeys.CardAbout),
            ["card_logo"] = Localiser.Text(SetupBusinessStringKeys.CardLogo),
            ["card_tax"] = Localiser.Text(SetupBusinessStringKeys.CardTax),
            ["card_type"] = Localiser.Text(SetupBusinessStringKeys.CardType),
            ["card_includes"] = Localiser.Text(SetupBusinessStringKeys.CardIncludes),
            ["card_never"] = Localiser.Text(SetupBusinessStringKeys.CardNever),
            ["card_pages"] = Localiser.Text(SetupBusinessStringKeys.CardPages),
            ["pages_intro"] = Localiser.Text(SetupBusinessStringKeys.PagesIntro),
            ["card_country"] = Localiser.Text(SetupBusinessStringKeys.CardCountry),
            ["country_fixed"] = Localiser.Text(SetupBusinessStringKeys.CountryFixed),
            ["card_dates"] = Localiser.Text(SetupBusinessStringKeys.CardDates),
            ["card_more"] = Localiser.Text(SetupBusinessStringKeys.CardMore),
            ["card_rounding"] = Localiser.Text(SetupBusinessStringKeys.CardRounding),
            ["card_symbol"] = Localiser.Text(SetupBusinessStringKeys.CardSymbol),
            ["name"] = Localiser.Text(SettingsStringKeys.ShopTradingName),
            ["legal"] = Localiser.Text(SettingsStringKeys.ShopLegalName),
            ["phone"] = Localiser.Text(SettingsStringKeys.ShopPhone),
            ["phone_hint"] = Localiser.Text(SetupBusinessStringKeys.PhoneHint),
            ["email"] = Localiser.Text(SettingsStringKeys.ShopEmail),
            ["website"] = Localiser.Text(SettingsStringKeys.ShopWebsite),
            ["address"] = Localiser.Text(SettingsStringKeys.ShopAddress),
            ["city"] = Localiser.Text(SettingsStringKeys.ShopCity),
            ["province"] = Localiser.Text(SettingsStringKeys.ShopProvince),
            ["code"] = Localiser.Text(SettingsStringKeys.ShopBranchCode),
            ["code_hint"] = Localiser.Text(SettingsStringKeys.ShopBranchCodeWarning),
            ["restart_note"] = Localiser.Text(SettingsStringKeys.ShopRestartNote),
            ["name_from_licence"] = Localiser.Text(SettingsStringKeys.ShopNameFromLicence),
            // The tax-number label is the country's own wording when it has one, else the setting's label.
            ["ntn"] = Facts.TaxLabel ?? Localiser.Text(SettingsStringKeys.Label(SettingsCatalog.BusinessTaxRegistrationNumber)),
            ["strn"] = Localiser.Text(SettingsStringKeys.Label(SettingsCatalog.BusinessSalesTaxNumber)),
            ["tax_note"] = Localiser.Text(SetupBusinessStringKeys.TaxNote),
            ["tax_charges"] = Localiser.Text(SetupBusinessStringKeys.TaxChargesLabel),
            ["tax_charges_hint"] = Localiser.Text(SetupBusinessStringKeys.TaxChargesHint),
            ["card_licence"] = Localiser.Text(SetupBusinessStringKeys.CardLicence),
            ["licence"] = Localiser.Text(ResourceKey.For(Facts.LicenceWording.LicenceLabelKey)),
            ["licence_hint"] = Localiser.Text(ResourceKey.For(Facts.LicenceWording.HintKey)),
            ["pharmacist"] = Localiser.Text(SettingsStringKeys.Label(SettingsCatalog.BusinessPharmacistName)),
            ["pharmacist_reg"] = Localiser.Text(ResourceKey.For(Facts.LicenceWording.RegistrationLabelKey)),
            ["licence_note"] = Localiser.Text(SetupBusinessStringKeys.LicenceNote),
            ["logo_note"] = Localiser.Text(SetupBusinessStringKeys.LogoCardNote),
            ["logo_add"] = Localiser.Text(SetupBusinessStringKeys.LogoAdd),
            ["logo_change"] = Localiser.Text(SetupBusinessStringKeys.LogoChange),
            ["logo_remove"] = Localiser.Text(SettingsStringKeys.ShopLogoRemove),
            ["logo_none"] = Localiser.Text(SettingsStringKeys.ShopLogoNone),
            ["type_current"] = Localiser.Text(SetupBusinessStringKeys.TypeCurrent),
            ["type_intro"] = Localiser.Text(SetupBusinessStringKeys.TypeIntro),
            ["type_never_intro"] = Localiser.Text(SetupBusinessStringKeys.TypeNeverIntro),
            ["type_change"] = Localiser.Text(SetupBusinessStringKeys.TypeChange),
            ["formats_never"] = Localiser.Text(SetupBusinessStringKeys.FormatsNever),
            ["looks_like"] = Localiser.Text(SetupPartsStringKeys.LooksLikeLabel),
            ["money_value"] = Facts.MoneyText,
            ["document_language_only"] = Formats.DocumentLanguageOnlyNote,
            ["identifier_note"] = Formats.IdentifierNote,
        };

        // TypeKeeps is rebuilt from the localiser on each read, so it is announced together with
        // Words.
        Notify(nameof(Words));
        Notify(nameof(TypeKeeps));
    }

    /// <summary>
    /// Flattens format choices into the (value, name, preview) tuples that ChoiceField.Sync takes.
    /// The rounding choices pass their own option lists directly.
    /// </summary>
    internal static IReadOnlyList<(string Value, string Name, string Preview)> ToTuples(IEnumerable<FormatChoiceViewModel> source) =>
        [.. source.Select(choice => (choice.Value, choice.Name, choice.Preview))];
}
