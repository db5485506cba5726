/*
 * Runs the product variants page: it reads this terminal's write standing, then the attribute
 * summaries and, unless refused, the unit summaries, each off the calling thread, and turns them
 * into observable rows for the view. Every write follows the same pattern: set isSaving, run a
 * guarded operation under Task.Run, resume on the caller's context, stop if disposed, map the
 * verdict to a toast, banner or field message, and reread on success. Generation counters let only
 * the latest read publish, and the flags suggesting, rebuildingAttributes and reconciling keep
 * programmatic refills from looking like operator input. The constructor calls Resolve, which
 * builds the localised words, modes, starters and both lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TalroVia.Application.Catalog;
using TalroVia.Application.Input;
using TalroVia.Application.Network;
using TalroVia.Application.Sales;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Domain.Catalog;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Purchases;
using TalroVia.Presentation.Status;
using TalroVia.Presentation.ViewModels;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.Features.Variants;

/// <summary>
/// The product variants page: the attributes a product comes in (size, colour) with the
/// values each has (S, M, L), and, in its second mode, the units products are counted in.
/// </summary>
/// <remarks>
/// Viewing needs a signed-in actor; adding, editing, archiving or restoring needs the product
/// editing permission on a terminal that originates writes.
/// </remarks>
[EditionFeature(Feature.Catalogue)]
public sealed partial class VariantsPageViewModel : LocalisedViewModel, IKeyboardScreen, IPageLifecycle, IDisposable
{
    /// <summary>
    /// Raised after a new value is added or an edited value is saved, and only after the reread, so
    /// the rows already hold the saved value.
    /// </summary>
    public event EventHandler? ValueAdded;
    /// <summary>Raised when the operator opens a value to edit, so the view can move focus to the value's name box.</summary>
    public event EventHandler? ValueEditStarted;
    /// <summary>Raised when the operator opens the new-attribute box, so the view can put the cursor ready for them to name it.</summary>
    public event EventHandler? AttributeDialogOpened;
    /// <summary>
    /// Raised only by the SelectedMode setter when the operator picks a different chip, never while
    /// ReconcileModes rebuilds the chips.
    /// </summary>
    public event EventHandler? ModeChanged;

    /// <summary>
    /// How many values one page of the list holds.
    /// </summary>
    public const int ValuePageSize = 25;
    /// <summary>
    /// SuggestCode stops after this many letters and digits.
    /// </summary>
    private const int SuggestedCodeLength = 8;
    /// <summary>
    /// ResolveSku takes the codes of at most this many attributes into the sample SKU.
    /// </summary>
    private const int SkuExampleAttributes = 3;
    /// <summary>
    /// Keys of the two mode chips; only the units key is tested, so any other selection, or none,
    /// counts as attributes mode.
    /// </summary>
    private const string ModeAttributesKey = "attributes";
    private const string ModeUnitsKey = "units";

    /// <summary>
    /// Supplies the attribute and unit reads and the unit save and archive operations; attribute
    /// and value writes go through the two operations below.
    /// </summary>
    private readonly CatalogueOperations catalogue;
    private readonly SaveAttributeOperation saveAttribute;
    private readonly SaveAttributeValueOperation saveValue;
    /// <summary>
    /// Called on every ResolveSku, so the sample SKU follows whatever pattern is current at each
    /// rebuild.
    /// </summary>
    private readonly Func<string> skuPattern;
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly INotifier notifier;
    /// <summary>
    /// Called afresh at each use; null means nobody is signed in, which makes CanManage false and
    /// makes reads refuse the page.
    /// </summary>
    private readonly Func<UserActor?> actor;
    /// <summary>
    /// Optional; when null, LoadAsync treats the terminal as Solo.
    /// </summary>
    private readonly IWriteOwnershipQuery? writeOwnership;
    /// <summary>
    /// Splits the Values rows into pages; ValuePageRows, ValuePageIndex, ValuePageCount and
    /// ValueTotalRows all read from it.
    /// </summary>
    private readonly PagedRows<ValueRowViewModel> pagedValues = new();
    private IReadOnlyList<AttributeSummary> attributes = Array.Empty<AttributeSummary>();
    /// <summary>
    /// Bumped at the start of each attribute read and by Dispose; a read whose number no longer
    /// matches drops its result.
    /// </summary>
    private int attributesGeneration;
    private string valueBanner = string.Empty;
    private string dialogBanner = string.Empty;
    private bool showArchivedValues;
    /// <summary>
    /// The open attribute is remembered by uid, not by row, because RebuildAttributes replaces
    /// every row object; saves set it to a new attribute so the reread opens that attribute.
    /// </summary>
    private Guid? selectedAttributeUid;
    private AttributeRowViewModel? selectedAttribute;
    /// <summary>
    /// True while Attributes is cleared and refilled, so selection changes the view pushes back
    /// during the refill are ignored by the SelectedAttribute setter.
    /// </summary>
    private bool rebuildingAttributes;
    /// <summary>
    /// True at start and after another attribute is opened; RebuildValues hands Replace false
    /// instead of true while it is set, then clears it after that one rebuild.
    /// </summary>
    private bool restartValuePaging = true;
    private bool isAttributeDialogOpen;
    /// <summary>
    /// Set once the operator types a code of their own, so later edits to the name stop overwriting
    /// it.
    /// </summary>
    private bool newValueCodeEdited;
    /// <summary>
    /// Null while the value fields describe a new value; set by BeginEditValue, which makes
    /// AddValueAsync save an edit instead.
    /// </summary>
    private Guid? editingValueUid;
    /// <summary>
    /// Taken from the value when editing starts; a used value keeps its code on save and
    /// CanEditValueCode turns false.
    /// </summary>
    private bool editingValueUsed;
    private bool attributeCodeEdited;
    /// <summary>
    /// True while code writes a field itself, so the change handlers neither suggest a code nor
    /// mark the code as operator-typed.
    /// </summary>
    private bool suggesting;
    private ChipOption? selectedMode;
    /// <summary>
    /// Guards the SelectedMode setter while ReconcileModes rebuilds the chips.
    /// </summary>
    private bool reconciling;
    /// <summary>
    /// Checked after every await, because the page may be disposed while a read or write is
    /// running.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// True while a read runs; shared by ReadAttributesAsync and ReadUnitsAsync.
    /// </summary>
    private bool isBusy;
    /// <summary>
    /// True while a write runs; every write entry point returns early while it is set.
    /// </summary>
    private bool isSaving;
    /// <summary>
    /// Set only at the end of LoadAsync; IsReady stays false until then.
    /// </summary>
    private bool loaded;
    /// <summary>
    /// Solo until LoadAsync reads the real standing; CanManage requires it to originate writes.
    /// </summary>
    private CoordinatorStanding standing = CoordinatorStanding.Solo;
    /// <summary>
    /// A non-empty refusal makes IsReady false and hides the page; a notice is shown without hiding
    /// anything.
    /// </summary>
    private string refusal = string.Empty;
    private string notice = string.Empty;

    /// <summary>
    /// Only writeOwnership may be omitted; every other dependency is checked for null.
    /// </summary>
    public VariantsPageViewModel(
        CatalogueOperations catalogue,
        SaveAttributeOperation saveAttribute,
        SaveAttributeValueOperation saveValue,
        Func<string> skuPattern,
        ILocaliser localiser,
        IValueFormatter formatter,
        INotifier notifier,
        Func<UserActor?> actor,
        IWriteOwnershipQuery? writeOwnership = null)
    {
        // Fails construction early rather than at the first read or save.
        ArgumentNullException.ThrowIfNull(catalogue);
        ArgumentNullException.ThrowIfNull(saveAttribute);
        ArgumentNullException.ThrowIfNull(saveValue);
        ArgumentNullException.ThrowIfNull(skuPattern);
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(notifier);
        ArgumentNullException.ThrowIfNull(actor);
        this.catalogue = catalogue;
        this.saveAttribute = saveAttribute;
        this.saveValue = saveValue;
        this.skuPattern = skuPattern;
        this.localiser = localiser;
        this.formatter = formatter;
        this.notifier = notifier;
        this.actor = actor;
        this.writeOwnership = writeOwnership;
        // The decimals field uses the whole-number rule with bounds 0 and 6; SaveUnitAsync checks
        // the same range again before saving.
        NewValueNameField = new InputField(InputRules.For(InputKind.Name), localiser, true, null);
        NewValueCodeField = new InputField(InputRules.For(InputKind.Code), localiser, true, null);
        EditValueLabelCodeField = new InputField(InputRules.LabelCode(), localiser, false, null);
        AttributeNameField = new InputField(InputRules.For(InputKind.Name), localiser, true, null);
        AttributeCodeField = new InputField(InputRules.For(InputKind.Code), localiser, true, null);
        UnitNameField = new InputField(InputRules.For(InputKind.Name), localiser, true, null);
        UnitShortField = new InputField(InputRules.For(InputKind.Name), localiser, false, null);
        UnitCodeField = new InputField(InputRules.For(InputKind.Code), localiser, false, null);
        UnitDecimalsField = new InputField(InputRules.WholeNumber(formatter.Profile, 0, 6, false), localiser, true, null);
        // Each subscription here is removed in Dispose; the unit code field has none because
        // RefreshCounter does not read it.
        NewValueNameField.PropertyChanged += OnNewValueNameChanged;
        NewValueCodeField.PropertyChanged += OnNewValueCodeChanged;
        AttributeNameField.PropertyChanged += OnAttributeNameChanged;
        AttributeCodeField.PropertyChanged += OnAttributeCodeChanged;
        UnitNameField.PropertyChanged += OnUnitFieldChanged;
        UnitShortField.PropertyChanged += OnUnitFieldChanged;
        UnitDecimalsField.PropertyChanged += OnUnitFieldChanged;
        // The four page commands whose key labels Resolve reads back into KeySave, KeyNew, KeyFind
        // and KeySubmit.
        PageKeys = new PageKeys(localiser, null, new[]
        {
            SalesCommand.PageFind,
            SalesCommand.PageNew,
            SalesCommand.PageSave,
            SalesCommand.PageSaveAndAdd,
        });
        // Fills Words, the mode chips, the starters and both lists before any binding reads them;
        // ShowArchivedLabel and DialogAccessibleName index Words directly.
        Resolve();
    }

    /// <summary>The values on the page the operator is on.</summary>
    public ObservableCollection<ValueRowViewModel> ValuePageRows => pagedValues.Page;

    /// <summary>The page of <see cref="ValuePageRows"/> on screen, zero-based.</summary>
    public int ValuePageIndex
    {
        // Whatever PagedRows stores, including any adjustment of an out-of-range value, is what
        // this reports.
        get => pagedValues.PageIndex;
        set
        {
            // The comparison is against the requested value, before PagedRows handles it.
            if (value == pagedValues.PageIndex) return;
            pagedValues.PageIndex = value;
            Notify(nameof(ValuePageIndex));
        }
    }

    /// <summary>How many pages the open attribute's values fill.</summary>
    public int ValuePageCount => pagedValues.PageCount;

    /// <summary>
    /// How many value rows the open attribute has, across all pages.
    /// </summary>
    public int ValueTotalRows => pagedValues.TotalRows;

    /// <summary>
    /// The value's name.
    /// </summary>
    public InputField NewValueNameField { get; }

    /// <summary>
    /// The value's code.
    /// </summary>
    public InputField NewValueCodeField { get; }

    /// <summary>
    /// The short label code of the value being edited.
    /// </summary>
    public InputField EditValueLabelCodeField { get; }

    /// <summary>True while an existing value is filled into the fields for correcting.</summary>
    public bool IsEditingValue => editingValueUid is not null;

    /// <summary>True unless the value being edited is already in use, which keeps its code.</summary>
    public bool CanEditValueCode => !IsEditingValue || !editingValueUsed;

    /// <summary>The new attribute's name.</summary>
    public InputField AttributeNameField { get; }

    /// <summary>The new attribute's code, which a variant's SKU is built from.</summary>
    public InputField AttributeCodeField { get; }

    /// <summary>
    /// The attribute on screen.
    /// </summary>
    public AttributeRowViewModel? SelectedAttribute
    {
        // The row object changes on every rebuild; identity lives in selectedAttributeUid.
        get => selectedAttribute;
        set
        {
            // Ignores null, echoes during a rebuild, and re-picking the same row, any of which
            // would otherwise clear the value fields.
            if (value is null || rebuildingAttributes || Equals(value, selectedAttribute)) return;
            selectedAttribute = value;
            // Stored first, because OpenAttribute and RebuildValues look the attribute up by this
            // uid.
            selectedAttributeUid = value.Uid;
            // Drops a half-typed or in-edit value of the previous attribute so it cannot be saved
            // against the new one.
            ClearValueEntry();
            // Makes the following RebuildValues pass false to Replace for the newly opened
            // attribute.
            restartValuePaging = true;
            RebuildValues();
            NotifyState();
        }
    }

    /// <summary>
    /// Ticking archived values triggers a full attribute reread, because the read itself filters by
    /// this flag.
    /// </summary>
    public bool ShowArchivedValues
    {
        get => showArchivedValues;
        set
        {
            if (showArchivedValues == value) return;
            showArchivedValues = value;
            Notify(nameof(ShowArchivedValues));
            // The task is discarded; ReadAttributesAsync catches its own failures and shows them
            // as the notice.
            _ = ReadAttributesAsync(CancellationToken.None);
        }
    }

    /// <summary>True when the page is ready and there are no attributes to show.</summary>
    public bool IsAttributesEmpty => IsReady && attributes.Count == 0;
    /// <summary>
    /// Both checks need IsReady, so neither shows while loading or refused.
    /// </summary>
    public bool HasAttributes => IsReady && attributes.Count > 0;

    /// <summary>The open attribute's name, empty when none is open.</summary>
    public string SelectedAttributeName => OpenAttribute?.Attribute.Name ?? string.Empty;

    /// <summary>True when the open attribute is active and no variant uses it.</summary>
    public bool CanArchiveAttribute
        => CanManage && OpenAttribute is { Attribute.State: ProductState.Active, VariantCount: 0 };

    /// <summary>True when the open attribute is archived, so it can be brought back.</summary>
    public bool CanRestoreAttribute
        => CanManage && OpenAttribute is { Attribute.State: ProductState.Archived };

    /// <summary>
    /// True when the open attribute has value rows.
    /// </summary>
    public bool HasValues => Values.Count > 0;

    /// <summary>
    /// True when the open attribute is active: an archived attribute keeps its values but takes no new ones.
    /// </summary>
    public bool CanAddValue
        => CanManage && OpenAttribute is { Attribute.State: ProductState.Active };

    /// <summary>
    /// The message under the values, or empty.
    /// </summary>
    public string ValueBanner => valueBanner;

    /// <summary>True when there is a message under the values.</summary>
    public bool HasValueBanner => valueBanner.Length > 0;

    /// <summary>True when a sample SKU can be shown.</summary>
    public bool HasSkuExample => SkuExample.Length > 0;

    /// <summary>
    /// True when the new-attribute box is open above the page.
    /// </summary>
    public bool IsAttributeDialogOpen => isAttributeDialogOpen;

    /// <summary>
    /// The new-attribute box's message, or empty while it has nothing to say.
    /// </summary>
    public string DialogBanner => dialogBanner;

    /// <summary>True when the box has a message, so it appears at all.</summary>
    public bool HasDialogBanner => dialogBanner.Length > 0;

    /// <summary>
    /// Looked up in the latest read each time, so it reflects current counts and state; null when
    /// nothing is open or the attribute vanished.
    /// </summary>
    private AttributeSummary? OpenAttribute => attributes.FirstOrDefault(each => each.Attribute.Uid == selectedAttributeUid);

    public ObservableCollection<AttributeRowViewModel> Attributes { get; } = new();

    public ObservableCollection<ValueRowViewModel> Values { get; } = new();

    public ObservableCollection<StarterViewModel> Starters { get; } = new();

    public string AttributeCaption { get; private set; } = string.Empty;

    public string SelectedAttributeUsed { get; private set; } = string.Empty;

    public string ValuesEmptyText { get; private set; } = string.Empty;

    /// <summary>
    /// A SKU built from the first active value of up to three active attributes, or empty when there is none.
    /// </summary>
    public string SkuExample { get; private set; } = string.Empty;

    public string SkuNone { get; private set; } = string.Empty;

    /// <summary>
    /// Localised labels keyed by the names in VariantsPageStringKeys.Labels, rebuilt on every
    /// Resolve.
    /// </summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = new Dictionary<string, string>();

    public string KeyEscape { get; private set; } = string.Empty;

    public string KeySave { get; private set; } = string.Empty;

    public string KeySubmit { get; private set; } = string.Empty;

    public string KeyNew { get; private set; } = string.Empty;

    public string KeyFind { get; private set; } = string.Empty;

    public ObservableCollection<ChipOption> Modes { get; } = new();

    public PageKeys PageKeys { get; }

    public TableChromeText TableChrome { get; private set; } = null!;

    public ChipOption? SelectedMode
    {
        get => selectedMode;
        set
        {
            // Ignores null, changes pushed while ReconcileModes rebuilds the chips, and the chip
            // already selected.
            if (value is null || reconciling || Equals(value, selectedMode)) return;
            selectedMode = value;
            // Every mode-dependent property is computed, so one all-properties notification
            // refreshes them.
            NotifyState();
            ModeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Also true when no mode is selected yet, so the page starts in attributes mode.
    /// </summary>
    public bool IsAttributesMode => selectedMode?.Key != ModeUnitsKey;

    public bool IsUnitsMode => selectedMode?.Key == ModeUnitsKey;

    public bool ShowsAttributes => IsAttributesMode && HasAttributes;

    public bool ShowsAttributesEmpty => IsAttributesMode && IsAttributesEmpty;

    /// <summary>
    /// The units list shows only when ready, so a refusal hides both modes alike.
    /// </summary>
    public bool ShowsUnits => IsUnitsMode && IsReady;

    /// <summary>
    /// Offered only to an actor with product editing rights on a terminal that originates writes.
    /// </summary>
    public bool ShowsAddAttribute => IsAttributesMode && IsReady && CanManage;

    public bool ShowsNewUnit => IsUnitsMode && IsReady && CanManage;

    public bool ShowsArchivedToggle => IsReady;

    /// <summary>
    /// Indexes Words, which Resolve fills in the constructor.
    /// </summary>
    public string ShowArchivedLabel => Words[IsUnitsMode ? "show_archived_units" : "show_archived_values"];

    /// <summary>The show-archived tick of whichever mode is on screen.</summary>
    public bool ShowArchived
    {
        // Reads and writes the flag of the mode on screen; each setter starts its own mode's
        // reread.
        get => IsUnitsMode ? showArchivedUnits : showArchivedValues;
        set
        {
            if (IsUnitsMode)
            {
                ShowArchivedUnits = value;
                return;
            }
            ShowArchivedValues = value;
        }
    }

    public string ModeHint => localiser.Text(IsUnitsMode ? VariantsPageStringKeys.HintUnits : VariantsPageStringKeys.HintAttributes);

    public bool IsBusy => isBusy;

    public bool IsSaving => isSaving;

    /// <summary>
    /// Ready needs both a finished load and no refusal.
    /// </summary>
    public bool IsReady => loaded && refusal.Length == 0;

    public string Refusal => refusal;

    public bool IsRefused => refusal.Length > 0;

    public string Notice => notice;

    public bool HasNotice => notice.Length > 0;

    /// <summary>True when this terminal originates writes and the actor may edit products.</summary>
    public bool CanManage
        => standing.ThisTerminalOriginates && (actor()?.Permissions.Has(Permissions.ProductEdit) ?? false);

    /// <summary>
    /// Recomputed on every read from the current standing; empty means nothing to show.
    /// </summary>
    public string CoordinatorNotice => CoordinatorSentence.For(standing, localiser);

    public bool HasCoordinatorNotice => CoordinatorNotice.Length > 0;

    /// <summary>
    /// True while either the unit panel or the new-attribute box is open.
    /// </summary>
    public bool IsAnyDialogOpen => isUnitPanelOpen || isAttributeDialogOpen;

    /// <summary>
    /// The unit panel wins every dialog property when both are open, so placement, widths and name
    /// all describe it.
    /// </summary>
    public ModalDialogPlacement DialogPlacement => isUnitPanelOpen ? ModalDialogPlacement.InlineEnd : ModalDialogPlacement.Centre;

    /// <summary>
    /// Min and max are equal, so each dialog has one fixed width: 640 for the unit panel, 480 for
    /// the attribute box.
    /// </summary>
    public double DialogMinWidth => isUnitPanelOpen ? 640d : 480d;

    public double DialogMaxWidth => isUnitPanelOpen ? 640d : 480d;

    public string DialogAccessibleName => isUnitPanelOpen ? UnitPanelTitle : Words["dialog_title"];

    /// <summary>
    /// Only later showings reload; the first showing reads nothing here.
    /// </summary>
    public void OnShown(bool firstTime)
    {
        // Fire-and-forget; LoadAsync checks disposed itself.
        if (!firstTime) _ = LoadAsync();
    }

    /// <summary>
    /// Reads in flight are not cancelled when the page is hidden; generations and the disposed flag
    /// deal with late results.
    /// </summary>
    public void OnHidden()
    {
    }

    /// <summary>Reads this terminal's standing, then the attributes and, unless refused, the units.</summary>
    public async Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // A disposed page starts no reads.
        if (disposed) return;
        var ownership = writeOwnership;
        CoordinatorStanding read;
        try
        {
            // Without an ownership query the standing is Solo; cancellation is not caught here and
            // leaves LoadAsync by exception.
            read = await Task.Run(() => ownership?.Read() ?? CoordinatorStanding.Solo, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OutOfMemoryException and not OperationCanceledException)
        {
            // A failed ownership read keeps what is on screen and shows the failure notice.
            if (disposed) return;
            // The standing is not updated, and the reads below do not run.
            notice = localiser.Text(VariantsPageStringKeys.Failed);
            NotifyState();
            return;
        }
        // The page may have been disposed while the standing was read.
        if (disposed) return;
        // Set before the reads so the rows they build use the new CanManage.
        standing = read;
        // A refused attribute read has already cleared both lists, so the unit read is then
        // skipped.
        await ReadAttributesAsync(cancellationToken).ConfigureAwait(true);
        if (refusal.Length == 0)
            await ReadUnitsAsync(cancellationToken).ConfigureAwait(true);
        // Set even when a read was refused or cancelled; IsReady still depends on refusal being
        // empty.
        loaded = true;
        NotifyState();
    }

    public void Dispose()
    {
        // Every write checks this after its await, so late results are dropped.
        disposed = true;
        // Bumping both generations makes any read still in flight discard its result.
        attributesGeneration++;
        unitsGeneration++;
        // Every field handler subscribed in the constructor is removed, so the fields no longer
        // call into this page.
        NewValueNameField.PropertyChanged -= OnNewValueNameChanged;
        NewValueCodeField.PropertyChanged -= OnNewValueCodeChanged;
        AttributeNameField.PropertyChanged -= OnAttributeNameChanged;
        AttributeCodeField.PropertyChanged -= OnAttributeCodeChanged;
        UnitNameField.PropertyChanged -= OnUnitFieldChanged;
        UnitShortField.PropertyChanged -= OnUnitFieldChanged;
        UnitDecimalsField.PropertyChanged -= OnUnitFieldChanged;
    }

    protected override void Resolve()
    {
        // One lookup per label, so every label is re-localised on each Resolve.
        Words = VariantsPageStringKeys.Labels.ToDictionary(pair => pair.Key, pair => localiser.Text(pair.Value));
        TableChrome = TableChromeText.From(localiser, formatter);
        KeyEscape = localiser.Text(StringKeys.SalesKeyEscape);
        KeySave = PageKeys.Label(SalesCommand.PageSave);
        KeyNew = PageKeys.Label(SalesCommand.PageNew);
        KeyFind = PageKeys.Label(SalesCommand.PageFind);
        // The submit key shows the save-and-add command's label.
        KeySubmit = PageKeys.Label(SalesCommand.PageSaveAndAdd);
        // The modes come first so the selected mode keeps its key; ResolveUnits last refills the
        // panel words, class choices, units and counter.
        ReconcileModes();
        ResolveAttributes();
        ResolveUnits();
    }

    /// <summary>
    /// Opens the new-attribute box with empty fields. Nothing happens unless the actor may change this shop.
    /// </summary>
    public void BeginNewAttribute()
    {
        // Silent when the actor may not manage; ShowsAddAttribute hides the button in the same
        // case.
        if (!CanManage || disposed) return;
        // The clears raise change events; suggesting stops the name handler from writing a
        // suggested code back into the cleared field.
        suggesting = true;
        try
        {
            AttributeNameField.Clear();
            AttributeCodeField.Clear();
        }
        finally
        {
            suggesting = false;
        }
        // A fresh box suggests codes from the name again.
        attributeCodeEdited = false;
        dialogBanner = string.Empty;
        isAttributeDialogOpen = true;
        NotifyState();
        // Raised after NotifyState, so the box is already shown when the view moves focus.
        AttributeDialogOpened?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Withdraws the box without making the attribute. Also what its own Cancel does.</summary>
    public void CloseAttributeDialog()
    {
        // Closing a box that is not open sends no notification.
        if (!isAttributeDialogOpen) return;
        isAttributeDialogOpen = false;
        NotifyState();
    }

    /// <summary>
    /// Makes the attribute the box was opened for, and withdraws it on success.
    /// </summary>
    /// <returns>True when the attribute was made; false when it was refused, left empty, or the page is busy.</returns>
    public async Task<bool> SaveAttributeDialogAsync()
    {
        // Also refuses a second save while one is running.
        if (!isAttributeDialogOpen || isSaving || disposed) return false;
        dialogBanner = string.Empty;
        // InputForm.Check marks invalid fields itself; only a notification is needed.
        if (!InputForm.Check(AttributeNameField, AttributeCodeField))
        {
            NotifyState();
            return false;
        }
        // The actor is read once and used for the whole save.
        var who = actor();
        if (who is null)
        {
            dialogBanner = localiser.Text(VariantsPageStringKeys.NotPermitted);
            NotifyState();
            return false;
        }
        // Trimmed here so the toast and refusal messages show what was actually sent.
        var name = AttributeNameField.Text.Trim();
        var code = AttributeCodeField.Text.Trim();
        isSaving = true;
        NotifyState();
        try
        {
            // The same write helper is used by starters, so both take the next display order.
            var outcome = await WriteAttributeAsync(who, name, code).ConfigureAwait(true);
            // A disposed page skips the toast and the reread.
            if (disposed) return false;
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied)
            {
                isAttributeDialogOpen = false;
                // Stored before the reread so RebuildAttributes opens the new attribute.
                selectedAttributeUid = outcome.Result.ProductUid;
                notifier.Info(localiser.Text(VariantsPageStringKeys.ToastAttributeAdded, Args(("name", name))));
                // Cleared before the reread so the page does not look saving during it; the
                // finally clears it again.
                isSaving = false;
                await ReadAttributesAsync(CancellationToken.None).ConfigureAwait(true);
                return true;
            }
            // Only a refusal from the operation reaches here; exceptions go to the catch below.
            ShowAttributeRefusal(outcome, code);
            return false;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The finally below publishes the banner.
            dialogBanner = localiser.Text(VariantsPageStringKeys.ActionFailed);
            return false;
        }
        finally
        {
            isSaving = false;
            if (!disposed) NotifyState();
        }
    }

    /// <summary>Makes one of the suggested attributes as it stands.</summary>
    public async Task AddStarterAsync(StarterViewModel starter)
    {
        // A null starter is a caller error, not a refusal.
        ArgumentNullException.ThrowIfNull(starter);
        // Unlike the box, a starter has no banner; its refusals and failures go to warning toasts.
        if (!CanManage || isSaving || disposed) return;
        var who = actor();
        if (who is null) return;
        isSaving = true;
        NotifyState();
        try
        {
            // The starter's name and code are sent untrimmed and unchecked, as they stand.
            var outcome = await WriteAttributeAsync(who, starter.Name, starter.Code).ConfigureAwait(true);
            if (disposed) return;
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied)
            {
                // Opens the new attribute once the reread below finds it.
                selectedAttributeUid = outcome.Result.ProductUid;
                notifier.Info(localiser.Text(VariantsPageStringKeys.ToastAttributeAdded, Args(("name", starter.Name))));
                isSaving = false;
                await ReadAttributesAsync(CancellationToken.None).ConfigureAwait(true);
                return;
            }
            // A refused starter leaves the page as it was.
            notifier.Warning(WriteRefusalText(outcome, starter.Code));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Any exception but out-of-memory becomes the generic failure toast.
            notifier.Warning(localiser.Text(VariantsPageStringKeys.ActionFailed));
        }
        finally
        {
            isSaving = false;
            if (!disposed) NotifyState();
        }
    }

    /// <summary>
    /// Adds the value the operator typed to the attribute that is open, or - when a value
    /// is being edited - saves that value's edits.
    /// </summary>
    /// <returns>True when the value was saved; false when it was refused or the page is busy.</returns>
    /// <remarks>
    /// The fields are cleared only when the value was saved.
    /// </remarks>
    public async Task<bool> AddValueAsync()
    {
        // CanAddValue already requires manage rights and an active open attribute.
        if (!CanAddValue || isSaving || disposed) return false;
        // Captured once, so the attribute the value goes to cannot change during the awaits below.
        var open = OpenAttribute;
        if (open is null) return false;
        // While a value is being edited the same entry point saves the edit instead.
        if (editingValueUid is { } editing)
        {
            return await SaveEditedValueAsync(editing).ConfigureAwait(true);
        }
        valueBanner = string.Empty;
        if (!InputForm.Check(NewValueNameField, NewValueCodeField))
        {
            // The banner repeats the first field message, name first.
            valueBanner = NewValueNameField.Message ?? NewValueCodeField.Message ?? string.Empty;
            NotifyState();
            return false;
        }
        var who = actor();
        if (who is null)
        {
            valueBanner = localiser.Text(VariantsPageStringKeys.NotPermitted);
            NotifyState();
            return false;
        }
        var name = NewValueNameField.Text.Trim();
        var code = NewValueCodeField.Text.Trim();
        // The label code comes from the code, or from the name when no code was typed.
        var labelCode = ValueLabelCode.Derive(code.Length > 0 ? code : name);
        // The value goes after the highest display order in the current read; orders 0, 1 and 4
        // give 5, and no values give 0.
        var order = open.Values.Count == 0 ? 0 : open.Values.Max(each => each.Value.DisplayOrder) + 1;
        isSaving = true;
        NotifyState();
        try
        {
            GuardedOutcome<CatalogEditOutcome> outcome;
            // Counts tries: attempts 0 through 9 are sent, so at most ten saves before giving up.
            var labelAttempt = 0;
            do
            {
                // Each attempt asks ValueLabelCode for the alternative with that attempt number.
                var label = ValueLabelCode.Alternative(labelCode, labelAttempt);
                outcome = await Task.Run(() => saveValue.InvokeAsync(who, new ProductAttributeValue
                {
                    Uid = Guid.Empty,
                    AttributeUid = open.Attribute.Uid,
                    Name = name,
                    Code = code,
                    LabelCode = label,
                    DisplayOrder = order,
                })).ConfigureAwait(true);
                // Incremented after each save, so the loop condition sees how many tries were
                // made.
                labelAttempt++;
                // A label code already used by another value is retried with the next alternative.
            } while (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.LabelCodeTaken && labelAttempt <= 9);
            // Checked once after the loop, since the loop always finishes its awaits first.
            if (disposed) return false;
            // Success may follow any number of label retries.
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied)
            {
                notifier.Info(localiser.Text(VariantsPageStringKeys.ToastValueAdded, Args(("name", name), ("attribute", open.Attribute.Name))));
                // Cleared before the reread so the fields are empty when the new row appears.
                ClearValueEntry();
                isSaving = false;
                await ReadAttributesAsync(CancellationToken.None).ConfigureAwait(true);
                // Raised after the reread, so the new row already exists.
                ValueAdded?.Invoke(this, System.EventArgs.Empty);
                return true;
            }
            if (outcome.Verdict == GuardVerdict.Executed &&
                outcome.Result.Verdict is CatalogEditVerdict.LabelCodeTaken or CatalogEditVerdict.LabelCodeInvalid)
            {
                // After ten taken tries, or an invalid label, the message names the derived label
                // code.
                valueBanner = LabelCodeRefusalText(outcome.Result, labelCode);
                return false;
            }
            if (outcome.Verdict == GuardVerdict.Executed &&
                outcome.Result.Verdict == CatalogEditVerdict.SkuTaken)
            {
                // The same text goes to the code field and the banner.
                var taken = code;
                NewValueCodeField.Refuse(CodeTakenText(taken, outcome.Result.ProductUid));
                valueBanner = CodeTakenText(taken, outcome.Result.ProductUid);
                return false;
            }
            // Permission, coordinator and licence refusals, and any other verdict, fall through to
            // this message.
            valueBanner = WriteRefusalText(outcome, code);
            return false;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The finally below publishes the banner.
            valueBanner = localiser.Text(VariantsPageStringKeys.ActionFailed);
            return false;
        }
        finally
        {
            // Runs on every path, including the early returns above.
            isSaving = false;
            if (!disposed) NotifyState();
        }
    }

    /// <summary>
    /// Fills the fields with a value of the active open attribute, so it can be corrected
    /// rather than only archived and retyped.
    /// </summary>
    public void BeginEditValue(Guid valueUid)
    {
        // No edit starts while a save runs, since that would overwrite the fields being sent.
        if (!CanManage || isSaving || disposed) return;
        // The value is looked up across every attribute in the current read.
        var summary = attributes.SelectMany(each => each.Values).FirstOrDefault(each => each.Value.Uid == valueUid);
        // A value of an archived attribute cannot be edited, matching CanAddValue.
        if (summary is null || OpenAttribute?.Attribute.State != ProductState.Active) return;
        // Filling the fields must not trigger code suggestion or mark the code as typed.
        suggesting = true;
        try
        {
            NewValueNameField.Text = summary.Value.Name;
            NewValueCodeField.Text = summary.Value.Code;
            EditValueLabelCodeField.Text = summary.Value.LabelCode;
        }
        finally
        {
            suggesting = false;
        }
        // The name no longer suggests a code while a value is being edited.
        newValueCodeEdited = true;
        // From here on AddValueAsync saves an edit to this value.
        editingValueUid = valueUid;
        // Taken now, so the saved code is decided by the value's use at the time editing began.
        editingValueUsed = summary.IsUsed;
        valueBanner = string.Empty;
        NotifyState();
        // Raised after notifying, so the fields already hold the value.
        ValueEditStarted?.Invoke(this, System.EventArgs.Empty);
    }

    /// <summary>Withdraws the edit without saving, clearing the fields.</summary>
    public void CancelEditValue()
    {
        // Nothing to withdraw unless a value is being edited.
        if (editingValueUid is null) return;
        ClearValueEntry();
        NotifyState();
    }

    /// <summary>
    /// Only reached through AddValueAsync, whose guards on manage rights, saving and disposal have
    /// already passed.
    /// </summary>
    private async Task<bool> SaveEditedValueAsync(Guid valueUid)
    {
        valueBanner = string.Empty;
        // Editing also checks the label code field, which a new value never uses.
        if (!InputForm.Check(NewValueNameField, NewValueCodeField, EditValueLabelCodeField))
        {
            // The banner repeats the first field message: name, then code, then label code.
            valueBanner = NewValueNameField.Message ?? NewValueCodeField.Message ?? EditValueLabelCodeField.Message ?? string.Empty;
            NotifyState();
            return false;
        }
        // Looked up again because a reread may have removed the value since editing began; either
        // that or no actor gives the not-permitted banner.
        var summary = attributes.SelectMany(each => each.Values).FirstOrDefault(each => each.Value.Uid == valueUid);
        if (summary is null || actor() is not { } who)
        {
            valueBanner = localiser.Text(VariantsPageStringKeys.NotPermitted);
            NotifyState();
            return false;
        }
        var name = NewValueNameField.Text.Trim();
        // A value already in use keeps its code.
        var code = editingValueUsed ? summary.Value.Code : NewValueCodeField.Text.Trim();
        var labelCode = EditValueLabelCodeField.Text.Trim();
        // A copy of the saved value with only name, code and label code changed, so uid,
        // attribute, order and state are kept.
        var request = summary.Value with { Name = name, Code = code, LabelCode = labelCode };
        isSaving = true;
        NotifyState();
        try
        {
            // No label retry here: an edited label code is the operator's own choice.
            var outcome = await Task.Run(() => saveValue.InvokeAsync(who, request)).ConfigureAwait(true);
            if (disposed) return false;
            // Success clears the fields, which also ends the edit.
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied)
            {
                notifier.Info(localiser.Text(VariantsPageStringKeys.ToastValueSaved, Args(("name", name))));
                ClearValueEntry();
                isSaving = false;
                await ReadAttributesAsync(CancellationToken.None).ConfigureAwait(true);
                ValueAdded?.Invoke(this, System.EventArgs.Empty);
                return true;
            }
            // The code clash is shown on the code field and the banner alike.
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.SkuTaken)
            {
                var taken = code;
                NewValueCodeField.Refuse(CodeTakenText(taken, outcome.Result.ProductUid));
                valueBanner = CodeTakenText(taken, outcome.Result.ProductUid);
                return false;
            }
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict is CatalogEditVerdict.LabelCodeTaken or CatalogEditVerdict.LabelCodeInvalid)
            {
                // A local, separate from the page's refusal field, so the page stays ready.
                var refusal = LabelCodeRefusalText(outcome.Result, labelCode);
                EditValueLabelCodeField.Refuse(refusal);
                valueBanner = refusal;
                return false;
            }
            // An in-use refusal names the value by its saved name, not the typed one.
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.InUse)
            {
                valueBanner = localiser.Text(VariantsPageStringKeys.ErrorValueInUseCode, Args(("name", summary.Value.Name)));
                return false;
            }
            // Anything else falls through to the shared refusal text.
            valueBanner = WriteRefusalText(outcome, code);
            return false;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // The finally below publishes the banner.
            valueBanner = localiser.Text(VariantsPageStringKeys.ActionFailed);
            return false;
        }
        finally
        {
            isSaving = false;
            if (!disposed) NotifyState();
        }
    }

    /// <summary>
    /// Archives or restores a value.
    /// </summary>
    public async Task SetValueArchivedAsync(Guid valueUid, bool archive)
    {
        // Silent refusals: no toast when the actor may not manage or a save is running.
        if (!CanManage || isSaving || disposed) return;
        if (actor() is not { } who) return;
        // The value is looked up across every attribute, not only the open one.
        var summary = attributes.SelectMany(each => each.Values).FirstOrDefault(each => each.Value.Uid == valueUid);
        if (summary is null) return;
        // Only the state changes; every other field of the saved value is sent unchanged.
        var request = summary.Value with { State = archive ? ProductState.Archived : ProductState.Active };
        isSaving = true;
        NotifyState();
        try
        {
            var outcome = await Task.Run(() => saveValue.InvokeAsync(who, request)).ConfigureAwait(true);
            if (disposed) return;
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied)
            {
                // The toast uses the name from the read, not the fields.
                notifier.Info(ArchivedToast(summary, archive));
                isSaving = false;
                await ReadAttributesAsync(CancellationToken.None).ConfigureAwait(true);
                return;
            }
            // An in-use refusal names how many variants use the value, pluralised by that count.
            notifier.Warning(outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.InUse
                ? localiser.Plural(VariantsPageStringKeys.ErrorValueInUse, summary.VariantCount, Args(("name", summary.Value.Name), ("count", formatter.Count(summary.VariantCount))))
                : WriteRefusalText(outcome, summary.Value.Code));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            notifier.Warning(localiser.Text(VariantsPageStringKeys.ActionFailed));
        }
        finally
        {
            isSaving = false;
            if (!disposed) NotifyState();
        }
    }

    /// <summary>
    /// Archives or restores the open attribute.
    /// </summary>
    public async Task SetAttributeArchivedAsync(bool archive)
    {
        // Needs an open attribute and a signed-in actor; otherwise nothing happens.
        if (!CanManage || isSaving || disposed) return;
        if (OpenAttribute is not { } open || actor() is not { } who) return;
        // Only the attribute's state changes.
        var request = open.Attribute with { State = archive ? ProductState.Archived : ProductState.Active };
        isSaving = true;
        NotifyState();
        try
        {
            var outcome = await Task.Run(() => saveAttribute.InvokeAsync(who, request)).ConfigureAwait(true);
            if (disposed) return;
            if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.Applied)
            {
                // Success rereads, which rebuilds the rows with the new state.
                notifier.Info(localiser.Text(archive ? VariantsPageStringKeys.ToastArchived : VariantsPageStringKeys.ToastRestored, Args(("name", open.Attribute.Name))));
                isSaving = false;
                await ReadAttributesAsync(CancellationToken.None).ConfigureAwait(true);
                return;
            }
            // An in-use refusal is worded for the attribute; other verdicts use the shared text.
            notifier.Warning(outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.InUse
                ? localiser.Text(VariantsPageStringKeys.ErrorAttributeInUse, Args(("name", open.Attribute.Name)))
                : WriteRefusalText(outcome, open.Attribute.Code));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            notifier.Warning(localiser.Text(VariantsPageStringKeys.ActionFailed));
        }
        finally
        {
            isSaving = false;
            if (!disposed) NotifyState();
        }
    }

    /// <summary>Reads the attributes and their values together, guarded, off the calling thread.</summary>
    private async Task ReadAttributesAsync(CancellationToken cancellationToken)
    {
        // The number this read must still hold when it returns, or its result is dropped.
        var generation = ++attributesGeneration;
        isBusy = true;
        NotifyState();
        try
        {
            // Read on the calling thread before the work moves off it.
            var who = actor();
            if (who is null) { RefuseNobodySignedIn(); return; }
            // Captured before Task.Run so the flag is read on the calling thread.
            var includeArchived = showArchivedValues;
            var outcome = await Task.Run(() => catalogue.AttributeSummaries.InvokeAsync(who, includeArchived, cancellationToken), cancellationToken).ConfigureAwait(true);
            // A newer read, or disposal, supersedes this one.
            if (disposed || generation != attributesGeneration) return;
            // A refused or empty answer refuses the whole page, clearing both lists.
            if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is null)
            {
                Refuse(outcome.Verdict);
                return;
            }
            // A successful read clears an earlier refusal and failure notice.
            refusal = string.Empty;
            notice = string.Empty;
            // The read replaces the list wholesale; RebuildAttributes reselects by uid.
            attributes = outcome.Result;
            RebuildAttributes();
        }
        catch (OperationCanceledException)
        {
            // Leaving the screen mid-load; nothing to show.
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A failed read empties the list and shows the failure notice, but only for the latest
            // read.
            if (!disposed && generation == attributesGeneration)
            {
                attributes = Array.Empty<AttributeSummary>();
                notice = localiser.Text(VariantsPageStringKeys.Failed);
                RebuildAttributes();
            }
        }
        finally
        {
            // Only the latest read clears isBusy, and ReadUnitsAsync clears the same flag when its
            // own latest read ends.
            if (!disposed && generation == attributesGeneration)
            {
                isBusy = false;
                NotifyState();
            }
        }
    }

    /// <summary>Saves a new attribute off the calling thread - the one call the box's own save and each starter share.</summary>
    private Task<GuardedOutcome<CatalogEditOutcome>> WriteAttributeAsync(UserActor who, string name, string code)
        => Task.Run(() => saveAttribute.InvokeAsync(who, new ProductAttribute
        {
            Uid = Guid.Empty,
            Name = name,
            Code = code,
            // A new attribute goes after the last one.
            DisplayOrder = attributes.Count == 0 ? 0 : attributes.Max(each => each.Attribute.DisplayOrder) + 1,
        }));

    /// <summary>Puts a refused save's answer on the code field when the code is taken, otherwise on the box.</summary>
    private void ShowAttributeRefusal(GuardedOutcome<CatalogEditOutcome> outcome, string code)
    {
        // Only a taken code goes on the code field; every other refusal goes on the box's banner.
        if (outcome.Verdict == GuardVerdict.Executed && outcome.Result.Verdict == CatalogEditVerdict.SkuTaken)
            AttributeCodeField.Refuse(CodeTakenText(code, outcome.Result.ProductUid));
        else dialogBanner = WriteRefusalText(outcome, code);
    }

    /// <summary>
    /// Shared refusal wording for attribute and value saves.
    /// </summary>
    private string WriteRefusalText(GuardedOutcome<CatalogEditOutcome> outcome, string code)
    {
        // Guard refusals are worded by RefusedText before any edit verdict is looked at.
        if (outcome.Verdict != GuardVerdict.Executed) return RefusedText(outcome.Verdict);
        // Verdicts not listed here read as the generic failure.
        return outcome.Result.Verdict switch
        {
            CatalogEditVerdict.MandatoryFieldMissing => localiser.Text(VariantsPageStringKeys.ErrorNeedsBoth),
            CatalogEditVerdict.SkuTaken => CodeTakenText(code, outcome.Result.ProductUid),
            CatalogEditVerdict.LabelCodeTaken or CatalogEditVerdict.LabelCodeInvalid
                => LabelCodeRefusalText(outcome.Result, code),
            _ => localiser.Text(VariantsPageStringKeys.ActionFailed),
        };
    }

    /// <summary>
    /// The label code passed in is the one shown in the message, normalised.
    /// </summary>
    private string LabelCodeRefusalText(CatalogEditOutcome result, string labelCode)
    {
        // An invalid label code is explained with its maximum length of four.
        if (result.Verdict == CatalogEditVerdict.LabelCodeInvalid)
            return localiser.Text(VariantsPageStringKeys.ErrorLabelCodeInvalid, Args(("max", formatter.Count(4))));
        // The value holding the label is searched for in the current read by the uid the operation
        // returned.
        var occupant = attributes.SelectMany(each => each.Values)
            .FirstOrDefault(each => each.Value.Uid == result.ProductUid)?.Value.Name ?? string.Empty;
        var normalised = ValueLabelCode.Normalise(labelCode);
        // When the holder is not in the read, the message gives the code without a name.
        if (occupant.Length == 0)
            return localiser.Text(VariantsPageStringKeys.ErrorLabelCodeUsed, Args(("code", normalised)));
        return localiser.Text(VariantsPageStringKeys.ErrorLabelCodeTaken, Args(("code", normalised), ("name", occupant)));
    }

    /// <summary>
    /// The clash uid is matched against attributes first, then values.
    /// </summary>
    private string CodeTakenText(string code, Guid clash)
    {
        var occupant = attributes.FirstOrDefault(each => each.Attribute.Uid == clash)?.Attribute.Name
            ?? attributes.SelectMany(each => each.Values).FirstOrDefault(each => each.Value.Uid == clash)?.Value.Name
            ?? string.Empty;
        // Shown as entered but trimmed and upper-cased; " size " reads as "SIZE".
        var normalised = code.Trim().ToUpperInvariant();
        return occupant.Length > 0
            ? localiser.Text(VariantsPageStringKeys.ErrorCodeTaken, Args(("code", normalised), ("name", occupant)))
            : localiser.Text(VariantsPageStringKeys.ErrorCodeUsed, Args(("code", normalised)));
    }


    /// <summary>
    /// Uses the same archived and restored toasts as attributes.
    /// </summary>
    private string ArchivedToast(AttributeValueSummary summary, bool archive)
        => archive
            ? localiser.Text(VariantsPageStringKeys.ToastArchived, Args(("name", summary.Value.Name)))
            : localiser.Text(VariantsPageStringKeys.ToastRestored, Args(("name", summary.Value.Name)));

    /// <summary>
    /// Rebuilds the attribute list, keeping the open attribute open when it still exists,
    /// and otherwise opening the first.
    /// </summary>
    private void RebuildAttributes()
    {
        // Set before clearing so the view's selection changes during the refill are ignored.
        rebuildingAttributes = true;
        try
        {
            Attributes.Clear();
            foreach (var each in attributes)
            {
                Attributes.Add(new AttributeRowViewModel(each.Attribute.Uid, each.Attribute.Name,
                    AttributeLine(each), each.Attribute.State == ProductState.Archived));
            }
            // Keeps the open attribute when its uid is still read, otherwise opens the first; an
            // empty list opens nothing.
            selectedAttribute = Attributes.FirstOrDefault(each => each.Uid == selectedAttributeUid) ?? Attributes.FirstOrDefault();
            // Keeps the uid in step with the row picked, so a vanished attribute is forgotten.
            selectedAttributeUid = selectedAttribute?.Uid;
        }
        finally
        {
            rebuildingAttributes = false;
        }
        // The caption is pluralised by the number of attributes read.
        AttributeCaption = localiser.Plural(VariantsPageStringKeys.AttributeListCaption, attributes.Count, CountArg(attributes.Count));
        // Values, the sample SKU and the notifications follow once the selection is settled.
        RebuildValues();
        ResolveSku();
        Notify(nameof(SelectedAttribute));
        NotifyState();
    }

    /// <summary>
    /// One attribute's line under it: how many values it has and how many variants use it.
    /// </summary>
    private string AttributeLine(AttributeSummary summary)
        => localiser.Text(VariantsPageStringKeys.AttributeRowLine, Args(
            ("values", localiser.Plural(VariantsPageStringKeys.AttributeRowValues, summary.Values.Count, CountArg(summary.Values.Count))),
            ("options", localiser.Plural(VariantsPageStringKeys.AttributeRowOptions, summary.VariantCount, CountArg(summary.VariantCount)))));

    /// <summary>
    /// Replaces the open attribute's value rows and their pages.
    /// </summary>
    private void RebuildValues()
    {
        // Rebuilt from the open attribute in the current read.
        Values.Clear();
        // Read once so every row gets the same rights.
        var canEdit = CanManage;
        if (OpenAttribute is { } open)
        {
            foreach (var each in open.Values)
            {
                var archived = each.Value.State == ProductState.Archived;
                // The last two flags: editing is offered for values not archived, and archive or
                // restore for archived values or values no variant uses.
                Values.Add(new ValueRowViewModel(each.Value.Uid, each.Value.Name, each.Value.Code, each.Value.LabelCode,
                    each.IsUsed
                        ? localiser.Plural(VariantsPageStringKeys.UsedOptions, each.VariantCount, CountArg(each.VariantCount))
                        : localiser.Text(VariantsPageStringKeys.NotUsedYet),
                    each.IsUsed,
                    archived,
                    canEdit,
                    localiser.Text(VariantsPageStringKeys.Archived),
                    localiser.Text(archived ? VariantsPageStringKeys.Restore : VariantsPageStringKeys.Archive),
                    localiser.Text(VariantsPageStringKeys.ValueEdit),
                    canEdit && !archived,
                    canEdit && (archived || !each.IsUsed)));
            }
            // The open attribute's usage line is pluralised by its variant count.
            SelectedAttributeUsed = open.VariantCount > 0
                ? localiser.Plural(VariantsPageStringKeys.AttributeUsed, open.VariantCount, CountArg(open.VariantCount))
                : localiser.Text(VariantsPageStringKeys.AttributeUnused);
            // The empty text names the attribute only when it has no values.
            ValuesEmptyText = open.Values.Count == 0
                ? localiser.Text(VariantsPageStringKeys.ValuesEmpty, Args(("attribute", open.Attribute.Name)))
                : string.Empty;
        }
        else
        {
            // With no open attribute neither line is shown.
            SelectedAttributeUsed = string.Empty;
            ValuesEmptyText = string.Empty;
        }
        // Replaces the pages from the rebuilt rows.
        pagedValues.Replace([.. Values], !restartValuePaging);
        // Cleared so later rereads of the same attribute pass true again.
        restartValuePaging = false;
        Notify(nameof(ValuePageIndex));
        Notify(nameof(ValuePageCount));
        Notify(nameof(ValueTotalRows));
    }

    /// <summary>
    /// Rebuilt after each attribute rebuild, so it follows archiving and new values.
    /// </summary>
    private void ResolveSku()
    {
        SkuNone = localiser.Text(VariantsPageStringKeys.SkuNone);
        // Each active attribute gives the code of its first active value, attributes without one
        // are skipped, and at most three codes are used; SIZE with an archived S and an active M
        // gives "M".
        var codes = attributes
            .Where(each => each.Attribute.State == ProductState.Active)
            .Select(each => each.Values.FirstOrDefault(value => value.Value.State == ProductState.Active)?.Value.Code ?? string.Empty)
            .Where(code => code.Length > 0)
            .Take(SkuExampleAttributes)
            .ToList();
        // No codes means no sample, and HasSkuExample turns false.
        SkuExample = codes.Count == 0
            ? string.Empty
            : VariantSkuPattern.Render(skuPattern(), localiser.Text(VariantsPageStringKeys.SkuParent), codes);
    }

    /// <summary>
    /// The suggested attributes, filled from the string table.
    /// </summary>
    private void ResolveAttributes()
    {
        // The starter names are localised, while their codes stay fixed.
        Starters.Clear();
        Starters.Add(Starter(VariantsPageStringKeys.StarterSize, "SIZE"));
        Starters.Add(Starter(VariantsPageStringKeys.StarterColour, "COLOUR"));
        Starters.Add(Starter(VariantsPageStringKeys.StarterPack, "PACK"));
        Starters.Add(Starter(VariantsPageStringKeys.StarterMaterial, "MATERIAL"));
        // Rebuilds the attribute list so its localised captions follow the language.
        RebuildAttributes();
    }

    private StarterViewModel Starter(ResourceKey name, string code)
    {
        var text = localiser.Text(name);
        return new StarterViewModel(text, code, localiser.Text(VariantsPageStringKeys.StarterName, Args(("name", text))));
    }

    /// <summary>
    /// Rebuilds the mode chips in the current language while keeping the selected mode.
    /// </summary>
    private void ReconcileModes()
    {
        reconciling = true;
        try
        {
            // The first run has no selection and starts in attributes mode.
            var key = selectedMode?.Key ?? ModeAttributesKey;
            Modes.Clear();
            Modes.Add(new ChipOption(ModeAttributesKey, localiser.Text(VariantsPageStringKeys.SegmentAttributes), string.Empty, StatTone.Neutral));
            Modes.Add(new ChipOption(ModeUnitsKey, localiser.Text(VariantsPageStringKeys.SegmentUnits), string.Empty, StatTone.Neutral));
            // The selection is set on the field, not the property, so ModeChanged is not raised.
            selectedMode = Modes.First(mode => mode.Key == key);
        }
        finally
        {
            reconciling = false;
        }
        Notify(nameof(SelectedMode));
    }

    /// <summary>
    /// Words a guard refusal for a save; coordinator refusals reuse the standing sentence.
    /// </summary>
    private string RefusedText(GuardVerdict verdict) => verdict switch
    {
        GuardVerdict.NotCoordinator => CoordinatorSentence.For(standing, localiser),
        GuardVerdict.LicenceLocked => localiser.Text(AccessStringKeys.LockedBackOffice),
        _ => localiser.Text(VariantsPageStringKeys.NotPermitted),
    };

    /// <summary>
    /// Nobody signed in refuses the page as if permission were denied.
    /// </summary>
    private void RefuseNobodySignedIn() => Refuse(GuardVerdict.PermissionDenied);

    /// <summary>
    /// Refuses the whole page, whichever read was refused.
    /// </summary>
    private void Refuse(GuardVerdict verdict)
    {
        // A licence lock gets its own wording; every other verdict gets the general refusal.
        refusal = verdict == GuardVerdict.LicenceLocked
            ? localiser.Text(AccessStringKeys.LockedBackOffice)
            : localiser.Text(VariantsPageStringKeys.Refused);
        notice = string.Empty;
        // Both lists are cleared and rebuilt, so neither mode shows stale rows.
        attributes = Array.Empty<AttributeSummary>();
        unitSummaries = Array.Empty<UnitSummary>();
        RebuildAttributes();
        RebuildUnits();
    }

    /// <summary>
    /// The count is formatted before it reaches the string table.
    /// </summary>
    private Dictionary<string, string> CountArg(int count) => Args(("count", formatter.Count(count)));

    /// <summary>
    /// Duplicate keys would make ToDictionary throw, so each key is passed once.
    /// </summary>
    private static Dictionary<string, string> Args(params (string Key, string Value)[] values)
        => values.ToDictionary(value => value.Key, value => value.Value);

    /// <summary>
    /// An empty property name tells bindings that every property may have changed.
    /// </summary>
    private void NotifyState() => Notify(string.Empty);

    /// <summary>
    /// Clears the value fields and ends any edit.
    /// </summary>
    private void ClearValueEntry()
    {
        // The clears must not re-suggest a code or mark the code as typed.
        suggesting = true;
        try
        {
            NewValueNameField.Clear();
            NewValueCodeField.Clear();
            EditValueLabelCodeField.Clear();
        }
        finally
        {
            suggesting = false;
        }
        // The next value to be named starts offering a code suggestion again.
        newValueCodeEdited = false;
        // AddValueAsync adds a new value again from here on.
        editingValueUid = null;
        editingValueUsed = false;
        valueBanner = string.Empty;
    }

    /// <summary>
    /// Suggests a code from the name until the operator types a code of their own.
    /// </summary>
    private void OnNewValueNameChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Also skipped while code is writing the fields, which would otherwise loop through the
        // code handler.
        if (e.PropertyName != nameof(InputField.Text) || newValueCodeEdited || suggesting) return;
        suggesting = true;
        // The suggestion write is itself guarded, so the code handler does not mark it as typed.
        try { NewValueCodeField.Text = SuggestCode(NewValueNameField.Text); }
        finally { suggesting = false; }
    }

    /// <summary>
    /// Tracks whether the operator owns the code; emptying it hands suggestion back to the name.
    /// </summary>
    private void OnNewValueCodeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InputField.Text) || suggesting) return;
        // An emptied code field means the name suggests again.
        newValueCodeEdited = NewValueCodeField.Text.Length > 0;
    }

    /// <summary>
    /// The same suggestion rule as for values, applied to the attribute box.
    /// </summary>
    private void OnAttributeNameChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InputField.Text) || attributeCodeEdited || suggesting) return;
        suggesting = true;
        try { AttributeCodeField.Text = SuggestCode(AttributeNameField.Text); }
        finally { suggesting = false; }
    }

    /// <summary>
    /// Emptying the attribute code re-enables suggestion from the name.
    /// </summary>
    private void OnAttributeCodeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InputField.Text) || suggesting) return;
        attributeCodeEdited = AttributeCodeField.Text.Length > 0;
    }

    /// <summary>
    /// The ASCII letters and digits of a name, upper-cased, at most eight of them.
    /// </summary>
    private static string SuggestCode(string name)
    {
        // Non-ASCII letters, spaces and punctuation are dropped; "Extra large 2" gives "EXTRALAR".
        var buffer = new StringBuilder();
        foreach (var c in name.Trim())
        {
            if ((c is >= 'a' and <= 'z') || (c is >= 'A' and <= 'Z') || (c is >= '0' and <= '9'))
            {
                buffer.Append(char.ToUpperInvariant(c));
                // Stops as soon as eight characters are kept.
                if (buffer.Length == SuggestedCodeLength) break;
            }
        }
        return buffer.ToString();
    }
}
