using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using TalroVia.Application.Inventory;
using TalroVia.Application.Input;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The form in which a handset's facts are corrected or learned: its price and minimum sell
/// price, condition, and whichever facts the account keeps for its type.
/// </summary>
/// <remarks>
/// A <strong>correcting</strong> editor serves a unit on hand, whose figures are corrected, and a
/// <strong>recording</strong> editor serves one that has never had a figure, whose answers make a
/// record rather than amend one. The form is one whichever it is.
/// </remarks>
[EditionFeature(Feature.Devices)]
public sealed partial class DeviceFactsEditorViewModel : LocalisedViewModel
{
    private readonly DeviceFactsFormatter facts;
    private readonly Func<DateOnly> today;
    private readonly ObservableCollection<DeviceConditionChoice> conditions;
    private bool warrantyLeft;
    private CoverEndBox? installedOn;
    private bool renaming;
    DeviceFactsEditorSetup? setup;
    DeviceConditionChoice? selectedCondition;
    DeviceVariantChoice? selectedVariant;
    bool canCorrectCost;
    bool costFixedByTradeIn;
    bool asksBattery;
    bool showsCost;
    bool showsVariant;
    IReadOnlyList<WarrantyCover> askedCovers = Array.Empty<WarrantyCover>();
    IReadOnlyList<WarrantyCover> alsoGiven = Array.Empty<WarrantyCover>();
    IReadOnlyList<string> installedNames = Array.Empty<string>();
    string warrantyNotice = string.Empty;
    string warrantyAlso = string.Empty;
    string conditionMessage = string.Empty;
    string variantMessage = string.Empty;
    string generalRefusal = string.Empty;
    string costText = string.Empty;
    string baseline = string.Empty;
    string batteryHint = string.Empty;
    string cyclesHint = string.Empty;
    string noteHint = string.Empty;
    string priceHint = string.Empty;

    /// <summary>Gets the variants the device's type offers.</summary>
    public ObservableCollection<DeviceVariantChoice> Variants { get; } = new();

    /// <summary>Gets one warranty box per kind of cover the unit asks about.</summary>
    public ObservableCollection<CoverEndBox> CoverEnds { get; } = new();

    /// <summary>Gets the label above the warranty tile and its boxes.</summary>
    public string WarrantyHeading { get; private set; } = string.Empty;

    /// <summary>Gets the label on the tile that says warranty is left on the unit.</summary>
    public string WarrantyLeftLabel { get; private set; } = string.Empty;

    /// <summary>Gets what booking the tile sets.</summary>
    public string WarrantyLeftHint { get; private set; } = string.Empty;

    /// <summary>Gets the caption before the box that takes the day a unit was installed.</summary>
    public string InstalledOnLabel { get; private set; } = string.Empty;

    /// <summary>Gets what filling the box sets.</summary>
    public string InstalledOnHint { get; private set; } = string.Empty;

    /// <summary>Gets the tile where the seller confirms PTA approval.</summary>
    public DeviceTickViewModel Pta { get; } = new();

    /// <summary>Gets the tile where the seller confirms a carrier lock.</summary>
    public DeviceTickViewModel Carrier { get; } = new();

    /// <summary>Gets the tile where the seller confirms the unit's locks are cleared.</summary>
    public DeviceTickViewModel Locks { get; } = new();

    /// <summary>Gets the "— Required" suffix every required control's label carries.</summary>
    public string RequiredText { get; private set; } = string.Empty;

    /// <summary>Gets the label of the model the unit is actually recorded against.</summary>
    public string VariantLabel { get; private set; } = string.Empty;

    /// <summary>Gets what picking a sibling does.</summary>
    public string VariantHint { get; private set; } = string.Empty;

    /// <summary>Gets the label on the condition control.</summary>
    public string ConditionLabel { get; private set; } = string.Empty;

    /// <summary>Gets the label on the price box.</summary>
    public string PriceLabel { get; private set; } = string.Empty;

    /// <summary>Gets the label on the minimum sell price box.</summary>
    public string MinPriceLabel { get; private set; } = string.Empty;

    /// <summary>Gets the label on the cost box, shown only where the account keeps cost.</summary>
    public string CostLabel { get; private set; } = string.Empty;

    /// <summary>Gets the hint beside the checkbox that opens the cost to correction.</summary>
    public string CostCorrectHint { get; private set; } = string.Empty;

    /// <summary>Gets the label above the reason box a changed cost asks for.</summary>
    public string CostReasonLabel { get; private set; } = string.Empty;

    /// <summary>Gets the watermark inside that box.</summary>
    public string CostReasonPlaceholder { get; private set; } = string.Empty;

    /// <summary>Gets the hint under the reason box.</summary>
    public string CostReasonHint { get; private set; } = string.Empty;

    /// <summary>Gets the hint under the cost box.</summary>
    public string CostHint { get; private set; } = string.Empty;

    /// <summary>Gets the caption beside the battery box.</summary>
    public string BatteryLabel { get; private set; } = string.Empty;

    /// <summary>Gets the mark the battery reading is taken in.</summary>
    public string PercentMark { get; private set; } = string.Empty;

    /// <summary>Gets the label on the cycle count box.</summary>
    public string CyclesLabel { get; private set; } = string.Empty;

    /// <summary>Gets the caption above the notes box.</summary>
    public string NoteLabel { get; private set; } = string.Empty;

    /// <summary>Gets the watermark inside the notes box.</summary>
    public string NotePlaceholder { get; private set; } = string.Empty;

    /// <summary>Initialises a new <see cref="DeviceFactsEditorViewModel"/>.</summary>
    /// <param name="localiser">The localiser the prompts and every message resolve through.</param>
    /// <param name="formatter">The formatter that reads a price back and names each choice.</param>
    /// <param name="today">The business day — the date a cover's expiry is judged against; pass a fixed clock in tests.</param>
    public DeviceFactsEditorViewModel(ILocaliser localiser, IValueFormatter formatter, Func<DateOnly>? today = null)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        Localiser = localiser;
        Formatter = formatter;
        // Reads the local clock each call, so cover dates follow the machine's day unless a fixed
        // clock is passed.
        this.today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        facts = new DeviceFactsFormatter(localiser, formatter);
        conditions = new ObservableCollection<DeviceConditionChoice>
        {
            new(DeviceCondition.NewSealed, string.Empty),
            new(DeviceCondition.Refurbished, string.Empty),
            new(DeviceCondition.Used, string.Empty),
            new(DeviceCondition.NewOpenBox, string.Empty),
        };

        Affix = MoneyAffix.From(formatter);
        PriceField = new InputField(InputRules.Money(formatter.Profile), localiser);
        MinPriceField = new InputField(InputRules.Money(formatter.Profile), localiser);
        CostField = new InputField(InputRules.Money(formatter.Profile), localiser);
        CostReasonField = new InputField(InputRules.For(InputKind.FreeText), localiser);
        // Cost edits raise CostChanged so the reason box shows and hides as the seller types.
        CostField.PropertyChanged += OnCostFieldChanged;
        // Battery is a whole percent from 0 to 100; cycles have no upper bound.
        BatteryField = new InputField(InputRules.WholeNumber(formatter.Profile, 0, 100), localiser);
        CyclesField = new InputField(InputRules.WholeNumber(formatter.Profile, 0, null), localiser);
        NoteField = new InputField(InputRules.For(InputKind.FreeText), localiser);
        // Names the conditions and labels at once, so the form reads right before any unit is
        // configured.
        Resolve();
    }

    /// <summary>Gets the localiser that prompts, hints, and refusals resolve through.</summary>
    public ILocaliser Localiser { get; }

    /// <summary>Gets the formatter the condition labels and a price read back come from.</summary>
    public IValueFormatter Formatter { get; }

    /// <summary>Gets the symbol a price is written against.</summary>
    public MoneyAffix Affix { get; }

    /// <summary>Gets a value indicating whether there is a sibling the unit could be recorded against instead, making room for the control there.</summary>
    public bool ShowsVariant => showsVariant;

    /// <summary>Gets or sets the sibling the seller has picked.</summary>
    public DeviceVariantChoice? SelectedVariant
    {
        get => selectedVariant;
        set
        {
            if (Equals(value, selectedVariant))
            {
                return;
            }

            selectedVariant = value;
            variantMessage = string.Empty;
            Notify(nameof(SelectedVariant));
            Notify(nameof(VariantMessage));
        }
    }

    /// <summary>Gets a value indicating whether the seller has picked a model other than the one the unit is recorded against.</summary>
    public bool VariantChanged =>
        setup is { } open && selectedVariant is { } choice && choice.ProductUid != open.Device.ProductUid;

    /// <summary>Gets the product the screen is currently editing against, which changes when the unit is moved to another variant.</summary>
    public Guid CurrentProductUid => setup?.Device.ProductUid ?? Guid.Empty;

    /// <summary>Gets the sentence above the select when the unit cannot change variant, empty otherwise.</summary>
    public string VariantMessage => variantMessage;

    /// <summary>Gets the conditions a unit may plainly be in, no "Sealed".</summary>
    public ObservableCollection<DeviceConditionChoice> Conditions => conditions;

    /// <summary>Gets or sets the seller's pick of condition.</summary>
    public DeviceConditionChoice? SelectedCondition
    {
        get => selectedCondition;
        set
        {
            // A null that arrives while the conditions are being renamed is the list control
            // blanking its selection, not the seller clearing it, so it is dropped.
            if (Equals(value, selectedCondition) || (renaming && value is null))
            {
                return;
            }

            selectedCondition = value;
            conditionMessage = string.Empty;
            Notify(nameof(SelectedCondition));
            Notify(nameof(ConditionMessage));
            // Runs after the message is cleared and notified, because a new condition can close
            // the warranty boxes and move the installation box.
            ConditionChanged();
        }
    }

    /// <summary>Gets a value indicating whether the unit asks about a cover and its condition means the warranty has already started.</summary>
    public bool ShowsWarranty => askedCovers.Count > 0 && TalroVia.Application.Inventory.DeviceWarranty.WarrantyAlreadyStarted(selectedCondition?.Value);

    /// <summary>Gets or sets the single tick the seller gives instead of reading out a date per cover.</summary>
    public bool WarrantyLeft
    {
        get => warrantyLeft;
        set
        {
            if (warrantyLeft == value)
            {
                return;
            }

            warrantyLeft = value;
            if (!value)
            {
                foreach (CoverEndBox box in CoverEnds)
                {
                    box.Put(null);
                    box.Hint = string.Empty;
                }

                warrantyNotice = string.Empty;
            }

            Notify(nameof(WarrantyLeft));
            Notify(nameof(ShowsEnds));
            Notify(nameof(WarrantyNotice));
            Notify(nameof(HasWarrantyNotice));
        }
    }

    /// <summary>Gets a value indicating whether the date boxes are open; the tile above them always shows once warranty does.</summary>
    public bool ShowsEnds => ShowsWarranty && warrantyLeft;

    /// <summary>Gets the sentence under the tile, empty until a date was prefilled.</summary>
    public string WarrantyNotice => warrantyNotice;

    /// <summary>Gets a value indicating whether there is something to say under the tile.</summary>
    public bool HasWarrantyNotice => warrantyNotice.Length > 0;

    /// <summary>Gets the line naming every other cover the catalogue starts from the sale, empty while no warranty is shown.</summary>
    public string WarrantyAlso => ShowsWarranty ? warrantyAlso : string.Empty;

    /// <summary>Gets a value indicating whether there is such a line.</summary>
    public bool HasWarrantyAlso => WarrantyAlso.Length > 0;

    /// <summary>Gets the box that takes the day a company-installed cover started, or <see langword="null"/> when the unit has none.</summary>
    public CoverEndBox? InstalledOn => installedOn;

    /// <summary>Gets a value indicating whether the box is shown.</summary>
    public bool ShowsInstalledOn => installedOn is not null && installedNames.Count > 0;

    /// <summary>Gets the sentence above the condition control, empty while nothing was refused.</summary>
    public string ConditionMessage => conditionMessage;

    /// <summary>Gets the price the unit sells at, empty while it carries none.</summary>
    public InputField PriceField { get; }

    /// <summary>Gets the lowest price the unit may sell at, empty while there is none.</summary>
    public InputField MinPriceField { get; }

    /// <summary>Gets the merchandise cost the unit currently records, blank on one without a cost.</summary>
    public string CostText => costText;

    /// <summary>Gets the typed merchandise cost, prefilled to what the unit records.</summary>
    public InputField CostField { get; }

    /// <summary>Gets the reason a changed cost asks for.</summary>
    public InputField CostReasonField { get; }

    /// <summary>Gets a value indicating whether the cost may be corrected, shown only on a unit that already holds a cost.</summary>
    public bool CanCorrectCost => canCorrectCost;

    /// <summary>Gets a value indicating whether the cost shows as a fixed fact rather than an open box.</summary>
    public bool ShowsFixedCost => showsCost && !canCorrectCost;

    /// <summary>Gets a value indicating whether the boxed cost differs from what the unit records.</summary>
    public bool CostChanged =>
        canCorrectCost && setup is { } open && CostDiffers(open.Device);

    /// <summary>Gets a value indicating whether the boxed cost was changed, so the reason box asks for one.</summary>
    public bool ShowsCostReason => CostChanged;

    /// <summary>Gets a value indicating whether the business tracks what it paid for a unit.</summary>
    public bool ShowsCost => showsCost;

    /// <summary>Gets a value indicating whether the unit's type keeps its battery, making room for the box below.</summary>
    public bool ShowsBattery => asksBattery;

    /// <summary>Gets the unit's battery, as a number read against the one profile.</summary>
    public InputField BatteryField { get; }

    /// <summary>Gets the unit's cycle count, whole and non-negative, under the one profile.</summary>
    public InputField CyclesField { get; }

    /// <summary>Gets the free-text note box every device type keeps.</summary>
    public InputField NoteField { get; }

    /// <summary>Gets the sentence above the editor when the unit could not be saved, empty while nothing was refused.</summary>
    public string GeneralRefusal => generalRefusal;

    /// <summary>Gets a value indicating whether there is a sentence above the editor.</summary>
    public bool HasGeneralRefusal => generalRefusal.Length > 0;

    /// <summary>Gets the hint above the battery box, naming the reading the unit last recorded.</summary>
    public string BatteryHint => batteryHint;

    /// <summary>Gets the cycle count the unit last recorded above its box, empty while it has none.</summary>
    public string CyclesHint => cyclesHint;

    /// <summary>Gets the note the unit last recorded above its box, empty while it has none.</summary>
    public string NoteHint => noteHint;

    /// <summary>Gets the caption above the price box when the price may wait, empty otherwise.</summary>
    public string PriceHint => priceHint;

    /// <summary>Gets the word Required on a price box that must be filled, empty on one a cashier may leave blank.</summary>
    public string PriceRequiredText => setup is { } open && open.PriceRequired ? RequiredText : string.Empty;

    /// <summary>Gets the word Required under the cost-change reason box; the field is marked required only when the cost has actually changed.</summary>
    public string CostReasonRequiredText => RequiredText;

    /// <summary>Gets a value indicating whether the boxes differ from what they held when the unit was last opened or saved.</summary>
    public bool HasChanges => setup is not null && Snapshot(true, true) != baseline;

    /// <summary>Fills the boxes from the unit it was opened to record.</summary>
    /// <param name="open">What the screen fetched for the unit.</param>
    public void Configure(DeviceFactsEditorSetup open)
    {
        ArgumentNullException.ThrowIfNull(open);

        setup = open;
        var device = open.Device;
        var type = DeviceTypes.For(device.DeviceType);
        showsCost = open.ShowsCost;
        costFixedByTradeIn = open.Device.CostFixedByTradeIn;
        // A cost is open to correction only when the account shows cost, the open allows it, a
        // cost is already recorded and no trade-in fixed it; if any of these fails, the cost shows
        // as a fixed fact.
        canCorrectCost = open.ShowsCost && open.CanCorrectCost && open.Device.Cost is not null && !costFixedByTradeIn;
        CostHint = Localiser.Text(costFixedByTradeIn
            ? DeviceScreenStringKeys.EditorCostTradeInHint
            : DeviceScreenStringKeys.EditorCostHint);
        Notify(nameof(CostHint));

        asksBattery = type.Asks(DeviceFactKey.BatteryHealth);

        Variants.Clear();
        foreach (var choice in open.Variants)
        {
            Variants.Add(choice);
        }

        // The select shows only when there is a sibling to move to; a single variant is the unit's
        // own model.
        showsVariant = open.Variants.Count > 1;
        // Assigned to the field, not the property, so loading does not clear the variant message
        // or raise notices one by one; Refresh and the baseline follow.
        selectedVariant = open.Variants.FirstOrDefault(choice => choice.ProductUid == device.ProductUid);

        // First throws if the device's condition has no row; the list holds New, Refurbished, Used
        // and Faulty, so any other recorded condition stops Configure here.
        selectedCondition = device.Condition is { } condition
            ? conditions.First(choice => choice.Value == condition)
            : null;
        PriceField.Clear();
        MinPriceField.Clear();
        BatteryField.Clear();
        CyclesField.Clear();
        NoteField.Clear();
        PriceField.IsRequired = open.PriceRequired;
        PriceField.Text = device.Price is { } price ? Formatter.Editable(price) : string.Empty;
        MinPriceField.Text = device.MinPrice is { } floor ? Formatter.Editable(floor) : string.Empty;
        costText = device.Cost is { } purchased ? Formatter.Editable(purchased) : string.Empty;
        CostField.Clear();
        CostReasonField.Clear();
        // The cost box is required only where it can be corrected, so a fixed cost never stops a
        // save.
        CostField.IsRequired = canCorrectCost;
        CostField.Text = costText;
        BatteryField.Text = device.Battery is { } battery ? battery.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        CyclesField.Text = device.Cycles is { } cycles ? cycles.ToString(System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        NoteField.Text = device.Note;
        Pta.Load(device.Facts.PtaApproved);
        Carrier.Load(device.Facts.CarrierLocked);
        Locks.Load(device.Facts.LocksCleared);
        // PTA needs both the type asking for it and the open allowing it, while carrier and locks
        // rest on the type alone.
        Pta.IsVisible = type.Asks(DeviceFactKey.PtaApproved) && open.ShowsPta;
        Carrier.IsVisible = type.Asks(DeviceFactKey.CarrierLocked);
        Locks.IsVisible = type.Asks(DeviceFactKey.LocksCleared);

        // Runs after selectedCondition is set, because the installation box depends on the
        // condition the editor holds.
        ConfigureWarranty(open);

        conditionMessage = variantMessage = generalRefusal = string.Empty;
        Refresh();
        // Taken last, after every box and tick is filled and refreshed, so a form that has just
        // opened reads as unchanged.
        baseline = Snapshot(true, true);
    }

    private void ConfigureWarranty(DeviceFactsEditorSetup open)
    {
        var device = open.Device;
        var day = today();
        // The ask lists the covers to question the seller about and those given at sale; both are
        // held so later condition changes can work out the extra-cover line again.
        var ask = device.WarrantyAsk;
        askedCovers = ask.Asked;
        alsoGiven = ask.AlsoGivenAtSale;
        warrantyNotice = string.Empty;
        warrantyLeft = false;
        CoverEnds.Clear();
        foreach (CoverEndBox box in DeviceWarrantyWords.Boxes(Localiser, Formatter, askedCovers, day))
        {
            // A recorded end fills its box and the hint says it can be edited; a cover with no
            // recorded end is left blank.
            if (device.Facts.CoverEnds.TryGetValue(box.CoverName, out var known))
            {
                box.Put(known);
                box.Hint = Localiser.Text(DeviceWarrantyStringKeys.HintEdit);
            }

            CoverEnds.Add(box);
        }

        // A recording editor over a unit bringing no dates of its own prefills the covers from
        // the last sale's day, and each box's hint says where the date came from.
        if (open.RecordEveryFact && device.Facts.CoverEnds.Count == 0 && open.LastSaleDay is { } lastSaleDay)
        {
            // Ends come from the business day passed in, while the hints and notice name the last
            // sale's day, so a test clock controls the prefill.
            var ends = device.PrefillCoverEndsOn(day);
            foreach (CoverEndBox box in CoverEnds.Where(box => ends.ContainsKey(box.CoverName)))
            {
                box.Put(ends[box.CoverName]);
                box.Hint = Localiser.Text(DeviceWarrantyStringKeys.HintSale,
                    Args(("date", Formatter.BusinessDate(lastSaleDay))));
            }

            // The notice names only the prefilled covers that have a box; it is written only when
            // at least one box took a date.
            if (CoverEnds.Any(box => box.HasValue))
            {
                warrantyNotice = Localiser.Text(DeviceWarrantyStringKeys.Prefilled,
                    Args(("date", Formatter.BusinessDate(lastSaleDay)),
                        ("covers", DeviceWarrantyWords.Join(ends.Where(pair => CoverEnds.Any(box => box.CoverName == pair.Key))
                            .Select(pair => Localiser.Text(DeviceWarrantyStringKeys.PrefilledCover,
                                Args(("name", DeviceWarrantyWords.NameOf(Localiser, pair.Key)),
                                    ("date", Formatter.BusinessDate(pair.Value)))))))));
            }
        }

        // The tile starts ticked exactly when some box holds a date, whether recorded or
        // prefilled.
        warrantyLeft = CoverEnds.Any(box => box.HasValue);
        ResolveWarrantyAlso();
        // The held pick comes first, so a condition the seller changed outranks the recorded one.
        ConfigureInstalledOn(device, selectedCondition?.Value ?? device.Condition);
    }

    private void ConfigureInstalledOn(DevicePassport device, DeviceCondition? condition)
    {
        // Only covers started by company installation get a box; names are trimmed so the lookups
        // below match catalogue names with stray spaces.
        installedNames = [.. DeviceWarranty.GivenAtSaleTo(device.ProductCovers, serialTracked: true, condition)
            .Where(cover => cover.StartRule == WarrantyStartRule.FromDate)
            .Select(cover => cover.Name.Trim())];
        if (installedNames.Count == 0)
        {
            installedOn = null;
            return;
        }

        var day = today();
        // One box serves all such covers, built from the first; its date caps at today, so a
        // future install day fails input rules.
        var cover = device.ProductCovers.First(cover => string.Equals(
            cover.Name.Trim(), installedNames[0], StringComparison.Ordinal));
        installedOn = new CoverEndBox(cover,
            InputRules.Date(Formatter.Profile, null, day),
            Localiser.Text(DeviceWarrantyStringKeys.InstalledOnLabel),
            Localiser.Text(DeviceWarrantyStringKeys.InstalledOnLabel),
            string.Empty,
            Localiser.Text(StockStringKeys.DateOpenCalendar))
        {
            Hint = Localiser.Text(DeviceWarrantyStringKeys.InstalledOnHint),
        };
        // The first recorded start among the covers wins; StartsToSave writes the one date back to
        // every listed name.
        foreach (var name in installedNames)
        {
            if (device.Facts.CoverStarts.TryGetValue(name, out var recorded))
            {
                installedOn.Put(recorded);
                break;
            }
        }
    }

    private void ResolveWarrantyAlso()
    {
        // With a unit open, the list is worked out again from the held condition; without one it
        // falls back to what the ask gave.
        var extra = setup is { } open
            ? DeviceWarranty.GivenAtSaleTo(open.Device.ProductCovers, serialTracked: true, selectedCondition?.Value ?? open.Device.Condition)
            : alsoGiven;
        warrantyAlso = extra.Count == 0
            ? string.Empty
            : Localiser.Text(DeviceWarrantyStringKeys.AlsoAtSale,
                Args(("covers", DeviceWarrantyWords.Join(extra.Select(cover => DeviceWarrantyWords.CoverText(Localiser, cover))))));
    }

    private void ConditionChanged()
    {
        if (setup is null)
        {
            return;
        }

        // A condition under which warranty has not yet started closes the tile, and going through
        // the setter also blanks every date box and the notice.
        if (askedCovers.Count > 0 && !TalroVia.Application.Inventory.DeviceWarranty.WarrantyAlreadyStarted(selectedCondition?.Value))
        {
            WarrantyLeft = false;
        }

        ConfigureInstalledOnKeepingDate();
        ResolveWarrantyAlso();
        Notify(nameof(ShowsWarranty));
        Notify(nameof(ShowsEnds));
        Notify(nameof(WarrantyAlso));
        Notify(nameof(HasWarrantyAlso));
    }

    private void ConfigureInstalledOnKeepingDate()
    {
        if (setup is null)
        {
            return;
        }

        // The typed text is kept across the rebuild, because ConfigureInstalledOn makes a fresh
        // box that holds only the recorded start.
        var entered = installedOn?.Text;
        ConfigureInstalledOn(setup.Device, selectedCondition?.Value ?? setup.Device.Condition);
        // Blank text is not carried over, so an empty box does not hide a recorded start the
        // rebuild has just put in.
        if (installedOn is not null && !string.IsNullOrWhiteSpace(entered))
        {
            installedOn.Text = entered;
        }

        Notify(nameof(InstalledOn));
        Notify(nameof(ShowsInstalledOn));
    }


    /// <summary>
    /// Ordinal keys, so placeholder names match exactly whatever the culture.
    /// </summary>
    private static Dictionary<string, string> Args(params (string Key, string Value)[] pairs) =>
        pairs.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);

    /// <summary>Clears the editor the screen no longer has a unit for, so a stale prefill cannot be saved away after the unit it belonged to has gone.</summary>
    public void Release()
    {
        setup = null;
        Variants.Clear();
        showsVariant = false;
        selectedVariant = null;
        selectedCondition = null;
        PriceField.Clear();
        MinPriceField.Clear();
        BatteryField.Clear();
        CyclesField.Clear();
        NoteField.Clear();
        Pta.Load(null);
        Carrier.Load(null);
        Locks.Load(null);
        costText = string.Empty;
        canCorrectCost = false;
        CostField.Clear();
        CostReasonField.Clear();
        baseline = string.Empty;
        askedCovers = Array.Empty<WarrantyCover>();
        alsoGiven = Array.Empty<WarrantyCover>();
        installedNames = Array.Empty<string>();
        installedOn = null;
        CoverEnds.Clear();
        warrantyLeft = false;
        warrantyNotice = string.Empty;
        conditionMessage = variantMessage = generalRefusal = string.Empty;
        Refresh();
    }

    /// <summary>Calls out that the screen has saved what the boxes hold, so the Save control goes back to locked until something changes again.</summary>
    public void Rebase() => baseline = Snapshot(false, false);

    /// <summary>Calls out that the unit now lives under the sibling the seller picked, re-anchoring the open so selecting that same variant again reads as no move at all, and taking a new baseline.</summary>
    public void AcceptVariantMove()
    {
        if (setup is not { } open || selectedVariant is not { } choice)
        {
            return;
        }

        setup = open with {Device = open.Device with {ProductUid = choice.ProductUid}};
        // The baseline is taken after the re-anchor, so the moved unit opens with no pending
        // changes.
        baseline = Snapshot(false, false);
        Notify(nameof(VariantChanged));
        Notify(nameof(CurrentProductUid));
    }

    /// <summary>Builds the cost correction the boxes describe.</summary>
    /// <param name="clientKey">The key that makes a retried correction count once.</param>
    /// <returns>The correction, or <see langword="null"/> when the cost did not change or cannot be read.</returns>
    public DeviceCostCorrection? BuildCostCorrection(Guid clientKey)
    {
        // Null when the cost did not change or cannot be read; an unreadable box has its refusal
        // already placed by TryMoney.
        if (setup is not { } open || !CostChanged || !TryMoney(CostField, out var typed) || typed is not { } cost)
        {
            return null;
        }

        // The reason is trimmed here; its length and presence are judged by the cost record, whose
        // answers ShowRefusal maps back to the reason box.
        return new DeviceCostCorrection(open.Device.SerialUid, cost, clientKey, CostReasonField.Text.Trim());
    }

    /// <summary>Puts the cost record's sentence behind the box it named.</summary>
    /// <param name="verdict">What the record answered.</param>
    public void ShowRefusal(DeviceCostVerdict verdict)
    {
        switch (verdict)
        {
            case DeviceCostVerdict.ReasonRequired:
                CostReasonField.Refuse(Localiser.Text(DeviceScreenStringKeys.EditorCostReasonRequired));
                break;
            case DeviceCostVerdict.ReasonTooLong:
                CostReasonField.Refuse(Localiser.Text(DeviceScreenStringKeys.RefusedCostReasonLong));
                break;
            case DeviceCostVerdict.UnknownSerial:
                SetGeneralRefusal(Localiser.Text(SerialPageStringKeys.RefusedUnknownSerial));
                break;
            // Every other verdict lands on the cost box; a verdict with no mapping falls back to
            // the cost-changed sentence.
            default:
                CostField.Refuse(Localiser.Text(verdict switch
                {
                    DeviceCostVerdict.UnitNotHeld => DeviceScreenStringKeys.RefusedCostNotHeld,
                    DeviceCostVerdict.UnitHasNoLocation => DeviceScreenStringKeys.RefusedCostNoLocation,
                    DeviceCostVerdict.UnitCostUnknown => DeviceScreenStringKeys.RefusedCostUnknown,
                    DeviceCostVerdict.NoChange => DeviceScreenStringKeys.RefusedCostNoChange,
                    DeviceCostVerdict.CostNegative => DeviceScreenStringKeys.RefusedCostNegative,
                    DeviceCostVerdict.WrongCurrency => DeviceScreenStringKeys.RefusedCostCurrency,
                    DeviceCostVerdict.NoNumberingSeries => DeviceScreenStringKeys.RefusedCostNumbering,
                    DeviceCostVerdict.CostFixedByTradeIn => DeviceScreenStringKeys.RefusedCostTradeIn,
                    _ => DeviceScreenStringKeys.RefusedCostChanged,
                }));
                break;
        }
    }

    /// <summary>Builds the edit the current unit and boxes describe; only the facts the type keeps are carried.</summary>
    /// <returns>The change, or <see langword="null"/> when a box already explained why the form cannot ask yet.</returns>
    public DeviceFactsChange? Build()
    {
        if (setup is not { } open)
        {
            return null;
        }

        // Earlier refusals are cleared first, so only what this attempt finds stays onscreen.
        ClearRefusals();
        var device = open.Device;
        var good = true;
        if (selectedCondition is null)
        {
            conditionMessage = Localiser.Text(DeviceScreenStringKeys.EditorConditionRequired);
            Notify(nameof(ConditionMessage));
            good = false;
        }

        // Every check runs even after one fails, so all bad boxes show at once; battery and cycles
        // are checked only where the type asks for the battery.
        if (!InputForm.Check(asksBattery
            ? [PriceField, MinPriceField, BatteryField, CyclesField, NoteField]
            : [PriceField, MinPriceField, NoteField]))
        {
            good = false;
        }

        if (canCorrectCost)
        {
            // The reason is required only while the cost differs, so leaving the prefilled cost
            // untouched needs no reason.
            CostReasonField.IsRequired = CostChanged;
            if (!InputForm.Check(CostChanged ? [CostField, CostReasonField] : [CostField]))
            {
                good = false;
            }
        }

        if (!CheckWarranty(device))
        {
            good = false;
        }

        if (!good)
        {
            return null;
        }

        Money? price = null;
        Money? minPrice = null;
        // A blank price is saved as no price; whether one is required was already judged by the
        // check above.
        if (PriceField.Text.Trim().Length > 0 && !TryMoney(PriceField, out price))
        {
            return null;
        }

        if (MinPriceField.Text.Trim().Length > 0 && !TryMoney(MinPriceField, out minPrice))
        {
            return null;
        }

        var facts = device.Facts with
        {
            CarrierLocked = Carrier.IsVisible ? Carrier.Value(open.RecordEveryFact) : device.Facts.CarrierLocked,
            PtaApproved = Pta.IsVisible ? Pta.Value(open.RecordEveryFact) : device.Facts.PtaApproved,
            LocksCleared = Locks.IsVisible ? Locks.Value(open.RecordEveryFact) : device.Facts.LocksCleared,
            CoverEnds = EndsToSave(device),
            CoverStarts = StartsToSave(device),
        };
        return new DeviceFactsChange(device.SerialUid, selectedCondition.Value, price, minPrice,
            asksBattery ? Whole(BatteryField) : device.Battery,
            asksBattery ? Whole(CyclesField) : device.Cycles,
            NoteField.Text.Trim(), facts);
    }

    /// <summary>Checks every cover box and the installation date against the catalogue's own rules, so a nonsense date fails before a round trip.</summary>
    private bool CheckWarranty(DevicePassport device)
    {
        var good = true;
        var day = today();
        Dictionary<string, DateOnly> typed = new(StringComparer.Ordinal);
        foreach (CoverEndBox box in CoverEnds)
        {
            box.Error = string.Empty;
            // With the date boxes closed nothing is read or refused; with them open, an unreadable
            // box is refused and the other boxes are still checked.
            if (!ShowsEnds || !box.TryRead(out var end))
            {
                if (ShowsEnds)
                {
                    box.Error = Localiser.Text(InputStringKeys.NotADate);
                    good = false;
                }

                continue;
            }

            if (end.HasValue)
            {
                typed[box.CoverName] = end.Value;
            }
        }

        // Only typed dates are checked; one problem is reported, on the cover the check names.
        if (typed.Count > 0 && TalroVia.Application.Inventory.DeviceWarranty.CheckCarried(device.ProductCovers, selectedCondition?.Value, typed, device.Facts.CoverEnds, day, out var covered) is var problem and not DeviceWarrantyProblem.None)
        {
            // Falls back to a match on trimmed name when CoverFor finds nothing; with neither, the
            // refusal is worded with no cover and no maximum.
            var cover = TalroVia.Application.Inventory.DeviceWarranty.CoverFor(device.ProductCovers, covered)
                ?? device.ProductCovers.FirstOrDefault(each => string.Equals(each.Name.Trim(), covered, StringComparison.Ordinal));
            if (CoverEnds.FirstOrDefault(box => string.Equals(box.CoverName, covered, StringComparison.Ordinal)) is { } box)
            {
                box.Error = DeviceWarrantyWords.Refusal(Localiser, Formatter, problem, cover,
                    covered, cover is null ? null : TalroVia.Application.Inventory.DeviceWarranty.MaxEnd(cover, day));
            }

            good = false;
        }

        if (installedOn is not null && ShowsInstalledOn)
        {
            installedOn.Error = string.Empty;
            if (!installedOn.TryRead(out var installedDay))
            {
                installedOn.Error = Localiser.Text(InputStringKeys.NotADate);
                good = false;
            }
            else if (installedDay is { } recordedDay && recordedDay > day)
            {
                installedOn.Error = Localiser.Text(DeviceWarrantyStringKeys.InstalledFuture);
                good = false;
            }
        }

        return good;
    }

    /// <summary>Works out the cover ends to save; a unit asked about no cover keeps whatever was recorded before.</summary>
    private IReadOnlyDictionary<string, DateOnly> EndsToSave(DevicePassport device)
    {
        if (askedCovers.Count == 0)
        {
            return device.Facts.CoverEnds;
        }

        // Starts from every recorded end, so covers with no box keep theirs; each boxed cover is
        // dropped, then re-added only if shown and filled.
        var ends = new Dictionary<string, DateOnly>(device.Facts.CoverEnds, StringComparer.Ordinal);
        foreach (CoverEndBox box in CoverEnds)
        {
            ends.Remove(box.CoverName);
            // With the tile unticked, every asked cover's end is removed, clearing them on save.
            if (ShowsEnds && box.TryRead(out var end) && end is not null)
            {
                ends[box.CoverName] = end.Value;
            }
        }

        // An empty result gives back the shared empty map rather than a fresh one.
        return ends.Count == 0 ? DeviceFacts.Empty.CoverEnds : ends;
    }

    /// <summary>Works out what the unit's company-installation start date becomes: entered, cleared, or — with the box not shown — left where the unit found it, the same rule the warranty ends keep.</summary>
    private IReadOnlyDictionary<string, DateOnly> StartsToSave(DevicePassport device)
    {
        // With the box hidden, recorded starts pass through untouched.
        if (!ShowsInstalledOn || installedOn is not CoverEndBox box)
        {
            return device.Facts.CoverStarts;
        }

        var starts = new Dictionary<string, DateOnly>(device.Facts.CoverStarts, StringComparer.Ordinal);
        foreach (var name in installedNames)
        {
            starts.Remove(name);
            // A blank or unreadable box removes the start for every installed cover; a date sets
            // it on all of them.
            if (box.TryRead(out var day) && day is not null)
            {
                starts[name] = day.Value;
            }
        }

        return starts.Count == 0 ? DeviceFacts.Empty.CoverStarts : starts;
    }

    /// <summary>Puts the record's sentence behind the box it named.</summary>
    /// <param name="outcome">What the record turned down.</param>
    public void ShowRefusal(DeviceFactsOutcome outcome)
    {
        switch (outcome.Verdict)
        {
            case DeviceFactsVerdict.WarrantyNotUsed:
            case DeviceFactsVerdict.WarrantyNotANewDeviceCover:
            case DeviceFactsVerdict.WarrantyBeyondLength:
            case DeviceFactsVerdict.WarrantyAlreadyEnded:
                var problem = outcome.Verdict switch
                {
                    DeviceFactsVerdict.WarrantyNotUsed => DeviceWarrantyProblem.NotUsed,
                    DeviceFactsVerdict.WarrantyNotANewDeviceCover => DeviceWarrantyProblem.NotANewDeviceCover,
                    DeviceFactsVerdict.WarrantyBeyondLength => DeviceWarrantyProblem.BeyondLength,
                    _ => DeviceWarrantyProblem.AlreadyEnded,
                };
                var sentence = DeviceWarrantyWords.Refusal(Localiser, Formatter, problem, outcome.Cover, outcome.CoverName, outcome.LatestEnd);
                // A verdict naming a cover with no box here goes above the whole editor, so it is
                // never lost.
                if (CoverEnds.FirstOrDefault(box => string.Equals(box.CoverName, outcome.CoverName, StringComparison.Ordinal)) is { } box)
                {
                    box.Error = sentence;
                }
                else
                {
                    SetGeneralRefusal(sentence);
                }

                break;
            case DeviceFactsVerdict.PriceNegative:
                PriceField.Refuse(Localiser.Text(SerialPageStringKeys.RefusedPriceNegative));
                break;
            case DeviceFactsVerdict.MinPriceNegative:
                MinPriceField.Refuse(Localiser.Text(DeviceScreenStringKeys.RefusedMinPriceNegative));
                break;
            case DeviceFactsVerdict.MinPriceAbovePrice:
                MinPriceField.Refuse(Localiser.Text(SerialPageStringKeys.LineMinPriceAbovePrice));
                break;
            case DeviceFactsVerdict.BatteryOutOfRange:
                BatteryField.Refuse(Localiser.Text(SerialPageStringKeys.RefusedBattery));
                break;
            case DeviceFactsVerdict.CyclesNegative:
                CyclesField.Refuse(Localiser.Text(SerialPageStringKeys.RefusedCycles));
                break;
            case DeviceFactsVerdict.NoteTooLong:
                NoteField.Refuse(Localiser.Text(SerialPageStringKeys.RefusedNoteTooLong));
                break;
            case DeviceFactsVerdict.ConditionInvalid:
                conditionMessage = Localiser.Text(DeviceScreenStringKeys.RefusedConditionInvalid);
                Notify(nameof(ConditionMessage));
                break;
            default:
                SetGeneralRefusal(Localiser.Text(outcome.Verdict switch
                {
                    DeviceFactsVerdict.UnknownSerial => SerialPageStringKeys.RefusedUnknownSerial,
                    DeviceFactsVerdict.UnitNotHeld => DeviceScreenStringKeys.RefusedNotHeld,
                    _ => DeviceScreenStringKeys.RefusedFactNotForType,
                }));
                break;
        }
    }

    /// <summary>Puts the record's sentence behind the box it named, for a price check.</summary>
    /// <param name="outcome">What the record turned down.</param>
    public void ShowRefusal(DeviceCheckOutcome outcome)
    {
        switch (outcome.Verdict)
        {
            case DeviceCheckVerdict.PriceRequired:
                PriceField.Refuse(Localiser.Text(DeviceScreenStringKeys.EditorPriceRequired));
                break;
            case DeviceCheckVerdict.FactsRefused:
                // A fact refusal wrapped in a check outcome is routed through the fact overload,
                // so it lands on the same boxes.
                ShowRefusal(outcome.Facts);
                break;
            case DeviceCheckVerdict.UnknownSerial:
                SetGeneralRefusal(Localiser.Text(SerialPageStringKeys.RefusedUnknownSerial));
                break;
            default:
                SetGeneralRefusal(Localiser.Text(DeviceScreenStringKeys.RefusedNotToCheck));
                break;
        }
    }

    /// <summary>Puts the record's sentence above the select, for a move the variant record turned down.</summary>
    /// <param name="verdict">What the record answered.</param>
    public void ShowRefusal(DeviceVariantVerdict verdict)
    {
        var key = verdict switch
        {
            DeviceVariantVerdict.UnknownSerial => SerialPageStringKeys.RefusedUnknownSerial,
            DeviceVariantVerdict.UnitNotHeld => DeviceScreenStringKeys.RefusedVariantUnitNotHeld,
            DeviceVariantVerdict.UnitHasNoLocation => DeviceScreenStringKeys.RefusedVariantNoLocation,
            DeviceVariantVerdict.UnitCostUnknown => DeviceScreenStringKeys.RefusedVariantNoCost,
            DeviceVariantVerdict.NotASibling => DeviceScreenStringKeys.RefusedVariantNotSibling,
            DeviceVariantVerdict.TargetNotADevice => DeviceScreenStringKeys.RefusedVariantNotDevice,
            DeviceVariantVerdict.TargetArchived => DeviceScreenStringKeys.RefusedVariantArchived,
            DeviceVariantVerdict.NoNumberingSeries => DeviceScreenStringKeys.RefusedVariantNumbering,
            DeviceVariantVerdict.NoteTooLong => DeviceScreenStringKeys.RefusedVariantNote,
            _ => DeviceScreenStringKeys.RefusedVariantNotSibling,
        };

        variantMessage = Localiser.Text(key);
        Notify(nameof(VariantMessage));
    }

    /// <summary>Puts a refusal above the whole editor, where it reads as a turn-down of the record rather than of any one box.</summary>
    /// <param name="sentence">What to say.</param>
    public void SetGeneralRefusal(string sentence)
    {
        generalRefusal = sentence;
        Notify(nameof(GeneralRefusal));
        Notify(nameof(HasGeneralRefusal));
    }

    /// <summary>Clears every refusal onscreen.</summary>
    public void ClearRefusals()
    {
        PriceField.ClearMessage();
        MinPriceField.ClearMessage();
        BatteryField.ClearMessage();
        CyclesField.ClearMessage();
        NoteField.ClearMessage();
        CostField.ClearMessage();
        CostReasonField.ClearMessage();
        foreach (CoverEndBox box in CoverEnds)
        {
            box.Error = string.Empty;
        }

        if (installedOn is not null)
        {
            installedOn.Error = string.Empty;
        }

        conditionMessage = variantMessage = generalRefusal = string.Empty;
        Notify(nameof(ConditionMessage));
        Notify(nameof(VariantMessage));
        Notify(nameof(GeneralRefusal));
        Notify(nameof(HasGeneralRefusal));
    }

    /// <summary>Names the conditions this account's words call them.</summary>
    protected override void Resolve()
    {
        // Re-list rather than rename in place, so the control below redraws its rows; the
        // flag keeps the blanking ItemsControl does to SelectedItem while it is replaced from
        // being taken for the seller clearing the pick.
        renaming = true;
        try
        {
            for (var index = 0; index < conditions.Count; index++)
            {
                // Records are replaced with `with`, so each row gets a new name while its Value
                // stays the same; the pick is matched by Value, not by reference.
                var choice = conditions[index] with { Name = facts.ConditionName(conditions[index].Value) };
                if (selectedCondition is not null && selectedCondition.Value == choice.Value)
                {
                    // The selection is moved onto the new row without going through the setter, so
                    // ConditionChanged does not run while the names change.
                    selectedCondition = choice;
                }

                conditions[index] = choice;
            }
        }
        finally
        {
            // Lowered in finally, so a throwing formatter cannot leave the setter ignoring every
            // later null.
            renaming = false;
        }

        Notify(nameof(SelectedCondition));

        RequiredText = Localiser.Text(CommonStringKeys.Required);
        VariantLabel = Localiser.Text(DeviceScreenStringKeys.EditorVariant);
        VariantHint = Localiser.Text(DeviceScreenStringKeys.EditorVariantHint);
        ConditionLabel = facts.ConditionLabel;
        PriceLabel = Localiser.Text(SerialPageStringKeys.FieldPrice);
        MinPriceLabel = Localiser.Text(DeviceScreenStringKeys.EditorMinPrice);
        CostLabel = Localiser.Text(SerialPageStringKeys.FactCost);
        CostHint = Localiser.Text(costFixedByTradeIn
            ? DeviceScreenStringKeys.EditorCostTradeInHint
            : DeviceScreenStringKeys.EditorCostHint);
        CostCorrectHint = Localiser.Text(DeviceScreenStringKeys.EditorCostCorrectHint);
        CostReasonLabel = Localiser.Text(DeviceScreenStringKeys.EditorCostReason);
        CostReasonPlaceholder = Localiser.Text(DeviceScreenStringKeys.EditorCostReasonPlaceholder);
        CostReasonHint = Localiser.Text(DeviceScreenStringKeys.EditorCostReasonHint);
        BatteryLabel = facts.Label(DeviceFactKey.BatteryHealth);
        CyclesLabel = facts.Label(DeviceFactKey.BatteryCycles);
        PercentMark = Localiser.Text(DeviceScreenStringKeys.PercentMark);
        NoteLabel = facts.FaultsLabel;
        NotePlaceholder = Localiser.Text(DeviceScreenStringKeys.EditorFaultsPlaceholder);
        Pta.Label = facts.Label(DeviceFactKey.PtaApproved);
        Carrier.Label = facts.Label(DeviceFactKey.CarrierLocked);
        Locks.Label = facts.Label(DeviceFactKey.LocksCleared);
        WarrantyHeading = Localiser.Text(DeviceWarrantyStringKeys.Heading);
        WarrantyLeftLabel = Localiser.Text(DeviceWarrantyStringKeys.Left);
        WarrantyLeftHint = Localiser.Text(DeviceWarrantyStringKeys.LeftHint);
        InstalledOnLabel = Localiser.Text(DeviceWarrantyStringKeys.InstalledOnLabel);
        InstalledOnHint = Localiser.Text(DeviceWarrantyStringKeys.InstalledOnHint);
        ResolveWarrantyAlso();
        ResolveHints();
    }

    /// <summary>Writes the hints that show what the unit last recorded.</summary>
    private void ResolveHints()
    {
        string Last(string value) => Localiser.Text(DeviceScreenStringKeys.EditorLastTime,
            new Dictionary<string, string>(StringComparer.Ordinal) { ["value"] = value });

        string LastAnswer(bool answer) => Localiser.Text(answer
            ? DeviceScreenStringKeys.EditorLastYes
            : DeviceScreenStringKeys.EditorLastNo);

        var timeOfLast = setup?.LastTime;
        batteryHint = timeOfLast?.BatteryHealthPercent is { } battery
            ? Last(Localiser.Text(DeviceScreenStringKeys.ShortBattery,
                new Dictionary<string, string>(StringComparer.Ordinal)
                {
                    ["percent"] = Formatter.Count(battery),
                }))
            : Localiser.Text(DeviceScreenStringKeys.EditorBatteryHint);

        cyclesHint = timeOfLast?.BatteryCycleCount is { } cycles ? Last(Formatter.Count(cycles)) : string.Empty;
        noteHint = timeOfLast?.Note is { Length: > 0 } note ? Last(note) : string.Empty;

        // The price may wait only on an open unit that does not require one; with no unit the hint
        // stays empty.
        priceHint = setup is { PriceRequired: false }
            ? Localiser.Text(DeviceScreenStringKeys.EditorPriceCanWait)
            : string.Empty;

        Pta.Hint = timeOfLast?.PtaApproved is { } pta
            ? LastAnswer(pta)
            : Localiser.Text(DeviceScreenStringKeys.EditorPtaHint);
        Carrier.Hint = timeOfLast?.CarrierLocked is { } carrier
            ? LastAnswer(carrier)
            : Localiser.Text(DeviceScreenStringKeys.EditorCarrierHint);
        // Laptops get their own lock hint; the locks tile shows no last answer.
        Locks.Hint = Localiser.Text(setup?.Device.DeviceType == DeviceType.Laptop
            ? DeviceScreenStringKeys.EditorLocksLaptopHint
            : DeviceScreenStringKeys.EditorLocksHint);
    }

    /// <summary>
    /// Reads the recorded cost as invariant scaled units, the same form MoneySnapshot gives, so the
    /// two compare as text.
    /// </summary>
    private static string CostOf(DevicePassport device) =>
        device?.Cost?.ScaledUnits.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;

    private void OnCostFieldChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only text edits can change whether the cost differs, so other property changes are
        // ignored.
        if (e.PropertyName != nameof(InputField.Text))
        {
            return;
        }

        Notify(nameof(CostChanged));
        Notify(nameof(ShowsCostReason));
    }

    /// <summary>Reads a money box, a false answer coming with its refusal already placed.</summary>
    private bool TryMoney(InputField field, out Money? amount)
    {
        amount = null;
        // Read against the profile's own currency; TryGetMoney places the refusal itself when it
        // fails.
        if (!field.TryGetMoney(Formatter.Profile.Currency, out var money))
        {
            return false;
        }

        amount = money;
        return true;
    }

    /// <summary>Reads a whole-number box the form has already checked, blank as no figure at all.</summary>
    private static int? Whole(InputField field) =>
        field.Text.Trim().Length == 0 || !field.TryGetNumber(out var number) ? null : (int)number;

    /// <summary>Whether the boxed cost differs from the cost <paramref name="device"/> records, compared as scaled units.</summary>
    private bool CostDiffers(DevicePassport device) => MoneySnapshot(CostField) != CostOf(device);

    /// <summary>
    /// Everything the boxes and ticks hold, as one text to compare with the baseline. A pending variant move and a
    /// pending cost correction (with its reason) are part of it only when asked for, so a baseline taken after
    /// they were carried out does not count them again.
    /// </summary>
    private string Snapshot(bool withVariantMove, bool withCostCorrection)
    {
        var parts = new List<string>
        {
            selectedCondition?.Value.ToString() ?? string.Empty,
            MoneySnapshot(PriceField),
            MoneySnapshot(MinPriceField),
            NumberSnapshot(BatteryField),
            NumberSnapshot(CyclesField),
            NoteField.Text.Trim(),
            Pta.IsTicked.ToString(),
            Carrier.IsTicked.ToString(),
            Locks.IsTicked.ToString(),
        };
        parts.AddRange(CoverEnds.Select(box => box.CoverName + "=" + box.Text.Trim()));
        if (withVariantMove && VariantChanged) parts.Add(selectedVariant?.ProductUid.ToString() ?? string.Empty);
        if (withCostCorrection && CostChanged)
        {
            parts.Add(MoneySnapshot(CostField));
            parts.Add(CostReasonField.Text.Trim());
        }
        return string.Join("\u001f", parts);
    }

    /// <summary>Reads a money box for the snapshot, free of refusals, so an unsaveable form always compares as changed and stays savable.</summary>
    private string MoneySnapshot(InputField field) =>
        field.Text.Trim().Length == 0 ? string.Empty : field.TryGetMoney(Formatter.Profile.Currency, out var money) ? money.ScaledUnits.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?" + field.Text;

    /// <summary>
    /// The same "?" rule as for money, so a bad number also keeps the form reading as changed.
    /// </summary>
    internal static string NumberSnapshot(InputField field) =>
        field.Text.Trim().Length == 0 ? string.Empty : field.TryGetNumber(out var number) ? number.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?" + field.Text;
}
