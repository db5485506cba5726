using System.Collections.ObjectModel;
using System.ComponentModel;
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
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// Several devices of one family entered at once, each behind its own serial field. Changing the variant can change
/// the device type the group is asking about, so it goes through <see cref="RowChanged"/>.
/// </summary>
[EditionFeature(Feature.SerialisedItems)]
public sealed partial class DeviceGroupViewModel : INotifyPropertyChanged
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly Dictionary<Guid, Money?> variantPrices;
    private readonly Dictionary<Guid, Money?> variantMinPrices;
    private readonly Dictionary<Guid, Money?> variantCosts;
    private readonly Money? productMinPrice;
    private readonly Money? productCost;
    private readonly string defaultPriceFromProduct;
    private readonly Func<DateOnly> today;
    private DeviceTypeSpec spec;
    private IReadOnlyList<WarrantyCover> asked;
    private IReadOnlyList<WarrantyCover> startable;
    private IReadOnlyList<EmphasisPart> warrantyParts;
    private PickerOption? selectedVariant;
    private DeviceConditionChoice selectedCondition;
    private string defaultPrice;
    private string defaultMinPrice;
    private string defaultCost;
    private bool asksPta;
    private bool costRequired;
    private string? variantMessage;
    private bool isPasteMode;
    private bool canRemove;
    private bool isFollowing;
    private int quiet;
    private string? onOrderHint;
    private bool fromCustomer;

    public const double StatusWidth = 156;

    /// <summary>
    /// A group for one product family: its variants to choose between (<paramref name="preselected"/> chosen
    /// first), whether cost is shown and PTA approval asked, and the day new warranty dates count from. The group
    /// price, minimum and cost start from the chosen variant's own figures, else the family's.
    /// </summary>
    public DeviceGroupViewModel(ILocaliser localiser, IValueFormatter formatter, SerialProductFamily family,
        IReadOnlyList<PickerOption> variantOptions, bool showsCost, bool asksPta, PickerOption? preselected,
        Func<DateOnly> today)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(family);
        ArgumentNullException.ThrowIfNull(today);
        this.localiser = localiser;
        this.formatter = formatter;
        this.today = today;
        Family = family;
        VariantOptions = variantOptions ?? [];
        ShowsCost = showsCost;
        this.asksPta = asksPta;
        variantPrices = family.Variants.ToDictionary(variant => variant.ProductUid, variant => variant.SellingPrice);
        variantMinPrices = family.Variants.ToDictionary(variant => variant.ProductUid, variant => variant.MinPrice);
        variantCosts = family.Variants.ToDictionary(variant => variant.ProductUid, variant => variant.Cost);
        productMinPrice = family.MinPrice;
        productCost = family.Cost;
        defaultPriceFromProduct = family.SellingPrice is { } price ? formatter.Editable(price) : string.Empty;
        defaultPrice = defaultMinPrice = defaultCost = string.Empty;
        asked = startable = [];
        warrantyParts = [];
        Affix = MoneyAffix.From(formatter);
        // Every condition a device can be in, in the order the picker offers them; new and sealed first.
        Conditions = [.. new[] { DeviceCondition.NewSealed, DeviceCondition.NewOpenBox, DeviceCondition.Used, DeviceCondition.Refurbished }
            .Select(condition => new DeviceConditionChoice(condition, localiser.Text(condition switch
            {
                DeviceCondition.NewSealed => DeviceStringKeys.ConditionNewSealed,
                DeviceCondition.NewOpenBox => DeviceStringKeys.ConditionNewOpenBox,
                DeviceCondition.Used => DeviceStringKeys.ConditionUsed,
                _ => DeviceStringKeys.ConditionRefurbished,
            })))];
        selectedCondition = Conditions[0];
        Rows = new ObservableCollection<DeviceRowViewModel>();
        selectedVariant = preselected
            ?? (family.PickedVariantUid is { } picked ? VariantOptions.FirstOrDefault(option => option.Key is Guid uid && uid == picked) : null);
        spec = DeviceTypes.For(TypeOf(selectedVariant));
        ScanField = new InputField(SerialRule(), localiser);
        PriceField = new InputField(InputRules.Money(formatter.Profile), localiser);
        MinPriceField = new InputField(InputRules.Money(formatter.Profile), localiser);
        CostField = new InputField(InputRules.Money(formatter.Profile), localiser);
        // The group price is judged against the ceiling, its floor against the group price.
        PriceField.Judgement = () => PriceJudgement(PriceField);
        MinPriceField.Judgement = () => MinPriceJudgement(MinPriceField, PriceField);
        ApplyVariantPrice();
        ApplyNewDeviceDefaults();
        PriceField.PropertyChanged += OnGroupPriceChanged;
        RebuildWarranty();
        Words = new DeviceGroupWords(localiser, formatter, this);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    internal event EventHandler<DeviceRowChangedEventArgs>? RowChanged;

    public SerialProductFamily Family { get; }

    public IReadOnlyList<DeviceConditionChoice> Conditions { get; }

    public IReadOnlyList<PickerOption> VariantOptions { get; }

    public bool ShowsVariant
        => Family.HasVariants;

    public PickerOption? SelectedVariant
    {
        get => selectedVariant;
        set
        {
            if (Equals(value, selectedVariant)) return;

            selectedVariant = value;
            // Cleared before the type and prices are reapplied, so a message about the previous
            // variant never sits beside the new one.
            variantMessage = string.Empty;
            // The type goes first: the price, default and warranty steps below read the spec and
            // covers of the new variant.
            ApplyType();
            ApplyVariantPrice();
            ApplyNewDeviceDefaults();
            RebuildWarranty();
            // Reassessed last, once price, minimum and ceiling all belong to the new variant, so
            // no warning is judged against a half-applied state.
            ReassessPrices();
            Notify(nameof(SelectedVariant));
            Notify(nameof(VariantMessage));
            // A null row with a Value change tells the listener the whole group moved, not one
            // line.
            RowChanged?.Invoke(this, new DeviceRowChangedEventArgs(null, DeviceRowChange.Value));
        }
    }

    public string? VariantMessage
        => variantMessage;

    /// <summary>The type the selected variant is, which is the type that decides the questions.</summary>
    internal DeviceType DeviceType
        => spec.Type;

    private DeviceType TypeOf(PickerOption? variant)
        => variant?.Key is Guid uid
            ? Family.Variants.FirstOrDefault(choice => choice.ProductUid == uid)?.DeviceType ?? Family.DeviceType
            : Family.DeviceType;

    /// <summary>One family is not one device type, and the codes the lines ask for are the proof.</summary>
    private void ApplyType()
    {
        var next = DeviceTypes.For(TypeOf(selectedVariant));
        // Same spec object means the same questions, so the rules, words and columns are left as
        // they are.
        if (ReferenceEquals(next, spec)) return;

        spec = next;
        // The scan box and every existing row get the new rules, because a row built earlier still
        // holds the old type's rules.
        ScanField.Rule = SerialRule();
        foreach (var row in Rows)
        {
            row.SerialField.Rule = SerialRule();
            row.SecondField.Rule = DeviceCodeBoxRule(SecondKind, SecondIsSeveral);
        }
        // Rebuilt rather than refreshed, because the words are built from this group's state as it
        // is at construction.
        Words = new DeviceGroupWords(localiser, formatter, this);
        RefreshColumns();
        Notify(nameof(Words));
        Notify(nameof(SecondKind));
        Notify(nameof(ShowsSecond));
        Notify(nameof(SerialsAreSeveral));
        Notify(nameof(SecondIsSeveral));
    }

    public string? OnOrderHint
        => onOrderHint;

    internal void SetOnOrderHint(string? hint)
    {
        // Ordinal comparison, so a hint that differs only by culture rules still raises a change.
        if (!string.Equals(onOrderHint, hint, StringComparison.Ordinal))
        {
            onOrderHint = hint;
            Notify(nameof(OnOrderHint));
        }
    }

    /// <summary>Which product these lines get: the parent when there are no variants.</summary>
    public Guid ProductUid
    {
        get
        {
            // Without variants every line goes to the parent product; with variants and none
            // picked the answer is Guid.Empty.
            if (!Family.HasVariants) return Family.MainUid;

            return selectedVariant?.Key is Guid uid ? uid : Guid.Empty;
        }
    }

    public DeviceConditionChoice SelectedCondition
    {
        get => selectedCondition;
        set
        {
            // A null condition is ignored, so the group always keeps some condition.
            if (value is null || Equals(value, selectedCondition)) return;

            selectedCondition = value;
            // Defaults are followed before the rows are cleared, so the minimum and cost boxes
            // already match the new condition when the columns refresh.
            ApplyNewDeviceDefaults();
            foreach (var row in Rows)
            {
                // Each row drops the warranty dates the new condition no longer asks for: start
                // dates where warranty has already started, end dates where it has not.
                if (DeviceWarranty.WarrantyAlreadyStarted(value.Value)) row.ClearStarts();
                else row.ClearEnds();
            }
            Notify(nameof(SelectedCondition));
            // Refreshed after the condition is stored, because the Shows properties read it.
            RefreshColumns();
            RowChanged?.Invoke(this, new DeviceRowChangedEventArgs(null, DeviceRowChange.Value));
        }
    }

    /// <summary>
    /// Only sealed counts as new. Open box, used and refurbished all price per line.
    /// </summary>
    public bool IsNew
        => selectedCondition.Value == DeviceCondition.NewSealed;

    public MoneyAffix Affix { get; }

    public InputField PriceField { get; }

    public InputField MinPriceField { get; }

    public InputField CostField { get; }

    public bool ShowsCost { get; }

    /// <summary>Whether each unit is priced on its own line rather than once for the group.</summary>
    public bool PricesPerLine
        => !IsNew;

    public bool ShowsGroupMinPrice
        => ShowsPrices && !PricesPerLine;

    public bool ShowsGroupCost
        => ShowsCost && !PricesPerLine;

    public bool ShowsLineMinPrice
        => ShowsPrices && PricesPerLine;

    public bool ShowsLineCost
        => ShowsCost && PricesPerLine;

    public InputField ScanField { get; }

    public ObservableCollection<DeviceRowViewModel> Rows { get; }

    public int ScanNumber
        => Rows.Count + 1;

    public int ReadyCount
        => Rows.Count(row => row.State is DeviceRowState.Ready or DeviceRowState.ReceivedAgain);

    public int ListedCount
        => Rows.Count(row => row.IsListed);

    /// <summary>
    /// Text typed but not yet promoted to a row still counts as work, so leaving the screen does
    /// not silently drop it.
    /// </summary>
    public bool HasWork
        => Rows.Count > 0 || ScanField.Text.Trim().Length > 0;

    public bool IsPasteMode
    {
        get => isPasteMode;
        internal set
        {
            if (isPasteMode != value)
            {
                isPasteMode = value;
                Notify(nameof(IsPasteMode));
                Notify(nameof(IsScanMode));
            }
        }
    }

    public bool IsScanMode
        => !isPasteMode;

    public bool IsFollowing
    {
        get => isFollowing;
        internal set
        {
            if (isFollowing != value)
            {
                isFollowing = value;
                Notify(nameof(IsFollowing));
            }
        }
    }

    public bool CanRemove
    {
        get => canRemove;
        internal set
        {
            if (canRemove != value)
            {
                canRemove = value;
                Notify(nameof(CanRemove));
            }
        }
    }

    /// <summary>Which of the type's two device codes the second box asks for: the second IMEI where that is the one asked.</summary>
    public DeviceCodeKind SecondKind
        => spec.Codes.FirstOrDefault(ask => ask.Kind is DeviceCodeKind.Imei or DeviceCodeKind.Imei).Kind switch
        {
            DeviceCodeKind.Imei => DeviceCodeKind.Imei,
            _ => DeviceCodeKind.Imei,
        };

    public bool ShowsSecond
        => spec.Codes.Any(ask => ask.Kind is DeviceCodeKind.Imei or DeviceCodeKind.Imei);

    public bool ShowsConditionFacts
        => selectedCondition.Value != DeviceCondition.NewSealed
            && spec.Asks(DeviceFactKey.BatteryHealth);

    public bool ShowsPta
        => spec.Asks(DeviceFactKey.PtaApproved) && asksPta;

    public bool ShowsCarrier
        => spec.Asks(DeviceFactKey.CarrierLocked);

    internal bool FromCustomer
    {
        get => fromCustomer;
        set
        {
            if (fromCustomer == value) return;

            fromCustomer = value;
            // Requirements go first because ShowsGroupCost and the line flags depend on
            // ShowsPrices, which this value sets.
            ApplyLineRequirements();
            // Pricing is a closed chapter on that screen. A verdict filed here would outlive the box that filed it
            // and never be reassessed, because nothing that would reassess it is showing.
            MinPriceField.ClearMessage();
            RefreshColumns();
            Notify(nameof(FromCustomer));
            Notify(nameof(ShowsLocks));
            Notify(nameof(ShowsPrices));
        }
    }

    /// <summary>
    /// Asked from a customer, where a device may already be tied to an account (FMI), and only of a device that is not
    /// new - a sealed unit has had no chance to take either lock.
    /// </summary>
    public bool ShowsLocks
        => fromCustomer && spec.Asks(DeviceFactKey.LocksCleared) && selectedCondition.Value != DeviceCondition.NewSealed;

    /// <summary>Off where nothing is priced at all: a customer may hand over a device the shop resells on their behalf.</summary>
    public bool ShowsPrices
        => !fromCustomer;

    public bool ShowsWarranty
        => asked.Count > 0 && DeviceWarranty.WarrantyAlreadyStarted(selectedCondition.Value);

    public IReadOnlyList<string> CoverHeaders
        => asked.Select(cover => CoverHeader(cover)).ToList();

    public bool ShowsStarted
        => startable.Count > 0 && !DeviceWarranty.WarrantyAlreadyStarted(selectedCondition.Value);

    public IReadOnlyList<string> StartHeaders
        => startable.Select(cover => localiser.Text(DeviceWarrantyStringKeys.StartColumn, new Dictionary<string, string>(StringComparer.Ordinal)
                                        {
                ["cover"] = DeviceWarrantyWords.NameOf(localiser, cover.Name),
                })).ToList();

    public bool ShowsWarrantyColumn
        => ShowsWarranty || ShowsStarted;

    public bool CoversInLine
        => ShowsWarranty && asked.Count == 1;

    public bool CoversInSecondRow
        => ShowsWarranty && asked.Count > 1;

    /// <summary>
    /// With no second code box, the serial field spans both columns.
    /// </summary>
    public int SerialSpan
        => ShowsSecond ? 1 : 2;

    public string WarrantyLine
        => DeviceWarrantyWords.GroupLine(localiser, CoversNow, selectedCondition.Value,
            ShowsWarranty ? CoverHeaders : ShowsStarted ? StartHeaders : Array.Empty<string>());

    public IReadOnlyList<EmphasisPart> WarrantyParts
        => warrantyParts;

    /// <summary>
    /// Both checks are needed: parts can be empty while the line is not, after a language change
    /// and before the rebuild.
    /// </summary>
    public bool HasWarrantyLine
        => warrantyParts.Count > 0 && WarrantyLine.Length > 0;

    /// <summary>What a line can add to what it is sold with: the selected variant's own when there is one.</summary>
    internal IReadOnlyList<WarrantyCover> CoversNow
        => !Family.HasVariants
            ? Family.Covers ?? Array.Empty<WarrantyCover>()
            : (selectedVariant?.Key is Guid uid
                ? Family.Variants.FirstOrDefault(variant => variant.ProductUid == uid)?.Covers
                : null) ?? Array.Empty<WarrantyCover>();

    internal IReadOnlyList<WarrantyCover> StartableCovers
        => startable;

    internal IReadOnlyList<WarrantyCover> AskedCovers
        => asked;

    internal DateOnly Today
        => today();

    public bool SerialsAreSeveral
        => spec.Codes.Any(ask => ask.Kind == DeviceCodeKind.SerialNumber && ask.AllowsSeveral);

    public bool SecondIsSeveral
        => spec.Codes.Any(ask => ask.Kind == DeviceCodeKind.Imei && ask.AllowsSeveral);

    internal bool NeedsSerial
        => spec.Codes.Any(ask => ask.Kind == DeviceCodeKind.SerialNumber && ask.Minimum >= 1);

    internal bool NeedsSecond
        => spec.Codes.Any(ask => ask.Kind is DeviceCodeKind.Imei or DeviceCodeKind.Imei && ask.Minimum >= 1);

    public DevicePasteViewModel? Paste { get; internal set; }

    public DeviceGroupWords? Words { get; private set; }

    public string PricePlaceholder
        => PriceField.Text.Trim();

    /// <summary>Adds a row already filled in, raising one change for it rather than one per box.</summary>
    public DeviceRowViewModel AddRow(string serial = "", string second = "")
    {
        var row = NewRow();
        // Numbered before it is added, so any view bound to the new item sees its number at once.
        row.Number = Rows.Count + 1;
        Rows.Add(row);
        // quiet holds back the row's own Changed events while its boxes fill. The single Code
        // change below stands for all of them.
        quiet++;
        try
        {
            row.SerialField.Text = serial;
            row.SecondField.Text = second;
        }
        finally { quiet--; }
        Notify(nameof(ScanNumber));
        Notify(nameof(HasWork));
        RowChanged?.Invoke(this, new DeviceRowChangedEventArgs(row, DeviceRowChange.Code));
        return row;
    }

    public DeviceRowViewModel? PromoteScan()
    {
        var serial = ScanField.Text.Trim();
        // A blank scan or one whose rule blocks it stays in the box, so the operator can correct
        // it.
        if (serial.Length == 0 || ScanField.Check().Blocks) return null;

        // Cleared before the row is added, so the next scan starts in an empty box.
        ScanField.Clear();
        return AddRow(serial);
    }

    public void RemoveRow(DeviceRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row that is not in this group is ignored without an error.
        if (!Rows.Remove(row)) return;

        // Unsubscribed so a removed row that is still referenced cannot raise changes for this
        // group.
        row.Changed -= OnRowChanged;
        // Rows are renumbered from 1 so the numbers stay unbroken: removing row 2 of 4 leaves rows
        // 1, 2 and 3.
        for (int i = 0; i < Rows.Count; i++) Rows[i].Number = i + 1;
        Notify(nameof(ScanNumber));
        Notify(nameof(HasWork));
        RowChanged?.Invoke(this, new DeviceRowChangedEventArgs(null, DeviceRowChange.Code));
    }

    internal void ApplyCountry(string? country)
    {
        var ask = DeviceFactsPolicy.AsksForPta(country);
        if (ask != asksPta)
        {
            asksPta = ask;
            RefreshColumns();
        }
    }

    /// <summary>The language changed: every sentence on this screen is asked again rather than reread.</summary>
    internal void Resolve()
    {
        RebuildWarranty();
        Words = new DeviceGroupWords(localiser, formatter, this);
        foreach (var row in Rows) row.NotifyWords();
        // An empty property name tells bindings that every property may have changed.
        Notify(string.Empty);
    }

    internal void SetVariantMessage(string? message)
    {
        variantMessage = message;
        Notify(nameof(VariantMessage));
    }

    internal void RefreshColumns()
    {
        foreach (var row in Rows) ApplyColumns(row);
        RefreshWarrantyLine();
        Notify(nameof(ShowsConditionFacts));
        Notify(nameof(ShowsPta));
        Notify(nameof(ShowsCarrier));
        Notify(nameof(ShowsLocks));
        Notify(nameof(SerialSpan));
        Notify(nameof(PricesPerLine));
        Notify(nameof(ShowsGroupMinPrice));
        Notify(nameof(ShowsGroupCost));
        Notify(nameof(ShowsLineMinPrice));
        Notify(nameof(ShowsLineCost));
    }

    internal void Recount()
    {
        Notify(nameof(ReadyCount));
        Notify(nameof(HasWork));
    }

    private DeviceRowViewModel NewRow()
    {
        var profile = formatter.Profile;
        var row = new DeviceRowViewModel(
            this,
            new InputField(SerialRule(), localiser),
            new InputField(DeviceCodeBoxRule(SecondKind, SecondIsSeveral), localiser),
            new InputField(InputRules.WholeNumber(profile, 0, 100, false), localiser),
            new InputField(InputRules.WholeNumber(profile, 0, null, false), localiser),
            new InputField(InputRules.Money(profile, false, true, null, null, true, null), localiser),
            new InputField(InputRules.For(InputKind.WarrantyStartDate), localiser),
            new InputField(InputRules.Money(profile, false, true, null, null, true, null), localiser),
            new InputField(InputRules.Money(profile, false, true, null, null, true, null), localiser));
        // New rows take today's date when built. Rows already present are re-dated only by
        // RebuildWarranty.
        row.SetCoverBoxes(DeviceWarrantyWords.Boxes(localiser, formatter, asked, today()));
        row.SetStartBoxes(DeviceWarrantyWords.StartBoxes(localiser, formatter, startable, today()));
        ApplyColumns(row);
        RequireOwnMoney(row);
        // Judgements are closures over this row's boxes, so each line's minimum is checked against
        // its own price first.
        row.PriceField.Judgement = () => PriceJudgement(row.PriceField);
        row.MinPriceField.Judgement = () => MinPriceJudgement(row.MinPriceField, row.PriceField);
        // A new row starts at the group price and records it as its default, so later group
        // changes keep following it until someone types over it.
        row.PriceField.Text = PriceField.Text;
        row.PriceDefault = PriceField.Text;
        row.Changed += OnRowChanged;
        return row;
    }

    private void RebuildWarranty()
    {
        // The group holds serial-tracked units, so covers that can start at intake are always offered.
        var ask = DeviceWarranty.AskedAtIntake(CoversNow, serialTracked: true);
        asked = ask.Asked;
        startable = ask.StartableAtIntake;
        foreach (var row in Rows)
        {
            row.SetCoverBoxes(DeviceWarrantyWords.Boxes(localiser, formatter, asked, today()));
            row.SetStartBoxes(DeviceWarrantyWords.StartBoxes(localiser, formatter, startable, today()));
            ApplyColumns(row);
        }
        RefreshWarrantyLine();
    }

    private void RefreshWarrantyLine()
    {
        var line = WarrantyLine;
        // The whole line is emphasised at every header and cover name it might contain.
        warrantyParts = line.Length == 0
            ? Array.Empty<EmphasisPart>()
            : DeviceWarrantyWords.Emphasise(line, CoverHeaders.Concat(StartHeaders)
                                                                 .Concat(CoversNow.Select(cover => cover.Name.Trim())));
        Notify(nameof(ShowsWarranty));
        Notify(nameof(ShowsStarted));
        Notify(nameof(ShowsWarrantyColumn));
        Notify(nameof(CoversInLine));
        Notify(nameof(CoversInSecondRow));
        Notify(nameof(StartHeaders));
        Notify(nameof(CoverHeaders));
        Notify(nameof(WarrantyLine));
        Notify(nameof(WarrantyParts));
        Notify(nameof(HasWarrantyLine));
    }

    private string CoverHeader(WarrantyCover cover)
        => localiser.Text(DeviceWarrantyStringKeys.Column, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["cover"] = DeviceWarrantyWords.NameOf(localiser, cover.Name),
        });

    private void ApplyColumns(DeviceRowViewModel row)
    {
        row.ShowsWarranty = ShowsWarranty;
        row.ShowsStarted = ShowsStarted;
        row.PlaceCovers(CoversInLine, CoversInSecondRow);
        row.ShowsSecond = ShowsSecond;
        row.ShowsConditionFacts = ShowsConditionFacts;
        row.ShowsPta = ShowsPta;
        row.ShowsCarrier = ShowsCarrier;
        row.ShowsLocks = ShowsLocks;
        row.PricePlaceholder = PricePlaceholder;
    }

    /// <summary>
    /// The rule of a box for one kind of device code: a list of codes where the box takes several, else one
    /// code checked as that kind (an IMEI's check digit, a MAC address's form, a serial's length).
    /// </summary>
    private static IInputRule DeviceCodeBoxRule(DeviceCodeKind kind, bool several) =>
        several
            ? InputRules.DeviceCodeList(kind)
            : InputRules.For(kind switch
            {
                DeviceCodeKind.Imei => InputKind.Imei,
                DeviceCodeKind.MacAddress => InputKind.MacAddress,
                _ => InputKind.SerialNumber,
            });

    private IInputRule SerialRule()
        => SerialsAreSeveral ? DeviceCodeBoxRule(DeviceCodeKind.SerialNumber, several: true)
                             : DeviceCodeBoxRule(DeviceCodeKind.SerialNumber, several: false);

    private void OnRowChanged(object? sender, DeviceRowChange change)
    {
        // Held back while quiet is above zero, because the caller raises a single change of its
        // own afterwards.
        if (quiet > 0) return;
        RowChanged?.Invoke(this, new DeviceRowChangedEventArgs(sender as DeviceRowViewModel, change));
    }

    internal string RowFieldName(string field, int number)
        => localiser.Text(AddDevicesStringKeys.RowField, new Dictionary<string, string>(StringComparer.Ordinal)
               {
            ["field"] = field,
            ["number"] = number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        });

    /// <summary>The remove button's tooltip, naming the device so a keyboard user can tell two rows apart.</summary>
    internal string RemoveNameOf(int number)
        => localiser.Text(SerialPageStringKeys.RemoveUnit, new Dictionary<string, string>(StringComparer.Ordinal)
               {
            ["number"] = number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        });

    /// <summary>
    /// Shows the model's own price only when the group still carries the family parent's - one the operator wrote is
    /// never replaced.
    /// </summary>
    private void ApplyVariantPrice()
    {
        // A model with no price of its own takes the parent's.
        var wanted = selectedVariant?.Key is Guid uid && variantPrices.TryGetValue(uid, out var own) && own is not null
            ? formatter.Editable(own.Value)
            : defaultPriceFromProduct;

        // A blank box, or one still holding the last default this screen wrote, is refilled.
        // Anything else was typed and stays.
        if (PriceField.Text.Trim().Length == 0 || PriceField.Text == defaultPrice)
        {
            PriceField.Text = wanted;
        }
        // Recorded even when the box is left alone, so a typed price that later matches the new
        // default is then treated as the default.
        defaultPrice = wanted;
    }

    /// <summary>
    /// Follows the group price into rows that have not already been given their own, without disturbing a figure
    /// entered on a line.
    /// </summary>
    private void OnGroupPriceChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InputField.Text)) return;

        // The minimum asks of the price, so it reads it again the moment the price moves rather than when it is asked.
        MinPriceField.Reassess();

        quiet++;
        try
        {
            foreach (var row in Rows)
            {
                row.PricePlaceholder = PricePlaceholder;
                // A row follows only if it is blank or still matches the group price it last
                // followed. Default is read before it is overwritten.
                var withheld = row.PriceField.Text.Trim().Length == 0 || string.Equals(row.PriceField.Text, row.PriceDefault, StringComparison.Ordinal);
                row.PriceDefault = PriceField.Text;
                if (withheld) row.PriceField.Text = PriceField.Text;
            }
        }
        finally { quiet--; }

        // quiet withheld the rows' Changed events, so say it once here.
        if (Rows.Count > 0) RowChanged?.Invoke(this, new DeviceRowChangedEventArgs(null, DeviceRowChange.Value));

        Notify(nameof(PricePlaceholder));
    }

    /// <summary>
    /// Fills the minimum and cost boxes with the selected variant's own numbers, or with the product's parent figure
    /// when that model has none, but only where the box is still holding what this screen put there - a figure the
    /// operator typed over it is not replaced.
    /// </summary>
    private void ApplyNewDeviceDefaults()
    {
        // A device that is not new has nothing to suggest for it.
        string Wanted(Dictionary<Guid, Money?> byVariant, Money? fallback)
        {
            // A variant's stored null falls through to the product's figure, just as a missing
            // variant does.
            var value = selectedVariant?.Key is Guid uid && byVariant.TryGetValue(uid, out var own) && own is not null
                ? own
                : fallback;
            return value is { } found ? formatter.Editable(found) : string.Empty;
        }

        var isNew = IsNew;
        // A box that is not new gets an empty default, which Follow writes only where the box is
        // not holding a typed figure.
        Follow(MinPriceField, ref defaultMinPrice, isNew ? Wanted(variantMinPrices, productMinPrice) : string.Empty);
        Follow(CostField, ref defaultCost, isNew && ShowsCost ? Wanted(variantCosts, productCost) : string.Empty);
        ApplyLineRequirements();
    }

    private void ApplyLineRequirements()
    {
        // The group minimum is never required; only the group cost can be, and only when cost is
        // shown at group level and required by the caller.
        MinPriceField.IsRequired = false;
        CostField.IsRequired = ShowsGroupCost && costRequired;
        foreach (var row in Rows) RequireOwnMoney(row);
    }

    private void RequireOwnMoney(DeviceRowViewModel row)
    {
        // Per-line money is required only while lines are priced on their own, so switching to
        // sealed releases it.
        row.MinPriceField.IsRequired = ShowsLineMinPrice;
        row.CostField.IsRequired = ShowsLineCost;
    }

    internal void SetCostRequired(bool required)
    {
        costRequired = required;
        ApplyLineRequirements();
    }

    internal Money? CostOf(DeviceRowViewModel row, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Cost is read from the line or the group box by the same PricesPerLine switch that
        // decides which box is visible.
        var box = PricesPerLine ? row.CostField : CostField;
        // Empty or unparsable text gives null rather than zero, so a blank cost is not mistaken
        // for free.
        return ShowsCost && box.Text.Trim().Length > 0 && box.TryGetMoney(currency, out var cost) ? cost : null;
    }

    /// <summary>The line's own floor where lines are priced, else the group's.</summary>
    internal Money? MinPriceOf(DeviceRowViewModel row, Currency currency)
    {
        ArgumentNullException.ThrowIfNull(row);
        var box = PricesPerLine ? row.MinPriceField : MinPriceField;
        return box.Text.Trim().Length > 0 && box.TryGetMoney(currency, out var min) ? min : null;
    }

    /// <summary>The price ceiling of the family, or of the selected variant when the family has variants.</summary>
    private DevicePriceCeiling CeilingNow
    {
        get
        {
            if (!Family.HasVariants) return Family.Ceiling;
            return selectedVariant?.Key is Guid uid
                ? Family.Variants.FirstOrDefault(choice => choice.ProductUid == uid)?.Ceiling
                : null;
        }
    }

    private Money? ReadMoney(InputField box)
        => box.Text.Trim().Length > 0 && box.TryGetMoney(formatter.Profile.Currency, out var money) ? money : null;

    /// <summary>Advice rather than an answer: a cheaper price is legitimate, a dearer one is almost always a transposed digit.</summary>
    private InputJudgement? PriceJudgement(InputField box)
    {
        // The ceiling only warns while prices are shown. Customer intake is never judged.
        if (!ShowsPrices || CeilingNow is not { } ceiling || ReadMoney(box) is not { } price || !ceiling.IsExceededBy(price))
            return null;

        return new InputJudgement(InputSeverity.Warning,
            localiser.Text(AddDevicesStringKeys.PriceAboveMrp, new Dictionary<string, string>(StringComparer.Ordinal) { ["mrp"] = formatter.Amount(ceiling.Mrp) }));
    }

    /// <summary>A minimum above the price it belongs to warns rather than refuses.</summary>
    private InputJudgement? MinPriceJudgement(InputField box, InputField? ownPrice)
    {
        if (!ShowsPrices || ReadMoney(box) is not { } floor) return null;

        // A line's minimum is compared with the line's own price, falling back to the group price
        // when the line price is blank.
        var price = (ownPrice is null ? null : ReadMoney(ownPrice)) ?? ReadMoney(PriceField);
        // Equal counts as fine: a floor of 100.00 against a price of 100.00 gives no warning.
        if (price is null || floor.ScaledUnits <= price.Value.ScaledUnits) return null;

        return new InputJudgement(InputSeverity.Warning, localiser.Text(SerialPageStringKeys.LineMinPriceAbovePrice));
    }

    private void ReassessPrices()
    {
        PriceField.Reassess();
        MinPriceField.Reassess();
        foreach (var row in Rows)
        {
            row.PriceField.Reassess();
            row.MinPriceField.Reassess();
        }
    }

    /// <summary>Refills a box only where it is holding what this screen wrote there, then records what is there now.</summary>
    private static void Follow(InputField field, ref string last, string wanted)
    {
        // Empty or still-ours, compared by ordinal, so a value differing only in case is treated
        // as typed.
        if (field.Text.Trim().Length == 0 || string.Equals(field.Text, last, StringComparison.Ordinal))
        {
            field.Text = wanted;
        }
        last = wanted;
    }

    private string ConditionName(DeviceCondition value)
        => localiser.Text(value switch
        {
            DeviceCondition.NewSealed => DeviceStringKeys.ConditionNewSealed,
            DeviceCondition.NewOpenBox => DeviceStringKeys.ConditionNewOpenBox,
            DeviceCondition.Used => DeviceStringKeys.ConditionUsed,
            _ => DeviceStringKeys.ConditionRefurbished,
        });

    private void Notify(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
