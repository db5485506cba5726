namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every key the kitchen chit and the setup's kitchen page read.
/// </summary>
/// <remarks>
/// One named constant to every string on these screens.
/// </remarks>
public static class KitchenStringKeys
{
    // ── The chit's own words ─────────────────────────────────────

    /// <remarks>The ticket's caption.</remarks>
    public static readonly ResourceKey TicketHeading = ResourceKey.For("kitchen.ticket.heading");

    /// <summary>
    /// Table, token and round are the chit's header fields; each has a key so the chit can be
    /// printed in the current language.
    /// </summary>
    public static readonly ResourceKey TicketTable = ResourceKey.For("kitchen.ticket.table");
    public static readonly ResourceKey TicketToken = ResourceKey.For("kitchen.ticket.token");
    public static readonly ResourceKey TicketRound = ResourceKey.For("kitchen.ticket.round");
    /// <summary>
    /// An order with no kind still prints a word, so KindNone needs a catalogue entry like the
    /// other three.
    /// </summary>
    public static readonly ResourceKey KindDineIn = ResourceKey.For("kitchen.ticket.kind.dine_in");
    public static readonly ResourceKey KindTakeaway = ResourceKey.For("kitchen.ticket.kind.takeaway");
    public static readonly ResourceKey KindDelivery = ResourceKey.For("kitchen.ticket.kind.delivery");
    public static readonly ResourceKey KindNone = ResourceKey.For("kitchen.ticket.kind.none");

    /// <remarks>
    /// The divider between a row's left cell and its units column.
    /// </remarks>
    public static readonly ResourceKey Separator = ResourceKey.For("kitchen.ticket.separator");

    /// <remarks>{quantity} on an item's line.</remarks>
    public static readonly ResourceKey QuantityLine = ResourceKey.For("kitchen.ticket.quantity_line");

    /// <remarks>{quantity} the count alone.</remarks>
    public static readonly ResourceKey QuantityOnly = ResourceKey.For("kitchen.ticket.quantity_only");

    /// <summary>{note} a typed wish.</summary>
    public static readonly ResourceKey NotePrefix = ResourceKey.For("kitchen.ticket.note_prefix");

    /// <summary>The chit's footer line.</summary>
    public static readonly ResourceKey Footer = ResourceKey.For("kitchen.ticket.footer");

    /// <remarks>
    /// Drawn on the test chit alone.
    /// </remarks>
    public static readonly ResourceKey TestBanner = ResourceKey.For("kitchen.ticket.test_banner");

    /// <summary>The sample chit's time line and sample order.</summary>
    public static readonly ResourceKey SampleTime = ResourceKey.For("kitchen.sample.time");
    /// <summary>
    /// The sample strings give the test chit a made-up order, so the preview shows words in the
    /// current language, not real data.
    /// </summary>
    public static readonly ResourceKey SampleServer = ResourceKey.For("kitchen.sample.server");
    public static readonly ResourceKey SampleTable = ResourceKey.For("kitchen.sample.table");
    /// <summary>
    /// The dish names are catalogue entries too, so the sample reads naturally in each language.
    /// </summary>
    public static readonly ResourceKey SampleKarahi = ResourceKey.For("kitchen.sample.karahi");
    public static readonly ResourceKey SampleKebab = ResourceKey.For("kitchen.sample.kebab");
    public static readonly ResourceKey SampleParatha = ResourceKey.For("kitchen.sample.paratha");
    /// <summary>
    /// The two notes show how a typed wish prints, using the note prefix above.
    /// </summary>
    public static readonly ResourceKey SampleNoteSpicy = ResourceKey.For("kitchen.sample.note_spicy");
    public static readonly ResourceKey SampleNoteNoOnion = ResourceKey.For("kitchen.sample.note_no_onion");

    /// <remarks>{number} the sample chit's own order number.</remarks>
    public static readonly ResourceKey SampleOrderNumber = ResourceKey.For("kitchen.sample.order_number");

    // ── The setup page's own words ──────────────────────────────────────────

    /// <summary>
    /// The page's section heading.
    /// </summary>
    public static readonly ResourceKey PrinterHeading = ResourceKey.For("setup.kitchen.printer.heading");

    /// <remarks>The printer's own row.</remarks>
    public static readonly ResourceKey PrinterName = ResourceKey.For("setup.kitchen.printer.name");
    /// <summary>
    /// The printer row has its own name and location labels.
    /// </summary>
    public static readonly ResourceKey PrinterWhere = ResourceKey.For("setup.kitchen.printer.where");

    /// <remarks>
    /// A kitchen printer's four connection kinds.
    /// </remarks>
    public static readonly ResourceKey ConnectionUsb = ResourceKey.For("setup.kitchen.connection.usb");
    /// <summary>
    /// There are four connection kinds, so a fifth kind needs a new key and a catalogue entry.
    /// </summary>
    public static readonly ResourceKey ConnectionNetwork = ResourceKey.For("setup.kitchen.connection.network");
    public static readonly ResourceKey ConnectionBluetooth = ResourceKey.For("setup.kitchen.connection.bluetooth");
    public static readonly ResourceKey ConnectionWindows = ResourceKey.For("setup.kitchen.connection.windows");

    /// <remarks>{width} the paper width's label.</remarks>
    public static readonly ResourceKey PaperMm = ResourceKey.For("setup.kitchen.paper_mm");

    /// <summary>
    /// Says whether the same printer also prints receipts.
    /// </summary>
    public static readonly ResourceKey AlsoReceipts = ResourceKey.For("setup.kitchen.also_receipts");
    /// <summary>
    /// The paper note goes with the width label above.
    /// </summary>
    public static readonly ResourceKey PaperNote = ResourceKey.For("setup.kitchen.paper_note");

    /// <remarks>The only-kitchen-printer branch's own section, distinct from the multi-printer page.</remarks>
    public static readonly ResourceKey OnePrinterHeading =
        ResourceKey.For("setup.kitchen.one_printer.heading");

    /// <summary>
    /// Used when there is only one kitchen printer; the multi-printer page uses other words.
    /// </summary>
    public static readonly ResourceKey OnePrinterNote =
        ResourceKey.For("setup.kitchen.one_printer.note");

    /// <summary>The page's body when there is no kitchen printer.</summary>
    public static readonly ResourceKey NoPrinter = ResourceKey.For("setup.kitchen.no_printer");

    /// <summary>
    /// Shown when the printer that was set up cannot be found, unlike NoPrinter, where none is set
    /// up.
    /// </summary>
    public static readonly ResourceKey MissingPrinter = ResourceKey.For("setup.kitchen.missing_printer");
    public static readonly ResourceKey TestPrint = ResourceKey.For("setup.kitchen.test_print");
    /// <summary>
    /// The test print has three outcomes: sent, failed and refused.
    /// </summary>
    public static readonly ResourceKey TestSent = ResourceKey.For("setup.kitchen.test.sent");
    public static readonly ResourceKey TestFailed = ResourceKey.For("setup.kitchen.test.failed");
    public static readonly ResourceKey TestRefused = ResourceKey.For("setup.kitchen.test.refused");
    /// <summary>
    /// The preview has a heading, two width segments and its own name and note.
    /// </summary>
    public static readonly ResourceKey PreviewHeading = ResourceKey.For("setup.kitchen.preview.heading");

    /// <remarks>The 80mm segment's own label.</remarks>
    public static readonly ResourceKey Preview80 = ResourceKey.For("setup.kitchen.preview.mm80");

    /// <summary>
    /// The 58mm segment's own label.
    /// </summary>
    public static readonly ResourceKey Preview58 = ResourceKey.For("setup.kitchen.preview.mm58");
    /// <summary>
    /// The name shown on the preview.
    /// </summary>
    public static readonly ResourceKey PreviewName = ResourceKey.For("setup.kitchen.preview.name");

    /// <summary>The note beside the chit's preview.</summary>
    public static readonly ResourceKey PreviewNote = ResourceKey.For("setup.kitchen.preview.note");

    /// <remarks>
    /// Which rows the chit prints, beside the chit's own preview.
    /// </remarks>
    public static readonly ResourceKey RowsHeading = ResourceKey.For("setup.kitchen.rows.heading");

    /// <remarks>The fixed order the chit always prints in.</remarks>
    public static readonly ResourceKey OrderFixed = ResourceKey.For("setup.kitchen.rows.order_fixed");
    /// <summary>
    /// Each row has a name key and a summary key; the items row has two summaries, one for each
    /// quantity size.
    /// </summary>
    public static readonly ResourceKey RowTable = ResourceKey.For("setup.kitchen.row.table");
    public static readonly ResourceKey RowTableSummary = ResourceKey.For("setup.kitchen.row.table_summary");
    public static readonly ResourceKey RowRound = ResourceKey.For("setup.kitchen.row.round");
    public static readonly ResourceKey RowRoundSummary = ResourceKey.For("setup.kitchen.row.round_summary");
    public static readonly ResourceKey RowItems = ResourceKey.For("setup.kitchen.row.items");
    /// <summary>
    /// Only the items row has size-dependent summaries, matching the two quantity sizes.
    /// </summary>
    public static readonly ResourceKey RowItemsSummaryLarge =
        ResourceKey.For("setup.kitchen.row.items_summary_large");

    public static readonly ResourceKey RowItemsSummaryExtraLarge =
        ResourceKey.For("setup.kitchen.row.items_summary_extra_large");

    /// <summary>
    /// Prices and order follow the same name-and-summary pairing.
    /// </summary>
    public static readonly ResourceKey RowPrices = ResourceKey.For("setup.kitchen.row.prices");
    public static readonly ResourceKey RowPricesSummary = ResourceKey.For("setup.kitchen.row.prices_summary");
    public static readonly ResourceKey RowOrder = ResourceKey.For("setup.kitchen.row.order");
    public static readonly ResourceKey RowOrderSummary = ResourceKey.For("setup.kitchen.row.order_summary");

    /// <summary>The quantity size row.</summary>
    public static readonly ResourceKey QuantityLabel = ResourceKey.For("setup.kitchen.quantity.label");

    /// <summary>
    /// The two quantity sizes each have a word, with a hint under them.
    /// </summary>
    public static readonly ResourceKey QuantityLarge = ResourceKey.For("setup.kitchen.quantity.large");
    public static readonly ResourceKey QuantityExtraLarge =
        ResourceKey.For("setup.kitchen.quantity.extra_large");

    /// <summary>
    /// The notes row has its label, a locked state and a hint.
    /// </summary>
    public static readonly ResourceKey QuantityHint = ResourceKey.For("setup.kitchen.quantity.hint");
    public static readonly ResourceKey NotesLabel = ResourceKey.For("setup.kitchen.notes.label");

    /// <summary>
    /// Locked words are shown for a row the user cannot turn off.
    /// </summary>
    public static readonly ResourceKey NotesLocked = ResourceKey.For("setup.kitchen.notes.locked");
    public static readonly ResourceKey NotesHint = ResourceKey.For("setup.kitchen.notes.hint");
    /// <summary>
    /// The footer setting has its own heading and text.
    /// </summary>
    public static readonly ResourceKey FootHeading = ResourceKey.For("setup.kitchen.foot.heading");
    public static readonly ResourceKey FootText = ResourceKey.For("setup.kitchen.foot.text");
    /// <summary>
    /// The tick strings belong to rows whose tick box is locked and to rows that can be ticked.
    /// </summary>
    public static readonly ResourceKey TickLocked = ResourceKey.For("setup.kitchen.tick.locked");
    public static readonly ResourceKey TickRow = ResourceKey.For("setup.kitchen.tick.row");
}
