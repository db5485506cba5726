namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The wording behind the Barcode Labels → Designs screen — its first
/// chunk. The screen's own voice is gentler than the bulk launch's: “Find design”, “New design”,
/// “Use for categories”, “design” rather than “book”, the opening “no” line every decline
/// carries. The name-uniqueness answer is ONE refusal wherever it came from (a name already on a
/// live design, in the name's case-insensitive form, whether somebody just typed it or the saved
/// one collided with one made elsewhere), and a stale open matches the bulk
/// launch's. “Archive” is a decision, so it asks; a new design and a saved default override are
/// real decisions too, so they ask as well.
///
/// The picker's own words — “Page size” in the paper wizard, “Layout drawn on the page” for a
/// sheet's across × down — are PAGE SETUP's, distinct from the
/// layout keys below; this file borrows them rather than respelling.
/// </summary>
public static class BarcodeLabelsDesignsStringKeys
{
    // ---- the list (Part 2 of the screen) ---------------------------------------------

    public static readonly ResourceKey ListFilterAll = ResourceKey.For("label.designs.list.filter_all");
    /// <summary>
    /// Each field is built once, when the class is first used, and never changes after that. The
    /// quoted string is what the resource files are looked up by. Renaming the C# field is
    /// harmless, but changing the string breaks every translation that uses the old key.
    /// </summary>
    public static readonly ResourceKey ListFilterName = ResourceKey.For("label.designs.list.filter_name");
    /// <summary>
    /// The list's button and the tile hint are separate keys, so each can be worded on its own.
    /// </summary>
    public static readonly ResourceKey ListNew = ResourceKey.For("label.designs.list.new");
    public static readonly ResourceKey ListNewTileHint = ResourceKey.For("label.designs.list.new_tile_hint");
    /// <summary>
    /// The empty-list line and the loading line are different states. Keep both keys so a list that
    /// is still loading never reads as having no designs.
    /// </summary>
    public static readonly ResourceKey ListEmpty = ResourceKey.For("label.designs.list.empty");
    public static readonly ResourceKey ListLoading = ResourceKey.For("label.designs.list.loading");

    /// <summary>
    /// These card keys label a design's badges on the list. Each badge has its own key, so adding a
    /// badge means adding a key here and a string in every resource file.
    /// </summary>
    public static readonly ResourceKey CardDefault = ResourceKey.For("label.designs.card.default");
    public static readonly ResourceKey CardUsedFor = ResourceKey.For("label.designs.card.used_for");
    public static readonly ResourceKey CardOlder = ResourceKey.For("label.designs.card.older");
    /// <summary>
    /// The older badge and its explanatory note are split so the note can be shown apart from the
    /// short badge.
    /// </summary>
    public static readonly ResourceKey CardOlderNote = ResourceKey.For("label.designs.card.older_note");
    /// <summary>{0} = display name.</summary>
    public static readonly ResourceKey CardEdited = ResourceKey.For("label.designs.card.edited");
    /// <summary>
    /// Card keys carry no placeholder documentation except the edited line above. Check the
    /// resource string before passing format arguments to any other card key.
    /// </summary>
    public static readonly ResourceKey CardYourSize = ResourceKey.For("label.designs.card.your_size");
    public static readonly ResourceKey CardMore = ResourceKey.For("label.designs.card.more");

    /// <summary>
    /// The menu keys follow the order of the card's menu. Archive is last, and it is the one that
    /// asks for confirmation through the Archive* keys further down.
    /// </summary>
    public static readonly ResourceKey MenuEdit = ResourceKey.For("label.designs.menu.edit");
    public static readonly ResourceKey MenuDuplicate = ResourceKey.For("label.designs.menu.duplicate");
    public static readonly ResourceKey MenuRename = ResourceKey.For("label.designs.menu.rename");
    public static readonly ResourceKey MenuMakeDefault = ResourceKey.For("label.designs.menu.make_default");
    public static readonly ResourceKey MenuUseForCategories = ResourceKey.For("label.designs.menu.use_for_categories");
    public static readonly ResourceKey MenuArchive = ResourceKey.For("label.designs.menu.archive");

    /// <summary>
    /// The button keys are shared by the wizard and the dialogs on this screen, so a change in
    /// wording reaches every place that uses them.
    /// </summary>
    public static readonly ResourceKey ButtonCancel = ResourceKey.For("label.designs.button.cancel");
    public static readonly ResourceKey ButtonSave = ResourceKey.For("label.designs.button.save");
    public static readonly ResourceKey ButtonNext = ResourceKey.For("label.designs.button.next");
    public static readonly ResourceKey ButtonBack = ResourceKey.For("label.designs.button.back");
    public static readonly ResourceKey ButtonChange = ResourceKey.For("label.designs.button.change");

    // ---- the wizard's own frame: common + step one -----------------------------------

    public static readonly ResourceKey Millimetres = ResourceKey.For("label.designs.common.mm");
    /// <summary>{0} = width, {1} = height, both in ATC's mm columns — a bare pair.</summary>
    public static readonly ResourceKey SizeMm = ResourceKey.For("label.designs.common.size_mm");
    /// <summary>{0} = width, {1} = height, both in the CONTRACT's bare columns NO "mm" appears here:
    /// the "of paper" line says the unit once.</summary>
    public static readonly ResourceKey SizeBare = ResourceKey.For("label.designs.common.size");
    /// <summary>
    /// The wizard's frame keys start here. StepPaper and StepFormat name its two steps.
    /// </summary>
    public static readonly ResourceKey BackToDesigns = ResourceKey.For("label.designs.wizard.back_to_designs");
    public static readonly ResourceKey WizardTitle = ResourceKey.For("label.designs.wizard.title");
    public static readonly ResourceKey StepPaper = ResourceKey.For("label.designs.wizard.step_paper");
    public static readonly ResourceKey StepFormat = ResourceKey.For("label.designs.wizard.step_format");
    /// <summary>{0} = printer's name, {1} = its size — capability state, no identity.</summary>
    public static readonly ResourceKey StepsName = ResourceKey.For("label.designs.wizard.steps_name");

    /// <summary>
    /// Each paper kind (rolls, your own sizes, sheets) has a title key and a hint key. Keep them
    /// paired when adding a kind.
    /// </summary>
    public static readonly ResourceKey PaperRolls = ResourceKey.For("label.designs.paper.rolls");
    public static readonly ResourceKey PaperRollsHint = ResourceKey.For("label.designs.paper.rolls_hint");
    public static readonly ResourceKey PaperYours = ResourceKey.For("label.designs.paper.yours");
    public static readonly ResourceKey PaperYoursHint = ResourceKey.For("label.designs.paper.yours_hint");
    public static readonly ResourceKey PaperSheets = ResourceKey.For("label.designs.paper.sheets");
    public static readonly ResourceKey PaperSheetsHint = ResourceKey.For("label.designs.paper.sheets_hint");
    public static readonly ResourceKey PaperAdd = ResourceKey.For("label.designs.paper.add");
    /// <summary>
    /// The not-listed line sits with the paper list. It is separate from the add dialog's keys,
    /// which start at AddTitle.
    /// </summary>
    public static readonly ResourceKey PaperNotListed = ResourceKey.For("label.designs.paper.not_listed");
    /// <summary>{0} = count — the roll's "how many prints per…".</summary>
    public static readonly ResourceKey PaperPerSheet = ResourceKey.For("label.designs.paper.per_sheet");
    /// <summary>
    /// This key is a fixed line. The code here gives it no placeholder.
    /// </summary>
    public static readonly ResourceKey PaperAvery = ResourceKey.For("label.designs.paper.avery");
    /// <summary>{0} = the size — every step below names what was picked.</summary>
    public static readonly ResourceKey PaperSelected = ResourceKey.For("label.designs.paper.selected");
    /// <summary>{0} = the size — Presentation names the size in the decline.</summary>
    public static readonly ResourceKey PaperArchiveSize = ResourceKey.For("label.designs.paper.archive_size");
    /// <summary>
    /// The paper-archive confirmation has four parts: title, consequence, confirm and keep. This
    /// mirrors the design archive keys further down, so both dialogs can be worded alike.
    /// </summary>
    public static readonly ResourceKey PaperArchiveTitle = ResourceKey.For("label.designs.paper.archive_title");
    public static readonly ResourceKey PaperArchiveConsequence = ResourceKey.For("label.designs.paper.archive_consequence");
    public static readonly ResourceKey PaperArchiveConfirm = ResourceKey.For("label.designs.paper.archive_confirm");
    public static readonly ResourceKey PaperArchiveKeep = ResourceKey.For("label.designs.paper.archive_keep");
    /// <summary>
    /// The in-use line is separate from the archived line below it. The archived line takes width
    /// and height, while this one takes no documented placeholder.
    /// </summary>
    public static readonly ResourceKey PaperInUse = ResourceKey.For("label.designs.paper.in_use");
    /// <summary>{0} = width, {1} = height, archived not deleted — Presentation names the size.</summary>
    public static readonly ResourceKey PaperArchived = ResourceKey.For("label.designs.paper.archived");
    /// <summary>
    /// The add-paper dialog's field labels start here.
    /// </summary>
    public static readonly ResourceKey AddTitle = ResourceKey.For("label.designs.add.title");
    public static readonly ResourceKey AddName = ResourceKey.For("label.designs.add.name");
    public static readonly ResourceKey AddWidth = ResourceKey.For("label.designs.add.width");
    public static readonly ResourceKey AddHeight = ResourceKey.For("label.designs.add.height");
    public static readonly ResourceKey AddAcross = ResourceKey.For("label.designs.add.across");
    public static readonly ResourceKey AddGap = ResourceKey.For("label.designs.add.gap");
    /// <summary>
    /// The finds line's title key. AddFits below is the version that takes the design and paper
    /// names.
    /// </summary>
    public static readonly ResourceKey AddFinds = ResourceKey.For("label.designs.add.finds");
    /// <summary>{0} = the gap size the setting will use.</summary>
    public static readonly ResourceKey AddGapOption = ResourceKey.For("label.designs.add.mark_gap");
    /// <summary>
    /// The hint for the gap mark choice. Each mark choice except continuous has a hint key.
    /// </summary>
    public static readonly ResourceKey AddGapHint = ResourceKey.For("label.designs.add.mark_gap_hint");
    /// <summary>
    /// The continuous mark option has no hint key of its own.
    /// </summary>
    public static readonly ResourceKey AddContinuous = ResourceKey.For("label.designs.add.mark_continuous");
    /// <summary>
    /// The black-mark option has two extra refusal-style lines below: one naming the printer, and
    /// one without a name.
    /// </summary>
    public static readonly ResourceKey AddBlack = ResourceKey.For("label.designs.add.mark_black");
    public static readonly ResourceKey AddBlackHint = ResourceKey.For("label.designs.add.mark_black_hint");
    /// <summary>{0} = printer's name — a capability the printer doesn't have.</summary>
    public static readonly ResourceKey AddBlackNoPrinter = ResourceKey.For("label.designs.add.mark_black_no_printer");
    /// <summary>
    /// This version takes no printer name, so it can be used when no printer is known.
    /// </summary>
    public static readonly ResourceKey AddBlackNoSensor = ResourceKey.For("label.designs.add.mark_black_no_sensor");
    /// <summary>{0} = the chosen paper's size — the design fits exactly its paper.</summary>
    public static readonly ResourceKey AddRealSize = ResourceKey.For("label.designs.add.real_size");
    /// <summary>{0} = design name, {1} = paper name — the finds line.</summary>
    public static readonly ResourceKey AddFits = ResourceKey.For("label.designs.add.fits");
    /// <summary>{0} = the paper's size — names the paper the foot-note claims isn't its.</summary>
    public static readonly ResourceKey AddFootHint = ResourceKey.For("label.designs.add.foot_hint");
    /// <summary>
    /// The fit checks come in threes, one each for EAN, code and QR: a title, an ok line and a no
    /// line. A new code type needs all three keys.
    /// </summary>
    public static readonly ResourceKey AddFitEanTitle = ResourceKey.For("label.designs.add.fit_ean_title");
    public static readonly ResourceKey AddFitEanOk = ResourceKey.For("label.designs.add.fit_ean_ok");
    public static readonly ResourceKey AddFitEanNo = ResourceKey.For("label.designs.add.fit_ean_no");
    public static readonly ResourceKey AddFitCodeTitle = ResourceKey.For("label.designs.add.fit_code_title");
    public static readonly ResourceKey AddFitCodeOk = ResourceKey.For("label.designs.add.fit_code_ok");
    public static readonly ResourceKey AddFitCodeNo = ResourceKey.For("label.designs.add.fit_code_no");
    public static readonly ResourceKey AddFitQrTitle = ResourceKey.For("label.designs.add.fit_qr_title");
    public static readonly ResourceKey AddFitQrOk = ResourceKey.For("label.designs.add.fit_qr_ok");
    public static readonly ResourceKey AddFitQrNo = ResourceKey.For("label.designs.add.fit_qr_no");
    /// <summary>
    /// The formats fit check has only a title and a text line, with no ok/no pair.
    /// </summary>
    public static readonly ResourceKey AddFitFormatsTitle = ResourceKey.For("label.designs.add.fit_formats_title");
    /// <summary>{0} = which printer, {1} = which of its formats ticked.</summary>
    public static readonly ResourceKey AddFitFormatsText = ResourceKey.For("label.designs.add.fit_formats_text");
    /// <summary>{0} = the numbers the wizard had to settle values to.</summary>
    public static readonly ResourceKey AddNumbers = ResourceKey.For("label.designs.add.refused_numbers");
    /// <summary>
    /// The range and shape refusals carry no placeholder documentation here.
    /// </summary>
    public static readonly ResourceKey AddRange = ResourceKey.For("label.designs.add.refused_range");
    public static readonly ResourceKey AddShape = ResourceKey.For("label.designs.add.refused_shape");
    /// <summary>
    /// This is the add dialog's own name-taken key. RefusedNameTaken further down is a separate
    /// key, so the two strings must be kept in agreement by hand.
    /// </summary>
    public static readonly ResourceKey AddNameTaken = ResourceKey.For("label.designs.add.refused_name_taken");
    /// <summary>{0} = design name, {1} = its size on the first step's line — the echo.</summary>
    public static readonly ResourceKey AddSaved = ResourceKey.For("label.designs.add.saved");

    // ---- step two's own frame --------------------------------------------------------

    /// <summary>{0} = design name, one line.</summary>
    public static readonly ResourceKey FormatSub = ResourceKey.For("label.designs.format.sub");
    /// <summary>The sample-note the preview's places say if the plugin's sample is absent
    /// (Presentation placeholder) — mirrors Products' and Print Jobs' spelling.</summary>
    public static readonly ResourceKey SampleNote = ResourceKey.For("label.designs.common.sample_note");

    // Presentation's sample: not formattable ROWS but plugin-owned fields — the
    // generic lines filled from Presentation's sample plugin-side, {0}/{1} the size's
    // bare-number columns. The placeholder's own VALUES stay Presentation's delivery;
    // these are the plugin-owned and library-owned ones.
    public static readonly ResourceKey SampleProduct = ResourceKey.For("label.designs.sample.name");
    public static readonly ResourceKey SampleBrand = ResourceKey.For("label.designs.sample.brand");
    public static readonly ResourceKey SampleCategory = ResourceKey.For("label.designs.sample.category");
    public static readonly ResourceKey SampleBatch = ResourceKey.For("label.designs.sample.batch");
    /// <summary>
    /// Unlike the rest of the file, these two key strings use hyphens ("size-name", "size-code").
    /// The resource entries must match them exactly.
    /// </summary>
    public static readonly ResourceKey SampleSizeName = ResourceKey.For("label.designs.sample.size-name");
    public static readonly ResourceKey SampleSizeCode = ResourceKey.For("label.designs.sample.size-code");
    /// <summary>
    /// The generic sample values continue with the label and variant.
    /// </summary>
    public static readonly ResourceKey SampleLabel = ResourceKey.For("label.designs.sample.label");
    public static readonly ResourceKey SampleVariant = ResourceKey.For("label.designs.sample.variant");
    // (Sample-preview task.) The PURPOSE-matched stand-ins, one slot per tick —
    // substance always Presentation localisation, none of them caught by the two checks:
    // neither id looked up without its fact granted, and neither lookup fallen back to the literal.
    public static readonly ResourceKey SamplePharmacyName = ResourceKey.For("label.designs.sample.pharmacy.name");
    public static readonly ResourceKey SamplePharmacyShort = ResourceKey.For("label.designs.sample.pharmacy.short");
    public static readonly ResourceKey SamplePharmacyBrand = ResourceKey.For("label.designs.sample.pharmacy.brand");
    public static readonly ResourceKey SamplePharmacyCategory = ResourceKey.For("label.designs.sample.pharmacy.category");
    public static readonly ResourceKey SamplePharmacyGeneric = ResourceKey.For("label.designs.sample.pharmacy.generic");
    public static readonly ResourceKey SamplePharmacyBatch = ResourceKey.For("label.designs.sample.pharmacy.batch");
    public static readonly ResourceKey SamplePharmacyVariant = ResourceKey.For("label.designs.sample.pharmacy.variant");
    /// <summary>
    /// The warranty sample set has no batch or generic key, but it does have a main key, declared
    /// after the variant.
    /// </summary>
    public static readonly ResourceKey SampleWarrantyName = ResourceKey.For("label.designs.sample.warranty.name");
    public static readonly ResourceKey SampleWarrantyShort = ResourceKey.For("label.designs.sample.warranty.short");
    public static readonly ResourceKey SampleWarrantyBrand = ResourceKey.For("label.designs.sample.warranty.brand");
    public static readonly ResourceKey SampleWarrantyCategory = ResourceKey.For("label.designs.sample.warranty.category");
    public static readonly ResourceKey SampleWarrantyVariant = ResourceKey.For("label.designs.sample.warranty.variant");
    /// <summary>The sample's WARRANTY tick — Presentation owns the literal; product
    /// level by design (the component's note), so Presentation's sample sheet, not its catalogue.</summary>
    public static readonly ResourceKey SampleWarrantyMain = ResourceKey.For("label.designs.sample.warranty.main");
    // PRODUCTION track, purpose-not-plugin-level: THIS screen outpaced the production
    // review's grant-derived substitute rules (the granted ticks' own ask, `Scheme`'s
    // `IPlacedTick.Rules.SubstituteKey`) — the sample preview now names its variant-purpose
    // stand-ins by purpose, the production preview's own fix, one slot per ask per tick the
    // garment-preset sample set is the FIRST designs-set sample that leans on this slot — the
    // warranty preset's sample predates the grant-derived fallback path and stays on its own
    // hardcoded keys above; Presentation owns this stand-in like every other literal here.
    public static readonly ResourceKey SampleGarmentName = ResourceKey.For("label.designs.sample.garment.name");
    /// <summary>
    /// Only the garment set declares its main key straight after the name.
    /// </summary>
    public static readonly ResourceKey SampleGarmentMain = ResourceKey.For("label.designs.sample.garment.main");
    public static readonly ResourceKey SampleGarmentShort = ResourceKey.For("label.designs.sample.garment.short");
    public static readonly ResourceKey SampleGarmentBrand = ResourceKey.For("label.designs.sample.garment.brand");
    public static readonly ResourceKey SampleGarmentCategory = ResourceKey.For("label.designs.sample.garment.category");
    public static readonly ResourceKey SampleGarmentVariant = ResourceKey.For("label.designs.sample.garment.variant");

    /// <summary>
    /// The step-two keys for the format picker start here.
    /// </summary>
    public static readonly ResourceKey FormatLeavesOut = ResourceKey.For("label.designs.format.leaves_out");
    /// <summary>
    /// FormatNoBarcode is the format step's line. UnsuitableNoBarcode and NoteBarcode below are
    /// separate keys with their own wording.
    /// </summary>
    public static readonly ResourceKey FormatNoBarcode = ResourceKey.For("label.designs.format.no_barcode");
    /// <summary>{0} = the code type, {1} = the digits.</summary>
    public static readonly ResourceKey FormatBarcodeLine = ResourceKey.For("label.designs.format.barcode_line");
    /// <summary>{0} = size, {1} = the QR's characters.</summary>
    public static readonly ResourceKey FormatQrLine = ResourceKey.For("label.designs.format.qr_line");
    /// <summary>
    /// This is shown when no format is picked yet.
    /// </summary>
    public static readonly ResourceKey FormatPickOne = ResourceKey.For("label.designs.format.pick_one");
    /// <summary>
    /// One key for each code type the screen names. Adding a code type means adding a key here and
    /// in every resource file.
    /// </summary>
    public static readonly ResourceKey CodeEan13 = ResourceKey.For("label.designs.code.ean13");
    public static readonly ResourceKey CodeUpcA = ResourceKey.For("label.designs.code.upca");
    public static readonly ResourceKey CodeEan8 = ResourceKey.For("label.designs.code.ean8");
    public static readonly ResourceKey CodeCode128 = ResourceKey.For("label.designs.code.code128");
    public static readonly ResourceKey CodeQr = ResourceKey.For("label.designs.code.qr");
    // Presentation's wording of the library's own reasons:
    public static readonly ResourceKey UnsuitablePaperTooSmall = ResourceKey.For("label.designs.unsuitable.paper_too_small");
    /// <summary>
    /// Each library reason has a matching Reason* key further down. The two groups are separate
    /// keys, so their wording can drift apart.
    /// </summary>
    public static readonly ResourceKey UnsuitableNoBarcode = ResourceKey.For("label.designs.unsuitable.no_barcode");
    public static readonly ResourceKey UnsuitableNoRoom = ResourceKey.For("label.designs.unsuitable.no_room");
    public static readonly ResourceKey UnsuitableQrTooLarge = ResourceKey.For("label.designs.unsuitable.qr_too_large");

    // ---- the editor's own frame ------------------------------------------------------

    /// <summary>{0} = design name.</summary>
    public static readonly ResourceKey EditorName = ResourceKey.For("label.designs.editor.name");
    /// <summary>
    /// The unsaved marker has no placeholder.
    /// </summary>
    public static readonly ResourceKey Unsaved = ResourceKey.For("label.designs.editor.unsaved");
    /// <summary>{0} = short size name, the same size's bare columns (Presentation adds "W × H mm": spec O.1).</summary>
    public static readonly ResourceKey EditorFormat = ResourceKey.For("label.designs.editor.format");
    /// <summary>It stopped under this open — the same line the bulk launch says.</summary>
    public static readonly ResourceKey EditorStale = ResourceKey.For("label.designs.editor.stale");

    // Presentation's main tick list (its words behind the library's flat keys): one
    // line per placeable tick, the groups a shop can pick from, plain words (recorded O.2).
    // An add-in's own ticks are the plugin's to label and arrive badged (O.3), never here.
    public static readonly ResourceKey TicksHeading = ResourceKey.For("label.designs.ticks.heading");
    /// <summary>
    /// The group keys name the tick groups. Only the price group has a note key.
    /// </summary>
    public static readonly ResourceKey TicksProduct = ResourceKey.For("label.designs.ticks.group_product");
    public static readonly ResourceKey TicksPrice = ResourceKey.For("label.designs.ticks.group_price");
    public static readonly ResourceKey TicksPriceNote = ResourceKey.For("label.designs.ticks.group_price_note");
    public static readonly ResourceKey TicksStock = ResourceKey.For("label.designs.ticks.group_stock");
    public static readonly ResourceKey TicksShop = ResourceKey.For("label.designs.ticks.group_shop");
    public static readonly ResourceKey TicksOther = ResourceKey.For("label.designs.ticks.group_other");
    /// <summary>
    /// Each tick key under "ticks." names one placeable tick. A new built-in tick needs a key here.
    /// </summary>
    public static readonly ResourceKey TickName = ResourceKey.For("label.designs.ticks.name");
    public static readonly ResourceKey TickVariant = ResourceKey.For("label.designs.ticks.variant");
    public static readonly ResourceKey TickSku = ResourceKey.For("label.designs.ticks.sku");
    public static readonly ResourceKey TickBrand = ResourceKey.For("label.designs.ticks.brand");
    public static readonly ResourceKey TickCategory = ResourceKey.For("label.designs.ticks.category");
    public static readonly ResourceKey TickUnit = ResourceKey.For("label.designs.ticks.unit");
    public static readonly ResourceKey TickPrice = ResourceKey.For("label.designs.ticks.price");
    public static readonly ResourceKey TickMrp = ResourceKey.For("label.designs.ticks.mrp");
    public static readonly ResourceKey TickBatch = ResourceKey.For("label.designs.ticks.batch");
    public static readonly ResourceKey TickExpiry = ResourceKey.For("label.designs.ticks.expiry");
    /// <summary>
    /// The field is named TickManufactured but the key is "ticks.mfg".
    /// </summary>
    public static readonly ResourceKey TickManufactured = ResourceKey.For("label.designs.ticks.mfg");
    public static readonly ResourceKey TickShop = ResourceKey.For("label.designs.ticks.shop");
    public static readonly ResourceKey TickLogo = ResourceKey.For("label.designs.ticks.logo");
    public static readonly ResourceKey TickPhone = ResourceKey.For("label.designs.ticks.phone");
    public static readonly ResourceKey TickSize = ResourceKey.For("label.designs.ticks.size");
    /// <summary>The promotion tick's three lines (labels & prints — the promotions plugin's own
    /// list opens with a product's own price, a tick like MRP, wherever it sits in the list).</summary>
    public static readonly ResourceKey TickPromoPrice = ResourceKey.For("label.promotion.tick.price");
    /// <summary>
    /// The promotion ticks live under "label.promotion", outside this screen's "label.designs"
    /// prefix. Their resource strings may be shared with that area.
    /// </summary>
    public static readonly ResourceKey TickPromoOff = ResourceKey.For("label.promotion.tick.off");
    public static readonly ResourceKey TickPromoUntil = ResourceKey.For("label.promotion.tick.until");
    /// <summary>The device plugin's tick heading and one line per tick (labels &amp; prints): IMEI
    /// and serial are the plugin's own column persons — the real, icons-touching tick plugin;
    /// Electronics is its formats' wrapper, wearing no tick of its own.</summary>
    public static readonly ResourceKey TicksDevice = ResourceKey.For("label.device.ticks.heading");
    /// <summary>
    /// The device ticks live under "label.device", outside the "label.designs" prefix.
    /// </summary>
    public static readonly ResourceKey TickImei = ResourceKey.For("label.device.tick.imei");
    public static readonly ResourceKey TickSerial = ResourceKey.For("label.device.tick.serial");
    public static readonly ResourceKey TickDeviceFacts = ResourceKey.For("label.device.tick.facts");
    /// <summary>
    /// The warranty and generic ticks return to the "label.designs.ticks" prefix, even though they
    /// are declared among the plugin ticks.
    /// </summary>
    public static readonly ResourceKey TickWarranty = ResourceKey.For("label.designs.ticks.warranty");
    public static readonly ResourceKey TickGeneric = ResourceKey.For("label.designs.ticks.generic");
    /// <summary>
    /// The legend explains the tick list and has no placeholder.
    /// </summary>
    public static readonly ResourceKey TicksLegend = ResourceKey.For("label.designs.ticks.legend");

    /// <summary>
    /// The custom-text section's keys start here.
    /// </summary>
    public static readonly ResourceKey CustomHeading = ResourceKey.For("label.designs.custom.heading");
    public static readonly ResourceKey CustomTextSize = ResourceKey.For("label.designs.custom.text_size");
    /// <summary>
    /// The three text sizes are separate keys. They are not formatted from one string.
    /// </summary>
    public static readonly ResourceKey SizeSmall = ResourceKey.For("label.designs.custom.size_small");
    public static readonly ResourceKey SizeMedium = ResourceKey.For("label.designs.custom.size_medium");
    public static readonly ResourceKey SizeLarge = ResourceKey.For("label.designs.custom.size_large");
    /// <summary>
    /// The barcode value choices follow. Each Value* key is one line the barcode can hold.
    /// </summary>
    public static readonly ResourceKey CustomBarcode = ResourceKey.For("label.designs.custom.barcode");
    public static readonly ResourceKey CustomBarcodeHolds = ResourceKey.For("label.designs.custom.barcode_holds");
    /// <summary>{0} = the value's given name — the set's own truth, a product's
    /// for a barcode, an asset's for its plugin's own item; every value is one formatted line.</summary>
    public static readonly ResourceKey ValueBarcode = ResourceKey.For("label.designs.custom.value_barcode");
    /// <summary>
    /// The SKU and text value lines have no placeholder documented here.
    /// </summary>
    public static readonly ResourceKey ValueSku = ResourceKey.For("label.designs.custom.value_sku");
    public static readonly ResourceKey ValueText = ResourceKey.For("label.designs.custom.value_text");
    /// <summary>
    /// This QR value key uses the "qr_" prefix, unlike the barcode Value* keys around it.
    /// </summary>
    public static readonly ResourceKey ValueQrBarcode = ResourceKey.For("label.designs.custom.qr_value_barcode");
    /// <summary>
    /// The hint shown for the code value.
    /// </summary>
    public static readonly ResourceKey CustomCodeHint = ResourceKey.For("label.designs.custom.code_hint");
    /// <summary>
    /// The QR section's switch, holds line, note, text input with its hint, heading and format hint
    /// and note. Each is its own key.
    /// </summary>
    public static readonly ResourceKey CustomQrSwitch = ResourceKey.For("label.designs.custom.qr_switch");
    public static readonly ResourceKey CustomQrHolds = ResourceKey.For("label.designs.custom.qr_holds");
    public static readonly ResourceKey CustomQrNote = ResourceKey.For("label.designs.custom.qr_note");
    public static readonly ResourceKey CustomQrText = ResourceKey.For("label.designs.custom.qr_text");
    public static readonly ResourceKey CustomQrTextHint = ResourceKey.For("label.designs.custom.qr_text_hint");
    public static readonly ResourceKey CustomQrHeading = ResourceKey.For("label.designs.custom.qr_heading");
    public static readonly ResourceKey CustomQrFormatHint = ResourceKey.For("label.designs.custom.qr_format_hint");
    public static readonly ResourceKey CustomQrFormatNote = ResourceKey.For("label.designs.custom.qr_format_note");
    /// <summary>Element one of add's paper reel — the paper the plugin's default
    /// is about ({0} = its Label size name), or the not-listed-size line of the same field.</summary>
    public static readonly ResourceKey CustomSizeFrom = ResourceKey.For("label.designs.custom.size_from");
    /// <summary>
    /// This is the default version of the size-from line. Unlike CustomSizeFrom, it has no
    /// documented placeholder.
    /// </summary>
    public static readonly ResourceKey CustomSizeFromDefault = ResourceKey.For("label.designs.custom.size_from_default");
    /// <summary>{0} = the name, {1} = the dimensions it's saved at: BOTH number sets travel
    /// ({1} and the name's figures are required equal when present).</summary>
    public static readonly ResourceKey CustomSizeFromHint = ResourceKey.For("label.designs.custom.size_from_hint");
    /// <summary>{0} = the bulk launch's own words, verbatim: that "Barcode Labels" is Presentation's
    /// module name. {1} = the size's bare "W × H" figures.</summary>
    public static readonly ResourceKey CustomSizeFromArchivedItem = ResourceKey.For("label.designs.custom.size_from_archived_item");
    /// <summary>{0} = the numbers, "W × H" — "fitted to a 40 × 25 mm reel that is no longer listed".</summary>
    public static readonly ResourceKey CustomSizeFromArchived = ResourceKey.For("label.designs.custom.size_from_archived");
    /// <summary>
    /// Used when the size the design came from cannot be named.
    /// </summary>
    public static readonly ResourceKey CustomSizeFromUnknown = ResourceKey.For("label.designs.custom.size_from_unknown");
    /// <summary>{0} = the number — "the code grows to 6 mm tall" (the two-step section-5 draw).</summary>
    public static readonly ResourceKey CustomSizeCodeSize = ResourceKey.For("label.designs.custom.size_code_size");
    /// <summary>
    /// The hint for the code-size line.
    /// </summary>
    public static readonly ResourceKey CustomSizeCodeSizeHint = ResourceKey.For("label.designs.custom.size_code_size_hint");
    /// <summary>Element two's shape -n: the new default's saved name pattern
    /// — the whole name, or its best before number (major a.7→a.8).</summary>
    public static readonly ResourceKey CustomNameModeFull = ResourceKey.For("label.designs.custom.name_mode_full");
    /// <summary>
    /// The other name-mode choice. Each mode is a separate key.
    /// </summary>
    public static readonly ResourceKey CustomNameModeMain = ResourceKey.For("label.designs.custom.name_mode_main");
    /// <summary>
    /// The custom line, its placeholder text and its hint.
    /// </summary>
    public static readonly ResourceKey CustomLine = ResourceKey.For("label.designs.custom.line");
    public static readonly ResourceKey CustomLinePlaceholder = ResourceKey.For("label.designs.custom.line_placeholder");
    public static readonly ResourceKey CustomLineHint = ResourceKey.For("label.designs.custom.line_hint");

    /// <summary>
    /// The preview's control labels. Width and height are separate keys rather than a formatted
    /// pair.
    /// </summary>
    public static readonly ResourceKey PreviewZoom = ResourceKey.For("label.designs.preview.zoom");
    public static readonly ResourceKey PreviewPrints = ResourceKey.For("label.designs.preview.prints");
    public static readonly ResourceKey PreviewWidth = ResourceKey.For("label.designs.preview.width");
    public static readonly ResourceKey PreviewHeight = ResourceKey.For("label.designs.preview.height");
    public static readonly ResourceKey PreviewDrawing = ResourceKey.For("label.designs.preview.drawing");

    // The picture's own italic notes, the words of the plan's mockups:
    public static readonly ResourceKey NoteBarcode = ResourceKey.For("label.designs.notes.barcode");
    /// <summary>
    /// The QR notes come in two kinds: "beside" and "large". They correspond to the ReasonQrBeside
    /// and ReasonQrLarge keys further down.
    /// </summary>
    public static readonly ResourceKey NoteQrBeside = ResourceKey.For("label.designs.notes.qr_beside");
    /// <summary>
    /// The other QR note, paired with ReasonQrLarge.
    /// </summary>
    public static readonly ResourceKey NoteQrLarge = ResourceKey.For("label.designs.notes.qr_large");
    /// <summary>
    /// The left-out note and its advice line are split so the advice can be left out.
    /// </summary>
    public static readonly ResourceKey NoteLeftOut = ResourceKey.For("label.designs.notes.left_out");
    public static readonly ResourceKey NoteLeftOutAdvice = ResourceKey.For("label.designs.notes.left_out_advice");
    /// <summary>
    /// Shown when nothing was left out.
    /// </summary>
    public static readonly ResourceKey NoteAllFit = ResourceKey.For("label.designs.notes.all_fit");
    /// <summary>The picked model's line (this screen's own borrowing from page setup): "Use
    /// bigger sheets for larger printing" — shown where an across × down picker is open.</summary>
    public static readonly ResourceKey NoteUseSku = ResourceKey.For("label.designs.notes.use_sku");
    /// <summary>Codes and QR only: the note's left half — the barcode part fits; "A short name
    /// would give the barcode room above it — choose the short-name wording on the Label tab."</summary>
    public static readonly ResourceKey NoteSkuFits = ResourceKey.For("label.designs.notes.sku_fits");
    /// <summary>The note's right half — the barcode and the QR don't fit together (prototype wording).</summary>
    public static readonly ResourceKey NoteSkuNo = ResourceKey.For("label.designs.notes.sku_no");
    /// <summary>The note's first sentence, one effect only — this plugin's short lines exist.</summary>
    public static readonly ResourceKey NoteShortName = ResourceKey.For("label.designs.notes.short_name");
    /// <summary>QR placed checks the frame — PREDICTED states the library doesn't yet know are warned
    /// from PRESENTATION's own knowledge: the barcode half first…</summary>
    public static readonly ResourceKey NoteQrNeedsBarcode = ResourceKey.For("label.designs.notes.qr_needs_barcode");

    /// <summary>…then the reason the library keeps at Generate's gate has no line to show
    /// BEFORE that gate — an effect on no line simply won't print today, still a truthful
    /// note, never a false claim.</summary>
    public static readonly ResourceKey NoteQrEmpty = ResourceKey.For("label.designs.notes.qr_empty");

    /// <summary>The left-out list's own three-word names, one per floor member ("Three
    /// words" — the no-barcode floor's, alongside the contract's own reasons).</summary>
    public static readonly ResourceKey LeftOutQr = ResourceKey.For("label.designs.leftout.qr");
    /// <summary>
    /// One left-out name each for QR, line and barcode. The key string for each names its item.
    /// </summary>
    public static readonly ResourceKey LeftOutLine = ResourceKey.For("label.designs.leftout.line");
    public static readonly ResourceKey LeftOutBarcode = ResourceKey.For("label.designs.leftout.barcode");

    // The library's own reasons, the rendering is Presentation's:
    public static readonly ResourceKey ReasonNoRoom = ResourceKey.For("label.designs.reason.no_room");
    /// <summary>
    /// The no-value reason has no matching note key above.
    /// </summary>
    public static readonly ResourceKey ReasonNoValue = ResourceKey.For("label.designs.reason.no_value");
    /// <summary>
    /// The QR reason keys pair with NoteQrBeside and NoteQrLarge above.
    /// </summary>
    public static readonly ResourceKey ReasonQrBeside = ResourceKey.For("label.designs.reason.qr_beside");
    public static readonly ResourceKey ReasonQrLarge = ResourceKey.For("label.designs.reason.qr_large");

    // ---- outcomes and refusals (the failure plan, plus one when-list refusal) --------

    public static readonly ResourceKey SavedDesign = ResourceKey.For("label.designs.saved.design");
    /// <summary>The Find design copy line — Presentation names the created copy and the source separately.</summary>
    public static readonly ResourceKey SavedCopy = ResourceKey.For("label.designs.saved.copy");
    /// <summary>
    /// The archived outcome line. Its archive confirmation uses the Archive* keys below.
    /// </summary>
    public static readonly ResourceKey SavedArchived = ResourceKey.For("label.designs.saved.archived");
    /// <summary>{0} = new default's name, {1} = the former default's — a saved override never happens silently.</summary>
    public static readonly ResourceKey SavedDefault = ResourceKey.For("label.designs.saved.default");
    /// <summary>
    /// The renamed and categories outcome lines carry no placeholder documentation here.
    /// </summary>
    public static readonly ResourceKey SavedRenamed = ResourceKey.For("label.designs.saved.renamed");
    public static readonly ResourceKey SavedCategories = ResourceKey.For("label.designs.saved.categories");

    /// <summary>The one name-taken refusal wording, same rule as Print Jobs.</summary>
    public static readonly ResourceKey RefusedNameMissing = ResourceKey.For("label.designs.refused.name_missing");
    /// <summary>
    /// This is the Designs-screen refusal for a taken name. AddNameTaken above is a distinct key
    /// with its own string.
    /// </summary>
    public static readonly ResourceKey RefusedNameTaken = ResourceKey.For("label.designs.refused.name_taken");
    /// <summary>
    /// The stale refusal is separate from EditorStale, which is used inside the editor.
    /// </summary>
    public static readonly ResourceKey RefusedStale = ResourceKey.For("label.designs.refused.stale");
    /// <summary>
    /// The stock and design refusals follow, one key per refusal case.
    /// </summary>
    public static readonly ResourceKey RefusedUnknownStock = ResourceKey.For("label.designs.refused.unknown_stock");
    public static readonly ResourceKey RefusedInvalid = ResourceKey.For("label.designs.refused.invalid");
    public static readonly ResourceKey RefusedLineLong = ResourceKey.For("label.designs.refused.line_long");
    public static readonly ResourceKey RefusedQrLong = ResourceKey.For("label.designs.refused.qr_long");
    public static readonly ResourceKey RefusedQrMissing = ResourceKey.For("label.designs.refused.qr_missing");
    public static readonly ResourceKey RefusedUnknownDesign = ResourceKey.For("label.designs.refused.unknown_design");
    public static readonly ResourceKey RefusedArchivedDesign = ResourceKey.For("label.designs.refused.archived_design");
    /// <summary>
    /// The permission, coordinator and licence refusals are each a separate key, so each case can
    /// have its own wording.
    /// </summary>
    public static readonly ResourceKey RefusedPermission = ResourceKey.For("label.designs.refused.permission");
    public static readonly ResourceKey RefusedCoordinator = ResourceKey.For("label.designs.refused.coordinator");
    public static readonly ResourceKey RefusedLicence = ResourceKey.For("label.designs.refused.licence");
    /// <summary>
    /// The general failure refusal.
    /// </summary>
    public static readonly ResourceKey RefusedFailed = ResourceKey.For("label.designs.refused.failed");
    /// <summary>The older-section copy refusal (silence is not a valid result, and
    /// Designs is the only symptom case that has no other handling path from HERE).</summary>
    public static readonly ResourceKey RefusedOlder = ResourceKey.For("label.designs.refused.older");

    /// <summary>
    /// The leave dialog and archive dialog each have title, consequence, confirm and keep keys in
    /// the same order.
    /// </summary>
    public static readonly ResourceKey LeaveTitle = ResourceKey.For("label.designs.leave.title");
    public static readonly ResourceKey LeaveConsequence = ResourceKey.For("label.designs.leave.consequence");
    public static readonly ResourceKey LeaveConfirm = ResourceKey.For("label.designs.leave.confirm");
    public static readonly ResourceKey LeaveKeep = ResourceKey.For("label.designs.leave.keep");
    /// <summary>
    /// The design archive confirmation. It mirrors the PaperArchive* keys.
    /// </summary>
    public static readonly ResourceKey ArchiveTitle = ResourceKey.For("label.designs.archive.title");
    public static readonly ResourceKey ArchiveConsequence = ResourceKey.For("label.designs.archive.consequence");
    public static readonly ResourceKey ArchiveConfirm = ResourceKey.For("label.designs.archive.confirm");
    public static readonly ResourceKey ArchiveKeep = ResourceKey.For("label.designs.archive.keep");
    /// <summary>
    /// The rename dialog has only a title key here.
    /// </summary>
    public static readonly ResourceKey RenameTitle = ResourceKey.For("label.designs.rename.title");
    // Find design's save-a-copy dialog's own reasons, and the new-design
    // wizard's generated name shape (the Presentation-owned {size} —
    // the size itself is language-neutral ("90 × 60 mm" both).
    public static readonly ResourceKey DuplicateName = ResourceKey.For("label.designs.duplicate.name");
    /// <summary>{0} = the typed name, {1} = the number Find design already counted aside —
    /// both words the component bounced around its own prototype (PF review should-fix).</summary>
    public static readonly ResourceKey DuplicateNameNumbered = ResourceKey.For("label.designs.duplicate.name_numbered");
    /// <summary>
    /// The new-design numbered name is separate from DuplicateNameNumbered, so the two can be
    /// worded differently.
    /// </summary>
    public static readonly ResourceKey NewNameNumbered = ResourceKey.For("label.designs.new.name_numbered");

    /// <summary>{0} = count, the worded-list if spelling's seed.</summary>
    public static readonly ResourceKey CatTitle = ResourceKey.For("label.designs.cat.title");
    /// <summary>
    /// The search field and its clear action.
    /// </summary>
    public static readonly ResourceKey CatSearch = ResourceKey.For("label.designs.cat.search");
    /// <summary>The worded-list STATE line (PF review should-fix): with no search
    /// open, the list's own heading — the search demotes to the trailing eye button below.</summary>
    public static readonly ResourceKey CatSearchName = ResourceKey.For("label.designs.cat.search_name");
    /// <summary>
    /// This clears the category search.
    /// </summary>
    public static readonly ResourceKey CatSearchClear = ResourceKey.For("label.designs.cat.search_clear");
    /// <summary>The worded-list STATUS line: never an explanation of this cell.</summary>
    public static readonly ResourceKey CatUses = ResourceKey.For("label.designs.cat.uses");
    /// <summary>
    /// The now-uses line is kept apart from CatUses.
    /// </summary>
    public static readonly ResourceKey CatNowUses = ResourceKey.For("label.designs.cat.now_uses");
    /// <summary>{0} = count, {1} = names — the second button's own words.</summary>
    public static readonly ResourceKey CatProducts = ResourceKey.For("label.designs.cat.products");
    /// <summary>
    /// The category dialog's note, ticked line and moves lines follow. Moves has a single form and
    /// a many form as separate keys.
    /// </summary>
    public static readonly ResourceKey CatNote = ResourceKey.For("label.designs.cat.note");
    public static readonly ResourceKey CatTicked = ResourceKey.For("label.designs.cat.ticked");
    public static readonly ResourceKey CatMoves = ResourceKey.For("label.designs.cat.moves");
    /// <summary>
    /// The many form of the moves line. The right one is picked in code, not inside the string.
    /// </summary>
    public static readonly ResourceKey CatMovesMany = ResourceKey.For("label.designs.cat.moves_many");
    /// <summary>
    /// None and no-match are different states: nothing exists, versus nothing matches the search.
    /// </summary>
    public static readonly ResourceKey CatNone = ResourceKey.For("label.designs.cat.none");
    public static readonly ResourceKey CatNoMatch = ResourceKey.For("label.designs.cat.no_match");

    // ---- Presentation's format names and purposes (a fixed set) ----------
    // The ten built-ins' presentation-owned words. The six plugin formats own theirs above/below.

    public static readonly ResourceKey FormatClassicName = ResourceKey.For("label.format.classic.name");
    /// <summary>
    /// Each built-in format has a name key and a purpose key under "label.format.&lt;id&gt;". Both
    /// must exist for a format.
    /// </summary>
    public static readonly ResourceKey FormatClassicPurpose = ResourceKey.For("label.format.classic.purpose");
    public static readonly ResourceKey FormatPricefirstName = ResourceKey.For("label.format.pricefirst.name");
    public static readonly ResourceKey FormatPricefirstPurpose = ResourceKey.For("label.format.pricefirst.purpose");
    public static readonly ResourceKey FormatShopnameName = ResourceKey.For("label.format.shopname.name");
    public static readonly ResourceKey FormatShopnamePurpose = ResourceKey.For("label.format.shopname.purpose");
    public static readonly ResourceKey FormatBrandfirstName = ResourceKey.For("label.format.brandfirst.name");
    public static readonly ResourceKey FormatBrandfirstPurpose = ResourceKey.For("label.format.brandfirst.purpose");
    public static readonly ResourceKey FormatMrpName = ResourceKey.For("label.format.mrp.name");
    public static readonly ResourceKey FormatMrpPurpose = ResourceKey.For("label.format.mrp.purpose");
    public static readonly ResourceKey FormatBarcodeonlyName = ResourceKey.For("label.format.barcodeonly.name");
    public static readonly ResourceKey FormatBarcodeonlyPurpose = ResourceKey.For("label.format.barcodeonly.purpose");
    public static readonly ResourceKey FormatNopriceName = ResourceKey.For("label.format.noprice.name");
    public static readonly ResourceKey FormatNopricePurpose = ResourceKey.For("label.format.noprice.purpose");
    public static readonly ResourceKey FormatQrName = ResourceKey.For("label.format.qr.name");
    public static readonly ResourceKey FormatQrPurpose = ResourceKey.For("label.format.qr.purpose");
    public static readonly ResourceKey FormatPharmacyName = ResourceKey.For("label.format.pharmacy.name");
    public static readonly ResourceKey FormatPharmacyPurpose = ResourceKey.For("label.format.pharmacy.purpose");
    public static readonly ResourceKey FormatExpiryName = ResourceKey.For("label.format.expiry.name");
    public static readonly ResourceKey FormatExpiryPurpose = ResourceKey.For("label.format.expiry.purpose");

    // The six one-tick production plugins (one change plan, resolved picks
    // 1–4: one presentation plugin per tick, the built-ins above untouched).
    // EACH plugin's formats carry that plugin's id so the format list's own
    // plugin line ("from: the {name} plugin", Presentation) says which
    // plugin put a format in the list — never choosing a format adds anything.
    public static readonly ResourceKey FormatWarrantyName = ResourceKey.For("label.format.warranty.name");
    /// <summary>
    /// The plugin formats use the same "label.format" pattern as the built-ins.
    /// </summary>
    public static readonly ResourceKey FormatWarrantyPurpose = ResourceKey.For("label.format.warranty.purpose");
    public static readonly ResourceKey FormatGarmentName = ResourceKey.For("label.format.garment.name");
    public static readonly ResourceKey FormatGarmentPurpose = ResourceKey.For("label.format.garment.purpose");
    public static readonly ResourceKey FormatSizecodeName = ResourceKey.For("label.format.sizecode.name");
    public static readonly ResourceKey FormatSizecodePurpose = ResourceKey.For("label.format.sizecode.purpose");
    public static readonly ResourceKey FormatSizewordsName = ResourceKey.For("label.format.sizewords.name");
    public static readonly ResourceKey FormatSizewordsPurpose = ResourceKey.For("label.format.sizewords.purpose");
    public static readonly ResourceKey FormatPromoName = ResourceKey.For("label.format.promo.name");
    public static readonly ResourceKey FormatPromoPurpose = ResourceKey.For("label.format.promo.purpose");
    // The Electronics family (device tick plugin — one change plan, devices): the
    // two free-standing formats the family's plugin contributes.
    public static readonly ResourceKey FormatElectronicsName = ResourceKey.For("label.format.electronics.name");
    /// <summary>
    /// The electronics family declares two formats, electronics and phone, each with a name and
    /// purpose.
    /// </summary>
    public static readonly ResourceKey FormatElectronicsPurpose = ResourceKey.For("label.format.electronics.purpose");
    public static readonly ResourceKey FormatPhoneName = ResourceKey.For("label.format.phone.name");
    public static readonly ResourceKey FormatPhonePurpose = ResourceKey.For("label.format.phone.purpose");
    /// <summary>
    /// The weighed and batch-expiry formats continue the same name/purpose pattern.
    /// </summary>
    public static readonly ResourceKey FormatWeighedName = ResourceKey.For("label.format.weighed.name");
    public static readonly ResourceKey FormatWeighedPurpose = ResourceKey.For("label.format.weighed.purpose");
    public static readonly ResourceKey FormatBatchexpiryName = ResourceKey.For("label.format.batchexpiry.name");
    public static readonly ResourceKey FormatBatchexpiryPurpose = ResourceKey.For("label.format.batchexpiry.purpose");

    // The weighed tick plugin's own tick lines, its variable counterpart's
    // two new ticks, and the product-level sample values it fills — the
    // Compile-screen preview's people, one change plan, weighed.
    public static readonly ResourceKey TicksWeighed = ResourceKey.For("label.weighed.ticks.heading");
    /// <summary>
    /// The weighed ticks live under "label.weighed", outside the "label.designs" prefix.
    /// </summary>
    public static readonly ResourceKey TickNetWeight = ResourceKey.For("label.weighed.tick.weight");
    public static readonly ResourceKey TickPricePerKg = ResourceKey.For("label.weighed.tick.priceperkg");
    public static readonly ResourceKey TickPackedOn = ResourceKey.For("label.weighed.tick.packed");
    public static readonly ResourceKey TickBestBefore = ResourceKey.For("label.weighed.tick.bestbefore");
    /// <summary>
    /// The weighed sample set has only a name and a short key.
    /// </summary>
    public static readonly ResourceKey SampleWeighedName = ResourceKey.For("label.designs.sample.weighed.name");
    public static readonly ResourceKey SampleWeighedShort = ResourceKey.For("label.designs.sample.weighed.short");
    /// <summary>
    /// This 50 × 40 stock key is declared here, not in the stock block below. Its key follows the
    /// same "label.stock.&lt;W&gt;x&lt;H&gt;" form.
    /// </summary>
    public static readonly ResourceKey Stock50X40Name = ResourceKey.For("label.stock.50x40.name");
    public static readonly ResourceKey Stock50X40Use = ResourceKey.For("label.stock.50x40.use");
    /// <summary>
    /// The big-box, shelf and price-tag formats use the usual name/purpose pair.
    /// </summary>
    public static readonly ResourceKey FormatBigboxName = ResourceKey.For("label.format.bigbox.name");
    public static readonly ResourceKey FormatBigboxPurpose = ResourceKey.For("label.format.bigbox.purpose");
    public static readonly ResourceKey FormatShelfName = ResourceKey.For("label.format.shelf.name");
    public static readonly ResourceKey FormatShelfPurpose = ResourceKey.For("label.format.shelf.purpose");
    public static readonly ResourceKey FormatPricetagName = ResourceKey.For("label.format.pricetag.name");
    public static readonly ResourceKey FormatPricetagPurpose = ResourceKey.For("label.format.pricetag.purpose");

    // ---- the shipped available-formats list's own rows: the bulk launch's six worked paper sizes
    // plus the eleven the barcode-printing plan added, each one {name, use} — the same
    // "choose or change the paper" screen serves the designs set's launch.

    public static readonly ResourceKey Stock25X15Name = ResourceKey.For("label.stock.25x15.name");
    /// <summary>
    /// Each stock size has a name key and a use key. Its key id gives the width and height, for
    /// example "50x30" is 50 × 30.
    /// </summary>
    public static readonly ResourceKey Stock25X15Use = ResourceKey.For("label.stock.25x15.use");
    public static readonly ResourceKey Stock30X19Name = ResourceKey.For("label.stock.30x19.name");
    public static readonly ResourceKey Stock30X19Use = ResourceKey.For("label.stock.30x19.use");
    public static readonly ResourceKey Stock38X25Name = ResourceKey.For("label.stock.38x25.name");
    public static readonly ResourceKey Stock38X25Use = ResourceKey.For("label.stock.38x25.use");
    public static readonly ResourceKey Stock38X28Name = ResourceKey.For("label.stock.38x28.name");
    public static readonly ResourceKey Stock38X28Use = ResourceKey.For("label.stock.38x28.use");
    public static readonly ResourceKey Stock50X25Name = ResourceKey.For("label.stock.50x25.name");
    public static readonly ResourceKey Stock50X25Use = ResourceKey.For("label.stock.50x25.use");
    public static readonly ResourceKey Stock50X30Name = ResourceKey.For("label.stock.50x30.name");
    public static readonly ResourceKey Stock50X30Use = ResourceKey.For("label.stock.50x30.use");
    public static readonly ResourceKey Stock58X40Name = ResourceKey.For("label.stock.58x40.name");
    public static readonly ResourceKey Stock58X40Use = ResourceKey.For("label.stock.58x40.use");
    public static readonly ResourceKey Stock75X50Name = ResourceKey.For("label.stock.75x50.name");
    public static readonly ResourceKey Stock75X50Use = ResourceKey.For("label.stock.75x50.use");
    /// <summary>
    /// This stock's key id carries a "shelf" prefix before its size.
    /// </summary>
    public static readonly ResourceKey StockShelf80X40Name = ResourceKey.For("label.stock.shelf80x40.name");
    public static readonly ResourceKey StockShelf80X40Use = ResourceKey.For("label.stock.shelf80x40.use");
    public static readonly ResourceKey Stock100X50Name = ResourceKey.For("label.stock.100x50.name");
    public static readonly ResourceKey Stock100X50Use = ResourceKey.For("label.stock.100x50.use");
    public static readonly ResourceKey Stock100X150Name = ResourceKey.For("label.stock.100x150.name");
    public static readonly ResourceKey Stock100X150Use = ResourceKey.For("label.stock.100x150.use");
    /// <summary>
    /// The A4 sheet stocks have only a name key and no use key, so code must not look up a use line
    /// for them.
    /// </summary>
    public static readonly ResourceKey StockA465Name = ResourceKey.For("label.stock.a4-65.name");
    public static readonly ResourceKey StockA440Name = ResourceKey.For("label.stock.a4-40.name");
    public static readonly ResourceKey StockA424Name = ResourceKey.For("label.stock.a4-24.name");
    public static readonly ResourceKey StockA421Name = ResourceKey.For("label.stock.a4-21.name");
    public static readonly ResourceKey StockA414Name = ResourceKey.For("label.stock.a4-14.name");
    public static readonly ResourceKey StockA410Name = ResourceKey.For("label.stock.a4-10.name");
}
