using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>The editor for one design — create or edit — with its preview.</summary>
/// <remarks>
/// <para>
/// The model drives the preview, not the shown list: every choice is drawn
/// through the printed run's own seam, so a picture can only say what the label
/// prints. Every choice redraws the picture.
/// </para>
/// </remarks>
[EditionFeature(Feature.Labels)]
public sealed class DesignEditorViewModel : LocalisedViewModel
{
    private static readonly LabelShownField[] ProductFields =
    [
        LabelShownField.Name, LabelShownField.GenericName, LabelShownField.Brand,
        LabelShownField.Category, LabelShownField.Variant, LabelShownField.Size,
    ];

    private static readonly LabelShownField[] PriceFields =
    [
        LabelShownField.Price, LabelShownField.Mrp, LabelShownField.PromoPrice,
        LabelShownField.PromoOff, LabelShownField.PromoUntil,
    ];

    private static readonly LabelShownField[] StockFields =
    [
        LabelShownField.Batch, LabelShownField.Expiry, LabelShownField.Manufactured,
    ];

    private static readonly LabelShownField[] ShopFields =
    [LabelShownField.ShopName, LabelShownField.ShopPhone, LabelShownField.Logo];

    private static readonly LabelShownField[] OtherFields =
    [
        LabelShownField.Sku, LabelShownField.Unit, LabelShownField.Warranty,
    ];

    private static readonly LabelShownField[] DeviceFields =
    [
        LabelShownField.Imei, LabelShownField.Serial, LabelShownField.DeviceFacts,
    ];

    private static readonly LabelShownField[] WeighedFields =
    [
        LabelShownField.NetWeight, LabelShownField.PricePerKg, LabelShownField.PackedOn,
        LabelShownField.BestBefore,
    ];

    private readonly DesignsServices services;
    private readonly DesignsWords words;
    private readonly List<TickRowViewModel> allTicks = new();

    private LabelDeviceFacts device = new(203, string.Empty, false);
    private Guid uid;
    private int revision = 1;
    private bool baselineIsDefault;
    private string baseline = string.Empty;

    private bool qrOn;
    private string name = string.Empty;
    private LabelFormat format = LabelFormat.Classic;
    private LabelStock stock = LabelStocks.Rolls[0];
    private LabelTextSize textSize = LabelTextSize.Medium;
    private LabelCodeValue barcodeValue = LabelCodeValue.Barcode;
    private LabelCodeValue qrValue = LabelCodeValue.Barcode;
    private string qrText = string.Empty;
    private string line = string.Empty;
    private string banner = string.Empty;
    private bool isSaving;
    private bool isOpen;
    private DesignChoice textSizeChoice;
    private DesignChoice barcodeChoice;
    private DesignChoice qrChoice;
    private DesignChoice qrFormatChoice;
    private DesignChoice sizeTextSizeChoice;
    private DesignChoice nameModeChoice;
    private Guid? sizeAttributeUid;
    private SizeFromChoice sizeFromChoice = null!;
    private IReadOnlyList<LabelSizeAttributeChoice> sizeAttributes = Array.Empty<LabelSizeAttributeChoice>();

    private LabelTextSize sizeTextSize = LabelTextSize.Large;
    private LabelNameMode nameMode = LabelNameMode.FullName;

    /// <summary>The longest QR text the editor lets you keep.</summary>
    public const int QrTextMaximum = 120;

    /// <summary>The rough length one printed line can hold, so a line never loses its start.</summary>
    public const int LineMaximum = 40;

    // Flight number and debounce.
    private int drawGeneration;
    private int scheduled;
    private LabelPicturePlan? picture;
    private string unavailable = string.Empty;
    private string codeHint = string.Empty;
    private string qrFormatHint = string.Empty;
    private string skuFixLine = string.Empty;
    private bool skuFixFits;
    private bool isDrawing;
    private Task drawTask = Task.CompletedTask;
    private Task drawingsOnThePool = Task.CompletedTask;
    private double zoom;

    /// <summary>Creates the editor with its services.</summary>
    public DesignEditorViewModel(
        DesignsServices services, DesignsWords words, PreviewSamples samples)
    {
        ArgumentNullException.ThrowIfNull(services);
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(samples);
        this.services = services;
        this.words = words;
        Samples = samples;
        Groups = new ObservableCollection<TickGroupViewModel>();
        Notes = new ObservableCollection<DesignNoteRow>();
        SizeFromChoices = new ObservableCollection<SizeFromChoice>();
        SizeTextSizes = new ObservableCollection<DesignChoice>();
        NameModes = new ObservableCollection<DesignChoice>();
        TextSizes = new ObservableCollection<DesignChoice>();
        BarcodeValues = new ObservableCollection<DesignChoice>();
        QrValues = new ObservableCollection<DesignChoice>();
        QrFormatValues = new ObservableCollection<DesignChoice>();
        Resolve();
    }

    /// <summary>Fires after a design is bound, carrying its Uid.</summary>
    public event EventHandler<Guid>? Saved;

    /// <summary>The fake data the preview and tick checks are drawn against.</summary>
    public PreviewSamples Samples { get; }

    /// <summary>The note under the product list reassuring that the data is made up.</summary>
    public string SampleNote => words.Text(BarcodeLabelsDesignsStringKeys.SampleNote);

    /// <summary>The field chooser, ticked fields first within each group.</summary>
    public ObservableCollection<TickGroupViewModel> Groups { get; }

    /// <summary>The notes under the preview.</summary>
    public ObservableCollection<DesignNoteRow> Notes { get; }

    /// <summary>The text sizes for the name and lines.</summary>
    public ObservableCollection<DesignChoice> TextSizes { get; }

    /// <summary>A size label's own choice to size its plate code from; the first is the default.</summary>
    public ObservableCollection<SizeFromChoice> SizeFromChoices { get; }

    /// <summary>Whether this format has a size pick to make.</summary>
    public bool ShowsSizeFrom => Info.Offers(LabelShownField.Size);

    /// <summary>The sizes the size picture's own plate is set in.</summary>
    public ObservableCollection<DesignChoice> SizeTextSizes { get; }

    /// <summary>Whether this format has a plate size to pick.</summary>
    public bool ShowsSizeCodeSize => format == LabelFormat.SizeCode;

    /// <summary>
    /// The size plate's own size. A label's picture shows it once at a time,
    /// so its own sizes drive the preview and not the design's.
    /// </summary>
    public DesignChoice? SizeTextSizeChoice
    {
        get => sizeTextSizeChoice;
        set
        {
            if (value is null || value == sizeTextSizeChoice)
                return;
            sizeTextSizeChoice = value;
            sizeTextSize = (LabelTextSize)value.Value;
            Notify();
            ChoicesChanged();
        }
    }

    /// <summary>The size choice's own heading.</summary>
    public string SizeCodeSizeLabel
        => words.Text(BarcodeLabelsDesignsStringKeys.CustomSizeCodeSize);

    /// <summary>What the size choice does.</summary>
    public string SizeCodeSizeHint
        => words.Text(BarcodeLabelsDesignsStringKeys.CustomSizeCodeSizeHint);

    /// <summary>Full name or main name's own words only.</summary>
    public ObservableCollection<DesignChoice> NameModes { get; }

    /// <summary>Whether this format has a name choice at all.</summary>
    public bool ShowsNameMode => Info.Offers(LabelShownField.Name);

    /// <summary>The full or the main name only.</summary>
    public DesignChoice? NameModeChoice
    {
        get => nameModeChoice;
        set
        {
            if (value is null || value == nameModeChoice)
                return;
            nameModeChoice = value;
            nameMode = (LabelNameMode)value.Value;
            Notify();
            ChoicesChanged();
        }
    }

    /// <summary>The Name field's own name, as much a field here as anywhere else.</summary>
    public string NameModeName => words.FieldName(LabelShownField.Name);

    /// <summary>Whether the name is being asked for at all.</summary>
    public bool NameModeEnabled
        => allTicks.Any(tick => tick.Field == LabelShownField.Name && tick.IsTicked);

    /// <summary>A label's own choice to size its plate size from.</summary>
    public SizeFromChoice? SizeFromSelection
    {
        get => sizeFromChoice;
        set
        {
            if (value is null || value == sizeFromChoice)
                return;
            sizeFromChoice = value;
            sizeAttributeUid = value.Uid;
            Notify();
            Notify(nameof(SizeFromArchivedNote));
            Notify(nameof(HasSizeFromArchivedNote));
            ChoicesChanged();
        }
    }

    /// <summary>The heading above the picker.</summary>
    public string SizeFromLabel => words.Text(BarcodeLabelsDesignsStringKeys.CustomSizeFrom);

    /// <summary>What the picker says it does.</summary>
    public string SizeFromHint => words.Text(BarcodeLabelsDesignsStringKeys.CustomSizeFromHint);

    /// <summary>A saved pick that can no longer be offered, said in plain words.</summary>
    public string SizeFromArchivedNote
    {
        get
        {
            if (sizeAttributeUid is not { } chosen)
                return string.Empty;
            var current = sizeAttributes.FirstOrDefault(each => each.Uid == chosen);
            return current is not null && current.IsArchived
                ? words.Text(
                    BarcodeLabelsDesignsStringKeys.CustomSizeFromArchived,
                    ("name", current.Name))
                : string.Empty;
        }
    }

    /// <summary>Whether the pick no longer reads as a size.</summary>
    public bool HasSizeFromArchivedNote => SizeFromArchivedNote.Length > 0;

    /// <summary>What the picker offers.</summary>
    /// <remarks>
    /// A pick the saved design names is kept even once archived, so the dialog
    /// says so rather than quietly reading as nothing was asked for.
    /// </remarks>
    public void SetSizeAttributes(IReadOnlyList<LabelSizeAttributeChoice> attributes)
    {
        ArgumentNullException.ThrowIfNull(attributes);
        sizeAttributes = attributes;
        BuildSizeFrom();
    }

    /// <summary>What a barcode holds.</summary>
    public ObservableCollection<DesignChoice> BarcodeValues { get; }

    /// <summary>What the QR holds.</summary>
    public ObservableCollection<DesignChoice> QrValues { get; }

    /// <summary>What a QR format's main picture holds.</summary>
    public ObservableCollection<DesignChoice> QrFormatValues { get; }

    /// <summary>The design's Uid, empty for a new one.</summary>
    public Guid Uid => uid;

    /// <summary>Whether this design has not been saved yet.</summary>
    public bool IsNew => uid == Guid.Empty;

    /// <summary>The format the design prints.</summary>
    public LabelFormat Format => format;

    /// <summary>The paper it prints on.</summary>
    public LabelStock Stock => stock;

    /// <summary>The format's own rules.</summary>
    public LabelFormatInfo Info => LabelFormatCatalogue.Of(format);

    /// <summary>The design's name.</summary>
    public string Name
    {
        get => name;
        set
        {
            var next = value ?? string.Empty;
            if (string.Equals(name, next, StringComparison.Ordinal))
                return;
            name = next;
            Notify();
            Dirty();
        }
    }

    /// <summary>One row of the size pair.</summary>
    public DesignChoice? TextSizeChoice
    {
        get => textSizeChoice;
        set
        {
            if (value is null || value == textSizeChoice)
                return;
            textSizeChoice = value;
            textSize = (LabelTextSize)value.Value;
            Notify();
            ChoicesChanged();
        }
    }

    /// <summary>What the barcode holds.</summary>
    public DesignChoice? BarcodeChoice
    {
        get => barcodeChoice;
        set
        {
            if (value is null || value == barcodeChoice)
                return;
            barcodeChoice = value;
            barcodeValue = (LabelCodeValue)value.Value;
            Notify();
            ChoicesChanged();
        }
    }

    /// <summary>What the QR holds.</summary>
    public DesignChoice? QrChoice
    {
        get => qrChoice;
        set
        {
            if (value is null || value == qrChoice)
                return;
            SetQrValue((LabelCodeValue)value.Value);
        }
    }

    /// <summary>
    /// What a QR format's main picture holds. Both controls share one choice,
    /// since a QR label has only the one picture to give it to.
    /// </summary>
    public DesignChoice? QrFormatChoice
    {
        get => qrFormatChoice;
        set
        {
            if (value is null || value == qrFormatChoice)
                return;
            SetQrValue((LabelCodeValue)value.Value);
        }
    }

    /// <summary>Whether a barcode format's picture carries a QR as well.</summary>
    public bool QrOn
    {
        get => qrOn;
        set
        {
            if (qrOn == value || !Info.HasBarcode)
                return;
            qrOn = value;
            Notify();
            Notify(nameof(QrHoldsDimmed));
            Notify(nameof(QrHoldsOpacity));
            Notify(nameof(ShowsQrNote));
            Notify(nameof(ShowsQrText));
            ChoicesChanged();
        }
    }

    /// <summary>The QR's own words.</summary>
    public string QrText
    {
        get => qrText;
        set
        {
            var next = value ?? string.Empty;
            if (string.Equals(qrText, next, StringComparison.Ordinal))
                return;
            qrText = next;
            Notify();
            ChoicesChanged();
        }
    }

    /// <summary>One free line a QR format's side prints.</summary>
    public string Line
    {
        get => line;
        set
        {
            var next = value ?? string.Empty;
            if (string.Equals(line, next, StringComparison.Ordinal))
                return;
            line = next;
            Notify();
            ChoicesChanged();
        }
    }

    /// <summary>Whether the barcode rows show at all.</summary>
    public bool HasBarcodeSection => Info.HasBarcode;

    /// <summary>Whether this is a QR format, whose one code is the QR.</summary>
    public bool IsQrFormat => Info.IsQrFormat;

    /// <summary>Whether this format's QR holds anything for the designer to choose.</summary>
    public bool ShowsQrSection => Info.AllowsQr;

    /// <summary>The opacity of the "holds" selectors, lowered while the QR is off.</summary>
    public double QrHoldsOpacity => qrOn ? 1.0 : 0.5;

    /// <summary>The reassurance under the switch, shown only while the QR is off.</summary>
    public bool ShowsQrNote => !qrOn;

    /// <summary>Whether the "holds" selector is dimmed — it has nothing to choose from with the QR off.</summary>
    public bool QrHoldsDimmed => !qrOn;

    /// <summary>Whether the QR's own words field applies.</summary>
    public bool ShowsQrText => Info.AllowsQr && (qrOn || Info.IsQrFormat) && qrValue == LabelCodeValue.Text;

    /// <summary>What else could not be wired up, or empty.</summary>
    public string Banner => banner;

    /// <summary>Whether there is something in the banner.</summary>
    public bool HasBanner => banner.Length > 0;

    /// <summary>Whether a save is running, which locks the editor for its length.</summary>
    public bool IsSaving => isSaving;

    /// <summary>Whether the design differs from the one on file.</summary>
    public bool IsDirty => !string.Equals(Key(), baseline, StringComparison.Ordinal);

    /// <summary>The paper's size in millimetres, for the line beside its name.</summary>
    public string PaperSize => words.SizeMm(stock);

    /// <summary>The paper's name on its own.</summary>
    public string PaperName => words.StockName(stock);

    /// <summary>The format's name.</summary>
    public string FormatName => words.FormatName(format);

    /// <summary>The caption above the format's own name.</summary>
    public string FormatLabel => words.Text(BarcodeLabelsDesignsStringKeys.EditorFormat);

    /// <summary>The Change button, labelling the format pick.</summary>
    public string ChangeText => words.Text(BarcodeLabelsDesignsStringKeys.ButtonChange);

    /// <summary>The name box's own name beside it, which its placeholder alone would leave empty once filled.</summary>
    public string NameBoxName => words.Text(BarcodeLabelsDesignsStringKeys.EditorName);

    /// <summary>Leaving for the list.</summary>
    public string BackText => words.Text(BarcodeLabelsDesignsStringKeys.BackToDesigns);

    /// <summary>Cancelling the edit.</summary>
    public string CancelText => words.Text(BarcodeLabelsDesignsStringKeys.ButtonCancel);

    /// <summary>Saving the edit.</summary>
    public string SaveText => words.Text(BarcodeLabelsDesignsStringKeys.ButtonSave);

    /// <summary>Escape's own name.</summary>
    public string KeyEscape => words.KeyEscape;

    /// <summary>Ctrl+S's own name.</summary>
    public string KeySave => words.KeySave;

    /// <summary>"1".</summary>
    public string StepName => words.Formatter.Count(1);

    /// <summary>"2".</summary>
    public string StepTicks => words.Formatter.Count(2);

    /// <summary>"3".</summary>
    public string StepCustom => words.Formatter.Count(3);

    /// <summary>The unsaved pill's words.</summary>
    public string UnsavedText => words.Text(BarcodeLabelsDesignsStringKeys.Unsaved);

    /// <summary>The ticks step's heading.</summary>
    public string TicksHeading => words.Text(BarcodeLabelsDesignsStringKeys.TicksHeading);

    /// <summary>That step's legend, naming this format's fields.</summary>
    public string TicksLegend => words.Text(
        BarcodeLabelsDesignsStringKeys.TicksLegend,
        ("format", FormatName));

    /// <summary>The custom step's heading.</summary>
    public string CustomHeading => words.Text(BarcodeLabelsDesignsStringKeys.CustomHeading);

    /// <summary>The text size choice's heading.</summary>
    public string TextSizeHeading => words.Text(BarcodeLabelsDesignsStringKeys.CustomTextSize);

    /// <summary>The barcode section's heading.</summary>
    public string BarcodeHeading => words.Text(BarcodeLabelsDesignsStringKeys.CustomBarcode);

    /// <summary>The barcode choice's own label.</summary>
    public string BarcodeHoldsLabel => words.Text(BarcodeLabelsDesignsStringKeys.CustomBarcodeHolds);

    /// <summary>The QR switch's own words.</summary>
    public string QrSwitchText => words.Text(BarcodeLabelsDesignsStringKeys.CustomQrSwitch);

    /// <summary>The QR choice's own label.</summary>
    public string QrHoldsLabel => words.Text(BarcodeLabelsDesignsStringKeys.CustomQrHolds);

    /// <summary>What switching the QR off costs in the picture.</summary>
    public string QrNote => words.Text(BarcodeLabelsDesignsStringKeys.CustomQrNote);

    /// <summary>The QR's own words field's label.</summary>
    public string QrTextLabel => words.Text(BarcodeLabelsDesignsStringKeys.CustomQrText);

    /// <summary>Its own kept length.</summary>
    public string QrTextHint => words.Text(
        BarcodeLabelsDesignsStringKeys.CustomQrTextHint,
        ("max", words.Formatter.Count(QrTextMaximum)));

    /// <summary>The QR section's heading.</summary>
    public string QrHeading => words.Text(BarcodeLabelsDesignsStringKeys.CustomQrHeading);

    /// <summary>What a QR format prints where there is no barcode.</summary>
    public string QrFormatNote => words.Text(BarcodeLabelsDesignsStringKeys.CustomQrFormatNote);

    /// <summary>The free line's own label.</summary>
    public string LineLabel => words.Text(BarcodeLabelsDesignsStringKeys.CustomLine);

    /// <summary>The free line's own placeholder.</summary>
    public string LinePlaceholder => words.Text(BarcodeLabelsDesignsStringKeys.CustomLinePlaceholder);

    /// <summary>The free line's own hint.</summary>
    public string LineHint => words.Text(BarcodeLabelsDesignsStringKeys.CustomLineHint);

    /// <summary>The caption above the preview.</summary>
    public string PreviewPrints => words.Text(BarcodeLabelsDesignsStringKeys.PreviewPrints);

    /// <summary>Opens an existing design on the given paper and draws it.</summary>
    public void Open(LabelDesign design, LabelStock paper, LabelDeviceFacts deviceFacts)
    {
        ArgumentNullException.ThrowIfNull(design);
        ArgumentNullException.ThrowIfNull(paper);
        ArgumentNullException.ThrowIfNull(deviceFacts);
        isOpen = true;
        uid = design.Uid;
        revision = design.Revision;
        baselineIsDefault = design.IsDefault;
        device = deviceFacts;
        name = design.Name;
        format = design.Format;
        stock = paper;
        sizeAttributeUid = design.Choices.SizeAttributeUid;
        // The size picker is built before Adopt because the selection looks up the saved Uid that
        // was just set.
        BuildSizeFrom();
        Adopt(design.Choices);
        BuildTicks(design.Choices.Shown);
        // The baseline is taken after the choices and ticks are in place, so the design opens
        // clean.
        baseline = Key();
        // Clears any banner left from a previous design.
        Clear();
        // An empty name raises a change for every property, since the whole design changed at
        // once.
        Notify(string.Empty);
        ScheduleDraw();
    }

    /// <summary>Starts a new design for the format from its own defaults.</summary>
    public void OpenForFormat(LabelFormat chosenFormat, LabelStock paper, string designName, LabelDeviceFacts deviceFacts)
    {
        ArgumentNullException.ThrowIfNull(paper);
        ArgumentNullException.ThrowIfNull(designName);
        ArgumentNullException.ThrowIfNull(deviceFacts);
        isOpen = true;
        uid = Guid.Empty;
        revision = 1;
        baselineIsDefault = false;
        device = deviceFacts;
        name = designName;
        format = chosenFormat;
        stock = paper;

        var choices = LabelFormatCatalogue.DefaultChoices(chosenFormat);
        sizeAttributeUid = null;
        BuildSizeFrom();
        Adopt(choices);
        BuildTicks(choices.Shown);
        // A new design opens clean even though it has no Uid yet; it only turns dirty once
        // something is changed.
        baseline = Key();
        Clear();
        Notify(string.Empty);
        ScheduleDraw();
    }

    /// <summary>Changes the paper and redraws.</summary>
    public void ChangePaper(LabelStock paper)
    {
        ArgumentNullException.ThrowIfNull(paper);
        // Papers are compared by code, so the same paper passed as a new instance does not redraw.
        if (string.Equals(paper.Code, stock.Code, StringComparison.Ordinal))
            return;
        stock = paper;
        Notify(string.Empty);
        ScheduleDraw();
    }

    /// <summary>Changes the format, taking its default ticks and barcode value.</summary>
    /// <remarks>
    /// The QR switches off where the new format does not allow one.
    /// </remarks>
    public void ChangeFormat(LabelFormat chosenFormat)
    {
        if (chosenFormat == format)
            return;
        format = chosenFormat;
        var info = LabelFormatCatalogue.Of(chosenFormat);

        // The barcode value is reset to the new format's default, but the other choices are kept.
        barcodeValue = info.DefaultCodeValue;
        // Set through the field, not the property, so it does not trigger a redraw of its own; the
        // one below covers it. Null when the default value is not a barcode choice.
        barcodeChoice = BarcodeValues.FirstOrDefault(choice => choice.Value == (int)barcodeValue);
        // The QR is only switched off here, never on, so a format that allows a QR keeps the
        // user's last choice.
        if (!info.AllowsQr)
            qrOn = false;
        // The ticks are replaced by the new format's defaults, dropping the user's earlier ticks.
        BuildTicks(info.DefaultFields);
        Notify(string.Empty);
        ScheduleDraw();
    }

    /// <summary>Fills the size picker from the known attributes, keeping a saved pick in view.</summary>
    private void BuildSizeFrom()
    {
        SizeFromChoices.Clear();
        // The first entry has a null Uid and stands for no pick; it matches a null
        // sizeAttributeUid.
        SizeFromChoices.Add(new SizeFromChoice(words.Text(BarcodeLabelsDesignsStringKeys.CustomSizeFromDefault), null));
        foreach (var attribute in sizeAttributes)
        {
            var isSize = string.Equals(attribute.Code, "SIZE", StringComparison.OrdinalIgnoreCase);
            var isChosen = sizeAttributeUid == attribute.Uid;
            // The attribute coded "SIZE" is never offered, whatever its case. An archived
            // attribute stays only while it is the saved pick, so it can be seen and changed but
            // not newly chosen.
            if (isSize || (attribute.IsArchived && !isChosen))
                continue;
            SizeFromChoices.Add(new SizeFromChoice(
                attribute.IsArchived
                    ? words.Text(BarcodeLabelsDesignsStringKeys.CustomSizeFromArchivedItem, ("name", attribute.Name))
                    : attribute.Name,
                attribute.Uid));
        }

        // A saved pick no longer among the known attributes still gets an entry, so the selection
        // keeps it rather than silently falling back to the default.
        if (sizeAttributeUid is { } chosen && SizeFromChoices.All(each => each.Uid != chosen))
            SizeFromChoices.Add(new SizeFromChoice(words.Text(BarcodeLabelsDesignsStringKeys.CustomSizeFromUnknown), chosen));

        // First, not FirstOrDefault: the loop and the unknown entry above guarantee a choice for
        // any saved Uid, and the default entry carries null for no pick, so this never finds
        // nothing.
        sizeFromChoice = SizeFromChoices.First(each => each.Uid == sizeAttributeUid);
        Notify(nameof(SizeFromSelection));
        Notify(nameof(SizeFromArchivedNote));
        Notify(nameof(HasSizeFromArchivedNote));
    }

    /// <summary>Switches the barcode to hold the SKU.</summary>
    public void UseSku()
    {
        var sku = BarcodeValues.FirstOrDefault(choice => choice.Value == (int)LabelCodeValue.Sku);
        if (sku is not null)
            BarcodeChoice = sku;
    }

    /// <summary>Saves the edit and reports whether the design is now on file.</summary>
    public async Task<bool> SaveAsync()
    {
        // A second save while one runs is refused rather than queued, so a double press never
        // writes twice.
        if (isSaving)
            return false;
        // The name is trimmed before the empty check and the save, so a name of spaces is refused.
        var design = name.Trim();
        if (design.Length == 0)
        {
            Say(words.Text(BarcodeLabelsDesignsStringKeys.RefusedNameMissing));
            return false;
        }

        // Any banner from the last attempt is cleared once the save starts; the finally below
        // unlocks the editor even when the save throws.
        isSaving = true;
        Notify(nameof(IsSaving));
        Clear();
        try
        {
            var candidate = new LabelDesign(uid, design, format, stock.Code, Current(), string.Empty, baselineIsDefault, true, revision);
            // ConfigureAwait(true) returns to the UI thread, since everything after it raises
            // property changes.
            var outcome = await services.SaveDesign(candidate).ConfigureAwait(true);
            // The permission verdict is checked first; only an approved call has a design result
            // to read.
            if (outcome.Verdict is not GuardVerdict.Executed)
            {
                Say(DesignsRefusals.Of(words, outcome.Verdict));
                return false;
            }

            var result = outcome.Result;
            if (result.Verdict is not LabelDesignVerdict.Saved)
            {
                Say(DesignsRefusals.OfDesign(words, result, design));
                return false;
            }

            // The new Uid and revision are kept, so the next save updates this design rather than
            // creating another.
            uid = result.Uid;
            revision = result.Revision;
            // Store the trimmed name so the box shows exactly what was saved; the baseline is
            // taken after this so the editor reads clean.
            name = design;
            baseline = Key();
            Notify(nameof(Name));
            Notify(nameof(IsDirty));
            Notify(nameof(IsNew));
            // Raised only on success, after the editor is clean.
            Saved?.Invoke(this, uid);
            return true;
        }
        finally
        {
            isSaving = false;
            Notify(nameof(IsSaving));
        }
    }

    /// <summary>Today's choices, placed in one fixed order for the row and the preview alike.</summary>
    public LabelChoices Current()
    {
        var info = Info;
        // A tick on a field this format does not offer is kept in the rows but left out here, so
        // switching formats back and forth does not lose it yet never prints it.
        var shown = allTicks
            .Where(tick => tick.IsTicked && tick.IsOffered)
            .Select(tick => tick.Field)
            .OrderBy(field => (int)field)
            .ToArray();
        // A QR format always carries its QR; a barcode format carries one only when the switch is
        // on; a format with neither carries none, whatever qrOn holds.
        var hasQr = info.IsQrFormat || (info.HasBarcode && qrOn);
        return new LabelChoices(
            shown,
            textSize,
            barcodeValue,
            hasQr,
            qrValue,
            qrText,
            line.Trim(),
            info.Offers(LabelShownField.Size) ? sizeAttributeUid : null,
            format == LabelFormat.SizeCode ? sizeTextSize : LabelTextSize.Large,
            info.Offers(LabelShownField.Name) ? nameMode : LabelNameMode.FullName);
    }

    /// <summary>Takes the display names the user sees.</summary>
    protected override void Resolve()
    {
        TextSizes.Clear();
        TextSizes.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.SizeSmall), (int)LabelTextSize.Small));
        TextSizes.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.SizeMedium), (int)LabelTextSize.Medium));
        TextSizes.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.SizeLarge), (int)LabelTextSize.Large));

        BarcodeValues.Clear();
        BarcodeValues.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.ValueBarcode), (int)LabelCodeValue.Barcode));
        BarcodeValues.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.ValueSku), (int)LabelCodeValue.Sku));

        QrValues.Clear();
        QrValues.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.ValueBarcode), (int)LabelCodeValue.Barcode));
        QrValues.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.ValueSku), (int)LabelCodeValue.Sku));
        QrValues.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.ValueText), (int)LabelCodeValue.Text));

        SizeTextSizes.Clear();
        SizeTextSizes.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.SizeSmall), (int)LabelTextSize.Small));
        SizeTextSizes.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.SizeMedium), (int)LabelTextSize.Medium));
        SizeTextSizes.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.SizeLarge), (int)LabelTextSize.Large));

        NameModes.Clear();
        NameModes.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.CustomNameModeFull), (int)LabelNameMode.FullName));
        NameModes.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.CustomNameModeMain), (int)LabelNameMode.MainProduct));

        QrFormatValues.Clear();
        QrFormatValues.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.ValueQrBarcode), (int)LabelCodeValue.Barcode));
        QrFormatValues.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.ValueSku), (int)LabelCodeValue.Sku));
        QrFormatValues.Add(new DesignChoice(words.Text(BarcodeLabelsDesignsStringKeys.ValueText), (int)LabelCodeValue.Text));

        // Called again when the language changes: the choice lists are rebuilt with new words, so
        // each selection must be re-pointed at the new instance holding the same value.
        textSizeChoice = TextSizes.First(choice => choice.Value == (int)textSize);
        sizeTextSizeChoice = SizeTextSizes.First(choice => choice.Value == (int)sizeTextSize);
        nameModeChoice = NameModes.First(choice => choice.Value == (int)nameMode);
        // Falls back to the first entry because the held barcode value need not be one of the two
        // listed.
        barcodeChoice = BarcodeValues.FirstOrDefault(choice => choice.Value == (int)barcodeValue) ?? BarcodeValues[0];
        qrChoice = QrValues.First(choice => choice.Value == (int)qrValue);
        qrFormatChoice = QrFormatValues.First(choice => choice.Value == (int)qrValue);
        // Rebuilt so tick and group names take the new language, keeping what is ticked.
        RebuildTicks();
        // Called last because BuildSizeFrom reads words and the current pick.
        BuildSizeFrom();
    }

    /// <summary>Sets what the QR holds from either of its two controls.</summary>
    private void SetQrValue(LabelCodeValue value)
    {
        // Both the general and the QR-format selector are moved together, so whichever is shown
        // always matches the one stored value.
        qrValue = value;
        qrChoice = QrValues.First(choice => choice.Value == (int)value);
        qrFormatChoice = QrFormatValues.First(choice => choice.Value == (int)value);
        Notify(nameof(QrChoice));
        Notify(nameof(QrFormatChoice));
        Notify(nameof(ShowsQrText));
        ChoicesChanged();
    }

    /// <summary>
    /// Sets fields directly with no change notices or redraws; the caller raises one for everything
    /// afterwards.
    /// </summary>
    private void Adopt(LabelChoices choices)
    {
        textSize = choices.TextSize;
        barcodeValue = choices.BarcodeValue;
        qrOn = choices.QrOn;
        qrValue = choices.QrValue;
        qrText = choices.QrText;
        line = choices.Line;
        sizeTextSize = choices.SizeTextSize;
        nameMode = choices.NameMode;
        sizeTextSizeChoice = SizeTextSizes.First(choice => choice.Value == (int)sizeTextSize);
        nameModeChoice = NameModes.First(choice => choice.Value == (int)nameMode);
        textSizeChoice = TextSizes.First(choice => choice.Value == (int)textSize);
        // Falls back to the first entry if the saved barcode value is not listed.
        barcodeChoice = BarcodeValues.FirstOrDefault(choice => choice.Value == (int)barcodeValue) ?? BarcodeValues[0];
        qrChoice = QrValues.First(choice => choice.Value == (int)qrValue);
        qrFormatChoice = QrFormatValues.First(choice => choice.Value == (int)qrValue);
    }

    private void BuildTicks(IEnumerable<LabelShownField> ticked)
    {
        // Membership tests, so the ticked fields turn ticked.
        var set = new HashSet<LabelShownField>();
        foreach (var field in ticked) set.Add(field);

        allTicks.Clear();
        Groups.Clear();
        var info = Info;
        TickRowViewModel Tick(LabelShownField field) => new(
            field,
            words.FieldName(field),
            info.Offers(field),
            set.Contains(field),
            OnTickChanged);
        TickGroupViewModel Group(string title, string note, LabelShownField[] fields)
        {
            var rows = fields.Select(Tick).ToArray();
            allTicks.AddRange(rows);
            // Only the group that holds the Name field carries this editor, so the name-mode
            // choice can sit with that group.
            return new TickGroupViewModel(title, note, rows) { NameHost = fields.Contains(LabelShownField.Name) ? this : null };
        }

        Groups.Add(Group(words.Text(BarcodeLabelsDesignsStringKeys.TicksProduct), string.Empty, ProductFields));
        Groups.Add(Group(words.Text(BarcodeLabelsDesignsStringKeys.TicksPrice), words.Text(BarcodeLabelsDesignsStringKeys.TicksPriceNote), PriceFields));
        Groups.Add(Group(words.Text(BarcodeLabelsDesignsStringKeys.TicksStock), string.Empty, StockFields));
        Groups.Add(Group(words.Text(BarcodeLabelsDesignsStringKeys.TicksShop), string.Empty, ShopFields));
        Groups.Add(Group(words.Text(BarcodeLabelsDesignsStringKeys.TicksOther), string.Empty, OtherFields));
        Groups.Add(Group(words.Text(BarcodeLabelsDesignsStringKeys.TicksDevice), string.Empty, DeviceFields));
        Groups.Add(Group(words.Text(BarcodeLabelsDesignsStringKeys.TicksWeighed), string.Empty, WeighedFields));
    }

    private void RebuildTicks()
    {
        // Before the first open there are no ticks to keep, so nothing is built.
        if (allTicks.Count == 0)
            return;
        // Rebuilt from the currently ticked fields, including ones the format does not offer.
        BuildTicks(allTicks.Where(tick => tick.IsTicked).Select(tick => tick.Field));
    }

    private void OnTickChanged(TickRowViewModel tick)
    {
        // The name-mode selector depends on whether Name is ticked.
        if (tick.Field == LabelShownField.Name)
            Notify(nameof(NameModeEnabled));
        ChoicesChanged();
    }

    /// <summary>A row's held value changed — redraw and dirty(-check).</summary>
    private void ChoicesChanged()
    {
        Dirty();
        ScheduleDraw();
    }

    private void Dirty() => Notify(nameof(IsDirty));

    private void Say(string sentence)
    {
        banner = sentence;
        Notify(nameof(Banner));
        Notify(nameof(HasBanner));
    }

    private void Clear() => Say(string.Empty);

    /// <summary>
    /// The dirty check compares this key against the baseline taken at open and after save. Every
    /// value that reaches the saved design must be in it, or a change to it would not show as
    /// unsaved.
    /// </summary>
    private string Key()
    {
        const string s = "|";
        // Fields go through Current(), which applies the format's rules, so a hidden value the
        // format ignores, such as a size pick on a format without one, does not make the design
        // dirty.
        return string.Join(s, [
            name.Trim(),
            LabelFormats.Code(format),
            stock.Code,
            string.Join(",", Current().Shown.Select(LabelShownFields.Code)),
            ((int)textSize).ToString(CultureInfo.InvariantCulture),
            ((int)barcodeValue).ToString(CultureInfo.InvariantCulture),
            Current().QrOn ? "1" : "0",
            ((int)qrValue).ToString(CultureInfo.InvariantCulture),
            qrText,
            line.Trim(),
            Current().SizeAttributeUid?.ToString("N") ?? string.Empty,
            ((int)Current().SizeTextSize).ToString(CultureInfo.InvariantCulture),
            ((int)Current().NameMode).ToString(CultureInfo.InvariantCulture),
        ]);
    }

    /// <summary>The drawn picture.</summary>
    public LabelPicturePlan? Picture => picture;

    /// <summary>Whether a picture has been drawn.</summary>
    public bool HasPicture => picture is not null;

    /// <summary>What could not be drawn, or empty.</summary>
    public string Unavailable => unavailable;

    /// <summary>Whether there is something in the unavailable caption.</summary>
    public bool HasUnavailable => unavailable.Length > 0;

    /// <summary>Whether the grey-out is showing, with the old picture still behind it.</summary>
    public bool IsDrawing => isDrawing;

    /// <summary>The page's width in millimetres.</summary>
    public double PaperWidthMillimetres => stock.WidthMicrometres / 1000.0;

    /// <summary>The page's height in millimetres.</summary>
    public double PaperHeightMillimetres => stock.HeightMicrometres / 1000.0;

    /// <summary>The corner's millimetres for a labels corner.</summary>
    public double CornerMillimetres => stock.CornerMicrometres / 1000.0;

    /// <summary>The paper's width in words, for the caption over the page.</summary>
    public string WidthText => words.Text(BarcodeLabelsDesignsStringKeys.PreviewWidth, ("width", words.Mm(stock.WidthMicrometres)));

    /// <summary>The paper's height in words, for the caption over the page.</summary>
    public string HeightText => words.Text(BarcodeLabelsDesignsStringKeys.PreviewHeight, ("height", words.Mm(stock.HeightMicrometres)));

    /// <summary>How large the picture is drawn on screen, as a factor.</summary>
    public double Zoom
    {
        get => zoom;
        set
        {
            // Changes under 0.005 are ignored, so rounding between the view and this value does
            // not start a loop of updates.
            if (Math.Abs(zoom - value) < 0.005)
                return;
            zoom = value;
            Notify();
            Notify(nameof(ZoomText));
        }
    }

    /// <summary>The zoom in words, as "1.5×".</summary>
    public string ZoomText => !(zoom > 0)
        ? string.Empty
        : words.Text(BarcodeLabelsDesignsStringKeys.PreviewZoom, ("zoom", words.Formatter.Number((decimal)zoom, 1)));

    /// <summary>What the showing code is, or empty for none.</summary>
    public string CodeHint => codeHint;

    /// <summary>Whether there is a code for that caption.</summary>
    public bool HasCodeHint => codeHint.Length > 0;

    /// <summary>What the QR format's own main picture is, or empty for a barcode format.</summary>
    public string QrFormatHint => qrFormatHint;

    /// <summary>Whether there is a sentence for that caption.</summary>
    public bool HasQrFormatHint => qrFormatHint.Length > 0;

    /// <summary>What filling that gap costs in the SKU, or empty when there is no gap or no SKU.</summary>
    public string SkuFixLine => skuFixLine;

    /// <summary>Whether there is a sentence and a button to act on it.</summary>
    public bool HasSkuFixLine => skuFixLine.Length > 0;

    /// <summary>Whether that SKU would fit the gap.</summary>
    public bool CanUseSku => skuFixFits;

    /// <summary>The button under the fix's sentence.</summary>
    public string UseSkuText => words.Text(BarcodeLabelsDesignsStringKeys.NoteUseSku);

    /// <summary>What the picture last drew as, or no artwork.</summary>
    public MonochromeBitmap? LastArtwork
    {
        get
        {
            if (picture is null)
                return null;
            // Renders the picture again on every read, with nothing kept.
            return LabelRasteriser.Render(picture.Plan, picture.RightToLeft);
        }
    }

    /// <summary>Waits until nothing is drawing and nothing is queued.</summary>
    /// <remarks>
    /// Each draw is awaited, and a newer one issued while an older one was waiting
    /// is awaited too — so after this the picture on screen is the last choice made.
    /// </remarks>
    public async Task FlushAsync()
    {
        // Loops because awaiting one draw can let a newer ScheduleDraw replace drawTask; it stops
        // only when the task awaited is still the latest.
        Task latest;
        do
        {
            latest = drawTask;
            await latest.ConfigureAwait(true);
            // Also waits for pool draws whose results were dropped, so no composer work outlives
            // the flush.
            await drawingsOnThePool.ConfigureAwait(true);
        }
        while (!ReferenceEquals(latest, drawTask));
    }

    /// <summary>Draws the current choices straight away.</summary>
    public async Task DrawNowAsync()
    {
        // A format with no sample product is not drawn, so the last picture stays.
        var product = Samples.For(format);
        if (product is null)
            return;
        // Each draw takes a new generation number; a draw that finishes after a newer one has
        // started is dropped at the check below, so a slow early draw never overwrites a later
        // picture.
        var mine = ++drawGeneration;
        var choices = Current();
        var request = LabelDesignDrawing.RequestFor(format, stock, choices, product.Subject);
        var output = LabelDesignDrawing.OutputFor(stock, device.DotsPerInch);
        // Copied to a local so the pool lambda captures the services alone.
        var work = services;
        isDrawing = true;
        Notify(nameof(IsDrawing));
        // The layout runs off the UI thread with its own composer from the services, so nothing is
        // shared with a draw still running.
        var drawing = Task.Run(() => LabelDesignDrawing.Draw(work.NewComposer(), request, output));
        // Every pool draw is chained into one task so FlushAsync can wait for work whose result is
        // discarded as stale. The continuation swallows a draw's fault, so one failed draw never
        // makes the later waits throw.
        drawingsOnThePool = Task.WhenAll(drawingsOnThePool, drawing.ContinueWith(
            static _ => { }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default));
        var done = await drawing.ConfigureAwait(true);
        // A newer draw began while this one was on the pool, so its picture and notes are stale;
        // IsDrawing stays true because the newer draw will clear it.
        if (mine != drawGeneration)
            return;
        picture = done.Plan;
        ApplyFacts(done.Explanation);
        isDrawing = false;
        Notify(string.Empty);
    }

    private void ScheduleDraw()
    {
        // Before Open or OpenForFormat there is no design to draw, so the setters that Resolve and
        // the constructor trigger do not start a preview.
        if (!isOpen)
            return;
        // Each call bumps the counter; only the call whose number is still current after the pause
        // goes on to draw, so a burst of edits yields one draw.
        var mine = ++scheduled;
        drawTask = DrawAfterPauseAsync(mine);
    }

    private async Task DrawAfterPauseAsync(int mine)
    {
        await services.Delay(DesignsServices.PreviewDebounce, CancellationToken.None).ConfigureAwait(true);
        // A later ScheduleDraw during the pause supersedes this one, which then ends without
        // drawing.
        if (mine == scheduled)
            await DrawNowAsync().ConfigureAwait(true);
    }

    /// <summary>Lays the run's facts out as the editor's own sentences.</summary>
    /// <remarks>
    /// The notes come from the run itself, so the words on screen say what the
    /// label prints.
    /// </remarks>
    private void ApplyFacts(LabelExplanation explanation)
    {
        var rows = new List<DesignNoteRow>();
        // Every caption is reset first, so nothing from the last draw survives a draw that lacks
        // it.
        unavailable = string.Empty;
        codeHint = string.Empty;
        qrFormatHint = string.Empty;
        skuFixLine = string.Empty;
        skuFixFits = false;

        var unsuitable = explanation.Unsuitable;
        // An unsuitable run yields only that warning and a possible SKU fix, with no code or field
        // notes.
        if (unsuitable is not null)
        {
            unavailable = words.Unsuitable(unsuitable, format, stock);
            rows.Add(new DesignNoteRow(DesignNoteTone.Warning, unavailable));
            if (explanation.SkuFix is { } fix)
            {
                skuFixFits = fix.Fits;
                skuFixLine = fix.Fits
                    ? words.Text(BarcodeLabelsDesignsStringKeys.NoteSkuFits,
                        ("sku", fix.Sku), ("type", words.CodeName(LabelCodeType.Code128)), ("width", words.Mm(fix.RequiredMicrometres)))
                    : words.Text(BarcodeLabelsDesignsStringKeys.NoteSkuNo,
                        ("sku", fix.Sku), ("need", words.Mm(fix.RequiredMicrometres)), ("available", words.Mm(fix.AvailableMicrometres)));
            }
        }
        else if (explanation.Result is { } result)
        {
            // The code's own facts — a barcode on every format that has one, a QR
            // wherever one rides along, which is a barcode format's optional second
            // code or a QR format's own main one.
            if (explanation.Barcode is { } barcode)
            {
                codeHint = words.Text(
                    BarcodeLabelsDesignsStringKeys.CustomCodeHint,
                    ("type", words.CodeName(barcode.Type)));
                rows.Add(new DesignNoteRow(DesignNoteTone.Ok, words.Text(
                    BarcodeLabelsDesignsStringKeys.NoteBarcode,
                    ("type", words.CodeName(barcode.Type)),
                    ("width", words.Mm(barcode.WidthMicrometres)),
                    // The code scales to all the room the paper leaves it, so the
                    // room left is the margin stripped from both ends.
                    ("available", words.Mm(
                        stock.WidthMicrometres - 2 * LabelSizeFit.MarginMicrometres(stock.WidthMicrometres, stock.HeightMicrometres))))));
            }
            if (explanation.Qr is { } qr)
            {
                if (Info.IsQrFormat)
                {
                    qrFormatHint = words.Text(
                        BarcodeLabelsDesignsStringKeys.CustomQrFormatHint,
                        ("side", words.Mm(qr.WidthMicrometres)),
                        ("dots", words.Formatter.Count(qr.ModuleDots)));
                }
                rows.Add(new DesignNoteRow(DesignNoteTone.Ok, words.Text(
                    Info.IsQrFormat
                        ? BarcodeLabelsDesignsStringKeys.NoteQrLarge
                        : BarcodeLabelsDesignsStringKeys.NoteQrBeside,
                    ("side", words.Mm(qr.WidthMicrometres)),
                    ("value", qr.Value))));
            }

            // The run's own verdict on each field left out, said plainly.
            var leftOut = result.LeftOut.Where(each => each.Reason != LabelLeftOutReason.NoValue).ToArray();
            var drawnElsewhere = result.LeftOut.Where(each => each.Reason == LabelLeftOutReason.NoValue).ToArray();

            for (var i = 0; i < leftOut.Length; i++)
            {
                var result1 = leftOut[i];
                var sentence = words.Text(
                    BarcodeLabelsDesignsStringKeys.NoteLeftOut,
                    ("field", words.LeftOutName(result1.Field)),
                    ("reason", words.LeftOutReason(result1, stock)));
                // The last one closes the list with the advice to leave it out, so a
                // label that drops several fields says so once rather than per row.
                rows.Add(new DesignNoteRow(DesignNoteTone.Warning, i == leftOut.Length - 1
                    ? sentence + " " + words.Text(BarcodeLabelsDesignsStringKeys.NoteLeftOutAdvice)
                    : sentence));
            }
            // Fields drawn nearby are told as information only.
            foreach (var result1 in drawnElsewhere)
                rows.Add(new DesignNoteRow(DesignNoteTone.Info, words.Text(
                    BarcodeLabelsDesignsStringKeys.NoteLeftOut,
                    ("field", words.LeftOutName(result1.Field)),
                    ("reason", words.LeftOutReason(result1, stock)))));

            foreach (var note in result.Notes)
                rows.Add(new DesignNoteRow(DesignNoteTone.Info, words.Note(note, stock)));

            // Counts every left-out field, including those drawn nearby, so the all-fit line
            // appears only when nothing was moved or dropped.
            if (result.LeftOut.Count == 0 && result.Notes.Count == 0)
                rows.Add(new DesignNoteRow(DesignNoteTone.Ok, words.Text(BarcodeLabelsDesignsStringKeys.NoteAllFit)));
        }

        // Rebuilt from the list built above in one go after the work, so the collection is never
        // seen half-filled.
        Notes.Clear();
        foreach (var row in rows) Notes.Add(row);
    }
}
