using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TalroVia.Application.Input;
using TalroVia.Application.Inventory;
using TalroVia.Application.Security;
using TalroVia.Core.Devices;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Input;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Catalog;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.DeviceCapture;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Views;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// The capture surface, used wherever devices are added. One document hosted two ways: a table
/// of rows to be filled at once, or a form for a single device.
/// <para>
/// The panel opens for a hosted document and closes again when its rows are put away or
/// dismissed.
/// </para>
/// </summary>
[EditionFeature(Feature.DeviceTracking)]
public sealed partial class DeviceCapturePanelViewModel : LocalisedViewModel, IBeginsDeviceCapture, IDeviceCapturePanel
{
    private readonly ILocaliser localiser;
    private readonly IValueFormatter formatter;
    private readonly CheckDeviceCodesOperation check;
    private readonly IActorSource actors;
    private readonly IPermissionSet permissions;
    private readonly IDeviceConflictSource? names;
    private readonly Func<string> country;
    private readonly Currency currency;
    private readonly Func<Guid, IReadOnlyList<WarrantyCover>>? coversOf;
    private readonly Func<DateOnly> today;
    private IReadOnlyList<WarrantyCover> productCovers = Array.Empty<WarrantyCover>();
    private DeviceWarrantyAsk warrantyAsk = new([], [], null);

    private DeviceCaptureHost? host;
    private DeviceTypeSpec spec = DeviceTypes.For(DeviceType.Phone);
    private DeviceConditionChoice selectedCondition = null!;
    private bool isOpen;
    private bool changed;
    private bool asksPta;
    private int version;
    private bool judgeAgain;
    private string refusal = string.Empty;
    private Task? loading;
    private Task judgeLoop = Task.CompletedTask;

    public DeviceCapturePanelViewModel(ILocaliser localiser, IValueFormatter formatter,
        CheckDeviceCodesOperation check, DevicePriceCeiling priceCeiling, IActorSource actors,
        IPermissionSet permissions, IDeviceConflictSource? names = null,
        Func<string>? country = null, Currency defaultCurrency = default,
        Func<Guid, IReadOnlyList<WarrantyCover>>? coversOf = null, Func<DateOnly>? today = null)
    {
        this.localiser = localiser;
        this.formatter = formatter;
        this.check = check;
        this.actors = actors;
        this.permissions = permissions;
        this.names = names;
        this.country = country ?? (() => "");
        this.currency = defaultCurrency == default ? Currency.Create("INR", 2) : defaultCurrency;
        this.coversOf = coversOf;
        this.today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
        Affix = MoneyAffix.From(formatter);

        Rows = new ObservableCollection<DeviceCaptureRowViewModel>();
        // Every condition a device can be in, in the order the picker offers them.
        Conditions = [.. new[] { DeviceCondition.NewSealed, DeviceCondition.NewOpenBox, DeviceCondition.Used, DeviceCondition.Refurbished }
            .Select(condition => new DeviceConditionChoice(condition, ConditionName(condition)))];
        selectedCondition = Conditions[0];
        ScanField = new InputField(InputRules.For(InputKind.DeviceCode), localiser);
        PriceField = new InputField(InputRules.Money(formatter.Profile), localiser);
        MinPriceField = new InputField(InputRules.Money(formatter.Profile), localiser);
        CostField = new InputField(InputRules.Money(formatter.Profile), localiser);
        // The batch price is judged against the MRP, its floor against the batch price.
        PriceField.Judgement = () => PriceJudgement(PriceField);
        MinPriceField.Judgement = () => MinPriceJudgement(MinPriceField, null);
        PriceField.PropertyChanged += OnBatchPriceChanged;
        MinPriceField.PropertyChanged += OnBatchPriceChanged;
        // Leaving with typed devices asks first; discarding closes the panel.
        LeaveQuestion = new DraftLeaveQuestion(localiser, Close);
        LeaveQuestion.PropertyChanged += (_, _) => Notify(string.Empty);
        Resolve();
    }

    /// <summary>
    /// Adds one row, filled from an existing entry when one is given (its codes, facts and prices),
    /// carrying the cost the entry came in with.
    /// </summary>
    private DeviceCaptureRowViewModel Add(DeviceUnitEntry? entry, Money? cost)
    {
        var profile = formatter.Profile;
        var row = new DeviceCaptureRowViewModel(
            this,
            new InputField(SerialsAreSeveral ? InputRules.DeviceCodeList(DeviceCodeKind.SerialNumber) : InputRules.For(InputKind.SerialNumber), localiser),
            new InputField(SecondIsSeveral ? InputRules.DeviceCodeList(SecondKind)
                : InputRules.For(SecondKind == DeviceCodeKind.MacAddress ? InputKind.MacAddress : InputKind.Imei), localiser),
            new InputField(InputRules.WholeNumber(profile, 0, 100), localiser),
            new InputField(InputRules.WholeNumber(profile, 0), localiser),
            new InputField(InputRules.Money(profile), localiser),
            new InputField(InputRules.Money(profile), localiser),
            new InputField(InputRules.Money(profile), localiser),
            new InputField(InputRules.ShortText(DeviceConditionNoteLength), localiser),
            localiser.Text(DeviceCaptureStringKeys.LinkRemove),
            localiser.Text(DeviceCaptureStringKeys.RowOpen));
        row.PriceField.Judgement = () => PriceJudgement(row.PriceField);
        row.MinPriceField.Judgement = () => MinPriceJudgement(row.MinPriceField, row.PriceField);
        row.CarriedCost = cost;
        row.SetCoverBoxes(DeviceWarrantyWords.Boxes(localiser, formatter, warrantyAsk.Asked, today()));
        row.SetStartBoxes(DeviceWarrantyWords.StartBoxes(localiser, formatter, warrantyAsk.StartableAtIntake, today()));
        row.StartPta(DefaultsPta);
        if (entry is not null) Fill(row, entry);
        row.Changed += OnRowChanged;
        Rows.Add(row);
        row.Number = Rows.Count;
        Flags(row);
        return row;
    }

    /// <summary>The longest condition note a row takes.</summary>
    private const int DeviceConditionNoteLength = 500;

    /// <summary>Whether a code is shown in the second column (an IMEI or MAC address the type asks for) rather than as the serial.</summary>
    private bool CarriesTheSecondColumn(DeviceCode code) => ShowsSecond && code.Kind == SecondKind;

    /// <summary>
    /// A ready row as the entry the host records: its codes, its condition (its own or the line's), its
    /// prices (its own or the batch's), battery, note, the facts it was asked, and the unit it takes back in.
    /// </summary>
    private DeviceUnitEntry ToEntry(DeviceCaptureRowViewModel row)
    {
        int? Whole(InputField field) =>
            field.Text.Trim().Length > 0 && field.TryGetNumber(out var value) ? (int)value : null;

        // Days remembered for boxes not drawn yet go too, so a row read before its covers arrive keeps them.
        var ends = new SortedDictionary<string, DateOnly>(row.PendingEnds.ToDictionary(), StringComparer.Ordinal);
        foreach (var box in row.CoverEnds)
            if (box.TryRead(out var end) && end is { } day) ends[box.CoverName] = day;
        var starts = new SortedDictionary<string, DateOnly>(row.PendingStarts.ToDictionary(), StringComparer.Ordinal);
        foreach (var box in row.CoverStarts)
            if (box.TryRead(out var start) && start is { } day) starts[box.CoverName] = day;

        var facts = new DeviceFacts
        {
            PtaApproved = row.ShowsPta ? row.Pta : null,
            CarrierLocked = row.ShowsCarrier ? row.Carrier : null,
            LocksCleared = row.ShowsLocks ? row.LocksCleared : null,
            CoverEnds = ends,
            CoverStarts = starts,
        };
        return new DeviceUnitEntry(
            row.CodesToSend(SecondKind),
            row.ConditionOverride?.Value ?? selectedCondition.Value,
            ReadMoney(row.PriceField) ?? ReadMoney(PriceField),
            ReadMoney(row.MinPriceField) ?? ReadMoney(MinPriceField),
            row.ShowsConditionFacts ? Whole(row.BatteryField) : null,
            row.ShowsConditionFacts ? Whole(row.CyclesField) : null,
            row.NoteField.Text.Trim(),
            facts,
            row.ReadmitUid);
    }

    /// <summary>
    /// Fired when a held device's Open is pressed; carries its unit's identity. The host opens it.
    /// </summary>
    public event EventHandler<Guid>? OpenDeviceRequested;

    /// <summary>Fired the moment the panel is opened.</summary>
    public event EventHandler? Opened;

    /// <summary>The currency affix shown beside the money boxes.</summary>
    public MoneyAffix Affix { get; }

    // --- The line's fields -------------------------------------------------------------

    /// <summary>The selling price shared by the rows.</summary>
    public InputField PriceField { get; }

    /// <summary>Owned here so the panel can judge that it is no higher than the selling price.</summary>
    public InputField MinPriceField { get; }

    /// <summary>The cost shared by every row that gives none of its own.</summary>
    public InputField CostField { get; }

    // --- The bar -----------------------------------------------------------------------

    public IReadOnlyList<DeviceConditionChoice> Conditions { get; }

    /// <summary>The labels the view reads, by key.</summary>
    public IReadOnlyDictionary<string, string> Words { get; private set; } = null!;

    public string Title { get; private set; } = null!;
    public string Subtitle { get; private set; } = null!;

    // --- The rows ----------------------------------------------------------------------

    public DraftLeaveQuestion LeaveQuestion { get; }
    public InputField ScanField { get; }

    public ObservableCollection<DeviceCaptureRowViewModel> Rows { get; }

    // --- Visibility --------------------------------------------------------------------

    /// <summary>Overlays can cover the panel; this says whether it is on screen at all.</summary>
    public bool IsOpen => isOpen;

    /// <summary>Completes when the opening judgement and the reading of the product's warranty
    /// covers have both finished.</summary>
    public Task Loading => loading!;

    /// <inheritdoc />
    public bool IsLeaveOpen => LeaveQuestion.IsOpen;

    public bool ShowsSurface => isOpen && !LeaveQuestion.IsOpen;
    public bool ShowsTable => ShowsSurface && host?.Shape == DeviceCaptureShape.Table;
    public bool ShowsForm => ShowsSurface && host?.Shape == DeviceCaptureShape.Form;

    // --- Condition ---------------------------------------------------------------------

    public DeviceConditionChoice SelectedCondition
    {
        get => selectedCondition;
        set
        {
            if (value is null || Equals(selectedCondition, value)) return;
            selectedCondition = value;
            changed = true;
            ApplyColumns();
            Notify(nameof(SelectedCondition));
        }
    }

    /// <summary>Whether the header carries a second (IMEI or MAC) column at all.</summary>
    public bool ShowsSecond => spec.Codes.Any(ask => ask.Kind is DeviceCodeKind.Imei or DeviceCodeKind.MacAddress);

    /// <summary>Whether the serial column holds more than one.</summary>
    public bool SerialsAreSeveral => spec.Codes.Any(ask => ask.Kind == DeviceCodeKind.SerialNumber && ask.AllowsSeveral);

    /// <summary>Whether the IMEI column holds more than one — dual-SIM.</summary>
    public bool SecondIsSeveral => spec.Codes.Any(ask => ask.Kind == DeviceCodeKind.Imei && ask.AllowsSeveral);

    /// <summary>Whether the second column is required — when the type asks for at least one IMEI
    /// or MAC.</summary>
    public bool NeedsSecond => spec.Codes.Any(ask => ask.Kind is DeviceCodeKind.Imei or DeviceCodeKind.MacAddress && ask.Minimum >= 1);

    /// <summary>The kind the second column holds — an IMEI, or a MAC.</summary>
    public DeviceCodeKind SecondKind => spec.Codes.Where(ask => ask.Kind is DeviceCodeKind.Imei or DeviceCodeKind.MacAddress)
        .Select(ask => ask.Kind).DefaultIfEmpty(DeviceCodeKind.Imei).First();

    /// <summary>Its column's header.</summary>
    public string SecondHeader => localiser.Text(SecondKind == DeviceCodeKind.MacAddress
        ? DeviceCaptureStringKeys.ColumnMac
        : DeviceCaptureStringKeys.ColumnImei);

    /// <summary>The serial column gives way to two codes when there are two to hold.</summary>
    public double SerialWidth => ShowsSecond ? 150 : 260;

    public bool ShowsConditionFacts => spec.Asks(DeviceFactKey.BatteryHealth) &&
        selectedCondition.Value != DeviceCondition.NewSealed;
    public bool ShowsPta => asksPta && spec.Asks(DeviceFactKey.PtaApproved);
    public bool ShowsCarrier => spec.Asks(DeviceFactKey.CarrierLocked);
    public bool ShowsLocks => spec.Asks(DeviceFactKey.LocksCleared) &&
        selectedCondition.Value != DeviceCondition.NewSealed;
    public bool ShowsNote => selectedCondition.Value != DeviceCondition.NewSealed;

    /// <summary>The purchase cost, where the host gives one — seen only by those permitted to see
    /// costs.</summary>
    public bool ShowsCost => host?.CostSentence is not null &&
        permissions.Has(Permissions.ProductViewCost);

    /// <summary>The purchase cost as figures alone.</summary>
    public string CostText { get; private set; } = string.Empty;

    // --- What is spoken ----------------------------------------------------------------

    public string Summary { get; private set; } = string.Empty;
    public string Refusal => refusal;
    public bool HasRefusal => refusal.Length > 0;
    public string PutLabel { get; private set; } = null!;
    public bool CanPut => (ReadyCount > 0 || Rows.Any(row => row.State == DeviceCaptureRowState.Unchecked &&
        row.Codes(SecondKind).Count > 0)) &&
        MissingReason.Length == 0;
    public int ReadyCount => Rows.Count(row => row.State is DeviceCaptureRowState.Ready
        or DeviceCaptureRowState.ReceivedAgain);
    public int ScanNumber => Rows.Count + 1;
    public string NoticeLead { get; private set; } = string.Empty;
    public string NoticeRest { get; private set; } = string.Empty;
    public InlineNoticeTone NoticeTone { get; private set; }
    public bool HasNotice => NoticeLead.Length > 0;
    /// <summary>The form's status line, kept off when the notice already leads with the same words.</summary>
    public bool ShowsFormStatus => FormRow is { HasStatus: true } row && row.StatusText != NoticeLead;
    public string NoticeAction { get; private set; } = string.Empty;
    public bool HasNoticeAction => NoticeAction.Length > 0;

    /// <summary>The form's one row; null on the table or when there is no row.</summary>
    public DeviceCaptureRowViewModel? FormRow =>
        host?.Shape == DeviceCaptureShape.Form && Rows.Count > 0 ? Rows[0] : null;

    /// <summary>
    /// Whether the devices are being taken in from a customer.
    /// </summary>
    public bool FromCustomer => host?.FromCustomer ?? false;

    /// <summary>
    /// Whether these rows carry prices at all.
    /// </summary>
    public bool ShowsPrices => !FromCustomer;

    // --- Prices, per row --------------------------------------------------------------

    /// <summary>Whether each row carries a price of its own, as the host asks.</summary>
    public bool ShowsRowPrices => (host?.AsksRowPrices ?? false) && !FromCustomer;

    /// <summary>The table's shared pair of price cells: given once, and copied into every row that has
    /// not given its own.</summary>
    public bool ShowsBatchPrices => ShowsTable && ShowsRowPrices;

    /// <summary>Whether each row of the table asks for its own cost.</summary>
    public bool ShowsRowCosts => host is { Shape: DeviceCaptureShape.Table, AsksRowCosts: true } && ShowsCost;

    /// <summary>The one cost given to every row.</summary>
    public bool ShowsBatchCost => ShowsTable && ShowsRowCosts;

    /// <summary>Whether either shared cell is in the table at all this time.</summary>
    public bool ShowsBatchBlock => ShowsBatchPrices || ShowsBatchCost;

    /// <summary>What the shared cost cell shows while it is empty.</summary>
    public string BatchCostPlaceholder => CostPlaceholder(batch: true);

    internal string CostPlaceholder(bool batch)
    {
        // Words is empty until Resolve has run once.
        if (Words.Count == 0) return string.Empty;

        // The batch placeholder shows the host's figure; a row's shows the typed shared cost when
        // there is one.
        var carried = batch
            ? CostText
            : CostField.Text.Trim() is { Length: > 0 } given ? given : CostText;
        return carried.Length == 0 ? Words["cost"]
            : batch ? carried
            : localiser.Text(DeviceCaptureStringKeys.CostPlaceholder,
                Arguments(("cost", carried)));
    }

    /// <summary>Whether the line offers a price the way it offers a serial: one box given for every
    /// row, with any of them overriding it in their own.</summary>
    private bool BatchAsked => host?.Shape == DeviceCaptureShape.Table && ShowsRowPrices;

    /// <summary>
    /// What a row's price shows before it is given one: its own name, or the batch's figure when
    /// the batch has been given one.
    /// </summary>
    internal string RowPricePlaceholder(bool lowest)
    {
        // Empty shared boxes leave the row showing the column's own name.
        var batch = (lowest ? MinPriceField : PriceField).Text.Trim();
        return batch.Length > 0 ? batch : Words[lowest ? "min_price" : "price"];
    }

    /// <summary>Typing into the batch boxes is a change worth keeping, and any row that has already
    /// measured itself is measured again against the figure it now inherits.</summary>
    private void OnBatchPriceChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(InputField.Text)) return;

        // Changes while the panel is closed, such as Clear during Close, do not mark the document
        // changed.
        if (isOpen) changed = true;
        MinPriceField.Reassess();
        foreach (var row in Rows)
        {
            row.MinPriceField.Reassess();
            row.RefreshPlaceholders();
        }
    }

    private Money? ReadMoney(InputField field) =>
        field.Text.Trim().Length > 0 && field.TryGetMoney(currency, out var money) ? money : null;

    /// <summary>
    /// A caution when a price is above the product's MRP — worth a second look, not an error.
    /// Null when the price is not above it, and for devices taken in from a customer.
    /// </summary>
    private InputJudgement? PriceJudgement(InputField box)
    {
        if (FromCustomer) return null;
        var ceiling = host?.PriceCeiling;
        // No ceiling, an empty or unreadable price, or a price within the ceiling gives no
        // caution.
        if (ceiling is null || ReadMoney(box) is not { } price || !ceiling.IsExceededBy(price))
            return null;

        return new InputJudgement(InputSeverity.Caution,
            localiser.Text(AddDevicesStringKeys.PriceAboveMrp,
                Arguments(("mrp", formatter.Amount(ceiling.Mrp)))));
    }

    /// <summary>
    /// A lowest price above the price to be sold at is never worth keeping. Null when the two make
    /// sense together, or a figure is missing.
    /// </summary>
    private InputJudgement? MinPriceJudgement(InputField box, InputField? ownPrice)
    {
        if (FromCustomer) return null;

        if (ReadMoney(box) is not { } low) return null;
        // A row with no price of its own is judged against the shared price.
        if (((ownPrice is null ? null : ReadMoney(ownPrice)) ?? ReadMoney(PriceField)) is not { } price) return null;

        // Compared in scaled units; an equal floor and price is allowed.
        return low.ScaledUnits > price.ScaledUnits
            ? new InputJudgement(InputSeverity.Caution, localiser.Text(SerialPageStringKeys.LineMinPriceAbovePrice))
            : null;
    }

    /// <summary>
    /// Devices taken in from a customer show a note about their price.
    /// </summary>
    public bool ShowsPriceNote => FromCustomer;

    /// <summary>
    /// "* Required" against the serial column: it names what leaving it empty would refuse, before
    /// the user has to get there and be told.
    /// </summary>
    public string SerialRequiredText =>
        FromCustomer && NeedsSerial
            ? localiser.Text(CommonStringKeys.Required)
            : string.Empty;

    /// <summary>
    /// "* Required" against the second column; from a customer, only a phone asks for one.
    /// </summary>
    public string SecondRequiredText =>
        FromCustomer && spec.Type != DeviceType.Phone
            ? string.Empty
            : localiser.Text(CommonStringKeys.Required);

    private bool NeedsSerial =>
        spec.Type is DeviceType.Phone or DeviceType.Tablet or DeviceType.Laptop;

    /// <summary>
    /// Why a customer's devices can't be put away yet, named in words; empty when nothing is
    /// missing. The first typed row that is short of something names it; when nothing has been
    /// typed at all, it names the code the device must give.
    /// </summary>
    public string MissingReason
    {
        get
        {
            if (!FromCustomer) return string.Empty;

            // Empty rows are skipped; the first typed row short of something names the gap.
            foreach (var row in Rows.Where(each => !each.IsEmpty))
            {
                if (CustomerGapOf(row) is { } gap) return localiser.Text(gap);
            }

            // With only empty rows, the required code is named so Put is never offered empty; with
            // no rows at all, nothing is named.
            return Rows.Count == 0 || !Rows.All(each => each.IsEmpty) ? string.Empty
                : localiser.Text(NeedsSerial
                    ? DeviceFromCustomerStringKeys.MissingSerial
                    : DeviceFromCustomerStringKeys.MissingImei);
        }
    }

    /// <summary>
    /// The footer, whatever is saying it.
    /// </summary>
    public string FooterText => HasRefusal ? refusal : MissingReason;

    public bool HasFooterText => FooterText.Length > 0;

    /// <summary>
    /// What a customer's row is still missing: its serial, its IMEI, or the locks answer. Null when
    /// the row has all it needs.
    /// </summary>
    private ResourceKey? CustomerGapOf(DeviceCaptureRowViewModel row)
    {
        var codes = row.CodesTyped(SecondKind);

        // Only phones, tablets and laptops must give a serial.
        if (NeedsSerial && !codes.Any(code => code.Kind == DeviceCodeKind.SerialNumber))
            return DeviceFromCustomerStringKeys.MissingSerial;
        // From a customer, only a phone must give an IMEI.
        if (spec.Type == DeviceType.Phone && !DeviceCodes.CarriesImei(codes))
            return DeviceFromCustomerStringKeys.MissingImei;
        // Offered, so it must be answered.
        return row.ShowsLocks && !row.LocksCleared ? DeviceFromCustomerStringKeys.MissingLocks : null;
    }

    /// <summary>
    /// Opens the panel for the drafted document. Fields reset, rows pre-filled from the
    /// document's existing lines.
    /// </summary>
    public void Begin(DeviceCaptureHost document)
    {
        ArgumentNullException.ThrowIfNull(document);
        if (isOpen) return;

        host = document;
        spec = DeviceTypes.For(document.Type);
        asksPta = DeviceFactsPolicy.AsksForPta(country());
        // Every stale check compares against this; a result from an earlier opening is dropped.
        var mine = ++version;
        changed = false;
        refusal = string.Empty;

        ScanField.Clear();
        PriceField.Clear();
        MinPriceField.Clear();
        CostField.Clear();
        Rows.Clear();
        productCovers = Array.Empty<WarrantyCover>();
        warrantyAsk = new DeviceWarrantyAsk([], [], null);
        // The line's condition comes from the first existing entry that gives one, else New
        // factory sealed; entries that differ become row overrides in Fill.
        var first = document.Current.FirstOrDefault(entry => entry.Condition is not null)?.Condition
            ?? DeviceCondition.NewSealed;
        // First throws if Conditions holds no choice for that value, so every DeviceCondition must
        // be offered.
        selectedCondition = Conditions.First(each => each.Value == first);

        for (var n = 0; n < document.Current.Count; n++)
        {
            var entry = document.Current[n];
            // Costs are matched by index; an entry past the end of CurrentCosts, or with none at
            // all, carries no cost.
            Add(entry, document.CurrentCosts is { } costs && n < costs.Count ? costs[n] : null);
        }
        // A form always shows one row, even for a document with no lines yet.
        if (document.Shape == DeviceCaptureShape.Form && Rows.Count == 0)
            Add(null, null);

        // A code handed through goes into the first empty row's serial, or into a new row.
        if (!string.IsNullOrEmpty(document.Prefill) &&
            (Rows.FirstOrDefault(row => row.SerialField.Text.Trim().Length == 0 && row.IsEmpty) ??
             Add(null, null)) is
            { } into)
        {
            into.SerialField.Text = document.Prefill;
        }

        // Runs after the rows are filled because it clears the rows' own price boxes when the
        // figure is shared.
        if (BatchAsked && document.Current.Count > 0)
        {
            ShareCommon(document.Current, entry => entry.SellingPrice, PriceField, row => row.PriceField);
            ShareCommon(document.Current, entry => entry.MinPrice, MinPriceField, row => row.MinPriceField);
        }

        // The line being edited is this unit's own, so its prices go straight into the boxes.
        if (document.Shape == DeviceCaptureShape.Form && Rows.Count > 0 && document.Current.Count > 0)
        {
            var entry = document.Current[0];
            PriceField.Text = entry.SellingPrice is { } sell ? formatter.Editable(sell) : string.Empty;
            MinPriceField.Text = entry.MinPrice is { } low ? formatter.Editable(low) : string.Empty;
        }

        // Set only after the rows are filled, so change handlers fired while filling do not mark
        // the document changed; changed is reset once more for the same reason.
        isOpen = true;
        changed = false;
        Resolve();
        ApplyColumns();
        Notify(string.Empty);
        Opened?.Invoke(this, EventArgs.Empty);

        // Rows carried in with codes are judged at once; the product's covers are read alongside.
        var judging = Rows.Any(row => row.Codes(SecondKind).Count > 0) ? JudgeAsync() : Task.CompletedTask;
        // The version taken at the start is passed so covers read for an earlier opening are
        // ignored.
        loading = Task.WhenAll(judging, LoadWarrantyAsync(document.ProductUid, mine));
    }

    /// <summary>One press: closes the leave question when it is open, asks it when something has
    /// changed, closes the panel at once when nothing has.</summary>
    public bool Dismiss()
    {
        if (!isOpen) return false;
        // A press while the question is open only closes the question, leaving the panel open.
        if (LeaveQuestion.IsOpen) LeaveQuestion.Dismiss();
        else if (changed)
            LeaveQuestion.Ask(static () => { });
        else Close();
        return true;
    }

    /// <summary>
    /// Closes the panel without asking.
    /// </summary>
    public void Release()
    {
        LeaveQuestion.Dismiss();
        Close();
    }

    /// <summary>
    /// Nothing needs preparing before the panel opens.
    /// </summary>
    public void Warm()
    {
    }

    // --- Rows --------------------------------------------------------------------------

    /// <summary>
    /// Turns the scan box's text into a row: this is what Enter on it is for, so the next scan
    /// can start while the one before it is still judging. Null when there is nothing there.
    /// </summary>
    public DeviceCaptureRowViewModel? PromoteScan()
    {
        var text = ScanField.Text.Trim();
        // A scan whose field check blocks stays in the box rather than becoming a row.
        if (text.Length == 0 || ScanField.Check().Blocks) return null;

        ScanField.Clear();
        var row = Add(null, null);
        row.SerialField.Text = text;
        changed = true;
        Notify(nameof(ScanNumber));
        return row;
    }

    /// <summary>
    /// Removes a row from the panel: renumbers the rest, marks the document as changed and keeps
    /// a form's one row in place.
    /// </summary>
    public void RemoveRow(DeviceCaptureRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // A row not in the panel is ignored and nothing is marked changed.
        if (!Rows.Remove(row)) return;

        // Unhooked so a removed row cannot mark the panel changed or recount it.
        row.Changed -= OnRowChanged;
        // Numbers stay 1-based and gap-free after a removal.
        for (var n = 0; n < Rows.Count; n++) Rows[n].Number = n + 1;
        changed = true;

        // A form keeps its one row; a fresh empty one replaces the removed row.
        if (host?.Shape == DeviceCaptureShape.Form && Rows.Count == 0) { Add(null, null); ApplyColumns(); }
        Recount();
        Notify(nameof(ScanNumber));
        Notify(nameof(FormRow));
    }

    /// <summary>
    /// Judges the rows' codes. At most one round runs at a time; asking while one is running
    /// folds the ask into one more round after it.
    /// </summary>
    public Task JudgeAsync()
    {
        // A round already running has this ask folded into one more pass; every caller awaits the
        // same loop task, so its completion covers the latest rows.
        if (!judgeLoop.IsCompleted)
        {
            judgeAgain = true;
            return judgeLoop;
        }

        judgeLoop = RunJudgeLoopAsync();
        return judgeLoop;
    }

    /// <summary>What a row's action link asks for: for a device on the shelf it opens that unit;
    /// for one that left, it takes the unit back in on this row.</summary>
    public void TakeAction(DeviceCaptureRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // Only rows whose verdict points to a unit have an action.
        if (row.Verdict is not { Device: { } device } verdict) return;

        if (verdict.Kind is DeviceCodeVerdictKind.Held)
        {
            OpenDeviceRequested?.Invoke(this, device.Uid);
            return;
        }

        // A customer's unit comes back with its own codes; a number typed for another phone leaves the row.
        if (FromCustomer) FillCodes(row, device.Codes);
        // The unit's codes are remembered so the take-back holds only while one of them is still
        // typed.
        row.SetReadmit(device.Uid);
        row.RememberReadmitCodes(device.Codes);
        row.SetState(DeviceCaptureRowState.ReceivedAgain, localiser.Text(DeviceCaptureStringKeys.PillAgain),
            StatusTone.Info, verdict);
        changed = true;
        OfferReturningWarranty(row, device);
        Recount();
        Notify(nameof(NoticeLead));
    }

    /// <summary>
    /// Offers a unit taken back in its old covers, but only while the row is taking this unit back
    /// and has no ends of its own yet.
    /// </summary>
    private void OfferToReadmitted(DeviceCaptureRowViewModel row, Serial device)
    {
        // Offered once: skipped when already prefilled, when the row has ends of its own, or when
        // the unit's record was not read.
        if (row.ReadmitUid != device.Uid || row.PrefilledFrom is not null || row.HasEnds ||
            row.Known is not { } read)
        {
            return;
        }

        OfferReturningWarranty(row, device);
    }

    /// <summary>
    /// Offers a unit its old covers back, filled in from its last sale. A condition under which a
    /// warranty cannot already have started is replaced with the unit's own condition, or Used.
    /// </summary>
    private void OfferReturningWarranty(DeviceCaptureRowViewModel row, Serial device)
    {
        if (row.Known is not { } read || warrantyAsk.Asked.Count == 0) return;
        var ends = read.PrefillOn(today());
        if (ends.Count == 0 || read.LastSaleDay is not { } from) return;

        // A condition such as New factory sealed cannot carry a warranty already under way, so the
        // row is moved to the unit's own condition, or Used.
        if (!DeviceWarranty.WarrantyAlreadyStarted(row.ConditionOverride?.Value ?? selectedCondition.Value))
        {
            var back = Conditions.First(each => each.Value == (DeviceWarranty.WarrantyAlreadyStarted(device.Condition)
                ? device.Condition!.Value : DeviceCondition.Used));
            // On the form the line's condition is the row's own, so the line changes; on the table
            // only this row is overridden.
            if (host?.Shape == DeviceCaptureShape.Form) SelectedCondition = back;
            else row.ConditionOverride = back;
        }

        // Re-flagged after the condition change so the warranty boxes show before they are filled.
        Flags(row);
        row.WarrantyLeft = true;
        row.PrefillEnds(ends, localiser.Text(DeviceWarrantyStringKeys.HintSale,
            Arguments(("date", formatter.BusinessDate(from)))));
        row.PrefilledFrom = from;
        row.PrefilledEnds = ends;
        Resolve();
        Notify(nameof(FormRow));
    }

    /// <summary>The price the unit last sold for; empty when none is known.</summary>
    internal string SoldForAmount(DeviceConflictFacts? known) =>
        known?.SoldFor is { } money ? formatter.Amount(money) : string.Empty;

    /// <summary>The day the unit last sold, or else left; empty when neither is known.</summary>
    internal string SoldOnSentence(DeviceConflictFacts? known)
    {
        // The sale day is preferred; the leaving day stands in when no sale is recorded.
        if ((known?.LastSaleDay ?? known?.LeftOn) is not { } day) return string.Empty;
        return localiser.Text(DeviceCaptureStringKeys.SoldOn,
            Arguments(("date", formatter.BusinessDate(day))));
    }

    public void TakeNoticeAction()
    {
        // The notice stands for the form's one row, and the action acts on that same row.
        if (FormRow is { } row) TakeAction(row);
    }

    /// <summary>
    /// Puts the rows away into the hosted document: collects them, closes the panel and hands
    /// them to the host. False when nothing could be put away.
    /// </summary>
    public async Task<bool> PutAsync()
    {
        if (!isOpen || host is not { } document) return false;

        // Collection can refuse; the panel then stays open with the footer saying why.
        var settled = await CollectAsync();
        if (settled is null) return false;

        // Closed before the host is told, so the host may begin a new capture from its handler.
        Close();
        await document.Confirmed.Invoke(settled);
        return true;
    }

    /// <summary>
    /// Checks the fields and codes and gathers the ready rows; null, with the footer saying why,
    /// when anything stands in the way.
    /// </summary>
    internal async Task<DeviceCaptureResult?> CollectAsync()
    {
        if (!isOpen || host is not { } document) return null;

        refusal = string.Empty;
        // Whatever is still in the scan box becomes a row first.
        PromoteScan();

        // Both checks always run, so every field and every warranty box gets its mark in one
        // press.
        var affixed = CheckFields();
        var warrantied = CheckWarranty();
        if (!(affixed && warrantied))
        {
            Settle();
            return null;
        }

        // A customer's row still missing something it must give is refused, and named.
        if (MissingReason is { Length: > 0 } missing)
        {
            refusal = missing;
            Settle();
            return null;
        }

        // The judgement is awaited so the rows' states are current before the ready rows are
        // taken.
        await JudgeAsync();
        // The panel may have closed while the judgement ran.
        if (!isOpen) return null;

        var ready = Rows
            .Where(row => row.State is DeviceCaptureRowState.Ready or DeviceCaptureRowState.ReceivedAgain)
            .ToList();
        // Refusals are checked in order: an undecided row first, then a typed row still unjudged,
        // then nothing ready at all.
        if (Rows.Any(row => row.NeedsDecision))
            refusal = localiser.Text(DeviceCaptureStringKeys.NeedsDecision);
        else if (Rows.Any(row => !row.IsEmpty && row.State is DeviceCaptureRowState.Unchecked or DeviceCaptureRowState.Incomplete))
            refusal = localiser.Text(DeviceCaptureStringKeys.NeedsCodes);
        else if (ready.Count == 0)
            refusal = localiser.Text(DeviceCaptureStringKeys.NeedsDevice);
        if (refusal.Length > 0)
        {
            Settle();
            return null;
        }

        // Held, two-device and repeated rows are left out of the entries but counted for the host.
        var held = Rows.Count(row => row.State is DeviceCaptureRowState.Held
            or DeviceCaptureRowState.TwoDevices or DeviceCaptureRowState.Repeated);
        var entries = ready.Select(ToEntry).ToArray();
        var costs = ready.Select(CostOf).ToArray();
        // Null when no ready row has a cost, so the host can tell no costs from all-empty costs.
        return new DeviceCaptureResult(entries, held,
            costs.Any(cost => cost.HasValue) ? costs : null);
    }

    /// <summary>A row's cost: the cost it carried in when rows ask for none; otherwise its own
    /// figure, or else the shared cell's.</summary>
    private Money? CostOf(DeviceCaptureRowViewModel row)
    {
        // With no row cost cells shown, a row keeps whatever cost it came in with.
        if (!ShowsRowCosts) return row.CarriedCost;

        // A row's own figure wins; an empty one falls back to the shared cell, and both empty
        // gives null.
        return ReadMoney(row.CostField) ?? ReadMoney(CostField);
    }

    /// <summary>
    /// The form's one device as an entry. Null when the panel is closed or is not a form.
    /// </summary>
    internal DeviceUnitEntry? FormEntry() =>
        isOpen && FormRow is { } row ? ToEntry(row) : null;

    protected override void Resolve()
    {
        Words = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["condition_label"] = localiser.Text(DeviceStringKeys.LabelCondition),
            ["condition_name"] = localiser.Text(DeviceCaptureStringKeys.ConditionName),
            ["condition_hint"] = localiser.Text(DeviceCaptureStringKeys.ConditionHint),
            ["required"] = localiser.Text(CommonStringKeys.Required),
            ["number"] = localiser.Text(AddDevicesStringKeys.ColumnNumber),
            ["serial"] = localiser.Text(DeviceCaptureStringKeys.ColumnSerial),
            ["second"] = SecondHeader,
            ["second_hint"] = localiser.Text(DeviceCaptureStringKeys.ImeiHint),
            ["known_locked"] = localiser.Text(DeviceCaptureStringKeys.KnownLocked),
            ["sold_for"] = localiser.Text(DeviceCaptureStringKeys.SoldFor),
            ["rows_name"] = localiser.Text(DeviceCaptureStringKeys.RowsName),
            ["scan_next"] = localiser.Text(AddDevicesStringKeys.ScanNext),
            ["price"] = localiser.Text(SerialPageStringKeys.FieldPrice),
            ["price_hint"] = localiser.Text(DeviceCaptureStringKeys.PriceHint),
            ["min_price"] = localiser.Text(AddDevicesStringKeys.FieldMinPrice),
            ["cost"] = localiser.Text(DeviceCaptureStringKeys.CostLabel),
            ["cost_hint"] = localiser.Text(DeviceCaptureStringKeys.CostHint),
            ["cost_batch_hint"] = localiser.Text(DeviceCaptureStringKeys.CostBatchHint),
            ["battery"] = localiser.Text(DeviceStringKeys.LabelBatteryHealth),
            ["battery_hint"] = localiser.Text(DeviceCaptureStringKeys.BatteryHint),
            ["cycles"] = localiser.Text(DeviceStringKeys.LabelBatteryCycles),
            ["percent"] = localiser.Text(AddDevicesStringKeys.PercentMark),
            ["pta"] = localiser.Text(DeviceStringKeys.LabelPtaApproved),
            ["pta_hint"] = localiser.Text(DeviceCaptureStringKeys.PtaHint),
            ["carrier"] = localiser.Text(DeviceStringKeys.LabelCarrierLocked),
            ["carrier_hint"] = localiser.Text(DeviceCaptureStringKeys.CarrierHint),
            ["locks"] = localiser.Text(DeviceCaptureStringKeys.Locks),
            ["locks_hint"] = localiser.Text(DeviceCaptureStringKeys.LocksHint),
            ["faults"] = localiser.Text(DeviceCaptureStringKeys.FaultsLabel),
            ["faults_placeholder"] = localiser.Text(DeviceCaptureStringKeys.FaultsPlaceholder),
            ["own_condition"] = localiser.Text(DeviceCaptureStringKeys.OwnCondition),
            ["same_as_line"] = localiser.Text(DeviceCaptureStringKeys.SameAsLine),
            ["link_remove"] = localiser.Text(DeviceCaptureStringKeys.LinkRemove),
            ["cancel"] = localiser.Text(DeviceCaptureStringKeys.Cancel),
            ["key_escape"] = localiser.Text(DeviceCaptureStringKeys.KeyEscape),
            ["key_enter"] = localiser.Text(DeviceCaptureStringKeys.KeyEnter),
            ["serial_name"] = localiser.Text(DeviceCaptureStringKeys.ColumnSerial),
            ["close"] = localiser.Text(ModalStringKeys.Close),
        };

        var form = host?.Shape == DeviceCaptureShape.Form;
        Title = host is null ? string.Empty : localiser.Text(form ? DeviceCaptureStringKeys.TitleForm : DeviceCaptureStringKeys.TitleTable);
        // The subtitle names the cost only when the host gives a non-empty cost sentence.
        Subtitle = host is { CostSentence: { Length: > 0 } cost }
            ? localiser.Text(DeviceCaptureStringKeys.SubtitleWithCost,
                Arguments(("product", host.ProductName), ("cost", cost)))
            : host?.ProductName ?? string.Empty;
        CostText = host?.CostFigure ?? string.Empty;
        // A second dictionary copies the first and adds the customer and warranty words.
        Words = new Dictionary<string, string>(Words, StringComparer.Ordinal)
        {
            ["price_note"] = localiser.Text(DeviceFromCustomerStringKeys.PriceNote),
            ["warranty_heading"] = localiser.Text(DeviceWarrantyStringKeys.Heading),
            ["warranty_left"] = localiser.Text(DeviceWarrantyStringKeys.Left),
            ["warranty_left_hint"] = localiser.Text(DeviceWarrantyStringKeys.LeftHint),
        };

        // On the form, the covers also given at sale are worked out for the row's own condition.
        var form_ = FormRow;
        // On the form the covers given at sale follow the row's condition; on the table the shared
        // ask's list is used.
        var also = form_ is null
            ? warrantyAsk.AlsoGivenAtSale
            : DeviceWarranty.GivenAtSaleTo(productCovers, true,
                form_.ConditionOverride?.Value ?? selectedCondition.Value);
        // Shown only on the form, when the row shows the warranty and some cover is given at sale.
        WarrantyAlso = form_ is { ShowsWarranty: true } && also.Count > 0
            ? localiser.Text(form_.PrefilledFrom is null
                ? DeviceWarrantyStringKeys.AlsoAtSale
                : DeviceWarrantyStringKeys.AlsoAtNextSale,
                Arguments(("covers", DeviceWarrantyWords.Join(also.Select(cover => DeviceWarrantyWords.CoverText(localiser, cover))))))
            : string.Empty;
        // Names the sale the prefilled ends came from and each cover's end day.
        WarrantyNotice = FormRow is { PrefilledFrom: { } start, PrefilledEnds.Count: > 0 } warranted
            ? localiser.Text(DeviceWarrantyStringKeys.Prefilled,
                Arguments(("date", formatter.BusinessDate(start)),
                    ("covers", DeviceWarrantyWords.Join(warranted.PrefilledEnds.Select(pair =>
                        localiser.Text(DeviceWarrantyStringKeys.PrefilledCover,
                            Arguments(("name", DeviceWarrantyWords.NameOf(localiser, pair.Key)),
                                ("date", formatter.BusinessDate(pair.Value)))))))))
            : string.Empty;
        Notify(nameof(WarrantyAlso));
        Notify(nameof(HasWarrantyAlso));
        Notify(nameof(WarrantyNotice));
        Notify(nameof(HasWarrantyNotice));

        // Recount here keeps the summary and notices in the current language after a resolve.
        Recount();
    }

    private bool DefaultsPta => host?.DefaultsPtaApproved ?? false;

    /// <summary>
    /// Carried in only when every existing line gives the same one — a split batch would be
    /// wrong either way, and the line is not asking what a line's fields cannot answer.
    /// </summary>
    private void ShareCommon(
        IReadOnlyList<DeviceUnitEntry> entries,
        Func<DeviceUnitEntry, Money?> read,
        InputField batch,
        Func<DeviceCaptureRowViewModel, InputField> own)
    {
        // Nothing is shared unless the first entry gives a figure and every other entry gives the
        // same in scaled units.
        if (read(entries[0]) is not { } common) return;
        if (entries.Any(entry => read(entry) is not { } value || value.ScaledUnits != common.ScaledUnits)) return;

        batch.Text = formatter.Editable(common);
        // Left in place, the rows' own boxes would override the figure the cell is now showing.
        for (var n = 0; n < entries.Count && n < Rows.Count; n++)
            own(Rows[n]).Text = string.Empty;
    }

    /// <summary>Puts codes in a row's boxes, split between the serial and second boxes.</summary>
    private void FillCodes(DeviceCaptureRowViewModel row, IReadOnlyList<DeviceCode> codes)
    {
        var ordered = codes.ToArray();
        var serials = ordered.Where(code =>
            code.Kind == DeviceCodeKind.SerialNumber || !CarriesTheSecondColumn(code)).ToArray();
        var seconds = ordered.Where(code =>
            code.Kind != DeviceCodeKind.SerialNumber && CarriesTheSecondColumn(code)).ToArray();
        // A device that must give a serial but carries only an IMEI has its first IMEI shown as
        // the serial as well.
        if (NeedsSerial && serials.Length == 0 && seconds.Length > 0 && seconds[0].Kind == DeviceCodeKind.Imei)
            serials = new[] { seconds[0] };
        row.SerialField.Text = string.Join(", ", serials.Select(code => code.Code));
        row.SecondField.Text = string.Join(", ", seconds.Select(code => code.Code));
    }

    /// <summary>
    /// Fills a row from an existing entry: its codes split between the serial and second boxes,
    /// its battery, note, prices and facts, its condition where it differs from the line's, and
    /// the unit it takes back in, if any.
    /// </summary>
    private void Fill(DeviceCaptureRowViewModel row, DeviceUnitEntry entry)
    {
        FillCodes(row, entry.Codes);
        row.BatteryField.Text = entry.BatteryHealthPercent is { } health
            ? formatter.Count(health) : string.Empty;
        row.CyclesField.Text = entry.BatteryCycleCount is { } cycles
            ? formatter.Count(cycles) : string.Empty;
        row.NoteField.Text = entry.ConditionNote ?? string.Empty;
        row.PriceField.Text = entry.SellingPrice is { } sell ? formatter.Editable(sell) : string.Empty;
        // A line's floor carried back in, the way its price is.
        row.MinPriceField.Text = entry.MinPrice is { } low ? formatter.Editable(low) : string.Empty;
        // With no recorded answer, PTA follows the host's default and the carrier and locks
        // answers start as no.
        row.Pta = entry.Facts?.PtaApproved ?? DefaultsPta;
        row.Carrier = entry.Facts?.CarrierLocked ?? false;
        row.LocksCleared = entry.Facts?.LocksCleared ?? false;

        if (entry.Facts is { CoverEnds.Count: > 0 } facts) row.RememberEnds(facts.CoverEnds);
        if (entry.Facts is { CoverStarts.Count: > 0 } started) row.RememberStarts(started.CoverStarts);
        // Only a condition that differs from the line's becomes an override.
        if (entry.Condition is { } condition && condition != selectedCondition.Value)
            row.ConditionOverride = Conditions.First(each => each.Value == condition);

        if (entry.ReadmitSerialUid is { } readmitted) row.SetReadmit(readmitted);
    }

    private void OnRowChanged(object? sender, bool codeChanged)
    {
        if (sender is not DeviceCaptureRowViewModel row) return;

        changed = true;
        if (codeChanged)
        {
            var codes = row.Codes(SecondKind);
            // The unit being taken back in stays only while one of its own codes is still typed.
            if (!(row.ReadmitUid is { } readmitted &&
                  row.ReadmitCodes.Count > 0 &&
                  codes.Any(code => row.ReadmitCodes.Contains(code.Code))))
            {
                row.ClearReadmit();
            }

            // A finding about the old codes is not an answer about the new ones.
            row.SetCodeLines(Array.Empty<DeviceCodeLineView>(), Array.Empty<DeviceCodeLineView>());
            // A row with no codes left cannot be checked, so it is Incomplete rather than
            // Unchecked.
            row.SetState(codes.Count == 0 ? DeviceCaptureRowState.Incomplete : DeviceCaptureRowState.Unchecked,
                string.Empty, StatusTone.Neutral);
        }
        Flags(row);
        Recount();
    }

    /// <summary>Recomputed per row on every change, not once at Begin: a row can carry a
    /// condition of its own.</summary>
    private void Flags(DeviceCaptureRowViewModel row)
    {
        var condition = row.ConditionOverride?.Value ?? selectedCondition.Value;
        var sealedUnit = condition == DeviceCondition.NewSealed;

        row.ShowsSecond = ShowsSecond;
        // An IMEI typed in the serial box already meets the IMEI need, so the second box is then
        // optional.
        row.SecondField.IsRequired = NeedsSecond &&
            (SecondKind != DeviceCodeKind.Imei || !row.SerialHoldsImei());
        row.ShowsConditionFacts = !sealedUnit && spec.Asks(DeviceFactKey.BatteryHealth);
        row.ShowsPta = asksPta && spec.Asks(DeviceFactKey.PtaApproved);
        row.ShowsCarrier = spec.Asks(DeviceFactKey.CarrierLocked);
        row.ShowsLocks = !sealedUnit && spec.Asks(DeviceFactKey.LocksCleared);
        // Locks must be answered only from a customer, and only where the question is shown.
        row.LocksRequired = FromCustomer && row.ShowsLocks;
        row.ShowsNote = !sealedUnit;
        row.PricedPerDevice = !sealedUnit;

        // Warranty ends are asked only when the product asks for any and the row's condition
        // means a warranty may already have started; otherwise whatever was typed is taken back.
        var startable = DeviceWarranty.WarrantyAlreadyStarted(condition);
        var arrived = warrantyAsk.AsksAnything && startable;
        row.IsForm = host?.Shape == DeviceCaptureShape.Form;
        // When the product asks for covers but this condition cannot have a warranty under way,
        // typed ends are cleared so they are not carried.
        if (warrantyAsk.AsksAnything && !arrived)
        {
            if (row.WarrantyLeft || row.HasEnds)
            {
                row.WarrantyLeft = false;
                row.ClearEnds();
            }
        }
        // A condition under which a warranty may already have started asks for no start days.
        if (startable && row.HasStarts) row.ClearStarts();
        row.ShowsWarranty = arrived;
        row.ShowsStarted = warrantyAsk.AsksStart && !startable;
    }

    /// <summary>
    /// Reads the product's warranty covers on a background thread and builds the boxes that ask
    /// for them. Does nothing when no reader is wired in.
    /// </summary>
    private async Task LoadWarrantyAsync(Guid productUid, int mine)
    {
        if (coversOf is null) return;
        IReadOnlyList<WarrantyCover> covers;
        // Read off the UI thread; a failure other than cancellation leaves the covers unasked.
        try { covers = await Task.Run(() => coversOf(productUid)); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed read leaves the covers unasked.
            return;
        }
        // The panel may have closed or opened for another product meanwhile.
        if (mine != version || !isOpen) return;

        productCovers = covers;
        warrantyAsk = DeviceWarranty.AskedAtIntake(covers, true);
        BuildBoxes();
    }

    /// <summary>
    /// Builds each row's warranty boxes once the product's covers are known, and offers a unit
    /// being taken back in its old covers.
    /// </summary>
    private void BuildBoxes()
    {
        foreach (var row in Rows)
        {
            // Rebuilt for every row since the boxes depend on today and the product's covers.
            row.SetCoverBoxes(DeviceWarrantyWords.Boxes(localiser, formatter, warrantyAsk.Asked, today()));
            row.SetStartBoxes(DeviceWarrantyWords.StartBoxes(localiser, formatter,
                warrantyAsk.StartableAtIntake, today()));
            Flags(row);
            // A row judged before the covers were known is offered them now.
            if (row.Verdict?.Device is { } device) OfferToReadmitted(row, device);
        }
        Resolve();
        Notify(string.Empty);
    }

    public string WarrantyAlso { get; private set; } = string.Empty;

    public bool HasWarrantyAlso => WarrantyAlso.Length > 0;

    public string WarrantyNotice { get; private set; } = string.Empty;

    public bool HasWarrantyNotice => WarrantyNotice.Length > 0;

    /// <summary>
    /// Re-applies the line's condition and the type's columns to every row and announces the
    /// columns again.
    /// </summary>
    private void ApplyColumns()
    {
        foreach (var row in Rows) Flags(row);

        Notify(nameof(ShowsSecond));
        Notify(nameof(SerialsAreSeveral));
        Notify(nameof(SecondIsSeveral));
        Notify(nameof(SecondKind));
        Notify(nameof(SecondHeader));
        Notify(nameof(SerialWidth));
        Notify(nameof(ShowsConditionFacts));
        Notify(nameof(ShowsPta));
        Notify(nameof(ShowsCarrier));
        Notify(nameof(ShowsLocks));
        Notify(nameof(ShowsNote));
        Notify(nameof(ShowsCost));
        Resolve();
        Notify(string.Empty);
    }

    private async Task RunJudgeLoopAsync()
    {
        do
        {
            // Cleared before the round, not after, so an ask that arrives while this round awaits
            // is not lost.
            judgeAgain = false;
            await JudgeOnceAsync();
        }
        while (judgeAgain);
    }

    private async Task JudgeOnceAsync()
    {
        // Taken at the start; any await below compares against it, and a Close or a new Begin in
        // between makes the round drop its results.
        var mine = version;
        // Codes on the document's other lines are seeded first, so a row repeating one of them is
        // marked Repeated rather than sent to the check.
        var seen = new HashSet<string>(host?.OtherLines ?? Array.Empty<string>(), StringComparer.Ordinal);
        var items = new List<(DeviceCaptureRowViewModel Row, IReadOnlyList<DeviceCode> Codes)>();

        foreach (var row in Rows)
        {
            var codes = row.Codes(SecondKind);
            if (codes.Count == 0)
            {
                row.SetState(DeviceCaptureRowState.Incomplete, string.Empty, StatusTone.Neutral);
                continue;
            }

            // A code given twice on one customer's device is named on the box that holds it.
            if (FromCustomer && row.RepeatedCode(SecondKind) is { } repeated)
            {
                var mark = new DeviceCodeLineView(
                    localiser.Text(DeviceFromCustomerStringKeys.LineRepeated,
                        Arguments(("code", repeated))), IsProblem: true);
                // The repeat mark goes on the second box when the repeated code is typed there,
                // else on the serial box.
                var serialCodes = row.ShowsSecond &&
                    DeviceCodes.Parse(SecondKind, row.SecondField.Text).Codes.Any(code => code.Code == repeated);
                row.SetCodeLines(serialCodes ? [] : new[] { mark }, serialCodes ? new[] { mark } : []);
                row.SetState(DeviceCaptureRowState.Repeated,
                    localiser.Text(DeviceCaptureStringKeys.PillTwice), StatusTone.Danger, null,
                    localiser.Text(DeviceFromCustomerStringKeys.LineRepeatedOnDevice));
                continue;
            }

            // Twice in this panel, or on the document's other lines, is one device twice.
            if (codes.Any(code => !seen.Add(code.Code)))
            {
                row.SetState(DeviceCaptureRowState.Repeated, localiser.Text(DeviceCaptureStringKeys.PillTwice),
                    StatusTone.Danger, null, localiser.Text(DeviceCaptureStringKeys.Twice),
                    string.Empty, localiser.Text(DeviceCaptureStringKeys.LinkRemove));
                continue;
            }

            // Only rows not yet judged are asked about.
            if (row.State is DeviceCaptureRowState.Unchecked or DeviceCaptureRowState.Incomplete)
                items.Add((row, codes));
        }

        if (items.Count == 0)
        {
            Recount();
            return;
        }

        // Marked Checking at once so every row shows progress while the check runs off the UI
        // thread.
        foreach (var (row, _) in items)
            row.SetState(DeviceCaptureRowState.Unchecked, localiser.Text(AddDevicesStringKeys.StatusChecking),
                StatusTone.Neutral);
        Notify(nameof(ShowsFormStatus));

        // All rows' codes go in one call, in row order; the verdicts are split back by each row's
        // code count, so the order must be kept.
        var flat = items.SelectMany(item => item.Codes).ToList();
        GuardedOutcome<IReadOnlyList<DeviceCodeVerdict>> outcome;
        try
        {
            // Thrown as InvalidOperationException when no one is signed in, caught below.
            var who = actors.BeginActionAs();
            outcome = await Task.Run(() => check.InvokeAsync(who, flat));
        }
        catch (InvalidOperationException)
        {
            // Nobody is signed in; without this every row would keep saying Checking.
            Failed();
            return;
        }

        if (mine != version || !isOpen) return;

        // A verdict list of a different length could not be split back to rows, so it is treated
        // as a failed check.
        if (outcome.Verdict != GuardVerdict.Executed || outcome.Result is not { } verdicts ||
            verdicts.Count != flat.Count)
        {
            Failed();
            return;
        }

        // Split the verdicts back into rows.
        var index = 0;
        var judged = new List<(DeviceCaptureRowViewModel Row, DeviceCodeVerdict[] Verdicts, DeviceCodeAssessment Assessment)>();
        foreach (var (row, codes) in items)
        {
            // Example: rows with 2, 1 and 2 codes take verdicts 0–1, 2 and 3–4.
            var chunk = verdicts.Skip(index).Take(codes.Count).ToArray();
            index += codes.Count;
            judged.Add((row, chunk, DeviceCodeAssessment.Assess(chunk)));
        }

        // The records of the devices the codes lead to, read once for the whole batch.
        IReadOnlyDictionary<Guid, DeviceConflictFacts> facts = new Dictionary<Guid, DeviceConflictFacts>();
        var uids = judged.SelectMany(item => item.Assessment.Devices).Select(device => device.Uid).Distinct().ToArray();
        if (uids.Length > 0 && names is not null)
        {
            try
            {
                // A failed read leaves the facts empty; rows are still judged, only without the
                // names, places and dates.
                facts = await Task.Run(() => names.Read(uids));
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { }
            // Checked again because this await also gives the panel time to close or reopen.
            if (mine != version || !isOpen) return;
        }

        foreach (var (row, chunk, assessment) in judged)
        {
            // A row whose codes changed while the check ran is left for one more round.
            if (!row.Codes(SecondKind).Select(code => (code.Kind, code.Code)).SequenceEqual(
                    items.First(item => ReferenceEquals(item.Row, row)).Codes.Select(code => (code.Kind, code.Code))))
            {
                judgeAgain = true;
                continue;
            }

            if (FromCustomer)
            {
                // Findings are split by box: a code typed in the serial box gets its lines there,
                // others under the second box.
                var serialCodes = new HashSet<string>(
                    DeviceCodes.Parse(DeviceCodeKind.SerialNumber, row.SerialField.Text).Codes.Select(code => code.Code),
                    StringComparer.Ordinal);
                row.SetCodeLines(LinesOf(assessment, serialCodes, facts, serialBox: true),
                    LinesOf(assessment, serialCodes, facts, serialBox: false));
            }

            if (assessment.Form == DeviceFormStanding.TwoDevices)
            {
                // A row leading to two units has no single record to show.
                row.Known = null;
                row.SetState(DeviceCaptureRowState.TwoDevices,
                    localiser.Text(DeviceFromCustomerStringKeys.PillTwoDevices), StatusTone.Danger,
                    chunk.FirstOrDefault(verdict => verdict.Device is not null),
                    TwoDevicesSentence(assessment, facts), string.Empty,
                    localiser.Text(DeviceCaptureStringKeys.LinkRemove));
                continue;
            }

            var onShelf = chunk.FirstOrDefault(verdict =>
                verdict.Kind is DeviceCodeVerdictKind.Held && verdict.Device is not null);
            // A unit that left stock leads only when none of the codes is on the shelf.
            var departed = chunk.FirstOrDefault(verdict =>
                verdict.Kind is DeviceCodeVerdictKind.Left && verdict.Device is not null);
            // A code on the shelf outranks one that left: the row is Held even when another of its
            // codes leads to a departed unit.
            var lead = onShelf ?? departed;
            // No unit behind any code means the device is new to stock.
            if (lead?.Device is not { } device)
            {
                row.SetState(DeviceCaptureRowState.Ready, localiser.Text(AddDevicesStringKeys.StatusReady),
                    StatusTone.Positive, chunk.FirstOrDefault());
                continue;
            }

            facts.TryGetValue(device.Uid, out var read);
            row.Known = read;

            if (lead.Kind == DeviceCodeVerdictKind.Held)
            {
                row.SetState(DeviceCaptureRowState.Held, localiser.Text(DeviceCaptureStringKeys.PillHeld),
                    StatusTone.Danger, lead, HeldSentence(read),
                    localiser.Text(DeviceCaptureStringKeys.LinkOpen),
                    localiser.Text(DeviceCaptureStringKeys.LinkRemove));
                continue;
            }

            // The unit this row is already taking back in.
            if (row.ReadmitUid == device.Uid)
            {
                row.RememberReadmitCodes(device.Codes);
                row.SetState(DeviceCaptureRowState.ReceivedAgain,
                    localiser.Text(DeviceCaptureStringKeys.PillAgain), StatusTone.Info, lead);
                OfferToReadmitted(row, device);
                continue;
            }

            // Any other unit that left stock: shown, with the choice to take it back in.
            row.SetState(DeviceCaptureRowState.Left, localiser.Text(DeviceCaptureStringKeys.PillLeft),
                StatusTone.Warn, lead, LeftSentence(device.State, read),
                localiser.Text(DeviceCaptureStringKeys.LinkAgain),
                localiser.Text(DeviceCaptureStringKeys.LinkRemove));
        }

        Recount();
    }

    /// <summary>
    /// The findings a code box shows, in the order the assessment holds them.
    /// </summary>
    private List<DeviceCodeLineView> LinesOf(DeviceCodeAssessment assessment, HashSet<string> serialCodes,
        IReadOnlyDictionary<Guid, DeviceConflictFacts> facts, bool serialBox)
    {
        var lines = new List<DeviceCodeLineView>();
        foreach (var line in assessment.Lines)
        {
            // Each box shows only the lines for the codes typed in it.
            if (serialCodes.Contains(line.Code.Code) != serialBox) continue;

            var code = line.Code.Code;
            var device = line.Device is { } landed ? DeviceNamed(landed, facts) : string.Empty;
            lines.Add(line.Standing switch
            {
                DeviceCodeStanding.New =>
                    new DeviceCodeLineView(localiser.Text(DeviceFromCustomerStringKeys.LineNew,
                        Arguments(("code", code))), IsProblem: false),
                DeviceCodeStanding.ThisDevice =>
                    new DeviceCodeLineView(localiser.Text(DeviceFromCustomerStringKeys.LineThis,
                        Arguments(("code", code))), IsProblem: false),
                DeviceCodeStanding.NewCode =>
                    new DeviceCodeLineView(localiser.Text(DeviceFromCustomerStringKeys.LineNewCode,
                        Arguments(("code", code))), IsProblem: false),
                DeviceCodeStanding.HeldByAnother =>
                    new DeviceCodeLineView(localiser.Text(DeviceFromCustomerStringKeys.LineHeld,
                        Arguments(("code", code), ("device", device))), IsProblem: true),
                DeviceCodeStanding.OfAnotherDevice =>
                    new DeviceCodeLineView(localiser.Text(DeviceFromCustomerStringKeys.LineOther,
                        Arguments(("code", code), ("device", device))), IsProblem: true),
                _ => new DeviceCodeLineView(localiser.Text(DeviceFromCustomerStringKeys.LineRepeated,
                    Arguments(("code", code))), IsProblem: true),
            });
        }
        return lines;
    }

    /// <summary>
    /// What identifies a unit in a finding: its code, its state and, where its record has one, its
    /// product.
    /// </summary>
    private string DeviceNamed(Serial device, IReadOnlyDictionary<Guid, DeviceConflictFacts> facts)
    {
        var state = localiser.Text(SerialRefusals.StateKey(device.State));
        return facts.TryGetValue(device.Uid, out var read) && read.ProductName.Length > 0
            ? localiser.Text(DeviceFromCustomerStringKeys.DeviceNamed,
                Arguments(("product", read.ProductName), ("code", device.SerialNo), ("state", state)))
            : localiser.Text(DeviceFromCustomerStringKeys.DeviceCoded,
                Arguments(("code", device.SerialNo), ("state", state)));
    }

    /// <summary>
    /// Names the two devices the row's codes lead to.
    /// </summary>
    private string TwoDevicesSentence(DeviceCodeAssessment assessment,
        IReadOnlyDictionary<Guid, DeviceConflictFacts> facts) =>
        localiser.Text(DeviceFromCustomerStringKeys.TwoDevices,
            Arguments(("first", DeviceNamed(assessment.Devices[0], facts)),
                ("second", DeviceNamed(assessment.Devices[1], facts))));

    private void Failed()
    {
        refusal = localiser.Text(DeviceCaptureStringKeys.CheckFailed);
        // Rows left at Checking return to a plain Unchecked so the next press judges them again.
        foreach (var row in Rows.Where(row => row.State == DeviceCaptureRowState.Unchecked))
            row.SetState(DeviceCaptureRowState.Unchecked, string.Empty, StatusTone.Neutral);
        Settle();
    }

    /// <summary>
    /// What a held row says: where the unit is, when it came in and, where known, from whom.
    /// </summary>
    private string HeldSentence(DeviceConflictFacts? read)
    {
        if (read is null) return localiser.Text(DeviceCaptureStringKeys.HeldShort);

        var when = read.CameInOn is { } day ? formatter.BusinessDate(day) : localiser.Text(DeviceStringKeys.AnswerNotRecorded);
        return read.SupplierName.Length > 0
            ? localiser.Text(DeviceCaptureStringKeys.HeldFrom,
                Arguments(("where", read.LocationName), ("date", when), ("supplier", read.SupplierName)))
            : localiser.Text(DeviceCaptureStringKeys.Held,
                Arguments(("where", read.LocationName), ("date", when)));
    }

    /// <summary>
    /// What a departed unit's notice leads with, named by how it left.
    /// </summary>
    private string LeftSentence(SerialState state, DeviceConflictFacts? read)
    {
        if (read is null) return localiser.Text(DeviceConflictStringKeys.LeftUnknown);
        return DeviceConflictSentences.LeftLead(localiser, formatter, state, read);
    }

    private void Recount()
    {
        // A row counts as scanned once it has text or has moved past Incomplete.
        var scanned = Rows.Count(row => !row.IsEmpty || row.State != DeviceCaptureRowState.Incomplete);
        var ready = ReadyCount;
        var held = Rows.Count(row => row.State == DeviceCaptureRowState.Held);
        var walked = Rows.Count(row => row.State == DeviceCaptureRowState.Left);
        var twice = Rows.Count(row => row.State == DeviceCaptureRowState.Repeated);

        // The counts are of rows, not of codes.
        var summary = new List<string>
        {
            localiser.Text(DeviceCaptureStringKeys.SummaryCounts,
                Arguments(("scanned", formatter.Count(scanned)), ("ready", formatter.Count(ready)))),
        };
        if (held > 0) summary.Add(localiser.Text(DeviceCaptureStringKeys.SummaryHeld,
            Arguments(("count", formatter.Count(held)))));
        if (walked > 0) summary.Add(localiser.Text(DeviceCaptureStringKeys.SummaryLeft,
            Arguments(("count", formatter.Count(walked)))));
        if (twice > 0) summary.Add(localiser.Text(DeviceCaptureStringKeys.SummaryTwice,
            Arguments(("count", formatter.Count(twice)))));

        // Against an ordered quantity, the summary also says how many remain or are over.
        var spoken = scanned == 0 ? localiser.Text(DeviceCaptureStringKeys.SummaryNone)
            : string.Join(" · ", summary) + ".";
        // Example: 10 ordered, 7 ready gives 3 remaining; 12 ready gives 2 over.
        if (scanned > 0 && host?.Ordered is { } ordered)
            spoken = spoken + " " + (ready < ordered
                ? localiser.Text(DeviceCaptureStringKeys.SummaryStay,
                    Arguments(("ordered", formatter.Count(ordered)),
                        ("rest", formatter.Count(ordered - ready))))
                : ready == ordered
                    ? localiser.Text(DeviceCaptureStringKeys.SummaryAll,
                        Arguments(("ordered", formatter.Count(ordered))))
                    : localiser.Text(DeviceCaptureStringKeys.SummaryOver,
                        Arguments(("ordered", formatter.Count(ordered)),
                            ("over", formatter.Count(ready - ordered)))));

        Summary = spoken;
        // Plural picks the wording by the ready count; the form always says it puts one.
        PutLabel = host?.Shape == DeviceCaptureShape.Form
            ? localiser.Text(DeviceCaptureStringKeys.PutOne)
            : ready == 0
                ? localiser.Text(DeviceCaptureStringKeys.PutNone)
                : localiser.Plural(DeviceCaptureStringKeys.PutMany, ready, Arguments(("count", formatter.Count(ready))));
        if (host?.Shape == DeviceCaptureShape.Form)
        {
            // One device on its own, so its row speaks for it.
            var line = NoticeOf(FormRow);
            (NoticeLead, NoticeRest, NoticeTone, NoticeAction) = line;
        }
        else
        {
            (NoticeLead, NoticeRest, NoticeTone, NoticeAction) = (string.Empty, string.Empty, InlineNoticeTone.Positive, string.Empty);
        }
        Notify(nameof(Summary));
        Notify(nameof(PutLabel));
        Notify(nameof(CanPut));
        Notify(nameof(ReadyCount));
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
        Notify(nameof(MissingReason));
        Notify(nameof(FooterText));
        Notify(nameof(HasFooterText));
        Notify(nameof(NoticeLead));
        Notify(nameof(NoticeRest));
        Notify(nameof(NoticeTone));
        Notify(nameof(HasNotice));
        Notify(nameof(ShowsFormStatus));
        Notify(nameof(NoticeAction));
        Notify(nameof(HasNoticeAction));
    }

    /// <summary>
    /// What one row's state says in the form's notice: lead, rest, tone and action link.
    /// </summary>
    private (string Lead, string Remainder, InlineNoticeTone Tone, string Action) NoticeOf(
        DeviceCaptureRowViewModel? row) =>
        row?.State switch
        {
            DeviceCaptureRowState.Ready => (
                localiser.Text(DeviceCaptureStringKeys.NewLead),
                localiser.Text(DeviceCaptureStringKeys.NewRest),
                InlineNoticeTone.Positive, string.Empty),
            DeviceCaptureRowState.Held =>
                (row.Explanation, string.Empty, InlineNoticeTone.Danger,
                    localiser.Text(DeviceCaptureStringKeys.LinkOpen)),
            DeviceCaptureRowState.TwoDevices => (row.Explanation, string.Empty, InlineNoticeTone.Danger, string.Empty),
            DeviceCaptureRowState.Repeated when FromCustomer =>
                (row.Explanation, string.Empty, InlineNoticeTone.Danger, string.Empty),
            DeviceCaptureRowState.Left => (row.Explanation,
                localiser.Text(DeviceConflictStringKeys.LeftRest), InlineNoticeTone.Warning,
                localiser.Text(DeviceCaptureStringKeys.LinkAgain)),
            DeviceCaptureRowState.ReceivedAgain =>
                (row.StatusText, localiser.Text(DeviceConflictStringKeys.LeftRest), InlineNoticeTone.Info,
                    string.Empty),
            _ => (string.Empty, string.Empty, InlineNoticeTone.Positive, string.Empty),
        };

    /// <summary>
    /// Announces the refusal and the footer again.
    /// </summary>
    private void Settle()
    {
        Notify(nameof(Refusal));
        Notify(nameof(HasRefusal));
        Notify(nameof(FooterText));
        Notify(nameof(HasFooterText));
    }

    /// <summary>
    /// Checks every field on show — the line's prices and cost, and each typed row's codes, note,
    /// prices, cost and battery — and marks those a rule stands on.
    /// </summary>
    private bool CheckFields()
    {
        var queued = new List<InputField>();
        if (host?.Shape == DeviceCaptureShape.Form || BatchAsked)
        {
            queued.Add(PriceField);
            queued.Add(MinPriceField);
        }
        if (ShowsRowCosts) queued.Add(CostField);
        foreach (var row in Rows.Where(row => !row.IsEmpty))
        {
            queued.Add(row.SerialField);
            if (row.ShowsSecond) queued.Add(row.SecondField);
            queued.Add(row.NoteField);
            if (ShowsRowPrices)
            {
                queued.Add(row.PriceField);
                queued.Add(row.MinPriceField);
            }
            if (row.ShowsCostBox) queued.Add(row.CostField);
            if (row.ShowsConditionFacts)
            {
                queued.Add(row.BatteryField);
                queued.Add(row.CyclesField);
            }
        }

        return InputForm.Check(queued.ToArray());
    }

    /// <summary>
    /// Judges every warranty box asked about — the end days carried in and the start days given —
    /// and marks the ones a rule stands on. False when any is refused.
    /// </summary>
    private bool CheckWarranty()
    {
        var standing = true;
        var today = this.today();

        // Only typed rows that show end boxes and have some filled are checked.
        foreach (var row in Rows.Where(row => !row.IsEmpty && row.ShowsEnds && row.HasEnds))
        {
            // Every box is read before the row is judged as a whole.
            var carried = new Dictionary<string, DateOnly>(StringComparer.Ordinal);
            foreach (var box in row.CoverEnds)
            {
                box.Error = string.Empty;
                // An unreadable date refuses the row's box but the other boxes are still read, so
                // each gets its mark.
                if (!box.TryRead(out var end)) { box.Error = localiser.Text(InputStringKeys.NotADate); standing = false; continue; }
                if (end is { } value) carried[box.CoverName] = value;
            }
            var condition = row.ConditionOverride?.Value ?? selectedCondition.Value;
            // CheckCarried names the cover at fault; that name picks the box that shows the
            // refusal.
            var problem = DeviceWarranty.CheckCarried(productCovers,
                condition,
                carried, null, today, out var named);
            if (problem != DeviceWarrantyProblem.None)
            {
                var cover = DeviceWarranty.CoverFor(productCovers, named)
                    ?? productCovers.FirstOrDefault(each => string.Equals(each.Name.Trim(), named, StringComparison.Ordinal));
                var box = row.CoverEnds.FirstOrDefault(box => string.Equals(box.CoverName, named, StringComparison.Ordinal));
                if (box is not null)
                    box.Error = DeviceWarrantyWords.Refusal(localiser, formatter, problem, cover,
                        named, cover is null ? null : DeviceWarranty.MaxEnd(cover, today));
                standing = false;
            }
        }

        // The same for the start days given on rows that ask for them.
        foreach (var row in Rows.Where(row => !row.IsEmpty && row.ShowsStarted && row.HasStarts))
        {
            var starts = new Dictionary<string, DateOnly>(StringComparer.Ordinal);
            foreach (var box in row.CoverStarts)
            {
                box.Error = string.Empty;
                if (!box.TryRead(out var start)) { box.Error = localiser.Text(InputStringKeys.NotADate); standing = false; continue; }
                if (start is { } value) starts[box.CoverName] = value;
            }
            var problem = DeviceWarranty.CheckStarted(
                row.ConditionOverride?.Value ?? selectedCondition.Value,
                starts, today, out var named);
            if (problem != DeviceWarrantyProblem.None)
            {
                var box = row.CoverStarts.FirstOrDefault(box => string.Equals(box.CoverName, named, StringComparison.Ordinal));
                if (box is not null)
                    box.Error = DeviceWarrantyWords.Refusal(localiser, formatter, problem, null, named, null);
                standing = false;
            }
        }

        return standing;
    }

    /// <summary>
    /// Puts the line away untouched — rows, fields, condition, judgements and the document they
    /// were about all drop together, leaving nothing behind for the next panel.
    /// </summary>
    private void Close()
    {
        if (!isOpen) return;

        // Raised so a judgement or cover read still running sees a stale version and drops its
        // result.
        version++; // a worker still running has nothing left to land on
        isOpen = false;
        changed = false;
        // Cleared so a later Begin starts with no host and every Shows property reads false
        // meanwhile.
        host = null;

        Rows.Clear();
        productCovers = Array.Empty<WarrantyCover>();
        warrantyAsk = new DeviceWarrantyAsk([], [], null);
        ScanField.Clear();
        PriceField.Clear();
        MinPriceField.Clear();
        CostField.Clear();
        refusal = string.Empty;

        Resolve();
        Notify(string.Empty);
    }

    private string ConditionName(DeviceCondition value) => localiser.Text(value switch
    {
        DeviceCondition.NewSealed => DeviceStringKeys.ConditionNewSealed,
        DeviceCondition.NewOpenBox => DeviceStringKeys.ConditionNewOpenBox,
        DeviceCondition.Used => DeviceStringKeys.ConditionUsed,
        _ => DeviceStringKeys.ConditionRefurbished,
    });

    private static Dictionary<string, string> Arguments(params (string Key, string Value)[] pairs) =>
        pairs.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
}
