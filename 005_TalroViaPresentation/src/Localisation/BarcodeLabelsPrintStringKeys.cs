using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>The print window's own keys — heading, banner, column headings, hints, buttons,
/// the punched-hole finish choices, the sheets message.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public static class BarcodeLabelsPrintStringKeys
{
    /// <summary>
    /// Every field here is static readonly and built once, when the class is first touched, so
    /// these key strings must not collide with keys defined by other screens' key classes.
    /// </summary>
    public static readonly ResourceKey SearchPlaceholder = ResourceKey.For("barcode-labels.print.search-placeholder");
    /// <summary>
    /// The "-name" keys pair with their visible captions; the visible text and the accessible name
    /// are separate keys, so one can be reworded without the other.
    /// </summary>
    public static readonly ResourceKey SearchName = ResourceKey.For("barcode-labels.print.search-name");

    /// <summary>The SEARCH FIELD's control-action role — NOT the global
    /// common.action.clear. This button resets the search field and NOTHING else: the named
    /// collection and the chosen turn key are choices the cashier made deliberately, and a
    /// label print that silently unchose either one is a trap.</summary>
    public static readonly ResourceKey SearchClear = ResourceKey.For("barcode-labels.print.search-clear");

    /// <summary>
    /// The set-all trio is its label, its accessible name and its action caption; keep the three in
    /// step when renaming.
    /// </summary>
    public static readonly ResourceKey SetAllLabel = ResourceKey.For("barcode-labels.print.set-all-label");
    public static readonly ResourceKey SetAllName = ResourceKey.For("barcode-labels.print.set-all-name");
    public static readonly ResourceKey SetAll = ResourceKey.For("barcode-labels.print.set-all");
    /// <summary>
    /// A key-hint caption shown beside the set-all control; it names a key, not an action.
    /// </summary>
    public static readonly ResourceKey KeyEnter = ResourceKey.For("barcode-labels.print.key-enter");

    /// <summary>Removes every product from the list — emptying it — in one act, instead of
    /// one control per product.</summary>
    public static readonly ResourceKey ClearList = ResourceKey.For("barcode-labels.print.clear-list");

    // The print window's LIST columns. Different role (per-column headings) than
    // the search results' columns (order, cost, qty, option…) — its own keys.
    public static readonly ResourceKey ListName = ResourceKey.For("barcode-labels.print.list-name");
    /// <summary>
    /// Column headings are keyed separately from the search results' columns, so renaming one never
    /// changes the other.
    /// </summary>
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("barcode-labels.print.column-product");
    public static readonly ResourceKey ColumnPrice = ResourceKey.For("barcode-labels.print.column-price");
    public static readonly ResourceKey ColumnBatch = ResourceKey.For("barcode-labels.print.column-batch");

    /// <summary>A column heading naming what the COLUMN SET decides is shown — NOT the
    /// column's own TIP, which the functionality tips pair with the CONTROL. "How many
    /// labels / how many of each."</summary>
    public static readonly ResourceKey ColumnCopies = ResourceKey.For("barcode-labels.print.column-copies");
    /// <summary>
    /// Batch and copies keys name the per-row controls; "-none" is the text for a row with no
    /// batch.
    /// </summary>
    public static readonly ResourceKey BatchName = ResourceKey.For("barcode-labels.print.batch-name");
    public static readonly ResourceKey BatchNone = ResourceKey.For("barcode-labels.print.batch-none");
    public static readonly ResourceKey CopiesName = ResourceKey.For("barcode-labels.print.copies-name");
    /// <summary>
    /// Fewer and More are the step-down and step-up controls for the copies count; each has its own
    /// key so the two can be worded apart.
    /// </summary>
    public static readonly ResourceKey CopiesFewer = ResourceKey.For("barcode-labels.print.copies-fewer");
    public static readonly ResourceKey CopiesMore = ResourceKey.For("barcode-labels.print.copies-more");
    public static readonly ResourceKey RemoveRow = ResourceKey.For("barcode-labels.print.remove-row");

    /// <summary>Count, labels, held, keys — beside CTRL+F FIND in that bar's live corner.</summary>
    public static readonly ResourceKey FootProducts = ResourceKey.For("barcode-labels.print.foot-products");
    /// <summary>
    /// Footer keys are listed in the order they appear across the bar: products, labels, held,
    /// keys.
    /// </summary>
    public static readonly ResourceKey FootLabels = ResourceKey.For("barcode-labels.print.foot-labels");

    /// <summary>Between the count and the keys hit — names the held list LIVE:
    /// a count of one reads as nothing already held once the click is
    /// forgotten, and the silent REPLACE is covered in the
    /// functionality tips.</summary>
    public static readonly ResourceKey FootHeld = ResourceKey.For("barcode-labels.print.foot-held");
    /// <summary>
    /// The key-hint footer, kept apart from the counts before it.
    /// </summary>
    public static readonly ResourceKey FootKeys = ResourceKey.For("barcode-labels.print.foot-keys");
    /// <summary>
    /// Two empty footers: one for no products and one for products that yield no labels, so an
    /// empty list and a zero-label list read differently.
    /// </summary>
    public static readonly ResourceKey FootEmpty = ResourceKey.For("barcode-labels.print.foot-empty");
    public static readonly ResourceKey FootEmptyLabels = ResourceKey.For("barcode-labels.print.foot-empty-labels");
    /// <summary>
    /// Search outcome words: no match, a prompt to pick, and the confirmation after adding.
    /// </summary>
    public static readonly ResourceKey SearchNone = ResourceKey.For("barcode-labels.print.search-none");
    public static readonly ResourceKey SearchPick = ResourceKey.For("barcode-labels.print.search-pick");
    public static readonly ResourceKey SearchAdded = ResourceKey.For("barcode-labels.print.search-added");
    public static readonly ResourceKey SearchMatchName = ResourceKey.For("barcode-labels.print.search-match-name");
    /// <summary>
    /// The accessible name for the sources area; SourcesNone further down is its empty text.
    /// </summary>
    public static readonly ResourceKey SourcesName = ResourceKey.For("barcode-labels.print.sources-name");

    // "Products in Goods received #123: a, b, c" — prose ends with its value. The
    // whole line, IN its title bar: a count nobody reads off any other screen.
    public static readonly ResourceKey GoodsHeading = ResourceKey.For("barcode-labels.print.goods-heading");

    /// <summary>Under the count line: each product OPEN — the ticket it is on
    /// and its name — dash, plus ever. Two things that would otherwise be
    /// two boxes, one heading; the mechanically NAMED expander is
    /// in the functionality tips.</summary>
    public static readonly ResourceKey GoodsLine = ResourceKey.For("barcode-labels.print.goods-line");
    /// <summary>
    /// The heading keys that sit beside the goods heading.
    /// </summary>
    public static readonly ResourceKey CountHeading = ResourceKey.For("barcode-labels.print.count-heading");
    public static readonly ResourceKey ByHeading = ResourceKey.For("barcode-labels.print.by-heading");

    /// <summary>The category and supplier fields' placeholders — NOT the
    /// lifecycle KEYS of the same text, which are owned by the screens that hold
    /// those live fields (one role, one key).</summary>
    public static readonly ResourceKey ChooseCategory = ResourceKey.For("barcode-labels.print.choose-category");
    /// <summary>
    /// The supplier placeholder follows the same one-role, one-key rule as the category placeholder
    /// above.
    /// </summary>
    public static readonly ResourceKey ChooseSupplier = ResourceKey.For("barcode-labels.print.choose-supplier");
    /// <summary>
    /// The accessible names of the two choosers, kept apart from their placeholders.
    /// </summary>
    public static readonly ResourceKey ChooseCategoryName = ResourceKey.For("barcode-labels.print.choose-category-name");
    public static readonly ResourceKey ChooseSupplierName = ResourceKey.For("barcode-labels.print.choose-supplier-name");
    /// <summary>
    /// The empty text for the sources area named by SourcesName.
    /// </summary>
    public static readonly ResourceKey SourcesNone = ResourceKey.For("barcode-labels.print.sources-none");

    /// <summary>A held ticked document's box — one document is the whole document, a batch
    /// of several reads which marks are IN it. {0} is the ticket text; {1} items, {2} products.</summary>
    public static readonly ResourceKey DocumentItems = ResourceKey.For("barcode-labels.print.document-items");
    /// <summary>
    /// A companion to DocumentItems: one phrasing carries the item count and this one the product
    /// count, so each can be pluralised on its own.
    /// </summary>
    public static readonly ResourceKey DocumentProducts = ResourceKey.For("barcode-labels.print.document-products");

    /// <summary>A dropped document file's entry — {0} the document type, {1} what the name
    /// proved; the open date heads its own line. NOT the tooltip, which never repeats what
    /// reads on the box.</summary>
    public static readonly ResourceKey DocumentName = ResourceKey.For("barcode-labels.print.document-name");

    /// <summary>A held file's box — {0} its name, {1} the filing type, {2} the date it says.
    /// The winner's second line: the reason it won belongs on the box, not the expander.</summary>
    public static readonly ResourceKey SourceAdded = ResourceKey.For("barcode-labels.print.source-added");

    /// <summary>A held file that resolved to ZERO products — its own kind: previously the
    /// hold's HeldBox renderer it as a frame around NOTHING, a pill with no line.</summary>
    public static readonly ResourceKey SourceEmpty = ResourceKey.For("barcode-labels.print.source-empty");

    /// <summary>The devices bar's empty and narrowed words — the BROWSE sense of an empty
    /// list, never the search failure the verdict page owns.</summary>
    public static readonly ResourceKey DevicesEmpty = ResourceKey.For("barcode-labels.print.devices-empty");
    /// <summary>
    /// The narrowed form of the devices bar, used when its entries are shown as products.
    /// </summary>
    public static readonly ResourceKey DevicesAsProducts = ResourceKey.For("barcode-labels.print.devices-as-products");

    /// <summary>The devices bar's frame and filter — what the word is FOR, and the hint that
    /// a type is enough to narrow it.</summary>
    public static readonly ResourceKey DevicesTitle = ResourceKey.For("barcode-labels.print.devices-title");
    /// <summary>
    /// The subtitle carries the hint that typing a type is enough to narrow the list.
    /// </summary>
    public static readonly ResourceKey DevicesSubtitle = ResourceKey.For("barcode-labels.print.devices-subtitle");
    /// <summary>
    /// The placeholder for the devices bar's filter box.
    /// </summary>
    public static readonly ResourceKey DevicesFilterPlaceholder = ResourceKey.For("barcode-labels.print.devices-filter-placeholder");

    /// <summary>The bar's result words — "the devices bar is holding N", never "N
    /// products", whether all are named or only the ticked ones.</summary>
    public static readonly ResourceKey DevicesAddTicked = ResourceKey.For("barcode-labels.print.devices-add-ticked");
    /// <summary>
    /// The add-all variant; unlike the ticked variant above, it does not depend on any ticks.
    /// </summary>
    public static readonly ResourceKey DevicesAddAll = ResourceKey.For("barcode-labels.print.devices-add-all");
    /// <summary>
    /// None and NoMatch are kept apart: an empty bar versus a filter that matched nothing.
    /// </summary>
    public static readonly ResourceKey DevicesNone = ResourceKey.For("barcode-labels.print.devices-none");
    public static readonly ResourceKey DevicesNoMatch = ResourceKey.For("barcode-labels.print.devices-no-match");
    /// <summary>
    /// The confirmation text after devices are added.
    /// </summary>
    public static readonly ResourceKey DevicesAdded = ResourceKey.For("barcode-labels.print.devices-added");
    /// <summary>
    /// Banner keys: one for the goods-received source and one for the count line.
    /// </summary>
    public static readonly ResourceKey BannerGoods = ResourceKey.For("barcode-labels.print.banner-goods");
    public static readonly ResourceKey BannerCount = ResourceKey.For("barcode-labels.print.banner-count");

    /// <summary>The banner's actual-size note — same wording on items and on
    /// sheets, a label being the same whichever way the cashier came (their
    /// own keys).</summary>
    public static readonly ResourceKey BannerNote = ResourceKey.For("barcode-labels.print.banner-note");

    /// <summary>The banner saying which offers the held prices carry — TWO winners
    /// in ONE banner: the prices may be the ones printed ON THE
    /// LABELS, and that cannot wait for the price sheet the cashier will never open.</summary>
    public static readonly ResourceKey BannerPromotion = ResourceKey.For("barcode-labels.print.banner-promotion");
    /// <summary>
    /// The note shown under the promotion banner.
    /// </summary>
    public static readonly ResourceKey BannerPromotionNote = ResourceKey.For("barcode-labels.print.banner-promotion-note");

    /// <summary>A held price's column — its product's offer ended since the prices were
    /// looked up; augmented in the companion. Names the RUN as well as the row: the
    /// offer-ending menu item is also on this screen, and a column that shared the exact
    /// caption of a menu command sent that command down a window searching blind.</summary>
    public static readonly ResourceKey PromotionGone = ResourceKey.For("barcode-labels.print.promotion-gone");
    /// <summary>
    /// The output chooser: a caption plus the two destinations, a label printer or an A4 sheet.
    /// </summary>
    public static readonly ResourceKey PrintOn = ResourceKey.For("barcode-labels.print.print-on");
    public static readonly ResourceKey OutputLabelPrinter = ResourceKey.For("barcode-labels.print.output-label-printer");
    public static readonly ResourceKey OutputA4 = ResourceKey.For("barcode-labels.print.output-a4");
    /// <summary>
    /// The accessible name of the output chooser.
    /// </summary>
    public static readonly ResourceKey OutputName = ResourceKey.For("barcode-labels.print.output-name");
    /// <summary>
    /// The note shown when no printer is available, paired with a link key for its remedy.
    /// </summary>
    public static readonly ResourceKey NoPrinterNote = ResourceKey.For("barcode-labels.print.no-printer-note");
    public static readonly ResourceKey NoPrinterLink = ResourceKey.For("barcode-labels.print.no-printer-link");
    /// <summary>
    /// Design row keys: label, name, edit action, size, and states for an older design or no
    /// design.
    /// </summary>
    public static readonly ResourceKey DesignLabel = ResourceKey.For("barcode-labels.print.design-label");
    public static readonly ResourceKey DesignName = ResourceKey.For("barcode-labels.print.design-name");
    public static readonly ResourceKey DesignEdit = ResourceKey.For("barcode-labels.print.design-edit");
    public static readonly ResourceKey DesignSize = ResourceKey.For("barcode-labels.print.design-size");
    public static readonly ResourceKey DesignOlder = ResourceKey.For("barcode-labels.print.design-older");
    public static readonly ResourceKey DesignNone = ResourceKey.For("barcode-labels.print.design-none");

    /// <summary>The row's LABEL — what the POP-UP would say: the pop-up title
    /// names the print setting, so its exposed CONTROL says the same words. No colon:
    /// the pop-up prints none.</summary>
    public static readonly ResourceKey PaperLabel = ResourceKey.For("barcode-labels.print.paper-label");
    /// <summary>
    /// The two paper kinds, pre-cut or plain, with the row's accessible name after them.
    /// </summary>
    public static readonly ResourceKey PaperPreCut = ResourceKey.For("barcode-labels.print.paper-pre-cut");
    public static readonly ResourceKey PaperPlain = ResourceKey.For("barcode-labels.print.paper-plain");
    public static readonly ResourceKey PaperName = ResourceKey.For("barcode-labels.print.paper-name");

    /// <summary>The row's LABEL — no colon: the label names what
    /// the wrapping IS, and the choice that FOLLOWS it is the "Pack per" pop-up,
    /// opened on purpose rather than escaped from.</summary>
    public static readonly ResourceKey PackLabel = ResourceKey.For("barcode-labels.print.pack-label");

    /// <summary>The code: the POP-UP's annotated key, which a remounted window's CONTROL
    /// stops showing — the PRINT'S label-code pop-up uses every key but
    /// common.action.include-code-on-label, which is the PUBLIC RECEIPT's include-item-
    /// code.</summary>
    public static readonly ResourceKey PackCode = ResourceKey.For("barcode-labels.print.pack-code");

    /// <summary>The REMAINING option: the pop-up's caption is the row's LABEL
    /// and drops the colon, and the row IS the decision.</summary>
    public static readonly ResourceKey PackOption = ResourceKey.For("barcode-labels.print.pack-option");
    /// <summary>
    /// The accessible name of the pack row.
    /// </summary>
    public static readonly ResourceKey PackName = ResourceKey.For("barcode-labels.print.pack-name");
    /// <summary>
    /// The nudge offsets across and down, both shown with the millimetre unit word below.
    /// </summary>
    public static readonly ResourceKey NudgeAcross = ResourceKey.For("barcode-labels.print.nudge-across");
    public static readonly ResourceKey NudgeDown = ResourceKey.For("barcode-labels.print.nudge-down");
    public static readonly ResourceKey UnitMm = ResourceKey.For("barcode-labels.print.unit-mm");

    /// <summary>The control that prints ONE label, no matter how many copies the labels
    /// carry — the same keys as the designer's trial row there (its copies are always one),
    /// here firing straight at the printer instead of opening the mockup preview.</summary>
    public static readonly ResourceKey TestSheet = ResourceKey.For("barcode-labels.print.test-sheet");
    /// <summary>
    /// Cut-mark choices: scissors marks or a ruler, with the row's label and accessible name.
    /// </summary>
    public static readonly ResourceKey CutLabel = ResourceKey.For("barcode-labels.print.cut-label");
    public static readonly ResourceKey CutScissors = ResourceKey.For("barcode-labels.print.cut-scissors");
    public static readonly ResourceKey CutRuler = ResourceKey.For("barcode-labels.print.cut-ruler");
    public static readonly ResourceKey CutName = ResourceKey.For("barcode-labels.print.cut-name");

    /// <summary>The per-sheet findings are displayed in the current UI language, so Algorithm 3
    /// owns Unified-statement mistake 2's moment + current-language settled outcome independently.
    /// Upright is the unrotated caption; Turned appears only when the turned option applies.</summary>
    public static readonly ResourceKey Upright = ResourceKey.For("barcode-labels.print.upright");
    /// <summary>
    /// The turned caption, shown only when the turned option applies, as the summary above says.
    /// </summary>
    public static readonly ResourceKey Turned = ResourceKey.For("barcode-labels.print.turned");

    /// <summary>The wrapping row's two options (the fit-to-paper words and grid
    /// were REMOVED: Algorithm 3's fit search refuses YOUR size when it cannot honour it, and no
    /// one reads "a grid of up to 5 by 9" as a way to choose).</summary>
    public static readonly ResourceKey MostLabels = ResourceKey.For("barcode-labels.print.most-labels");
    /// <summary>
    /// The second wrapping option, placed after MostLabels.
    /// </summary>
    public static readonly ResourceKey PerPage = ResourceKey.For("barcode-labels.print.per-page");

    /// <summary>The AUTOMATIC grid's reading order — which axis fills first. NOT a grid the
    /// cashier sizes: this words what Algorithm 3's search
    /// already decided. The numbers beside it are the search's last result, read back.</summary>
    public static readonly ResourceKey AcrossDown = ResourceKey.For("barcode-labels.print.across-down");

    /// <summary>The wrapping's ACROSS×DOWN row's RULE-NAME — what the row IS, so the pill names
    /// its own thing: on these rows the cashier picks the ANSWER, not "the grid" (the grid is the run's layout
    /// read back; the old pill owned "grid" + a paging glossary). Reads whole once the set's size
    /// is shown before it (barcode-labels.print.result.<setSize- key).</summary>
    public static readonly ResourceKey LayoutName = ResourceKey.For("barcode-labels.print.layout-name");

    /// <summary>The number that names the result — the SHEET, whose word names the PAPER
    /// (plural by the 20-sheet ream). The run's grid reads as "{N} sheets" and a page as
    /// "Page {N}" (CLDR plural — every language supplies its ONE/OTHER pair), so the
    /// result's grammar disagrees on purpose: a ream IS sheets, what a cashier reaches for
    /// between prints. Tens to hundreds of pages are normal, which is why the first page
    /// LEADS even single, and why three kept pages name the run before ". . ." rather than
    /// teaching the pager's dots are pages.</summary>
    public static readonly ResourceKey SheetsWord = ResourceKey.For("barcode-labels.print.sheets-word");
    /// <summary>
    /// Pages and sheets are separate words on purpose; do not merge them into one plural.
    /// </summary>
    public static readonly ResourceKey PagesWord = ResourceKey.For("barcode-labels.print.pages-word");

    /// <summary>and the manual grid's SINGLE-LABEL CARD answers: a receipt-roll run
    /// is ONE long label of many cards, and MANUAL-NEW-SHEET is the user asking to OPEN ANOTHER
    /// sheet — so the per-card shortfall resolution names the cards and the sheets as the piles
    /// they are, never "One A4 page" as if the request were unheard. The wrap's LAST card
    /// winning the WHOLE page ({1}) is the guard against the person being handed a plain page.</summary>
    public static readonly ResourceKey SideLabels = ResourceKey.For("barcode-labels.print.side-labels");
    /// <summary>
    /// The side outcomes: a new sheet, one used, many used, a click prompt, and a full sheet.
    /// </summary>
    public static readonly ResourceKey SideNewSheet = ResourceKey.For("barcode-labels.print.side-new-sheet");
    public static readonly ResourceKey SideUsedOne = ResourceKey.For("barcode-labels.print.side-used-one");
    public static readonly ResourceKey SideUsedMany = ResourceKey.For("barcode-labels.print.side-used-many");
    public static readonly ResourceKey SideClick = ResourceKey.For("barcode-labels.print.side-click");
    public static readonly ResourceKey SideFull = ResourceKey.For("barcode-labels.print.side-full");

    /// <summary>The unit noun on the refusal summary's one-per-stop finding row: one BOLD pile when any label
    /// is oversized, one per FINDING otherwise (the MULTI rule) — so "one gap for long labels" for one
    /// runway and "the biggest ones..." for the rest; both nouns are words of FORM.</summary>
    public static readonly ResourceKey OneLabel = ResourceKey.For("barcode-labels.print.one-label");

    /// <summary>The stock ledger the printing run stamped live: which sheets the
    /// posted rows carried, then the per-fill availability — per-fill id NAMES, while the
    /// choosers name sizes over those same rows.</summary>
    public static readonly ResourceKey StockHeading = ResourceKey.For("barcode-labels.print.stock-heading");
    /// <summary>
    /// The stock ledger's entries: all, source, switch, zero, and the filled and filled-none pair.
    /// </summary>
    public static readonly ResourceKey StockAll = ResourceKey.For("barcode-labels.print.stock-all");
    public static readonly ResourceKey StockSource = ResourceKey.For("barcode-labels.print.stock-source");
    public static readonly ResourceKey StockSwitch = ResourceKey.For("barcode-labels.print.stock-switch");
    public static readonly ResourceKey StockZero = ResourceKey.For("barcode-labels.print.stock-zero");
    public static readonly ResourceKey StockFilled = ResourceKey.For("barcode-labels.print.stock-filled");
    public static readonly ResourceKey StockFilledNone = ResourceKey.For("barcode-labels.print.stock-filled-none");
    /// <summary>
    /// Section headings for the window's two areas, where to print and which products.
    /// </summary>
    public static readonly ResourceKey SectionWhere = ResourceKey.For("barcode-labels.print.section-where");
    public static readonly ResourceKey SectionProducts = ResourceKey.For("barcode-labels.print.section-products");
    public static readonly ResourceKey PreviewHeading = ResourceKey.For("barcode-labels.print.preview-heading");
    /// <summary>
    /// The page-of wording for the pager.
    /// </summary>
    public static readonly ResourceKey PageOf = ResourceKey.For("barcode-labels.print.page-of");

    /// <summary>Never the unpaginated fallback line: every sheet knows its place —
    /// " .  " separates the two figures, not "Page 3 of 12" / "4 sheets".</summary>
    public static readonly ResourceKey PageLine = ResourceKey.For("barcode-labels.print.page-line");
    /// <summary>
    /// Pager range wording and its previous and next controls.
    /// </summary>
    public static readonly ResourceKey PageFirstFrom = ResourceKey.For("barcode-labels.print.page-first-from");
    public static readonly ResourceKey PagesRange = ResourceKey.For("barcode-labels.print.pages-range");
    public static readonly ResourceKey PagePrevious = ResourceKey.For("barcode-labels.print.page-previous");
    public static readonly ResourceKey PageNext = ResourceKey.For("barcode-labels.print.page-next");

    /// <summary>The page's name — the whole name: "Page 7 . a sheet: 4 per row" held five
    /// grids and a size letter at once. Design's caret names its
    /// pages too (barcode-labels.design.*) — owned per screen.</summary>
    public static readonly ResourceKey PageName = ResourceKey.For("barcode-labels.print.page-name");
    /// <summary>
    /// A plain variant of the page name, with a plain count wording beside it.
    /// </summary>
    public static readonly ResourceKey PageNamePlain = ResourceKey.For("barcode-labels.print.page-name-plain");
    public static readonly ResourceKey PlainCount = ResourceKey.For("barcode-labels.print.plain-count");
    /// <summary>
    /// Orientation captions in the page name; these are separate from Upright and Turned above,
    /// which belong to the per-sheet findings.
    /// </summary>
    public static readonly ResourceKey OrientationUpright = ResourceKey.For("barcode-labels.print.orientation-upright");
    public static readonly ResourceKey OrientationTurned = ResourceKey.For("barcode-labels.print.orientation-turned");

    /// <summary>ONE line under the sheet: whose sheet, and — when the sheet is NOT
    /// full — its capacity ("6 of 12  -  3 this sheet"): the shortfall asks nothing, the pager
    /// moves unconditionally.</summary>
    public static readonly ResourceKey SheetFoot = ResourceKey.For("barcode-labels.print.sheet-foot");
    /// <summary>
    /// The remainder part of the sheet foot, used only when the sheet is not full.
    /// </summary>
    public static readonly ResourceKey SheetFootRest = ResourceKey.For("barcode-labels.print.sheet-foot-rest");
    /// <summary>
    /// The empty-preview title and body text.
    /// </summary>
    public static readonly ResourceKey PreviewEmptyTitle = ResourceKey.For("barcode-labels.print.preview-empty-title");
    public static readonly ResourceKey PreviewEmptyText = ResourceKey.For("barcode-labels.print.preview-empty-text");
    /// <summary>
    /// Per-label stepping inside the preview: a position wording with previous and next controls.
    /// </summary>
    public static readonly ResourceKey PreviewLabelOf = ResourceKey.For("barcode-labels.print.preview-label-of");
    public static readonly ResourceKey PreviewPrevious = ResourceKey.For("barcode-labels.print.preview-previous");
    public static readonly ResourceKey PreviewNext = ResourceKey.For("barcode-labels.print.preview-next");

    /// <summary>Both names in the pair read from the MEASURED length and width — the width the
    /// FORM's own (the stock is the only entity with two; the word is warmer than
    /// "face"). One canvas, three figures; "With code" left the name, leaving "True size" as a
    /// promise the frame beside it proves.</summary>
    public static readonly ResourceKey PreviewCaption = ResourceKey.For("barcode-labels.print.preview-caption");
    /// <summary>
    /// The true-size and scaled captions mark whether the preview is drawn at actual size.
    /// </summary>
    public static readonly ResourceKey PreviewTrueSize = ResourceKey.For("barcode-labels.print.preview-true-size");
    public static readonly ResourceKey PreviewScaled = ResourceKey.For("barcode-labels.print.preview-scaled");
    public static readonly ResourceKey PreviewName = ResourceKey.For("barcode-labels.print.preview-name");

    /// <summary>The held PRICES' title: the companion's own copy, because for one tick it
    /// reads the columns themselves — they are its entry fields.</summary>
    public static readonly ResourceKey HeldTitle = ResourceKey.For("barcode-labels.print.held-title");

    /// <summary>Held prices take nothing else: the copies sit greyed at one, the rows
    /// hold the prices and the run prints them as they stand.</summary>
    public static readonly ResourceKey HeldFoot = ResourceKey.For("barcode-labels.print.held-foot");

    /// <summary>Their "... of N" word: the word shared with every other page
    /// of every other screen, given the price list's own sense —
    /// the pager's status word belongs wherever the pager is.</summary>
    public static readonly ResourceKey HeldNav = ResourceKey.For("barcode-labels.print.held-nav");

    /// <summary>A held price's name in the companion's "... for {0}" title: the
    /// product parenthesised for the ticket, bare for a card group — the
    /// companion's OWN keys, never the ticket's, because a string that reads on
    /// a ticket is not the same as one that fits the title.</summary>
    public static readonly ResourceKey HeldRow = ResourceKey.For("barcode-labels.print.held-row");
    /// <summary>
    /// The hold finding for a product with no barcode.
    /// </summary>
    public static readonly ResourceKey HoldNoBarcode = ResourceKey.For("barcode-labels.print.hold-no-barcode");

    /// <summary>The finding's TWO outcomes, picked by whether the SKU still prints
    /// as itself: a SKU "longer than a barcode holds" is not
    /// a problem when the SKU IS the barcode.</summary>
    public static readonly ResourceKey HoldSkuFits = ResourceKey.For("barcode-labels.print.hold-sku-fits");
    public static readonly ResourceKey HoldSkuTooLong = ResourceKey.For("barcode-labels.print.hold-sku-too-long");
    /// <summary>
    /// The finding for a product with no SKU, plus the action that prints the SKU in place of the
    /// barcode.
    /// </summary>
    public static readonly ResourceKey HoldNoSku = ResourceKey.For("barcode-labels.print.hold-no-sku");
    public static readonly ResourceKey UseSku = ResourceKey.For("barcode-labels.print.use-sku");

    /// <summary>A screen's NAMED way off the finding — "Choose the bigger label" — the
    /// finding's own copy, never the print window's. Its OUTCOME is by what is opened:
    /// on any other screen the SAME button opens that screen's own
    /// settings instead, so the command is owned per screen, not shared.</summary>
    public static readonly ResourceKey ChooseBigger = ResourceKey.For("barcode-labels.print.choose-bigger");

    /// <summary>A label's gap overlaps what its PAPER will actually print — any label
    /// may set a gap, but it only places the sheet where the paper has it. The print
    /// window's finding belongs to the print command that would refuse; the label designer's OWN mirrors are its keys, not these.</summary>
    public static readonly ResourceKey HoldPaperSmall = ResourceKey.For("barcode-labels.print.hold-paper-small");

    /// <summary>Nothing printable left after the gap — the whole label is blank.</summary>
    public static readonly ResourceKey HoldNoRoom = ResourceKey.For("barcode-labels.print.hold-no-room");
    /// <summary>
    /// The hold finding for a QR code that does not fit the label.
    /// </summary>
    public static readonly ResourceKey HoldQrTooLarge = ResourceKey.For("barcode-labels.print.hold-qr-too-large");

    /// <summary>A weighed product's hold names a KEY the cashier handles — for the
    /// WEIGHTED layout only (weighed + best-before): the still-empty datum first, then the
    /// weights / display / items row when the layout's arithmetic cannot fit.</summary>
    public static readonly ResourceKey HoldWeighedNoWeight = ResourceKey.For("barcode-labels.print.hold-weighed-no-weight");
    /// <summary>
    /// The weighed-product holds are listed in the order the summary gives: missing data first,
    /// then layout and size-limit failures.
    /// </summary>
    public static readonly ResourceKey HoldWeighedNotKg = ResourceKey.For("barcode-labels.print.hold-weighed-not-kg");
    public static readonly ResourceKey HoldWeighedNoPrice = ResourceKey.For("barcode-labels.print.hold-weighed-no-price");
    public static readonly ResourceKey HoldWeighedNoItemCode = ResourceKey.For("barcode-labels.print.hold-weighed-no-item-code");
    public static readonly ResourceKey HoldWeighedNoLayout = ResourceKey.For("barcode-labels.print.hold-weighed-no-layout");
    /// <summary>
    /// The layout finding pair: no layout, then a layout whose arithmetic cannot fit.
    /// </summary>
    public static readonly ResourceKey HoldWeighedLayout = ResourceKey.For("barcode-labels.print.hold-weighed-layout");
    /// <summary>
    /// The price and weight too-large findings, for values the weighted layout cannot fit.
    /// </summary>
    public static readonly ResourceKey HoldWeighedPriceTooLarge = ResourceKey.For("barcode-labels.print.hold-weighed-price-too-large");
    public static readonly ResourceKey HoldWeighedWeightTooLarge = ResourceKey.For("barcode-labels.print.hold-weighed-weight-too-large");

    /// <summary>The two datums a weighed-AND-best-before product asks for — the kg line and the
    /// packed-on date. Named AFTER the datum: weighed items are loose, so "sale by
    /// weight" read false, and the countable seconds hold "Manufacturing date" + the supplier
    /// Pack-date suggestion.</summary>
    public static readonly ResourceKey WeightLabel = ResourceKey.For("barcode-labels.print.weight-label");
    /// <summary>
    /// The accessible name for the weight field.
    /// </summary>
    public static readonly ResourceKey WeightName = ResourceKey.For("barcode-labels.print.weight-name");

    /// <summary>Weighed-AND-pre-packaged — the date the
    /// shop packed the item at its own back bench.</summary>
    public static readonly ResourceKey BestBeforeLabel = ResourceKey.For("barcode-labels.print.best-before-label");
    /// <summary>
    /// The accessible name for the best-before field.
    /// </summary>
    public static readonly ResourceKey BestBeforeName = ResourceKey.For("barcode-labels.print.best-before-name");

    /// <summary>The weighted layout labels its run ("Packed on 13.06.26 . ...") — repacking
    /// is the common case for a product the date changes (the fixed-date run's open
    /// date double ends, "Use within" / "Repacked / Date on sticker").</summary>
    public static readonly ResourceKey PackedOnLine = ResourceKey.For("barcode-labels.print.packed-on-line");

    /// <summary>Roll labels resolve identically, but the mismatched paper kind stays its own meaning.</summary>
    public static readonly ResourceKey HoldWrongRoll = ResourceKey.For("barcode-labels.print.hold-wrong-roll");
    /// <summary>
    /// The sheet-side counterpart of the wrong-roll finding.
    /// </summary>
    public static readonly ResourceKey HoldWrongSheet = ResourceKey.For("barcode-labels.print.hold-wrong-sheet");

    /// <summary>The preview page's own words: a placeholder where a datum
    /// is absent or an encode failed (a code is ink by meaning), the six codes by
    /// CanCode's tag, the guaranteed-failure line, the shown-sample mark, and the
    /// preview-cannot-print refusal.</summary>
    public static readonly ResourceKey PreviewNoBarcode = ResourceKey.For("barcode-labels.print.preview-no-barcode");
    /// <summary>
    /// One key per code kind, so the tag shown in the preview reads in the cashier's language.
    /// </summary>
    public static readonly ResourceKey CodeEan13 = ResourceKey.For("barcode-labels.print.code-ean13");
    public static readonly ResourceKey CodeEan8 = ResourceKey.For("barcode-labels.print.code-ean8");
    public static readonly ResourceKey CodeUpcA = ResourceKey.For("barcode-labels.print.code-upca");
    public static readonly ResourceKey CodeCode128 = ResourceKey.For("barcode-labels.print.code-code128");
    public static readonly ResourceKey CodeQr = ResourceKey.For("barcode-labels.print.code-qr");
    /// <summary>
    /// Refusal keys: mixed kinds, mixed sheets, and no page; each reason keeps its own wording.
    /// </summary>
    public static readonly ResourceKey PreviewFailed = ResourceKey.For("barcode-labels.print.preview-failed");
    public static readonly ResourceKey RefusedMixed = ResourceKey.For("barcode-labels.print.refused-mixed");
    public static readonly ResourceKey RefusedMixedSheet = ResourceKey.For("barcode-labels.print.refused-mixed-sheet"); public static readonly ResourceKey RefusedNoPage = ResourceKey.For("barcode-labels.print.refused-no-page");
    /// <summary>
    /// The message shown when a run hits its limit.
    /// </summary>
    public static readonly ResourceKey RunLimit = ResourceKey.For("barcode-labels.print.run-limit");

    /// <summary>A size hold's finding after the catalogue datum rule: a blank CODE is the
    /// owner's name for no size code; a blank WORDS stream is shown only when Sales also
    /// lacks it, and both screens use this same owner-chosen copy.</summary>
    public static readonly ResourceKey SizeCodeMissing = ResourceKey.For("barcode-labels.print.size-code-missing");
    /// <summary>
    /// The words-missing finding appears only when Sales also lacks the value.
    /// </summary>
    public static readonly ResourceKey SizeWordsMissing = ResourceKey.For("barcode-labels.print.size-words-missing");
    public static readonly ResourceKey SizeAttributeUsual = ResourceKey.For("barcode-labels.print.size-attribute-usual");
    /// <summary>
    /// Footer counts for held prices, split into labels and products like the main footer.
    /// </summary>
    public static readonly ResourceKey HeldFootLabels = ResourceKey.For("barcode-labels.print.held-foot-labels");
    public static readonly ResourceKey HeldFootProducts = ResourceKey.For("barcode-labels.print.held-foot-products");

    /// <summary>No printer report on file ≠ no label printer: macOS and Linux
    /// never record kinds, and a cashier's machine often has no rows at all.
    /// The FIRST line NAMES the printer the label would reach — "No printer
    /// reported: EPSON LQ-630." beside Checking, so silence about the printer
    /// never reads as silence about the need — and
    /// the rest is the outcome, then the remedy. Not an obstacle:
    /// you order a dedicated printer — no page printer to borrow.</summary>
    public static readonly ResourceKey NotReportedLead = ResourceKey.For("barcode-labels.print.not-reported-lead");
    /// <summary>
    /// The rest of the message after the lead: the outcome, then the remedy.
    /// </summary>
    public static readonly ResourceKey NotReportedRest = ResourceKey.For("barcode-labels.print.not-reported-rest");

    /// <summary>Print ONE label at the foot of the hold strip, beside
    /// Print all and the keys hint — printing every held row before anyone has
    /// seen one was a gamble made on the A4 page's look alone (the mockup-
    /// warning scope).</summary>
    public static readonly ResourceKey TestOne = ResourceKey.For("barcode-labels.print.test-one");
    /// <summary>
    /// The print actions: print all, the print count, and saving a PDF before printing.
    /// </summary>
    public static readonly ResourceKey PrintLabels = ResourceKey.For("barcode-labels.print.print-labels");
    public static readonly ResourceKey PrintCount = ResourceKey.For("barcode-labels.print.print-count");
    public static readonly ResourceKey SavePdfAndPrint = ResourceKey.For("barcode-labels.print.save-pdf-and-print");
    public static readonly ResourceKey DialogTitle = ResourceKey.For("barcode-labels.print.dialog-title");
    /// <summary>
    /// Sending-state words: the working line, keep-open advice, and the no-going-back warning.
    /// </summary>
    public static readonly ResourceKey Sending = ResourceKey.For("barcode-labels.print.sending");
    public static readonly ResourceKey SendingKeep = ResourceKey.For("barcode-labels.print.sending-keep");
    public static readonly ResourceKey SendingNoBack = ResourceKey.For("barcode-labels.print.sending-no-back");
    /// <summary>
    /// Cancel and its key hint are kept as separate keys.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("barcode-labels.print.cancel");
    public static readonly ResourceKey KeyEsc = ResourceKey.For("barcode-labels.print.key-esc");
    /// <summary>
    /// The printer's generic name, used where no printer name is known.
    /// </summary>
    public static readonly ResourceKey ThePrinter = ResourceKey.For("barcode-labels.print.the-printer");
    /// <summary>
    /// Sent and NotSent each have a title key and a body-text key.
    /// </summary>
    public static readonly ResourceKey Sent = ResourceKey.For("barcode-labels.print.sent");
    public static readonly ResourceKey SentText = ResourceKey.For("barcode-labels.print.sent-text");
    /// <summary>
    /// The follow-up action offered after a successful send.
    /// </summary>
    public static readonly ResourceKey NextSheet = ResourceKey.For("barcode-labels.print.next-sheet");
    public static readonly ResourceKey NotSent = ResourceKey.For("barcode-labels.print.not-sent");
    public static readonly ResourceKey NotSentText = ResourceKey.For("barcode-labels.print.not-sent-text");

    /// <summary>An authorised portal handoff that selected no barcode label work. The page is
    /// open immediately, but both headline and private-work controls are absent until one
    /// substantive run exists; then the action becomes Print again.</summary>
    public static readonly ResourceKey NothingToPrint = ResourceKey.For("barcode-labels.print.nothing-to-print");
    /// <summary>
    /// Shown once a substantive run exists, in place of the first print action.
    /// </summary>
    public static readonly ResourceKey PrintAgain = ResourceKey.For("barcode-labels.print.print-again");
    public static readonly ResourceKey Done = ResourceKey.For("barcode-labels.print.done");
}
