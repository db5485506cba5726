/*
 * Loads the effective point-of-sale settings for one scope into switch and choice holders and two
 * money fields, then registers each one as a setting row with its own dirty, differs-from-shipped
 * and reset callbacks. Attached sections add their own rows through a small host object. Property
 * setters change only the in-memory current value and call Reevaluate. Saving gathers pending
 * changes, may raise up to two confirmation dialogs that it awaits through a TaskCompletionSource,
 * then writes each change through the administration service and commits only the ones that were
 * applied. Hosted tabs are filtered against the tabs that still stand, and their screens are
 * marked stale and refreshed when the page is shown again.
 */
using System.Windows.Input;
using Avalonia.Controls.Primitives;
using TalroVia.Application.Finance;
using TalroVia.Application.Inventory;
using TalroVia.Application.Settings;
using TalroVia.Application.Input;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Customers;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// Point of sale settings page. The page's words name its parts, each part is its own card, and
/// every setting inside a part is a switch, a choice or a money field on its own row. Hosted tabs
/// are declared only while they still stand, and saving asks first before stock may go below zero
/// and before stock or credit rules that change what happens at the till are applied.
/// </summary>
[EditionFeature(Feature.PointOfSale)]
public sealed class PointOfSalePageViewModel : SettingsPageViewModel
{
    /// <summary>
    /// Each pending change is written through this service, which answers with a guard verdict and
    /// a setting verdict.
    /// </summary>
    private readonly SettingsAdministration administration;
    /// <summary>
    /// Called at save time and in the roles command's can-execute check, so both see whoever is
    /// acting at that moment. A null answer makes every change count as refused for permission.
    /// </summary>
    private readonly Func<UserActor?> actor;
    /// <summary>
    /// Used only by ScopeOf. When it is null, register-level settings are stored at business scope.
    /// </summary>
    private readonly Guid? registerUid;
    /// <summary>
    /// Asked for the hosted tabs that still stand each time LoadAsync runs. If it is absent or
    /// returns null, the tabs stay as they are.
    /// </summary>
    private readonly Func<IReadOnlyCollection<string>?>? confirmHostedTabs;
    private readonly IValueFormatter formatter;
    private readonly SetupNavigator? navigator;
    private readonly SetupPartCommand openRolesCommand;

    /// <summary>
    /// Tokens are worked out once from the policy enums. The same strings become the option tokens
    /// in Resolve and are compared ordinally in CollectChanges, so a selected option and a stored
    /// value match only through these exact strings.
    /// </summary>
    private static readonly string StockAllowedToken = NegativeStock.TokenOf(NegativeStockPolicy.Allowed);
    private static readonly string StockApprovalToken = NegativeStock.TokenOf(NegativeStockPolicy.AllowedWithApproval);
    private static readonly string StockBlockedToken = NegativeStock.TokenOf(NegativeStockPolicy.Blocked);
    private static readonly string BelowZeroAskToken = BelowZeroGuard.TokenOf(BelowZeroPolicy.Ask);
    private static readonly string BelowZeroAllowToken = BelowZeroGuard.TokenOf(BelowZeroPolicy.Allow);
    private static readonly string BelowZeroRefuseToken = BelowZeroGuard.TokenOf(BelowZeroPolicy.Refuse);
    private static readonly string BreachBlockToken = CreditCheck.TokenOf(CreditBreachPolicy.Block);
    private static readonly string BreachApprovalToken = CreditCheck.TokenOf(CreditBreachPolicy.RequireApproval);
    private static readonly string BreachWarnToken = CreditCheck.TokenOf(CreditBreachPolicy.WarnOnly);

    /// <summary>
    /// The screen each hosted tab built, keyed by tab key, as recorded by HostedScreenBuilt.
    /// </summary>
    private readonly Dictionary<string, IHostedSettingsScreen> hostedScreens = new(StringComparer.Ordinal);
    /// <summary>
    /// Tab keys whose screen should be refreshed the next time the tab is selected. A key leaves
    /// the set when it is refreshed or rebuilt.
    /// </summary>
    private readonly HashSet<string> staleHosted = new(StringComparer.Ordinal);

    /// <summary>
    /// Each switch holds its saved and current value. DiscardCore and CollectChanges each list
    /// these ten fields in their own array, so a new switch must be added to both.
    /// </summary>
    private readonly FlagItem repeat;
    private readonly FlagItem otherItem;
    private readonly FlagItem beep;
    private readonly FlagItem tender;
    private readonly FlagItem askQuantity;
    private readonly FlagItem holdName;
    private readonly FlagItem buyFromCustomers;
    private readonly FlagItem receiveRequiresLot;
    private readonly FlagItem showPriceBoxes;
    private readonly FlagItem setLotMrp;
    /// <summary>
    /// The step is kept as the invariant text of a number, so it can match the option tokens "1",
    /// "5" and "10".
    /// </summary>
    private readonly ChoiceItem priceRoundStep;
    private readonly ChoiceItem stock;
    private readonly ChoiceItem belowZero;
    private readonly ChoiceItem breach;

    /// <summary>
    /// Saved limits in the money's scaled units. Zero is shown as an empty field.
    /// </summary>
    private long defaultLimitSaved;
    private long tradeInLimitSaved;

    private readonly IReadOnlyList<IPointOfSaleSection> sections;

    private readonly bool showsTradeInLimit = EditionFeatures.Has(Feature.TradeIn);

    /// <summary>
    /// The lot rule for receiving shows only while the edition tracks lots.
    /// </summary>
    private readonly bool showsReceiveRequiresLot = EditionFeatures.Has(Feature.Lots);

    /// <summary>
    /// Setting a lot's price shows only while the edition tracks lots.
    /// </summary>
    private readonly bool showsSetLotMrp = EditionFeatures.Has(Feature.Lots);
    /// <summary>
    /// These stay empty until Resolve runs. Until then the Selected properties find no match and
    /// return null.
    /// </summary>
    private IReadOnlyList<SettingOptionViewModel> stockOptions = Array.Empty<SettingOptionViewModel>();
    private IReadOnlyList<SettingOptionViewModel> belowZeroOptions = Array.Empty<SettingOptionViewModel>();
    private IReadOnlyList<SettingOptionViewModel> breachOptions = Array.Empty<SettingOptionViewModel>();
    private IReadOnlyList<SettingOptionViewModel> priceRoundStepOptions = Array.Empty<SettingOptionViewModel>();
    /// <summary>
    /// Replaced as a whole in Resolve, never changed in place.
    /// </summary>
    private IReadOnlyDictionary<string, string> words = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>
    /// Live only while a confirmation is up. confirmDone is the task SaveCoreAsync awaits, and
    /// CloseConfirm completes it.
    /// </summary>
    private ConsequenceDialogViewModel? confirm;
    private TaskCompletionSource<bool>? confirmDone;
    private string confirmIntro = string.Empty;
    private IReadOnlyList<DoDontItem> confirmChanges = Array.Empty<DoDontItem>();
    private IReadOnlyList<DoDontItem> confirmKeeps = Array.Empty<DoDontItem>();
    private bool isConfirmOpen;

    public PointOfSalePageViewModel(
        ILocaliser localiser,
        SetupNavigator? navigator,
        SettingsService settings,
        SettingsAdministration administration,
        Func<UserActor?> actor,
        SettingScopeContext scope,
        Guid? registerUid,
        IValueFormatter formatter,
        IReadOnlyCollection<string> hostedTabs,
        Func<IReadOnlyCollection<string>?>? confirmHostedTabs = null,
        IReadOnlyList<IPointOfSaleSection>? sections = null)
        : base(localiser, NavigationDestination.SetupPointOfSale, SetupStringKeys.MenuPointOfSale, navigator)
    {
        // navigator, registerUid, confirmHostedTabs and sections may be null. Every other
        // dependency is required.
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(hostedTabs);

        // A null sections list becomes empty, so later loops need no null check.
        this.sections = sections ?? Array.Empty<IPointOfSaleSection>();
        this.administration = administration;
        this.actor = actor;
        this.registerUid = registerUid;
        this.confirmHostedTabs = confirmHostedTabs;
        this.formatter = formatter;
        this.navigator = navigator;
        // The command can run only when there is a navigator and the current actor holds the
        // role-management permission. A null actor counts as lacking it.
        openRolesCommand = new SetupPartCommand(
            () => this.navigator?.NavigateTo(NavigationDestination.StaffRoles, null, null),
            () => this.navigator is not null && (actor()?.Permissions.Has(Permissions.RoleManage) ?? false));

        // Each switch starts with Saved and Current both equal to the effective value for the
        // scope, so nothing is dirty on open.
        repeat = new FlagItem(SettingsCatalog.RepeatScanIncrements, settings.Effective(SettingsCatalog.RepeatScanIncrements, scope).Value);
        otherItem = new FlagItem(SettingsCatalog.OtherItemEnabled, settings.Effective(SettingsCatalog.OtherItemEnabled, scope).Value);
        beep = new FlagItem(SettingsCatalog.ScanSound, settings.Effective(SettingsCatalog.ScanSound, scope).Value);
        tender = new FlagItem(SettingsCatalog.TenderPrefilled, settings.Effective(SettingsCatalog.TenderPrefilled, scope).Value);
        askQuantity = new FlagItem(SettingsCatalog.AskQuantityOnAdd, settings.Effective(SettingsCatalog.AskQuantityOnAdd, scope).Value);
        holdName = new FlagItem(SettingsCatalog.HoldNameRequired, settings.Effective(SettingsCatalog.HoldNameRequired, scope).Value);
        buyFromCustomers = new FlagItem(SettingsCatalog.BuyFromCustomers, settings.Effective(SettingsCatalog.BuyFromCustomers, scope).Value);
        receiveRequiresLot = new FlagItem(SettingsCatalog.ReceiveRequiresLotAndExpiry, settings.Effective(SettingsCatalog.ReceiveRequiresLotAndExpiry, scope).Value);
        showPriceBoxes = new FlagItem(SettingsCatalog.PurchaseShowPriceBoxes, settings.Effective(SettingsCatalog.PurchaseShowPriceBoxes, scope).Value);
        setLotMrp = new FlagItem(SettingsCatalog.PurchaseSetLotMrp, settings.Effective(SettingsCatalog.PurchaseSetLotMrp, scope).Value);
        // The stored value goes through PurchasePriceRoundStepValue and is then written with the
        // invariant culture, so the text compares ordinally with the option tokens whatever the
        // user's culture.
        priceRoundStep = new ChoiceItem(SettingsCatalog.PurchasePriceRoundStep,
            SettingsCatalog.PurchasePriceRoundStepValue(settings.Effective(SettingsCatalog.PurchasePriceRoundStep, scope).Value)
                .ToString(System.Globalization.CultureInfo.InvariantCulture));

        // The policy choices keep the stored text as it is. A token that matches none of the
        // options leaves the selection showing null.
        stock = new ChoiceItem(SettingsCatalog.NegativeStockPolicySetting, settings.Effective(SettingsCatalog.NegativeStockPolicySetting, scope).Value);
        belowZero = new ChoiceItem(SettingsCatalog.BelowZeroPolicySetting, settings.Effective(SettingsCatalog.BelowZeroPolicySetting, scope).Value);
        breach = new ChoiceItem(SettingsCatalog.CreditBreachPolicySetting, settings.Effective(SettingsCatalog.CreditBreachPolicySetting, scope).Value);

        // A negative stored limit is clamped to zero, which shows as an empty field.
        defaultLimitSaved = Math.Max(0L, settings.Effective(SettingsCatalog.CreditDefaultLimitSetting, scope).Value);
        DefaultLimitField = new InputField(InputRules.Money(formatter.Profile), localiser)
        {
            Text = DefaultLimitText(defaultLimitSaved),
        };
        DefaultLimitAffix = MoneyAffix.From(formatter);
        // Any property change on the field, such as typing, re-evaluates the page, so the row's
        // dirty state follows the text.
        DefaultLimitField.PropertyChanged += (_, _) => Reevaluate();

        tradeInLimitSaved = Math.Max(0L, settings.Effective(SettingsCatalog.TradeInLimitSetting, scope).Value);
        TradeInLimitField = new InputField(InputRules.Money(formatter.Profile), localiser)
        {
            Text = LimitText(tradeInLimitSaved),
        };
        TradeInLimitAffix = MoneyAffix.From(formatter);
        TradeInLimitField.PropertyChanged += (_, _) => Reevaluate();

        // Tabs that are not hosted are always declared. Hosted tabs are declared only when the
        // caller lists them in hostedTabs.
        DeclareTabs(PointOfSaleSettings.Tabs
            .Where(tab => !PointOfSaleSettings.IsHosted(tab.Key) || hostedTabs.Contains(tab.Key))
            .ToArray());

        // Reset sets Current to the shipped value without saving. The row then counts as dirty
        // whenever the shipped value differs from the saved one.
        StockRow = RegisterSetting(
            PointOfSaleSettings.Stock,
            () => stock.IsDirty,
            () => stock.Differs,
            () =>
            {
                stock.Current = stock.Shipped;
                Notify(nameof(SelectedStock));
            });
        BelowZeroRow = RegisterSetting(
            PointOfSaleSettings.BelowZero,
            () => belowZero.IsDirty,
            () => belowZero.Differs,
            () =>
            {
                belowZero.Current = belowZero.Shipped;
                Notify(nameof(SelectedBelowZero));
            });
        BreachRow = RegisterSetting(
            PointOfSaleSettings.Breach,
            () => breach.IsDirty,
            () => breach.Differs,
            () =>
            {
                breach.Current = breach.Shipped;
                Notify(nameof(SelectedBreach));
            });
        // The shipped limit is taken as zero. Unreadable text counts as both dirty and differing,
        // so "abc" leaves the row changed until it is corrected or reset. Reset empties the text
        // because LimitText(0) is empty, and clears any validation message.
        DefaultLimitRow = RegisterSetting(
            PointOfSaleSettings.DefaultLimit,
            IsDefaultLimitDirty,
            () => !TryReadDefaultLimit(out var value) || value != 0,
            () =>
            {
                DefaultLimitField.Text = DefaultLimitText(0);
                DefaultLimitField.ClearMessage();
            });
        TradeInLimitRow = RegisterSetting(
            PointOfSaleSettings.TradeInLimit,
            IsTradeInLimitDirty,
            () => !TryReadLimit(TradeInLimitField, out var value) || value != 0,
            () =>
            {
                TradeInLimitField.Text = LimitText(0);
                TradeInLimitField.ClearMessage();
            });
        // Each switch row is registered through the Flag helper, which binds reset to the named
        // property's change notification.
        RepeatRow = Flag(PointOfSaleSettings.Repeat, repeat, nameof(RepeatScan));
        OtherItemRow = Flag(PointOfSaleSettings.OtherItem, otherItem, nameof(OtherItemEnabled));
        BeepRow = Flag(PointOfSaleSettings.Beep, beep, nameof(ScanSound));
        TenderRow = Flag(PointOfSaleSettings.Tender, tender, nameof(TenderPrefilled));
        AskQuantityRow = Flag(PointOfSaleSettings.AskQuantity, askQuantity, nameof(AskQuantityOnAdd));
        HoldNameRow = Flag(PointOfSaleSettings.HoldName, holdName, nameof(HoldNameRequired));
        BuyFromCustomersRow = Flag(PointOfSaleSettings.BuyFromCustomers, buyFromCustomers, nameof(BuyFromCustomers));
        ReceiveRequiresLotRow = Flag(PointOfSaleSettings.ReceiveRequiresLot, receiveRequiresLot, nameof(ReceiveRequiresLot));
        ShowPriceBoxesRow = Flag(PointOfSaleSettings.ShowPriceBoxes, showPriceBoxes, nameof(ShowPriceBoxes));
        SetLotMrpRow = Flag(PointOfSaleSettings.SetLotMrp, setLotMrp, nameof(SetLotMrp));
        PriceRoundStepRow = RegisterSetting(
            PointOfSaleSettings.PriceRoundStep,
            () => priceRoundStep.IsDirty,
            () => priceRoundStep.Differs,
            () =>
            {
                priceRoundStep.Current = priceRoundStep.Shipped;
                Notify(nameof(SelectedPriceRoundStep));
            });

        // Sections attach after the page's own rows exist. Their rows go through the same
        // RegisterSetting and Reevaluate the page uses.
        SectionHost host = new(this);
        foreach (IPointOfSaleSection section in this.sections)
        {
            section.Attach(host);
        }

        // LoadAsync is registered to run whenever the page is shown. Initialise is called last,
        // after every row has been registered.
        RefreshWhenShown(() => LoadAsync());
        Initialise();
    }

    /// <summary>
    /// Brings the page up to date when it is shown: the hosted tabs that still stand are asked
    /// for, and where they no longer match the declared tabs, the tabs are replaced.
    /// </summary>
    public Task LoadAsync(CancellationToken cancellationToken = default) =>
        LoadPageAsync(
            () => confirmHostedTabs?.Invoke(),
            standing =>
            {
                // A null answer means there is nothing to compare against, so the declared tabs
                // are kept.
                if (standing is null)
                {
                    return;
                }

                // The same filter as the constructor, applied this time to the tabs that still
                // stand.
                SettingsTabSpec[] remaining = PointOfSaleSettings.Tabs
                    .Where(tab => !PointOfSaleSettings.IsHosted(tab.Key) || standing.Contains(tab.Key))
                    .ToArray();
                // Only the number of tabs is compared. When it differs, the declared tabs are
                // replaced with the filtered list.
                if (remaining.Length != Tabs.Count)
                {
                    ReplaceTabs(remaining);
                }
            },
            cancellationToken);

    /// <summary>The sections the page hosts, each with its own settings.</summary>
    public IReadOnlyList<IPointOfSaleSection> Sections => sections;

    public SettingRowViewModel StockRow { get; }

    public SettingRowViewModel BelowZeroRow { get; }

    public SettingRowViewModel BreachRow { get; }

    public SettingRowViewModel DefaultLimitRow { get; }

    public SettingRowViewModel TradeInLimitRow { get; }

    /// <summary>
    /// Whether the edition licenses trade-ins, which is what gives the offer limit anything to cap.
    /// </summary>
    public bool ShowsTradeInLimit => showsTradeInLimit;

    public SettingRowViewModel RepeatRow { get; }

    public SettingRowViewModel OtherItemRow { get; }

    public SettingRowViewModel BeepRow { get; }

    public SettingRowViewModel TenderRow { get; }

    public SettingRowViewModel AskQuantityRow { get; }

    public SettingRowViewModel HoldNameRow { get; }

    public SettingRowViewModel BuyFromCustomersRow { get; }

    public SettingRowViewModel ReceiveRequiresLotRow { get; }

    public SettingRowViewModel ShowPriceBoxesRow { get; }

    public SettingRowViewModel PriceRoundStepRow { get; }

    public SettingRowViewModel SetLotMrpRow { get; }

    /// <summary>
    /// Opens staff roles through the navigator. Its can-execute check comes from the lambda set in
    /// the constructor.
    /// </summary>
    public ICommand OpenRolesCommand => openRolesCommand;

    /// <summary>
    /// A scroll viewer measures its content at the viewport height plus whatever the content asked
    /// for beyond it, so a hosted screen with a footer gets no scrolling of its own here and fills
    /// the pane instead, leaving its footer at the foot of the pane.
    /// </summary>
    public ScrollBarVisibility BodyScroll =>
        IsOnHostedTab ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;

    /// <summary>
    /// The words the parts carry that come from this page rather than from the settings it edits -
    /// the cards' headings, their one-line notes, the roles pointer and the confirmation's
    /// headings - keyed by name and read off the localiser each time the page resolves.
    /// A dictionary rather than further properties, so the next part on this page asks of the page by
    /// its own name instead of replacing the type it was bound to.
    /// </summary>
    public IReadOnlyDictionary<string, string> Words => words;

    public InputField DefaultLimitField { get; }

    public MoneyAffix DefaultLimitAffix { get; }

    public InputField TradeInLimitField { get; }

    public MoneyAffix TradeInLimitAffix { get; }

    public IReadOnlyList<SettingOptionViewModel> StockOptions => stockOptions;

    public IReadOnlyList<SettingOptionViewModel> BreachOptions => breachOptions;

    public IReadOnlyList<SettingOptionViewModel> BelowZeroOptions => belowZeroOptions;

    public IReadOnlyList<SettingOptionViewModel> PriceRoundStepOptions => priceRoundStepOptions;

    /// <summary>The price round step chosen, named in the money's own currency.</summary>
    public SettingOptionViewModel SelectedPriceRoundStep
    {
        get => Pick(priceRoundStepOptions, priceRoundStep.Current);
        // A null selection is ignored, so Current keeps its token. A real pick updates Current,
        // notifies and re-evaluates the page.
        set
        {
            if (value is not null)
            {
                priceRoundStep.Current = value.Token;
                Notify(nameof(SelectedPriceRoundStep));
                Reevaluate();
            }
        }
    }

    /// <summary>
    /// Same pattern as the price step, applied to the stock policy choice.
    /// </summary>
    public SettingOptionViewModel SelectedStock
    {
        get => Pick(stockOptions, stock.Current);
        set
        {
            if (value is not null)
            {
                stock.Current = value.Token;
                Notify(nameof(SelectedStock));
                Reevaluate();
            }
        }
    }

    /// <summary>
    /// Same pattern, applied to the below-zero policy choice.
    /// </summary>
    public SettingOptionViewModel SelectedBelowZero
    {
        get => Pick(belowZeroOptions, belowZero.Current);
        set
        {
            if (value is not null)
            {
                belowZero.Current = value.Token;
                Notify(nameof(SelectedBelowZero));
                Reevaluate();
            }
        }
    }

    /// <summary>
    /// Same pattern, applied to the credit breach policy choice.
    /// </summary>
    public SettingOptionViewModel SelectedBreach
    {
        get => Pick(breachOptions, breach.Current);
        set
        {
            if (value is not null)
            {
                breach.Current = value.Token;
                Notify(nameof(SelectedBreach));
                Reevaluate();
            }
        }
    }

    /// <summary>
    /// Each switch setter goes through Edit, which does nothing when the value has not changed.
    /// </summary>
    public bool RepeatScan
    {
        get => repeat.Current;
        set => Edit(repeat, value, nameof(RepeatScan));
    }

    public bool OtherItemEnabled
    {
        get => otherItem.Current;
        set => Edit(otherItem, value, nameof(OtherItemEnabled));
    }

    public bool ScanSound
    {
        get => beep.Current;
        set => Edit(beep, value, nameof(ScanSound));
    }

    public bool TenderPrefilled
    {
        get => tender.Current;
        set => Edit(tender, value, nameof(TenderPrefilled));
    }

    public bool AskQuantityOnAdd
    {
        get => askQuantity.Current;
        set => Edit(askQuantity, value, nameof(AskQuantityOnAdd));
    }

    public bool HoldNameRequired
    {
        get => holdName.Current;
        set => Edit(holdName, value, nameof(HoldNameRequired));
    }

    public bool BuyFromCustomers
    {
        get => buyFromCustomers.Current;
        set => Edit(buyFromCustomers, value, nameof(BuyFromCustomers));
    }

    public bool ReceiveRequiresLot
    {
        get => receiveRequiresLot.Current;
        set => Edit(receiveRequiresLot, value, nameof(ReceiveRequiresLot));
    }

    /// <summary>The lot rule for receiving shows only while the edition tracks lots.</summary>
    public bool ShowsReceiveRequiresLot => showsReceiveRequiresLot;

    public bool ShowPriceBoxes
    {
        get => showPriceBoxes.Current;
        set => Edit(showPriceBoxes, value, nameof(ShowPriceBoxes));
    }

    public bool SetLotMrp
    {
        get => setLotMrp.Current;
        set => Edit(setLotMrp, value, nameof(SetLotMrp));
    }

    public bool ShowsSetLotMrp => showsSetLotMrp;

    /// <summary>
    /// The dialog built by the most recent AskAsync call. It stays assigned after the dialog
    /// closes. Only IsConfirmOpen says whether it is showing.
    /// </summary>
    public ConsequenceDialogViewModel? Confirm => confirm;

    public bool IsConfirmOpen => isConfirmOpen;

    public string ConfirmIntro => confirmIntro;

    public IReadOnlyList<DoDontItem> ConfirmChanges => confirmChanges;

    public IReadOnlyList<DoDontItem> ConfirmKeeps => confirmKeeps;

    /// <summary>
    /// Lets the view hide the list of changes when there are none.
    /// </summary>
    public bool HasConfirmChanges => confirmChanges.Count > 0;

    /// <summary>
    /// Reports to the base class whether the confirmation dialog is showing.
    /// </summary>
    protected override bool IsDialogOpen => isConfirmOpen;

    /// <summary>
    /// A hosted tab answers for itself, so the page answers the save key only while it has
    /// something to save and no hosted tab is showing.
    /// </summary>
    public override bool AnswersSaveKey => HasSave && !IsOnHostedTab;

    /// <summary>
    /// False when no tab is selected.
    /// </summary>
    private bool IsOnHostedTab => SelectedTabKey is { } tab && PointOfSaleSettings.IsHosted(tab);

    /// <summary>
    /// BodyScroll, AnswersSaveKey, SaveKey and PageKeys all depend on whether the selected tab is
    /// hosted, so all four are re-announced before the tab's screen is refreshed.
    /// </summary>
    protected override void OnTabSelected(string tabKey)
    {
        Notify(nameof(BodyScroll));
        Notify(nameof(AnswersSaveKey));
        Notify(nameof(SaveKey));
        Notify(nameof(PageKeys));

        RefreshHosted(tabKey);
    }

    /// <summary>
    /// Records the screen a hosted tab built, so the page can bring it up to date when the page is
    /// shown again.
    /// </summary>
    public void HostedScreenBuilt(string tabKey, IHostedSettingsScreen screen)
    {
        ArgumentNullException.ThrowIfNull(tabKey);
        ArgumentNullException.ThrowIfNull(screen);

        // A newly built screen replaces any earlier one for that tab and starts fresh, so its
        // stale mark is cleared.
        hostedScreens[tabKey] = screen;
        staleHosted.Remove(tabKey);
    }

    /// <summary>
    /// Shown again, every hosted screen is marked out of date and the one on the selected tab is
    /// brought up to date.
    /// </summary>
    protected override void OnShown(bool firstTime)
    {
        // On the first show nothing can be out of date.
        if (firstTime)
        {
            return;
        }

        // Every known screen is marked stale, but only the selected one is refreshed now. The
        // others refresh when they are next selected, through OnTabSelected.
        foreach (string tabKey in hostedScreens.Keys)
        {
            staleHosted.Add(tabKey);
        }

        if (SelectedTabKey is { } selected)
        {
            RefreshHosted(selected);
        }
    }

    /// <summary>
    /// Refreshes the hosted screen on a tab that is out of date, unless it holds edits not yet
    /// saved.
    /// </summary>
    private void RefreshHosted(string tabKey)
    {
        // The stale mark is removed before the unsaved-edits check. A screen skipped because of
        // its edits therefore stays unrefreshed until the page is shown again.
        if (!staleHosted.Remove(tabKey) || !hostedScreens.TryGetValue(tabKey, out IHostedSettingsScreen? screen) || screen.HoldsUnsavedEdits)
        {
            return;
        }

        // The refresh is started and not awaited.
        _ = screen.RefreshAsync();
    }

    /// <summary>
    /// Cancels whatever confirmation is open.
    /// </summary>
    public void DismissConfirm() => confirm?.Cancel();

    /// <summary>
    /// Collects the pending changes, asks the below-zero question and then the apply question as
    /// needed, writes each change in turn, and reports counts to the base class. Declining either
    /// dialog throws OperationCanceledException before anything is written.
    /// </summary>
    protected override async Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
    {
        // The actor is read once, so every change in this save is judged against the same person.
        UserActor? who = actor();

        List<PendingChange> changes = [];
        // Fields that could not be read start off counted as refused, though they are never sent.
        int invalid = CollectChanges(changes, who);

        // Only a stock change to the Allowed policy sets BelowZero, so this question comes first
        // and on its own.
        if (changes.Any(change => change.BelowZero))
        {
            bool agreed = await AskBelowZeroAsync();
            if (!agreed)
            {
                throw new OperationCanceledException(cancellationToken);
            }
        }

        // Collects the distinct consequence lines in first-seen order. List.Contains skips
        // repeats, so the same line is listed once.
        List<ResourceKey> applying = [];
        foreach (PendingChange change in changes.Where(change => change.Line is not null))
        {
            if (!applying.Contains(change.Line!.Value))
            {
                applying.Add(change.Line.Value);
            }
        }

        if (applying.Count > 0)
        {
            bool agreed = await AskApplyAsync(applying);
            if (!agreed)
            {
                throw new OperationCanceledException(cancellationToken);
            }
        }

        int applied = 0;
        int refused = invalid;
        int permissionRefusals = 0;
        bool licenceLocked = false;

        foreach (PendingChange change in changes)
        {
            // With no actor, every change is counted as both refused and a permission refusal.
            if (who is null)
            {
                refused++;
                permissionRefusals++;
                continue;
            }

            // Every change is sent with ConsequenceAccepted set to true. The only asking is done
            // by the page's two dialogs above.
            GuardedOutcome<SettingChangeOutcome> outcome = await administration.ChangeAsync(
                who,
                new SettingChange(change.Definition.Id, change.Scope, change.ScopeUid, change.Value, ConsequenceAccepted: true),
                cancellationToken);

            // A guard verdict other than Executed means nothing was written. Permission denials
            // and licence locks are tallied separately for the result.
            if (outcome.Verdict != GuardVerdict.Executed)
            {
                refused++;
                if (outcome.Verdict == GuardVerdict.PermissionDenied)
                {
                    permissionRefusals++;
                }

                licenceLocked |= outcome.Verdict == GuardVerdict.LicenceLocked;
                continue;
            }

            // Applied and NoChange both count as success and run the change's commit, which moves
            // the saved value. Any other setting verdict is refused and leaves the field dirty.
            if (outcome.Result.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange)
            {
                applied++;
                change.Commit();
                continue;
            }

            refused++;
        }

        // An empty property name announces that every property may have changed.
        Notify(string.Empty);

        // The permission flag is set only when every refusal was a permission denial. For example,
        // two denials and no unreadable fields give true, but one unreadable field added makes it
        // false.
        return new SettingsSaveResult(applied, refused, refused > 0 && permissionRefusals == refused, licenceLocked);
    }

    /// <summary>
    /// Puts every switch, choice and limit back to its saved value, then asks each section to
    /// discard its own edits. A single change notification for all properties follows.
    /// </summary>
    protected override void DiscardCore()
    {
        foreach (FlagItem item in new[]
                 {
                     repeat, otherItem, beep, tender, askQuantity, holdName,
                     buyFromCustomers, receiveRequiresLot, showPriceBoxes, setLotMrp,
                 })
        {
            item.Current = item.Saved;
        }

        priceRoundStep.Current = priceRoundStep.Saved;
        stock.Current = stock.Saved;
        belowZero.Current = belowZero.Saved;
        breach.Current = breach.Saved;
        // The limit text is rebuilt from the saved scaled units, and any validation message is
        // cleared.
        DefaultLimitField.Text = DefaultLimitText(defaultLimitSaved);
        DefaultLimitField.ClearMessage();
        TradeInLimitField.Text = LimitText(tradeInLimitSaved);
        TradeInLimitField.ClearMessage();
        foreach (IPointOfSaleSection section in sections)
        {
            section.Discard();
        }

        Notify(string.Empty);
    }

    /// <summary>
    /// Renders whatever is not an answer - the page's own words and the lists of options - so
    /// changing the language rewrites everything.
    /// </summary>
    protected override void Resolve()
    {
        // The base class resolves its own text first. This page then rebuilds the words and option
        // lists in the current language.
        base.Resolve();

        // The view looks these up by key. A key with no entry here has no text to show.
        words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["card_selling"] = Localiser.Text(SetupPosStringKeys.CardSelling),
            ["card_counter"] = Localiser.Text(SetupPosStringKeys.CardCounter),
            ["card_held"] = Localiser.Text(SetupPosStringKeys.CardHeld),
            ["card_buying"] = Localiser.Text(SetupPosStringKeys.CardBuying),
            ["card_prices"] = Localiser.Text(SetupPosStringKeys.CardPrices),
            ["card_shelf"] = Localiser.Text(SetupPosStringKeys.CardShelf),
            ["note_goods"] = Localiser.Text(SetupPosStringKeys.NoteGoods),
            ["goods_who_label"] = Localiser.Text(SetupPosStringKeys.GoodsWhoLabel),
            ["goods_who_hint"] = Localiser.Text(SetupPosStringKeys.GoodsWhoHint),
            ["goods_who_button"] = Localiser.Text(StaffStringKeys.NavigationRoles),
            ["note_next_sale"] = Localiser.Text(SetupPosStringKeys.NoteNextSale),
            ["note_held"] = Localiser.Text(SetupPosStringKeys.NoteHeld),
            ["dialog_name"] = Localiser.Text(SetupPosStringKeys.DialogName),
            ["do_changes"] = Localiser.Text(SetupPartsStringKeys.DoDontChanges),
            ["do_keeps"] = Localiser.Text(SetupPartsStringKeys.DoDontKeeps),
        };

        // The option lists are built anew each time Resolve runs, keeping the tokens fixed and
        // changing only the labels.
        stockOptions =
        [
            new SettingOptionViewModel(StockAllowedToken, Localiser.Text(SetupPosStringKeys.StockAllowed)),
            new SettingOptionViewModel(StockApprovalToken, Localiser.Text(SetupPosStringKeys.StockWithApproval)),
            new SettingOptionViewModel(StockBlockedToken, Localiser.Text(SetupPosStringKeys.StockBlocked)),
        ];

        belowZeroOptions =
        [
            new SettingOptionViewModel(BelowZeroAskToken, Localiser.Text(SetupPosStringKeys.BelowZeroAsk)),
            new SettingOptionViewModel(BelowZeroAllowToken, Localiser.Text(SetupPosStringKeys.BelowZeroAllow)),
            new SettingOptionViewModel(BelowZeroRefuseToken, Localiser.Text(SetupPosStringKeys.BelowZeroRefuse)),
        ];

        breachOptions =
        [
            new SettingOptionViewModel(BreachBlockToken, Localiser.Text(SetupPosStringKeys.BreachBlock)),
            new SettingOptionViewModel(BreachApprovalToken, Localiser.Text(SetupPosStringKeys.BreachRequireApproval)),
            new SettingOptionViewModel(BreachWarnToken, Localiser.Text(SetupPosStringKeys.BreachWarnOnly)),
        ];

        // The money's own currency, so a round step of "10" reads as ten of that currency here and
        // not a figure that means nothing.
        priceRoundStepOptions =
        [
            new SettingOptionViewModel("1", StepName(1m)),
            new SettingOptionViewModel("5", StepName(5m)),
            new SettingOptionViewModel("10", StepName(10m)),
        ];

        // The lists are announced before the selections, so each selection is picked again from
        // the new list.
        Notify(nameof(StockOptions));
        Notify(nameof(BelowZeroOptions));
        Notify(nameof(BreachOptions));
        Notify(nameof(PriceRoundStepOptions));
        Notify(nameof(SelectedPriceRoundStep));
        Notify(nameof(SelectedStock));
        Notify(nameof(SelectedBelowZero));
        Notify(nameof(SelectedBreach));

        // Re-renders an open dialog in the new language. The intro and item lists were localised
        // when the question was asked.
        confirm?.Refresh();
    }

    /// <summary>
    /// Collects what this page would write into <paramref name="changes"/> and returns the number
    /// of fields that could not be read, which are held back rather than written.
    /// </summary>
    private int CollectChanges(List<PendingChange> changes, UserActor? who)
    {
        // Every dirty switch, choice, readable limit and section change is added through
        // AddChange, so each one gets its scope. Unreadable limits and section failures only raise
        // the invalid count.
        int invalid = 0;
        // With no actor the person is Guid.Empty, and ScopeOf then never picks user scope.
        Guid person = who?.UserUid ?? Guid.Empty;

        void AddFlag(FlagItem item)
        {
            if (item.IsDirty)
            {
                // The commit reads Current when it runs, after the write succeeds, and copies it
                // into Saved.
                AddChange(item.Definition, SettingValue.FromFlag(item.Current), line: null, belowZero: false, () => item.Saved = item.Current);
            }
        }

        foreach (FlagItem item in new[]
                 {
                     repeat, otherItem, beep, tender, askQuantity, holdName,
                     buyFromCustomers, receiveRequiresLot, showPriceBoxes, setLotMrp,
                 })
        {
            AddFlag(item);
        }

        // Approval and Blocked carry an apply line for the second dialog. Allowed instead sets
        // BelowZero for the first dialog. A token that matches none of these gets neither.
        if (stock.IsDirty)
        {
            string chosen = stock.Current;
            ResourceKey? line = string.Equals(chosen, StockApprovalToken, StringComparison.Ordinal)
                ? SetupPosStringKeys.ApplyStockApproval
                : (string.Equals(chosen, StockBlockedToken, StringComparison.Ordinal)
                    ? SetupPosStringKeys.ApplyStockBlocked
                    : null);
            // The commit captures the chosen string, so Saved becomes exactly the value that was
            // written.
            AddChange(stock.Definition, SettingValue.FromText(chosen), line, string.Equals(chosen, StockAllowedToken, StringComparison.Ordinal), () => stock.Saved = chosen);
        }

        if (belowZero.IsDirty)
        {
            string chosen = belowZero.Current;
            // A change to the below-zero policy is written without either dialog.
            AddChange(belowZero.Definition, SettingValue.FromText(chosen), line: null, belowZero: false, () => belowZero.Saved = chosen);
        }

        if (breach.IsDirty)
        {
            string chosen = breach.Current;
            // Require-approval and warn-only carry apply lines. Block is written without one.
            ResourceKey? line = string.Equals(chosen, BreachApprovalToken, StringComparison.Ordinal)
                ? SetupPosStringKeys.ApplyBreachApproval
                : (string.Equals(chosen, BreachWarnToken, StringComparison.Ordinal) ? SetupPosStringKeys.ApplyBreachWarn : null);
            AddChange(breach.Definition, SettingValue.FromText(chosen), line, belowZero: false, () => breach.Saved = chosen);
        }

        if (priceRoundStep.IsDirty)
        {
            string chosen = priceRoundStep.Current;
            AddChange(priceRoundStep.Definition, SettingValue.FromText(chosen), line: null, belowZero: false, () => priceRoundStep.Saved = chosen);
        }

        // Check shows the field's message. An unreadable or blocked value is counted as invalid
        // and not written. A positive limit such as "250" is written with an apply line, while
        // clearing the field writes zero without asking.
        if (IsDefaultLimitDirty())
        {
            DefaultLimitField.Check();
            if (TryReadDefaultLimit(out long scaled) && !DefaultLimitField.Blocks)
            {
                AddChange(
                    SettingsCatalog.CreditDefaultLimitSetting,
                    SettingValue.FromNumber(scaled),
                    scaled > 0 ? SetupPosStringKeys.ApplyDefaultLimit : null,
                    belowZero: false,
                    () => defaultLimitSaved = scaled);
            }
            else
            {
                invalid++;
            }
        }

        if (IsTradeInLimitDirty())
        {
            TradeInLimitField.Check();
            if (TryReadLimit(TradeInLimitField, out long offerLimit) && !TradeInLimitField.Blocks)
            {
                AddChange(
                    SettingsCatalog.TradeInLimitSetting,
                    SettingValue.FromNumber(offerLimit),
                    offerLimit > 0 ? SetupPosStringKeys.ApplyTradeInLimit : null,
                    belowZero: false,
                    () => tradeInLimitSaved = offerLimit);
            }
            else
            {
                invalid++;
            }
        }

        // Each section adds its own changes and raises invalid through the ref for any of its own
        // fields it cannot read.
        foreach (IPointOfSaleSection section in sections)
        {
            foreach (PointOfSaleSectionChange change in section.Collect(ref invalid))
            {
                AddChange(change.Definition, change.Value, line: null, belowZero: false, change.Commit);
            }
        }

        return invalid;

        // Looks up the scope for each definition and queues the change with its line, below-zero
        // flag and commit action.
        void AddChange(SettingDefinition definition, SettingValue value, ResourceKey? line, bool belowZero, Action commit)
        {
            (SettingScope scope, Guid scopeUid) = ScopeOf(definition, person);
            changes.Add(new PendingChange(
                definition,
                value,
                scope,
                scopeUid,
                line,
                belowZero,
                commit));
        }
    }

    /// <summary>
    /// The scope a setting is stored under: a person's own setting under that person, a register's
    /// setting under this register when there is one, anything else at the default scope.
    /// </summary>
    private (SettingScope Scope, Guid ScopeUid) ScopeOf(SettingDefinition definition, Guid person)
    {
        // User scope applies only when a real person is known.
        if (definition.NarrowestScope == SettingScope.User && person != Guid.Empty)
        {
            return (SettingScope.User, person);
        }

        // A register's setting with no register on hand is stored for the whole business, as is
        // anything narrower that cannot be placed.
        if (definition.NarrowestScope == SettingScope.Register && registerUid is { } register)
        {
            return (SettingScope.Register, register);
        }

        return (SettingScope.Business, Guid.Empty);
    }

    /// <summary>
    /// Unreadable text counts as dirty, so the row stays changed and CollectChanges counts it as
    /// invalid.
    /// </summary>
    private bool IsDefaultLimitDirty() =>
        !TryReadDefaultLimit(out long value) || value != defaultLimitSaved;

    private bool TryReadDefaultLimit(out long scaledUnits) =>
        TryReadLimit(DefaultLimitField, out scaledUnits);

    private string DefaultLimitText(long scaledUnits) => LimitText(scaledUnits);

    private bool IsTradeInLimitDirty() =>
        !TryReadLimit(TradeInLimitField, out long value) || value != tradeInLimitSaved;

    /// <summary>
    /// Blank text reads as zero and succeeds. Text that is not money in the formatter's currency,
    /// or is negative, fails. Otherwise the result is the money's scaled units.
    /// </summary>
    private bool TryReadLimit(InputField field, out long scaledUnits)
    {
        scaledUnits = 0;

        string text = field.Text.Trim();
        if (text.Length == 0)
        {
            return true;
        }

        if (!field.TryGetMoney(formatter.Profile.Currency, out Money value) || value.IsNegative)
        {
            return false;
        }

        scaledUnits = value.ScaledUnits;
        return true;
    }

    /// <summary>
    /// Zero or less is shown as an empty field. Any other value uses the formatter's editable form
    /// in the profile currency.
    /// </summary>
    private string LimitText(long scaledUnits)
    {
        return scaledUnits <= 0 ? string.Empty : formatter.Editable(Money.FromScaledUnits(scaledUnits, formatter.Profile.Currency));
    }

    /// <summary>
    /// Lists the effects on counts and values as changes, plus one line for what stays the same.
    /// </summary>
    private Task<bool> AskBelowZeroAsync() => AskAsync(
        new ConsequenceDialogContent(
            Localiser.Text(SetupPosStringKeys.BelowZeroTitle),
            Localiser.Text(SetupPosStringKeys.BelowZeroNote),
            Localiser.Text(SetupPosStringKeys.BelowZeroConfirm),
            Localiser.Text(SetupPosStringKeys.BelowZeroCancel),
            null),
        Localiser.Text(SetupPosStringKeys.BelowZeroIntro),
        [
            new DoDontItem(Localiser.Text(SetupPosStringKeys.BelowZeroCount)),
            new DoDontItem(Localiser.Text(SetupPosStringKeys.BelowZeroValue)),
        ],
        [new DoDontItem(Localiser.Text(SetupPosStringKeys.BelowZeroKeeps))]);

    /// <summary>
    /// Shows one change item per line, in the given order, under an empty body note.
    /// </summary>
    private Task<bool> AskApplyAsync(IReadOnlyList<ResourceKey> lines)
    {
        var content = new ConsequenceDialogContent(
            Localiser.Text(SetupPosStringKeys.ApplyTitle),
            string.Empty,
            Localiser.Text(SetupPosStringKeys.ApplyConfirm),
            Localiser.Text(SetupPosStringKeys.ApplyCancel),
            null);

        return AskAsync(
            content,
            Localiser.Text(SetupPosStringKeys.ApplyIntro),
            [.. lines.Select(line => new DoDontItem(Localiser.Text(line)))],
            [new DoDontItem(Localiser.Text(SetupPosStringKeys.ApplyKeeps))]);
    }

    /// <summary>
    /// Continuations run asynchronously, so the awaiting save does not resume inside CloseConfirm.
    /// The dialog comes up through state changes and notifications, and the returned task completes
    /// when CloseConfirm runs.
    /// </summary>
    private Task<bool> AskAsync(ConsequenceDialogContent content, string intro, IReadOnlyList<DoDontItem> changes, IReadOnlyList<DoDontItem> keeps)
    {
        TaskCompletionSource<bool> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        confirmDone = completion;
        confirmIntro = intro;
        confirmChanges = changes;
        confirmKeeps = keeps;
        confirm = new ConsequenceDialogViewModel(
            Localiser,
            content,
            () =>
            {
                CloseConfirm(true);
                return Task.CompletedTask;
            },
            () => CloseConfirm(false));
        isConfirmOpen = true;
        NotifyConfirm();

        return completion.Task;
    }

    /// <summary>
    /// The dialog state is cleared and announced before the task completes, so the resuming save
    /// already sees the dialog as closed. TrySetResult tolerates a second close.
    /// </summary>
    private void CloseConfirm(bool answer)
    {
        isConfirmOpen = false;

        TaskCompletionSource<bool>? completion = confirmDone;
        confirmDone = null;
        NotifyConfirm();

        completion?.TrySetResult(answer);
    }

    private void NotifyConfirm()
    {
        Notify(nameof(Confirm));
        Notify(nameof(IsConfirmOpen));
        Notify(nameof(ConfirmIntro));
        Notify(nameof(ConfirmChanges));
        Notify(nameof(ConfirmKeeps));
        Notify(nameof(HasConfirmChanges));
    }

    /// <summary>
    /// Registers a switch row whose reset sets Current to the shipped value and announces the given
    /// property.
    /// </summary>
    private SettingRowViewModel Flag(SettingSpec spec, FlagItem item, string property) =>
        RegisterSetting(
            spec,
            () => item.IsDirty,
            () => item.Differs,
            () =>
            {
                item.Current = item.Shipped;
                Notify(property);
            });

    /// <summary>
    /// Setting the same value raises no notification and no re-evaluation.
    /// </summary>
    private void Edit(FlagItem item, bool value, string property)
    {
        if (item.Current == value)
        {
            return;
        }

        item.Current = value;
        Notify(property);
        Reevaluate();
    }

    /// <summary>A step size written with the money's own currency sign, before or after the amount.</summary>
    private string StepName(decimal size)
    {
        string amount = formatter.Number(size, 0);
        MoneyAffix affix = MoneyAffix.From(formatter);

        return affix.ShowBefore ? affix.Text + " " + amount : affix.ShowAfter ? amount + " " + affix.Text : amount;
    }

    /// <summary>
    /// Matches ordinally and returns null when no option has the token.
    /// </summary>
    private static SettingOptionViewModel? Pick(IReadOnlyList<SettingOptionViewModel> options, string token) =>
        options.FirstOrDefault(option => string.Equals(option.Token, token, StringComparison.Ordinal));

    /// <summary>
    /// Lets a section register its rows on this page and ask the page to re-evaluate.
    /// </summary>
    private sealed class SectionHost : IPointOfSaleSectionHost
    {
        /// <summary>
        /// Passes calls straight through to the page's RegisterSetting and Reevaluate.
        /// </summary>
        private readonly PointOfSalePageViewModel page;

        public SectionHost(PointOfSalePageViewModel page) => this.page = page;

        public SettingRowViewModel Register(SettingSpec spec, Func<bool> isDirty, Func<bool> differsFromShipped, Action reset) =>
            page.RegisterSetting(spec, isDirty, differsFromShipped, reset);

        public void Reevaluate() => page.Reevaluate();
    }

    /// <summary>
    /// Line is the resource key listed in the apply dialog and is null when no listing is needed.
    /// BelowZero triggers the first dialog. Commit updates the saved state after a successful
    /// write.
    /// </summary>
    private sealed record PendingChange(
        SettingDefinition Definition,
        SettingValue Value,
        SettingScope Scope,
        Guid ScopeUid,
        ResourceKey? Line,
        bool BelowZero,
        Action Commit);

    /// <summary>
    /// Current is the edited value, Saved the last stored one, and Shipped the definition's
    /// default. IsDirty compares against Saved and Differs against Shipped.
    /// </summary>
    private sealed class FlagItem
    {
        public FlagItem(SettingDefinition<bool> definition, bool saved)
        {
            Definition = definition;
            Saved = saved;
            Current = saved;
        }

        public SettingDefinition<bool> Definition { get; }

        public bool Saved { get; set; }

        public bool Current { get; set; }

        public bool Shipped => Definition.ShippedDefault.AsFlag();

        public bool IsDirty => Current != Saved;

        public bool Differs => Current != Shipped;
    }

    /// <summary>
    /// The text counterpart of FlagItem. All comparisons are ordinal, so case and form must match
    /// exactly.
    /// </summary>
    private sealed class ChoiceItem
    {
        public ChoiceItem(SettingDefinition<string> definition, string saved)
        {
            Definition = definition;
            Saved = saved;
            Current = saved;
        }

        public SettingDefinition<string> Definition { get; }

        public string Saved { get; set; }

        public string Current { get; set; }

        public string Shipped => Definition.ShippedDefault.AsText();

        public bool IsDirty => !string.Equals(Current, Saved, StringComparison.Ordinal);

        public bool Differs => !string.Equals(Current, Shipped, StringComparison.Ordinal);
    }
}
