/*
 * Edits the shop's returns settings on three tabs: the refund policy (money back, store credit and
 * its default expiry), the return window, the sale and supplier return reason lists, and the rules
 * for returns without a receipt. The constructor builds the editors, reads the saved values
 * through Reload, builds the input boxes from those values and then registers each row with the
 * base class as three lambdas: one says if the row differs from the saved value, one says if it
 * differs from the shipped default, and one resets it. Edits reach the page through property
 * setters, editor Changed events and box PropertyChanged events, and each of these ends in
 * Reevaluate. SaveCoreAsync writes the refund policy in one call and every other setting one by
 * one at business scope, counting how many were applied and how many refused. DiscardCore restores
 * the edited state from the snapshot fields that the last load or save left.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using TalroVia.Application.Customers;
using TalroVia.Application.Input;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;
using TalroVia.Domain.Sales;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// What returns hand back, and how: money back, store credit with its default expiry, the
/// return window, the reason lists with where returned goods go, and the rules for returns
/// without a receipt.
/// </summary>
/// <remarks>
/// The page owns three tabs. <b>Money back</b> — the refund paths and the return window.
/// <b>Return reasons</b> — the sale return reasons and, with purchase returns, the supplier
/// return reasons. <b>No receipt</b> — the rules for returns without a receipt.
/// </remarks>
public sealed partial class ReturnsPageViewModel : SettingsPageViewModel
{
    #region Definitions

    /// <summary>
    /// Tab ids. Each SettingSpec below names its tab with one of these, and TabSpecs gives the
    /// order in which the tabs appear.
    /// </summary>
    public const string MoneyBackTab = "money";
    public const string ReasonsTab = "reasons";

    /// <summary>The settings this page governs besides the reason lists.</summary>
    public static IReadOnlyList<string> OwnedSettings =>
    [
        SettingsCatalog.ReturnsAllowMoneyBack.Id, SettingsCatalog.ReturnsAllowStoreCredit.Id,
        SettingsCatalog.ReturnsDefaultExpiry.Id, SettingsCatalog.ReturnsWindowDays.Id,
        .. NoReceiptOwnedSettings,
    ];

    /// <summary>
    /// This is a const, so it can be used by the spec fields above it even though it is declared
    /// after OwnedSettings.
    /// </summary>
    public const string NoReceiptTab = "noreceipt";

    /// <summary>
    /// The money-back row carries no Feature. The constructor registers it whatever the edition
    /// flags are.
    /// </summary>
    private static readonly SettingSpec MoneyBackSpec = new(
        SettingsCatalog.ReturnsAllowMoneyBack.Id, SetupReturnsStringKeys.MoneyBackLabel,
        SetupReturnsStringKeys.MoneyBackExplanation, MoneyBackTab,
        Synonyms: SetupReturnsStringKeys.MoneyBackSynonyms);
    /// <summary>
    /// StoreCreditSpec and ExpirySpec both carry Feature.StoreCredit. The constructor registers
    /// their rows only when offersStoreCredit is true, and otherwise StoreCreditRow and ExpiryRow
    /// stay null.
    /// </summary>
    private static readonly SettingSpec StoreCreditSpec = new(
        SettingsCatalog.ReturnsAllowStoreCredit.Id, SetupReturnsStringKeys.StoreCreditLabel,
        SetupReturnsStringKeys.StoreCreditExplanation, MoneyBackTab,
        Synonyms: SetupReturnsStringKeys.StoreCreditSynonyms, Feature: Feature.StoreCredit);
    private static readonly SettingSpec ExpirySpec = new(
        SettingsCatalog.ReturnsDefaultExpiry.Id, SetupReturnsStringKeys.ExpiryLabel,
        SetupReturnsStringKeys.ExpiryExplanation, MoneyBackTab,
        Synonyms: SetupReturnsStringKeys.ExpirySynonyms, Feature: Feature.StoreCredit);
    /// <summary>
    /// The sale return reasons are stored as one text setting. The whole list counts as one row, so
    /// any edit to it makes one change.
    /// </summary>
    private static readonly SettingSpec ReasonsSpec = new(
        SettingsCatalog.SaleReturnReasons.Id, SetupReturnsStringKeys.ReasonsLabel,
        SetupReturnsStringKeys.ReasonsExplanation, ReasonsTab,
        Synonyms: SetupReturnsStringKeys.ReasonsSynonyms);
    /// <summary>
    /// The supplier reasons row is registered only when offersPurchaseReturns is true.
    /// SaveCoreAsync treats a null SupplierReasonsRow as not dirty.
    /// </summary>
    private static readonly SettingSpec SupplierReasonsSpec = new(
        SettingsCatalog.PurchaseReturnReasons.Id, SetupReturnsStringKeys.SupplierReasonsLabel,
        SetupReturnsStringKeys.SupplierReasonsExplanation, ReasonsTab,
        Synonyms: SetupReturnsStringKeys.SupplierReasonsSynonyms,
        Feature: Feature.PurchaseReturns);
    /// <summary>
    /// The no-receipt specs build their label and explanation keys from literal resource names
    /// instead of taking them from SetupReturnsStringKeys.
    /// </summary>
    private static readonly SettingSpec NoReceiptModeSpec = new(
        SettingsCatalog.ReturnsNoReceiptMode.Id,
        ResourceKey.For("setting.returns.no_receipt_mode.label"),
        ResourceKey.For("setting.returns.no_receipt_mode.explanation"), NoReceiptTab);
    private static readonly SettingSpec NoReceiptLimitReturnSpec = new(
        SettingsCatalog.ReturnsNoReceiptLimitPerReturn.Id,
        ResourceKey.For("setting.returns.no_receipt_limit_return.label"),
        ResourceKey.For("setting.returns.no_receipt_limit_return.explanation"), NoReceiptTab);
    private static readonly SettingSpec NoReceiptLimitDaySpec = new(
        SettingsCatalog.ReturnsNoReceiptLimitPerDay.Id,
        ResourceKey.For("setting.returns.no_receipt_limit_day.label"),
        ResourceKey.For("setting.returns.no_receipt_limit_day.explanation"), NoReceiptTab);
    private static readonly SettingSpec NoReceiptSoldCheckSpec = new(
        SettingsCatalog.ReturnsNoReceiptSoldCheck.Id,
        ResourceKey.For("setting.returns.no_receipt_sold_check.label"),
        ResourceKey.For("setting.returns.no_receipt_sold_check.explanation"), NoReceiptTab);
    private static readonly SettingSpec NoReceiptLookbackSpec = new(
        SettingsCatalog.ReturnsNoReceiptLookbackDays.Id,
        ResourceKey.For("setting.returns.no_receipt_lookback_days.label"),
        ResourceKey.For("setting.returns.no_receipt_lookback_days.explanation"), NoReceiptTab);

    /// <summary>
    /// The ids of the five no-receipt settings. OwnedSettings spreads these ids into its own list.
    /// </summary>
    public static IReadOnlyList<string> NoReceiptOwnedSettings { get; } =
    [
        SettingsCatalog.ReturnsNoReceiptMode.Id, SettingsCatalog.ReturnsNoReceiptLimitPerReturn.Id,
        SettingsCatalog.ReturnsNoReceiptLimitPerDay.Id, SettingsCatalog.ReturnsNoReceiptSoldCheck.Id,
        SettingsCatalog.ReturnsNoReceiptLookbackDays.Id,
    ];

    /// <summary>
    /// Static initialisers run in the order they appear in the text. These spec fields must
    /// therefore stay declared above this property, or they would still be null when the list is
    /// built.
    /// </summary>
    public static IReadOnlyList<SettingSpec> NoReceiptSpecs { get; } =
        [NoReceiptModeSpec, NoReceiptLimitReturnSpec, NoReceiptLimitDaySpec, NoReceiptSoldCheckSpec,
            NoReceiptLookbackSpec];

    /// <summary>
    /// The window row is on the money-back tab, but it saves through administration and not through
    /// the refund policy.
    /// </summary>
    private static readonly SettingSpec WindowSpec = new(
        SettingsCatalog.ReturnsWindowDays.Id, ResourceKey.For("setting.returns.window_days.label"),
        ResourceKey.For("setting.returns.window_days.explanation"), MoneyBackTab);

    /// <summary>Every setting row this page offers.</summary>
    public static IReadOnlyList<SettingSpec> Specs =>
    [
        MoneyBackSpec, StoreCreditSpec, ExpirySpec, WindowSpec, ReasonsSpec, SupplierReasonsSpec,
        .. NoReceiptSpecs,
    ];

    /// <summary>The tabs, first to last.</summary>
    public static IReadOnlyList<SettingsTabSpec> TabSpecs { get; } =
    [
        new(MoneyBackTab, SetupReturnsStringKeys.TabMoneyBack),
        new(ReasonsTab, SetupReturnsStringKeys.TabReasons),
        new(NoReceiptTab, SetupReturnsStringKeys.TabNoReceipt),
    ];

    /// <summary>
    /// The smallest capacity given to each reason editor. The constructor raises it to the stored
    /// count when that count is larger. For example, 35 stored reasons give a capacity of 35, so
    /// loading the list never cuts it short.
    /// </summary>
    private const int ReasonLimit = 30;

    /// <summary>Separates the reasons in a stored list.</summary>
    private const char NameSeparator = '|';

    /// <summary>
    /// The shipped sale reasons are written as "Name:destination" pairs with '|' between them. The
    /// destination tokens are the ones TokenOf writes. The reasons row compares against this list
    /// after Normalise, and resets to it.
    /// </summary>
    private const string ShippedReasons =
        "Defective:quarantine|Wrong item:sellable|Changed mind:sellable|Damaged:quarantine|Incorrect quantity:sellable|Warranty:quarantine|Expired:write-off|Other:sellable";

    /// <summary>
    /// The shipped supplier reasons are plain names with no destination. They are read with
    /// CashReasons.Parse.
    /// </summary>
    private const string ShippedSupplierReasons =
        "Damaged|Expired|Wrong item|Excess supply|Quality issue|Price dispute|Other";

    #endregion

    /// <summary>
    /// Supplies the current RefundPolicy. It is read at construction, in ReadPolicy, and again
    /// after every policy save, whether the save worked or not.
    /// </summary>
    private readonly IRefundPolicySource source;
    /// <summary>
    /// Writes all three refund-policy values in one call. Its outcome carries a guard Verdict and a
    /// Result with its own Verdict.
    /// </summary>
    private readonly SaveRefundPolicyOperation saveRefundPolicy;
    /// <summary>
    /// Read-only source of the effective setting values, used with context for each lookup in
    /// Reload and in the constructor.
    /// </summary>
    private readonly ISettingsService settings;
    /// <summary>
    /// Writes every setting except the refund policy. Each call returns a guard verdict and a
    /// change verdict, just as the policy save does.
    /// </summary>
    private readonly SettingsAdministration administration;
    private readonly SettingScopeContext context;
    private readonly ValueFormatter formatter;
    /// <summary>
    /// Called when a save starts, not at construction. A null user means nothing is written and
    /// every dirty row is reported as refused.
    /// </summary>
    private readonly Func<UserActor?> actor;
    /// <summary>
    /// When false, the store-credit rows are never registered, the AllowStoreCredit setter ignores
    /// writes, ReadPolicy keeps allowStoreCredit false and a saved policy always has store credit
    /// off.
    /// </summary>
    private readonly bool offersStoreCredit;
    private readonly bool offersPurchaseReturns;
    /// <summary>
    /// Calls SelectTab(ReasonsTab). It is exposed as OpenReasonsCommand so that another part of the
    /// page can jump to the reasons tab.
    /// </summary>
    private readonly SetupPartCommand openReasons;

    /// <summary>
    /// A snapshot of the last loaded or saved policy. Every policy dirty check and PolicyEditCount
    /// compares the edited fields with this snapshot.
    /// </summary>
    private RefundPolicy savedPolicy = null!;
    /// <summary>
    /// These three fields are the edited policy values. They change only through the setters,
    /// SelectChoice and ReadPolicy.
    /// </summary>
    private bool allowMoneyBack;
    private bool allowStoreCredit;
    private StoreCreditExpiryKind expiryKind;
    /// <summary>
    /// Taken from ExpiryChoices, which Resolve fills. Until Resolve has run, the lookup in
    /// ReadPolicy finds no match.
    /// </summary>
    private StoreCreditExpiryChoiceViewModel selectedExpiry = null!;
    private ReturnGoesChoiceViewModel selectedGoes = null!;
    /// <summary>
    /// The destination that OnReasonsChanged gives to reason names added from now on. DispositionOf
    /// also falls back to it for a name with no entry in goes.
    /// </summary>
    private ReturnDisposition newGoes = ReturnDisposition.Sellable;
    /// <summary>
    /// Where each reason's returned goods go, by reason name. Reasons added since the last load or
    /// save are also in <see cref="addedReasons"/>.
    /// </summary>
    private readonly Dictionary<string, ReturnDisposition> goes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The sale reason list in its normalised "Name:token|..." form, as last loaded or saved. The
    /// dirty check compares Serialise() with it ordinally, so any difference in case or order
    /// counts as a change.
    /// </summary>
    private string savedReasons = string.Empty;
    /// <summary>
    /// The supplier list in its normalised '|'-joined form, as last loaded or saved.
    /// </summary>
    private string savedSupplierReasons = string.Empty;
    /// <summary>
    /// Passed to ReasonRows.Sync to mark rows that were added since the last load or save.
    /// LoadReasons clears it, and so does a successful save of the sale reasons.
    /// </summary>
    private readonly HashSet<string> addedReasons = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Localised page texts by key, rebuilt in Resolve. Until Resolve runs the dictionary is empty
    /// and Word returns empty strings.
    /// </summary>
    private Dictionary<string, string> words = new(StringComparer.Ordinal);

    // The no-receipt block: the mode and the sold check as saved and as chosen, the limits and the
    // lookback as last saved; their current values live in the input fields.
    private string modeSaved = string.Empty;
    /// <summary>
    /// Holds one of the option tokens built in ResolveNoReceipt: "off", "exchange_and_credit" or
    /// "money_back".
    /// </summary>
    private string modeCurrent = string.Empty;
    /// <summary>
    /// The two limits are amounts of money in scaled units, as Money.FromScaledUnits takes them.
    /// MoneyText turns them back into editable text.
    /// </summary>
    private long limitReturnSaved;
    private long limitDaySaved;
    private bool soldCheckSaved;
    private bool soldCheckCurrent;
    /// <summary>
    /// The lookback is counted in days. The field only offers 1 to 3650.
    /// </summary>
    private long lookbackSaved;
    private IReadOnlyList<SettingOptionViewModel> noReceiptModeOptions = [];
    private IReadOnlyList<NoReceiptOfferViewModel> noReceiptOffers = [];

    /// <summary>
    /// The return window in days as last saved. DiscardWindow writes it back into WindowField as
    /// invariant digits.
    /// </summary>
    private long windowSaved;

    /// <summary>One row per sale return reason.</summary>
    public ReasonRowCollection ReasonRows { get; } = new();

    /// <summary>Supplier return reasons; shown only with the purchase-returns feature.</summary>
    public ReasonRowCollection SupplierRows { get; } = new();

    /// <summary>Selects the return reasons tab.</summary>
    public ICommand OpenReasonsCommand => openReasons;

    /// <summary>
    /// The order of steps matters. The reason editors must exist before Reload calls SetValues on
    /// them. The boxes are built after Reload because their text comes from the saved values. Each
    /// row is registered only after the box its lambdas read exists. The editor Changed handlers
    /// are attached only after the initial load.
    /// </summary>
    public ReturnsPageViewModel(
        ILocaliser localiser,
        IRefundPolicySource source,
        SaveRefundPolicyOperation saveRefundPolicy,
        ISettingsService settings,
        SettingsAdministration administration,
        SettingScopeContext context,
        ValueFormatter formatter,
        Func<UserActor?> actor,
        bool offersStoreCredit,
        bool offersPurchaseReturns,
        SetupNavigator? navigator = null)
        : base(localiser, NavigationDestination.SetupReturns, SetupStringKeys.MenuReturns, navigator)
    {
        // context and navigator are not checked for null. navigator is optional and is handed to
        // the base class.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(saveRefundPolicy);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(formatter);

        this.source = source;
        this.saveRefundPolicy = saveRefundPolicy;
        this.settings = settings;
        this.administration = administration;
        this.context = context;
        this.formatter = formatter;
        this.actor = actor;
        this.offersStoreCredit = offersStoreCredit;
        this.offersPurchaseReturns = offersPurchaseReturns;
        // This first read lets savedPolicy hold a value from the start. Reload reads the policy
        // again through ReadPolicy.
        savedPolicy = source.Current;
        // The tabs are declared before any row is registered with RegisterSetting.
        DeclareTabs(TabSpecs.ToArray());

        openReasons = new SetupPartCommand(() => SelectTab(ReasonsTab));

        // The card titles stay empty until Resolve fills them with localised text.
        CardRefundTitle = string.Empty;
        CardReasonsTitle = string.Empty;
        ExpiryName = string.Empty;
        GoesLabel = string.Empty;
        ReasonEntryName = string.Empty;
        ExchangeOnlyText = string.Empty;
        LinkedNote = string.Empty;

        // Room for at least the stored list; an empty list refuses a save.
        Reasons = new TokenListEditorViewModel(
            localiser, new InputField(InputRules.For(InputKind.CreditReason), localiser, false),
            Math.Max(ReasonLimit, SaleReturnReasons.Parse(
                settings.Effective(SettingsCatalog.SaleReturnReasons, context).Value).Count),
            true, null,
            reason => reason.Contains(NameSeparator, StringComparison.Ordinal)
                ? localiser.Text(SetupReturnsStringKeys.ReasonsBadCharacter) : null,
            null, SetupReturnsStringKeys.ReasonsNone, SetupReturnsStringKeys.ReasonsAdd);
        // Names containing '|' are refused because the stored list joins names with that
        // character. A name containing it could not be told apart from two names once it is
        // stored.
        SupplierReasons = new TokenListEditorViewModel(
            localiser, new InputField(InputRules.For(InputKind.CreditReason), localiser, false),
            Math.Max(ReasonLimit, CashReasons.Parse(
                settings.Effective(SettingsCatalog.PurchaseReturnReasons, context).Value).Count),
            true, null,
            reason => reason.Contains(NameSeparator, StringComparison.Ordinal)
                ? localiser.Text(SetupReturnsStringKeys.ReasonsBadCharacter) : null,
            null, SetupReturnsStringKeys.SupplierReasonsNone, SetupReturnsStringKeys.SupplierReasonsAdd);
        // Reload must run before ConstructNoReceipt and ConstructWindow, because the text in those
        // boxes starts from the saved values that Reload reads.
        Reload();
        ConstructNoReceipt();
        ConstructWindow();

        // The reset lambda goes through the AllowMoneyBack setter, so the notifications and
        // Reevaluate run just as they do for a user edit.
        MoneyBackRow = RegisterSetting(MoneyBackSpec,
            () => allowMoneyBack != savedPolicy.AllowMoneyBack,
            () => allowMoneyBack != SettingsCatalog.ReturnsAllowMoneyBack.Default,
            () => AllowMoneyBack = SettingsCatalog.ReturnsAllowMoneyBack.Default);
        if (offersStoreCredit)
        {
            StoreCreditRow = RegisterSetting(StoreCreditSpec,
                () => allowStoreCredit != savedPolicy.AllowStoreCredit,
                () => allowStoreCredit != SettingsCatalog.ReturnsAllowStoreCredit.Default,
                () => AllowStoreCredit = SettingsCatalog.ReturnsAllowStoreCredit.Default);
            // A None expiry counts as the default. The reset goes through SelectChoice, which does
            // nothing when ExpiryChoices has no entry for None.
            ExpiryRow = RegisterSetting(ExpirySpec,
                () => expiryKind != savedPolicy.DefaultExpiry.Kind,
                () => expiryKind != StoreCreditExpiryKind.None,
                () => SelectChoice(StoreCreditExpiryKind.None));
        }
        // This call must come after ConstructWindow, because the row's lambdas read WindowField.
        RegisterWindowRow();
        // Both checks serialise the current list, so a change in a reason's destination alone also
        // makes the row dirty. The reset runs LoadReasons, which rebuilds goes from the shipped
        // pairs.
        ReasonsRow = RegisterSetting(ReasonsSpec,
            () => !string.Equals(Serialise(), savedReasons, StringComparison.Ordinal),
            () => !string.Equals(Serialise(), Normalise(ShippedReasons), StringComparison.Ordinal),
            () => LoadReasons(ShippedReasons));
        if (offersPurchaseReturns)
            SupplierReasonsRow = RegisterSetting(SupplierReasonsSpec,
                () => !string.Equals(SerialiseSupplier(), savedSupplierReasons, StringComparison.Ordinal),
                () => !string.Equals(SerialiseSupplier(), NormaliseSupplier(ShippedSupplierReasons), StringComparison.Ordinal),
                () =>
                {
                    // After replacing the values, the supplier rows are synced explicitly so the
                    // row list matches the shipped names.
                    SupplierReasons.SetValues(CashReasons.Parse(ShippedSupplierReasons));
                    SyncSupplierRows();
                });
        // These rows read the no-receipt boxes, which ConstructNoReceipt has built by this point.
        RegisterNoReceiptRows();
        Reasons.Changed += OnReasonsChanged;
        // The supplier list has no destinations to keep in step, so its handler only rebuilds the
        // rows and re-checks dirty state.
        SupplierReasons.Changed += (_, _) => { SyncSupplierRows(); Reevaluate(); };
        RefreshWhenShown(() => LoadAsync());
        Initialise();
    }

    /// <summary>(Re)loads the current policy and list; also the store-change refresh hook.</summary>
    public Task LoadAsync(CancellationToken cancellationToken = default) =>
        LoadPageAsync(() => 0, _ => { Reload(); DiscardCore(); }, cancellationToken);

    /// <summary>
    /// The policy, reason and no-receipt dirty flags are captured before any await, because a
    /// successful write changes the saved values that those checks compare with. Writes run in this
    /// order: policy, sale reasons, supplier reasons, no-receipt, window. A write counts as applied
    /// only when the guard says Executed and the result is Applied or NoChange. onlyPermission
    /// stays true only while every refusal so far came from PermissionDenied.
    /// </summary>
    protected override async Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
    {
        // The current user is taken once and used for every write in this save.
        var subject = actor();
        // For example, if money back and the expiry both changed, edits is 2 and both are counted
        // together as applied or as refused.
        var policyDirty = PolicyEditCount > 0;
        var noReceiptDirty = NoReceiptModeRow.IsDirty || NoReceiptLimitReturnRow.IsDirty
            || NoReceiptLimitDayRow.IsDirty || NoReceiptSoldCheckRow.IsDirty
            || NoReceiptLookbackRow.IsDirty;
        var reasonsDirty = ReasonsRow.IsDirty;
        var supplierReasonsDirty = SupplierReasonsRow?.IsDirty ?? false;
        // With no user nothing is written. Every dirty row is reported as refused and flagged as a
        // permission refusal.
        if (subject is null)
            return new SettingsSaveResult(0, DirtyCount, true, false);

        var applied = 0;
        var refused = 0;
        var onlyPermission = true;
        var licenceLocked = false;

        if (policyDirty)
        {
            var edits = PolicyEditCount;
            // Store credit is forced off when the edition does not offer it, whatever
            // allowStoreCredit holds.
            var policy = new RefundPolicy(
                allowMoneyBack,
                offersStoreCredit && allowStoreCredit,
                new StoreCreditExpiry(expiryKind));
            // All edited policy values go out in a single call, so the whole policy succeeds or
            // fails as one.
            var outcome = await saveRefundPolicy.InvokeAsync(subject, policy, cancellationToken);
            if (outcome.Verdict == GuardVerdict.Executed
                && outcome.Result.Verdict is RefundPolicyVerdict.Applied or RefundPolicyVerdict.NoChange)
                applied += edits;
            else
            {
                refused += edits;
                onlyPermission &= outcome.Verdict == GuardVerdict.PermissionDenied;
                licenceLocked |= outcome.Verdict == GuardVerdict.LicenceLocked;
            }
            // The snapshot is re-read even after a refusal. The dirty checks then compare with
            // what the source now holds.
            savedPolicy = source.Current;
        }

        if (reasonsDirty)
        {
            // An empty reason list is refused.
            if (Reasons.Values.Count == 0)
            {
                refused++;
                onlyPermission = false;
            }
            else
            {
                // Guid.Empty is passed with SettingScope.Business, the same pair every write on
                // this page uses.
                var outcome = await administration.ChangeAsync(subject,
                    new SettingChange(SettingsCatalog.SaleReturnReasons.Id,
                        SettingScope.Business, Guid.Empty, SettingValue.FromText(Serialise())),
                    cancellationToken);
                if (outcome.Verdict == GuardVerdict.Executed
                    && outcome.Result.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange)
                {
                    applied++;
                    // After success the saved form becomes the current serialisation. The added
                    // marks are cleared, and SyncReasonRows lets the rows drop that mark.
                    savedReasons = Serialise();
                    addedReasons.Clear();
                    SyncReasonRows();
                }
                else
                {
                    refused++;
                    onlyPermission &= outcome.Verdict == GuardVerdict.PermissionDenied;
                    licenceLocked |= outcome.Verdict == GuardVerdict.LicenceLocked;
                }
            }
        }
        // When the supplier row does not exist, supplierReasonsDirty is false and this block is
        // skipped.
        if (supplierReasonsDirty)
        {
            // An empty supplier list is refused in the same way as an empty sale reason list.
            if (SupplierReasons.Values.Count == 0)
            {
                refused++;
                onlyPermission = false;
            }
            else
            {
                var outcome = await administration.ChangeAsync(subject,
                    new SettingChange(SettingsCatalog.PurchaseReturnReasons.Id,
                        SettingScope.Business, Guid.Empty,
                        SettingValue.FromText(SerialiseSupplier())),
                    cancellationToken);
                if (outcome.Verdict == GuardVerdict.Executed
                    && outcome.Result.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange)
                {
                    applied++;
                    // Recording the saved text makes the supplier row compare clean from now on.
                    savedSupplierReasons = SerialiseSupplier();
                }
                else
                {
                    refused++;
                    onlyPermission &= outcome.Verdict == GuardVerdict.PermissionDenied;
                    licenceLocked |= outcome.Verdict == GuardVerdict.LicenceLocked;
                }
            }
        }

        // SaveNoReceiptAsync returns its own tallies, which are added to the totals here. Its
        // permission flag is combined with AND and its licence flag with OR.
        if (noReceiptDirty)
        {
            var (noReceiptApplied, noReceiptRefused, noReceiptPermission, noReceiptLocked) =
                await SaveNoReceiptAsync(subject, cancellationToken);
            applied += noReceiptApplied;
            refused += noReceiptRefused;
            onlyPermission &= noReceiptPermission;
            licenceLocked |= noReceiptLocked;
        }

        // WindowRow's dirty state is read at this point instead of at the start with the other
        // flags.
        if (WindowRow.IsDirty)
        {
            var (windowApplied, windowRefused, windowPermission, windowLocked) =
                await SaveWindowAsync(subject, cancellationToken);
            applied += windowApplied;
            refused += windowRefused;
            onlyPermission &= windowPermission;
            licenceLocked |= windowLocked;
        }

        // For example, 3 applied and 1 refused by PermissionDenied give (3, 1, true, false). With
        // no refusals the third value is false, whatever onlyPermission holds.
        return new SettingsSaveResult(applied, refused, refused > 0 && onlyPermission, licenceLocked);
    }

    /// <summary>
    /// Check runs the field's own validation first. A value that does not read, or a field that
    /// blocks, is one refusal that is not blamed on permission.
    /// </summary>
    private async Task<(int applied, int refused, bool onlyPermission, bool locked)> SaveWindowAsync(UserActor who,
        CancellationToken cancellationToken)
    {
        WindowField.Check();
        if (!TryReadWindow(out var typed) || WindowField.Blocks)
            return (0, 1, false, false);
        var outcome = await administration.ChangeAsync(who, new SettingChange(
            SettingsCatalog.ReturnsWindowDays.Id, SettingScope.Business, Guid.Empty,
            SettingValue.FromNumber(typed)), cancellationToken);
        if (outcome.Verdict == GuardVerdict.Executed
            && outcome.Result.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange)
        {
            // Storing the typed value makes the window row compare clean after a save that worked.
            windowSaved = typed;
            return (1, 0, true, false);
        }
        // A refused write reports whether the guard denied permission or found the licence locked.
        return (0, 1, outcome.Verdict == GuardVerdict.PermissionDenied,
            outcome.Verdict == GuardVerdict.LicenceLocked);
    }

    /// <summary>
    /// Writes the saved window back as invariant digits and clears any validation message left on
    /// the box.
    /// </summary>
    private void DiscardWindow()
    {
        WindowField.Text = windowSaved.ToString(CultureInfo.InvariantCulture);
        WindowField.ClearMessage();
    }

    /// <summary>
    /// The local functions Save and RecordChangeNotSaved update the tallies declared here through
    /// the closure, so each dirty row adds to the same four values.
    /// </summary>
    private async Task<(int applied, int refused, bool onlyPermission, bool locked)> SaveNoReceiptAsync(
        UserActor who, CancellationToken cancellationToken)
    {
        var applied = 0;
        var refused = 0;
        var onlyPermission = true;
        var licenceLocked = false;

        // Each dirty row saves its own setting; a value that does not read counts as refused.
        if (NoReceiptModeRow.IsDirty)
        {
            // The chosen value is copied before the await. The commit then records exactly the
            // value that was sent, even if modeCurrent changes while the save runs.
            var chosen = modeCurrent;
            await Save(SettingsCatalog.ReturnsNoReceiptMode, SettingValue.FromText(chosen),
                () => modeSaved = chosen);
        }
        if (NoReceiptLimitReturnRow.IsDirty)
        {
            // Check runs validation on the box before it is read, so Blocks reflects the current
            // text.
            NoReceiptLimitReturnField.Check();
            if (TryReadLimit(NoReceiptLimitReturnField, out var typed) && !NoReceiptLimitReturnField.Blocks)
                await Save(SettingsCatalog.ReturnsNoReceiptLimitPerReturn, SettingValue.FromNumber(typed),
                    () => limitReturnSaved = typed);
            else
                RecordChangeNotSaved();
        }
        if (NoReceiptLimitDayRow.IsDirty)
        {
            NoReceiptLimitDayField.Check();
            if (TryReadLimit(NoReceiptLimitDayField, out var typed) && !NoReceiptLimitDayField.Blocks)
                await Save(SettingsCatalog.ReturnsNoReceiptLimitPerDay, SettingValue.FromNumber(typed),
                    () => limitDaySaved = typed);
            else
                RecordChangeNotSaved();
        }
        // The sold check flag is copied before the await, for the same reason as the mode.
        if (NoReceiptSoldCheckRow.IsDirty)
        {
            var chosen = soldCheckCurrent;
            await Save(SettingsCatalog.ReturnsNoReceiptSoldCheck, SettingValue.FromFlag(chosen),
                () => soldCheckSaved = chosen);
        }
        if (NoReceiptLookbackRow.IsDirty)
        {
            // A lookback outside 1 to 3650, or one that does not read as a number, is counted by
            // RecordChangeNotSaved.
            NoReceiptLookbackField.Check();
            if (TryReadLookback(out var typed) && !NoReceiptLookbackField.Blocks)
                await Save(SettingsCatalog.ReturnsNoReceiptLookbackDays, SettingValue.FromNumber(typed),
                    () => lookbackSaved = typed);
            else
                RecordChangeNotSaved();
        }

        return (applied, refused, onlyPermission, licenceLocked);

        // Writes one setting at business scope. commit runs only when the write was applied or
        // made no change, so the saved field moves only on success.
        async Task Save(SettingDefinition definition, SettingValue value, Action commit)
        {
            var outcome = await administration.ChangeAsync(who, new SettingChange(definition.Id,
                SettingScope.Business, Guid.Empty, value), cancellationToken);
            if (outcome.Verdict == GuardVerdict.Executed
                && outcome.Result.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange)
            {
                applied++;
                commit();
            }
            else
            {
                refused++;
                onlyPermission &= outcome.Verdict == GuardVerdict.PermissionDenied;
                licenceLocked |= outcome.Verdict == GuardVerdict.LicenceLocked;
            }
        }

        // Counts a row whose value could not be read as refused, and clears onlyPermission because
        // the refusal has nothing to do with permission.
        void RecordChangeNotSaved()
        {
            refused++;
            onlyPermission = false;
        }
    }

    /// <summary>
    /// Restores the mode and the sold check, and rewrites the limit and lookback boxes from the
    /// saved values. It then raises notifications so the selected option, the lookback visibility
    /// and the preview follow.
    /// </summary>
    private void DiscardNoReceipt()
    {
        modeCurrent = modeSaved;
        soldCheckCurrent = soldCheckSaved;
        NoReceiptLimitReturnField.Text = MoneyText(limitReturnSaved);
        NoReceiptLimitReturnField.ClearMessage();
        NoReceiptLimitDayField.Text = MoneyText(limitDaySaved);
        NoReceiptLimitDayField.ClearMessage();
        NoReceiptLookbackField.Text = lookbackSaved.ToString(CultureInfo.InvariantCulture);
        NoReceiptLookbackField.ClearMessage();
        Notify(nameof(SelectedNoReceiptMode));
        Notify(nameof(NoReceiptSoldCheck));
        Notify(nameof(ShowsNoReceiptLookback));
        NotifyNoReceiptPreview();
    }

    #region No-receipt tab

    /// <summary>
    /// The limit and lookback rows count text that does not read as both dirty and not default. A
    /// blank or negative box therefore keeps its row dirty until it is fixed or reset.
    /// </summary>
    private void RegisterNoReceiptRows()
    {
        // The mode's default is the literal "off". The reset refreshes the preview, but unlike the
        // setter it does not call Reevaluate itself.
        NoReceiptModeRow = RegisterSetting(NoReceiptModeSpec,
            () => !string.Equals(modeCurrent, modeSaved, StringComparison.Ordinal),
            () => !string.Equals(modeCurrent, "off", StringComparison.Ordinal),
            () =>
            {
                modeCurrent = "off";
                Notify(nameof(SelectedNoReceiptMode));
                NotifyNoReceiptPreview();
            });
        // The saved value and the shipped default are compared as scaled units, so "5" and "5.00"
        // count as the same amount.
        NoReceiptLimitReturnRow = RegisterSetting(NoReceiptLimitReturnSpec,
            () => !TryReadLimit(NoReceiptLimitReturnField, out var typed) || typed != limitReturnSaved,
            () => !TryReadLimit(NoReceiptLimitReturnField, out var typed) || typed != SettingsCatalog.ReturnsNoReceiptLimitPerReturn.ShippedDefault.AsNumber(),
            () =>
            {
                // The reset shows the shipped default in the shop's money format and clears any
                // leftover error.
                NoReceiptLimitReturnField.Text = MoneyText(SettingsCatalog.ReturnsNoReceiptLimitPerReturn.ShippedDefault.AsNumber());
                NoReceiptLimitReturnField.ClearMessage();
            });
        NoReceiptLimitDayRow = RegisterSetting(NoReceiptLimitDaySpec,
            () => !TryReadLimit(NoReceiptLimitDayField, out var typed) || typed != limitDaySaved,
            () => !TryReadLimit(NoReceiptLimitDayField, out var typed) || typed != SettingsCatalog.ReturnsNoReceiptLimitPerDay.ShippedDefault.AsNumber(),
            () =>
            {
                NoReceiptLimitDayField.Text = MoneyText(SettingsCatalog.ReturnsNoReceiptLimitPerDay.ShippedDefault.AsNumber());
                NoReceiptLimitDayField.ClearMessage();
            });
        // The reset goes through the NoReceiptSoldCheck setter, which also updates whether the
        // lookback is shown.
        NoReceiptSoldCheckRow = RegisterSetting(NoReceiptSoldCheckSpec,
            () => soldCheckCurrent != soldCheckSaved,
            () => soldCheckCurrent != SettingsCatalog.ReturnsNoReceiptSoldCheck.ShippedDefault.AsFlag(),
            () => NoReceiptSoldCheck = SettingsCatalog.ReturnsNoReceiptSoldCheck.ShippedDefault.AsFlag());
        // The lookback reset writes the shipped default as invariant digits.
        NoReceiptLookbackRow = RegisterSetting(NoReceiptLookbackSpec,
            () => !TryReadLookback(out var typed) || typed != lookbackSaved,
            () => !TryReadLookback(out var typed) || typed != SettingsCatalog.ReturnsNoReceiptLookbackDays.ShippedDefault.AsNumber(),
            () =>
            {
                NoReceiptLookbackField.Text = SettingsCatalog.ReturnsNoReceiptLookbackDays.ShippedDefault.AsNumber().ToString(CultureInfo.InvariantCulture);
                NoReceiptLookbackField.ClearMessage();
            });
    }

    /// <summary>
    /// Reads a no-receipt limit: a non-negative amount in the shop's currency. Blank does not read.
    /// </summary>
    private bool TryReadLimit(InputField field, out long scaledUnits)
    {
        // Blank text is rejected first, then text that does not parse as money in the shop's
        // currency, then negative amounts. Zero is accepted. For example, "-1" fails, and "0"
        // reads as 0 scaled units.
        scaledUnits = 0;
        if (field.Text.Trim().Length == 0
            || !field.TryGetMoney(formatter.Profile.Currency, out var amount)
            || amount.IsNegative)
            return false;
        scaledUnits = amount.ScaledUnits;
        return true;
    }

    /// <summary>
    /// The range is checked on the decimal before the cast, and the cast to long then drops any
    /// fraction. For example, 0 and 3651 fail, and 30 gives 30 days.
    /// </summary>
    private bool TryReadLookback(out long days)
    {
        days = 0;
        if (!NoReceiptLookbackField.TryGetNumber(out var typed))
            return false;
        if (typed < 1m || typed > 3650m)
            return false;
        days = (long)typed;
        return true;
    }

    /// <summary>
    /// Turns scaled units back into editable text in the shop's currency. DiscardNoReceipt, the
    /// resets and ConstructNoReceipt all use it for the limit boxes.
    /// </summary>
    private string MoneyText(long scaledUnits) => formatter.Editable(Money.FromScaledUnits(
        scaledUnits, formatter.Profile.Currency));

    /// <summary>
    /// The option tokens must match the values stored for the mode setting. SelectedNoReceiptMode
    /// finds its option by comparing tokens, so a saved token that is none of these three leaves
    /// the selection null.
    /// </summary>
    private void ResolveNoReceipt()
    {
        CardNoReceiptTitle = Localiser.Text(SetupReturnsStringKeys.CardNoReceipt);
        CardNoReceiptOfferedTitle = Localiser.Text(SetupReturnsStringKeys.CardNoReceiptOffered);
        NoReceiptFootnote = Localiser.Text(SetupReturnsStringKeys.NoReceiptFootnote);
        NoReceiptDaysAffix = Localiser.Text(SetupReturnsStringKeys.NoReceiptDays);
        noReceiptModeOptions =
        [
            new("off", Localiser.Text(SetupReturnsStringKeys.NoReceiptModeOff)),
            new("exchange_and_credit", Localiser.Text(SetupReturnsStringKeys.NoReceiptModeExchangeAndCredit)),
            new("money_back", Localiser.Text(SetupReturnsStringKeys.NoReceiptModeMoneyBack)),
        ];
        Notify(nameof(NoReceiptModeOptions));
        Notify(nameof(SelectedNoReceiptMode));
        NotifyNoReceiptPreview();
    }

    /// <summary>Rebuilds the preview of what a return without a receipt can offer.</summary>
    private void NotifyNoReceiptPreview()
    {
        // Builds four offer lines. Exchange is available unless the mode is off. Credit needs the
        // mode not off and store credit both offered and allowed. Money needs the money_back mode
        // and money back allowed. Card is always shown as unavailable. For example,
        // exchange_and_credit with money back allowed shows the money line as off.
        var off = NoReceiptIsOff;
        var moneyback = string.Equals(modeCurrent, "money_back", StringComparison.Ordinal);
        var credit = !off && offersStoreCredit && allowStoreCredit;
        noReceiptOffers =
        [
            new(Localiser.Text(SetupReturnsStringKeys.NoReceiptOfferExchange),
                Localiser.Text(off
                    ? SetupReturnsStringKeys.NoReceiptDetailOff
                    : SetupReturnsStringKeys.NoReceiptDetailExchange), !off),
            new(Localiser.Text(SetupReturnsStringKeys.NoReceiptOfferCredit),
                Localiser.Text(credit
                    ? SetupReturnsStringKeys.NoReceiptDetailCredit
                    : SetupReturnsStringKeys.NoReceiptDetailCreditOff), credit),
            new(Localiser.Text(SetupReturnsStringKeys.NoReceiptOfferMoney),
                Localiser.Text(!off && moneyback && allowMoneyBack
                    ? SetupReturnsStringKeys.NoReceiptDetailMoney
                    : SetupReturnsStringKeys.NoReceiptDetailMoneyOff),
                !off && moneyback && allowMoneyBack),
            new(Localiser.Text(SetupReturnsStringKeys.NoReceiptOfferCard),
                Localiser.Text(SetupReturnsStringKeys.NoReceiptDetailCard), false),
        ];
        Notify(nameof(NoReceiptOffers));
        Notify(nameof(NoReceiptIsOff));
    }

    /// <summary>Off offers no path for a return without a receipt.</summary>
    public bool NoReceiptIsOff => string.Equals(modeCurrent, "off", StringComparison.Ordinal);

    /// <summary>
    /// These texts are filled by ResolveNoReceipt and stay empty until Resolve runs.
    /// </summary>
    public string CardNoReceiptTitle { get; private set; } = string.Empty;
    public string CardNoReceiptOfferedTitle { get; private set; } = string.Empty;
    public string NoReceiptFootnote { get; private set; } = string.Empty;
    public string NoReceiptDaysAffix { get; private set; } = string.Empty;

    /// <summary>
    /// These rows are assigned in RegisterNoReceiptRows during construction.
    /// </summary>
    public SettingRowViewModel NoReceiptModeRow { get; private set; } = null!;
    public SettingRowViewModel NoReceiptLimitReturnRow { get; private set; } = null!;
    public SettingRowViewModel NoReceiptLimitDayRow { get; private set; } = null!;
    public SettingRowViewModel NoReceiptSoldCheckRow { get; private set; } = null!;
    public SettingRowViewModel NoReceiptLookbackRow { get; private set; } = null!;
    /// <summary>
    /// These boxes are assigned in ConstructNoReceipt. Their text is the current value and is read
    /// back by TryReadLimit and TryReadLookback.
    /// </summary>
    public InputField NoReceiptLimitReturnField { get; private set; } = null!;
    public InputField NoReceiptLimitDayField { get; private set; } = null!;
    public InputField NoReceiptLookbackField { get; private set; } = null!;
    /// <summary>
    /// Built from the formatter in ConstructNoReceipt to go with the two limit boxes.
    /// </summary>
    public MoneyAffix NoReceiptMoneyAffix { get; private set; }

    public IReadOnlyList<SettingOptionViewModel> NoReceiptModeOptions => noReceiptModeOptions;

    /// <summary>
    /// The getter looks up the option whose token equals modeCurrent. The setter ignores null and
    /// ignores the token already chosen, so re-selecting the same option raises no notifications.
    /// </summary>
    public SettingOptionViewModel? SelectedNoReceiptMode
    {
        get => noReceiptModeOptions.FirstOrDefault(option => string.Equals(option.Token, modeCurrent, StringComparison.Ordinal));
        set
        {
            if (value is not null && !string.Equals(value.Token, modeCurrent, StringComparison.Ordinal))
            {
                modeCurrent = value.Token;
                Notify();
                NotifyNoReceiptPreview();
                Reevaluate();
            }
        }
    }

    /// <summary>
    /// Changing the flag also changes ShowsNoReceiptLookback, so both properties are notified
    /// before dirty state is re-checked.
    /// </summary>
    public bool NoReceiptSoldCheck
    {
        get => soldCheckCurrent;
        set
        {
            if (soldCheckCurrent != value)
            {
                soldCheckCurrent = value;
                Notify();
                Notify(nameof(ShowsNoReceiptLookback));
                Reevaluate();
            }
        }
    }

    /// <summary>The lookback is shown only with the sold check on.</summary>
    public bool ShowsNoReceiptLookback => soldCheckCurrent;

    /// <summary>
    /// Rebuilt as a new list by NotifyNoReceiptPreview, which then raises a notification for it.
    /// </summary>
    public IReadOnlyList<NoReceiptOfferViewModel> NoReceiptOffers => noReceiptOffers;

    #endregion

    #region Return window

    /// <summary>
    /// WindowRow is assigned in RegisterWindowRow and WindowField in ConstructWindow, both during
    /// construction.
    /// </summary>
    public SettingRowViewModel WindowRow { get; private set; } = null!;
    public InputField WindowField { get; private set; } = null!;

    /// <summary>
    /// Text that does not read counts as both dirty and not default. The shipped default is
    /// compared as a whole number of days.
    /// </summary>
    private void RegisterWindowRow()
    {
        WindowRow = RegisterSetting(WindowSpec,
            () => !TryReadWindow(out var typed) || typed != windowSaved,
            () => !TryReadWindow(out var typed) || typed != SettingsCatalog.ReturnsWindowDays.ShippedDefault.AsNumber(),
            () =>
            {
                WindowField.Text = SettingsCatalog.ReturnsWindowDays.ShippedDefault.AsNumber().ToString(CultureInfo.InvariantCulture);
                WindowField.ClearMessage();
            });
    }

    /// <summary>
    /// Accepts 0 to 365, the same range as the box's rule in ConstructWindow. Unlike the lookback,
    /// 0 is allowed here. A fraction is dropped by the cast, so 14 reads as 14 days.
    /// </summary>
    private bool TryReadWindow(out long days)
    {
        days = 0;
        if (!WindowField.TryGetNumber(out var typed))
            return false;
        if (typed < 0m || typed > 365m)
            return false;
        days = (long)typed;
        return true;
    }

    #endregion

    #region Presentation

    /// <summary>
    /// StoreCreditRow, ExpiryRow and SupplierReasonsRow are null when their edition flag is off.
    /// MoneyBackRow and ReasonsRow always exist.
    /// </summary>
    public SettingRowViewModel MoneyBackRow { get; }
    public SettingRowViewModel? StoreCreditRow { get; }
    public SettingRowViewModel? ExpiryRow { get; }
    public SettingRowViewModel ReasonsRow { get; }

    /// <summary>
    /// Both editors are created in the constructor with the '|' check, and their capacity is at
    /// least ReasonLimit.
    /// </summary>
    public TokenListEditorViewModel Reasons { get; }
    public TokenListEditorViewModel SupplierReasons { get; }
    /// <summary>
    /// Mirrors the flag that decides whether SupplierReasonsRow is registered.
    /// </summary>
    public bool ShowsSupplierReasons => offersPurchaseReturns;

    /// <summary>
    /// Filled in Resolve together with the other card texts.
    /// </summary>
    public string CardSupplierReasonsTitle { get; private set; } = string.Empty;

    public string SupplierReasonEntryName { get; private set; } = string.Empty;

    public SettingRowViewModel? SupplierReasonsRow { get; }

    /// <summary>
    /// Set to empty in the constructor and filled with localised text in Resolve.
    /// </summary>
    public string CardRefundTitle { get; private set; }
    public string CardReasonsTitle { get; private set; }
    public string ExpiryName { get; private set; }
    public string GoesLabel { get; private set; }
    public string ReasonEntryName { get; private set; }
    public string ExchangeOnlyText { get; private set; }
    public string LinkedNote { get; private set; }

    /// <summary>The page's localised texts, by key.</summary>
    public IReadOnlyDictionary<string, string> Words => words;

    /// <summary>
    /// Both lists are cleared and refilled on every Resolve, so the choice objects are replaced
    /// each time.
    /// </summary>
    public ObservableCollection<StoreCreditExpiryChoiceViewModel> ExpiryChoices { get; } = [];
    public ObservableCollection<ReturnGoesChoiceViewModel> GoesChoices { get; } = [];

    /// <summary>
    /// Also notifies ShowsExchangeOnly and PreviewMoneyDetail, because both are worked out from
    /// allowMoneyBack.
    /// </summary>
    public bool AllowMoneyBack
    {
        get => allowMoneyBack;
        set
        {
            if (allowMoneyBack != value)
            {
                allowMoneyBack = value;
                Notify();
                Notify(nameof(ShowsExchangeOnly));
                Notify(nameof(PreviewMoneyDetail));
                Reevaluate();
            }
        }
    }

    /// <summary>
    /// When store credit is not offered, writes are ignored, so allowStoreCredit stays false and
    /// nothing is notified.
    /// </summary>
    public bool AllowStoreCredit
    {
        get => allowStoreCredit;
        set
        {
            if (offersStoreCredit && allowStoreCredit != value)
            {
                allowStoreCredit = value;
                Notify();
                Notify(nameof(ShowsExpiry));
                Notify(nameof(ShowsExchangeOnly));
                NotifyCreditPreview();
                Reevaluate();
            }
        }
    }

    /// <summary>
    /// Goes through SelectChoice so that expiryKind, the selection and the credit preview change
    /// together.
    /// </summary>
    public StoreCreditExpiryChoiceViewModel SelectedExpiry
    {
        get => selectedExpiry;
        set { if (value is not null && !Equals(selectedExpiry, value)) SelectChoice(value.Kind); }
    }

    /// <summary>
    /// Sets only newGoes, the destination that OnReasonsChanged gives to names added later.
    /// Existing entries in goes keep their destination.
    /// </summary>
    public ReturnGoesChoiceViewModel SelectedGoes
    {
        get => selectedGoes;
        set
        {
            if (value is not null && !Equals(selectedGoes, value))
            {
                selectedGoes = value;
                newGoes = value.Kind;
                Notify();
            }
        }
    }

    /// <summary>
    /// ShowsExchangeOnly is true when neither money back nor store credit is on. For example, money
    /// back off and store credit not offered give true.
    /// </summary>
    public bool ShowsStoreCredit => offersStoreCredit;
    public bool ShowsExpiry => offersStoreCredit && allowStoreCredit;
    public bool ShowsExchangeOnly => !allowMoneyBack && (!offersStoreCredit || !allowStoreCredit);
    public bool OffersStoreCreditNow => offersStoreCredit && allowStoreCredit;
    public bool StoreCreditIsOff => offersStoreCredit && !allowStoreCredit;

    /// <summary>
    /// Uses Word, so it is empty until Resolve has filled words.
    /// </summary>
    public string PreviewMoneyDetail => Word(allowMoneyBack ? "preview_money_detail" : "preview_off");

    /// <summary>
    /// Shows the needs text only while store credit is offered and allowed; otherwise it shows the
    /// off text.
    /// </summary>
    public string PreviewCreditDetail => Word(OffersStoreCreditNow
        ? "preview_credit_needs" : "preview_off");

    /// <summary>Empty when store credit is off, so its description line goes quiet.</summary>
    public string PreviewCreditSub => OffersStoreCreditNow
        ? expiryKind == StoreCreditExpiryKind.None
            ? Word("preview_credit_sub_none")
            : Localiser.Text(SetupReturnsStringKeys.PreviewCreditSub, new Dictionary<string, string>
            { ["expiry"] = Localiser.Text(StoreCreditStringKeys.ExpiryName(expiryKind)) })
        : string.Empty;

    #endregion

    #region Save, discard

    /// <summary>How many refund-policy settings differ from the saved policy.</summary>
    private int PolicyEditCount =>
        (allowMoneyBack != savedPolicy.AllowMoneyBack ? 1 : 0)
        + (offersStoreCredit && allowStoreCredit != savedPolicy.AllowStoreCredit ? 1 : 0)
        + (offersStoreCredit && expiryKind != savedPolicy.DefaultExpiry.Kind ? 1 : 0);

    /// <summary>
    /// DiscardWindow and DiscardNoReceipt restore their boxes from the saved fields. ReadPolicy
    /// resets the policy values from the source. LoadReasons rebuilds goes from savedReasons and
    /// clears the added marks. The notifications then refresh every bound policy property.
    /// </summary>
    protected override void DiscardCore()
    {
        DiscardWindow();
        DiscardNoReceipt();
        ReadPolicy();
        LoadReasons(savedReasons);
        SupplierReasons.SetValues(CashReasons.Parse(savedSupplierReasons));
        SyncSupplierRows();
        Notify(nameof(AllowMoneyBack));
        Notify(nameof(AllowStoreCredit));
        Notify(nameof(SelectedExpiry));
        Notify(nameof(ShowsExpiry));
        Notify(nameof(ShowsExchangeOnly));
        Notify(nameof(PreviewMoneyDetail));
        NotifyCreditPreview();
    }

    /// <summary>
    /// Rebuilds every localised text and both choice lists in the current language, then refreshes
    /// the editors and the reason rows so they pick up the new texts.
    /// </summary>
    protected override void Resolve()
    {
        base.Resolve();
        CardRefundTitle = Localiser.Text(SetupReturnsStringKeys.CardRefund);
        CardReasonsTitle = Localiser.Text(SetupReturnsStringKeys.CardReasons);
        ExpiryName = Localiser.Text(SetupReturnsStringKeys.ExpiryName);
        GoesLabel = Localiser.Text(SetupReturnsStringKeys.GoesLabel);
        ReasonEntryName = Localiser.Text(SetupReturnsStringKeys.ReasonsEntryName);
        CardSupplierReasonsTitle = Localiser.Text(SetupReturnsStringKeys.CardSupplierReasons);
        SupplierReasonEntryName = Localiser.Text(SetupReturnsStringKeys.SupplierReasonsEntryName);
        ExchangeOnlyText = Localiser.Text(SetupReturnsStringKeys.ExchangeOnly);
        LinkedNote = Localiser.Text(SetupReturnsStringKeys.LinkedNote);

        ExpiryChoices.Clear();
        foreach (var choice in StoreCreditExpiry.DefaultChoices)
            ExpiryChoices.Add(new StoreCreditExpiryChoiceViewModel(
                choice, Localiser.Text(StoreCreditStringKeys.ExpiryName(choice))));
        // If the current expiry kind is not among the choices, the first choice is selected.
        // expiryKind itself is left as it was.
        selectedExpiry = ExpiryChoices.FirstOrDefault(choice => choice.Kind == expiryKind) ?? ExpiryChoices[0];

        GoesChoices.Clear();
        foreach (var kind in Enum.GetValues<ReturnDisposition>())
            GoesChoices.Add(new ReturnGoesChoiceViewModel(kind, Localiser.Text(GoesKey(kind))));
        // The goes choices cover every ReturnDisposition value. The first one is used when newGoes
        // matches none of them.
        selectedGoes = GoesChoices.FirstOrDefault(choice => choice.Kind == newGoes) ?? GoesChoices[0];

        // Replaced as a whole, not updated entry by entry, so Word never sees a mix of old and new
        // languages.
        words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["col_reason"] = Localiser.Text(SetupReturnsStringKeys.ColReason),
            ["col_goes"] = Localiser.Text(SetupReturnsStringKeys.ColGoes),
            ["col_order"] = Localiser.Text(SetupReturnsStringKeys.ColOrder),
            ["reasons_caption"] = Localiser.Text(SetupReturnsStringKeys.ReasonsCaption),
            ["supplier_caption"] = Localiser.Text(SetupReturnsStringKeys.SupplierReasonsCaption),
            ["legend_title"] = Localiser.Text(SetupReturnsStringKeys.LegendTitle),
            ["legend_sellable_name"] = Localiser.Text(SetupReturnsStringKeys.GoesSellable),
            ["legend_sellable"] = Localiser.Text(SetupReturnsStringKeys.LegendSellable),
            ["legend_held_name"] = Localiser.Text(SetupReturnsStringKeys.GoesQuarantine),
            ["legend_held"] = Localiser.Text(SetupReturnsStringKeys.LegendQuarantine),
            ["legend_off_name"] = Localiser.Text(SetupReturnsStringKeys.GoesWriteOff),
            ["legend_off"] = Localiser.Text(SetupReturnsStringKeys.LegendWriteOff),
            ["preview_title"] = Localiser.Text(SetupReturnsStringKeys.PreviewTitle),
            ["preview_hint"] = Localiser.Text(SetupReturnsStringKeys.PreviewHint),
            ["preview_money"] = Localiser.Text(SetupReturnsStringKeys.PreviewMoney),
            ["preview_money_detail"] = Localiser.Text(SetupReturnsStringKeys.PreviewMoneyDetail),
            ["preview_credit"] = Localiser.Text(SetupReturnsStringKeys.PreviewCredit),
            ["preview_credit_needs"] = Localiser.Text(SetupReturnsStringKeys.PreviewCreditNeeds),
            ["preview_credit_sub_none"] = Localiser.Text(SetupReturnsStringKeys.PreviewCreditSubNone),
            ["preview_exchange"] = Localiser.Text(SetupReturnsStringKeys.PreviewExchange),
            ["preview_always"] = Localiser.Text(SetupReturnsStringKeys.PreviewAlways),
            ["preview_off"] = Localiser.Text(SetupReturnsStringKeys.PreviewOff),
            ["preview_foot"] = Localiser.Text(SetupReturnsStringKeys.PreviewFoot),
            ["preview_link"] = Localiser.Text(SetupReturnsStringKeys.PreviewLink),
            ["spend_note"] = Localiser.Text(SetupReturnsStringKeys.SpendNote),
            ["change_note"] = Localiser.Text(SetupReturnsStringKeys.ChangeNote),
        };
        // Runs after words is rebuilt, so the no-receipt options and offer lines use the current
        // language.
        ResolveNoReceipt();
        Reasons.Refresh();
        SupplierReasons.Refresh();
        ReasonRows.RefreshAll();
        SupplierRows.RefreshAll();
    }

    #endregion

    #region Reason disposition

    /// <summary>The save form of one reason kind: its token.</summary>
    private static string TokenOf(ReturnDisposition kind) => kind switch
    {
        ReturnDisposition.Quarantine => "quarantine",
        ReturnDisposition.WriteOff => "write-off",
        _ => "sellable",
    };

    /// <summary>
    /// Unknown kinds fall back to the sellable text, just as TokenOf falls back to the sellable
    /// token.
    /// </summary>
    private static ResourceKey GoesKey(ReturnDisposition kind) => kind switch
    {
        ReturnDisposition.Quarantine => SetupReturnsStringKeys.GoesQuarantine,
        ReturnDisposition.WriteOff => SetupReturnsStringKeys.GoesWriteOff,
        _ => SetupReturnsStringKeys.GoesSellable,
    };

    /// <summary>Where a reason's goods go; a reason without an entry takes the chosen default.</summary>
    private ReturnDisposition DispositionOf(string name) =>
        goes.TryGetValue(name, out var kind) ? kind : newGoes;

    /// <summary>The save form: "Name:token" pairs, '|' between.</summary>
    private string Serialise() => string.Join(NameSeparator,
        Reasons.Values.Select(name => name + ":" + TokenOf(DispositionOf(name))));

    /// <summary>
    /// Parses the stored text and writes it back in the same "Name:token" form as Serialise. The
    /// ordinal comparisons with Serialise then compare like with like.
    /// </summary>
    private static string Normalise(string stored) => string.Join(NameSeparator,
        SaleReturnReasons.Parse(stored).Select(reason => reason.Name + ":" + TokenOf(reason.Disposition)));

    /// <summary>
    /// Joins with a literal '|', the same character as NameSeparator.
    /// </summary>
    private string SerialiseSupplier() => string.Join('|', SupplierReasons.Values);

    /// <summary>
    /// Puts the stored supplier text into the form SerialiseSupplier writes, for the ordinal
    /// comparisons.
    /// </summary>
    private static string NormaliseSupplier(string stored) =>
        string.Join('|', CashReasons.Parse(stored));

    /// <summary>
    /// Returns early when no choice has the kind, as before Resolve fills ExpiryChoices, or when
    /// the kind is already chosen. In that case nothing is notified and nothing is re-checked.
    /// </summary>
    private void SelectChoice(StoreCreditExpiryKind kind)
    {
        var chosen = ExpiryChoices.FirstOrDefault(candidate => candidate.Kind == kind);
        if (chosen is null || kind == expiryKind)
            return;
        expiryKind = kind;
        selectedExpiry = chosen;
        Notify(nameof(SelectedExpiry));
        Notify(nameof(PreviewCreditSub));
        Reevaluate();
    }

    /// <summary>
    /// Notifies every property worked out from store credit and the expiry, after AllowStoreCredit
    /// or DiscardCore changes them.
    /// </summary>
    private void NotifyCreditPreview()
    {
        Notify(nameof(OffersStoreCreditNow));
        Notify(nameof(StoreCreditIsOff));
        Notify(nameof(PreviewCreditDetail));
        Notify(nameof(PreviewCreditSub));
    }

    /// <summary>A localised text by key, or empty.</summary>
    private string Word(string key) => words.TryGetValue(key, out var text) ? text : string.Empty;

    /// <summary>
    /// Names are compared without regard to case. For example, with goes holding Defective and
    /// Broken, a list [Defective, Lost] and newGoes set to Quarantine, Lost is added with
    /// Quarantine and marked as added, and Broken is removed.
    /// </summary>
    private void OnReasonsChanged(object? sender, EventArgs e)
    {
        // A new name takes the currently chosen destination.
        foreach (var name in Reasons.Values)
            if (goes.TryAdd(name, newGoes))
                addedReasons.Add(name);
        // Names no longer in the list lose their destination.
        foreach (var name in goes.Keys.Where(name => !Reasons.Values.Contains(name, StringComparer.OrdinalIgnoreCase)).ToList())
        {
            // The keys to remove were copied into a list beforehand, because removing from a
            // dictionary while enumerating it throws.
            goes.Remove(name);
            addedReasons.Remove(name);
        }
        // The rows are synced and dirty state re-checked after goes and addedReasons are
        // consistent with the list.
        SyncReasonRows();
        Reevaluate();
    }

    /// <summary>
    /// Each row gets a getter and a setter that close over its name, so a row reads and writes that
    /// name's entry in goes. The last argument marks the rows added since the last load or save.
    /// </summary>
    private void SyncReasonRows()
    {
        ReasonRows.Sync(Reasons.Values,
            name => new ReasonRowViewModel(Localiser, Reasons, name, GoesChoices,
                () => DispositionOf(name), kind => SetGoesOf(name, kind)),
            name => addedReasons.Contains(name));
    }

    /// <summary>
    /// Supplier rows get no destination choices and are never marked as added.
    /// </summary>
    private void SyncSupplierRows()
    {
        SupplierRows.Sync(SupplierReasons.Values,
            name => new ReasonRowViewModel(Localiser, SupplierReasons, name, null, null, null),
            _ => false);
    }

    /// <summary>
    /// Sets the destination of an existing reason and re-checks dirty state. The reasons row is
    /// compared through Serialise, which includes destinations.
    /// </summary>
    private void SetGoesOf(string name, ReturnDisposition kind)
    {
        goes[name] = kind;
        Reevaluate();
    }

    /// <summary>Reads what is saved: the policy, both reason lists, the no-receipt block and the window.</summary>
    private void Reload()
    {
        // The current mode and the sold check are reset along with their saved values. The limit,
        // lookback and window boxes are left alone here: their text is set in the Construct
        // methods, or in the discard methods that LoadAsync runs after Reload.
        ReadPolicy();
        // The saved list is normalised before it is loaded, so the current list starts out
        // serialising to exactly savedReasons.
        savedReasons = Normalise(settings.Effective(SettingsCatalog.SaleReturnReasons, context).Value);
        LoadReasons(savedReasons);
        savedSupplierReasons = NormaliseSupplier(settings.Effective(SettingsCatalog.PurchaseReturnReasons, context).Value);
        SupplierReasons.SetValues(CashReasons.Parse(savedSupplierReasons));
        SyncSupplierRows();
        modeSaved = settings.Effective(SettingsCatalog.ReturnsNoReceiptMode, context).Value;
        modeCurrent = modeSaved;
        limitReturnSaved = settings.Effective(SettingsCatalog.ReturnsNoReceiptLimitPerReturn, context).Value;
        limitDaySaved = settings.Effective(SettingsCatalog.ReturnsNoReceiptLimitPerDay, context).Value;
        soldCheckSaved = settings.Effective(SettingsCatalog.ReturnsNoReceiptSoldCheck, context).Value;
        soldCheckCurrent = soldCheckSaved;
        lookbackSaved = settings.Effective(SettingsCatalog.ReturnsNoReceiptLookbackDays, context).Value;
        windowSaved = settings.Effective(SettingsCatalog.ReturnsWindowDays, context).Value;
    }

    /// <summary>The no-receipt block's boxes: the two limits in the shop's money and the lookback in days.</summary>
    private void ConstructNoReceipt()
    {
        // The limit boxes follow the shop's money rules. The lookback box accepts whole numbers
        // from 1 to 3650, the same range that TryReadLookback checks.
        NoReceiptMoneyAffix = MoneyAffix.From(formatter);
        NoReceiptLimitReturnField = new InputField(InputRules.Money(formatter.Profile), Localiser, true)
        {
            Text = MoneyText(limitReturnSaved),
        };
        NoReceiptLimitDayField = new InputField(InputRules.Money(formatter.Profile), Localiser, true)
        {
            Text = MoneyText(limitDaySaved),
        };
        NoReceiptLookbackField = new InputField(InputRules.WholeNumber(formatter.Profile, 1, 3650), Localiser, true)
        {
            Text = lookbackSaved.ToString(CultureInfo.InvariantCulture),
        };
        // Each box re-checks dirty state on any property change, so typing updates its row
        // straight away.
        NoReceiptLimitReturnField.PropertyChanged += (_, _) => Reevaluate();
        NoReceiptLimitDayField.PropertyChanged += (_, _) => Reevaluate();
        NoReceiptLookbackField.PropertyChanged += (_, _) => Reevaluate();
    }

    /// <summary>The return window's box, in whole days from 0 to 365.</summary>
    private void ConstructWindow()
    {
        // The rule's range of 0 to 365 matches TryReadWindow.
        WindowField = new InputField(InputRules.WholeNumber(formatter.Profile, 0, 365), Localiser, true)
        {
            Text = windowSaved.ToString(CultureInfo.InvariantCulture),
        };
        // Typing in the window box re-checks its row straight away, like the no-receipt boxes.
        WindowField.PropertyChanged += (_, _) => Reevaluate();
    }

    /// <summary>
    /// Store credit is forced off when the edition does not offer it. selectedExpiry comes from
    /// ExpiryChoices and has no match until Resolve has filled that list.
    /// </summary>
    private void ReadPolicy()
    {
        savedPolicy = source.Current;
        allowMoneyBack = savedPolicy.AllowMoneyBack;
        allowStoreCredit = offersStoreCredit && savedPolicy.AllowStoreCredit;
        expiryKind = savedPolicy.DefaultExpiry.Kind;
        selectedExpiry = ExpiryChoices.FirstOrDefault(choice => choice.Kind == expiryKind)!;
    }

    /// <summary>
    /// goes and addedReasons are cleared before the list is refilled. TryAdd keeps the first entry,
    /// so if Parse returns two names that differ only in case, the first one's destination wins.
    /// </summary>
    private void LoadReasons(string stored)
    {
        var reasons = SaleReturnReasons.Parse(stored);
        goes.Clear();
        addedReasons.Clear();
        foreach (var reason in reasons)
            goes.TryAdd(reason.Name, reason.Disposition);
        // goes is filled before SetValues. If SetValues raises Changed, OnReasonsChanged then
        // finds every name already present and marks none as added.
        Reasons.SetValues(reasons.Select(reason => reason.Name));
        SyncReasonRows();
    }

    #endregion
}
