namespace TalroVia.Presentation.Localisation;

using TalroVia.Core.Editions;

/// <summary>
/// Keys for the report hosting layer: the headings a host
/// supplies for its filter controls, what the page says while a report
/// has no text yet, and the empty state for a report that filtered
/// everything away.
/// Projection.Reports only.
/// </summary>
[EditionFeature(Feature.Reports)]
public static class ReportsHostStringKeys
{
    /// <summary>
    /// "Subject" — the filters panel's first fieldset: what the
    /// shown rows are about, by whom met and by what thing.
    /// </summary>
    public static readonly ResourceKey GroupSubject = ResourceKey.For("reports.host.group.subject");

    /// <summary>
    /// "Where" — the filters panel's geography fieldset: which point's
    /// meeting and, where history carries it, which place the rows happened.
    /// </summary>
    public static readonly ResourceKey GroupWhere = ResourceKey.For("reports.host.group.where");

    /// <summary>
    /// "Who" — the filters panel's people fieldset: who made the meeting
    /// happen and who it is distinguished by.
    /// </summary>
    public static readonly ResourceKey GroupWho = ResourceKey.For("reports.host.group.who");

    /// <summary>
    /// "What" — the filters panel's things fieldset: what was bought and
    /// what was sold into, the two sides of a Sale.
    /// </summary>
    public static readonly ResourceKey GroupWhat = ResourceKey.For("reports.host.group.what");

    /// <summary>
    /// "How" — the filters panel's terms fieldset: payment terms
    /// categories a history document carries.
    /// </summary>
    public static readonly ResourceKey GroupHow = ResourceKey.For("reports.host.group.how");

    /// <summary>
    /// "{0}: {1}" — one applied choice on the side bar's chip, the
    /// filter's own name before its value, just as the panel shows the
    /// tapped tile. The chip's first line; so many characters to pin down
    /// the backlog fold asks a scrolled page for, which lands on the last
    /// shown line.
    /// </summary>
    public static readonly ResourceKey Chip = ResourceKey.For("reports.host.chip");

    /// <summary>"Register" — the register filter's panel heading.</summary>
    public static readonly ResourceKey FilterRegister = ResourceKey.For("reports.host.filter.register");

    /// <summary>"Any register" — the register filter's unchosen tile title.</summary>
    public static readonly ResourceKey AnyRegister = ResourceKey.For("reports.host.filter.register.any");

    /// <summary>"Location" — the location filter's panel heading: where a Sale happened, independent of who stands at the till.</summary>
    public static readonly ResourceKey FilterLocation = ResourceKey.For("reports.host.filter.location");

    /// <summary>"Any location" — the location filter's unchosen tile title.</summary>
    public static readonly ResourceKey AnyLocation = ResourceKey.For("reports.host.filter.location.any");

    /// <summary>"Cashier" — the cashier filter's panel heading.</summary>
    public static readonly ResourceKey FilterCashier = ResourceKey.For("reports.host.filter.cashier");

    /// <summary>"Any cashier" — the cashier filter's unchosen tile title.</summary>
    public static readonly ResourceKey AnyCashier = ResourceKey.For("reports.host.filter.cashier.any");

    /// <summary>"Customer" — the party filter's panel heading where the host's reports track customers.</summary>
    public static readonly ResourceKey FilterCustomer = ResourceKey.For("reports.host.filter.customer");

    /// <summary>"Any customer" — the party filter's unchosen tile title.</summary>
    public static readonly ResourceKey AnyCustomer = ResourceKey.For("reports.host.filter.customer.any");

    /// <summary>"Group" — the customer-group façade name, its panel heading and unchosen tile title alike: which groups of a standing customer distribution belongs to. "Group", never segment or type.</summary>
    public static readonly ResourceKey FilterCustomerGroup = ResourceKey.For("reports.host.filter.customer_group");

    /// <summary>"Any group" — the customer-group filter's unchosen tile title.</summary>
    public static readonly ResourceKey AnyCustomerGroup = ResourceKey.For("reports.host.filter.customer_group.any");

    /// <summary>"Supplier" — the party filter's panel heading where the host's reports track suppliers.</summary>
    public static readonly ResourceKey FilterSupplier = ResourceKey.For("reports.host.filter.supplier");

    /// <summary>"Any supplier" — the supplier filter's unchosen tile title.</summary>
    public static readonly ResourceKey AnySupplier = ResourceKey.For("reports.host.filter.supplier.any");

    /// <summary>"Product" — the things filter's panel heading where the host's reports track products.</summary>
    public static readonly ResourceKey FilterProduct = ResourceKey.For("reports.host.filter.product");

    /// <summary>"Any product" — the things filter's unchosen tile title.</summary>
    public static readonly ResourceKey AnyProduct = ResourceKey.For("reports.host.filter.product.any");

    /// <summary>"Category" — the social filter's panel heading where the host's reports track a product's single category.</summary>
    public static readonly ResourceKey FilterCategory = ResourceKey.For("reports.host.filter.category");

    /// <summary>"Any category" — the categories filter's unchosen tile title.</summary>
    public static readonly ResourceKey AnyCategory = ResourceKey.For("reports.host.filter.category.any");

    /// <summary>"Brand" — the single-choice brand filter's panel heading; Brand is free text in the data, so the choices come from the data rather than any ranking someone published.</summary>
    public static readonly ResourceKey FilterBrand = ResourceKey.For("reports.host.filter.brand");

    /// <summary>"Any brand" — the single-choice brand filter's unchosen tile title: caption "Brand", read word "Any" plus noun.</summary>
    public static readonly ResourceKey AnyBrand = ResourceKey.For("reports.host.filter.brand.any");

    /// <summary>"Tag" — the cosmetic-tags filter's panel heading where the host's reports track a product's labels.</summary>
    public static readonly ResourceKey FilterTag = ResourceKey.For("reports.host.filter.tag");

    /// <summary>"Any tag" — the tags filter's unchosen tile title.</summary>
    public static readonly ResourceKey AnyTag = ResourceKey.For("reports.host.filter.tag.any");

    /// <summary>"Payment" — the payment method filter's panel heading, the noun it filters by: which slice of the meeting was settled that way, so the same word walks every report that carries a settlement distribution.</summary>
    public static readonly ResourceKey FilterPaymentMethod = ResourceKey.For("reports.host.filter.payment_method");

    /// <summary>"Any method" — the payment method filter's unchosen tile title.</summary>
    public static readonly ResourceKey AnyPaymentMethod = ResourceKey.For("reports.host.filter.payment_method.any");

    /// <summary>"Sale type" — the sale type filter's panel heading: which slice of the meeting is retail, wholesale or on credit. Plural in [reports].filter_kind; [ui] sale_kind is the screens' noun.</summary>
    public static readonly ResourceKey FilterSaleType = ResourceKey.For("reports.host.filter.sale_type");

    /// <summary>"Any type" — the sale type filter's unchosen tile title.</summary>
    public static readonly ResourceKey AnySaleType = ResourceKey.For("reports.host.filter.sale_type.any");

    /// <summary>"Retail" — the retail list entry.</summary>
    public static readonly ResourceKey SaleTypeRetail = ResourceKey.For("reports.host.filter.sale_type.retail");

    /// <summary>"Wholesale" — the wholesale list entry.</summary>
    public static readonly ResourceKey SaleTypeWholesale = ResourceKey.For("reports.host.filter.sale_type.wholesale");

    /// <summary>"On credit" — the credit list entry: the sale taken against a customer that will be paid later rather than now.</summary>
    public static readonly ResourceKey SaleTypeCredit = ResourceKey.For("reports.host.filter.sale_type.credit");

    /// <summary>"Nothing matches that yet." — the filter list's search-miss line: the worklist register's word for a search with no match.</summary>
    public static readonly ResourceKey NoMatches = ResourceKey.For("reports.host.filter.no_matches");

    /// <summary>"Clear" — the filters panel's clear-this-choice tile title.</summary>
    public static readonly ResourceKey ClearChoice = ResourceKey.For("reports.host.filter.clear");

    /// <summary>"Gathering the report…" — the loading line.</summary>
    public static readonly ResourceKey Loading = ResourceKey.For("reports.host.loading");

    /// <summary>"You are not permitted to view this report." — the desk refused the request.</summary>
    public static readonly ResourceKey Refused = ResourceKey.For("reports.host.refused");

    /// <summary>"The report could not be gathered just now." — the whole request failed alongside a succeeding backlog read.</summary>
    public static readonly ResourceKey Failed = ResourceKey.For("reports.host.failed");

    /// <summary>"{0} is not projected yet." — the desk does not project this report.</summary>
    public static readonly ResourceKey NotProjected = ResourceKey.For("reports.host.not_projected");

    /// <summary>"One shift's history at most." — the compare filter's reason when no filter choice was bounded.</summary>
    public static readonly ResourceKey Bounded = ResourceKey.For("reports.host.bounded");

    /// <summary>"on {0}" — the second numbers' filter clause.</summary>
    public static readonly ResourceKey ComparedOn = ResourceKey.For("reports.host.compared_on");

    /// <summary>"made {0} at {1}" — the figures' age line, past tense.</summary>
    public static readonly ResourceKey MadeAt = ResourceKey.For("reports.host.made.at");

    /// <summary>"made {0}" — the figures' age line for report points without a real minting moment, past tense.</summary>
    public static readonly ResourceKey MadeUntimed = ResourceKey.For("reports.host.made.untimed");

    /// <summary>"Only sales since last month — older ones haven't come through yet." — the seeding edge truth line next to the numbers.</summary>
    public static readonly ResourceKey FreshnessSeeding = ResourceKey.For("reports.host.freshness.seeding");

    /// <summary>"Every entry for this month may not have synced here yet." — outside any seed window the desk still has no proof, so staleness is named without backlog claims.</summary>
    public static readonly ResourceKey FreshnessIncomplete = ResourceKey.For("reports.host.freshness.incomplete");

    /// <summary>"On this computer" — the freshness line's scope before a computer's name is known ("{0} on this computer").</summary>
    public static readonly ResourceKey ScopeThisComputer = ResourceKey.For("reports.host.scope.this_computer");

    /// <summary>"Across all computers" — "showing the figures last made" and "backlog on every computer", where the figures combined every fold in the company.</summary>
    public static readonly ResourceKey ScopeAllComputers = ResourceKey.For("reports.host.scope.all_computers");

    /// <summary>"No sales match these filters" — the filtered empty heading.</summary>
    public static readonly ResourceKey EmptyHeadingFiltered = ResourceKey.For("reports.host.empty.heading_filtered");

    /// <summary>"There were no sales {0}" — the period empty heading.</summary>
    public static readonly ResourceKey EmptyHeadingPeriod = ResourceKey.For("reports.host.empty.heading_period");

    /// <summary>"No sale matches cashier {0} {1} in this period." — the filtered empty reason.</summary>
    public static readonly ResourceKey EmptyReasonFiltered = ResourceKey.For("reports.host.empty.reason_filtered");

    /// <summary>"This period holds no sales for this store." — the period empty reason.</summary>
    public static readonly ResourceKey EmptyReasonPeriod = ResourceKey.For("reports.host.empty.reason_period");

    /// <summary>"Take the filters off" — the filtered empty action.</summary>
    public static readonly ResourceKey EmptyTakeOff = ResourceKey.For("reports.host.empty.take_off");

    /// <summary>"Show this year" — the period empty action.</summary>
    public static readonly ResourceKey EmptyShowThisYear = ResourceKey.For("reports.host.empty.show_this_year");

    /// <summary>"Open folder" — the export panel's file action chip. No question mark: the trailing "?" on the file action suggested unwritten behaviour.</summary>
    public static readonly ResourceKey ExportOpenFolder = ResourceKey.For("reports.host.export.open_folder");

    /// <summary>"Saves the whole report, not only the {count} rows shown." — the note when the screen holds only part of the report.</summary>
    public static readonly ResourceKey ExportDetailWhole = ResourceKey.For("reports.host.export.detail_whole");

    /// <summary>"Saves the {count} rows shown." — the note when every row is on screen; {count} counts the rows.</summary>
    public static readonly ResourceKey ExportDetailRows = ResourceKey.For("reports.host.export.detail_rows");

    /// <summary>"{0} saved." — the export panel's saved confirmation.</summary>
    public static readonly ResourceKey ExportSaved = ResourceKey.For("reports.host.export.saved");

    /// <summary>"No sales match these filters — there is nothing to save." — the empty-file guard's reason.</summary>
    public static readonly ResourceKey ExportNothing = ResourceKey.For("reports.host.export.nothing");

    /// <summary>"The report's folder could not be opened." — the folder opener refused.</summary>
    public static readonly ResourceKey ExportFolderRefused = ResourceKey.For("reports.host.export.folder_refused");

    /// <summary>"You are not permitted to save this report." — the desk refused the export.</summary>
    public static readonly ResourceKey ExportRefused = ResourceKey.For("reports.host.export.refused");

    /// <summary>"That file is open in Excel — close it to replace it." — the write was locked, so Excel justified the reason.</summary>
    public static readonly ResourceKey ExportLocked = ResourceKey.For("reports.host.export.locked");

    /// <summary>"The export could not be written." — the write failed.</summary>
    public static readonly ResourceKey ExportFailed = ResourceKey.For("reports.host.export.failed");

    /// <summary>"No reports yet." — the switchboard's group empty state.</summary>
    public static readonly ResourceKey NoReports = ResourceKey.For("reports.host.no_reports");
}
