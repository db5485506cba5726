/*
 * Turns the label editor's enums, stock records and fit verdicts into localised display text, by
 * mapping each value to a resource key and handing named arguments to the injected localiser.
 * Lengths arrive as integer micrometres and all go through Mm, so every size string is formatted
 * the same way in millimetres. Timestamps arrive as Unix microseconds, and When divides them by
 * 1000 with integer division to get milliseconds before formatting, so the sub-millisecond part is
 * dropped. Key captions come from a PageKeys built once in the constructor, so a remapped shortcut
 * shows up in the Key* strings. The field, format, stock-name and note lookups throw
 * ArgumentOutOfRangeException on a value they do not list, while CodeName, StockUse, Unsuitable
 * and LeftOutReason fall back to a default wording.
 */
using TalroVia.Application.Printing;
using TalroVia.Application.Sales;
using TalroVia.Core.Editions;
using TalroVia.Core.Formatting;
using TalroVia.Presentation.Keyboard;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Features.Labels;

/// <summary>
/// The editor's words - what a format, a size, a stock and a field are called, and why a
/// design does not fit or leaves something out.
/// </summary>
[EditionFeature(Feature.BarcodeLabels)]
public sealed class DesignsWords
{
    /// <summary>
    /// Used only by Join. Key chords are joined with the localised key separator instead, so this
    /// dot never appears inside a spelled shortcut.
    /// </summary>
    private const string Separator = " · ";

    /// <summary>
    /// Never null after construction. It is exposed through Localiser so that other editor code can
    /// use the same instance these words come from.
    /// </summary>
    private readonly ILocaliser localiser;
    /// <summary>
    /// Supplies every number, count and date format used here. Because Mm, Plural and When all go
    /// through it, one swap changes all of them together.
    /// </summary>
    private readonly IValueFormatter formatter;

    /// <summary>
    /// Both dependencies are checked before anything is stored, so a half-built instance is never
    /// left with a null field.
    /// </summary>
    public DesignsWords(ILocaliser localiser, IValueFormatter formatter)
    {
        ArgumentNullException.ThrowIfNull(localiser);
        ArgumentNullException.ThrowIfNull(formatter);

        this.localiser = localiser;
        this.formatter = formatter;
        // The six commands listed here are the ones the Key* properties read back through
        // Keys.Label. The "labels" string is passed through to PageKeys as given.
        Keys = new PageKeys(
            localiser,
            "labels",
            SalesCommand.PageFind,
            SalesCommand.PageNew,
            SalesCommand.PageSave,
            SalesCommand.PagePrint,
            SalesCommand.LabelsDuplicate,
            SalesCommand.LabelsRename);
    }

    /// <summary>
    /// Built once in the constructor and never replaced, so every read of a Key* property goes
    /// through the same PageKeys.
    /// </summary>
    public PageKeys Keys { get; }

    public ILocaliser Localiser => localiser;

    public IValueFormatter Formatter => formatter;

    /// <summary>
    /// Only zero-length parts are skipped. For example, the parts "Shelf", "" and "80.0 × 40.0"
    /// come out as "Shelf · 80.0 × 40.0", with a single separator, because the empty middle part is
    /// dropped rather than leaving a doubled dot. This lets an empty result from StockUse simply
    /// disappear.
    /// </summary>
    public static string Join(IEnumerable<string> parts) => string.Join(Separator, parts.Where(part => part.Length > 0));

    // The keys, spelled. New, save, find, next, duplicate and rename spell from the shortcuts
    // table (Keys.Label), which is where a remap lands; escape, enter, delete and the back chord
    // are fixed words.

    public string KeyEscape => localiser.Text(StringKeys.SalesKeyEscape);

    /// <summary>
    /// Like KeyEscape, this is a fixed resource word. It does not read the shortcuts table, so a
    /// remap does not change it.
    /// </summary>
    public string KeyEnter => localiser.Text(StringKeys.SalesKeyEnter);

    public string KeyDelete => localiser.Text(StringKeys.SalesKeyDelete);

    public string KeySave => Keys.Label(SalesCommand.PageSave);

    public string KeyNew => Keys.Label(SalesCommand.PageNew);

    public string KeyFind => Keys.Label(SalesCommand.PageFind);

    /// <summary>
    /// Spelled from the PagePrint command, so the caption follows whatever key that command is
    /// mapped to.
    /// </summary>
    public string KeyNext => Keys.Label(SalesCommand.PagePrint);

    /// <summary>
    /// Built as the localised Alt word, then the localised key separator, then a left arrow. It
    /// never reads the shortcuts table.
    /// </summary>
    public string KeyBack => Chord(localiser.Text(StringKeys.SalesKeyAlt), "←");

    public string KeyDuplicate => Keys.Label(SalesCommand.LabelsDuplicate);

    public string KeyRename => Keys.Label(SalesCommand.LabelsRename);

    /// <summary>
    /// The separator is looked up again on every call, so it follows the current language rather
    /// than a value cached at construction.
    /// </summary>
    private string Chord(params string[] parts) => string.Join(localiser.Text(StringKeys.SalesKeySeparator), parts);

    public string Text(ResourceKey key) => localiser.Text(key);

    /// <summary>
    /// The tuples are copied into an ordinal-keyed dictionary first. Argument names must therefore
    /// match the placeholders in the resource exactly, including case.
    /// </summary>
    public string Text(ResourceKey key, params (string Name, string Value)[] arguments) => localiser.Text(key, Arguments(arguments));

    public string Plural(ResourceKey key, int count, params (string Name, string Value)[] arguments)
    {
        // The caller's arguments go in first, so the "count" written on the next line replaces any
        // "count" the caller passed.
        var named = Arguments(arguments);
        // The raw integer still goes to localiser.Plural to choose the plural form. Only the
        // displayed number is the formatted one, so for example 3 picks the plural form while
        // formatter.Count(3) fills the placeholder.
        named["count"] = formatter.Count(count);
        return localiser.Plural(key, count, named);
    }

    // A length in millimetres, one decimal. Size and SizeMm both come through here, so they
    // cannot drift apart.
    public string Mm(int micrometres) => formatter.Number(micrometres / 1000m, 1);

    /// <summary>
    /// Both sides go through Mm. For example, 50000 by 25000 micrometres becomes 50000/1000m = 50
    /// and 25, each formatted to one decimal, and the two are placed into the SizeBare resource as
    /// width and height.
    /// </summary>
    public string Size(int widthMicrometres, int heightMicrometres) => Text(
        BarcodeLabelsDesignsStringKeys.SizeBare,
        ("width", Mm(widthMicrometres)),
        ("height", Mm(heightMicrometres)));

    /// <summary>
    /// Takes the same arguments as Size and differs only in the resource key. SizeMm uses a wording
    /// whose resource carries the unit, while Size uses the bare one.
    /// </summary>
    public string SizeMm(int widthMicrometres, int heightMicrometres) => Text(
        BarcodeLabelsDesignsStringKeys.SizeMm,
        ("width", Mm(widthMicrometres)),
        ("height", Mm(heightMicrometres)));

    /// <summary>
    /// A convenience overload that reads the stock's width and height, so a caller cannot swap the
    /// two.
    /// </summary>
    public string SizeMm(LabelStock stock)
    {
        // Checked here because the property reads on the next line would otherwise fail on a null
        // stock.
        ArgumentNullException.ThrowIfNull(stock);
        return SizeMm(stock.WidthMicrometres, stock.HeightMicrometres);
    }

    /// <summary>
    /// Throws ArgumentOutOfRangeException through FormatNameKey for any format outside the ready
    /// list.
    /// </summary>
    public string FormatName(LabelFormat format) => Text(FormatNameKey(format));

    /// <summary>
    /// Goes through FormatPurposeKey, which lists the same formats as FormatNameKey, so a format
    /// either has both a name and a purpose or FormatName and FormatPurpose both throw for it.
    /// </summary>
    public string FormatPurpose(LabelFormat format) => Text(FormatPurposeKey(format));

    // A shipped stock is named by what it HOLDS; a user's stock is named by the owner, and the
    // rename stays theirs on every language.
    public string StockName(LabelStock stock)
    {
        ArgumentNullException.ThrowIfNull(stock);
        // A Custom stock returns its stored Name as it is, with no lookup. Any other stock is
        // looked up by Code, and a code StockNameKey does not list throws
        // ArgumentOutOfRangeException.
        return stock.Kind == LabelStockKind.Custom ? stock.Name : Text(StockNameKey(stock.Code));
    }

    // What a shipped roll is used for; any other stock, or a roll with no one use, says nothing.
    public string StockUse(LabelStock stock)
    {
        ArgumentNullException.ThrowIfNull(stock);
        // The Custom check runs first, so a custom stock's code never reaches StockUseKey. The `is
        // not { } key` pattern matches a null key, which is what StockUseKey returns for the A4
        // sheets and any unlisted code, and both cases yield an empty string instead of throwing.
        return stock.Kind == LabelStockKind.Custom || StockUseKey(stock.Code) is not { } key
            ? string.Empty
            : Text(key);
    }

    // Every ticked thing by its own name - the title above the row of ticks.
    public string FieldName(LabelShownField field) => Text(FieldKey(field));

    // What the picture left out: the QR, the line or the barcode, or else the ticked field it
    // could not draw, in the same words as the tick.
    public string LeftOutName(LabelLeftOutKind kind) => kind switch
    {
        LabelLeftOutKind.Qr => Text(BarcodeLabelsDesignsStringKeys.LeftOutQr),
        LabelLeftOutKind.Line => Text(BarcodeLabelsDesignsStringKeys.LeftOutLine),
        LabelLeftOutKind.Barcode => Text(BarcodeLabelsDesignsStringKeys.LeftOutBarcode),
        _ => FieldName(ShownOf(kind)),
    };

    // Why a format does not fit a stock: the paper is too small, the barcode or QR needs more
    // room than there is, or there is no room at all.
    public string Unsuitable(LabelUnsuitable unsuitable, LabelFormat format, LabelStock stock)
    {
        // The format is not checked because it is an enum. Only the two reference inputs need a
        // null guard.
        ArgumentNullException.ThrowIfNull(unsuitable);
        ArgumentNullException.ThrowIfNull(stock);

        // The stock's own size is computed once before the switch, because every branch below
        // names it.
        var size = Size(stock.WidthMicrometres, stock.HeightMicrometres);
        // Each reason fills a different set of placeholders. The NoBarcodeFits branch names the
        // code type through CodeName, which reads any unlisted type as Code 128. Required and
        // available widths go through Mm like every other length. Any reason not listed here,
        // including ones added later, gets the plain no-room wording with just the size.
        return unsuitable.Reason switch
        {
            LabelUnsuitableReason.PaperTooSmall => Text(
                BarcodeLabelsDesignsStringKeys.UnsuitablePaperTooSmall,
                ("format", FormatName(format)),
                ("minimum", Size(unsuitable.MinimumWidthMicrometres, unsuitable.MinimumHeightMicrometres)),
                ("size", size)),
            LabelUnsuitableReason.NoBarcodeFits => Text(
                BarcodeLabelsDesignsStringKeys.UnsuitableNoBarcode,
                ("size", size),
                ("type", CodeName(unsuitable.CodeType)),
                ("need", Mm(unsuitable.RequiredMicrometres)),
                ("available", Mm(unsuitable.AvailableMicrometres))),
            LabelUnsuitableReason.QrTooLarge => Text(
                BarcodeLabelsDesignsStringKeys.UnsuitableQrTooLarge,
                ("size", size),
                ("need", Mm(unsuitable.RequiredMicrometres)),
                ("available", Mm(unsuitable.AvailableMicrometres))),
            _ => Text(BarcodeLabelsDesignsStringKeys.UnsuitableNoRoom, ("size", size)),
        };
    }

    // A code type's own words; anything else reads as Code 128.
    public string CodeName(LabelCodeType type) => type switch
    {
        LabelCodeType.Ean13 => Text(BarcodeLabelsDesignsStringKeys.CodeEan13),
        LabelCodeType.UpcA => Text(BarcodeLabelsDesignsStringKeys.CodeUpcA),
        LabelCodeType.Ean8 => Text(BarcodeLabelsDesignsStringKeys.CodeEan8),
        LabelCodeType.Qr => Text(BarcodeLabelsDesignsStringKeys.CodeQr),
        _ => Text(BarcodeLabelsDesignsStringKeys.CodeCode128),
    };

    // Why something was left off the picture.
    public string LeftOutReason(LabelLeftOut leftOut, LabelStock stock)
    {
        // Both checks run before the switch, so a null stock throws even for reasons whose wording
        // does not use the size.
        ArgumentNullException.ThrowIfNull(leftOut);
        ArgumentNullException.ThrowIfNull(stock);

        // Computed up front, but only the QR-beside-barcode and no-room wordings use it.
        var size = Size(stock.WidthMicrometres, stock.HeightMicrometres);
        // An unlisted reason falls to the no-room wording rather than throwing. This keeps a
        // picture with an unexpected reason explainable.
        return leftOut.Reason switch
        {
            LabelLeftOutReason.NoValue => Text(BarcodeLabelsDesignsStringKeys.ReasonNoValue),
            LabelLeftOutReason.QrNoRoomBesideBarcode => Text(BarcodeLabelsDesignsStringKeys.ReasonQrBeside, ("size", size)),
            LabelLeftOutReason.QrTooLarge => Text(BarcodeLabelsDesignsStringKeys.ReasonQrLarge),
            _ => Text(BarcodeLabelsDesignsStringKeys.ReasonNoRoom, ("size", size)),
        };
    }

    /// <summary>
    /// Only ShortNameUsed reads the stock, naming its size. The other notes are fixed wordings.
    /// </summary>
    public string Note(LabelNote note, LabelStock stock)
    {
        // Checked before the switch, so a null stock throws for every note, including those that
        // ignore it.
        ArgumentNullException.ThrowIfNull(stock);
        // Unlike the reason methods, an unlisted note throws ArgumentOutOfRangeException here
        // instead of falling back to a default wording.
        return note switch
        {
            LabelNote.ShortNameUsed => Text(BarcodeLabelsDesignsStringKeys.NoteShortName, ("size", Size(stock.WidthMicrometres, stock.HeightMicrometres))),
            LabelNote.QrNeedsABarcode => Text(BarcodeLabelsDesignsStringKeys.NoteQrNeedsBarcode),
            LabelNote.QrSourceEmpty => Text(BarcodeLabelsDesignsStringKeys.NoteQrEmpty),
            _ => throw new ArgumentOutOfRangeException(nameof(note), note, "A note this build has no words for."),
        };
    }

    // A saved design's updated-at, as the shop sees a date and time.
    public string When(long updatedAtUtcMicroseconds) => formatter.DateAndTime(DateTimeOffset.FromUnixTimeMilliseconds(updatedAtUtcMicroseconds / 1_000));

    /// <summary>
    /// Converts the named tuples into the dictionary the localiser takes. An empty array gives an
    /// empty dictionary.
    /// </summary>
    private static Dictionary<string, string> Arguments((string Name, string Value)[] arguments)
    {
        // Ordinal comparison makes "Count" and "count" two different names. Plural relies on this,
        // since it writes the exact lower-case "count".
        var named = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (name, value) in arguments)
        {
            // Uses the indexer rather than Add, so a repeated name keeps its last value instead of
            // throwing.
            named[name] = value;
        }

        return named;
    }

    // The ticked field a left-out kind stands for; the QR, the line and the barcode have none.
    private static LabelShownField ShownOf(LabelLeftOutKind kind) => kind switch
    {
        LabelLeftOutKind.Name => LabelShownField.Name,
        LabelLeftOutKind.Price => LabelShownField.Price,
        LabelLeftOutKind.Mrp => LabelShownField.Mrp,
        LabelLeftOutKind.ShopName => LabelShownField.ShopName,
        LabelLeftOutKind.Logo => LabelShownField.Logo,
        LabelLeftOutKind.Sku => LabelShownField.Sku,
        LabelLeftOutKind.Variant => LabelShownField.Variant,
        LabelLeftOutKind.Batch => LabelShownField.Batch,
        LabelLeftOutKind.Expiry => LabelShownField.Expiry,
        LabelLeftOutKind.Manufactured => LabelShownField.Manufactured,
        LabelLeftOutKind.Unit => LabelShownField.Unit,
        LabelLeftOutKind.Brand => LabelShownField.Brand,
        LabelLeftOutKind.Category => LabelShownField.Category,
        LabelLeftOutKind.Warranty => LabelShownField.Warranty,
        LabelLeftOutKind.GenericName => LabelShownField.GenericName,
        LabelLeftOutKind.ShopPhone => LabelShownField.ShopPhone,
        LabelLeftOutKind.Size => LabelShownField.Size,
        LabelLeftOutKind.PromoPrice => LabelShownField.PromoPrice,
        LabelLeftOutKind.PromoOff => LabelShownField.PromoOff,
        LabelLeftOutKind.PromoUntil => LabelShownField.PromoUntil,
        LabelLeftOutKind.Imei => LabelShownField.Imei,
        LabelLeftOutKind.Serial => LabelShownField.Serial,
        LabelLeftOutKind.DeviceFacts => LabelShownField.DeviceFacts,
        LabelLeftOutKind.NetWeight => LabelShownField.NetWeight,
        LabelLeftOutKind.PricePerKg => LabelShownField.PricePerKg,
        LabelLeftOutKind.PackedOn => LabelShownField.PackedOn,
        LabelLeftOutKind.BestBefore => LabelShownField.BestBefore,
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Not a field a shop can tick."),
    };

    // Field names - the words a shop ticks by.
    private static ResourceKey FieldKey(LabelShownField field) => field switch
    {
        LabelShownField.Name => BarcodeLabelsDesignsStringKeys.TickName,
        LabelShownField.Price => BarcodeLabelsDesignsStringKeys.TickPrice,
        LabelShownField.Mrp => BarcodeLabelsDesignsStringKeys.TickMrp,
        LabelShownField.ShopName => BarcodeLabelsDesignsStringKeys.TickShop,
        LabelShownField.Logo => BarcodeLabelsDesignsStringKeys.TickLogo,
        LabelShownField.Sku => BarcodeLabelsDesignsStringKeys.TickSku,
        LabelShownField.Variant => BarcodeLabelsDesignsStringKeys.TickVariant,
        LabelShownField.Batch => BarcodeLabelsDesignsStringKeys.TickBatch,
        LabelShownField.Expiry => BarcodeLabelsDesignsStringKeys.TickExpiry,
        LabelShownField.Manufactured => BarcodeLabelsDesignsStringKeys.TickManufactured,
        LabelShownField.Unit => BarcodeLabelsDesignsStringKeys.TickUnit,
        LabelShownField.Brand => BarcodeLabelsDesignsStringKeys.TickBrand,
        LabelShownField.Category => BarcodeLabelsDesignsStringKeys.TickCategory,
        LabelShownField.Warranty => BarcodeLabelsDesignsStringKeys.TickWarranty,
        LabelShownField.GenericName => BarcodeLabelsDesignsStringKeys.TickGeneric,
        LabelShownField.ShopPhone => BarcodeLabelsDesignsStringKeys.TickPhone,
        LabelShownField.Size => BarcodeLabelsDesignsStringKeys.TickSize,
        LabelShownField.PromoPrice => BarcodeLabelsDesignsStringKeys.TickPromoPrice,
        LabelShownField.PromoOff => BarcodeLabelsDesignsStringKeys.TickPromoOff,
        LabelShownField.PromoUntil => BarcodeLabelsDesignsStringKeys.TickPromoUntil,
        LabelShownField.Imei => BarcodeLabelsDesignsStringKeys.TickImei,
        LabelShownField.Serial => BarcodeLabelsDesignsStringKeys.TickSerial,
        LabelShownField.DeviceFacts => BarcodeLabelsDesignsStringKeys.TickDeviceFacts,
        LabelShownField.NetWeight => BarcodeLabelsDesignsStringKeys.TickNetWeight,
        LabelShownField.PricePerKg => BarcodeLabelsDesignsStringKeys.TickPricePerKg,
        LabelShownField.PackedOn => BarcodeLabelsDesignsStringKeys.TickPackedOn,
        LabelShownField.BestBefore => BarcodeLabelsDesignsStringKeys.TickBestBefore,
        _ => throw new ArgumentOutOfRangeException(nameof(field), field, "Not a field a shop can tick."),
    };

    // Format names and purposes - a format is named by what it is FOR.
    private static ResourceKey FormatNameKey(LabelFormat format) => format switch
    {
        LabelFormat.Classic => BarcodeLabelsDesignsStringKeys.FormatClassicName,
        LabelFormat.PriceFirst => BarcodeLabelsDesignsStringKeys.FormatPricefirstName,
        LabelFormat.ShopName => BarcodeLabelsDesignsStringKeys.FormatShopnameName,
        LabelFormat.BrandFirst => BarcodeLabelsDesignsStringKeys.FormatBrandfirstName,
        LabelFormat.MrpAndPrice => BarcodeLabelsDesignsStringKeys.FormatMrpName,
        LabelFormat.BarcodeOnly => BarcodeLabelsDesignsStringKeys.FormatBarcodeonlyName,
        LabelFormat.NoPrice => BarcodeLabelsDesignsStringKeys.FormatNopriceName,
        LabelFormat.QrCode => BarcodeLabelsDesignsStringKeys.FormatQrName,
        LabelFormat.Pharmacy => BarcodeLabelsDesignsStringKeys.FormatPharmacyName,
        LabelFormat.ExpiryFirst => BarcodeLabelsDesignsStringKeys.FormatExpiryName,
        LabelFormat.Warranty => BarcodeLabelsDesignsStringKeys.FormatWarrantyName,
        LabelFormat.Garment => BarcodeLabelsDesignsStringKeys.FormatGarmentName,
        LabelFormat.SizeCode => BarcodeLabelsDesignsStringKeys.FormatSizecodeName,
        LabelFormat.SizeWords => BarcodeLabelsDesignsStringKeys.FormatSizewordsName,
        LabelFormat.BigBox => BarcodeLabelsDesignsStringKeys.FormatBigboxName,
        LabelFormat.ShelfEdge => BarcodeLabelsDesignsStringKeys.FormatShelfName,
        LabelFormat.PriceTag => BarcodeLabelsDesignsStringKeys.FormatPricetagName,
        LabelFormat.Promotion => BarcodeLabelsDesignsStringKeys.FormatPromoName,
        LabelFormat.Electronics => BarcodeLabelsDesignsStringKeys.FormatElectronicsName,
        LabelFormat.Phone => BarcodeLabelsDesignsStringKeys.FormatPhoneName,
        LabelFormat.WeighedItem => BarcodeLabelsDesignsStringKeys.FormatWeighedName,
        LabelFormat.BatchExpiry => BarcodeLabelsDesignsStringKeys.FormatBatchexpiryName,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not one of the ready formats."),
    };

    /// <summary>
    /// Lists exactly the same formats as FormatNameKey, in the same order. A new LabelFormat needs
    /// an arm in both tables, and likewise a new shown field needs arms in both ShownOf and
    /// FieldKey. The same holds for a new shipped stock, which needs an arm in StockNameKey, while
    /// StockUseKey may leave it out and simply return null.
    /// </summary>
    private static ResourceKey FormatPurposeKey(LabelFormat format) => format switch
    {
        LabelFormat.Classic => BarcodeLabelsDesignsStringKeys.FormatClassicPurpose,
        LabelFormat.PriceFirst => BarcodeLabelsDesignsStringKeys.FormatPricefirstPurpose,
        LabelFormat.ShopName => BarcodeLabelsDesignsStringKeys.FormatShopnamePurpose,
        LabelFormat.BrandFirst => BarcodeLabelsDesignsStringKeys.FormatBrandfirstPurpose,
        LabelFormat.MrpAndPrice => BarcodeLabelsDesignsStringKeys.FormatMrpPurpose,
        LabelFormat.BarcodeOnly => BarcodeLabelsDesignsStringKeys.FormatBarcodeonlyPurpose,
        LabelFormat.NoPrice => BarcodeLabelsDesignsStringKeys.FormatNopricePurpose,
        LabelFormat.QrCode => BarcodeLabelsDesignsStringKeys.FormatQrPurpose,
        LabelFormat.Pharmacy => BarcodeLabelsDesignsStringKeys.FormatPharmacyPurpose,
        LabelFormat.ExpiryFirst => BarcodeLabelsDesignsStringKeys.FormatExpiryPurpose,
        LabelFormat.Warranty => BarcodeLabelsDesignsStringKeys.FormatWarrantyPurpose,
        LabelFormat.Garment => BarcodeLabelsDesignsStringKeys.FormatGarmentPurpose,
        LabelFormat.SizeCode => BarcodeLabelsDesignsStringKeys.FormatSizecodePurpose,
        LabelFormat.SizeWords => BarcodeLabelsDesignsStringKeys.FormatSizewordsPurpose,
        LabelFormat.BigBox => BarcodeLabelsDesignsStringKeys.FormatBigboxPurpose,
        LabelFormat.ShelfEdge => BarcodeLabelsDesignsStringKeys.FormatShelfPurpose,
        LabelFormat.PriceTag => BarcodeLabelsDesignsStringKeys.FormatPricetagPurpose,
        LabelFormat.Promotion => BarcodeLabelsDesignsStringKeys.FormatPromoPurpose,
        LabelFormat.Electronics => BarcodeLabelsDesignsStringKeys.FormatElectronicsPurpose,
        LabelFormat.Phone => BarcodeLabelsDesignsStringKeys.FormatPhonePurpose,
        LabelFormat.WeighedItem => BarcodeLabelsDesignsStringKeys.FormatWeighedPurpose,
        LabelFormat.BatchExpiry => BarcodeLabelsDesignsStringKeys.FormatBatchexpiryPurpose,
        _ => throw new ArgumentOutOfRangeException(nameof(format), format, "Not one of the ready formats."),
    };

    // Stock names - what each shipped roll or sheet HOLDS.
    private static ResourceKey StockNameKey(string code) => code switch
    {
        "25x15" => BarcodeLabelsDesignsStringKeys.Stock25X15Name,
        "30x19" => BarcodeLabelsDesignsStringKeys.Stock30X19Name,
        "38x25" => BarcodeLabelsDesignsStringKeys.Stock38X25Name,
        "38x28" => BarcodeLabelsDesignsStringKeys.Stock38X28Name,
        "50x25" => BarcodeLabelsDesignsStringKeys.Stock50X25Name,
        "50x30" => BarcodeLabelsDesignsStringKeys.Stock50X30Name,
        "50x40" => BarcodeLabelsDesignsStringKeys.Stock50X40Name,
        "58x40" => BarcodeLabelsDesignsStringKeys.Stock58X40Name,
        "75x50" => BarcodeLabelsDesignsStringKeys.Stock75X50Name,
        "shelf80x40" => BarcodeLabelsDesignsStringKeys.StockShelf80X40Name,
        "100x50" => BarcodeLabelsDesignsStringKeys.Stock100X50Name,
        "100x150" => BarcodeLabelsDesignsStringKeys.Stock100X150Name,
        "a4-65" => BarcodeLabelsDesignsStringKeys.StockA465Name,
        "a4-40" => BarcodeLabelsDesignsStringKeys.StockA440Name,
        "a4-24" => BarcodeLabelsDesignsStringKeys.StockA424Name,
        "a4-21" => BarcodeLabelsDesignsStringKeys.StockA421Name,
        "a4-14" => BarcodeLabelsDesignsStringKeys.StockA414Name,
        "a4-10" => BarcodeLabelsDesignsStringKeys.StockA410Name,
        _ => throw new ArgumentOutOfRangeException(nameof(code), code, "A shipped stock this build has no name for."),
    };

    // Stock use - which jobs each roll is for - null for the A4 sheets, which take everything
    // that does not need a roll of its own.
    private static ResourceKey? StockUseKey(string code) => code switch
    {
        "25x15" => BarcodeLabelsDesignsStringKeys.Stock25X15Use,
        "30x19" => BarcodeLabelsDesignsStringKeys.Stock30X19Use,
        "38x25" => BarcodeLabelsDesignsStringKeys.Stock38X25Use,
        "38x28" => BarcodeLabelsDesignsStringKeys.Stock38X28Use,
        "50x25" => BarcodeLabelsDesignsStringKeys.Stock50X25Use,
        "50x30" => BarcodeLabelsDesignsStringKeys.Stock50X30Use,
        "50x40" => BarcodeLabelsDesignsStringKeys.Stock50X40Use,
        "58x40" => BarcodeLabelsDesignsStringKeys.Stock58X40Use,
        "75x50" => BarcodeLabelsDesignsStringKeys.Stock75X50Use,
        "shelf80x40" => BarcodeLabelsDesignsStringKeys.StockShelf80X40Use,
        "100x50" => BarcodeLabelsDesignsStringKeys.Stock100X50Use,
        "100x150" => BarcodeLabelsDesignsStringKeys.Stock100X150Use,
        _ => null,
    };
}
