/*
 * Collects the resource keys for the catalogue library's buying wizard as static fields, all under
 * library.buying. The groups are: list header and counts; a footer key and a document key for each
 * of five document kinds; notes and line marks; refusals with the figures they carry; head-line
 * price and MRP wording; and the pack prices and pack sizes dialogs. Member names and key sections
 * do not always match, so search a catalogue for the key text, not the member name.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The catalogue library's buying wizard — drafting a document for bought catalogue products.
/// </summary>
public static class CatalogueLibraryBuyingStringKeys
{
    public static readonly ResourceKey Header = ResourceKey.For("library.buying.header");
    /// <summary>
    /// Header, Count, Mark, NotYet, Price, WithVersion and More are flat keys directly under
    /// library.buying, with no section segment.
    /// </summary>
    public static readonly ResourceKey Count = ResourceKey.For("library.buying.count");
    public static readonly ResourceKey Mark = ResourceKey.For("library.buying.mark");
    public static readonly ResourceKey NotYet = ResourceKey.For("library.buying.not_yet");
    public static readonly ResourceKey Price = ResourceKey.For("library.buying.price");
    public static readonly ResourceKey WithVersion = ResourceKey.For("library.buying.with_version");
    /// <summary>
    /// This More reads library.buying.more and is a different key from the books check's More,
    /// which reads books.check.more.
    /// </summary>
    public static readonly ResourceKey More = ResourceKey.For("library.buying.more");

    /// <summary>
    /// The footer keys and the Doc keys below come in matching pairs over the same five kinds:
    /// receipt, purchase, order, adjustment and devices. A new kind needs a key added to each list
    /// to keep them parallel.
    /// </summary>
    public static readonly ResourceKey FooterReceipt = ResourceKey.For("library.buying.footer.receipt");
    public static readonly ResourceKey FooterPurchase = ResourceKey.For("library.buying.footer.purchase");
    public static readonly ResourceKey FooterOrder = ResourceKey.For("library.buying.footer.order");
    public static readonly ResourceKey FooterAdjustment = ResourceKey.For("library.buying.footer.adjustment");
    public static readonly ResourceKey FooterDevices = ResourceKey.For("library.buying.footer.devices");

    public static readonly ResourceKey DocReceipt = ResourceKey.For("library.buying.doc.receipt");
    public static readonly ResourceKey DocPurchase = ResourceKey.For("library.buying.doc.purchase");
    public static readonly ResourceKey DocOrder = ResourceKey.For("library.buying.doc.order");
    public static readonly ResourceKey DocAdjustment = ResourceKey.For("library.buying.doc.adjustment");
    public static readonly ResourceKey DocDevices = ResourceKey.For("library.buying.doc.devices");

    /// A priced document's note.
    public static readonly ResourceKey NotePriced = ResourceKey.For("library.buying.note.priced");

    /// An order document's note.
    public static readonly ResourceKey NoteOrder = ResourceKey.For("library.buying.note.order");
    /// The note carrying a hint.
    public static readonly ResourceKey NoteHint = ResourceKey.For("library.buying.note.hint");

    /// A line that still needs a price.
    public static readonly ResourceKey LineNeedsPrice = ResourceKey.For("library.buying.line.needs_price");
    /// A line that is required.
    public static readonly ResourceKey LineRequired = ResourceKey.For("library.buying.line.required");
    /// <summary>
    /// FootMakes and FootNeedsPrice use the foot section, not footer, so they are separate from the
    /// Footer keys above despite the similar names.
    /// </summary>
    public static readonly ResourceKey FootMakes = ResourceKey.For("library.buying.foot.makes");
    public static readonly ResourceKey FootNeedsPrice = ResourceKey.For("library.buying.foot.needs_price");

    /// The refusals a document can meet, and the figures they carry.
    public static readonly ResourceKey FailureNotMain = ResourceKey.For("library.buying.failure.not_main");
    public static readonly ResourceKey FailureClash = ResourceKey.For("library.buying.failure.clash");
    public static readonly ResourceKey FailureUnit = ResourceKey.For("library.buying.failure.unit");
    /// <summary>
    /// FigurePrice and FigureMrp are named as figures, but their key texts sit under failure with a
    /// figure_ prefix, beside the refusals they go with.
    /// </summary>
    public static readonly ResourceKey FigurePrice = ResourceKey.For("library.buying.failure.figure_price");
    public static readonly ResourceKey FigureMrp = ResourceKey.For("library.buying.failure.figure_mrp");
    public static readonly ResourceKey FailureLine = ResourceKey.For("library.buying.failure.line");
    public static readonly ResourceKey FailurePack = ResourceKey.For("library.buying.failure.pack");
    /// The head lines' own wording for price and MRP, in total and per copy.
    public static readonly ResourceKey HeadPrice = ResourceKey.For("library.buying.head.price");
    /// <summary>
    /// The four head keys are listed as total, per-copy, per-copy, total: HeadPrice and HeadMrp are
    /// the totals, and the Per members carry the _per suffix in their key texts.
    /// </summary>
    public static readonly ResourceKey HeadPricePer = ResourceKey.For("library.buying.head.price_per");
    public static readonly ResourceKey HeadMrpPer = ResourceKey.For("library.buying.head.mrp_per");
    public static readonly ResourceKey HeadMrp = ResourceKey.For("library.buying.head.mrp");
    /// A device product, whose record is kept elsewhere.
    public static readonly ResourceKey FailureDeviceElsewhere = ResourceKey.For("library.buying.failure.device_elsewhere");

    /// <summary>
    /// This one field is split over two lines; its key is library.buying.failure.tracked_elsewhere,
    /// beside FailureDeviceElsewhere.
    /// </summary>
    public static readonly ResourceKey FailureTrackedElsewhere =
        ResourceKey.For("library.buying.failure.tracked_elsewhere");
    /// The pack prices dialog.
    public static readonly ResourceKey PackPricesTitle = ResourceKey.For("library.buying.pack_prices.title");
    /// <summary>
    /// The pack prices dialog keys sit under library.buying.pack_prices, and PackPricesNeeded
    /// further down shares that section although it is listed apart.
    /// </summary>
    public static readonly ResourceKey PackPricesHint = ResourceKey.For("library.buying.pack_prices.hint");
    public static readonly ResourceKey PackPricesRow = ResourceKey.For("library.buying.pack_prices.row");
    public static readonly ResourceKey PackPricesSuggested = ResourceKey.For("library.buying.pack_prices.suggested");
    public static readonly ResourceKey PackPricesUse = ResourceKey.For("library.buying.pack_prices.use");

    // The pack sizes link on a line, its dialog, and the problems a size set can have.

    public static readonly ResourceKey PackSizesLink = ResourceKey.For("library.buying.pack_sizes.link");
    public static readonly ResourceKey PackSizesEdited = ResourceKey.For("library.buying.pack_sizes.edited");
    public static readonly ResourceKey PackSizesTitle = ResourceKey.For("library.buying.pack_sizes.title");
    public static readonly ResourceKey PackSizesHint = ResourceKey.For("library.buying.pack_sizes.hint");
    public static readonly ResourceKey PackSizesRow = ResourceKey.For("library.buying.pack_sizes.row");
    /// A row's lead naming its product.
    public static readonly ResourceKey PackSizesRowName = ResourceKey.For("library.buying.pack_sizes.row_name");
    public static readonly ResourceKey PackSizesCatalogue = ResourceKey.For("library.buying.pack_sizes.catalogue");
    public static readonly ResourceKey PackSizesTotal = ResourceKey.For("library.buying.pack_sizes.total");
    public static readonly ResourceKey PackSizesReset = ResourceKey.For("library.buying.pack_sizes.reset");
    public static readonly ResourceKey PackSizesDone = ResourceKey.For("library.buying.pack_sizes.done");
    public static readonly ResourceKey PackSizesCancel = ResourceKey.For("library.buying.pack_sizes.cancel");
    /// <summary>
    /// The four problem keys (whole, range, order, ladder) each have their own key under
    /// pack_sizes.problem. PackSizesLineProblem is a separate line-level key outside that section.
    /// </summary>
    public static readonly ResourceKey PackSizesProblemWhole = ResourceKey.For("library.buying.pack_sizes.problem.whole");
    public static readonly ResourceKey PackSizesProblemRange = ResourceKey.For("library.buying.pack_sizes.problem.range");
    public static readonly ResourceKey PackSizesProblemOrder = ResourceKey.For("library.buying.pack_sizes.problem.order");
    public static readonly ResourceKey PackSizesProblemLadder = ResourceKey.For("library.buying.pack_sizes.problem.ladder");
    /// A line whose pack sizes have a problem.
    public static readonly ResourceKey PackSizesLineProblem = ResourceKey.For("library.buying.pack_sizes.line_problem");
    /// <summary>
    /// Like FigurePrice and FigureMrp, FigurePackSizes reads a failure.figure_ key rather than a
    /// pack_sizes one.
    /// </summary>
    public static readonly ResourceKey FigurePackSizes = ResourceKey.For("library.buying.failure.figure_pack_sizes");

    /// The lines that still need pack prices.
    public static readonly ResourceKey PackPricesNeeded = ResourceKey.For("library.buying.pack_prices.needed");

    // Keys the screens ask for that this class had not declared.
    public static readonly ResourceKey Pick = ResourceKey.For("library.buying.pack_sizes.pick");
}
