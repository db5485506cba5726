using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The labels drawn by the serials page and by the stock-add page where its numbers are made. Every
/// one is a <c>serials.*</c> string, so no name, key, or column header is written
/// into a <c>.axaml</c> file. When an action is refused, the message shown is the one the
/// service wrote, looked up here by the stable name its <see cref="SerialRefusal"/> carries.
/// </summary>
[EditionFeature(Feature.SerialisedStock)]
public static class SerialPageStringKeys
{
    /// <summary>
    /// Each key's text must match its entry in the string catalogue exactly; renaming the text here
    /// without renaming the catalogue entry leaves the label unresolved, while renaming the C#
    /// field only touches code.
    /// </summary>
    public static readonly ResourceKey Search = ResourceKey.For("serials.search");
    /// <summary>A heading over the page's name find, which finds serials by the goods' name.</summary>
    public static readonly ResourceKey SearchName = ResourceKey.For("serials.search-name");
    /// <summary>
    /// Clears both the number search and the name search, which share this page.
    /// </summary>
    public static readonly ResourceKey SearchClear = ResourceKey.For("serials.search-clear");
    /// <summary>The label over the keyboard's one key for taking a number back out.</summary>
    public static readonly ResourceKey KeyEscape = ResourceKey.For("serials.key.escape");
    /// <summary>
    /// Opens the stock-add page, where new serials are entered.
    /// </summary>
    public static readonly ResourceKey Add = ResourceKey.For("serials.add");
    /// <summary>
    /// Heading over the state filter chips; the chip keys below are one per state plus "all".
    /// </summary>
    public static readonly ResourceKey Chips = ResourceKey.For("serials.chips");
    /// <summary>
    /// The chip that lifts the state filter, so every state is listed.
    /// </summary>
    public static readonly ResourceKey ChipAll = ResourceKey.For("serials.chip.all");
    /// <summary>
    /// One chip per unit state. Adding a state means adding both a key here and a catalogue entry,
    /// or the new chip has no caption.
    /// </summary>
    public static readonly ResourceKey StateInStock = ResourceKey.For("serials.state.in-stock");
    public static readonly ResourceKey StateSold = ResourceKey.For("serials.state.sold");
    public static readonly ResourceKey StateToCheck = ResourceKey.For("serials.state.to-check");
    public static readonly ResourceKey StateWrittenOff = ResourceKey.For("serials.state.written-off");
    /// <summary>
    /// Column headers of the serials list, kept here so no header text sits in the markup.
    /// </summary>
    public static readonly ResourceKey ColumnProduct = ResourceKey.For("serials.column.product");
    public static readonly ResourceKey ColumnNumber = ResourceKey.For("serials.column.number");
    public static readonly ResourceKey ColumnPrice = ResourceKey.For("serials.column.price");
    public static readonly ResourceKey ColumnBattery = ResourceKey.For("serials.column.battery");
    /// <summary>The column a row's state names in — <c>Serials.Column.State</c>.</summary>
    public static readonly ResourceKey ColumnState = ResourceKey.For("serials.column.state");
    /// <summary>
    /// The day the unit came into stock.
    /// </summary>
    public static readonly ResourceKey ColumnReceived = ResourceKey.For("serials.column.received");
    /// <summary>A sum a device sits at no price of its own, the goods' price meaning.</summary>
    public static readonly ResourceKey PriceFromProduct = ResourceKey.For("serials.price-from-product");
    /// <summary>A percentage the device's battery stands at.</summary>
    public static readonly ResourceKey BatteryPercent = ResourceKey.For("serials.battery-percent");
    /// <summary>A name or a sum left out — no battery health recorded.</summary>
    public static readonly ResourceKey Nothing = ResourceKey.For("serials.nothing");
    /// <summary>
    /// Heading and text shown when the list is empty.
    /// </summary>
    public static readonly ResourceKey EmptyHeading = ResourceKey.For("serials.empty.heading");
    public static readonly ResourceKey EmptyText = ResourceKey.For("serials.empty.text");
    /// <summary>
    /// The empty text shown when a search, and not the stock, leaves the list empty.
    /// </summary>
    public static readonly ResourceKey EmptySearch = ResourceKey.For("serials.empty.search");
    /// <summary>
    /// The empty text shown when the chosen state chip matches no unit.
    /// </summary>
    public static readonly ResourceKey EmptyState = ResourceKey.For("serials.empty.state");

    /// <summary>
    /// Shown when the user's role may not take the action.
    /// </summary>
    public static readonly ResourceKey NotPermitted = ResourceKey.For("serials.refused.not-permitted");
    /// <summary>
    /// Shown when a unit's page is asked for a serial that no longer resolves.
    /// </summary>
    public static readonly ResourceKey UnitNotFound = ResourceKey.For("serials.unit.not-found");
    /// <summary>
    /// Confirmation shown once new units are posted.
    /// </summary>
    public static readonly ResourceKey AddedNotice = ResourceKey.For("serials.added");

    // The unit's own page.
    public static readonly ResourceKey Back = ResourceKey.For("serials.unit.back");
    /// <summary>
    /// Opens the edit form for the details the counter may change.
    /// </summary>
    public static readonly ResourceKey EditDetails = ResourceKey.For("serials.unit.edit");
    public static readonly ResourceKey UnitFacts = ResourceKey.For("serials.unit.facts");
    public static readonly ResourceKey UnitMovements = ResourceKey.For("serials.unit.movements");
    /// <summary>
    /// Explanatory text under the unit page's heading.
    /// </summary>
    public static readonly ResourceKey UnitExplain = ResourceKey.For("serials.unit.explain");
    // Fact-row labels.
    public static readonly ResourceKey FactProduct = ResourceKey.For("serials.fact.product");
    /// <summary>
    /// The plain serial number; IMEI and MAC rows follow for devices that carry them.
    /// </summary>
    public static readonly ResourceKey FactNumber = ResourceKey.For("serials.fact.number");
    public static readonly ResourceKey FactImei = ResourceKey.For("serials.fact.imei");
    /// <summary>
    /// The second IMEI, for dual-SIM devices.
    /// </summary>
    public static readonly ResourceKey FactImei2 = ResourceKey.For("serials.fact.imei2");
    public static readonly ResourceKey FactMac = ResourceKey.For("serials.fact.mac");
    public static readonly ResourceKey FactLocation = ResourceKey.For("serials.fact.location");
    public static readonly ResourceKey FactReceived = ResourceKey.For("serials.fact.received");
    /// <summary>
    /// Cost and price are separate rows; the cost is what the unit was stocked at.
    /// </summary>
    public static readonly ResourceKey FactCost = ResourceKey.For("serials.fact.cost");
    public static readonly ResourceKey FactPrice = ResourceKey.For("serials.fact.price");
    public static readonly ResourceKey FactBattery = ResourceKey.For("serials.fact.battery");
    /// <summary>
    /// The battery's charge cycle count, next to its health percentage.
    /// </summary>
    public static readonly ResourceKey FactCycles = ResourceKey.For("serials.fact.cycles");
    public static readonly ResourceKey FactCondition = ResourceKey.For("serials.fact.condition");
    public static readonly ResourceKey FactSold = ResourceKey.For("serials.fact.sold");
    public static readonly ResourceKey FactWarranty = ResourceKey.For("serials.fact.warranty");
    /// <summary>A value naming the sale a sold unit left on, and the day it left on.</summary>
    public static readonly ResourceKey SoldOn = ResourceKey.For("serials.sold-on");
    /// <summary>
    /// The sold-on wording used when the sale had no named customer.
    /// </summary>
    public static readonly ResourceKey SoldWalkIn = ResourceKey.For("serials.sold-walk-in");
    /// <summary>Carries the day a unit's warranty ends.</summary>
    public static readonly ResourceKey WarrantyUntil = ResourceKey.For("serials.warranty-until");
    // The movements table, and the move a unit's page reports.
    public static readonly ResourceKey ColumnWhen = ResourceKey.For("serials.column.when");
    /// <summary>
    /// Describes the kind of movement; the direction words below say whether stock went in or out.
    /// </summary>
    public static readonly ResourceKey ColumnWhat = ResourceKey.For("serials.column.what");
    public static readonly ResourceKey ColumnMoved = ResourceKey.For("serials.column.moved");
    public static readonly ResourceKey DirectionIn = ResourceKey.For("serials.direction.in");
    public static readonly ResourceKey DirectionOut = ResourceKey.For("serials.direction.out");
    /// <summary>
    /// The cost a movement carried and the place it went to, used in the moved column.
    /// </summary>
    public static readonly ResourceKey MovementCost = ResourceKey.For("serials.movement.cost");
    public static readonly ResourceKey MovementTo = ResourceKey.For("serials.movement.to");
    /// <summary>
    /// Shown in place of the movements table when the unit has none.
    /// </summary>
    public static readonly ResourceKey NoMovements = ResourceKey.For("serials.unit.no-movements");
    // Details the counter may fix.
    public static readonly ResourceKey FieldPrice = ResourceKey.For("serials.field.price");
    /// <summary>
    /// The hint under the price field; an empty price falls back to the goods' price, as
    /// PriceFromProduct shows.
    /// </summary>
    public static readonly ResourceKey FieldPriceHint = ResourceKey.For("serials.field.price-hint");
    public static readonly ResourceKey FieldBattery = ResourceKey.For("serials.field.battery");
    public static readonly ResourceKey FieldCycles = ResourceKey.For("serials.field.cycles");
    public static readonly ResourceKey FieldNote = ResourceKey.For("serials.field.note");
    /// <summary>
    /// The hint and placeholder for the free-text note; its length is limited, see
    /// RefusedNoteTooLong.
    /// </summary>
    public static readonly ResourceKey FieldNoteHint = ResourceKey.For("serials.field.note-hint");
    public static readonly ResourceKey FieldNotePlaceholder = ResourceKey.For("serials.field.note-placeholder");
    /// <summary>
    /// Explanatory text over the edit form.
    /// </summary>
    public static readonly ResourceKey EditExplain = ResourceKey.For("serials.edit.explain");
    public static readonly ResourceKey Save = ResourceKey.For("serials.save");
    /// <summary>
    /// Leaves the edit form without saving.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("serials.cancel");
    /// <summary>Names the figures a save changed.</summary>
    public static readonly ResourceKey DetailsSaved = ResourceKey.For("serials.details.saved");

    // Why an edit was refused: an unknown unit, a negative price, a battery health out of range,
    // a bad cycle count, or a note that is too long.
    public static readonly ResourceKey RefusedUnknownSerial = ResourceKey.For("serials.refused.unknown-serial");
    /// <summary>
    /// A per-unit price below zero is refused. Zero is not named among the refusals.
    /// </summary>
    public static readonly ResourceKey RefusedPriceNegative = ResourceKey.For("serials.refused.price-negative");
    /// <summary>
    /// Battery health is a percentage, so a value out of range is refused.
    /// </summary>
    public static readonly ResourceKey RefusedBattery = ResourceKey.For("serials.refused.battery");
    /// <summary>
    /// The cycle count must be a sensible non-negative count.
    /// </summary>
    public static readonly ResourceKey RefusedCycles = ResourceKey.For("serials.refused.cycles");
    public static readonly ResourceKey RefusedNoteTooLong = ResourceKey.For("serials.refused.note-too-long");

    /// <summary>
    /// Heading over the stock-add page's document fields: product, location, reason, supplier, cost
    /// and note.
    /// </summary>
    public static readonly ResourceKey AddDocument = ResourceKey.For("serials.add.document");
    /// <summary>
    /// Heading over the list of units being added.
    /// </summary>
    public static readonly ResourceKey AddUnits = ResourceKey.For("serials.add.units");
    /// <summary>
    /// Shown when the product search finds nothing.
    /// </summary>
    public static readonly ResourceKey ProductNoResults = ResourceKey.For("serials.field.product-none");
    public static readonly ResourceKey ProductClear = ResourceKey.For("serials.field.product-clear");
    /// <summary>The product-field hints, split like the Procurement page's own.</summary>
    public static readonly ResourceKey ProductHintPrice = ResourceKey.For("serials.field.product-hint-price");
    /// <summary>
    /// The hint used when the chosen product carries no price of its own.
    /// </summary>
    public static readonly ResourceKey ProductHintNoPrice = ResourceKey.For("serials.field.product-hint-no-price");
    public static readonly ResourceKey FieldLocation = ResourceKey.For("serials.field.location");
    public static readonly ResourceKey FieldReason = ResourceKey.For("serials.field.reason");
    public static readonly ResourceKey FieldSupplier = ResourceKey.For("serials.field.supplier");
    /// <summary>
    /// The choice for stock received with no supplier.
    /// </summary>
    public static readonly ResourceKey NoSupplier = ResourceKey.For("serials.field.no-supplier");
    public static readonly ResourceKey FieldCost = ResourceKey.For("serials.field.cost");
    /// <summary>
    /// The cost hint; a negative cost is refused per line, see LineCostNegative.
    /// </summary>
    public static readonly ResourceKey FieldCostHint = ResourceKey.For("serials.field.cost-hint");
    public static readonly ResourceKey FieldDocumentNote = ResourceKey.For("serials.field.document-note");
    /// <summary>
    /// The paste box's label reads "serial" or "IMEI", depending on the product's kind of number.
    /// </summary>
    public static readonly ResourceKey PasteLabelSerial = ResourceKey.For("serials.paste.label-serial");
    public static readonly ResourceKey PasteLabelImei = ResourceKey.For("serials.paste.label-imei");
    public static readonly ResourceKey PastePlaceholder = ResourceKey.For("serials.paste.placeholder");
    public static readonly ResourceKey PasteHint = ResourceKey.For("serials.paste.hint");
    /// <summary>
    /// Pasting waits until a product is chosen, because a line's checks depend on the product.
    /// </summary>
    public static readonly ResourceKey PasteNeedsProduct = ResourceKey.For("serials.paste.needs-product");
    /// <summary>The verdict labels a pasted line carries beside its number — one per <see cref="UnitLineFault"/>,
    /// so the counter sees the reason as well as the mark; several faults read as several lines.</summary>
    public static readonly ResourceKey LineNoNumber = ResourceKey.For("serials.line.no-number");
    /// <summary>
    /// An IMEI is checked for digits only and for length, as two separate faults, so the counter
    /// sees which rule failed.
    /// </summary>
    public static readonly ResourceKey LineImeiDigits = ResourceKey.For("serials.line.imei-digits");
    public static readonly ResourceKey LineImeiLength = ResourceKey.For("serials.line.imei-length");
    /// <summary>
    /// The same number pasted twice within this document.
    /// </summary>
    public static readonly ResourceKey LineInDocument = ResourceKey.For("serials.line.in-document");
    /// <summary>
    /// The number already belongs to a unit in stock.
    /// </summary>
    public static readonly ResourceKey LineInStock = ResourceKey.For("serials.line.in-stock");
    /// <summary>
    /// The number is already registered against some other record.
    /// </summary>
    public static readonly ResourceKey LineRegistered = ResourceKey.For("serials.line.registered");
    public static readonly ResourceKey LineMacMalformed = ResourceKey.For("serials.line.mac-malformed");
    /// <summary>A pasted serial printed with a character the tag printer cannot print — carries
    /// which one, so the operator sees it here and not only when a label is first printed.</summary>
    public static readonly ResourceKey LineSerialNotPrintable = ResourceKey.For("serials.line.serial-not-printable");
    /// <summary>A serial counted in characters, too long for one label field.</summary>
    public static readonly ResourceKey LineSerialTooLong = ResourceKey.For("serials.line.serial-too-long");
    /// <summary>
    /// One code appears twice on the same line.
    /// </summary>
    public static readonly ResourceKey LineCodeTwice = ResourceKey.For("serials.line.code-twice");
    /// <summary>
    /// The verdict for a line with no fault.
    /// </summary>
    public static readonly ResourceKey LineOk = ResourceKey.For("serials.line.ok");
    public static readonly ResourceKey LineNumberRequired = ResourceKey.For("serials.line.number-required");
    /// <summary>
    /// The number is already used elsewhere.
    /// </summary>
    public static readonly ResourceKey LineNumberTaken = ResourceKey.For("serials.line.number-taken");
    /// <summary>
    /// A repeated line in the paste.
    /// </summary>
    public static readonly ResourceKey LineDuplicate = ResourceKey.For("serials.line.duplicate");
    public static readonly ResourceKey LineIllFormed = ResourceKey.For("serials.line.ill-formed");
    /// <summary>
    /// A code left over on a line after the number was read.
    /// </summary>
    public static readonly ResourceKey LineCodeLeft = ResourceKey.For("serials.line.code-left");
    /// <summary>
    /// A line carries more codes than the product allows.
    /// </summary>
    public static readonly ResourceKey LineTooManyCodes = ResourceKey.For("serials.line.too-many-codes");
    /// <summary>
    /// The number belongs to a unit that cannot be admitted again.
    /// </summary>
    public static readonly ResourceKey LineReadmitNotPossible = ResourceKey.For("serials.line.readmit-not-possible");
    /// <summary>The product field chose a group heading, not a line to stock.</summary>
    public static readonly ResourceKey LineProductIsHeading = ResourceKey.For("serials.line.product-is-heading");
    /// <summary>
    /// A negative lowest price, checked on its own before it is compared with the price.
    /// </summary>
    public static readonly ResourceKey LineMinPriceNegative = ResourceKey.For("serials.line.min-price-negative");
    public static readonly ResourceKey LineCostNegative = ResourceKey.For("serials.line.cost-negative");
    /// <summary>A line whose lowest price stands above its price.</summary>
    public static readonly ResourceKey LineMinPriceAbovePrice = ResourceKey.For("serials.line.min-price-above-price");
    /// <summary>A line whose price stands above the maximum retail price.</summary>
    public static readonly ResourceKey LinePriceAboveMrp = ResourceKey.For("serials.line.price-above-mrp");
    /// <summary>A line carrying a fact its product's type cannot hold, answered before anything
    /// is posted rather than after.</summary>
    public static readonly ResourceKey LineFactNotForType = ResourceKey.For("serials.line.fact-not-for-type");
    /// <summary>A price box that copies itself onto every line not yet typed in.</summary>
    public static readonly ResourceKey PriceForAll = ResourceKey.For("serials.add.price-for-all");
    /// <summary>
    /// Applies the shared price to every line that has not been typed in.
    /// </summary>
    public static readonly ResourceKey ApplyToAll = ResourceKey.For("serials.add.apply-to-all");
    /// <summary>
    /// Tells the counter that the shared price is only a starting value.
    /// </summary>
    public static readonly ResourceKey PriceStarts = ResourceKey.For("serials.add.price-starts");
    /// <summary>
    /// The number column header, again split by serial or IMEI.
    /// </summary>
    public static readonly ResourceKey UnitsNumberSerial = ResourceKey.For("serials.add.column-serial");
    public static readonly ResourceKey UnitsNumberImei = ResourceKey.For("serials.add.column-imei");
    public static readonly ResourceKey UnitsCycles = ResourceKey.For("serials.add.column-cycles");
    /// <summary>
    /// Holds each line's verdict labels.
    /// </summary>
    public static readonly ResourceKey UnitsResult = ResourceKey.For("serials.add.column-result");
    public static readonly ResourceKey RemoveUnit = ResourceKey.For("serials.add.remove");
    /// <summary>
    /// Posts the document. Any line fault keeps it from posting, see RefusedLines.
    /// </summary>
    public static readonly ResourceKey Post = ResourceKey.For("serials.add.post");
    public static readonly ResourceKey AddExplain = ResourceKey.For("serials.add.explain");
    /// <summary>
    /// Shown when no units are listed yet.
    /// </summary>
    public static readonly ResourceKey NoUnits = ResourceKey.For("serials.add.no-units");

    // Why an action was refused — one per reason carried by an AddRefusal.
    public static readonly ResourceKey RefusedProductRequired = ResourceKey.For("serials.refused.product-required");
    /// <summary>
    /// Fields on the document need correcting before it can post.
    /// </summary>
    public static readonly ResourceKey RefusedFixFields = ResourceKey.For("serials.refused.fix-fields");
    /// <summary>
    /// Some pasted lines still carry faults.
    /// </summary>
    public static readonly ResourceKey RefusedLines = ResourceKey.For("serials.refused.lines");
    public static readonly ResourceKey RefusedUnknownProduct = ResourceKey.For("serials.refused.unknown-product");
    /// <summary>
    /// The chosen product does not track serials, so it cannot be stocked here.
    /// </summary>
    public static readonly ResourceKey RefusedNotSerialTracked = ResourceKey.For("serials.refused.not-serial-tracked");
    /// <summary>
    /// The document has no units at all.
    /// </summary>
    public static readonly ResourceKey RefusedNoLines = ResourceKey.For("serials.refused.no-lines");
    public static readonly ResourceKey RefusedReason = ResourceKey.For("serials.refused.reason");
    /// <summary>
    /// No numbering series is available for the document.
    /// </summary>
    public static readonly ResourceKey RefusedNumbering = ResourceKey.For("serials.refused.numbering");
    /// <summary>
    /// A request key from this client was refused.
    /// </summary>
    public static readonly ResourceKey RefusedClientKey = ResourceKey.For("serials.refused.client-key");
    /// <summary>
    /// Shows more unit lines when the list is cut short.
    /// </summary>
    public static readonly ResourceKey ShowMoreUnits = ResourceKey.For("serials.add.show-more");
}
