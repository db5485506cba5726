/*
 * Turns frames from a frame source, together with display options, a localiser and a value
 * formatter, into the text, flags, sizes and collections the customer-facing window binds to. Each
 * rebuild goes through Apply: it picks the idle, item, tender or completed step and the layout,
 * then fills the sale, tender, completion and trade-in parts. Setters only record the names that
 * changed in a shared set, and one Flush at the end of a pass announces them. Source changes are
 * coalesced onto the Avalonia UI thread, and viewport, scale and logo changes feed the same pass.
 * Collections are updated in place, so the view keeps its row and figure objects from frame to
 * frame.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Avalonia.Media.Imaging;
using TalroVia.Application.CustomerDisplay;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Inventory;
using TalroVia.Presentation.Localisation;
using TalroVia.Presentation.Receipts;
using TalroVia.Presentation.ViewModels;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Avalonia.Threading;
using TalroVia.Core.Support;
using TalroVia.Presentation.Catalog;

namespace TalroVia.Presentation.CustomerDisplay;

/// <summary>
/// Everything the customer display window shows, already turned into words and numbers. The frame
/// says what happened; this says what to print.
/// </summary>
[EditionFeature(Feature.CustomerDisplayScreen)]
public sealed partial class CustomerDisplayViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Shared empty targets for the Sync helpers. Those helpers only read their target list and add
    /// its items to the live collection, so an empty target clears the live one and is itself never
    /// changed.
    /// </summary>
    private static readonly List<CustomerDisplayRow> NoRows = [];
    private static readonly List<CustomerDisplayFigure> NoFigures = [];
    private static readonly List<CustomerDisplayFact> NoFacts = [];

    /// <summary>
    /// The frame source is subscribed in the constructor and unsubscribed in Dispose. The options
    /// and formatter are factories, called again on every Apply so each pass sees their current
    /// values.
    /// </summary>
    private readonly ICustomerDisplayFrameSource _source;
    private readonly Func<CustomerDisplayOptions> _options;
    private readonly Func<IValueFormatter> _formatter;
    private readonly CustomerDisplayLanguageResolver _language;
    /// <summary>
    /// Names of properties changed since the last Flush. A set keeps a property that changes
    /// several times in one pass down to one notification; ordinal comparison matches the exact
    /// member names.
    /// </summary>
    private readonly HashSet<string> _changed = new(StringComparer.Ordinal);

    /// <summary>
    /// One live collection per layout. Apply fills only the one that matches the visible layout and
    /// empties the rest, so a hidden layout holds no stale rows.
    /// </summary>
    private readonly ObservableCollection<CustomerDisplayRow> _listRows = [];
    private readonly ObservableCollection<CustomerDisplayRow> _miniRows = [];
    private readonly ObservableCollection<CustomerDisplayRow> _splitRows = [];
    private readonly ObservableCollection<CustomerDisplayRow> _tileRows = [];
    private readonly ObservableCollection<CustomerDisplayFigure> _sideLadder = [];
    private readonly ObservableCollection<CustomerDisplayFigure> _tenderFigures = [];
    private readonly ObservableCollection<CustomerDisplayFigure> _donePaid = [];
    private readonly ObservableCollection<CustomerDisplayFact> _facts = [];

    private CustomerDisplayMetrics _metrics = CustomerDisplayMetrics.For(1920, 1080);

    /// <summary>
    /// The last positive viewport size. It is kept so that a change of scale in Apply can recompute
    /// the metrics without waiting for the view to report its size again.
    /// </summary>
    private double _viewWidth;
    private double _viewHeight;
    private double _scale = 1;

    /// <summary>
    /// Ints rather than bools so Volatile and Interlocked can work on them: _dirty means a frame
    /// change has not yet been applied, _queued means an ApplyPending post is waiting on the UI
    /// thread.
    /// </summary>
    private int _dirty;
    private int _queued;
    /// <summary>
    /// Volatile because OnSourceChanged and the posted ApplyPending read it, and they may run on a
    /// different thread from the one that calls Dispose.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// The step flags. Apply derives them together from the frame's kind, so no more than one is
    /// true, and none of the three is true when the frame is idle.
    /// </summary>
    private bool _isIdle;
    private bool _isItem;
    private bool _isTender;
    private bool _isDone;

    /// <summary>
    /// The layout flags. Apply sets at most one of them, and none at all while idle or on a
    /// finished sale.
    /// </summary>
    private bool _showList;
    private bool _showSpotlight;
    private bool _showTiles;
    private bool _showSplit;
    private bool _isDark;

    private string _windowTitle = string.Empty;

    private string _businessName = string.Empty;
    private string _shopInitials = string.Empty;

    private string _idleMessage = string.Empty;
    private string _idleMessageUrdu = string.Empty;

    private double _idleScale = 1;
    private double _idleUrduScale = 1;

    /// <summary>
    /// These start true, so before the first Apply the view would show the mark and the name. Apply
    /// replaces them from the options on every pass.
    /// </summary>
    private bool _showMark = true;
    private bool _showInitialsMark = true;
    private bool _showEnglishName = true;
    private bool _showNameHeader = true;
    private string _nameUrdu = string.Empty;

    private double _logoScale = 1;
    private double _nameScale = 1;
    private double _nameUrduScale = 1;

    // --- The logo ---
    // The uploaded image, if there is one; the shop's initials otherwise. It is decoded once, when
    // the seller uploads it.
    private Bitmap? _logoImage;
    /// <summary>
    /// Kept in step with LogoImage and ShowMark by UpdateMarkFlags rather than being set directly.
    /// </summary>
    private bool _showLogoImage;

    private string _customerText = string.Empty;

    private string _headerNumber = string.Empty;
    private string _headerItem = string.Empty;
    private string _headerQuantity = string.Empty;
    private string _headerDiscount = string.Empty;
    private string _headerTax = string.Empty;
    private string _headerAmount = string.Empty;
    private string _yourItemsLabel = string.Empty;
    private string _itemCountText = string.Empty;

    /// <summary>
    /// Column widths in view units. A width of zero hides its column: the number column on a small
    /// screen, the discount and tax columns when nothing goes in them.
    /// </summary>
    private double _colNumberWidth;
    private double _colQuantityWidth;
    private double _colDiscountWidth;
    private double _colTaxWidth;
    private double _colAmountWidth;

    /// <summary>
    /// The newest-item panel, taken from the row and line of the most recent item. It is filled
    /// only on the item step.
    /// </summary>
    private string _justLabel = string.Empty;
    private string _justName = string.Empty;
    private string _justQuantity = string.Empty;
    private string _justDiscount = string.Empty;
    private CustomerDisplayMoney _justAmount = CustomerDisplayMoney.Empty;
    private bool _showJustInSide;
    private bool _hasJust;
    private bool _hasFacts;

    /// <summary>
    /// The hero tile mirrors the newest row. "slate" is the colour used when there is no newest
    /// item; ClearNewest puts it back.
    /// </summary>
    private string _heroName = string.Empty;
    private string _heroInitials = string.Empty;
    private string _heroTileColour = "slate";
    private string _heroImageHash = string.Empty;

    /// <summary>
    /// Token and order caption come from the frame on every sale step, completed sales included.
    /// </summary>
    private bool _hasToken;
    private string _tokenLabel = string.Empty;
    private string _tokenNumber = string.Empty;

    private string _orderLabelCaption = string.Empty;
    private string _orderText = string.Empty;

    private string _savingsText = string.Empty;

    private string _totalLabel = string.Empty;
    private CustomerDisplayMoney _totalAmount = CustomerDisplayMoney.Empty;

    private string _tenderLabel = string.Empty;
    private CustomerDisplayMoney _tenderAmount = CustomerDisplayMoney.Empty;
    private string _tenderNote = string.Empty;

    // --- Trade-in ---
    private const string PhoneGlyph = "M9.2 2.5h5.6A2.2 2.2 0 0 1 17 4.7v14.6a2.2 2.2 0 0 1-2.2 2.2H9.2A2.2 2.2 0 0 1 7 19.3V4.7A2.2 2.2 0 0 1 9.2 2.5Z M10.5 5h3 M11 18.5h2";
    private const string TabletGlyph = "M6.2 2.5h11.6A2.2 2.2 0 0 1 20 4.7v14.6a2.2 2.2 0 0 1-2.2 2.2H6.2A2.2 2.2 0 0 1 4 19.3V4.7A2.2 2.2 0 0 1 6.2 2.5Z M11 18.5h2";
    private const string LaptopGlyph = "M6 5h12a1.5 1.5 0 0 1 1.5 1.5v7A1.5 1.5 0 0 1 18 15H6a1.5 1.5 0 0 1-1.5-1.5v-7A1.5 1.5 0 0 1 6 5Z M2.5 18.5h19";
    /// <summary>
    /// Trade-in panel flags. ShowsBalance starts true and ClearTradeIn puts it back, because the
    /// balance is hidden only while trade-ins are being paid for.
    /// </summary>
    private bool _hasTradeInTaking;
    private bool _hasTradeIns;
    private bool _showsBalance = true;
    private bool _isItemHero;
    private bool _showSpotlightTradeInTender;
    private bool _showPlainTender;
    /// <summary>
    /// Three reused slot objects. They are created once and refilled in place by Fill or hidden
    /// through IsShown, so bindings to TradeInTaking, TradeInFirst and TradeInSecond stay attached.
    /// </summary>
    private readonly CdTradeInSlot _tradeInTaking = new();
    private readonly CdTradeInSlot _tradeInFirst = new();
    private readonly CdTradeInSlot _tradeInSecond = new();
    private bool _hasTradeInMore;
    /// <summary>
    /// 2 when the first Spotlight trade-in slot is alone, 1 when it shares the space; see
    /// ApplyTradeIn.
    /// </summary>
    private int _tradeInFirstSpan = 2;
    private string _tradeInMoreText = string.Empty;
    private string _tradeInPayHeading = string.Empty;
    private string _tradeInPayingNowTag = string.Empty;
    private string _tradeInMethod = string.Empty;
    private string _tradeInLineHeading = string.Empty;
    private string _tradeInLineText = string.Empty;
    private string _tradeInLineMore = string.Empty;
    private string _tradeInDoneHeading = string.Empty;
    private string _tradeInDone1 = string.Empty;
    private string _tradeInDone2 = string.Empty;
    private string _tradeInDone3 = string.Empty;
    private string _tradeInDoneMore = string.Empty;
    private string _paidByText = string.Empty;
    /// <summary>
    /// The inputs of the last trade-in rebuild. Null forces the next ApplyTradeIn to rebuild, which
    /// is how ClearTradeIn makes sure a new sale starts fresh.
    /// </summary>
    private TradeInKey? _tradeInKey;

    /// <summary>
    /// A fixed product name for the view. It has no setter and never raises a change.
    /// </summary>
    public string ProductName { get; } = "TalroVia";

    /// <summary>
    /// The newest item's identifiers and warranty, refilled in place by Sync from FactsOf.
    /// </summary>
    public IReadOnlyList<CustomerDisplayFact> Facts => _facts;
    public bool HasFacts { get => _hasFacts; private set => Set(ref _hasFacts, value); }

    private string _changeLabel = string.Empty;
    private CustomerDisplayMoney _changeAmount = CustomerDisplayMoney.Empty;
    private bool _hasChange;
    private string _doneMeta = string.Empty;

    private string _doneSale = string.Empty;
    private string _doneWhen = string.Empty;

    /// <summary>
    /// One figure object for the life of the view model. DoneTotal is get-only and raises no change
    /// of its own, so the figure is updated with CopyFrom instead of being replaced.
    /// </summary>
    private readonly CustomerDisplayFigure _doneTotal = new(string.Empty, string.Empty, false);

    private string _poweredBy = string.Empty;
    private string _whatsAppLabel = string.Empty;
    private string _whatsAppNumber = string.Empty;

    /// <summary>
    /// Takes the frame source, the options and formatter factories, the language resolver and an
    /// optional image source. Every instance built here is subscribed to the source's Changed event
    /// until Dispose.
    /// </summary>
    public CustomerDisplayViewModel(ICustomerDisplayFrameSource source,
        Func<CustomerDisplayOptions> options,
        Func<IValueFormatter> formatter,
        CustomerDisplayLanguageResolver language,
        IProductImageSource? images = null)
    {
        // The four required inputs are checked up front; the image source may be null, and then no
        // pictures can be drawn.
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(formatter);
        ArgumentNullException.ThrowIfNull(language);

        _source = source;
        _options = options;
        _formatter = formatter;
        _language = language;
        // The same image source is handed to the three trade-in slots, so devices and rows draw
        // their pictures from one place.
        Images = images;
        _tradeInTaking.Images = images;
        _tradeInFirst.Images = images;
        _tradeInSecond.Images = images;

        // Subscribes first and then builds the first full state synchronously on the constructing
        // thread, so the bound view has text and flags from the start rather than from the first
        // frame change.
        _source.Changed += OnSourceChanged;
        Apply();
    }

    /// <summary>
    /// Raised only from Flush, one call per changed name, after a whole pass has finished, so the
    /// view never sees a half-built state.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// IsSale is derived from IsIdle, so a change here also queues IsSale. The second name repeats
    /// IsIdle; the set keeps it once.
    /// </summary>
    public bool IsIdle { get => _isIdle; private set => SetAlso(ref _isIdle, value, nameof(IsSale), nameof(IsIdle)); }
    public bool IsItem { get => _isItem; private set => Set(ref _isItem, value); }
    public bool IsTender { get => _isTender; private set => Set(ref _isTender, value); }
    public bool IsDone { get => _isDone; private set => Set(ref _isDone, value); }
    /// <summary>
    /// Computed from IsIdle and announced together with it by IsIdle's setter.
    /// </summary>
    public bool IsSale => !IsIdle;
    public bool ShowList { get => _showList; private set => Set(ref _showList, value); }
    public bool ShowSpotlight { get => _showSpotlight; private set => Set(ref _showSpotlight, value); }
    public bool ShowTiles { get => _showTiles; private set => Set(ref _showTiles, value); }
    public bool ShowSplit { get => _showSplit; private set => Set(ref _showSplit, value); }
    public bool IsDark { get => _isDark; private set => Set(ref _isDark, value); }

    /// <summary>
    /// Replaced only through Set with nameof(Metrics), from SetViewport or from a change of scale
    /// in Apply.
    /// </summary>
    public CustomerDisplayMetrics Metrics => _metrics;
    /// <summary>
    /// The content scale from the options. The metrics are computed from the viewport divided by
    /// it, so a larger scale leaves fewer logical units and bigger-looking content.
    /// </summary>
    public double Scale { get => _scale; private set => Set(ref _scale, value); }

    /// <summary>Secondary-screen pass-through.</summary>
    public bool IsMirroring => _source.IsMirroring;

    /// <summary>The mirror button's one job, behind the VM so the code-behind stays paint-only.</summary>
    public void ToggleMirroring() => _source.ToggleMirroring();

    /// <summary>
    /// Set from the localiser on every Apply, so a change of language renames the window on the
    /// next Refresh.
    /// </summary>
    public string WindowTitle { get => _windowTitle; private set => Set(ref _windowTitle, value); }

    public string BusinessName { get => _businessName; private set => Set(ref _businessName, value); }
    public string ShopInitials { get => _shopInitials; private set => Set(ref _shopInitials, value); }

    /// <summary>
    /// Each Has... property is derived from its text and queued by that text's setter; they stay
    /// false for empty strings.
    /// </summary>
    public string IdleMessage { get => _idleMessage; private set => SetAlso(ref _idleMessage, value, nameof(HasIdleMessage), nameof(IdleMessage)); }
    public bool HasIdleMessage => IdleMessage.Length > 0;
    public string IdleMessageUrdu { get => _idleMessageUrdu; private set => SetAlso(ref _idleMessageUrdu, value, nameof(HasIdleMessageUrdu), nameof(IdleMessageUrdu)); }
    public bool HasIdleMessageUrdu => IdleMessageUrdu.Length > 0;

    public double IdleScale { get => _idleScale; private set => Set(ref _idleScale, value); }
    public double IdleUrduScale { get => _idleUrduScale; private set => Set(ref _idleUrduScale, value); }
    public bool ShowMark { get => _showMark; private set => Set(ref _showMark, value); }

    /// <summary>
    /// Replaced only by SetLogo and cleared by Dispose. The setter records the change, but the view
    /// hears of it only at the next Flush.
    /// </summary>
    public Bitmap? LogoImage
    {
        get => _logoImage;
        private set => Set(ref _logoImage, value);
    }

    public bool ShowLogoImage
    {
        get => _showLogoImage;
        private set => Set(ref _showLogoImage, value);
    }

    public bool ShowInitialsMark { get => _showInitialsMark; private set => Set(ref _showInitialsMark, value); }
    public bool ShowEnglishName { get => _showEnglishName; private set => Set(ref _showEnglishName, value); }
    public bool ShowNameHeader { get => _showNameHeader; private set => Set(ref _showNameHeader, value); }
    public string NameUrdu { get => _nameUrdu; private set => SetAlso(ref _nameUrdu, value, nameof(HasNameUrdu), nameof(NameUrdu)); }
    public bool HasNameUrdu => NameUrdu.Length > 0;

    public double LogoScale { get => _logoScale; private set => Set(ref _logoScale, value); }
    public double NameScale { get => _nameScale; private set => Set(ref _nameScale, value); }
    public double NameUrduScale { get => _nameUrduScale; private set => Set(ref _nameUrduScale, value); }

    /// <summary>
    /// The shop's logo, as the image file the seller uploaded, or empty to go back to the initials
    /// chip.
    /// </summary>
    public void SetLogo(ReadOnlyMemory<byte> image)
    {
        if (_disposed)
        {
            return;
        }

        // Empty input leaves next as null, which returns the view to the initials chip.
        Bitmap? next = null;
        if (!image.IsEmpty)
        {
            try
            {
                // The bytes are copied into a fresh array for the stream, so the caller's buffer
                // is not held once decoding ends.
                using var stream = new MemoryStream(image.ToArray());

                // Wider than the mark is drawn, so it stays sharp however large the view is.
                next = Bitmap.DecodeToWidth(stream, 640);
            }
            catch
            {
                // Any failure to decode is treated as having no logo, so a bad upload shows the
                // initials instead of throwing to the caller.
                next = null;
            }
        }

        // The old bitmap is held until the view has been told about the new one.
        var previous = LogoImage;
        LogoImage = next;
        UpdateMarkFlags();

        // Disposed after the swap, so a repaint never holds a disposed bitmap.
        Flush();
        // SetLogo is not called from Apply, so it flushes by itself to push LogoImage and the mark
        // flags to the view straight away.
        previous?.Dispose();
    }

    /// <summary>
    /// Decides which mark is drawn. With ShowMark off both are false; with it on exactly one is
    /// true, the image when a bitmap is loaded and the initials otherwise.
    /// </summary>
    private void UpdateMarkFlags()
    {
        ShowLogoImage = ShowMark && LogoImage is not null;
        ShowInitialsMark = ShowMark && LogoImage is null;
    }

    /// <summary>The identifiers-only greeting; empty when the shop has not asked for one.</summary>
    public string CustomerText { get => _customerText; private set => SetAlso(ref _customerText, value, nameof(HasCustomer), nameof(CustomerText)); }
    /// <summary>
    /// True when ApplySale produced a greeting, which needs the ShowCustomer option and a customer
    /// first name.
    /// </summary>
    public bool HasCustomer => CustomerText.Length > 0;

    /// <summary>
    /// Widths computed in ApplySale from the metrics' caption and body sizes; zero means the column
    /// is hidden.
    /// </summary>
    public double ColNumberWidth { get => _colNumberWidth; private set => Set(ref _colNumberWidth, value); }
    public double ColQuantityWidth { get => _colQuantityWidth; private set => Set(ref _colQuantityWidth, value); }
    public double ColDiscountWidth { get => _colDiscountWidth; private set => Set(ref _colDiscountWidth, value); }
    public double ColTaxWidth { get => _colTaxWidth; private set => Set(ref _colTaxWidth, value); }
    public double ColAmountWidth { get => _colAmountWidth; private set => Set(ref _colAmountWidth, value); }

    public IReadOnlyList<CustomerDisplayFigure> SideLadder => _sideLadder;
    public bool ShowJustInSide { get => _showJustInSide; private set => Set(ref _showJustInSide, value); }

    public string HeaderNumber { get => _headerNumber; private set => Set(ref _headerNumber, value); }
    public string HeaderItem { get => _headerItem; private set => Set(ref _headerItem, value); }
    public string HeaderQuantity { get => _headerQuantity; private set => Set(ref _headerQuantity, value); }
    public string HeaderDiscount { get => _headerDiscount; private set => Set(ref _headerDiscount, value); }
    public string HeaderTax { get => _headerTax; private set => Set(ref _headerTax, value); }
    public string HeaderAmount { get => _headerAmount; private set => Set(ref _headerAmount, value); }

    /// <summary>
    /// Four views of the same rows. At most one of them holds rows at a time, the one for the
    /// visible layout.
    /// </summary>
    public IReadOnlyList<CustomerDisplayRow> ListRows => _listRows;
    public IReadOnlyList<CustomerDisplayRow> MiniRows => _miniRows;
    public IReadOnlyList<CustomerDisplayRow> SplitRows => _splitRows;
    public IReadOnlyList<CustomerDisplayRow> TileRows => _tileRows;

    public string YourItemsLabel { get => _yourItemsLabel; private set => Set(ref _yourItemsLabel, value); }
    /// <summary>
    /// Empty when the item count option is off, which also turns HasItemCount false.
    /// </summary>
    public string ItemCountText { get => _itemCountText; private set => SetAlso(ref _itemCountText, value, nameof(HasItemCount), nameof(ItemCountText)); }
    public bool HasItemCount => ItemCountText.Length > 0;

    public string JustLabel { get => _justLabel; private set => Set(ref _justLabel, value); }
    public string JustName { get => _justName; private set => Set(ref _justName, value); }
    public string JustQuantity { get => _justQuantity; private set => SetAlso(ref _justQuantity, value, nameof(HasJustQuantity), nameof(JustQuantity)); }
    public bool HasJustQuantity => JustQuantity.Length > 0;
    public string JustDiscount { get => _justDiscount; private set => SetAlso(ref _justDiscount, value, nameof(HasJustDiscount), nameof(JustDiscount)); }
    public bool HasJustDiscount => JustDiscount.Length > 0;
    /// <summary>
    /// The amount and its currency sign held apart; see Digits.
    /// </summary>
    public CustomerDisplayMoney JustAmount { get => _justAmount; private set => Set(ref _justAmount, value); }
    public bool HasJust { get => _hasJust; private set => Set(ref _hasJust, value); }

    /// <summary>
    /// The hero panel's name, initials, tile colour and image hash, copied from the newest row.
    /// </summary>
    public string HeroName { get => _heroName; private set => Set(ref _heroName, value); }
    public string HeroInitials { get => _heroInitials; private set => Set(ref _heroInitials, value); }
    public string HeroTileColour { get => _heroTileColour; private set => Set(ref _heroTileColour, value); }
    public string HeroImageHash { get => _heroImageHash; private set => Set(ref _heroImageHash, value); }

    /// <summary>Where the rows' images come from, for the code-behind to draw them with.</summary>
    public IProductImageSource? Images { get; }

    /// <summary>
    /// True only when the frame carries a token; the label is filled whatever its value.
    /// </summary>
    public bool HasToken { get => _hasToken; private set => Set(ref _hasToken, value); }
    public string TokenLabel { get => _tokenLabel; private set => Set(ref _tokenLabel, value); }
    public string TokenNumber { get => _tokenNumber; private set => Set(ref _tokenNumber, value); }

    public string OrderLabelCaption { get => _orderLabelCaption; private set => Set(ref _orderLabelCaption, value); }
    public string OrderText { get => _orderText; private set => Set(ref _orderText, value); }

    /// <summary>
    /// Empty unless savings are shown and the frame reports an amount saved.
    /// </summary>
    public string SavingsText { get => _savingsText; private set => SetAlso(ref _savingsText, value, nameof(HasSavings), nameof(SavingsText)); }
    public bool HasSavings => SavingsText.Length > 0;

    public string TotalLabel { get => _totalLabel; private set => Set(ref _totalLabel, value); }
    public CustomerDisplayMoney TotalAmount { get => _totalAmount; private set => Set(ref _totalAmount, value); }

    public string TenderLabel { get => _tenderLabel; private set => Set(ref _tenderLabel, value); }
    public CustomerDisplayMoney TenderAmount { get => _tenderAmount; private set => Set(ref _tenderAmount, value); }
    public string TenderNote { get => _tenderNote; private set => Set(ref _tenderNote, value); }
    public IReadOnlyList<CustomerDisplayFigure> TenderFigures => _tenderFigures;

    /// <summary>
    /// Filled only when a completed sale is applied and emptied by ClearCompleted.
    /// </summary>
    public string ThanksText { get => _thanksText; private set => Set(ref _thanksText, value); }

    private string _thanksText = string.Empty;

    public string ChangeLabel { get => _changeLabel; private set => Set(ref _changeLabel, value); }
    public CustomerDisplayMoney ChangeAmount { get => _changeAmount; private set => Set(ref _changeAmount, value); }
    /// <summary>
    /// Announces ExactPayment as well, since that is derived from it.
    /// </summary>
    public bool HasChange
    {
        get => _hasChange;
        private set => SetAlso(ref _hasChange, value, nameof(ExactPayment), nameof(HasChange));
    }
    /// <summary>
    /// True whenever HasChange is false, including while no sale has finished.
    /// </summary>
    public bool ExactPayment => !HasChange;
    public string DoneMeta { get => _doneMeta; private set => Set(ref _doneMeta, value); }

    /// <summary>"Sale INV‑0042", without the minute: each template puts it where it reads best.</summary>
    public string DoneSale { get => _doneSale; private set => Set(ref _doneSale, value); }

    /// <summary>The minute the sale was made, on its own for the same reason.</summary>
    public string DoneWhen { get => _doneWhen; private set => Set(ref _doneWhen, value); }
    /// <summary>
    /// The same object for the life of the view model; its contents change through CopyFrom.
    /// </summary>
    public CustomerDisplayFigure DoneTotal => _doneTotal;
    public IReadOnlyList<CustomerDisplayFigure> DonePaid => _donePaid;

    public string PoweredBy { get => _poweredBy; private set => Set(ref _poweredBy, value); }
    public string WhatsAppLabel { get => _whatsAppLabel; private set => Set(ref _whatsAppLabel, value); }
    public string WhatsAppNumber { get => _whatsAppNumber; private set => Set(ref _whatsAppNumber, value); }

    /// <summary>
    /// Stores the value and records the caller's property name only when the value differs by the
    /// type's default equality. The bool result lets SetAlso queue the derived names only on a real
    /// change.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // For the money and figure values this is their own Equals, so setting an equal value
        // again queues nothing.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        // Recorded, not raised: notifications wait for Flush.
        _changed.Add(name!);
        return true;
    }

    /// <summary>
    /// For a property that other, computed properties read: when it changes, their names are queued
    /// as well. For example, a change to CustomerText queues HasCustomer too.
    /// </summary>
    private void SetAlso<T>(ref T field, T value, string alsoA, string? alsoB = null, [CallerMemberName] string? name = null)
    {
        // No change means nothing is queued, not even the derived names.
        if (!Set(ref field, value, name))
        {
            return;
        }

        _changed.Add(alsoA);
        if (alsoB is not null)
        {
            _changed.Add(alsoB);
        }
    }

    /// <summary>
    /// Raises one PropertyChanged for each name queued since the last flush, in the set's order,
    /// which is not the order the properties were set.
    /// </summary>
    private void Flush()
    {
        if (_changed.Count == 0)
        {
            return;
        }

        // The names are copied and the set cleared before any handler runs. A property a handler
        // changes lands in the fresh set and waits for the next flush instead of being lost or
        // changing the set mid-loop.
        var names = _changed.ToArray();
        _changed.Clear();

        // With no subscriber the queued names are still dropped, so a view that subscribes later
        // does not receive old changes.
        var handlers = PropertyChanged;
        if (handlers is null)
        {
            return;
        }

        foreach (var name in names)
        {
            handlers(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// Called by the view with its size. Sizes that are zero or negative, as a view reports before
    /// layout, are ignored, and the last good size is kept.
    /// </summary>
    public void SetViewport(double width, double height)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Stored even when the metrics turn out the same, so a later change of scale has the
        // newest size to work from.
        _viewWidth = width;
        _viewHeight = height;

        // For example, 1920 by 1080 at scale 1.25 gives metrics for 1536 by 864.
        var metrics = MetricsFor(width, height, Scale);
        // A resize that lands in the same metrics skips the rebuild, so small size changes cost
        // nothing.
        if (metrics == _metrics)
        {
            return;
        }

        // Apply reads _metrics for every size and line count and then flushes, which announces
        // Metrics along with everything else.
        Set(ref _metrics, metrics, nameof(Metrics));
        Apply();
    }

    /// <summary>
    /// The scale is applied by shrinking the logical size; a scale of 2 makes a 1920-wide view lay
    /// out as 960.
    /// </summary>
    private static CustomerDisplayMetrics MetricsFor(double width, double height, double scale)
        => CustomerDisplayMetrics.For(width / scale, height / scale);

    /// <summary>Rebuilds everything shown from the current frame and options. For a change of language.</summary>
    public void Refresh() => Apply();

    /// <summary>
    /// Runs for each frame change and may do so off the UI thread, so it only raises flags and
    /// posts work. Many changes before the post runs lead to one Apply.
    /// </summary>
    private void OnSourceChanged(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        // Marks the state as stale before checking for a pending post, so a post already waiting
        // will see the flag.
        Volatile.Write(ref _dirty, 1);

        // Only the caller that turns _queued from 0 to 1 posts; the rest rely on that post.
        if (Interlocked.Exchange(ref _queued, 1) == 0)
        {
            // Background priority lets input and rendering run first, so a burst of frames draws
            // only the latest.
            Dispatcher.UIThread.Post(ApplyPending, DispatcherPriority.Background);
        }
    }

    /// <summary>
    /// The posted half of OnSourceChanged, running on the UI thread.
    /// </summary>
    private void ApplyPending()
    {
        // Clears _queued before applying, so a change that arrives during Apply posts a fresh
        // ApplyPending instead of being missed.
        Volatile.Write(ref _queued, 0);

        // After Dispose a post that was already queued does nothing. A dirty flag already cleared
        // by an Apply from elsewhere also skips the work.
        if (!_disposed && Volatile.Read(ref _dirty) == 1)
        {
            Apply();
        }
    }

    /// <summary>
    /// Rebuilds everything the view shows from the current frame, options, language and formatter,
    /// then flushes. It is reached from the constructor, Refresh, SetViewport and ApplyPending.
    /// </summary>
    private void Apply()
    {
        // Cleared at the start, so a change that arrives while this pass runs leaves _dirty set
        // and its own post applies it again.
        Volatile.Write(ref _dirty, 0);

        // Each input is read once per pass, so every part of this pass uses the same frame,
        // options, words and formatter.
        var frame = _source.CurrentFrame;
        var options = _options();
        var localiser = _language.Resolve();
        var formatter = _formatter();
        // The currency sign and its side, taken from the formatter for Digits.
        var affix = MoneyAffix.From(formatter);

        WindowTitle = localiser.Text(CustomerDisplayStringKeys.WindowTitle);
        PoweredBy = localiser.Text(CustomerDisplayStringKeys.PoweredBy);
        WhatsAppLabel = localiser.Text(CustomerDisplayStringKeys.WhatsApp);
        WhatsAppNumber = TelmeZoSupport.Grouped("+920000000000");

        // A non-blank shop name in the options wins over the frame's business name, and it is
        // trimmed; a name of only spaces falls back to the frame's.
        var businessName = options.ShopName.Trim().Length > 0
            ? options.ShopName.Trim()
            : frame.BusinessName;

        // Set before ShowEnglishName, which reads it.
        NameUrdu = options.ShopNameUrdu.Trim();

        // The English name shows only when names are on, there is a name, and the Urdu-only option
        // is not in force with an Urdu name to show. Urdu-only without an Urdu name still shows
        // the English one.
        ShowEnglishName = options.ShowShopName && !(options.ShopNameUrduOnly && NameUrdu.Length > 0) && businessName.Length > 0;
        ShowNameHeader = options.ShowShopName;
        BusinessName = businessName;
        ShopInitials = InitialsOf(businessName);
        // UpdateMarkFlags follows at once because the mark flags depend on ShowMark as well as on
        // the logo.
        ShowMark = options.ShowLogo;
        UpdateMarkFlags();
        // The options hold percentages; for example 150 becomes a scale of 1.5.
        LogoScale = options.LogoSizePercent / 100.0;
        NameScale = options.ShopNameSizePercent / 100.0;
        NameUrduScale = options.ShopNameUrduSizePercent / 100.0;

        // The idle message comes from the frame, while its Urdu form comes from the options.
        IdleMessage = frame.IdleMessage;
        IdleMessageUrdu = options.IdleMessageUrdu.Trim();
        IdleScale = options.IdleSizePercent / 100.0;
        IdleUrduScale = options.IdleUrduSizePercent / 100.0;
        IsDark = options.Dark;

        // For example, a ScalePercent of 125 becomes 1.25.
        var scale = options.ScalePercent / 100.0;
        // Compared with a tolerance so that the same percentage computed again does not count as a
        // change.
        if (Math.Abs(scale - Scale) > 0.000000001)
        {
            Scale = scale;
            // With no viewport reported yet there is nothing to recompute from; SetViewport will
            // use the new scale when it arrives.
            if (_viewWidth > 0 && _viewHeight > 0)
            {
                Set(ref _metrics, MetricsFor(_viewWidth, _viewHeight, Scale), nameof(Metrics));
            }
        }

        // The three shapes: nothing, every sale at some step, and the sale that finished. Which of
        // them applies is decided here, once, so the panel that shows it and the numbers that feed
        // it cannot disagree.
        IsIdle = frame.Kind == CustomerDisplayFrameKind.Idle || frame.Totals is null;
        // IsIdle, on the line above, also covers a frame without totals. That is why the sale
        // paths below can read frame.Totals with the null-forgiving operator.
        IsItem = !IsIdle && frame.Kind == CustomerDisplayFrameKind.Cart;
        IsTender = !IsIdle && frame.Kind == CustomerDisplayFrameKind.Tender;
        IsDone = !IsIdle && frame.Kind == CustomerDisplayFrameKind.Completed;
        // A finished sale has its own panel, so no layout shows on the completed step.
        ShowList = !IsIdle && !IsDone && options.Layout == CustomerDisplayLayout.List;
        ShowSpotlight = !IsIdle && !IsDone && options.Layout == CustomerDisplayLayout.Spotlight;
        ShowTiles = !IsIdle && !IsDone && options.Layout == CustomerDisplayLayout.Tiles;
        ShowSplit = !IsIdle && !IsDone && options.Layout == CustomerDisplayLayout.Split;

        // One branch fills the sale and the other empties it; either way, Flush below announces
        // the whole change at once.
        if (IsIdle)
        {
            ClearSale();
        }
        else
        {
            ApplySale(frame, options, localiser, formatter, affix);
        }

        Flush();
    }

    /// <summary>
    /// Returns every sale-only property and collection to its empty state, for the idle screen.
    /// </summary>
    private void ClearSale()
    {
        // Each row collection is emptied through SyncRows, so the existing collection objects stay
        // bound.
        SyncRows(_listRows, NoRows);
        SyncRows(_miniRows, NoRows);
        SyncRows(_splitRows, NoRows);
        SyncRows(_tileRows, NoRows);
        // Each Clear helper empties one panel; ClearTradeIn also drops the trade-in key, so the
        // next sale rebuilds its panels.
        ClearNewest();
        ClearTender();
        ClearCompleted();
        ClearTradeIn();
        Sync(_sideLadder, NoFigures);
        ShowJustInSide = false;
        // Chained assignment sets SavingsText and then CustomerText; each setter queues its own
        // name and derived flag.
        CustomerText = SavingsText = string.Empty;
        HasToken = false;
    }

    /// <summary>Empties the newest item's panel.</summary>
    private void ClearNewest()
    {
        // Clearing HasJust first hides the panel while its text is emptied.
        HasJust = false;
        JustName = JustQuantity = JustDiscount = HeroName = HeroInitials = HeroImageHash = string.Empty;
        JustAmount = CustomerDisplayMoney.Empty;
        // "slate" is also the colour the field starts with and the one used when no newest row
        // gives a colour.
        HeroTileColour = "slate";
        Sync(_facts, NoFacts);
        HasFacts = false;
    }

    /// <summary>
    /// Empties the balance or change label, its amount and the list of payment figures.
    /// </summary>
    private void ClearTender()
    {
        TenderLabel = TenderNote = string.Empty;
        TenderAmount = CustomerDisplayMoney.Empty;
        Sync(_tenderFigures, NoFigures);
    }

    /// <summary>Empties what a finished sale shows.</summary>
    private void ClearCompleted()
    {
        // Every text of the completion panel is emptied by one chained assignment, right to left.
        ThanksText = ChangeLabel = DoneMeta = DoneSale = DoneWhen = string.Empty;
        ChangeAmount = CustomerDisplayMoney.Empty;
        // The kept DoneTotal object takes empty values rather than being replaced.
        _doneTotal.CopyFrom(new CustomerDisplayFigure(string.Empty, string.Empty, false));
        Sync(_donePaid, NoFigures);
        HasChange = false;
    }

    /// <summary>
    /// Fills everything a sale in progress or just finished shows. Completed sales return early
    /// after the completion and trade-in parts, and the cart and tender steps fill the table,
    /// newest item, totals ladder and tender.
    /// </summary>
    private void ApplySale(CustomerDisplayFrame frame, CustomerDisplayOptions options, ILocaliser localiser, IValueFormatter formatter, MoneyAffix affix)
    {
        // Reads the metrics already chosen for this pass, which SetViewport or the scale check
        // above may have changed.
        var metrics = _metrics;
        var roomy = metrics.Tier == CustomerDisplayTier.Large;

        // Tax on each line falls back to none below the large tier, where there is no room for
        // its column.
        var tax = options.Tax switch
        {
            CustomerDisplayTaxMode.Line when !roomy => CustomerDisplayTaxMode.Off,
            var mode => mode
        };

        // The greeting needs the ShowCustomer option and a first name. The last three mobile
        // digits are added only when the frame has them, and only those digits are ever passed on.
        var customerText = string.Empty;
        if (options.ShowCustomer && frame.CustomerFirstName.Length > 0)
        {
            customerText = frame.CustomerMobileLast3.Length > 0
                ? localiser.Text(CustomerDisplayStringKeys.CustomerWithMobile, Args(("name", frame.CustomerFirstName), ("digits", frame.CustomerMobileLast3)))
                : localiser.Text(CustomerDisplayStringKeys.CustomerOnly, Args(("name", frame.CustomerFirstName)));
        }
        CustomerText = customerText;

        // The token flag follows the frame alone; the labels are filled every time so they follow
        // the language.
        HasToken = frame.Token.Length > 0;
        TokenLabel = localiser.Text(CustomerDisplayStringKeys.Token);
        TokenNumber = frame.Token;
        OrderLabelCaption = localiser.Text(CustomerDisplayStringKeys.Order);
        OrderText = frame.OrderLabel;

        // A finished sale shows the completion panel. The tender is emptied so it cannot linger,
        // and the cart sections are skipped.
        if (IsDone)
        {
            ClearTender();
            ApplyCompleted(frame, localiser, formatter, affix);
            ApplyTradeIn(frame, localiser);
            return;
        }

        // A sale that is still open clears anything left from a finished one.
        ClearCompleted();

        // Column headings are filled on every sale step, whether or not their column is shown.
        HeaderNumber = localiser.Text(CustomerDisplayStringKeys.ColNumber);
        HeaderItem = localiser.Text(CustomerDisplayStringKeys.ColItem);
        // With unit prices on, the quantity heading names the price as well, matching what
        // ListQuantityOf puts in that column.
        HeaderQuantity = localiser.Text(options.ShowUnitPrice ? CustomerDisplayStringKeys.ColQuantityPrice : CustomerDisplayStringKeys.ColQuantity);
        HeaderDiscount = localiser.Text(CustomerDisplayStringKeys.ColDiscount);
        HeaderTax = localiser.Text(CustomerDisplayStringKeys.ColTax);
        HeaderAmount = localiser.Text(CustomerDisplayStringKeys.ColAmount);

        // No numbers column on a small screen.
        ColNumberWidth = metrics.Tier == CustomerDisplayTier.Small ? 0 : Math.Round(metrics.Caption * 1.6);

        // For example, a caption size of 20 gives a quantity column of 196 with unit prices and
        // 172 without.
        ColQuantityWidth = Math.Round(metrics.Caption * (options.ShowUnitPrice ? 9.8 : 8.6));
        // The discount column shows when discounts go on lines, or when savings are shown and at
        // least one line was sold below its MRP.
        ColDiscountWidth = options.DiscountsOnLines || (options.ShowSavings && frame.Lines.Any(l => l.MrpSaving?.ScaledUnits > 0))
            ? Math.Round(metrics.Caption * 4.8)
            : 0;
        // Only non-zero when Line tax survived the tier check above, so a small or medium screen
        // has no tax column.
        ColTaxWidth = tax == CustomerDisplayTaxMode.Line ? Math.Round(metrics.Caption * 5.0) : 0;
        // For example, a body size of 30 gives an amount column of 147.
        ColAmountWidth = Math.Round(metrics.Body * 4.9);

        // Only the item step marks a newest line; tender passes -1, so no row is highlighted and
        // the newest-item panel stays empty.
        var newestIndex = IsItem ? frame.MostRecentLineIndex : -1;
        // How many rows the layout has room for. Any layout not named here is sized as a tile grid
        // with at least two slots, so 3 by 2 tiles give 6 and 1 by 1 gives 2.
        var slots = options.Layout switch
        {
            CustomerDisplayLayout.List => metrics.ListLines,
            CustomerDisplayLayout.Spotlight => metrics.MiniLines,
            CustomerDisplayLayout.Split => metrics.SplitLines,
            _ => Math.Max(2, metrics.TileColumns * metrics.TileRows),
        };

        // The rows are built once and given to whichever collection matches the visible layout;
        // the others are emptied.
        var rows = ShownRows(frame, slots, newestIndex, options, tax, localiser, formatter, out var newest);
        SyncRows(_listRows, ShowList ? rows : NoRows);
        SyncRows(_miniRows, ShowSpotlight ? rows : NoRows);
        SyncRows(_splitRows, ShowSplit ? rows : NoRows);
        SyncRows(_tileRows, ShowTiles ? rows : NoRows);

        YourItemsLabel = localiser.Text(CustomerDisplayStringKeys.YourItems);
        // Formatted in the current culture, so digit grouping follows the user's settings.
        ItemCountText = options.ShowItemCount ? frame.ItemCount.ToString(CultureInfo.CurrentCulture) : string.Empty;

        // Bounds-checked, so a newest index outside the lines gives no newest line instead of
        // throwing.
        var just = newestIndex >= 0 && newestIndex < frame.Lines.Count ? frame.Lines[newestIndex] : null;
        // The panel needs both the newest row, for its name and discount, and the line itself, for
        // quantity, amount and facts.
        HasJust = newest is not null && just is not null;
        JustLabel = localiser.Text(CustomerDisplayStringKeys.JustAdded);
        JustName = newest?.Name ?? string.Empty;
        // The panel's quantity leaves out a plain single unit; see QuantityLine.
        JustQuantity = just is null ? string.Empty : QuantityLine(just, options, localiser, formatter, alwaysShowUnitPrice: false);
        JustDiscount = newest is not null ? newest.DiscountLabelled : string.Empty;
        // Uses the discounted amount when there is one, split into digits and sign.
        JustAmount = just is null ? CustomerDisplayMoney.Empty : Digits(ShownAmount(just, options), formatter, affix);
        HeroName = JustName;
        HeroInitials = newest?.Initials ?? string.Empty;
        HeroTileColour = newest?.TileColour ?? "slate";
        HeroImageHash = newest?.ImageHash ?? string.Empty;

        // No newest line empties the facts; otherwise the newest line's facts are written into the
        // kept items.
        Sync(_facts, just is null ? NoFacts : FactsOf(just, localiser, formatter));
        HasFacts = _facts.Count > 0;

        // The totals ladder beside the table. Each figure is added only when the frame carries it;
        // the true flags mark the discount figures.
        var side = new List<CustomerDisplayFigure>(5);
        // Pattern precedence makes this (List or Tiles) and ShowItemCount, so the item count heads
        // the ladder only in those two layouts.
        if (options.Layout is CustomerDisplayLayout.List or CustomerDisplayLayout.Tiles && options.ShowItemCount)
        {
            side.Add(new CustomerDisplayFigure(localiser.Text(CustomerDisplayStringKeys.ItemsCount), frame.ItemCount.ToString(CultureInfo.CurrentCulture), false));
        }
        // Subtotal, discounts and round-off are added only when the frame has them.
        if (frame.Subtotal is { } subtotal)
        {
            side.Add(new CustomerDisplayFigure(localiser.Text(StringKeys.SalesTotalsSubtotal), formatter.AmountPlain(subtotal), false));
        }
        if (frame.Discounts is { } discounts)
        {
            side.Add(new CustomerDisplayFigure(localiser.Text(CustomerDisplayStringKeys.Discount), formatter.AmountPlain(discounts), true));
        }
        // The MRP saving is shown negated, as money taken off; for example 150 below MRP shows as
        // -150.
        if (options.ShowSavings && frame.MrpDiscount is { } below)
        {
            side.Add(new CustomerDisplayFigure(localiser.Text(CustomerDisplayStringKeys.BelowMrp), formatter.AmountPlain(-below), true));
        }
        // With tax display off the ladder leaves the tax out.
        if (tax != CustomerDisplayTaxMode.Off && frame.Tax is { } tax_figure)
        {
            side.Add(new CustomerDisplayFigure(
                localiser.Text(frame.TaxIncluded ? CustomerDisplayStringKeys.TaxIncluded : StringKeys.SalesTotalsTax),
                formatter.AmountPlain(tax_figure),
                false));
        }
        // Round-off appears last, just above the total the view draws.
        if (frame.Adjustments is { } rounding)
        {
            side.Add(new CustomerDisplayFigure(localiser.Text(CustomerDisplayStringKeys.RoundOff), formatter.AmountPlain(rounding), false));
        }
        // The ladder's figure objects are updated in place by position, then trimmed or extended.
        Sync(_sideLadder, side);

        // The newest-item card joins the side panel on the item step, except in the tile layout on
        // a small screen.
        ShowJustInSide = IsItem && HasJust && !(options.Layout == CustomerDisplayLayout.Tiles && metrics.Tier == CustomerDisplayTier.Small);

        // Needs both the savings option and a savings amount in the frame; otherwise it is empty
        // and HasSavings is false.
        SavingsText = options.ShowSavings && frame.Savings is { } savings
            ? localiser.Text(CustomerDisplayStringKeys.Saved, Args(("amount", formatter.Amount(savings))))
            : string.Empty;

        TotalLabel = localiser.Text(CustomerDisplayStringKeys.TotalWord);
        // Totals is not null here: a frame without totals was sent to ClearSale as idle.
        TotalAmount = Digits(frame.Totals!.Total, formatter, affix);

        // The cart step still clears the tender, so a step back from tender to cart leaves no
        // payment figures behind.
        if (IsTender)
        {
            ApplyTender(frame, localiser, formatter, affix);
        }
        else
        {
            ClearTender();
        }
        // Trade-ins are applied on every open-sale step; ApplyTradeIn works out what the current
        // step shows.
        ApplyTradeIn(frame, localiser);
    }

    /// <summary>
    /// The balance still due, or the change when the balance is paid and something is owed back,
    /// with the total and each payment so far.
    /// </summary>
    private void ApplyTender(CustomerDisplayFrame frame, ILocaliser localiser, IValueFormatter formatter, MoneyAffix affix)
    {
        // A tender step without tender details shows nothing in the tender panel.
        var tender = frame.Tender;
        if (tender is null)
        {
            ClearTender();
            return;
        }

        // With trade-ins the trade-in panels carry the payment, so only the paying-now note is
        // kept and the balance and figures are emptied.
        if (frame.TradeIns is not null)
        {
            TenderLabel = string.Empty;
            TenderAmount = CustomerDisplayMoney.Empty;
            TenderNote = localiser.Text(CustomerDisplayStringKeys.PayingNow, Args(("method", tender.PayingNow)));
            Sync(_tenderFigures, NoFigures);
            return;
        }

        // Change shows only when nothing is left to pay and some change is owed. For example, a
        // total of 1,000 with 1,200 received has a zero balance and 200 change, so the label reads
        // change due.
        var isChange = tender.BalanceDue.IsZero && tender.ChangeDue is { IsZero: false };
        // Any other case, including a zero balance with no change, shows the balance due.
        TenderLabel = localiser.Text(isChange ? CustomerDisplayStringKeys.ChangeDue : CustomerDisplayStringKeys.BalanceDue);
        TenderAmount = Digits(isChange ? tender.ChangeDue!.Value : tender.BalanceDue, formatter, affix);
        TenderNote = localiser.Text(CustomerDisplayStringKeys.PayingNow, Args(("method", tender.PayingNow)));

        // The list starts with the total, then adds each earlier payment and the amount received
        // by the current method; the capacity covers all of them.
        var figures = new List<CustomerDisplayFigure>(tender.Paid.Count + 2)
        {
            new(localiser.Text(CustomerDisplayStringKeys.TotalWord), formatter.AmountPlain(frame.Totals!.Total), false),
        };

        // One figure per payment already made, in the order the tender lists them.
        foreach (var paid in tender.Paid)
        {
            figures.Add(new CustomerDisplayFigure(localiser.Text(CustomerDisplayStringKeys.PaidBy, Args(("method", paid.Method))), formatter.AmountPlain(paid.Amount), false));
        }

        // The amount received for the method being paid now is added only when the tender reports
        // it.
        if (tender.Received is { } received)
        {
            figures.Add(new CustomerDisplayFigure(localiser.Text(CustomerDisplayStringKeys.Received, Args(("method", tender.PayingNow))), formatter.AmountPlain(received), false));
        }

        Sync(_tenderFigures, figures);
    }

    /// <summary>
    /// Fills the completion panel: thanks, any change, the total, each amount received, and the
    /// sale number and time. A frame without completion details leaves the panel empty.
    /// </summary>
    private void ApplyCompleted(CustomerDisplayFrame frame, ILocaliser localiser, IValueFormatter formatter, MoneyAffix affix)
    {
        var completed = frame.Completed;
        if (completed is null)
        {
            ClearCompleted();
            return;
        }

        // The change label is filled even with no change; HasChange decides whether it shows.
        ThanksText = localiser.Text(CustomerDisplayStringKeys.PaidThanks);

        ChangeLabel = localiser.Text(CustomerDisplayStringKeys.ChangeDue);
        // HasChange is set before ChangeAmount, which reads it, and its setter also queues
        // ExactPayment.
        HasChange = !completed.ChangeDue.IsZero;
        ChangeAmount = HasChange ? Digits(completed.ChangeDue, formatter, affix) : CustomerDisplayMoney.Empty;

        // The total is copied into the kept DoneTotal object rather than replacing it.
        _doneTotal.CopyFrom(new CustomerDisplayFigure(localiser.Text(CustomerDisplayStringKeys.TotalWord), formatter.AmountPlain(frame.Totals!.Total), false));

        // One figure per receipt, with its method in the label.
        var paid = new List<CustomerDisplayFigure>(completed.Received.Count);
        foreach (var income in completed.Received)
        {
            paid.Add(new CustomerDisplayFigure(localiser.Text(CustomerDisplayStringKeys.Received, Args(("method", income.Method))), formatter.AmountPlain(income.Amount), false));
        }
        Sync(_donePaid, paid);

        // DoneSale and DoneWhen are set independently, so a sale with a time but no number still
        // shows its time here.
        DoneSale = completed.SaleNumber.Length == 0
            ? string.Empty
            : localiser.Text(CustomerDisplayStringKeys.SaleNumber, Args(("number", completed.SaleNumber)));
        DoneWhen = completed.At is { } at ? formatter.DateAndTime(at) : string.Empty;
        // The combined line needs a sale number. With a time it uses the sale-line wording;
        // without one it falls back to the number alone; with no number it is empty even when a
        // time is known.
        DoneMeta = completed.SaleNumber.Length == 0
            ? string.Empty
            : completed.At is { } saleAt
                ? localiser.Text(CustomerDisplayStringKeys.SaleLine, Args(("number", completed.SaleNumber), ("when", formatter.DateAndTime(saleAt))))
                : localiser.Text(CustomerDisplayStringKeys.SaleNumber, Args(("number", completed.SaleNumber)));
    }

    /// <summary>
    /// The discounted figure when the line was discounted, the line total otherwise.
    /// </summary>
    private static Money ShownAmount(CustomerDisplayLine line, CustomerDisplayOptions options)
        => line.AmountAfterDiscount ?? line.LineTotal;

    /// <summary>
    /// The quantity cell of a table row. Measured goods show their rate; other lines show quantity
    /// with unit price when that option is on, and otherwise the bare quantity, even for a single
    /// unit.
    /// </summary>
    private static string ListQuantityOf(CustomerDisplayLine line, CustomerDisplayOptions options, ILocaliser localiser, IValueFormatter formatter)
    {
        if (line.IsMeasurable)
        {
            return RateOf(line, localiser, formatter);
        }

        return (options.ShowUnitPrice)
            ? localiser.Text(CustomerDisplayStringKeys.QuantityPrice, Args(("quantity", QuantityOf(line, formatter)), ("price", formatter.AmountPlain(line.UnitPrice))))
            : QuantityOf(line, formatter);
    }

    /// <summary>
    /// Adds the pack unit after the quantity, separated by a space, when the line has one.
    /// </summary>
    private static string QuantityOf(CustomerDisplayLine line, IValueFormatter formatter)
        => line.PackUnit.Length > 0 ? $"{formatter.QuantityPlain(line.Quantity)} {line.PackUnit}" : formatter.QuantityPlain(line.Quantity);

    /// <summary>
    /// The quantity wording for the newest-item panel and rows' detail. Unlike ListQuantityOf, it
    /// returns empty for a single loose unit.
    /// </summary>
    private static string QuantityLine(CustomerDisplayLine line, CustomerDisplayOptions options, ILocaliser localiser, IValueFormatter formatter, bool alwaysShowUnitPrice)
    {
        if (line.IsMeasurable)
        {
            return RateOf(line, localiser, formatter);
        }

        if (options.ShowUnitPrice || alwaysShowUnitPrice)
        {
            return localiser.Text(CustomerDisplayStringKeys.QuantityPrice, Args(("quantity", QuantityOf(line, formatter)), ("price", formatter.AmountPlain(line.UnitPrice))));
        }

        // A quantity above one, or any pack unit, gets the times wording. A single unit with no
        // pack unit returns empty, so quantity 1 shows no quantity line.
        return line.Quantity.ToDecimal() > 1m || line.PackUnit.Length > 0
            ? localiser.Text(CustomerDisplayStringKeys.QuantityTimes, Args(("quantity", QuantityOf(line, formatter))))
            : string.Empty;
    }

    /// <summary>
    /// For measured goods: the quantity, the unit price and the code of the quantity's unit go
    /// together into one localised rate string.
    /// </summary>
    private static string RateOf(CustomerDisplayLine line, ILocaliser localiser, IValueFormatter formatter)
        => localiser.Text(CustomerDisplayStringKeys.Rate, Args(("quantity", formatter.QuantityPlain(line.Quantity)), ("price", formatter.AmountPlain(line.UnitPrice)), ("unit", line.Quantity.Unit.Code)));

    /// <summary>The identifiers and warranty of one line, never its amounts.</summary>
    private static List<CustomerDisplayFact> FactsOf(CustomerDisplayLine line, ILocaliser localiser, IValueFormatter formatter)
    {
        // The facts are added in a fixed order: serial, warranty, then each device detail and
        // cover.
        var facts = new List<CustomerDisplayFact>();

        // Only the last four serial characters appear, after a dot mask.
        if (line.SerialLast4.Length > 0)
        {
            facts.Add(new CustomerDisplayFact(localiser.Text(CustomerDisplayStringKeys.FactSerial), $"•••• {line.SerialLast4}"));
        }

        // A warranty of zero months, or none, adds no fact; the months count picks the plural
        // form.
        if (line.WarrantyMonths is { } months and > 0)
        {
            facts.Add(new CustomerDisplayFact(localiser.Text(CustomerDisplayStringKeys.FactWarranty), localiser.Plural(CustomerDisplayStringKeys.WarrantyMonths, months)));
        }

        if (line.Device is { } device)
        {
            // One formatter for all of this device's labels and answers.
            var words = new DeviceFactsFormatter(localiser, formatter);
            // The stored condition is cast to the enum and checked, so a value outside the enum
            // adds no condition fact rather than an unnamed one.
            if (device.Condition is { } condition && Enum.IsDefined((DeviceCondition)condition))
            {
                facts.Add(new CustomerDisplayFact(words.ConditionLabel, words.ConditionName((DeviceCondition)condition)));
            }
            // The percentage is stored as a whole number and divided by 100 for the formatter; for
            // example 87 becomes 0.87.
            if (device.BatteryHealthPercent is { } percent)
            {
                facts.Add(new CustomerDisplayFact(words.Label(DeviceFactKey.BatteryHealth), formatter.Percent(percent / 100m)));
            }
            if (device.CarrierLocked is { } locked)
            {
                facts.Add(new CustomerDisplayFact(words.Label(DeviceFactKey.CarrierLocked), words.Answer(locked)));
            }
            if (device.PtaApproved is { } approved)
            {
                facts.Add(new CustomerDisplayFact(words.Label(DeviceFactKey.PtaApproved), words.Answer(approved)));
            }
            // One fact per warranty cover, each named and with its end date formatted as a
            // business date.
            foreach (var cover in device.Covers)
            {
                facts.Add(new CustomerDisplayFact(WarrantyCoverNames.Of(localiser, cover.Name),
                    localiser.Text(CustomerDisplayStringKeys.FactCoverTo, Args(("date", formatter.BusinessDate(cover.EndsOn))))));
            }
        }

        return facts;
    }

    /// <summary>
    /// The lines that fit in the given slots, the oldest of a longer sale collapsed into one
    /// 'more items' row, and the row of the most recent line.
    /// </summary>
    private static List<CustomerDisplayRow> ShownRows(CustomerDisplayFrame frame, int slots, int newestIndex, CustomerDisplayOptions options,
        CustomerDisplayTaxMode tax, ILocaliser localiser, IValueFormatter formatter, out CustomerDisplayRow? newest)
    {
        // Line indexes are the sale's own, from 0; the returned rows are in ascending order of
        // index, with the more row first.
        var total = frame.Lines.Count;

        var first = total <= slots || slots < 2 ? 0 : total - (slots - 1);
        // Capacity is the visible lines plus one for the more row when there is one.
        var rows = new List<CustomerDisplayRow>(total - first + (first > 0 ? 1 : 0));

        if (first > 0)
        {
            // The collapsed total starts at zero in the sale's currency and adds each hidden
            // line's shown amount.
            var collapsed = Money.Zero(frame.Totals!.Currency);
            for (var index = 0; index < first; index++)
            {
                collapsed += ShownAmount(frame.Lines[index], options);
            }

            // Index -1 sorts before every line, which lets SyncRows keep the more row at the top
            // and update it in place.
            rows.Add(new CustomerDisplayRow
            {
                Index = -1,
                IsMore = true,
                Name = localiser.Plural(CustomerDisplayStringKeys.MoreItems, first),
                Amount = formatter.AmountPlain(collapsed),
            });
        }

        // The newest row is reported through the out parameter, whether or not it is among the
        // visible rows.
        newest = null;
        for (var index = first; index < total; index++)
        {
            var row = RowOf(frame.Lines[index], index, index == newestIndex, options, tax, localiser, formatter);
            rows.Add(row);
            if (index == newestIndex)
            {
                newest = row;
            }
        }

        // The most recent line can be among the collapsed ones.
        if (newest is null && newestIndex >= 0 && newestIndex < total)
        {
            newest = RowOf(frame.Lines[newestIndex], newestIndex, true, options, tax, localiser, formatter);
        }

        // A newest row built for a collapsed line is not added to the list; it only feeds the
        // newest-item panel.
        return rows;
    }

    /// <summary>
    /// Brings the live rows in line with the target by line index: rows that stay are updated in
    /// place, the rest are removed or inserted.
    /// </summary>
    private static void SyncRows(ObservableCollection<CustomerDisplayRow> live, List<CustomerDisplayRow> target)
    {
        // Walks both lists together, and both must be in ascending order of Index. For example,
        // live [-1, 3, 4, 5] and target [-1, 4, 5, 6] update -1, remove 3, update 4 and 5, and
        // then add 6.
        var index = 0;
        // next only moves forward after an update or an insert; a removal leaves it in place so
        // the row that moves up is checked next.
        for (var next = 0; next < live.Count;)
        {
            // A live row past the end of the target, or below the target's current index, has no
            // match and is removed.
            if (index >= target.Count || live[next].Index < target[index].Index)
            {
                live.RemoveAt(next);
                continue;
            }

            // Same line: the existing row object takes the new values, so its control on screen is
            // kept.
            if (live[next].Index == target[index].Index)
            {
                live[next].CopyFrom(target[index]);
                next++;
                index++;
                continue;
            }

            // The target row is new at this position and goes in before the live row still waiting
            // to be matched.
            live.Insert(next, target[index]);
            next++;
            index++;
        }

        // Any target rows left after the live list ends are appended in order.
        for (; index < target.Count; index++)
        {
            live.Add(target[index]);
        }
    }

    /// <summary>
    /// Updates the items in place by position, then trims or extends the list.
    /// </summary>
    private static void Sync<T>(ObservableCollection<T> live, List<T> target) where T : CustomerDisplayKeptItem<T>
    {
        // Items are matched by position only, so a figure that moves down the list is rewritten
        // rather than moved.
        for (var index = 0; index < Math.Min(live.Count, target.Count); index++)
        {
            live[index].CopyFrom(target[index]);
        }
        // Extra live items are removed from the end.
        while (live.Count > target.Count)
        {
            live.RemoveAt(live.Count - 1);
        }
        // Missing items are appended from the target; these target objects become the live ones.
        for (var index = live.Count; index < target.Count; index++)
        {
            live.Add(target[index]);
        }
    }

    /// <summary>
    /// The amount and the currency sign are kept apart, so the view can size the number and put the
    /// sign on the side the formatter uses.
    /// </summary>
    /// <summary>
    /// One line as a row: its place, name and quantity; its discount when discounts go on lines
    /// (bare for the column, captioned for the newest-item card); its tax when tax goes on lines;
    /// what the customer pays for it; and its picture or initials tile.
    /// </summary>
    private static CustomerDisplayRow RowOf(CustomerDisplayLine line, int index, bool isNewest, CustomerDisplayOptions options,
        CustomerDisplayTaxMode tax, ILocaliser localiser, IValueFormatter formatter)
    {
        // A line's discount is carried as a negative amount (-90.00 off); the column shows its size.
        var discount = options.DiscountsOnLines && line.Discount is { ScaledUnits: < 0 } off ? formatter.AmountPlain(-off) : string.Empty;
        // The caption carries the discount's share of the line before it, when that is known.
        var basis = line.Discount is { ScaledUnits: < 0 } cut && line.AmountBeforeDiscount is { ScaledUnits: > 0 } before
            ? formatter.Percent((decimal)-cut.ScaledUnits / before.ScaledUnits)
            : string.Empty;
        // A line's discount is shown as a positive size only when discounts go on lines. Its
        // labelled form adds the percentage share, for example 90 off 600 gives 0.15 to the
        // formatter, and then the amount after a space. Number is 1-based, and initials fall back
        // to the product name's.
        return new CustomerDisplayRow
        {
            Index = index,
            Number = (index + 1).ToString(CultureInfo.CurrentCulture),
            Name = line.ProductName,
            ListQuantity = ListQuantityOf(line, options, localiser, formatter),
            DetailQuantity = QuantityLine(line, options, localiser, formatter, alwaysShowUnitPrice: false),
            Discount = discount,
            DiscountLabelled = discount.Length == 0
                ? string.Empty
                : localiser.Text(CustomerDisplayStringKeys.DiscountLine, Args(("percent", basis), ("amount", discount))) + " " + discount,
            Tax = tax == CustomerDisplayTaxMode.Line && line.Tax is { } lineTax ? formatter.AmountPlain(lineTax) : string.Empty,
            Amount = formatter.AmountPlain(ShownAmount(line, options)),
            IsNewest = isNewest,
            Initials = line.Initials.Length > 0 ? line.Initials : InitialsOf(line.ProductName),
            TileColour = line.TileColour,
            ImageHash = line.ImageHash ?? string.Empty,
        };
    }

    /// <summary>
    /// Puts one trade-in device into its panel slot: the heading, the device's name and variant,
    /// its kind and condition in the admitted words, the masked IMEI when one was captured, its
    /// picture or initials, and the sizes this step and layout draw it at.
    /// </summary>
    private void Fill(CdTradeInSlot slot, CustomerDisplayTradeInDevice device, string imeiLast4, ILocaliser localiser,
        string heading, double pictureSize, double nameSize, double variantSize, double chipSize, double headingSize)
    {
        // Uses a fresh formatter from the factory for the condition and kind words.
        var words = new DeviceFactsFormatter(localiser, _formatter());
        slot.Heading = heading;
        slot.Name = device.Name;
        slot.Variant = device.Variant;
        slot.KindText = words.TypeName(device.Type);
        // A condition outside the enum leaves the condition text empty.
        slot.ConditionText = device.Condition is { } condition && Enum.IsDefined(condition) ? words.ConditionName(condition) : string.Empty;
        // Only the last four digits are ever shown, behind a dot mask.
        slot.ImeiText = imeiLast4.Length > 0 ? $"{localiser.Text(CustomerDisplayStringKeys.TradeInImei)} •••• {imeiLast4}" : string.Empty;
        // The short name is preferred for the initials, so the tile uses the name shown on the
        // line.
        slot.Initials = InitialsOf(device.ShortName.Length > 0 ? device.ShortName : device.Name);
        slot.TileColour = device.TileColour;
        slot.ImageHash = device.ImageHash;
        // The sizes are passed in by ApplyTradeIn as fractions of the current metrics, so the
        // slot's drawing size follows the step and the layout.
        slot.PictureSize = pictureSize;
        slot.NameSize = nameSize;
        slot.VariantSize = variantSize;
        slot.ChipSize = chipSize;
        slot.HeadingSize = headingSize;
        // Shown last, after every field is filled.
        slot.IsShown = true;
    }

    /// <summary>
    /// Splits an amount into the digits from AmountPlain and the currency sign with the side it
    /// goes on; a missing sign becomes empty text.
    /// </summary>
    private static CustomerDisplayMoney Digits(Money amount, IValueFormatter formatter, MoneyAffix affix)
        => new(formatter.AmountPlain(amount), affix.Text ?? string.Empty, affix.Before);

    /// <summary>
    /// Two letters for a tile. For example, "Blue Star Mobiles" gives "BS", "zee" gives "ZE", "Q"
    /// gives "Q", and an empty or null name gives empty text.
    /// </summary>
    private static string InitialsOf(string name)
    {
        // Splits on spaces only and drops the empty pieces, so extra spaces do not produce empty
        // words.
        var words = (name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (words.Length == 0)
        {
            return string.Empty;
        }

        // One name: two characters of it. Two or more: the first of each.
        var initials = words.Length > 1
            ? words[0][..1] + words[1][..1]
            : words[0].Length > 1 ? words[0][..2] : words[0];

        // Upper-cased with the invariant culture, so the result does not depend on the user's
        // culture.
        return initials.ToUpperInvariant();
    }

    /// <summary>
    /// Builds the placeholder map for localiser.Text; a repeated key keeps the last value.
    /// </summary>
    private static Dictionary<string, string> Args(params (string Key, string Value)[] pairs)
    {
        // Ordinal, so placeholder names match only exactly.
        var args = new Dictionary<string, string>(pairs.Length, StringComparer.Ordinal);
        foreach (var (key, value) in pairs)
        {
            args[key] = value;
        }

        return args;
    }

    /// <summary>
    /// Stops updates, detaches from the source and releases the logo.
    /// </summary>
    public void Dispose()
    {
        // Set first, so a frame change or a queued ApplyPending that runs afterwards does nothing;
        // SetLogo also returns early once this is set.
        _disposed = true;
        // Unsubscribing lets the source release this view model.
        _source.Changed -= OnSourceChanged;

        // Disposed with the window: a fresh screen decodes its own.
        LogoImage?.Dispose();
        // The field is cleared directly, not through the setter, so nothing is queued for a view
        // that is going away.
        _logoImage = null;
    }

    // --- Trade-in steps ---

    public bool HasTradeInTaking { get => _hasTradeInTaking; private set => Set(ref _hasTradeInTaking, value); }
    /// <summary>
    /// HasTradeIns is set on the tender and completed steps only, when the frame lists trade-ins.
    /// </summary>
    public bool HasTradeIns { get => _hasTradeIns; private set => Set(ref _hasTradeIns, value); }

    /// <summary>
    /// False while trade-ins are being paid for, when the trade-in panels take the place of the
    /// balance.
    /// </summary>
    public bool ShowsBalance { get => _showsBalance; private set => Set(ref _showsBalance, value); }

    /// <summary>The item hero: nothing is being traded in.</summary>
    public bool IsItemHero { get => _isItemHero; private set => Set(ref _isItemHero, value); }

    /// <summary>
    /// The devices being traded in sit beside the tender in Spotlight.
    /// </summary>
    public bool ShowSpotlightTradeInTender { get => _showSpotlightTradeInTender; private set => Set(ref _showSpotlightTradeInTender, value); }

    /// <summary>The default tender - every tender step except Spotlight with trade-ins.</summary>
    public bool ShowPlainTender { get => _showPlainTender; private set => Set(ref _showPlainTender, value); }

    /// <summary>The device being taken in on the current item step.</summary>
    public CdTradeInSlot TradeInTaking => _tradeInTaking;

    /// <summary>The first of the sale's trade-ins.</summary>
    public CdTradeInSlot TradeInFirst => _tradeInFirst;

    /// <summary>The second; hidden when there is not exactly two.</summary>
    public CdTradeInSlot TradeInSecond => _tradeInSecond;

    /// <summary>
    /// Three or more trade-ins in Spotlight: the rest are summed up in a "more" line.
    /// </summary>
    public bool HasTradeInMore { get => _hasTradeInMore; private set => Set(ref _hasTradeInMore, value); }
    /// <summary>
    /// Read together with HasTradeInMore and the slot sizes when the Spotlight tender draws its
    /// trade-in slots.
    /// </summary>
    public int TradeInFirstSpan { get => _tradeInFirstSpan; private set => Set(ref _tradeInFirstSpan, value); }
    /// <summary>
    /// The count of trade-ins beyond the first, in localised words.
    /// </summary>
    public string TradeInMoreText { get => _tradeInMoreText; private set => Set(ref _tradeInMoreText, value); }

    /// <summary>
    /// The payment side of the Spotlight trade-in tender: its heading, the paying-now tag and the
    /// method name. These are filled only in that view.
    /// </summary>
    public string TradeInPayHeading { get => _tradeInPayHeading; private set => Set(ref _tradeInPayHeading, value); }
    public string TradeInPayingNowTag { get => _tradeInPayingNowTag; private set => Set(ref _tradeInPayingNowTag, value); }
    public string TradeInMethod { get => _tradeInMethod; private set => Set(ref _tradeInMethod, value); }

    public string TradeInLineHeading { get => _tradeInLineHeading; private set => Set(ref _tradeInLineHeading, value); }
    public string TradeInLineText { get => _tradeInLineText; private set => Set(ref _tradeInLineText, value); }
    public string TradeInLineMore { get => _tradeInLineMore; private set => SetAlso(ref _tradeInLineMore, value, nameof(HasTradeInLineMore)); }
    /// <summary>
    /// Derived from TradeInLineMore and queued by its setter.
    /// </summary>
    public bool HasTradeInLineMore => TradeInLineMore.Length > 0;

    /// <summary>
    /// The finished-sale summary lists up to three trade-ins by short name, then the rest as a
    /// count.
    /// </summary>
    public string TradeInDoneHeading { get => _tradeInDoneHeading; private set => Set(ref _tradeInDoneHeading, value); }
    public string TradeInDone1 { get => _tradeInDone1; private set => Set(ref _tradeInDone1, value); }
    public string TradeInDone2 { get => _tradeInDone2; private set => SetAlso(ref _tradeInDone2, value, nameof(HasTradeInDone2)); }
    public bool HasTradeInDone2 => TradeInDone2.Length > 0;
    public string TradeInDone3 { get => _tradeInDone3; private set => SetAlso(ref _tradeInDone3, value, nameof(HasTradeInDone3)); }
    public bool HasTradeInDone3 => TradeInDone3.Length > 0;
    public string TradeInDoneMore { get => _tradeInDoneMore; private set => SetAlso(ref _tradeInDoneMore, value, nameof(HasTradeInDoneMore)); }
    public bool HasTradeInDoneMore => TradeInDoneMore.Length > 0;
    /// <summary>
    /// Filled on a finished sale with trade-ins, and only when a paid-by method is known.
    /// </summary>
    public string PaidByText { get => _paidByText; private set => SetAlso(ref _paidByText, value, nameof(HasPaidBy)); }
    public bool HasPaidBy => PaidByText.Length > 0;

    /// <summary>
    /// Everything the trade-in panels print, for this step, this layout and these words. Skipped
    /// when its inputs have not changed.
    /// </summary>
    private void ApplyTradeIn(CustomerDisplayFrame frame, ILocaliser localiser)
    {
        // A device is being taken in only on the item step, and the sale's trade-ins count only
        // while paying or after finishing; every other step treats them as absent.
        var taking = IsItem ? frame.TradeInTaking : null;
        // Only the tender and completed steps use the sale's trade-in list.
        var tradeIns = IsTender || IsDone ? frame.TradeIns : null;
        HasTradeInTaking = taking is not null;
        HasTradeIns = tradeIns is not null;
        // These flags are set before the key check below, so they stay right even when the rest of
        // the rebuild is skipped.
        ShowsBalance = tradeIns is null;
        IsItemHero = IsItem && taking is null;
        // Spotlight is the one layout whose tender draws trade-in slots beside it; every other
        // tender step uses the plain tender.
        ShowSpotlightTradeInTender = IsTender && tradeIns is not null && ShowSpotlight;
        ShowPlainTender = IsTender && !ShowSpotlightTradeInTender;

        // A record compared member by member: the step flags, the Spotlight flag, metrics, payment
        // method, paid-by method, localiser and the two trade-in inputs. Any difference means a
        // full rebuild.
        var key = new TradeInKey(taking, tradeIns,
            PayingNow: IsTender ? (frame.Tender?.PayingNow ?? string.Empty) : string.Empty,
            PaidBy: IsDone ? (frame.Completed?.PaidBy ?? string.Empty) : string.Empty,
            Tender: IsTender, Done: IsDone, Spotlight: ShowSpotlight, Metrics: _metrics, Words: localiser);
        // Equal inputs mean the panels already show the right thing, so the slot refills below are
        // skipped.
        if (key.Equals(_tradeInKey))
        {
            return;
        }
        // Stored before rebuilding, so the next call compares against this pass.
        _tradeInKey = key;

        // The first device taken in gets the plain heading; later ones are numbered, so ordinal 2
        // gets the heading with the number 2.
        var heading = taking is null
            ? string.Empty
            : taking.Ordinal <= 1
                ? localiser.Text(CustomerDisplayStringKeys.TradeInHeading)
                : localiser.Text(CustomerDisplayStringKeys.TradeInHeadingDevice, Args(("number", taking.Ordinal.ToString(CultureInfo.CurrentCulture))));
        // The taking slot is drawn large on the item step, with sizes in fixed proportion to the
        // hero picture, total and item sizes.
        if (taking is not null)
        {
            Fill(_tradeInTaking, taking.Device, taking.ImeiLast4, localiser, heading,
                _metrics.HeroPicture * 0.85, _metrics.Total * 0.9, _metrics.Item, _metrics.Item, _metrics.Item * 1.15);
        }
        else
        {
            // Hidden rather than emptied; its old text stays until the next Fill.
            _tradeInTaking.IsShown = false;
        }

        // Trade-ins on the tender step; the completed step is handled further down.
        var tendering = key.Tender && tradeIns is not null;
        // Exactly two devices share the Spotlight space side by side.
        var twin = tendering && tradeIns!.Count == 2;
        // Three or more: only the first gets a slot, and the rest become a more line.
        var hasMore = tendering && tradeIns!.Count >= 3;
        // Only the Spotlight tender fills the trade-in slots; other layouts get the one-line
        // summary below.
        if (tendering && key.Spotlight)
        {
            var tenderHeading = localiser.Text(CustomerDisplayStringKeys.TradeInHeading);
            // Two or more devices draw the first slot smaller; a single device gets the larger
            // sizes and the full span.
            var dense = twin || hasMore;
            Fill(_tradeInFirst, tradeIns!.First, string.Empty, localiser, tenderHeading,
                _metrics.HeroPicture * (dense ? 0.3 : 0.36), _metrics.Total * (dense ? 0.56 : 0.72), dense ? _metrics.Body : _metrics.Item, _metrics.Body, _metrics.Item * 1.15);
            // The second slot is shown only for exactly two devices; with three or more it stays
            // hidden and the more line takes its place.
            if (twin)
            {
                Fill(_tradeInSecond, tradeIns.Second, string.Empty, localiser, tenderHeading,
                    _metrics.HeroPicture * 0.3, _metrics.Total * 0.56, _metrics.Body, _metrics.Body, _metrics.Item * 1.15);
            }
            else
            {
                _tradeInSecond.IsShown = false;
            }
            // For example, four trade-ins give a more line counting three.
            HasTradeInMore = hasMore;
            TradeInMoreText = hasMore ? localiser.Text(CustomerDisplayStringKeys.TradeInMoreTradeIns, Args(("count", (tradeIns!.Count - 1).ToString(CultureInfo.CurrentCulture)))) : string.Empty;
            // A span of 2 lets a lone slot take the full width; 1 leaves room for the second slot
            // or the more line.
            TradeInFirstSpan = dense ? 1 : 2;
            TradeInPayHeading = localiser.Text(CustomerDisplayStringKeys.TradeInHowPaying);
            TradeInPayingNowTag = localiser.Text(CustomerDisplayStringKeys.TradeInPayingNowTag);
            TradeInMethod = key.PayingNow;
        }
        else
        {
            // Outside the Spotlight tender both slots are hidden and the more line emptied.
            _tradeInFirst.IsShown = false;
            _tradeInSecond.IsShown = false;
            HasTradeInMore = false;
            TradeInMoreText = string.Empty;
        }

        // The one-line summary is filled on every tender with trade-ins, Spotlight included: the
        // heading in singular or plural, the first short name, and a count of the others.
        if (tendering)
        {
            // More than one device picks the plural heading.
            TradeInLineHeading = localiser.Text(tradeIns!.Count > 1 ? CustomerDisplayStringKeys.TradeInHeadingMany : CustomerDisplayStringKeys.TradeInHeading);
            TradeInLineText = tradeIns.First.ShortName;
            TradeInLineMore = tradeIns.Count > 1 ? localiser.Text(CustomerDisplayStringKeys.TradeInMoreTradeIns, Args(("count", (tradeIns.Count - 1).ToString(CultureInfo.CurrentCulture)))) : string.Empty;
        }
        else
        {
            TradeInLineHeading = TradeInLineText = TradeInLineMore = string.Empty;
        }
        // The finished-sale summary needs trade-ins on the completed step.
        if (key.Done && tradeIns is not null)
        {
            TradeInDoneHeading = localiser.Text(tradeIns.Count > 1 ? CustomerDisplayStringKeys.TradeInHeadingMany : CustomerDisplayStringKeys.TradeInHeading);
            TradeInDone1 = tradeIns.First.ShortName;
            TradeInDone2 = tradeIns.Second?.ShortName ?? string.Empty;
            TradeInDone3 = tradeIns.Third?.ShortName ?? string.Empty;
            // Counts only those after the third; for example five trade-ins show three names and a
            // more text of two.
            TradeInDoneMore = tradeIns.Count > 3 ? localiser.Text(CustomerDisplayStringKeys.TradeInMore, Args(("count", (tradeIns.Count - 3).ToString(CultureInfo.CurrentCulture)))) : string.Empty;
            // An empty paid-by method leaves no paid-by line.
            PaidByText = key.PaidBy.Length == 0 ? string.Empty : localiser.Text(CustomerDisplayStringKeys.PaidBy, Args(("method", key.PaidBy)));
        }
        else
        {
            // Any step other than a finished sale with trade-ins empties the summary.
            TradeInDoneHeading = TradeInDone1 = TradeInDone2 = TradeInDone3 = TradeInDoneMore = PaidByText = string.Empty;
        }
    }

    /// <summary>Hides every trade-in panel and empties its text.</summary>
    private void ClearTradeIn()
    {
        // Dropping the key makes the next sale rebuild its trade-in panels even if its inputs
        // match the last ones.
        _tradeInKey = null;
        HasTradeInTaking = false;
        HasTradeIns = false;
        // Back to its starting value, so the balance shows again once trade-ins are gone.
        ShowsBalance = true;
        IsItemHero = false;
        ShowSpotlightTradeInTender = false;
        ShowPlainTender = false;
        _tradeInTaking.IsShown = false;
        _tradeInFirst.IsShown = false;
        _tradeInSecond.IsShown = false;
        HasTradeInMore = false;
        TradeInMoreText = TradeInLineHeading = TradeInLineText = TradeInLineMore = string.Empty;
        TradeInDoneHeading = TradeInDone1 = TradeInDone2 = TradeInDone3 = TradeInDoneMore = PaidByText = string.Empty;
    }

    // The inputs of ApplyTradeIn, compared by value to skip unchanged work.
    private sealed record TradeInKey(CustomerDisplayTradeInTaking? Taking, CustomerDisplayTradeIns? TradeIns,
        string PayingNow, string PaidBy, bool Tender, bool Done, bool Spotlight, CustomerDisplayMetrics Metrics, ILocaliser Words);
}
