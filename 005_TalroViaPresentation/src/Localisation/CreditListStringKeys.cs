namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The credit list's resource keys: the page that answers who owes the business, who the
/// business owes and who has gone quiet, and the message dialog behind a reminder. Both belong to
/// <c>Feature.LimitedCredit</c>, so the surface is theirs.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.LimitedCredit)]
public static class CreditListStringKeys
{
    /// <summary>
    /// Key names on this page use hyphens, not the underscores in the batch keys; a key typed in
    /// the other style will not resolve.
    /// </summary>
    public static readonly ResourceKey Search = ResourceKey.For("credit.page.search");
    /// <summary>
    /// The search box's accessible name, kept apart from its placeholder.
    /// </summary>
    public static readonly ResourceKey SearchName = ResourceKey.For("credit.page.search-name");
    public static readonly ResourceKey SearchClear = ResourceKey.For("credit.page.search-clear");

    // The three tiles: each reads as its own number even before the label; the counts qualify them.
    public static readonly ResourceKey TileOwed = ResourceKey.For("credit.page.tile.owed");
    /// <summary>
    /// Each tile's count key qualifies the number its tile shows.
    /// </summary>
    public static readonly ResourceKey TileOwedCount = ResourceKey.For("credit.page.tile.owed-count");
    public static readonly ResourceKey TileYouOwe = ResourceKey.For("credit.page.tile.you-owe");
    public static readonly ResourceKey TileYouOweCount = ResourceKey.For("credit.page.tile.you-owe-count");
    public static readonly ResourceKey TileOverdue = ResourceKey.For("credit.page.tile.overdue");
    public static readonly ResourceKey TileOverdueCount = ResourceKey.For("credit.page.tile.overdue-count");

    /// <summary>
    /// Names the chip group for assistive tools; the chips below cover three filters.
    /// </summary>
    public static readonly ResourceKey Chips = ResourceKey.For("credit.page.chips");
    public static readonly ResourceKey ChipOweYou = ResourceKey.For("credit.page.chip.owe-you");
    public static readonly ResourceKey ChipOverdue = ResourceKey.For("credit.page.chip.overdue");
    public static readonly ResourceKey ChipYouOwe = ResourceKey.For("credit.page.chip.you-owe");

    // The list's columns: the four ageing buckets are one group; the value and last-contact columns
    // read as their own money or dates before the head names them.
    public static readonly ResourceKey ColumnCustomer = ResourceKey.For("credit.page.column.customer");
    /// <summary>
    /// The four ageing buckets split the days a balance has sat into 0 to 30, 31 to 60, 61 to 90
    /// and over 90, with no gaps or overlaps.
    /// </summary>
    public static readonly ResourceKey ColumnDays0To30 = ResourceKey.For("credit.page.column.days-0-30");
    public static readonly ResourceKey ColumnDays31To60 = ResourceKey.For("credit.page.column.days-31-60");
    public static readonly ResourceKey ColumnDays61To90 = ResourceKey.For("credit.page.column.days-61-90");
    public static readonly ResourceKey ColumnOver90 = ResourceKey.For("credit.page.column.over-90");
    /// <summary>
    /// The columns from here on describe a customer's balance, limit, time owed and last payment,
    /// then what the business owes.
    /// </summary>
    public static readonly ResourceKey ColumnOwesYou = ResourceKey.For("credit.page.column.owes-you");
    public static readonly ResourceKey ColumnLimit = ResourceKey.For("credit.page.column.limit");
    public static readonly ResourceKey ColumnHowLong = ResourceKey.For("credit.page.column.how-long");
    public static readonly ResourceKey ColumnOverdue = ResourceKey.For("credit.page.column.overdue");
    public static readonly ResourceKey ColumnLastMoneyIn = ResourceKey.For("credit.page.column.last-money-in");
    public static readonly ResourceKey ColumnYouOwe = ResourceKey.For("credit.page.column.you-owe");
    public static readonly ResourceKey ColumnLastEntry = ResourceKey.For("credit.page.column.last-entry");

    // The under-list summaries, each qualified by how many the filter found.
    public static readonly ResourceKey TotalOweYou = ResourceKey.For("credit.page.total.owe-you");
    /// <summary>
    /// Each summary is qualified by how many rows the filter found.
    /// </summary>
    public static readonly ResourceKey TotalOverdue = ResourceKey.For("credit.page.total.overdue");
    public static readonly ResourceKey TotalYouOwe = ResourceKey.For("credit.page.total.you-owe");
    public static readonly ResourceKey TotalFound = ResourceKey.For("credit.page.total.found");

    // Computed cells: the days a balance has sat (bucket headings and "how long" both read in days),
    // the quiet the never-paid row wears, and the two row-end links.
    public static readonly ResourceKey Days = ResourceKey.For("credit.page.days");
    /// <summary>
    /// The empty value a cell shows when there is nothing to put in it.
    /// </summary>
    public static readonly ResourceKey Nothing = ResourceKey.For("credit.page.nothing");
    /// <summary>
    /// The word shown when a customer has never paid.
    /// </summary>
    public static readonly ResourceKey Never = ResourceKey.For("credit.page.never");
    /// <summary>
    /// The two row-end links, one to take a payment and one to send a reminder.
    /// </summary>
    public static readonly ResourceKey RowReceive = ResourceKey.For("credit.page.row.receive");
    public static readonly ResourceKey RowRemind = ResourceKey.For("credit.page.row.remind");

    /// <summary>
    /// Saves the list as a document; its outcomes are read from the pdf keys below.
    /// </summary>
    public static readonly ResourceKey SavePdf = ResourceKey.For("credit.page.save-pdf");

    // The four empty states: one per filter, and one for a search that found nothing.
    public static readonly ResourceKey EmptyOweYou = ResourceKey.For("credit.page.empty.owe-you");
    /// <summary>
    /// One empty state per filter chip; the search key covers a search with no matches.
    /// </summary>
    public static readonly ResourceKey EmptyOverdue = ResourceKey.For("credit.page.empty.overdue");
    public static readonly ResourceKey EmptyYouOwe = ResourceKey.For("credit.page.empty.you-owe");
    public static readonly ResourceKey EmptySearch = ResourceKey.For("credit.page.empty.search");

    // The print document: its heading, the filters and the totals that lead it, the phone column, and
    // the save's outcomes.
    public static readonly ResourceKey PdfHeading = ResourceKey.For("credit.pdf.heading");
    /// <summary>
    /// The list's active filters, stated at the top of the saved document.
    /// </summary>
    public static readonly ResourceKey PdfFilters = ResourceKey.For("credit.pdf.filters");
    public static readonly ResourceKey PdfColumnPhone = ResourceKey.For("credit.pdf.column.phone");
    public static readonly ResourceKey PdfTotal = ResourceKey.For("credit.pdf.total");
    /// <summary>
    /// Marks a document cut short of the full list.
    /// </summary>
    public static readonly ResourceKey PdfTruncated = ResourceKey.For("credit.pdf.truncated");
    public static readonly ResourceKey PdfSaved = ResourceKey.For("credit.pdf.saved");
    public static readonly ResourceKey PdfFailed = ResourceKey.For("credit.pdf.failed");
    /// <summary>
    /// The save's outcomes: saved, failed, refused, or content it cannot represent.
    /// </summary>
    public static readonly ResourceKey PdfRefused = ResourceKey.For("credit.pdf.refused");
    public static readonly ResourceKey PdfUnrepresentable = ResourceKey.For("credit.pdf.unrepresentable");

    // The reminder dialog: the draft message, and the honest statements -- nothing is sent
    // in this edition, failure is a line on the screen, and the hand-off is always manual.
    public static readonly ResourceKey RemindTitle = ResourceKey.For("credit.remind.title");
    public static readonly ResourceKey RemindLead = ResourceKey.For("credit.remind.lead");
    public static readonly ResourceKey RemindMessage = ResourceKey.For("credit.remind.message");
    public static readonly ResourceKey RemindMessageName = ResourceKey.For("credit.remind.message-name");
    /// <summary>
    /// Says plainly that the dialog sends nothing.
    /// </summary>
    public static readonly ResourceKey RemindSendsNothing = ResourceKey.For("credit.remind.sends-nothing");
    /// <summary>
    /// Opens the hand-off; the message is passed on by hand.
    /// </summary>
    public static readonly ResourceKey RemindOpen = ResourceKey.For("credit.remind.open");
    /// <summary>
    /// A failure is a line on the screen, with nothing sent.
    /// </summary>
    public static readonly ResourceKey RemindFailed = ResourceKey.For("credit.remind.failed");
}
