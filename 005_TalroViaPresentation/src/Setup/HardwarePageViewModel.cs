/*
 * Backs the hardware settings page. Ten receipt, drawer and scanner settings are held as saved and
 * current pairs. The page runs the add-printer wizard and a single-printer page over one shared
 * HardwareSettingsViewModel, and other views can attach sections and load steps. Setters change a
 * slot's Current and call Reevaluate so the base page recounts unsaved edits; SaveCoreAsync then
 * saves the open printer form, sends each dirty slot through SettingsAdministration and saves each
 * edited section, folding every verdict into one SettingsSaveResult. The flow field switches
 * between the printer list, the wizard and one printer's page, and NotifyFlow tells bindings about
 * everything that depends on it. Tab and row specs are static and built once from the edition's
 * features.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Input;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Sales;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Setup;

/// <summary>
/// The hardware page: printers, the scanner and the paid customer
/// display, behind its tabs.
/// </summary>
public sealed partial class HardwarePageViewModel : SettingsPageViewModel
{
    /// <summary>One setting's saved and current value.</summary>
    private sealed class Slot<T> : ISlot
    {
        private readonly SettingDefinition<T> definition;

        /// <summary>
        /// Saved and Current start equal, so a new slot is not dirty until a setter changes
        /// Current.
        /// </summary>
        public Slot(SettingDefinition<T> definition, T saved)
        {
            this.definition = definition;
            Saved = saved;
            Current = saved;
        }

        public SettingDefinition<T> Definition => definition;

        SettingDefinition ISlot.Definition => definition;

        public T Saved { get; private set; }

        public T Current { get; set; }

        /// <summary>
        /// Default equality is ordinal for strings, so a prefix that differs only in letter case
        /// still counts as an edit.
        /// </summary>
        public bool IsDirty =>
            !EqualityComparer<T>.Default.Equals(Saved, Current);

        /// <summary>
        /// Compares against the catalogue default, not the saved value, so a row can show it
        /// differs from shipped with nothing unsaved; each row's reset puts Current back to this
        /// default.
        /// </summary>
        public bool DiffersFromShipped =>
            !EqualityComparer<T>.Default.Equals(Current, definition.Default);

        /// <summary>
        /// Converts the typed value into the untyped SettingValue that a SettingChange carries;
        /// SaveCoreAsync reads it only for dirty slots.
        /// </summary>
        public SettingValue CurrentValue => definition.Write(Current);

        /// <summary>
        /// SaveCoreAsync calls this only after the change was applied or reported as no change, so
        /// Saved follows what the store now holds.
        /// </summary>
        public void Commit() => Saved = Current;

        /// <summary>
        /// DiscardCore calls this on every slot, dirty or not; on a clean slot it changes nothing.
        /// </summary>
        public void Discard() => Current = Saved;
    }

    /// <summary>
    /// Lets the save and discard loops walk slots of different value types through one list.
    /// </summary>
    private interface ISlot
    {
        SettingDefinition Definition { get; }

        bool IsDirty { get; }

        SettingValue CurrentValue { get; }

        void Commit();

        void Discard();
    }

    /// <summary>
    /// Owns the printer form, the found and configured printers and their saving; this page drives
    /// it through calls and follows it through FormEdited and PropertyChanged.
    /// </summary>
    private readonly HardwareSettingsViewModel hardware;
    private readonly SettingsAdministration administration;
    private readonly SettingScopeContext context;
    /// <summary>
    /// Called at save time, so changes are made as whoever is signed in then; a null result refuses
    /// every dirty slot.
    /// </summary>
    private readonly Func<UserActor> actor;
    private readonly IValueFormatter formatter;
    private readonly Currency currency;
    /// <summary>
    /// Asked on every read, so the permission properties follow the current user rather than the
    /// one present at construction.
    /// </summary>
    private readonly Func<PermissionKey, bool> holds;
    private readonly Action openAccounts;
    private readonly Slot<string> policy;
    private readonly Slot<long> threshold;
    private readonly Slot<long> copies;
    private readonly Slot<long> reprints;
    private readonly Slot<bool> shared;
    private readonly Slot<bool> printing;
    private readonly Slot<bool> drawerOnSale;
    /// <summary>
    /// Optional provider of the till's payment methods; when it is null, RefreshDrawerWaysAsync
    /// returns at once and no drawer rows show.
    /// </summary>
    private readonly Func<IReadOnlyList<TalroVia.Domain.Payments.PaymentMethod>>? paymentMethods;
    /// <summary>
    /// The last list the provider returned; it stays empty until RefreshDrawerWaysAsync first
    /// completes, so ApplyDrawerWays builds no rows before then.
    /// </summary>
    private IReadOnlyList<TalroVia.Domain.Payments.PaymentMethod> drawerMethods =
        Array.Empty<TalroVia.Domain.Payments.PaymentMethod>();
    private readonly Slot<string> prefix;
    private readonly Slot<string> suffix;
    private readonly Slot<bool> beep;
    /// <summary>
    /// Every slot in one list for the dirty check, save and discard. Threshold, copies, reprints
    /// and shared are included on every edition, even where their rows are never registered.
    /// </summary>
    private readonly List<ISlot> slots;
    /// <summary>Sections added by other views; their edits count and
    /// save with the page.</summary>
    private readonly List<ISettingsPageSection> sections = [];
    /// <summary>
    /// Text exactly as typed, which may not parse; threshold.Current holds the typed amount only
    /// when it does.
    /// </summary>
    private string thresholdText;
    /// <summary>
    /// True while ThresholdText cannot be read as an amount; it adds one to the edit count and one
    /// refusal on save.
    /// </summary>
    private bool thresholdInvalid;
    /// <summary>
    /// Form fingerprint taken when a printer page opened, saved or was discarded; a different
    /// current fingerprint means the form holds unsaved edits.
    /// </summary>
    private string printerSnapshot = string.Empty;
    /// <summary>
    /// Shown on the printer page when Back was refused because of unsaved edits; cleared when a
    /// flow starts or ends.
    /// </summary>
    private string flowNotice = string.Empty;
    /// <summary>
    /// Label table from BuildWords; empty until the first build, so Word and WordOf return empty
    /// strings before then.
    /// </summary>
    private Dictionary<string, string> words = new();
    /// <summary>
    /// The scan test's texts and flags, all set by RecordScan and all cleared together by ClearTry.
    /// </summary>
    private string tryRead = string.Empty;
    private string tryCounts = string.Empty;
    private string tryAfter = string.Empty;
    private string tryVerdict = string.Empty;
    private bool tryEnded;
    private bool hasTry;
    private static readonly PermissionKey ReceiptPermission =
        PermissionKey.For("settings.receipt");
    /// <summary>
    /// Steps that other views add; LoadAsync copies and runs them on each load.
    /// </summary>
    private readonly List<Func<Action?>> loadSteps = [];
    /// <summary>
    /// Pending handlers and removals; while above zero, IsOperationRunning reports true.
    /// </summary>
    private int operations;
    /// <summary>
    /// Decides which of the list, the wizard or one printer's page shows.
    /// </summary>
    private HardwareFlow flow;
    /// <summary>
    /// The connection kind picked on the wizard's first step; None until one is chosen.
    /// </summary>
    private HardwareRoute route;
    /// <summary>
    /// The found printer picked on the find step; null until one is picked, and reset when the
    /// route changes or the first step is shown again.
    /// </summary>
    private string? chosenKey;
    /// <summary>
    /// Guid.Empty when no printer page is open, which makes Current null.
    /// </summary>
    private Guid openPrinterUid;
    /// <summary>
    /// Non-null exactly while the remove confirmation is showing; IsDialogOpen and EscapeFlow both
    /// read it.
    /// </summary>
    private ConsequenceDialogViewModel? removeDialog;
    /// <summary>
    /// Set only while SaveWizardPrinterAsync replays the wizard's steps, so OnStepChanged leaves
    /// the form and the choice untouched.
    /// </summary>
    private bool walkingBack;
    /// <summary>Keys that take values, composed where they are used
    /// rather than stored in Words.</summary>
    private static readonly HashSet<string> ComposedWords = new(StringComparer.Ordinal)
    {
        "RemoveDialogTitle", "TryRead", "TryCounts", "TryAfter", "RemoveWaiting",
    };

    /// <summary>
    /// Reads each setting's effective value for this scope once and uses it as both saved and
    /// current; later saves commit into the slots instead of reading again. Rows are registered
    /// after the tabs are declared, events are wired after every slot exists, and BuildWords runs
    /// last because ApplyDrawerWays inside it reads the drawer slot.
    /// </summary>
    public HardwarePageViewModel(
        ILocaliser localiser, SetupNavigator navigator,
        HardwareSettingsViewModel hardware, SettingsService settings,
        SettingsAdministration administration, SettingScopeContext context,
        Func<UserActor> actor, IValueFormatter formatter, Currency currency,
        Func<PermissionKey, bool> holds, Action openAccounts,
        Func<IReadOnlyList<TalroVia.Domain.Payments.PaymentMethod>>? paymentMethods = null)
        : base(localiser, NavigationDestination.SetupHardware,
            SetupStringKeys.MenuHardware, navigator)
    {
        // A missing dependency throws here, at construction, rather than at first use;
        // paymentMethods is allowed to be null.
        ArgumentNullException.ThrowIfNull(hardware);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(holds);
        ArgumentNullException.ThrowIfNull(openAccounts);
        this.hardware = hardware;
        this.administration = administration;
        this.context = context;
        this.actor = actor;
        this.formatter = formatter;
        this.currency = currency;
        this.holds = holds;
        this.openAccounts = openAccounts;
        this.paymentMethods = paymentMethods;
        policy = new Slot<string>(
            SettingsCatalog.PrintPolicy,
            settings.Effective(SettingsCatalog.PrintPolicy, ref context).Value);
        threshold = new Slot<long>(
            SettingsCatalog.PrintPolicyThresholdScaledUnits,
            settings.Effective(SettingsCatalog.PrintPolicyThresholdScaledUnits, ref context).Value);
        copies = new Slot<long>(
            SettingsCatalog.ReceiptCopies,
            settings.Effective(SettingsCatalog.ReceiptCopies, ref context).Value);
        reprints = new Slot<long>(
            SettingsCatalog.ReprintFreeCopies,
            settings.Effective(SettingsCatalog.ReprintFreeCopies, ref context).Value);
        shared = new Slot<bool>(
            SettingsCatalog.ReceiptPrinterShared,
            settings.Effective(SettingsCatalog.ReceiptPrinterShared, ref context).Value);
        printing = new Slot<bool>(
            SettingsCatalog.ReceiptPrintingEnabled,
            settings.Effective(SettingsCatalog.ReceiptPrintingEnabled, ref context).Value);
        prefix = new Slot<string>(
            SettingsCatalog.ScanPrefixStrip,
            settings.Effective(SettingsCatalog.ScanPrefixStrip, ref context).Value);
        suffix = new Slot<string>(
            SettingsCatalog.ScanSuffixStrip,
            settings.Effective(SettingsCatalog.ScanSuffixStrip, ref context).Value);
        beep = new Slot<bool>(
            SettingsCatalog.ScanSound,
            settings.Effective(SettingsCatalog.ScanSound, ref context).Value);
        drawerOnSale = new Slot<bool>(
            SettingsCatalog.DrawerOpensOnSale,
            settings.Effective(SettingsCatalog.DrawerOpensOnSale, ref context).Value);
        // This order is also the order in which SaveCoreAsync sends dirty changes.
        slots =
        [
            policy, threshold, copies, reprints, shared, printing, drawerOnSale,
            prefix, suffix, beep,
        ];
        // Starts the box from the saved amount, formatted for editing in the page's currency, so
        // the threshold is readable and not marked invalid at first.
        thresholdText = AmountText(threshold.Saved);
        Affix = MoneyAffix.From(formatter);
        // Three steps, each with a readiness test the wizard asks before it lets the user go on: a
        // route chosen, then a printer picked or a usable address typed, then a name that is not
        // blank after trimming. The name step also carries the SavePrinter key.
        Wizard = new WizardHostViewModel(localiser,
        [
            new WizardStep(StepHowKey, SetupHardwareStringKeys.StepHow, () => route != HardwareRoute.None),
            new WizardStep(StepFindKey, SetupHardwareStringKeys.StepFind, StepFindReady),
            new WizardStep(StepNameKey, SetupHardwareStringKeys.StepName,
                () => hardware.PrinterName.Trim().Length > 0,
                SetupHardwareStringKeys.SavePrinter),
        ]);
        // The tab list comes from the static TabSpecs, so it depends only on the edition, not on
        // this instance.
        DeclareTabs([.. TabSpecs]);
        // Each row gets three callbacks: dirty, differs from shipped, and a reset. The reset goes
        // through the same setter the controls use, so a reset notifies and reevaluates exactly
        // like an edit.
        PolicyRow = RegisterSetting(SpecOf(SettingsCatalog.PrintPolicy.Id), () => policy.IsDirty,
            () => policy.DiffersFromShipped, () => SetPolicy(policy.Definition.Default));
        PrintingRow = RegisterSetting(SpecOf(SettingsCatalog.ReceiptPrintingEnabled.Id), () => printing.IsDirty,
            () => printing.DiffersFromShipped, () => SetPrinting(printing.Definition.Default));
        DrawerOnSaleRow = RegisterSetting(SpecOf(SettingsCatalog.DrawerOpensOnSale.Id), () => drawerOnSale.IsDirty,
            () => drawerOnSale.DiffersFromShipped, () => SetDrawerOnSale(drawerOnSale.Definition.Default));
        BeepRow = RegisterSetting(SpecOf(SettingsCatalog.ScanSound.Id), () => beep.IsDirty,
            () => beep.DiffersFromShipped, () => SetBeep(beep.Definition.Default));
        // The prefix and suffix resets assign the property, so the setter's notify and reevaluate
        // run, and a null value is stored as an empty string.
        PrefixRow = RegisterSetting(SpecOf(SettingsCatalog.ScanPrefixStrip.Id), () => prefix.IsDirty,
            () => prefix.DiffersFromShipped, () => PrefixText = prefix.Definition.Default);
        SuffixRow = RegisterSetting(SpecOf(SettingsCatalog.ScanSuffixStrip.Id), () => suffix.IsDirty,
            () => suffix.DiffersFromShipped, () => SuffixText = suffix.Definition.Default);
        // On editions without the rules tab these four rows are never registered and their
        // properties stay null, while their slots still take part in save and discard.
        if (HasRulesTab)
        {
            ThresholdRow = RegisterSetting(SpecOf(SettingsCatalog.PrintPolicyThresholdScaledUnits.Id),
                () => threshold.IsDirty, () => threshold.DiffersFromShipped,
                () => SetThreshold(threshold.Definition.Default));
            // The reset casts the long default to int and passes it through the Copies setter,
            // which clamps it into 1 to 99.
            CopiesRow = RegisterSetting(SpecOf(SettingsCatalog.ReceiptCopies.Id), () => copies.IsDirty,
                () => copies.DiffersFromShipped, () => Copies = (int)copies.Definition.Default);
            ReprintRow = RegisterSetting(SpecOf(SettingsCatalog.ReprintFreeCopies.Id), () => reprints.IsDirty,
                () => reprints.DiffersFromShipped,
                () => ReprintCopies = (int)reprints.Definition.Default);
            SharedRow = RegisterSetting(SpecOf(SettingsCatalog.ReceiptPrinterShared.Id), () => shared.IsDirty,
                () => shared.DiffersFromShipped, () => SetShared(shared.Definition.Default));
        }
        // FormEdited keeps the wizard's readiness and the edit count current; PropertyChanged
        // forwards changes to the found and configured printers; StepChanged opens the network
        // form and clears a stale choice.
        hardware.FormEdited += OnFormEdited;
        hardware.PropertyChanged += OnHardwareChanged;
        Wizard.StepChanged += OnStepChanged;
        // Registers a reload through the base loader for when the page is shown; LoadAsync below
        // is the path that also runs the added load steps.
        RefreshWhenShown(() => LoadPageAsync());
        Initialise();
        BuildWords();
    }

    /// <summary>True only for business editions, which carry the
    /// receipt rules tab.</summary>
    public static bool HasRulesTab => EditionFeatures.Has(Feature.ConditionalPrinting);

    public HardwareSettingsViewModel Hardware => hardware;

    /// <summary>Every label on the page by name, rebuilt when the
    /// language changes.</summary>
    public IReadOnlyDictionary<string, string> Words => words;

    public WizardHostViewModel Wizard { get; }

    public SettingRowViewModel PolicyRow { get; }

    public SettingRowViewModel ThresholdRow { get; }

    public SettingRowViewModel CopiesRow { get; }

    public SettingRowViewModel ReprintRow { get; }

    public SettingRowViewModel SharedRow { get; }

    public SettingRowViewModel PrintingRow { get; }

    public SettingRowViewModel DrawerOnSaleRow { get; }

    /// <summary>The selectable ways to pay, each saying whether it
    /// opens the drawer.</summary>
    public ObservableCollection<DrawerWayRow> DrawerWays { get; } = [];

    public bool HasDrawerWays => DrawerWays.Count > 0;

    /// <summary>
    /// Rebuilds the drawer rows from the last payment methods read: only selectable ones, in
    /// display order. Along the way it tracks whether any method opens the drawer and whether any
    /// cash method stays shut, and those two flags pick the suggestion. The row texts come from
    /// Word, so before BuildWords they are blank.
    /// </summary>
    private void ApplyDrawerWays()
    {
        List<DrawerWayRow> next = [];
        bool opens = false;
        bool stays = false;
        foreach (TalroVia.Domain.Payments.PaymentMethod method in drawerMethods
            .Where(method => method.IsSelectable)
            .OrderBy(method => method.DisplayOrder))
        {
            // Only a cash method that does not open the drawer gets the cash note; non-cash
            // methods that stay shut get none.
            bool behaviourOpens = method.Behaviour.OpensDrawer;
            bool behaviourStays = !behaviourOpens
                && method.BehaviourClass
                    == TalroVia.Domain.Payments.PaymentBehaviourClass.Cash;
            // One opening method is enough to set opens, and likewise one staying cash method sets
            // stays.
            opens |= behaviourOpens;
            stays |= behaviourStays;
            // A custom name wins when it is not empty; otherwise the method's localised name is
            // used, and a method with no known key shows its code.
            string name = method.CustomName.Length > 0
                ? method.CustomName
                : PaymentStringKeys.Method(method) is { } key
                    ? Localiser.Text(key)
                    : method.Code;
            next.Add(new DrawerWayRow(
                name,
                behaviourOpens,
                Word(behaviourOpens ? "DrawerWayOpens" : "DrawerWayStays"),
                behaviourOpens ? TalroVia.Presentation.Views.StatusTone.Positive : TalroVia.Presentation.Views.StatusTone.Neutral,
                behaviourStays ? Word("DrawerWayCashNote") : string.Empty));
        }
        // The collection is replaced only when the rows differ under DrawerWayRow's default
        // equality, so an unchanged list raises no collection events.
        if (!DrawerWays.SequenceEqual(next))
        {
            DrawerWays.Clear();
            foreach (DrawerWayRow row in next)
            {
                DrawerWays.Add(row);
            }
        }
        // Only while the switch is on. Switched off, the setting changes
        // nothing, so a suggestion would advise a change with no effect.
        string advice = !drawerOnSale.Current || next.Count == 0
            ? string.Empty
            : !opens
            ? Word("DrawerSuggestNone")
            : stays
                ? Word("DrawerSuggestCash")
                : string.Empty;
        // Traced with the switch on: a card that opens plus cash that stays gives the cash
        // suggestion; only cash that stays gives the none suggestion; when every method opens
        // there is no suggestion. With the switch off, or with no rows, the suggestion is empty.
        DrawerSuggestion = advice;
        // DrawerSuggestion has a private setter with no notice of its own, so these three notices
        // are what redraw the strip.
        Notify(nameof(HasDrawerWays));
        Notify(nameof(DrawerSuggestion));
        Notify(nameof(ShowsDrawerSuggestion));
    }

    /// <summary>
    /// A name that is missing reads as empty, so a row built before BuildWords, or a key not in the
    /// table, shows blank rather than throwing.
    /// </summary>
    private string Word(string name) =>
        words.TryGetValue(name, out string? text) ? text : string.Empty;

    public SettingRowViewModel PrefixRow { get; }

    public SettingRowViewModel SuffixRow { get; }

    public SettingRowViewModel BeepRow { get; }

    /// <summary>Whether the user may change the receipt rules.</summary>
    public bool CanChangeReceiptRules => holds(ReceiptPermission);

    /// <summary>
    /// The hardware permission; it also gates printer removal and, with the receipt permission, the
    /// paid card.
    /// </summary>
    public bool CanChangePrinters => holds(Permissions.SettingsHardware);

    /// <summary>True when either the receipt rules or the printers may
    /// be changed, so the paid-printing card draws.</summary>
    public bool ShowsPaidCard => CanChangeReceiptRules || CanChangePrinters;

    /// <summary>
    /// These four read through WordOf, and BuildWords notifies them by name, because a binding to
    /// them does not see the dictionary being replaced.
    /// </summary>
    public string OpenDrawerWord => WordOf("HwOpenDrawer");

    public string EditWord => WordOf("HwEdit");

    public string MakeDefaultWord => WordOf("MakeDefault");

    public string ChooseWord => WordOf("Choose");

    private string WordOf(string name) =>
        words.TryGetValue(name, out string? text) ? text : string.Empty;

    /// <summary>Registers a row that a section shows on this page.</summary>
    public SettingRowViewModel RegisterSectionSetting(SettingSpec spec, Func<bool> isDirty,
        Func<bool> differsFromShipped, Action reset) =>
        RegisterSetting(spec, isDirty, differsFromShipped, reset);

    public HardwareFlow Flow => flow;

    public bool IsList => flow == HardwareFlow.None;

    public bool IsAddPrinter => flow == HardwareFlow.AddPrinter;

    public bool IsPrinterPage => flow == HardwareFlow.Printer;

    /// <summary>The Lite policy rows show on the list only, on editions
    /// without the rules tab.</summary>
    public bool ShowLitePolicy => IsList && !HasRulesTab;

    /// <summary>
    /// The wizard and the remove dialog count as dialogs; a printer page on its own does not.
    /// </summary>
    protected override bool IsDialogOpen => flow == HardwareFlow.AddPrinter || removeDialog is not null;

    /// <summary>
    /// Save is hidden during the wizard, which saves through SaveWizardPrinterAsync on its last
    /// step.
    /// </summary>
    public override bool HasSave => flow != HardwareFlow.AddPrinter;

    /// <summary>
    /// An ordinal comparison of the form's fingerprint against the snapshot. Outside the printer
    /// page it is false even with the form open, so wizard edits never count as page edits.
    /// </summary>
    public bool IsPrinterEdited =>
        flow == HardwareFlow.Printer && !string.Equals(printerSnapshot,
            hardware.FormFingerprint, StringComparison.Ordinal);

    /// <summary>
    /// Adds one for an edited printer form and one for unreadable threshold text, plus each
    /// section's count. For example, an edited printer, bad threshold text and a section with two
    /// edits give 4 here, on top of what the base counts itself.
    /// </summary>
    protected override int OtherEditCount =>
        (IsPrinterEdited ? 1 : 0)
        + (thresholdInvalid ? 1 : 0)
        + sections.Sum(section => section.EditCount);

    public string FlowNotice => flowNotice;

    public bool HasFlowNotice => flowNotice.Length > 0;

    public HardwareRoute Route => route;

    /// <summary>
    /// Setting false is ignored, so a radio group unchecking the old route cannot clear the choice;
    /// only the newly checked radio calls ChooseRoute.
    /// </summary>
    public bool IsRouteUsb
    {
        get => route == HardwareRoute.Usb;
        set { if (value) { ChooseRoute(HardwareRoute.Usb); } }
    }

    public bool IsRouteBluetooth
    {
        get => route == HardwareRoute.Bluetooth;
        set { if (value) { ChooseRoute(HardwareRoute.Bluetooth); } }
    }

    public bool IsRouteNetwork
    {
        get => route == HardwareRoute.Network;
        set { if (value) { ChooseRoute(HardwareRoute.Network); } }
    }

    public bool IsRouteWindows
    {
        get => route == HardwareRoute.Windows;
        set { if (value) { ChooseRoute(HardwareRoute.Windows); } }
    }

    /// <summary>
    /// The current step follows the wizard's current key; OnStepChanged and NotifyFlow tell the
    /// bindings when it moves.
    /// </summary>
    public bool IsStepHow => Wizard.CurrentKey == StepHowKey;

    public bool IsStepFind => Wizard.CurrentKey == StepFindKey;

    public bool IsStepName => Wizard.CurrentKey == StepNameKey;

    /// <summary>
    /// Every route other than network picks from a list, while the network route takes a typed
    /// address instead.
    /// </summary>
    public bool IsStepFindList => IsStepFind && route != HardwareRoute.Network;

    public bool IsStepFindNetwork => IsStepFind && route == HardwareRoute.Network;

    /// <summary>A typed address the find step can't use says why Next stays grey.</summary>
    public string AddressProblem => IsStepFindNetwork && hardware.Endpoint.Trim().Length > 0 && !StepFindReady()
        ? Localiser.Text(HardwareStringKeys.RefusedAddress) : string.Empty;

    /// <summary>
    /// None falls through to the USB heading, the same as USB itself.
    /// </summary>
    public string FindHeading => Localiser.Text(route switch
    {
        HardwareRoute.Bluetooth => SetupHardwareStringKeys.FindBluetooth,
        HardwareRoute.Network => SetupHardwareStringKeys.FindNetwork,
        HardwareRoute.Windows => SetupHardwareStringKeys.FindWindows,
        _ => SetupHardwareStringKeys.FindUsb,
    });

    /// <summary>The printers the looking-step lists, by route.
    /// Windows also lists the other Windows printers.</summary>
    public IReadOnlyList<FoundPrinterViewModel> StepFound
    {
        // Built anew on every read, so HasStepFound and IsStepNotFound filter again each time.
        // Network and None list nothing, since network takes a typed address.
        get => route switch
        {
            HardwareRoute.Usb => [.. hardware.Found.Where(
                found => found.Route == DetectedPrinterRoute.Usb)],
            HardwareRoute.Bluetooth => [.. hardware.Found.Where(
                found => found.Route == DetectedPrinterRoute.Bluetooth)],
            HardwareRoute.Windows => [.. hardware.Found.Where(
                found => found.Route == DetectedPrinterRoute.WindowsQueue)
                .Concat(hardware.OtherWindows)],
            _ => [],
        };
    }

    public bool HasStepFound => StepFound.Count > 0;

    /// <summary>
    /// Shown only once the search has stopped, so an empty list while the search is still running
    /// does not read as nothing found.
    /// </summary>
    public bool IsStepNotFound => IsStepFindList && !hardware.IsLooking && !HasStepFound;

    public string? ChosenKey => chosenKey;

    public bool HasChosen => chosenKey is not null;

    /// <summary>
    /// The form's printer name, which BeginSetUp fills when a printer is picked and the user may
    /// have edited since.
    /// </summary>
    public string ChosenName => chosenKey is null ? string.Empty : hardware.PrinterName;

    /// <summary>
    /// The hint needs the list step, the bluetooth route and the hardware model's own flag, all
    /// three.
    /// </summary>
    public bool ShowBluetoothHint => IsStepFindList && route == HardwareRoute.Bluetooth
        && hardware.HasBluetoothHint;

    /// <summary>Whether the extra options are expanded.</summary>
    public bool ShowMore { get; private set; }

    public string MoreLabel => WordOf(ShowMore ? "MoreHide" : "MoreShow");

    /// <summary>
    /// ExitFlow also sets this back to hidden when a flow ends.
    /// </summary>
    public void ToggleMore()
    {
        ShowMore = !ShowMore;
        Notify(nameof(ShowMore));
        Notify(nameof(MoreLabel));
    }

    /// <summary>
    /// Starts the guided flow with no route chosen.
    /// </summary>
    public void BeginAddPrinter()
    {
        // Clears any notice and choice left from an earlier flow and closes the form before the
        // wizard restarts at its first step.
        flowNotice = string.Empty;
        route = HardwareRoute.None;
        chosenKey = null;
        hardware.CloseForm();
        flow = HardwareFlow.AddPrinter;
        Wizard.Restart();
        NotifyFlow();
    }

    public void ChooseRoute(HardwareRoute chosen)
    {
        // Picking the same route again keeps the chosen printer and the open form.
        if (route == chosen)
        {
            return;
        }
        route = chosen;
        chosenKey = null;
        // A fresh choice leaves no half-read form behind: Network
        // opens its own on the next step, the three lists keep
        // their shared one idle until a printer is picked.
        hardware.CloseForm();
        // Every property that reads the route or the choice is notified, because the choice was
        // cleared along with the route.
        foreach (string name in new[] { nameof(Route), nameof(IsRouteUsb), nameof(IsRouteBluetooth),
            nameof(IsRouteNetwork), nameof(IsRouteWindows), nameof(ChosenKey), nameof(HasChosen),
            nameof(ChosenName), nameof(ShowBluetoothHint) })
        {
            Notify(name);
        }
        // Makes the wizard ask its readiness tests again, so the first step's test now sees a
        // route.
        Wizard.Invalidate();
    }

    /// <summary>Picking a printer above the buttons fills the name
    /// below them, where it can be corrected before saving.</summary>
    public void ChoosePrinter(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        // The form is opened for the picked printer first, so ChosenName already reads the name it
        // filled when the notices go out.
        hardware.BeginSetUp(key);
        chosenKey = key;
        Notify(nameof(ChosenKey));
        Notify(nameof(HasChosen));
        Notify(nameof(ChosenName));
        // The find step's test now finds a chosen key, so the wizard is asked to check again.
        Wizard.Invalidate();
    }

    public void CancelAddPrinter()
    {
        // Outside the wizard there is nothing to cancel here; an open printer page's form is left
        // as it is.
        if (flow != HardwareFlow.AddPrinter)
        {
            return;
        }
        hardware.CloseForm();
        flow = HardwareFlow.None;
        NotifyFlow();
    }

    /// <summary>
    /// Saves the printer the wizard built. When the save fails, the
    /// wizard returns to its last step with the form kept as it is.
    /// </summary>
    public async Task SaveWizardPrinterAsync(CancellationToken cancellationToken = default)
    {
        // The same save the printer page uses; Saved returns to the list, and any other verdict
        // keeps the wizard open on its name step.
        PrinterConfigurationVerdict verdict = await hardware.SaveAsync(cancellationToken);
        if (verdict == PrinterConfigurationVerdict.Saved)
        {
            flow = HardwareFlow.None;
            NotifyFlow();
            return;
        }
        // Restarting and stepping forward again shows the last step;
        // the flag keeps the step handler from resetting the form.
        walkingBack = true;
        try
        {
            // Two Next calls from the first step land on the third and last step, the name step.
            Wizard.Restart();
            Wizard.Next();
            Wizard.Next();
        }
        finally
        {
            // Reset in finally, so an exception from the wizard cannot leave later step changes
            // skipping their resets.
            walkingBack = false;
        }
    }

    /// <summary>Counts a handler in while it runs, so the command's
    /// shared busy flag covers it: the Save command is disabled for
    /// as long as anything this page opened is still pending.</summary>
    public async Task RunOperationAsync(Func<Task> operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // Raised before the operation starts and lowered in finally, so a throwing operation still
        // releases Save; overlapping calls simply add up.
        operations++;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the decrement and any
            // bindings it wakes run there.
            await operation().ConfigureAwait(true);
        }
        finally
        {
            operations--;
        }
    }

    /// <summary>
    /// Covers both RunOperationAsync and ConfirmRemoveAsync, since both use the same counter.
    /// </summary>
    protected override bool IsOperationRunning => operations > 0;

    /// <summary>
    /// Leaves every in-page state at once: the remove dialog, any flow and its form, the wizard's
    /// route and choice, and the scan test. NotifyFlow runs last, so bindings see the final state
    /// in one pass.
    /// </summary>
    protected override void EndInPageStep()
    {
        CancelRemove();
        if (flow != HardwareFlow.None)
        {
            ExitFlow();
        }
        route = HardwareRoute.None;
        chosenKey = null;
        flowNotice = string.Empty;
        Wizard.Restart();
        ClearTry();
        NotifyFlow();
    }

    /// <summary>Reads the ways to pay again, then looks for printers
    /// afresh.</summary>
    public async Task LookAgainAsync(CancellationToken cancellationToken = default)
    {
        // The two run in turn, not together: payment methods first, then the printer search.
        await RefreshDrawerWaysAsync(cancellationToken);
        await hardware.LookAgainAsync(cancellationToken);
    }

    /// <summary>
    /// On the network route, the typed endpoint must normalise as an EscPosNetwork address; a null
    /// result keeps Next disabled and AddressProblem explains why. Every other route needs a picked
    /// printer.
    /// </summary>
    private bool StepFindReady() => route == HardwareRoute.Network
        ? ConfigurePrinterOperation.NormaliseEndpoint(PrintTargetKind.EscPosNetwork, hardware.Endpoint) is not null
        : chosenKey is not null;

    private void OnStepChanged(object? sender, EventArgs e)
    {
        if (!walkingBack)
        {
            // Arriving at the find step on the network route opens an empty network form, but only
            // when no form is already open, so a form the user has started is kept.
            if (Wizard.CurrentKey == StepFindKey && route == HardwareRoute.Network
                && !hardware.IsFormOpen)
            {
                hardware.BeginAddNetwork();
                chosenKey = null;
            }
            if (Wizard.CurrentKey == StepHowKey)
            {
                // Backing out and forward asks again, rather than
                // carrying a choice from a step nobody kept it for.
                chosenKey = null;
            }
        }
        // The notices go out on every step change, including the replayed steps of a failed save.
        foreach (string name in new[]
        {
            nameof(IsStepHow), nameof(IsStepFind), nameof(IsStepName),
            nameof(IsStepFindList), nameof(IsStepFindNetwork), nameof(FindHeading),
            nameof(StepFound), nameof(HasStepFound), nameof(IsStepNotFound),
            nameof(ChosenKey), nameof(HasChosen), nameof(ChosenName), nameof(ShowBluetoothHint),
        })
        {
            Notify(name);
        }
    }

    /// <summary>
    /// These look up the open printer in the configured list on each read, so they follow a rename
    /// or a change of default once Configured changes.
    /// </summary>
    public string PrinterTitle => Current?.Name ?? string.Empty;

    public string PrinterState => Current?.State ?? string.Empty;

    public bool PrinterStateIsCaution => Current?.IsCaution == true;

    public bool HasPrinterState => PrinterState.Length > 0;

    public bool PrinterIsDefault => Current?.IsDefault == true;

    public bool PrinterCanOpenDrawer => Current?.CanOpenDrawer == true;

    /// <summary>Removal needs the hardware permission as well as a
    /// printer that can be removed.</summary>
    public bool CanRemovePrinter => hardware.CanRemove && CanChangePrinters;

    /// <summary>
    /// Finds the open printer by uid in the configured list. The cast to a nullable lets
    /// FirstOrDefault return null when no printer matches, rather than a default value.
    /// </summary>
    private ConfiguredPrinterViewModel? Current =>
        openPrinterUid == Guid.Empty
            ? null
            : hardware.Configured.Cast<ConfiguredPrinterViewModel?>()
                .FirstOrDefault(printer => printer!.Value.Uid == openPrinterUid);

    /// <summary>Opens one printer's page, when its form could be
    /// opened for editing.</summary>
    public void OpenPrinter(Guid uid)
    {
        hardware.BeginEdit(uid);
        // BeginEdit may decline; then the page stays on the list and none of this state changes.
        if (!hardware.IsEditing)
        {
            return;
        }
        openPrinterUid = uid;
        // Taken right after the form opens, so an untouched form reads as not edited.
        printerSnapshot = hardware.FormFingerprint;
        flowNotice = string.Empty;
        flow = HardwareFlow.Printer;
        NotifyFlow();
    }

    /// <summary>Back to the list. Unsaved edits show a notice
    /// instead.</summary>
    public void BackToList()
    {
        // With unsaved edits the page stays put and shows the notice; the user has to save or
        // discard first.
        if (IsPrinterEdited)
        {
            flowNotice = Localiser.Text(SetupHardwareStringKeys.UnsavedBack);
            Notify(nameof(FlowNotice));
            Notify(nameof(HasFlowNotice));
            return;
        }
        ExitFlow();
    }

    /// <inheritdoc cref="FirstRunPageViewModel.TryHandleEscape"/>
    public bool EscapeFlow()
    {
        // The order matters: an open remove dialog closes first, then the wizard, then a printer
        // page with no edits. An edited printer page returns false and keeps its edits.
        if (removeDialog is not null)
        {
            CancelRemove();
            return true;
        }
        switch (flow)
        {
            case HardwareFlow.AddPrinter:
                CancelAddPrinter();
                return true;
            case HardwareFlow.Printer when !IsPrinterEdited:
                ExitFlow();
                return true;
            default:
                return false;
        }
    }

    public async Task MakeDefaultAsync(Guid uid, CancellationToken cancellationToken = default)
    {
        // Once the hardware call completes, the printer header is notified, since the default
        // marker may have moved.
        await hardware.MakeDefaultAsync(uid, cancellationToken);
        NotifyPrinter();
    }

    public Task TestOpenPrinterAsync(CancellationToken cancellationToken = default) =>
        hardware.TestPrintFormAsync(cancellationToken);

    /// <summary>Closes the form and returns to the list.</summary>
    private void ExitFlow()
    {
        hardware.CloseForm();
        ShowMore = false;
        flow = HardwareFlow.None;
        // Clearing the uid makes Current null, so every printer header property reads empty.
        openPrinterUid = Guid.Empty;
        printerSnapshot = string.Empty;
        NotifyFlow();
    }

    /// <summary>The open consequence dialog, or none.</summary>
    public ConsequenceDialogViewModel? RemoveDialog => removeDialog;

    public bool IsRemoveOpen => removeDialog is not null;

    public void RequestRemove()
    {
        // Works only from the printer page, with the printer still in the configured list and
        // removal allowed; otherwise the request does nothing.
        if (flow != HardwareFlow.Printer || Current is not { } printer || !CanRemovePrinter)
        {
            return;
        }
        // Jobs still waiting lengthen the note. For example, with 3 waiting the plural text gets
        // count 3, followed by the reprint sentence; with none, only the base note shows.
        int waiting = hardware.WaitingFor(printer.Uid);
        string note = Localiser.Text(SetupHardwareStringKeys.RemoveNote);
        if (waiting > 0)
        {
            note += " " + Localiser.Plural(SetupHardwareStringKeys.RemoveWaiting, waiting,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["count"] = waiting.ToString(System.Globalization.CultureInfo.CurrentCulture),
                }) + " " + Localiser.Text(SetupHardwareStringKeys.RemoveReprint);
        }
        // The confirm action captures this printer's uid at request time; the title fills the
        // placeholder named by StepNameKey's value with the printer's name.
        removeDialog = new ConsequenceDialogViewModel(Localiser,
            new ConsequenceDialogContent(
                Localiser.Text(SetupHardwareStringKeys.RemoveDialogTitle,
                    new Dictionary<string, string>(StringComparer.Ordinal) { [StepNameKey] = printer.Name }),
                note, Localiser.Text(SetupHardwareStringKeys.RemoveConfirm),
                Localiser.Text(SetupHardwareStringKeys.RemoveKeep)),
            () => ConfirmRemoveAsync(printer.Uid),
            CancelRemove);
        Notify(nameof(RemoveDialog));
        Notify(nameof(IsRemoveOpen));
    }

    public void CancelRemove()
    {
        // Closing only drops the dialog; nothing was changed yet, so nothing needs undoing.
        removeDialog = null;
        Notify(nameof(RemoveDialog));
        Notify(nameof(IsRemoveOpen));
    }

    private async Task ConfirmRemoveAsync(Guid uid)
    {
        // Held across the await, so Save cannot write back in the
        // middle of this act: the same counter the operations use.
        operations++;
        bool archived;
        try
        {
            // Runs inside the operation count, so Save stays blocked until the archive returns,
            // even if it throws.
            archived = await hardware.ArchiveAsync(uid);
        }
        finally
        {
            operations--;
        }
        // The dialog closes whether or not the printer was archived; only a successful archive
        // leaves the printer page, whose printer is gone.
        removeDialog = null;
        Notify(nameof(RemoveDialog));
        Notify(nameof(IsRemoveOpen));
        if (archived)
        {
            ExitFlow();
        }
    }

    /// <summary>Opens the scanner tab.</summary>
    public void ShowScannerTab() => SelectTab(ScannerTab);

    public void OpenAccounts() => openAccounts();

    /// <summary>The four policies, as booleans the radios bind to.</summary>
    public bool IsPolicyAlways
    {
        // These four tokens are the only ones the radios set; a stored token outside them leaves
        // every radio unchecked.
        get => policy.Current == "always";
        set { if (value) { SetPolicy("always"); } }
    }

    public bool IsPolicyAsk
    {
        get => policy.Current == "ask";
        set { if (value) { SetPolicy("ask"); } }
    }

    public bool IsPolicyNever
    {
        get => policy.Current == "never";
        set { if (value) { SetPolicy("never"); } }
    }

    public bool IsPolicyAbove
    {
        get => policy.Current == "above_value";
        set { if (value) { SetPolicy("above_value"); } }
    }

    /// <summary>Business editions only: the threshold is a paid
    /// rule.</summary>
    public bool ShowThreshold => HasRulesTab && IsPolicyAbove;

    private void SetPolicy(string token)
    {
        // ShowThreshold depends on the policy, so it is notified along with the radios.
        policy.Current = token;
        foreach (string name in new[]
        {
            nameof(IsPolicyAlways), nameof(IsPolicyAsk), nameof(IsPolicyNever),
            nameof(IsPolicyAbove), nameof(ShowThreshold),
        })
        {
            Notify(name);
        }
        Reevaluate();
    }

    /// <summary>Affixed (<c>PKR 500.00</c>, <c>500.00 PKR</c>) or
    /// bare, whichever the shop's own currency setting asks for.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>The threshold as the shop's own currency text.</summary>
    public string ThresholdText
    {
        get => thresholdText;
        set
        {
            // Text that reads as an amount sets the threshold; unreadable text is kept as typed and
            // marked, and the threshold keeps its saved amount, so Save has no value to send.
            thresholdText = value ?? string.Empty;
            // Example: text the formatter cannot read marks it invalid and puts the saved amount
            // back in the slot. The slot is then clean, yet OtherEditCount still counts one edit
            // and SaveCoreAsync counts one refusal.
            thresholdInvalid = !formatter.TryParseAmount(thresholdText, out Money amount);
            threshold.Current = thresholdInvalid ? threshold.Saved : amount.ScaledUnits;
            Notify(nameof(ThresholdText));
            Notify(nameof(ThresholdInvalid));
            Reevaluate();
        }
    }

    public bool ThresholdInvalid => thresholdInvalid;

    private void SetThreshold(long scaledUnits)
    {
        // Used by the row reset; it sets the amount and the text together, so the text is readable
        // and not marked invalid afterwards.
        threshold.Current = scaledUnits;
        thresholdText = AmountText(scaledUnits);
        thresholdInvalid = false;
        Notify(nameof(ThresholdText));
        Notify(nameof(ThresholdInvalid));
        Reevaluate();
    }

    private string AmountText(long scaledUnits) =>
        formatter.Editable(Money.FromScaledUnits(scaledUnits, currency));

    /// <summary>
    /// First throws when no spec has the id, so every row the constructor registers needs a spec in
    /// Specs; on editions without rules, neither the rules rows nor their specs exist.
    /// </summary>
    private static SettingSpec SpecOf(string id) =>
        Specs.First(spec => string.Equals(spec.Id, id, StringComparison.Ordinal));

    public int Copies
    {
        // ReceiptCopyCount.Of turns the stored long into the count the control shows.
        get => ReceiptCopyCount.Of(copies.Current);
        set
        {
            // Clamped before storing; for example, 0 becomes 1 and 150 becomes 99.
            copies.Current = Math.Clamp(value, 1, 99);
            Notify(nameof(Copies));
            Reevaluate();
        }
    }

    public int ReprintCopies
    {
        // The read is clamped too, so a stored value outside 0 to 99 shows in range: a stored -1
        // shows 0, while the slot keeps -1 until the next set.
        get => (int)Math.Clamp(reprints.Current, 0, 99);
        set
        {
            reprints.Current = Math.Clamp(value, 0, 99);
            Notify(nameof(ReprintCopies));
            Reevaluate();
        }
    }

    public bool IsShared
    {
        get => shared.Current;
        set => SetShared(value);
    }

    public bool IsPrintingOn
    {
        get => printing.Current;
        set => SetPrinting(value);
    }

    public bool IsDrawerOnSale
    {
        get => drawerOnSale.Current;
        set => SetDrawerOnSale(value);
    }

    /// <summary>Said only when the switch is on.</summary>
    public string DrawerSuggestion { get; private set; } = string.Empty;

    public bool ShowsDrawerSuggestion => DrawerSuggestion.Length > 0;

    /// <summary>
    /// The shared, printing and beep setters each follow the same pattern: store, notify their own
    /// property, reevaluate.
    /// </summary>
    private void SetShared(bool value)
    {
        shared.Current = value;
        Notify(nameof(IsShared));
        Reevaluate();
    }

    private void SetPrinting(bool value)
    {
        printing.Current = value;
        Notify(nameof(IsPrintingOn));
        Reevaluate();
    }

    private void SetDrawerOnSale(bool value)
    {
        drawerOnSale.Current = value;
        // The drawer rows' suggestion depends on this switch, so ApplyDrawerWays runs before
        // Reevaluate.
        Notify(nameof(IsDrawerOnSale));
        // This decides whether the warning about cash shows, so the
        // strip has to know it.
        ApplyDrawerWays();
        Reevaluate();
    }

    /// <summary>Reads the till's ways to pay off the UI thread and
    /// redraws the drawer rows.</summary>
    private async Task RefreshDrawerWaysAsync(CancellationToken cancellationToken)
    {
        // With no provider there are no methods to read, and the rows keep whatever they last had.
        if (paymentMethods is null)
        {
            return;
        }
        IReadOnlyList<TalroVia.Domain.Payments.PaymentMethod> methods;
        try
        {
            // The provider runs on the thread pool; with no ConfigureAwait, the await resumes on
            // the captured context before the rows are rebuilt. Other exceptions, including
            // cancellation, reach the caller.
            methods = await Task.Run(paymentMethods, cancellationToken);
        }
        catch (ObjectDisposedException)
        {
            // The page went away while the read was pending.
            return;
        }
        // The rows and suggestion are rebuilt only after a read succeeds.
        drawerMethods = methods;
        ApplyDrawerWays();
    }

    /// <summary>Characters stripped from the start of each scan.</summary>
    public string PrefixText
    {
        get => prefix.Current;
        set
        {
            // Null is stored as an empty string, so the slot never holds null from this setter.
            prefix.Current = value ?? string.Empty;
            Notify(nameof(PrefixText));
            Reevaluate();
        }
    }

    /// <summary>
    /// The characters stripped from the end of each scan, stored the same way as the prefix.
    /// </summary>
    public string SuffixText
    {
        get => suffix.Current;
        set
        {
            suffix.Current = value ?? string.Empty;
            Notify(nameof(SuffixText));
            Reevaluate();
        }
    }

    public bool BeepOn
    {
        get => beep.Current;
        set => SetBeep(value);
    }

    private void SetBeep(bool value)
    {
        beep.Current = value;
        Notify(nameof(BeepOn));
        Reevaluate();
    }

    public bool HasTry => hasTry;

    public string TryReadText => tryRead;

    public string TryCountsText => tryCounts;

    public bool TryEnded => tryEnded;

    public string TryAfterText => tryAfter;

    public string TryVerdictText => tryVerdict;

    /// <summary>One read as the till saw it: the timing that decides
    /// whether this was a scanner at all, what the text becomes once
    /// the prefix and suffix are stripped, and whether Enter ended it.</summary>
    public void RecordScan(string text, TimeSpan elapsed, bool endedByEnter)
    {
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length == 0)
        {
            // Nothing was read: the earlier result is cleared.
            ClearTry();
            return;
        }
        // The average gap between keystrokes: the elapsed time divided by the gaps, one fewer than
        // the characters. For example, 13 characters over 120 ms give 10 ms per gap; a single
        // character gives 0.
        double averageMs = text.Length > 1
            ? elapsed.TotalMilliseconds / (text.Length - 1)
            : 0;
        // Built from the current, possibly unsaved, prefix and suffix, so the test shows what the
        // strings as typed would do to a real scan.
        var policy = new ScanAffixPolicy(prefix.Current, suffix.Current);
        ScanEvent event_ = policy.Apply(new ScanEvent(
            text, ScanSource.Scanner, elapsed));
        tryRead = Localiser.Text(SetupHardwareStringKeys.TryRead,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["text"] = text });
        tryCounts = Localiser.Text(SetupHardwareStringKeys.TryCounts,
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["count"] = text.Length.ToString(System.Globalization.CultureInfo.CurrentCulture),
                ["ms"] = Math.Round(averageMs).ToString(
                    System.Globalization.CultureInfo.CurrentCulture),
            });
        tryAfter = Localiser.Text(SetupHardwareStringKeys.TryAfter,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["text"] = event_.Text });
        tryEnded = endedByEnter;
        // A scanner needs at least four characters and an average gap within the shipped
        // keystroke-gap limit; anything shorter or slower reads as typed. The verdict uses the
        // unrounded average, so a gap shown rounded down to the limit can still read as typed.
        tryVerdict = Localiser.Text(
            text.Length >= 4 && averageMs <= SalesEntryTiming.Shipped.ScanKeystrokeGapMs
                ? SetupHardwareStringKeys.TryScanner
                : SetupHardwareStringKeys.TryTyped);
        // Set last, after every text is filled, so the panel shows a complete result.
        hasTry = true;
        NotifyTry();
    }

    public void ClearTry()
    {
        // Every text and flag goes back to empty in one step, matching what RecordScan fills.
        tryRead = tryCounts = tryAfter = tryVerdict = string.Empty;
        tryEnded = false;
        hasTry = false;
        NotifyTry();
    }

    private void NotifyTry()
    {
        foreach (string name in new[]
        {
            nameof(HasTry), nameof(TryReadText), nameof(TryCountsText),
            nameof(TryEnded), nameof(TryAfterText), nameof(TryVerdictText),
        })
        {
            Notify(name);
        }
    }

    /// <summary>
    /// Saves in three passes and adds them up: the open printer form, then each dirty slot through
    /// the administration, then each edited section. onlyPermission starts true and is cleared by
    /// any refusal that is not a plain permission refusal; the result reports not-permitted only
    /// when something was refused and every refusal was of that kind.
    /// </summary>
    protected override async Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
    {
        int applied = 0;
        int refused = 0;
        bool onlyPermission = true;
        bool licenceLocked = false;
        // Unreadable threshold text counts as one refusal that is not about permission; the slot
        // itself holds the saved amount and is not sent.
        if (thresholdInvalid)
        {
            refused++;
            onlyPermission = false;
        }
        if (IsPrinterEdited)
        {
            // Only a printer page with unsaved edits is saved here; the wizard saves through its
            // own path.
            PrinterConfigurationVerdict verdict = await hardware.SaveAsync(cancellationToken);
            if (verdict == PrinterConfigurationVerdict.Saved)
            {
                applied++;
                // The snapshot and uid are taken again from the form after saving, so the page
                // reads as clean and follows the uid of the saved printer.
                printerSnapshot = hardware.FormFingerprint;
                openPrinterUid = hardware.EditingUid;
            }
            else
            {
                refused++;
                // A guard refusal (permission or licence lock) comes back as None, the lock with its
                // flag, so the lock has to be taken out here. Otherwise it would be reported as an
                // ordinary permission refusal.
                onlyPermission &= verdict == PrinterConfigurationVerdict.None
                    && !hardware.SaveRefusedByLicenceLock;
                licenceLocked |= hardware.SaveRefusedByLicenceLock;
            }
        }
        // Dirty slots are taken in list order; with no actor, all of them are refused at once and
        // stay dirty.
        List<ISlot> dirty = slots.Where(slot => slot.IsDirty).ToList();
        if (dirty.Count > 0)
        {
            UserActor? who = actor();
            if (who is null)
            {
                refused += dirty.Count;
            }
            else
            {
                foreach (ISlot slot in dirty)
                {
                    (SettingScope scope, Guid scopeId) = TargetOf(slot.Definition);
                    // Each change is sent on its own, so one refusal leaves that slot dirty while
                    // the others still go through.
                    GuardedOutcome<SettingChangeOutcome> outcome = await administration.ChangeAsync(who,
                        new SettingChange(slot.Definition.Id, scope, scopeId, slot.CurrentValue, true),
                        cancellationToken);
                    // A guard refusal other than the licence lock leaves onlyPermission as it was,
                    // so it counts as a permission refusal.
                    if (outcome.Verdict != GuardVerdict.Executed)
                    {
                        refused++;
                        if (outcome.Verdict == GuardVerdict.LicenceLocked)
                        {
                            licenceLocked = true;
                            onlyPermission = false;
                        }
                    }
                    else if (outcome.Result.Verdict == SettingChangeVerdict.Applied)
                    {
                        slot.Commit();
                        applied++;
                    }
                    else if (outcome.Result.Verdict == SettingChangeVerdict.NoChange)
                    {
                        // No change still commits, so the slot stops counting as dirty, but it is
                        // not counted as applied.
                        slot.Commit();
                    }
                    else
                    {
                        // Any other change verdict is a refusal that is not about permission.
                        refused++;
                        onlyPermission = false;
                    }
                }
            }
        }
        // Only sections with edits are saved; a section's refusals keep onlyPermission only when
        // the section reports them all as not permitted.
        foreach (ISettingsPageSection section in sections.Where(candidate => candidate.EditCount > 0))
        {
            SettingsSaveResult result = await section.SaveAsync(cancellationToken);
            applied += result.Applied;
            refused += result.Refused;
            onlyPermission &= result.Refused == 0 || result.NotPermitted;
            licenceLocked |= result.LicenceLocked;
        }
        // One notice with an empty name asks the bindings to read every property again.
        NotifyAll();
        // For example, one slot refused for permission and nothing else gives refused 1 with
        // onlyPermission true, so not-permitted is reported; add unreadable threshold text and it
        // is not.
        return new SettingsSaveResult(applied, refused, refused > 0 && onlyPermission, licenceLocked);
    }

    protected override void DiscardCore()
    {
        foreach (ISlot slot in slots)
        {
            slot.Discard();
        }
        // The threshold text and its invalid flag go back to the saved amount together with the
        // slot.
        thresholdText = AmountText(threshold.Saved);
        thresholdInvalid = false;
        // The drawer suggestion depends on the switch, so it is rebuilt after the switch goes
        // back.
        ApplyDrawerWays();
        foreach (ISettingsPageSection section in sections)
        {
            section.Discard();
        }
        // Reopening the open printer's form throws its edits away, and the fresh snapshot makes
        // the page read as clean.
        if (flow == HardwareFlow.Printer && openPrinterUid != Guid.Empty)
        {
            hardware.BeginEdit(openPrinterUid);
            printerSnapshot = hardware.FormFingerprint;
        }
        NotifyAll();
    }

    protected override void OnTabSelected(string tabKey)
    {
        // Switching tab ends the wizard or the printer page and closes its form.
        if (flow != HardwareFlow.None)
        {
            ExitFlow();
        }
        if (string.Equals(tabKey, DevicesTab, StringComparison.Ordinal))
        {
            // The devices tab reloads the printer list; every section hears of each tab change.
            hardware.RefreshPrinters();
        }
        foreach (ISettingsPageSection section in sections)
        {
            section.OnTabSelected(tabKey);
        }
    }

    public void AddSection(ISettingsPageSection section)
    {
        ArgumentNullException.ThrowIfNull(section);
        sections.Add(section);
        // The handler stays attached for as long as the section lives; Reevaluate runs once on
        // adding, so edits already in the section count.
        section.Edited += (_, _) => Reevaluate();
        Reevaluate();
    }

    public void AddLoadStep(Func<Action?> step)
    {
        ArgumentNullException.ThrowIfNull(step);
        // Steps are kept in the order they were added and run in that order on each LoadAsync.
        loadSteps.Add(step);
    }

    /// <summary>Rebuilds the page's words in the current language. The
    /// base calls this before the slots exist.</summary>
    protected override void Resolve()
    {
        base.Resolve();
        // slots is assigned in this class's constructor body, after the base constructor has run,
        // so a Resolve from the base constructor finds it null and skips building words that need
        // the drawer slot.
        if (slots is not null)
        {
            BuildWords();
        }
    }

    /// <summary>Every <see cref="SetupHardwareStringKeys"/> field by
    /// name, plus the shared hardware words under an Hw prefix.
    /// </summary>
    private void BuildWords()
    {
        Dictionary<string, string> built = new(StringComparer.Ordinal);
        // Shared words get an Hw prefix so they cannot clash with a field of the same name; for
        // example, Edit is stored as HwEdit, which EditWord reads.
        void Reuse(string name, ResourceKey key) => built["Hw" + name] = Localiser.Text(key);

        // Reflection, so a key added there reaches the page. Keys that
        // take values are composed where they are used.
        foreach (System.Reflection.FieldInfo field in typeof(SetupHardwareStringKeys)
            .GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
        {
            // Only public static ResourceKey fields are taken; the composed keys are left out
            // because they need values filled in where they are used.
            if (field.FieldType == typeof(ResourceKey)
                && !ComposedWords.Contains(field.Name)
                && field.GetValue(null) is ResourceKey fieldKey)
            {
                built[field.Name] = Localiser.Text(fieldKey);
            }
        }
        // Words shared with the hardware settings.
        Reuse("Intro", HardwareStringKeys.Intro);
        Reuse("NoneConfigured", HardwareStringKeys.NoneConfigured);
        Reuse("TestPrint", HardwareStringKeys.TestPrint);
        Reuse("OpenDrawer", HardwareStringKeys.OpenDrawer);
        Reuse("Edit", HardwareStringKeys.Edit);
        Reuse("SendQueued", HardwareStringKeys.SendQueued);
        Reuse("LookAgain", HardwareStringKeys.LookAgain);
        Reuse("Looking", HardwareStringKeys.Looking);
        Reuse("NothingFound", HardwareStringKeys.NothingFound);
        Reuse("BluetoothSettings", HardwareStringKeys.BluetoothSettings);
        Reuse("NameLabel", HardwareStringKeys.NameLabel);
        Reuse("AddressLabel", HardwareStringKeys.AddressLabel);
        Reuse("AddressHelp", HardwareStringKeys.AddressHelp);
        Reuse("PaperLabel", HardwareStringKeys.PaperLabel);
        Reuse("Paper58", HardwareStringKeys.Paper58);
        Reuse("Paper80", HardwareStringKeys.Paper80);
        Reuse("ColumnsLabel", HardwareStringKeys.ColumnsLabel);
        Reuse("DrawerLabel", HardwareStringKeys.DrawerLabel);
        Reuse("DefaultLabel", HardwareStringKeys.DefaultLabel);
        Reuse("DefaultMarker", HardwareStringKeys.DefaultMarker);
        Reuse("RouteUsb", HardwareStringKeys.RouteUsb);
        Reuse("RouteWindows", HardwareStringKeys.RouteWindows);
        Reuse("ConnectionLabel", HardwareStringKeys.ConnectionLabel);
        // These read IfMissing, ScannerMissing and DrawerMissing from the reflected keys; the
        // dictionary indexer throws if any of them is not a field there.
        built["ScannerIfMissing"] = built["IfMissing"] + " " + built["ScannerMissing"];
        built["DrawerIfMissing"] = built["IfMissing"] + " " + built["DrawerMissing"];
        // The table is replaced as a whole rather than edited in place; the drawer rows are
        // rebuilt only after this, so they read the new language.
        words = built;
        // The drawer rows carry words too.
        ApplyDrawerWays();
        Notify(nameof(Words));
        Notify(nameof(FindHeading));
        Notify(nameof(MoreLabel));
        foreach (string name in new[] { nameof(OpenDrawerWord), nameof(EditWord),
            nameof(MakeDefaultWord), nameof(ChooseWord) })
        {
            Notify(name);
        }
    }

    private void OnFormEdited(object? sender, EventArgs e)
    {
        // During the wizard, a form edit can change the find or name step's readiness and the
        // address problem; in every flow it changes the edit count and the printer header.
        if (flow == HardwareFlow.AddPrinter)
        {
            Wizard.Invalidate();
            Notify(nameof(AddressProblem));
        }
        Reevaluate();
        NotifyPrinter();
    }

    /// <summary>Found printers and the configured list follow the
    /// hardware view model.</summary>
    private void OnHardwareChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(HardwareSettingsViewModel.Found):
            case nameof(HardwareSettingsViewModel.OtherWindows):
            case nameof(HardwareSettingsViewModel.IsLooking):
            // This name is matched as a literal string rather than through nameof.
            case "BluetoothHint":
                Notify(nameof(StepFound));
                Notify(nameof(HasStepFound));
                Notify(nameof(IsStepNotFound));
                Notify(nameof(ShowBluetoothHint));
                break;
            case nameof(HardwareSettingsViewModel.Configured):
                // A change to the configured list can move the open printer's name, state or
                // default flag.
                NotifyPrinter();
                break;
        }
    }

    private void NotifyPrinter()
    {
        // Every property that reads Current, plus CanRemovePrinter, which depends on the form.
        foreach (string name in new[]
        {
            nameof(PrinterTitle), nameof(PrinterState), nameof(PrinterStateIsCaution),
            nameof(HasPrinterState), nameof(PrinterIsDefault), nameof(PrinterCanOpenDrawer),
            nameof(CanRemovePrinter),
        })
        {
            Notify(name);
        }
    }

    private void NotifyFlow()
    {
        // Every property that reads the flow, the wizard step, the route or the choice; then the
        // printer header, then Reevaluate, since the flow decides IsPrinterEdited and so the edit
        // count.
        foreach (string name in new[]
        {
            nameof(Flow), nameof(IsList), nameof(IsAddPrinter), nameof(IsPrinterPage),
            nameof(ShowLitePolicy), nameof(HasSave), nameof(FlowNotice), nameof(HasFlowNotice),
            nameof(IsStepHow), nameof(IsStepFind), nameof(IsStepName),
            nameof(IsStepFindList), nameof(IsStepFindNetwork), nameof(FindHeading),
            nameof(StepFound), nameof(HasStepFound), nameof(IsStepNotFound),
            nameof(IsRouteUsb), nameof(IsRouteBluetooth), nameof(IsRouteNetwork), nameof(IsRouteWindows),
            nameof(ChosenKey), nameof(HasChosen), nameof(ChosenName), nameof(ShowBluetoothHint),
            nameof(ShowMore), nameof(MoreLabel),
        })
        {
            Notify(name);
        }
        NotifyPrinter();
        Reevaluate();
    }

    private void NotifyAll() => Notify(string.Empty);

    public Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The steps are copied first, so a step added while loading waits for the next load.
        var steps = loadSteps.ToArray();
        // The base loader gets one function that calls every step and collects what they return,
        // and one that runs each non-null result in order; when each one runs is up to the base
        // loader.
        return LoadPageAsync(() => steps.Select(step => step()).ToArray(),
            applies =>
            {
                foreach (Action? apply in applies)
                {
                    apply?.Invoke();
                }
            }, cancellationToken);
    }

    public void StartAddingPrinter()
    {
        // SelectTab comes first because the tab-change handler ends any open flow.
        SelectTab(DevicesTab);
        BeginAddPrinter();
    }

    /// <summary>
    /// Tab keys used by the tab specs, the row specs and OnTabSelected, always compared ordinally.
    /// </summary>
    public const string DevicesTab = "devices";
    public const string RulesTab = "rules";
    public const string ScannerTab = "scanner";
    public const string DisplayTab = "display";

    /// <summary>The label printer's tab.</summary>
    public const string LabelTab = "label";

    /// <summary>
    /// Wizard step keys; StepNameKey also names the placeholder in the remove dialog's title.
    /// </summary>
    private const string StepHowKey = "how";
    private const string StepFindKey = "find";
    private const string StepNameKey = "name";

    /// <summary>The tab set for this build. Rules only on the
    /// business editions - Lite has nothing to decide there.</summary>
    public static IReadOnlyList<SettingsTabSpec> TabSpecs { get; } = BuildTabs();

    /// <summary>The pole display's settings, kept out of the page's
    /// specs and listed as hidden ones instead.</summary>
    private static readonly HashSet<string> PoleSettingIds = new(StringComparer.Ordinal)
    {
        SettingsCatalog.CustomerDisplayCharacterEnabled.Id,
        SettingsCatalog.CustomerDisplayCharacterHost.Id,
        SettingsCatalog.CustomerDisplayCharacterPort.Id,
    };

    /// <summary>Every row this page declares.</summary>
    public static IReadOnlyList<SettingSpec> Specs { get; } = BuildSpecs();

    static List<SettingsTabSpec> BuildTabs()
    {
        // The devices tab always comes first; rules, scanner, display and label follow in that
        // order, each optional tab present only with its feature.
        List<SettingsTabSpec> tabs =
        [
            new(DevicesTab, SetupHardwareStringKeys.TabDevices),
        ];
        if (EditionFeatures.Has(Feature.ConditionalPrinting))
        {
            tabs.Add(new SettingsTabSpec(RulesTab, SetupHardwareStringKeys.TabRules));
        }
        tabs.Add(new SettingsTabSpec(ScannerTab, SetupHardwareStringKeys.TabScanner));
        // The customer display is a paid accessory, so its tab - like
        // the receipt-rules tab - exists only on a build that carries
        // the feature.
        if (EditionFeatures.Has(Feature.CustomerDisplay))
        {
            tabs.Add(new SettingsTabSpec(DisplayTab, SetupDisplayStringKeys.TabTitle));
        }
        // Like the display, a paid accessory.
        if (EditionFeatures.Has(Feature.LabelPrinting))
        {
            tabs.Add(new SettingsTabSpec(LabelTab, SetupHardwareLabelStringKeys.Tab));
        }
        return tabs;
    }

    /// <summary>Every row this page can show, tab by tab. The receipt
    /// policy, printing and drawer rows sit on the rules tab where the
    /// edition has one.</summary>
    static List<SettingSpec> BuildSpecs()
    {
        // Runs during static initialisation. ReceiptPermission and PoleSettingIds are declared
        // above Specs, so both are already set when this reads them.
        bool rules = EditionFeatures.Has(Feature.ConditionalPrinting);
        // On rules editions the policy, printing and drawer rows go to the rules tab; this
        // variable holds that tab there despite its name.
        string devices = rules ? RulesTab : DevicesTab;
        List<SettingSpec> specs =
        [
            new(SettingsCatalog.PrintPolicy.Id, SetupHardwareStringKeys.PolicyLabel,
                SetupHardwareStringKeys.PolicyHint, devices,
                SetupHardwareStringKeys.PolicySynonyms, ReceiptPermission),
            new(SettingsCatalog.ReceiptPrintingEnabled.Id, SetupHardwareStringKeys.PrintingLabel,
                SetupHardwareStringKeys.PrintingHint, devices,
                SetupHardwareStringKeys.PrintingSynonyms, Permissions.SettingsHardware),
            new(SettingsCatalog.DrawerOpensOnSale.Id, SetupHardwareStringKeys.DrawerOnSaleLabel,
                SetupHardwareStringKeys.DrawerOnSaleHint, devices,
                SetupHardwareStringKeys.DrawerOnSaleSynonyms, Permissions.SettingsHardware),
            new(SettingsCatalog.ScanPrefixStrip.Id, SetupHardwareStringKeys.PrefixLabel,
                SetupHardwareStringKeys.PrefixHint, ScannerTab,
                null, Permissions.SettingsManage),
            new(SettingsCatalog.ScanSuffixStrip.Id, SetupHardwareStringKeys.SuffixLabel,
                SetupHardwareStringKeys.SuffixHint, ScannerTab,
                null, Permissions.SettingsManage),
            new(SettingsCatalog.ScanSound.Id, SetupHardwareStringKeys.BeepLabel,
                SetupHardwareStringKeys.BeepHint, ScannerTab,
                null, Permissions.SettingsManage),
            new("hardware.printers", SetupHardwareStringKeys.PrintersSearchLabel,
                SetupHardwareStringKeys.PrintersSearchHint, DevicesTab,
                SetupHardwareStringKeys.PrintersSearchSynonyms, Permissions.SettingsHardware),
        ];
        // These four rows exist only where the constructor also registers their rows, so SpecOf
        // finds them.
        if (rules)
        {
            specs.AddRange(
            [
                new(SettingsCatalog.PrintPolicyThresholdScaledUnits.Id, SetupHardwareStringKeys.ThresholdLabel,
                    SetupHardwareStringKeys.ThresholdHint, RulesTab,
                    null, ReceiptPermission,
                    Feature: Feature.ConditionalPrinting),
                new(SettingsCatalog.ReceiptCopies.Id, SetupHardwareStringKeys.CopiesLabel,
                    SetupHardwareStringKeys.CopiesHint, RulesTab,
                    null, ReceiptPermission,
                    Feature: Feature.ConditionalPrinting),
                new(SettingsCatalog.ReprintFreeCopies.Id, SetupHardwareStringKeys.ReprintLabel,
                    SetupHardwareStringKeys.ReprintHint, RulesTab,
                    null, ReceiptPermission,
                    Feature: Feature.ConditionalPrinting),
                new(SettingsCatalog.ReceiptPrinterShared.Id, SetupHardwareStringKeys.SharedLabel,
                    SetupHardwareStringKeys.SharedHint, RulesTab,
                    SetupHardwareStringKeys.SharedSynonyms, Permissions.SettingsHardware,
                    Feature: Feature.MultiLocation),
            ]);
        }
        // The pole rows stay off this page's specs.
        if (EditionFeatures.Has(Feature.CustomerDisplay))
        {
            // The display rows are added without the pole ones, which HiddenSpecs carries instead.
            specs.AddRange(DisplaySpecs().Where(spec => !PoleSettingIds.Contains(spec.Id)));
        }
        if (EditionFeatures.Has(Feature.LabelPrinting))
        {
            // The label printer gets a single search row on its own tab.
            specs.Add(new("hardware.label_printer",
                SetupHardwareLabelStringKeys.Title,
                SetupHardwareLabelStringKeys.SearchHint, LabelTab,
                SetupHardwareLabelStringKeys.SearchSynonyms, Permissions.SettingsHardware,
                Feature: Feature.LabelPrinting));
        }
        // On the most basic edition the list holds seven rows, all on the devices and scanner
        // tabs.
        return specs;
    }

    /// <summary>The pole display's rows, known to the search but not
    /// declared as rows of this page.
    /// </summary>
    public static IReadOnlyList<SettingSpec> HiddenSpecs { get; } =
        EditionFeatures.Has(Feature.CustomerDisplay)
            ? [.. DisplaySpecs().Where(spec => PoleSettingIds.Contains(spec.Id))]
            : Array.Empty<SettingSpec>();

    /// <summary>The customer display's rows, in the Display tab's
    /// order.</summary>
    static List<SettingSpec> DisplaySpecs() =>
    [
        DisplayRow(SettingsCatalog.CustomerDisplayEnabled, SetupDisplayStringKeys.RowEnabledLabel,
            SetupDisplayStringKeys.RowEnabledHint, SetupDisplayStringKeys.RowEnabledSynonyms),

        DisplayRow(SettingsCatalog.CustomerDisplayMonitorId, SetupDisplayStringKeys.RowMonitorLabel,
            SetupDisplayStringKeys.RowMonitorHint, SetupDisplayStringKeys.RowMonitorSynonyms),

        DisplayRow(SettingsCatalog.SalesDisplayMonitorId, SetupDisplayStringKeys.RowSalesMonitorLabel,
            SetupDisplayStringKeys.RowSalesMonitorHint, SetupDisplayStringKeys.RowSalesMonitorSynonyms),

        DisplayRow(SettingsCatalog.CustomerDisplayLayout, SetupDisplayStringKeys.RowLayoutLabel,
            SetupDisplayStringKeys.RowLayoutHint, SetupDisplayStringKeys.RowLayoutSynonyms),

        DisplayRow(SettingsCatalog.CustomerDisplayDetailPreset, SetupDisplayStringKeys.RowDetailLabel,
            SetupDisplayStringKeys.RowDetailHint, SetupDisplayStringKeys.RowDetailSynonyms),

        DisplayRow(SettingsCatalog.CustomerDisplayShowDiscounts, SetupDisplayStringKeys.RowDiscountsLabel,
            SetupDisplayStringKeys.RowDiscountsHint),

        DisplayRow(SettingsCatalog.CustomerDisplayShowTax, SetupDisplayStringKeys.RowTaxLabel,
            SetupDisplayStringKeys.RowTaxHint),

        DisplayRow(SettingsCatalog.CustomerDisplayShowUnitPrice, SetupDisplayStringKeys.RowUnitLabel,
            SetupDisplayStringKeys.RowUnitHint),

        DisplayRow(SettingsCatalog.CustomerDisplayShowSavings, SetupDisplayStringKeys.RowSavingsLabel,
            SetupDisplayStringKeys.RowSavingsHint),

        DisplayRow(SettingsCatalog.CustomerDisplayShowItemCount, SetupDisplayStringKeys.RowCountLabel,
            SetupDisplayStringKeys.RowCountHint),

        DisplayRow(SettingsCatalog.CustomerDisplayShowCustomer, SetupDisplayStringKeys.RowCustomerLabel,
            SetupDisplayStringKeys.RowCustomerHint),

        DisplayRow(SettingsCatalog.CustomerDisplayTheme, SetupDisplayStringKeys.RowThemeLabel,
            SetupDisplayStringKeys.RowThemeHint, SetupDisplayStringKeys.RowThemeSynonyms),

        DisplayRow(SettingsCatalog.CustomerDisplayScale, SetupDisplayStringKeys.RowScaleLabel,
            SetupDisplayStringKeys.RowScaleHint, SetupDisplayStringKeys.RowScaleSynonyms),

        DisplayRow(SettingsCatalog.CustomerDisplayIdleMessage, SetupDisplayStringKeys.RowIdleLabel,
            SetupDisplayStringKeys.RowIdleHint),

        DisplayRow(SettingsCatalog.CustomerDisplayLanguage, SetupDisplayStringKeys.RowLanguageLabel,
            SetupDisplayStringKeys.RowLanguageHint),

        DisplayRow(SettingsCatalog.CustomerDisplayShowLogo, SetupDisplayStringKeys.RowLogoLabel,
            SetupDisplayStringKeys.RowLogoHint, SetupDisplayStringKeys.RowLogoSynonyms),

        DisplayRow(SettingsCatalog.CustomerDisplayLogoImage, SetupDisplayStringKeys.RowLogoImageLabel,
            SetupDisplayStringKeys.RowLogoImageHint, SetupDisplayStringKeys.RowLogoImageSynonyms),

        DisplayRow(SettingsCatalog.CustomerDisplayLogoSize, SetupDisplayStringKeys.RowLogoSizeLabel,
            SetupDisplayStringKeys.RowLogoSizeHint),

        DisplayRow(SettingsCatalog.CustomerDisplayShowShopName, SetupDisplayStringKeys.RowShowShopNameLabel,
            SetupDisplayStringKeys.RowShowShopNameHint, SetupDisplayStringKeys.RowShowShopNameSynonyms),

        DisplayRow(SettingsCatalog.CustomerDisplayShopName, SetupDisplayStringKeys.RowShopNameLabel,
            SetupDisplayStringKeys.RowShopNameHint, SetupDisplayStringKeys.RowShopNameSynonyms),

        DisplayRow(SettingsCatalog.CustomerDisplayShopNameSize, SetupDisplayStringKeys.RowNameSizeLabel,
            SetupDisplayStringKeys.RowNameSizeHint),

        DisplayRow(SettingsCatalog.CustomerDisplayShopNameUrdu, SetupDisplayStringKeys.RowNameUrduLabel,
            SetupDisplayStringKeys.RowNameUrduHint),

        DisplayRow(SettingsCatalog.CustomerDisplayShopNameUrduSize, SetupDisplayStringKeys.RowNameUrduSizeLabel,
            SetupDisplayStringKeys.RowNameUrduSizeHint),

        DisplayRow(SettingsCatalog.CustomerDisplayShopNameUrduOnly, SetupDisplayStringKeys.RowUrduOnlyLabel,
            SetupDisplayStringKeys.RowUrduOnlyHint),

        DisplayRow(SettingsCatalog.CustomerDisplayIdleSize, SetupDisplayStringKeys.RowIdleSizeLabel,
            SetupDisplayStringKeys.RowIdleSizeHint),

        DisplayRow(SettingsCatalog.CustomerDisplayIdleMessageUrdu, SetupDisplayStringKeys.RowIdleUrduLabel,
            SetupDisplayStringKeys.RowIdleUrduHint),

        DisplayRow(SettingsCatalog.CustomerDisplayIdleUrduSize, SetupDisplayStringKeys.RowIdleUrduSizeLabel,
            SetupDisplayStringKeys.RowIdleUrduSizeHint),

        // Advanced: only useful with the matching pole hardware connected.
        DisplayRow(SettingsCatalog.CustomerDisplayCharacterEnabled, SetupDisplayStringKeys.RowPoleLabel,
            SetupDisplayStringKeys.RowPoleHint, SetupDisplayStringKeys.RowPoleSynonyms),

        DisplayRow(SettingsCatalog.CustomerDisplayCharacterHost, SetupDisplayStringKeys.RowPoleHostLabel,
            SetupDisplayStringKeys.RowPoleHostHint),

        DisplayRow(SettingsCatalog.CustomerDisplayCharacterPort, SetupDisplayStringKeys.RowPolePortLabel,
            SetupDisplayStringKeys.RowPolePortHint),
    ];

    /// <summary>One Display tab row, under the hardware permission and
    /// the customer display feature.</summary>
    internal static SettingSpec DisplayRow(
        SettingDefinition definition, ResourceKey label, ResourceKey hint,
        ResourceKey? synonyms = null) => new(
            definition.Id, label, hint, DisplayTab, synonyms,
            Permissions.SettingsHardware,
            Feature: Feature.CustomerDisplay);

    /// <summary>
    /// Where a setting is stored: this register's, this branch's or the signed-in person's own
    /// setting under that scope; anything else, or a narrower one that cannot be placed, for the
    /// whole business.
    /// </summary>
    private (SettingScope Scope, Guid ScopeUid) TargetOf(SettingDefinition definition) => definition.NarrowestScope switch
    {
        SettingScope.Register when context.RegisterUid is { } register => (SettingScope.Register, register),
        SettingScope.Branch => (SettingScope.Branch, context.BranchUid),
        SettingScope.User when context.UserUid is { } user => (SettingScope.User, user),
        _ => (SettingScope.Business, Guid.Empty),
    };

}
