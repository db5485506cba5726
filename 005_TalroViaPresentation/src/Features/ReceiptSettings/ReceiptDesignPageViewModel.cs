namespace TalroVia.Presentation.Features.ReceiptSettings;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalroVia.Application.Printing;
using TalroVia.Application.Security;
using TalroVia.Application.Settings;
using TalroVia.Core.Editions;
using TalroVia.Core.Support;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Navigation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.Setup;
using TalroVia.Presentation.Views;

/// <summary>
/// The receipt design page. A failed save puts nothing back as though it
/// succeeded.
/// </summary>
[EditionFeature(Feature.ReceiptDesign)]
public sealed partial class ReceiptDesignPageViewModel : SettingsPageViewModel
{
    /// <summary>
    /// One dot is half a pixel, so a setting expressed in dots is converted at its use rather
    /// than beside the number.
    /// </summary>
    private const double PixelsPerDot = 0.5;

    /// <summary>The width of one column of the paper's text (the view's paper face at 12).</summary>
    private static readonly double PaperColumn = new FormattedText("0", System.Globalization.CultureInfo.InvariantCulture,
        FlowDirection.LeftToRight, new Typeface("Cascadia Mono,Consolas,DejaVu Sans Mono,monospace"), 12, Brushes.Black).Width;

    /// <summary>The wide footer's columns: the number the footer note quotes.</summary>
    private const int FooterWide = 48;

    /// <summary>The narrow footer's columns.</summary>
    private const int FooterNarrow = 32;

    /// <summary>The styles, in the order the row offers them.</summary>
    private static readonly ReceiptStyle[] StyleOrder =
    [
        ReceiptStyle.Minimal,
        ReceiptStyle.Compact,
        ReceiptStyle.Standard,
        ReceiptStyle.TaxColumn,
        ReceiptStyle.Boxed,
    ];

    /// <summary>The settings the page edits, every receipt design setting but the drug licence.</summary>
    public static IReadOnlyList<SettingSpec> Specs { get; } =
    [
        .. SettingsCatalog.ReceiptDesignSettings
            .Where(definition => definition.Id != SettingsCatalog.ReceiptDesignDrugLicence.Id)
            .Select(SpecOf),
    ];

    /// <summary>
    /// The drug licence row: offered only where the business holds the licence, so it is
    /// rendered beside the ticked group rather than among it.
    /// </summary>
    public static SettingSpec DrugLicenceSpec { get; } = SpecOf(SettingsCatalog.ReceiptDesignDrugLicence);

    /// <summary>The face a preview line is drawn in, the binary's fixed-pitch face.</summary>
    private static readonly FontFamily PrinterFace =
        new("Consolas, Menlo, DejaVu Sans Mono, Courier New, monospace");

    private readonly IReceiptDesignContext context;
    private readonly SettingsAdministration administration;
    private readonly Func<UserActor?> actor;
    private readonly Dictionary<string, string> words = new();
    private readonly ReceiptSectionRowViewModel[] sectionRows;

    private ReceiptDesign saved;
    private ReceiptDesign draft;
    private PaperWidth width;
    private bool loading;
    private bool loaded;
    private bool comparing;
    private bool showKitchen;
    private bool testing;
    private object? kitchenTicketPanel;
    private object? kitchenTicketPreview;
    private IReceiptDesignPanel? secondPaper;
    private bool hasLogo;
    private bool offersDrugLicence;
    private (string DrugLicence, string ControlledLicence) savedLicence = (string.Empty, string.Empty);
    private ReceiptContent businessContent;

    private ReceiptOptionChoice? selectedStyle;
    private ReceiptOptionChoice? selectedContent;
    private ReceiptOptionChoice? selectedWidth;
    private ReceiptOptionChoice? selectedLogoSize;
    private ReceiptOptionChoice? selectedLogoPosition;
    private ReceiptOptionChoice? selectedNameSize;
    private ReceiptOptionChoice? selectedLongNames;
    private ReceiptOptionChoice? selectedAlignment;
    private ReceiptOptionChoice? selectedCodeKind;
    private ReceiptOptionChoice? selectedCodePlace;
    private ReceiptFontChoice? selectedNameFont;
    private ReceiptFontChoice? selectedTextFont;
    private string testStatus = string.Empty;
    private InlineNoticeTone testTone = InlineNoticeTone.Positive;
    private string previewNote = string.Empty;
    public ReceiptDesignPageViewModel(
        Localisation.ILocaliser localiser,
        IReceiptDesignContext context,
        SettingsAdministration administration,
        Func<UserActor?> actor,
        SetupNavigator? navigator = null)
        : base(
            localiser,
            NavigationDestination.SetupReceiptDesign,
            SetupNavStringKeys.MenuReceiptDesign,
            navigator)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(administration);
        ArgumentNullException.ThrowIfNull(actor);

        this.context = context;
        this.administration = administration;
        this.actor = actor;
        this.saved = new ReceiptDesign();
        this.draft = this.saved;
        this.width = PaperWidth.Mm80;

        // The ticked area, in the order the receipt lists it: logo, name, address, tax numbers,
        // details, items, totals, payments, tax by rate, footer, code, then the drug licence.
        this.sectionRows =
        [
            new(ReceiptSection.Logo, 1, string.Empty, true, this.OnTicked),
            new(ReceiptSection.Name, 2, string.Empty, true, this.OnTicked),
            new(ReceiptSection.Address, 3, string.Empty, false, this.OnTicked),
            new(ReceiptSection.TaxNumbers, 4, string.Empty, false, this.OnTicked),
            new(ReceiptSection.Details, 5, string.Empty, true, this.OnTicked),
            new(ReceiptSection.Items, 6, string.Empty, true, this.OnTicked),
            new(ReceiptSection.Totals, 7, string.Empty, false, this.OnTicked),
            new(ReceiptSection.Payments, 8, string.Empty, false, this.OnTicked),
            new(ReceiptSection.TaxByRate, 9, string.Empty, false, this.OnTicked),
            new(ReceiptSection.Footer, 10, string.Empty, true, this.OnTicked),
            new(ReceiptSection.Code, 11, string.Empty, true, this.OnTicked),
            new(ReceiptSection.DrugLicence, 5, string.Empty, false, this.OnTicked),
        ];

        // Its place among the rest is settled by LoadAsync, once the licence is read.
        this.sectionRows[11].Place(0, false);

        this.RefreshWhenShown(() => this.LoadAsync());
        this.Initialise();
    }
    /// <summary>Every wording the page draws, for the one window forwarding to it.</summary>
    public IReadOnlyDictionary<string, string> Words => this.words;

    /// <summary>The paper being designed, two radio buttons toggling between the two.</summary>
    public ReceiptOptionChoice? SelectedPaper
    {
        // The paper choices carry 0 for the receipt and 1 for the second paper; with no second
        // paper attached ShowKitchen is false, so this always resolves to the receipt choice.
        get => this.Papers.FirstOrDefault(choice => choice.Value == (this.ShowKitchen ? 1 : 0));
        set
        {
            // While the choices are being refilled the binding may push a stale or reset selection
            // back, and that must not switch the paper.
            if (value is not null && !this.loading)
            {
                this.ShowKitchen = value.Value == 1;
            }
        }
    }

    /// <summary>The ticked row of the logo among the ticked area.</summary>
    public ReceiptSectionRowViewModel LogoRow => this.sectionRows[0];

    /// <summary>The ticked row of the name among the ticked area.</summary>
    public ReceiptSectionRowViewModel NameRow => this.sectionRows[1];

    /// <summary>The ticked row of the address among the ticked area.</summary>
    public ReceiptSectionRowViewModel AddressRow => this.sectionRows[2];

    /// <summary>The ticked row of the tax numbers among the ticked area.</summary>
    public ReceiptSectionRowViewModel TaxRow => this.sectionRows[3];

    /// <summary>The ticked row of the details among the ticked area.</summary>
    public ReceiptSectionRowViewModel DetailsRow => this.sectionRows[4];

    /// <summary>The ticked row of the items among the ticked area.</summary>
    public ReceiptSectionRowViewModel ItemsRow => this.sectionRows[5];

    /// <summary>The ticked row of the totals among the ticked area.</summary>
    public ReceiptSectionRowViewModel TotalsRow => this.sectionRows[6];

    /// <summary>The ticked row of the payments among the ticked area.</summary>
    public ReceiptSectionRowViewModel PaymentsRow => this.sectionRows[7];

    /// <summary>The ticked row of the tax by rate among the ticked area.</summary>
    public ReceiptSectionRowViewModel TaxByRateRow => this.sectionRows[8];

    /// <summary>The ticked row of the footer among the ticked area.</summary>
    public ReceiptSectionRowViewModel FooterRow => this.sectionRows[9];

    /// <summary>The ticked row of the code among the ticked area.</summary>
    public ReceiptSectionRowViewModel CodeRow => this.sectionRows[10];

    /// <summary>The ticked row of the drug licence among the ticked area.</summary>
    public ReceiptSectionRowViewModel DrugLicenceRow => this.sectionRows[11];

    /// <summary>What the preview takes from the layout above it.</summary>
    public string PreviewNote => this.previewNote;

    /// <summary>The two papers the page designs.</summary>
    public ObservableCollection<ReceiptOptionChoice> Papers { get; } = [];

    /// <summary>The styles the design page offers.</summary>
    public ObservableCollection<ReceiptOptionChoice> Styles { get; } = [];

    /// <summary>The contents the design page offers.</summary>
    public ObservableCollection<ReceiptOptionChoice> Contents { get; } = [];

    /// <summary>The widths the design page offers.</summary>
    public ObservableCollection<ReceiptOptionChoice> Widths { get; } = [];

    /// <summary>The preview's lines.</summary>
    public ObservableCollection<ReceiptPaperLineViewModel> Paper { get; } = [];

    /// <summary>The styles side by side, while comparing.</summary>
    public ObservableCollection<ReceiptComparePaper> ComparePapers { get; } = [];

    /// <summary>The first step's number.</summary>
    public string StepStyle { get; } = 1.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The second step's number.</summary>
    public string StepBusiness { get; } = 2.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>The third step's number.</summary>
    public string StepPrints { get; } = 3.ToString(System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>Whether the edition offers the device checks.</summary>
    public bool ShowsDeviceChecks { get; } = EditionFeatures.Has(Feature.DeviceTracking);

    /// <summary>The footer's size rows are offered only on the standard and tax column styles.</summary>
    public bool FooterSizeEnabled => this.draft.Style is ReceiptStyle.Standard or ReceiptStyle.TaxColumn;

    /// <summary>The bold-face name.</summary>
    public bool NameBold
    {
        get => this.draft.NameBold;
        set => this.Edit((design) => design with { NameBold = value });
    }

    /// <summary>The line under the business name.</summary>
    public string NameLine
    {
        get => this.draft.NameLine;
        set
        {
            if (!string.Equals(this.draft.NameLine, value ?? string.Empty, StringComparison.Ordinal))
            {
                this.Edit((design) => design with { NameLine = value ?? string.Empty });
            }
        }
    }
    /// <summary>The line under a business name.</summary>
    public string NameNote { get; private set; } = string.Empty;

    /// <summary>Whether the name is shown at all.</summary>
    public bool ShowName
    {
        get => this.draft.ShowName;
        set => this.Edit((design) => design with { ShowName = value });
    }


    /// <summary>Whether the Urdu line is shown alongside it.</summary>
    public bool NameUrduOn
    {
        get => this.draft.NameUrduOn;
        set => this.Edit((design) => design with { NameUrduOn = value });
    }

    /// <summary>The line under an Urdu.</summary>
    public string UrduNote { get; private set; } = string.Empty;

    /// <summary>The Urdu line itself.</summary>
    public string NameUrdu
    {
        get => this.draft.NameUrdu;
        set
        {
            if (!string.Equals(this.draft.NameUrdu, value ?? string.Empty, StringComparison.Ordinal))
            {
                this.Edit((design) => design with { NameUrdu = value ?? string.Empty });
            }
        }
    }

    /// <summary>The SKU on each item.</summary>
    public bool ShowSku
    {
        get => this.draft.ShowSku;
        set => this.Edit((design) => design with { ShowSku = value });
    }

    /// <summary>The barcode number on each item.</summary>
    public bool ShowBarcode
    {
        get => this.draft.ShowBarcode;
        set => this.Edit((design) => design with { ShowBarcode = value });
    }

    /// <summary>The IMEI, one of the device checks.</summary>
    public bool ShowImei
    {
        get => this.draft.ShowImei;
        set => this.Edit((design) => design with { ShowImei = value });
    }

    /// <summary>The serial number, one of the device checks.</summary>
    public bool ShowSerial
    {
        get => this.draft.ShowSerial;
        set => this.Edit((design) => design with { ShowSerial = value });
    }

    /// <summary>The device's condition, one of the device checks.</summary>
    public bool ShowCondition
    {
        get => this.draft.ShowCondition;
        set => this.Edit((design) => design with { ShowCondition = value });
    }

    /// <summary>The carrier lock, one of the device checks.</summary>
    public bool ShowCarrierLock
    {
        get => this.draft.ShowCarrierLock;
        set => this.Edit((design) => design with { ShowCarrierLock = value });
    }

    /// <summary>The PTA status, one of the device checks.</summary>
    public bool ShowPta
    {
        get => this.draft.ShowPta;
        set => this.Edit((design) => design with { ShowPta = value });
    }

    /// <summary>The device's faults, one of the device checks.</summary>
    public bool ShowFaults
    {
        get => this.draft.ShowFaults;
        set => this.Edit((design) => design with { ShowFaults = value });
    }

    /// <summary>The warranty on each item.</summary>
    public bool ShowWarranty
    {
        get => this.draft.ShowWarranty;
        set => this.Edit((design) => design with { ShowWarranty = value });
    }

    /// <summary>The batch name for the batch-tracked items.</summary>
    public bool ShowBatch
    {
        get => this.draft.ShowBatch;
        set => this.Edit((design) => design with { ShowBatch = value });
    }

    /// <summary>Whether the second paper is the one shown.</summary>
    public bool ShowKitchen
    {
        // The stored flag alone is not enough: without a panel behind the second paper the receipt
        // is shown, even if the flag was left on.
        get => this.showKitchen && this.HasKitchenTicket;
        set
        {
            // Each dependent visibility is raised here because all of them derive from this flag
            // and none of them stores its own state.
            if (this.showKitchen != value)
            {
                this.showKitchen = value;
                this.Notify(nameof(this.ShowKitchen));
                this.Notify(nameof(this.SelectedPaper));
                this.Notify(nameof(this.ShowReceipt));
                this.Notify(nameof(this.ShowDesign));
                this.Notify(nameof(this.ShowCompare));
                this.Notify(nameof(this.ShowZones));
            }
        }
    }
    /// <summary>
    /// The pages switch by visibility, so neither page is rebuilt when the toggle is thrown.
    /// </summary>
    public bool ShowReceipt
    {
        get => !this.ShowKitchen;
        set => this.ShowKitchen = !value;
    }

    /// <summary>The receipt paper's body, while comparing it is not drawn.</summary>
    public bool ShowDesign => !this.ShowKitchen && !this.comparing;

    /// <summary>The comparison.</summary>
    public bool ShowCompare => !this.ShowKitchen && this.comparing;

    /// <summary>The right hand zones that change with the paper.</summary>
    public bool ShowZones => !this.ShowCompare;

    /// <summary>Whether the second paper has a finished working model standing behind it.</summary>
    public bool HasKitchenTicket => this.kitchenTicketPanel is not null;

    /// <summary>The control for the second paper's body, supplied by the shell.</summary>
    public object? KitchenTicketPanel
    {
        get => this.kitchenTicketPanel;
        set
        {
            // Only a different instance counts, so handing the same control back raises nothing.
            if (!ReferenceEquals(this.kitchenTicketPanel, value))
            {
                this.kitchenTicketPanel = value;
                this.Notify(nameof(this.KitchenTicketPanel));
                this.Notify(nameof(this.HasKitchenTicket));

                // A paper that is not there cannot be switched on.
                if (value is null)
                {
                    // Clearing the panel also clears the stored flag, so a later panel does not
                    // open on the second paper by surprise.
                    this.ShowKitchen = false;
                }
            }
        }
    }

    /// <summary>The second paper's preview, apart from the receipt's.</summary>
    public object? KitchenTicketPreview
    {
        get => this.kitchenTicketPreview;
        private set
        {
            if (!ReferenceEquals(this.kitchenTicketPreview, value))
            {
                this.kitchenTicketPreview = value;
                this.Notify(nameof(this.KitchenTicketPreview));
            }
        }
    }

    /// <summary>Whether a sheet is on its way, so it cannot be asked for twice.</summary>
    public bool IsTesting => this.testing;

    /// <summary>Whether a sheet may be asked for now.</summary>
    public bool CanTestPrint => !this.testing && !this.IsBusy;

    /// <summary>What the device said of the sheet.</summary>
    public string TestStatus => this.testStatus;

    /// <summary>Whether there is anything to say yet, which a <c>Visible</c> binding needs.</summary>
    public bool HasTestStatus => this.testStatus.Length > 0;

    /// <summary>How the wording is styled.</summary>
    public InlineNoticeTone TestTone => this.testTone;

    /// <summary>The visible chooser's choice of style.</summary>
    public ReceiptOptionChoice? SelectedStyle
    {
        get => this.selectedStyle;
        set
        {
            // The same guard is used by every chooser below: a null from the binding, a push made
            // while loading, or a reselection of the current value makes no edit. Without it,
            // refilling the lists would write into the draft and show false changes.
            if (value is not null && !this.loading && this.selectedStyle?.Value != value.Value)
            {
                this.Edit((design) => design with { Style = (ReceiptStyle)value.Value });
            }
        }
    }

    /// <summary>
    /// The content the page is designing, neither the paper nor the printer nor the places the
    /// receipt is not printed on.
    /// </summary>
    public ReceiptOptionChoice? SelectedContent
    {
        get => this.selectedContent;
        set
        {
            if (value is not null && !this.loading && this.selectedContent?.Value != value.Value)
            {
                // A change of content resets every per-item tick to that content's default under
                // the current style. Other fields, such as the style, fonts and footer, are kept.
                var content = (ReceiptContent)value.Value;
                // Defaults are taken for the current style, so the same content can give different
                // ticks under different styles.
                var defaults = ReceiptDesign.DefaultsFor(this.draft.Style, content);
                this.Edit(design => design with
                {
                    Content = content,

                    // A ticked row is a sentence the cashier reads and believes, so it follows the
                    // kind that will print it, the kind's default among them (setup-start.toml 6.8).
                    ShowCustomer = defaults.ShowCustomer,
                    ShowBatch = defaults.ShowBatch,
                    ShowSku = defaults.ShowSku,
                    ShowImei = defaults.ShowImei,
                    ShowSerial = defaults.ShowSerial,
                    ShowCondition = defaults.ShowCondition,
                    ShowPta = defaults.ShowPta,
                    ShowCarrierLock = defaults.ShowCarrierLock,
                    ShowFaults = defaults.ShowFaults,
                    ShowWarranty = defaults.ShowWarranty,
                    ShowBarcode = defaults.ShowBarcode,
                    ShowMrpSavings = defaults.ShowMrpSavings,
                });
            }
        }
    }

    /// <summary>The paper's width.</summary>
    public ReceiptOptionChoice? SelectedWidth
    {
        get => this.selectedWidth;
        set
        {
            if (value is not null && !this.loading && this.selectedWidth?.Value != value.Value)
            {
                // The width is held apart from the draft, so changing it is never counted as an
                // unsaved edit and is never part of what SaveCoreAsync writes. It only changes
                // what the preview and notes are drawn for.
                this.width = (PaperWidth)value.Value;
                // The field is set here directly, because SelectChoices would otherwise look the
                // choice up again from the width just stored.
                this.selectedWidth = value;
                this.Notify(nameof(this.SelectedWidth));
                this.Rebuild();
            }
        }
    }

    /// <summary>The logo's size.</summary>
    public ReceiptOptionChoice? SelectedLogoSize
    {
        get => this.selectedLogoSize;
        set
        {
            if (value is not null && !this.loading && this.selectedLogoSize?.Value != value.Value)
            {
                this.Edit((design) => design with { LogoSize = (ReceiptLogoSize)value.Value });
            }
        }
    }

    /// <summary>The logo's place.</summary>
    public ReceiptOptionChoice? SelectedLogoPosition
    {
        get => this.selectedLogoPosition;
        set
        {
            if (value is not null && !this.loading && this.selectedLogoPosition?.Value != value.Value)
            {
                this.Edit((design) => design with { LogoAlignment = (ReceiptAlignment)value.Value });
            }
        }
    }

    /// <summary>The size choices.</summary>
    public ObservableCollection<ReceiptOptionChoice> LogoSizes { get; } = [];

    /// <summary>The place choices.</summary>
    public ObservableCollection<ReceiptOptionChoice> LogoPositions { get; } = [];

    /// <summary>The name's size.</summary>
    public ReceiptOptionChoice? SelectedNameSize
    {
        get => this.selectedNameSize;
        set
        {
            if (value is not null && !this.loading && this.selectedNameSize?.Value != value.Value)
            {
                // Choice value 1 means large, matching the NameSizes list filled in FillChoices;
                // any other value means normal.
                this.Edit((design) => design with { NameLarge = value.Value == 1 });
            }
        }
    }

    /// <summary>The size choices.</summary>
    public ObservableCollection<ReceiptOptionChoice> NameSizes { get; } = [];

    /// <summary>What a name too long for its line does.</summary>
    public ReceiptOptionChoice? SelectedLongNames
    {
        get => this.selectedLongNames;
        set
        {
            if (value is not null && !this.loading && this.selectedLongNames?.Value != value.Value)
            {
                this.Edit((design) => design with { LongNames = (ReceiptNameMode)value.Value });
            }
        }
    }

    /// <summary>The name choices.</summary>
    public ObservableCollection<ReceiptOptionChoice> LongNameChoices { get; } = [];

    /// <summary>The position.</summary>
    public ReceiptOptionChoice? SelectedAlignment
    {
        get => this.selectedAlignment;
        set
        {
            if (value is not null && !this.loading && this.selectedAlignment?.Value != value.Value)
            {
                // Choice value 2 means centred and 1 means left, as in the Alignments list.
                // SelectChoices maps the flag back the same way.
                this.Edit((design) => design with { FooterCentred = value.Value == 2 });
            }
        }
    }

    /// <summary>The choices.</summary>
    public ObservableCollection<ReceiptOptionChoice> Alignments { get; } = [];

    /// <summary>The MRP and savings for the items that carry them.</summary>
    public bool ShowMrpSavings
    {
        get => this.draft.ShowMrpSavings;
        set => this.Edit((design) => design with { ShowMrpSavings = value });
    }

    /// <summary>The discount column on the items.</summary>
    public bool ShowDiscountColumn
    {
        get => this.draft.ShowDiscountColumn;
        set => this.Edit((design) => design with { ShowDiscountColumn = value });
    }

    /// <summary>
    /// Whether the name's size is offered.
    /// </summary>
    public bool NameSizeEnabled =>
        this.draft.Style is ReceiptStyle.Standard or ReceiptStyle.TaxColumn && this.draft.ShowName;

    /// <summary>Whether the line under the name is offered.</summary>
    public bool NameLineEnabled => this.draft.Style
        is ReceiptStyle.Standard
        or ReceiptStyle.Boxed
        or ReceiptStyle.TaxColumn;

    /// <summary>What to draw the code from.</summary>
    public ReceiptOptionChoice? SelectedCodeKind
    {
        get => this.selectedCodeKind;
        set
        {
            if (value is not null && !this.loading && this.selectedCodeKind?.Value != value.Value)
            {
                this.Edit((design) => design with { CodeKind = (ReceiptCodeKind)value.Value });
            }
        }
    }

    /// <summary>The choices.</summary>
    public ObservableCollection<ReceiptOptionChoice> CodeKinds { get; } = [];

    /// <summary>Where to put the number instead of a second code.</summary>
    public ReceiptOptionChoice? SelectedCodePlace
    {
        get => this.selectedCodePlace;
        set
        {
            if (value is not null && !this.loading && this.selectedCodePlace?.Value != value.Value)
            {
                this.Edit((design) => design with { CodePlace = (ReceiptCodePlace)value.Value });
            }
        }
    }

    /// <summary>The positions the style offers.</summary>
    public ObservableCollection<ReceiptOptionChoice> CodePlaces { get; } = [];

    /// <summary>
    /// Offered where the number may sit under the code and the style does not always put it
    /// there.
    /// </summary>
    public bool CodeWithNumberEnabled =>
        ReceiptCodes.OffersWithNumber(this.draft.Style) && !ReceiptCodes.AlwaysWithNumber(this.draft.Style);

    /// <summary>The name's face (setup-start.toml 3.92).</summary>
    public ReceiptFontChoice? SelectedNameFont
    {
        get => this.selectedNameFont;
        set
        {
            if (value is not null && !this.loading && this.selectedNameFont?.Value != value.Value)
            {
                this.Edit((design) => design with { NameFont = (ReceiptNameFont)value.Value });
            }
        }
    }

    /// <summary>The text's face (setup-start.toml 3.92).</summary>
    public ReceiptFontChoice? SelectedTextFont
    {
        get => this.selectedTextFont;
        set
        {
            if (value is not null && !this.loading && this.selectedTextFont?.Value != value.Value)
            {
                this.Edit((design) => design with { TextFont = (ReceiptTextFont)value.Value });
            }
        }
    }

    /// <summary>The name choices.</summary>
    public ObservableCollection<ReceiptFontChoice> NameFonts { get; } = [];

    /// <summary>The text choices.</summary>
    public ObservableCollection<ReceiptFontChoice> TextFonts { get; } = [];

    /// <summary>Whether there is a name to set in a face at all (setup-start.toml 3.92).</summary>
    public bool NameFontEnabled => this.draft.ShowName && ReceiptFonts.OffersNameFont(this.draft.Style);

    /// <summary>Whether the text's face takes effect in the style being drawn.</summary>
    public bool TextFontEnabled => ReceiptFonts.OffersTextFont(this.draft.Style);

    /// <summary>The line under the text face.</summary>
    public string TextFontNote => this.words.GetValueOrDefault(
        !this.TextFontEnabled ? "TextFontNotBoxed"
        : this.draft.TextFont == ReceiptTextFont.Printer ? "TextFontPrinterNote" : "TextFontPictureNote",
        string.Empty);

    /// <summary>The cashier's name.</summary>
    public bool ShowCashier
    {
        get => this.draft.ShowCashier;
        set => this.Edit((design) => design with { ShowCashier = value });
    }

    /// <summary>The customer.</summary>
    public bool ShowCustomer
    {
        get => this.draft.ShowCustomer;
        set => this.Edit((design) => design with { ShowCustomer = value });
    }

    /// <summary>Whether the details row is offered at all.</summary>
    public bool DetailsEnabled => this.draft.Style != ReceiptStyle.Minimal;

    /// <summary>The line under the footer's size choices.</summary>
    public string FooterSizeNote { get; private set; } = string.Empty;

    /// <summary>The line under the items, the room a name has on the paper.</summary>
    public string ItemsNote { get; private set; } = string.Empty;

    /// <summary>The line under a footer.</summary>
    public string FooterNote { get; private set; } = string.Empty;

    /// <summary>Whether the boxed style's note is shown.</summary>
    public bool ShowsBoxedNote => this.draft.Style == ReceiptStyle.Boxed;

    /// <summary>The support line printed at the foot of every receipt.</summary>
    public string LastLine => TelmeZoSupport.ReceiptLine;

    /// <summary>The footer editor's lines.</summary>
    public ObservableCollection<ReceiptTextEntryViewModel> FooterEntries { get; } = [];

    /// <summary>Whether a line may be added at all.</summary>
    public bool CanAddFooter => this.FooterEntries.Count < 6;

    /// <summary>Whether the style carries Urdu at all.</summary>
    public bool UrduEnabled => this.draft.Style
        is ReceiptStyle.Standard
        or ReceiptStyle.Boxed
        or ReceiptStyle.TaxColumn;

    /// <summary>The Urdu lines' editor.</summary>
    public ObservableCollection<ReceiptTextEntryViewModel> UrduEntries { get; } = [];

    /// <summary>Whether another Urdu line may be added.</summary>
    public bool CanAddUrdu => this.UrduEnabled && this.UrduEntries.Count < 3;

    /// <summary>Whether the Urdu footer is not offered on this style.</summary>
    public bool ShowsUrduNotHere => !this.UrduEnabled;

    /// <summary>Whether Back to defaults has anything to undo.</summary>
    public bool ShowsDefaultsLink =>
        ReceiptDesignSettings.Changes(ReceiptDesign.DefaultsFor(this.draft.Style, this.draft.Content)
            with { NameUrdu = this.draft.NameUrdu }, this.draft).Count > 0;
    /// <summary>The logo's line, for the business with a logo written in settings.</summary>
    public string LogoNote => this.loaded
        ? this.words.GetValueOrDefault(this.hasLogo ? "LogoNote" : "NoLogoNote", string.Empty)
        : string.Empty;

    /// <summary>The changes not yet saved, the second paper's among them.</summary>
    protected override int OtherEditCount =>
        ReceiptDesignSettings.Changes(this.saved, this.draft).Count + (this.secondPaper?.EditCount ?? 0);

    /// <summary>Hands the page the second paper's panel.</summary>
    public void AttachSecondPaper(IReceiptDesignPanel panel)
    {
        ArgumentNullException.ThrowIfNull(panel);
        // The previous panel is unhooked first; otherwise its edits would still trigger
        // reevaluation after it has been replaced.
        if (this.secondPaper is not null)
        {
            this.secondPaper.EditsChanged -= this.OnSecondPaperEdited;
        }

        this.secondPaper = panel;
        panel.EditsChanged += this.OnSecondPaperEdited;
        // Reevaluated at once so the edit count includes whatever the new panel already holds.
        this.Reevaluate();
    }

    /// <summary>Back to the defaults, leaving the Urdu name the business wrote alone.</summary>
    public void BackToDefaults()
    {
        // Only the Urdu name survives; every other field, footer lines included, returns to the
        // defaults for the current style and content.
        this.Edit(
            design => ReceiptDesign.DefaultsFor(design.Style, design.Content) with
            {
                NameUrdu = design.NameUrdu,
            });
        // Edit reloads the editors only when style or content change, and neither changes here, so
        // the footer and Urdu editors are reloaded explicitly from the new draft.
        this.LoadEntries();
        // Rebuilt again after the reload, so that row summaries and footer notes count the
        // reloaded lines rather than the ones shown before.
        this.Rebuild();
    }

    /// <summary>What the device said, or what went wrong saying it.</summary>
    public async Task TestPrintAsync(CancellationToken cancellationToken = default)
    {
        // A second request while one is in flight is dropped without a message rather than queued.
        if (this.testing)
        {
            return;
        }

        this.testing = true;
        this.Notify(nameof(this.IsTesting));
        this.Notify(nameof(this.CanTestPrint));
        try
        {
            // The kitchen paper asks its own working model, on its own sheet.
            if (this.ShowKitchen && this.secondPaper is { } panel)
            {
                await panel.TestPrintAsync(cancellationToken);
                return;
            }

            // The test prints the unsaved draft, not the saved design, so the owner can try a
            // change before keeping it.
            var result = await this.context.TestPrintAsync(this.draft, cancellationToken);
            switch (result.Kind)
            {
                case ReceiptTestKind.NoPrinter:
                    this.SetTest(this.words["TestNoPrinter"], InlineNoticeTone.Warning);
                    break;
                case ReceiptTestKind.Refused:
                    this.SetTest(this.words["TestRefused"], InlineNoticeTone.Warning);
                    break;
                default:
                    this.SetTest(
                        result.Outcome is { Succeeded: true }
                            ? this.Localiser.Text(SetupReceiptStringKeys.TestPrinted, new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["printer"] = result.PrinterName,
                            })
                            : this.Localiser.Text(SetupReceiptStringKeys.TestFailed, new Dictionary<string, string>(StringComparer.Ordinal)
                            {
                                ["reason"] = this.Localiser.Text(PrintFailureText.Reason(result.Outcome?.Reason ?? default)),
                            }),
                        result.Outcome is { Succeeded: true } ? InlineNoticeTone.Positive : InlineNoticeTone.Danger);
                    break;
            }
        }
        finally
        {
            this.testing = false;
            this.Notify(nameof(this.IsTesting));
            this.Notify(nameof(this.CanTestPrint));
        }
    }

    /// <summary>Switches to the compare view, or back.</summary>
    public void ToggleCompare()
    {
        this.comparing = !this.comparing;
        this.Notify(nameof(this.ShowDesign));
        this.Notify(nameof(this.ShowCompare));
        this.Notify(nameof(this.ShowZones));
        if (this.comparing)
        {
            this.BuildComparison();
        }
    }

    /// <summary>Opens one section's options, closing the others.</summary>
    public void ToggleOpen(ReceiptSectionRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        // The new state is taken before all rows are closed, because closing would otherwise flip
        // this row's own IsOpen and a second click could not close it.
        var open = !row.IsOpen;
        foreach (var other in this.sectionRows)
        {
            other.IsOpen = false;
        }

        row.IsOpen = open;
    }

    /// <summary>Adds an empty footer line and leaves it ready to receive, or does nothing at the limit.</summary>
    public void AddFooter()
    {
        if (!this.CanAddFooter)
        {
            return;
        }

        // A new line starts empty at size 1, and the draft takes the editor's lines at once so the
        // count and preview agree.
        this.FooterEntries.Add(this.NewFooterEntry(string.Empty, 1));
        this.draft = this.WithFooterEntries(this.draft);
        this.AfterFooterChange();
    }

    /// <summary>Takes away one footer line.</summary>
    public void RemoveFooter(ReceiptTextEntryViewModel entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        this.FooterEntries.Remove(entry);
        this.draft = this.WithFooterEntries(this.draft);
        this.AfterFooterChange();
    }

    /// <summary>Adds an empty Urdu line.</summary>
    public void AddUrdu()
    {
        if (!this.CanAddUrdu)
        {
            return;
        }

        this.UrduEntries.Add(this.NewUrduEntry(string.Empty));
        this.AfterFooterChange();
    }

    /// <summary>Takes away one Urdu line.</summary>
    public void RemoveUrdu(ReceiptTextEntryViewModel entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        this.UrduEntries.Remove(entry);
        this.AfterFooterChange();
    }
    protected override async Task<SettingsSaveResult> SaveCoreAsync(CancellationToken cancellationToken)
    {
        // The actor is read once, so every change in this save is attributed to the same user.
        var who = this.actor();
        int applied = 0;
        int refused = 0;
        bool onlyPermission = true;
        bool licenceLocked = false;
        var changes = ReceiptDesignSettings.Changes(this.saved, this.draft);
        foreach (var (definition, value) in changes)
        {
            // With no actor, no change is sent at all; each one is counted as refused.
            if (who is null)
            {
                refused++;
            }
            else
            {
                var outcome = await this.administration.ChangeAsync(
                    who,
                    new SettingChange(definition.Id, SettingScope.Business, Guid.Empty, value, false),
                    cancellationToken);
                // A change the store reports as already in place counts as applied, not refused.
                var ok = outcome.Verdict is GuardVerdict.Executed
                    && outcome.Result.Verdict is SettingChangeVerdict.Applied or SettingChangeVerdict.NoChange;
                if (ok)
                {
                    applied++;
                }
                else
                {
                    refused++;
                    // This stays true only if every refusal so far was for permission; a single
                    // refusal of another kind makes the result a general refusal.
                    onlyPermission &= outcome.Verdict is GuardVerdict.PermissionDenied;
                    licenceLocked |= outcome.Verdict is GuardVerdict.LicenceLocked;
                }
            }
        }

        // A session with no actor cannot act, so every change it held is reported as not permitted.
        if (who is null && changes.Count > 0)
        {
            // This is forced true because no call was made above, so onlyPermission was never
            // narrowed by a real verdict.
            onlyPermission = true;
        }

        // The second paper is saved next, and its no is folded into the same one answer.
        // Nothing was made when nothing ran.
        if (this.secondPaper is { EditCount: > 0 } panel)
        {
            // The second paper is saved only when it holds edits, so an untouched panel adds
            // nothing to either count.
            var result = await panel.SaveAsync(cancellationToken);
            applied += result.Applied;
            refused += result.Refused;
            // A panel that refused nothing leaves the permission verdict as it stands.
            onlyPermission &= result.Refused is 0 || result.NotPermitted;
            licenceLocked |= result.LicenceLocked;
        }

        // The saved state is read back rather than copied from the draft. A change that was
        // refused keeps its old stored value, and so it still shows as an edit afterwards.
        this.saved = this.context.ReadSaved();
        this.Notify(nameof(this.ShowsDefaultsLink));
        this.Rebuild();
        return new SettingsSaveResult(
            applied,
            refused,
            refused > 0 & onlyPermission,
            licenceLocked);
    }

    /// <summary>Back to what the business last kept.</summary>
    protected override void DiscardCore()
    {
        // The second paper is discarded along with the receipt, so the combined edit count falls
        // to zero.
        this.draft = this.saved;
        this.secondPaper?.Discard();
        // The editors are reloaded before the rebuild, so that the footer lines and notes come
        // from the saved design.
        this.LoadEntries();
        this.Rebuild();
    }

    protected override void Resolve()
    {
        base.Resolve();

        // Words are rebuilt from scratch on every language change; every indexer lookup below
        // assumes the key is present.
        this.words.Clear();
        foreach (var (name, key) in SetupReceiptStringKeys.All)
        {
            this.words[name] = this.Localiser.Text(key);
        }

        // Refilling the lists makes the bound choosers push selections back, and the loading flag
        // turns those pushes into no-ops.
        this.loading = true;
        this.FillChoices();
        this.loading = false;

        // A language change made from inside the page must still redraw the rows.
        if (this.sectionRows is not null && this.loaded)
        {
            this.LoadEntries();
            this.Rebuild();
        }
    }

    /// <summary>
    /// Reads the saved design, the printer's width, the business and its licence, and the
    /// second paper, then draws the page.
    /// </summary>
    public Task LoadAsync(CancellationToken cancellationToken = default)
    {
        // The source is read on the calling thread before the deferred work starts, so a later
        // reassignment does not affect this load.
        var secondPaperSource = this.SecondPaperSource;
        return this.LoadPageAsync(
            () =>
            {
                var read = this.context.ReadSaved();
                // Any printer width other than 58 mm is treated as 80 mm.
                var width = this.context.PrinterWidth == PaperWidth.Mm58 ? PaperWidth.Mm58 : PaperWidth.Mm80;
                var content = this.context.BusinessContent;
                // Warm is given the design and width that were just read, before the results are
                // applied to the page.
                this.context.Warm(read, width);
                return (
                    read, width, content,
                    this.context.HasLogo,
                    this.context.ShowsDrugLicence,
                    this.context.DrugLicence,
                    Second: secondPaperSource?.Invoke());
            },
            (saved) =>
            {
                // The draft starts equal to the saved design, so a fresh load shows no unsaved
                // edits.
                this.saved = saved.read;
                this.draft = this.saved;
                this.width = saved.width;
                this.businessContent = saved.content;
                this.hasLogo = saved.HasLogo;
                this.offersDrugLicence = saved.ShowsDrugLicence;
                this.savedLicence = saved.DrugLicence;
                // Set before Refresh, because LogoNote stays empty until the page counts as
                // loaded.
                this.loaded = true;

                // A finished model stands behind a second paper none of it drew.
                if (saved.Second is { } second)
                {
                    // The panel is attached before its view is set, so edit counting is hooked up
                    // by the time the second paper can be shown.
                    this.AttachSecondPaper(second.Panel);
                    this.KitchenTicketPanel = second.MakeView();
                    this.KitchenTicketPreview = second.MakePreview?.Invoke();
                }

                this.Refresh();
            },
            cancellationToken);
    }

    /// <summary>Asked for when the page is shown, chosen by whoever builds this model.</summary>
    public Func<ReceiptSecondPaper?>? SecondPaperSource { get; set; }

    private static SettingSpec SpecOf(SettingDefinition definition) => new(
        definition.Id,
        SettingsStringKeys.Label(definition),
        SettingsStringKeys.Explanation(definition),
        null,
        null,
        PermissionKey.For("settings.receipt"),
        Feature.ReceiptDesign,
        false);

    private void Edit(Func<ReceiptDesign, ReceiptDesign> change)
    {
        // Style and content are remembered because footer defaults depend on content, and the
        // editors are reloaded only when one of them changes. Reloading them on every keystroke
        // would discard the entry being typed.
        var before = this.draft.Style;
        var contentBefore = this.draft.Content;
        this.draft = change(this.draft);
        if (this.draft.Style != before || this.draft.Content != contentBefore)
        {
            this.LoadEntries();
        }

        this.Rebuild();
    }

    /// <summary>Ticking a ticked area's box switches its sections.</summary>
    private void OnTicked(ReceiptSectionRowViewModel row, bool isOn)
    {
        // RefreshRows sets the rows' ticks while loading is on, and without this guard those
        // writes would come back here as edits.
        if (this.loading)
        {
            return;
        }

        // Name, details, items and totals have no tick of their own, so ticking them leaves the
        // design unchanged.
        this.Edit(design => row.Section switch
        {
            ReceiptSection.Logo => design with { ShowLogo = isOn },
            ReceiptSection.Address => design with { ShowAddress = isOn },
            ReceiptSection.TaxNumbers => design with { ShowTaxNumbers = isOn },
            ReceiptSection.DrugLicence => design with { ShowDrugLicence = isOn },
            ReceiptSection.Payments => design with { ShowPayments = isOn },
            ReceiptSection.TaxByRate => design with { ShowTaxByRate = isOn },
            ReceiptSection.Footer => design with { ShowFooter = isOn },
            ReceiptSection.Code => design with { ShowCode = isOn },
            _ => design,
        });
    }

    private void OnSecondPaperEdited(object? sender, EventArgs e) => this.Reevaluate();

    /// <summary>
    /// Every footer entry is limited to the narrow paper's 32 columns, whatever width is being
    /// previewed.
    /// </summary>
    private ReceiptTextEntryViewModel NewFooterEntry(string text, int size) =>
        new(text, FooterNarrow, this.CountText, this.OnFooterTyped, this.SizeNames(), size);

    private string[] SizeNames() =>
    [
        this.words["SizeNormal"],
        this.words["FooterSizeLarge"],
        this.words["SizeLarger"],
    ];

    /// <summary>The design with the footer editor's lines in it.</summary>
    private ReceiptDesign WithFooterEntries(ReceiptDesign design) =>
        this.WithFooterEntries(design, this.FooterEntries);

    /// <summary>The design with these footer lines in it, each line at its own size.</summary>
    private ReceiptDesign WithFooterEntries(ReceiptDesign design, IReadOnlyList<ReceiptTextEntryViewModel> entries) =>
        design with
        {
            FooterMessages = entries.Select(entry => entry.Text).ToArray(),
            FooterSizes = entries.Select(entry => entry.Size).ToArray(),
        };

    /// <summary>
    /// After a footer or Urdu line was added, removed or typed: the Urdu lines go into the draft
    /// (the footer lines are already there), the add buttons are re-read, and the rows, notes and
    /// paper are drawn again.
    /// </summary>
    private void AfterFooterChange()
    {
        this.draft = this.draft with { FooterUrdu = this.UrduEntries.Select(entry => entry.Text).ToArray() };
        this.Notify(nameof(this.CanAddFooter));
        this.Notify(nameof(this.CanAddUrdu));
        this.Rebuild();
    }

    private ReceiptTextEntryViewModel NewUrduEntry(string text) =>
        new(text, FooterNarrow, (_, _) => this.words["UrduLabel"], this.OnUrduTyped, null, 1);

    /// <summary>The line under the tally.</summary>
    private string CountText(int count, int limit) => this.Localiser.Text(
        SetupReceiptStringKeys.FooterCount,
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["limit"] = limit.ToString(System.Globalization.CultureInfo.InvariantCulture),
        });

    private void OnFooterTyped(ReceiptTextEntryViewModel entry)
    {
        if (this.loading)
        {
            return;
        }

        // Written into the draft on every keystroke, so the preview and the edit count follow the
        // typing.
        this.draft = this.WithFooterEntries(this.draft);
        this.AfterFooterChange();
    }

    private void OnUrduTyped(ReceiptTextEntryViewModel entry)
    {
        if (!this.loading)
        {
            this.AfterFooterChange();
        }
    }

    private void LoadEntries()
    {
        // The previous flag is restored afterwards rather than cleared, because this may run
        // inside another loading block.
        var wasLoading = this.loading;
        this.loading = true;
        this.FooterEntries.Clear();
        this.UrduEntries.Clear();
        // A draft with no footer lines of its own takes the footer defaults for its content.
        var lines = this.draft.FooterMessages ?? this.context.FooterDefaults(this.draft.Content);
        for (var i = 0; i < lines.Count; i++)
        {
            // Each line's own size (setup-start.toml 3.77).
            this.FooterEntries.Add(this.NewFooterEntry(lines[i], this.draft.FooterSizeAt(i)));
        }

        foreach (var line in this.draft.FooterUrdu)
        {
            this.UrduEntries.Add(this.NewUrduEntry(line));
        }

        // Restored only after both editors are refilled, so typing handlers ignore the entries
        // being created.
        this.loading = wasLoading;
        this.Notify(nameof(this.CanAddFooter));
        this.Notify(nameof(this.CanAddUrdu));
    }

    private void FillChoices()
    {
        this.Papers.Clear();
        // These values, 0 and 1, are the ones SelectedPaper and ShowKitchen compare against.
        this.Papers.Add(new ReceiptOptionChoice(0, this.words["SwitchReceipt"], string.Empty));
        this.Papers.Add(new ReceiptOptionChoice(1, this.words["SwitchKitchen"], string.Empty));
        this.Styles.Clear();
        foreach (var style in StyleOrder)
        {
            this.Styles.Add(new ReceiptOptionChoice((int)style, this.StyleName(style), this.StyleLine(style)));
        }

        this.Contents.Clear();
        foreach (var content in ReceiptContents.All)
        {
            // Offered whether or not it is the business's kind (setup-start.toml 6.8).
            var yours = content == this.businessContent;
            this.Contents.Add(new ReceiptOptionChoice(
                (int)content, this.ContentName(content), yours ? this.words["Yours"] : string.Empty, yours));
        }

        this.Widths.Clear();
        // Choice values are compared with the cast PaperWidth in SelectChoices, so 2 and 1 must
        // stay equal to the enum's values for 80 mm and 58 mm, or no width shows as chosen.
        this.Widths.Add(new ReceiptOptionChoice(2, this.words["Width80"], string.Empty));
        this.Widths.Add(new ReceiptOptionChoice(1, this.words["Width58"], string.Empty));
        this.LogoSizes.Clear();
        this.LogoSizes.Add(new ReceiptOptionChoice(1, this.words["SizeSmall"], string.Empty));
        this.LogoSizes.Add(new ReceiptOptionChoice(2, this.words["SizeMedium"], string.Empty));
        this.LogoSizes.Add(new ReceiptOptionChoice(3, this.words["SizeLarge"], string.Empty));
        this.LogoPositions.Clear();
        this.LogoPositions.Add(new ReceiptOptionChoice(1, this.words["PosLeft"], string.Empty));
        this.LogoPositions.Add(new ReceiptOptionChoice(2, this.words["PosCentre"], string.Empty));
        this.NameSizes.Clear();
        this.NameSizes.Add(new ReceiptOptionChoice(0, this.words["NameNormal"], string.Empty));
        this.NameSizes.Add(new ReceiptOptionChoice(1, this.words["NameLarge"], string.Empty));
        this.CodeKinds.Clear();
        this.CodeKinds.Add(new ReceiptOptionChoice(0, this.words["CodeKindQr"], string.Empty));
        this.CodeKinds.Add(new ReceiptOptionChoice(1, this.words["CodeKindBarcode"], string.Empty));
        this.CodePlaces.Clear();
        this.CodePlaces.Add(new ReceiptOptionChoice(0, this.words["CodePlaceEnd"], string.Empty));
        this.CodePlaces.Add(new ReceiptOptionChoice(1, this.words["CodePlaceNumber"], string.Empty));
        this.LongNameChoices.Clear();
        this.LongNameChoices.Add(new ReceiptOptionChoice(1, this.words["NamesWrap"], string.Empty));
        this.LongNameChoices.Add(new ReceiptOptionChoice(2, this.words["NamesCut"], string.Empty));
        this.LongNameChoices.Add(new ReceiptOptionChoice(3, this.words["NamesShort"], string.Empty));
        this.Alignments.Clear();
        this.Alignments.Add(new ReceiptOptionChoice(2, this.words["AlignCentre"], string.Empty));
        this.Alignments.Add(new ReceiptOptionChoice(1, this.words["AlignLeft"], string.Empty));
        this.NameFonts.Clear();
        foreach (var font in ReceiptFonts.NameFonts)
        {
            // A font with no typeface of its own is shown in the fixed-pitch printer face.
            this.NameFonts.Add(new ReceiptFontChoice((int)font, this.FontName(font), ReceiptTypefaces.Of(font) ?? PrinterFace));
        }

        this.TextFonts.Clear();
        foreach (var font in ReceiptFonts.TextFonts)
        {
            this.TextFonts.Add(new ReceiptFontChoice((int)font, this.FontName(font), ReceiptTypefaces.Of(font) ?? PrinterFace));
        }

        this.SelectChoices();
    }

    private void SelectChoices()
    {
        var wasLoading = this.loading;
        this.loading = true;
        this.selectedStyle = this.Styles.FirstOrDefault(choice => choice.Value == (int)this.draft.Style);
        this.selectedContent = this.Contents.FirstOrDefault(choice => choice.Value == (int)this.draft.Content);
        this.selectedWidth = this.Widths.FirstOrDefault(choice => choice.Value == (int)this.width);
        this.selectedLogoSize = this.LogoSizes.FirstOrDefault(choice => choice.Value == (int)this.draft.LogoSize);
        this.selectedLogoPosition = this.LogoPositions.FirstOrDefault(choice => choice.Value == (int)this.draft.LogoAlignment);
        this.selectedNameSize = this.NameSizes.FirstOrDefault(choice => choice.Value == (this.draft.NameLarge ? 1 : 0));
        // A stored value that matches no choice falls back to the first choice. The draft itself
        // is not changed by this.
        this.selectedLongNames = this.LongNameChoices.FirstOrDefault(choice => choice.Value == (int)this.draft.LongNames)
            ?? this.LongNameChoices.FirstOrDefault();
        this.selectedAlignment = this.Alignments.FirstOrDefault(choice => choice.Value == (this.draft.FooterCentred ? 2 : 1));
        this.selectedCodeKind = this.CodeKinds.FirstOrDefault(choice => choice.Value == (int)this.draft.CodeKind)
            ?? this.CodeKinds.FirstOrDefault();
        // The place is taken from ReceiptCodes.PlaceOf, not from the draft field, so a style that
        // fixes the place shows the place it actually uses.
        this.selectedCodePlace = this.CodePlaces.FirstOrDefault(choice => choice.Value == (int)ReceiptCodes.PlaceOf(this.draft))
            ?? this.CodePlaces.FirstOrDefault();
        this.selectedNameFont = this.NameFonts.FirstOrDefault(choice => choice.Value == (int)this.draft.NameFont)
            ?? this.NameFonts.FirstOrDefault();
        this.selectedTextFont = this.TextFonts.FirstOrDefault(choice => choice.Value == (int)this.draft.TextFont)
            ?? this.TextFonts.FirstOrDefault();
        // The fields above were set directly, bypassing the setters, so every chooser is notified
        // here while loading is still on.
        foreach (var name in new[]
        {
            nameof(this.SelectedStyle), nameof(this.SelectedContent), nameof(this.SelectedWidth), nameof(this.SelectedLogoSize), nameof(this.SelectedLogoPosition),
            nameof(this.SelectedNameSize), nameof(this.SelectedLongNames), nameof(this.SelectedAlignment),
            nameof(this.SelectedCodeKind), nameof(this.SelectedCodePlace),
            nameof(this.SelectedNameFont), nameof(this.SelectedTextFont),
        })
        {
            this.Notify(name);
        }

        this.loading = wasLoading;
    }

    private string StyleName(ReceiptStyle style) => this.words[style switch
    {
        ReceiptStyle.Minimal => "StyleMinimal",
        ReceiptStyle.Compact => "StyleCompact",
        ReceiptStyle.Boxed => "StyleBoxed",
        ReceiptStyle.TaxColumn => "StyleTaxColumn",
        _ => "StyleStandard",
    }];

    private string StyleLine(ReceiptStyle style) => this.words[style switch
    {
        ReceiptStyle.Minimal => "StyleMinimalLine",
        ReceiptStyle.Compact => "StyleCompactLine",
        ReceiptStyle.Boxed => "StyleBoxedLine",
        ReceiptStyle.TaxColumn => "StyleTaxColumnLine",
        _ => "StyleStandardLine",
    }];

    private string FontName(ReceiptTextFont font) => this.words[font switch
    {
        ReceiptTextFont.JetBrainsMono => "FontJetBrainsMono",
        ReceiptTextFont.ChivoMono => "FontChivoMono",
        ReceiptTextFont.MartianMono => "FontMartianMono",
        ReceiptTextFont.GeistMono => "FontGeistMono",
        ReceiptTextFont.FragmentMono => "FontFragmentMono",
        _ => "FontPrinter",
    }];

    private string FontName(ReceiptNameFont font) => this.words[font switch
    {
        ReceiptNameFont.Poppins => "FontPoppins",
        ReceiptNameFont.Merriweather => "FontMerriweather",
        ReceiptNameFont.Lora => "FontLora",
        ReceiptNameFont.SourceSerif => "FontSourceSerif",
        ReceiptNameFont.Montserrat => "FontMontserrat",
        _ => "FontPrinter",
    }];

    private string ContentName(ReceiptContent content) => this.words[content switch
    {
        ReceiptContent.Grocery => "ContentGrocery",
        ReceiptContent.Clothing => "ContentClothing",
        ReceiptContent.Pharmacy => "ContentPharmacy",
        ReceiptContent.Mobile => "ContentMobile",
        _ => "ContentGeneral",
    }];

    private void Rebuild()
    {
        // Nothing is drawn before the rows exist.
        if (this.sectionRows is null)
        {
            return;
        }

        // Selections are synced first, then the rows, then the paper. The row summaries read flags
        // such as NameFontEnabled from the draft that is now current.
        this.SelectChoices();
        this.RefreshRows();
        this.RebuildPaper();
        foreach (var name in new[]
        {
            nameof(this.NameBold), nameof(this.NameLine), nameof(this.NameUrduOn), nameof(this.NameUrdu),
            nameof(this.ShowCashier), nameof(this.ShowCustomer),
            nameof(this.ShowSku), nameof(this.ShowBarcode), nameof(this.ShowMrpSavings), nameof(this.ShowDiscountColumn),
            nameof(this.ShowImei), nameof(this.ShowSerial), nameof(this.ShowCondition), nameof(this.ShowPta), nameof(this.ShowCarrierLock), nameof(this.ShowFaults), nameof(this.ShowWarranty), nameof(this.ShowBatch),
            nameof(this.NameSizeEnabled), nameof(this.NameLineEnabled),
            nameof(this.UrduEnabled), nameof(this.DetailsEnabled), nameof(this.FooterSizeEnabled),
            nameof(this.CodeWithNumberEnabled), nameof(this.ShowsBoxedNote),
            nameof(this.ShowsUrduNotHere), nameof(this.ShowsDefaultsLink),
            nameof(this.CanAddUrdu), nameof(this.LogoNote),
            nameof(this.ShowName), nameof(this.NameFontEnabled), nameof(this.TextFontEnabled), nameof(this.TextFontNote)
        })
        {
            this.Notify(name);
        }

        if (this.comparing)
        {
            this.BuildComparison();
        }

        // The edit count is reevaluated last so that it sees the final draft.
        this.Reevaluate();
    }

    private void RefreshRows()
    {
        var style = this.draft.Style;
        var styleName = this.StyleName(style);
        var wasLoading = this.loading;
        // Row.Show sets tick states, and with loading on, OnTicked ignores them.
        this.loading = true;

        // A section the style declines says so, in the style's own name.
        string NotInStyle(ReceiptSection section) => ReceiptStyles.Offers(style, section)
            ? string.Empty
            : this.Localiser.Text(
                SetupReceiptStringKeys.NotInStyle,
                new Dictionary<string, string>(StringComparer.Ordinal) { ["style"] = styleName });

        void Row(ReceiptSectionRowViewModel row, string name, string summary, bool tick, bool isOn)
        {
            // A section the style does not offer is drawn switched off and inert, whatever the
            // draft holds, but the draft's flag is kept for when the style changes back.
            var inert = !ReceiptStyles.Offers(style, row.Section);
            row.Show(name, summary, inert, NotInStyle(row.Section), tick, isOn && !inert);
        }

        Row(this.LogoRow, this.words["SecLogo"], $"{this.words[this.draft.LogoSize switch
        {
            ReceiptLogoSize.Small => "SizeSmall",
            ReceiptLogoSize.Large => "SizeLarge",
            _ => "SizeMedium",
        }]} · {this.words[this.draft.LogoAlignment == ReceiptAlignment.Left ? "PosLeft" : "PosCentre"]}",
            true, this.draft.ShowLogo);

        var nameParts = new List<string>();
        // The Urdu part counts only where the style carries Urdu, so a name hidden under a style
        // without Urdu summarises as none.
        var urduOnShelf = this.UrduEnabled && this.draft.NameUrduOn;
        if (this.NameFontEnabled && this.draft.NameFont != ReceiptNameFont.Printer)
        {
            nameParts.Add(this.FontName(this.draft.NameFont));
        }

        // Parentheses matter here: the size and bold parts show only when the name is shown and
        // the style is Standard or TaxColumn.
        if (this.draft.ShowName && this.draft.Style is ReceiptStyle.Standard or ReceiptStyle.TaxColumn)
        {
            nameParts.Add(this.words[this.draft.NameLarge ? "NameLarge" : "NameNormal"]);
            if (this.draft.NameBold)
            {
                nameParts.Add(this.words["SumBold"]);
            }
        }

        if (urduOnShelf)
        {
            nameParts.Add(this.words[this.draft.ShowName ? "SumUrdu" : "SumUrduOnly"]);
        }

        if (this.NameLineEnabled && this.draft.NameLine.Length > 0)
        {
            nameParts.Add(this.words["SumLine"]);
        }

        Row(
            this.NameRow,
            this.words["SecName"],
            !this.draft.ShowName && !urduOnShelf ? this.words["SumNameNone"]
                : this.draft.Style switch
                {
                    ReceiptStyle.Minimal => this.words["SumPlain"],
                    ReceiptStyle.Compact => this.words["SumNameCompact"],
                    ReceiptStyle.Boxed => string.Join(" · ", new[] { this.words["SumNameBoxed"] }.Concat(nameParts)),
                    _ => string.Join(" · ", nameParts),
                },
            false,
            true);
        Row(
            this.AddressRow,
            this.words["SecAddress"],
            this.words[this.draft.Style == ReceiptStyle.Compact ? "SumAddressCompact" : "SumAddress"],
            true,
            this.draft.ShowAddress);
        // The tax numbers are read live from the context, so a summary with no numbers shows the
        // none wording even when the row is ticked.
        var (ntn, strn) = this.context.TaxNumbers;
        var taxParts = new List<string>();
        if (ntn.Length > 0)
        {
            taxParts.Add(this.Localiser.Text(ReceiptDesignPrintingKeys.NationalTaxNumber, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["number"] = ntn,
            }));
        }

        if (strn.Length > 0)
        {
            taxParts.Add(this.Localiser.Text(ReceiptDesignPrintingKeys.SalesTaxNumber, new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["number"] = strn,
            }));
        }

        Row(
            this.TaxRow,
            this.words["SecTax"],
            taxParts.Count == 0 ? this.words["SumTaxNone"]
                : this.draft.Style == ReceiptStyle.Compact ? this.words["SumTaxCompact"]
                : string.Join(", ", taxParts),
            true,
            this.draft.ShowTaxNumbers);
        var licenceParts = new List<string>();
        if (this.savedLicence.DrugLicence.Length > 0)
        {
            licenceParts.Add(this.savedLicence.DrugLicence);
        }

        if (this.savedLicence.ControlledLicence.Length > 0)
        {
            licenceParts.Add(this.savedLicence.ControlledLicence);
        }

        Row(
            this.DrugLicenceRow,
            this.words["SecDrugLicence"],
            licenceParts.Count == 0 ? this.words["SumTaxNone"] : string.Join(", ", licenceParts),
            true,
            this.draft.ShowDrugLicence);
        var drawn = 0;
        // The row numbers follow this order, with the licence between the tax numbers and the
        // details. For example, without a licence the eleven other rows are numbered 1 to 11; with
        // one they run 1 to 12 and details becomes 6.
        foreach (var row in new[]
        {
            this.LogoRow, this.NameRow, this.AddressRow, this.TaxRow, this.DrugLicenceRow, this.DetailsRow, this.ItemsRow, this.TotalsRow,
            this.PaymentsRow, this.TaxByRateRow, this.FooterRow, this.CodeRow,
        })
        {
            // A licence nobody holds has no number on the print, so it takes no place either.
            var drawn2 = !ReferenceEquals(row, this.DrugLicenceRow) || this.offersDrugLicence;
            // The pre-increment numbers only the rows that are drawn; the hidden licence takes 0
            // and leaves no gap.
            row.Place(drawn2 ? ++drawn : 0, drawn2);
        }

        // Number and date are always listed; the cashier and customer are added only when ticked.
        var details = new List<string> { this.words["DetailNumber"], this.words["DetailDate"] };
        if (this.draft.ShowCashier)
        {
            details.Add(this.words["DetailCashier"]);
        }

        // The customer counts only where the style offers details, so the Minimal style never
        // lists it.
        if (this.DetailsEnabled && this.draft.ShowCustomer)
        {
            details.Add(this.words["DetailCustomer"]);
        }

        Row(this.DetailsRow, this.words["SecDetails"], string.Join(", ", details), false, true);
        var captions = new List<string>
        {
            this.words[this.draft.Style switch
            {
                ReceiptStyle.Minimal => "SumItemsMinimal",
                ReceiptStyle.Compact => "SumItemsCompact",
                ReceiptStyle.Boxed => "SumItemsBoxed",
                ReceiptStyle.TaxColumn => "SumItemsTaxColumn",
                _ => "SumItemsStandard",
            }],
        };
        if (this.draft.ShowSku)
        {
            captions.Add(this.words["CheckSku"]);
        }

        if (this.draft.ShowBarcode)
        {
            captions.Add(this.words["CheckBarcode"]);
        }

        if (this.draft.ShowMrpSavings)
        {
            captions.Add(this.words["CheckMrpSavings"]);
        }

        if (this.draft.ShowDiscountColumn)
        {
            captions.Add(this.words["CheckDiscountColumn"]);
        }

        // Device checks are summarised only where the edition offers them, even if the draft has
        // them on.
        if (this.ShowsDeviceChecks && this.draft.ShowSerial)
        {
            captions.Add(this.words["CheckSerial"]);
        }

        if (this.ShowsDeviceChecks && this.draft.ShowImei)
        {
            captions.Add(this.words["CheckImei"]);
        }

        if (this.ShowsDeviceChecks && this.draft.ShowCondition)
        {
            captions.Add(this.words["CheckCondition"]);
        }

        if (this.ShowsDeviceChecks && this.draft.ShowPta)
        {
            captions.Add(this.words["CheckPta"]);
        }

        if (this.ShowsDeviceChecks && this.draft.ShowCarrierLock)
        {
            captions.Add(this.words["CheckCarrier"]);
        }

        if (this.ShowsDeviceChecks && this.draft.ShowFaults)
        {
            captions.Add(this.words["CheckFaults"]);
        }

        if (this.draft.ShowWarranty)
        {
            captions.Add(this.words["CheckWarranty"]);
        }

        if (this.draft.ShowBatch)
        {
            captions.Add(this.words["CheckBatch"]);
        }

        Row(this.ItemsRow, this.words["SecItems"], string.Join(" · ", captions), false, true);
        Row(
            this.TotalsRow,
            this.words["SecTotals"],
            this.words[this.draft.Style switch
            {
                ReceiptStyle.Minimal => "SumTotalsMinimal",
                ReceiptStyle.Compact => "SumTotalsCompact",
                ReceiptStyle.Boxed => "SumTotalsBoxed",
                _ => "SumTotalsStandard",
            }],
            false,
            true);
        Row(
            this.PaymentsRow,
            this.words["SecPayments"],
            this.words[this.draft.Style is ReceiptStyle.Minimal or ReceiptStyle.Compact
                ? "SumPaymentsOne" : "SumPaymentsEach"],
            true,
            this.draft.ShowPayments);
        Row(this.TaxByRateRow, this.words["SecTaxByRate"], this.words["SumTaxByRate"], true, this.draft.ShowTaxByRate);
        // Compact always counts one footer line. Other styles count every footer entry, empty ones
        // included, and only Urdu lines that hold text.
        var footerLines = this.draft.Style == ReceiptStyle.Compact
            ? 1
            : this.FooterEntries.Count + this.UrduEntries.Count(entry => entry.Text.Trim().Length > 0);
        Row(
            this.FooterRow,
            this.words["SecFooter"],
            this.draft.Style == ReceiptStyle.Compact ? this.words["SumFooterFirst"]
                : this.Localiser.Plural(SetupReceiptStringKeys.SumFooter, footerLines),
            true,
            this.draft.ShowFooter);
        var place = ReceiptCodes.PlaceOf(this.draft);
        // The default QR at the end gets the short wording; any other kind or place spells out
        // both.
        var codeSummary = this.draft.CodeKind != ReceiptCodeKind.Qr || place != ReceiptCodePlace.End
            ? string.Join(" · ", [
                this.words[this.draft.CodeKind == ReceiptCodeKind.Barcode ? "CodeKindBarcode" : "CodeKindQr"],
                this.words[place == ReceiptCodePlace.WithNumber ? "CodePlaceNumber" : "CodePlaceEnd"],
            ])
            : this.words[this.draft.Style == ReceiptStyle.Compact ? "SumCodeSmall" : "SumCode"];
        Row(this.CodeRow, this.words["SecCode"], codeSummary, true, this.draft.ShowCode);

        // Restored before the notes are built, since nothing below sets a tick.
        this.loading = wasLoading;

        // 16 and 24 are the large-name columns quoted in the note, for 58 mm and 80 mm.
        var section = this.width == PaperWidth.Mm58 ? 16 : 24;
        var footerColumns = this.width == PaperWidth.Mm58 ? FooterNarrow : FooterWide;
        this.NameNote = this.Localiser.Text(SetupReceiptStringKeys.NameNote, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["large"] = section.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["width"] = footerColumns.ToString(System.Globalization.CultureInfo.InvariantCulture),
        });
        this.UrduNote = this.words["UrduNote"];

        // The room the style leaves a name on its line, measured from the draw that draws it
        // (setup-start.toml 6.17).
        var itemsRoom = this.draft.Style switch
        {
            ReceiptStyle.Boxed => footerColumns - 23,
            ReceiptStyle.Standard => footerColumns,
            ReceiptStyle.TaxColumn => footerColumns >= FooterWide ? footerColumns - 30 : footerColumns - 21,
            _ => footerColumns - 11,
        };
        this.ItemsNote = this.Localiser.Text(SetupReceiptStringKeys.ItemsNote, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["room"] = itemsRoom.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["width"] = footerColumns.ToString(System.Globalization.CultureInfo.InvariantCulture),
        });
        // This note quotes both widths whatever paper is chosen, so it does not change when the
        // width does.
        this.FooterSizeNote = this.Localiser.Text(SetupReceiptStringKeys.FooterSizeNote, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["two80"] = ReceiptTextSizes.ColumnsAt(FooterWide, 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["two58"] = ReceiptTextSizes.ColumnsAt(FooterNarrow, 2).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["three80"] = ReceiptTextSizes.ColumnsAt(FooterWide, 3).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["largest58"] = this.SizeNames()[ReceiptTextSizes.Largest(FooterNarrow) - 1],
        });
        this.Notify(nameof(this.FooterSizeNote));
        // Both papers' characters per line are quoted, so the note can compare the two papers.
        this.FooterNote = this.Localiser.Text(SetupReceiptStringKeys.FooterNote, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["wide"] = FooterWide.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["narrow"] = FooterNarrow.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["max"] = 6.ToString(System.Globalization.CultureInfo.InvariantCulture),
        });
        foreach (var name in new[] { nameof(this.NameNote), nameof(this.UrduNote), nameof(this.ItemsNote), nameof(this.FooterNote) })
        {
            this.Notify(name);
        }
    }

    private void RebuildPaper()
    {
        // The preview is composed from the draft and the chosen width, so it shows unsaved
        // changes.
        var preview = this.context.Compose(this.draft, this.width);
        this.Paper.Clear();
        foreach (var line in PaperLines(preview))
        {
            this.Paper.Add(line);
        }

        var columns = preview.Columns;
        this.previewNote = this.Localiser.Text(SetupReceiptStringKeys.PreviewNote, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["count"] = preview.SampleItems.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["width"] = this.width == PaperWidth.Mm58 ? "58" : "80",
            ["columns"] = columns.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["printer"] = this.context.PrinterName.Length > 0 ? this.context.PrinterName : this.words["NoPrinter"],
        });
        this.Notify(nameof(this.PreviewNote));
    }

    private void BuildComparison()
    {
        this.ComparePapers.Clear();
        foreach (var style in StyleOrder)
        {
            // Every compared style is drawn on 80 mm paper with the draft's other settings,
            // whatever width is chosen.
            var preview = this.context.Compose(this.draft with { Style = style }, PaperWidth.Mm80);
            this.ComparePapers.Add(new ReceiptComparePaper(
                this.StyleName(style),
                this.StyleLine(style),
                [.. PaperLines(preview)]));
        }
    }

    /// <summary>What the printer agent draws, line for line and picture for bit map.</summary>
    private static IEnumerable<ReceiptPaperLineViewModel> PaperLines(ReceiptPreview preview)
    {
        foreach (var line in preview.Lines)
        {
            // Bold draws heavy only, BoldDoubleHeight draws heavy and tall, and DoubleHeight draws
            // tall without the heavy weight.
            var bold = line.Emphasis is ReceiptEmphasis.Bold or ReceiptEmphasis.BoldDoubleHeight;
            var tall = line.Emphasis is ReceiptEmphasis.BoldDoubleHeight or ReceiptEmphasis.DoubleHeight;
            var side = line.Alignment switch
            {
                ReceiptAlignment.Left => HorizontalAlignment.Left,
                ReceiptAlignment.Right => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Center,
            };
            // An image line yields only the picture, and any text it carries is not drawn.
            if (line.Image is { } image)
            {
                // The bit map itself; the owner only lays it down where the line left off.
                // A picture inside a frame spans the frame's columns, so it is drawn as wide as their text and its walls meet the frame's.
                yield return new ReceiptPaperLineViewModel(string.Empty, false, false, MonochromeBitmapImage.Draw(image),
                    BoxDrawing.ContainsBox(line.Text) ? line.Text.Length * PaperColumn : image.Width * PixelsPerDot, side);
                continue;
            }

            // A barcode line draws the code itself, centred, above its text.
            if (line.BarcodeValue is { } barcode
                && ReceiptPreviewPictures.Barcode(barcode) is { } bars)
            {
                yield return new ReceiptPaperLineViewModel(
                    string.Empty, false, false, MonochromeBitmapImage.Draw(bars), bars.Width * PixelsPerDot, HorizontalAlignment.Center);
            }

            yield return new ReceiptPaperLineViewModel(line.Text, bold, tall, null, 0, side, line.Scale);
        }
    }

    private void SetTest(string text, InlineNoticeTone tone)
    {
        // The status persists until the next test replaces it; nothing here clears it.
        this.testStatus = text;
        this.testTone = tone;
        this.Notify(nameof(this.TestStatus));
        this.Notify(nameof(this.HasTestStatus));
        this.Notify(nameof(this.TestTone));
    }
}
