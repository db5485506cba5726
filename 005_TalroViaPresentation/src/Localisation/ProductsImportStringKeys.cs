namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The products import view's own chrome, <c>products.import.*</c> - slice 85, the
/// region the settings-to-data doors land in and the wizard's two exits. The spreadsheet
/// and the physical-stock count ride <see cref="TransferStringKeys"/>, their wording
/// shared with the catalogue pack. English stays the last-resort fallback, in the
/// resource strings file.
/// </summary>
public static class ProductsImportStringKeys
{
    // ---- The landing ---------------------------------------------------------
    public static readonly ResourceKey LandingHeading = ResourceKey.For("products.import.landing.heading");

    /// <summary>"Pick one from Data Import on Home"</summary>
    public static readonly ResourceKey LandingLine = ResourceKey.For("products.import.landing.line");

    // ---- The leave ---------------------------------------------------------
    /// <summary>"Leave the import?" - the title, and the confirm button's own label.</summary>
    public static readonly ResourceKey WizardLeave = ResourceKey.For("products.import.wizard.leave");

    /// <summary>"Leave the import?" - {0} is the file's name.</summary>
    public static readonly ResourceKey WizardLeaveName = ResourceKey.For("products.import.wizard.leave_name");

    // ---- The checked file ---------------------------------------------------
    public static readonly ResourceKey GoodUnitsLead = ResourceKey.For("products.import.good.units_lead");

    /// <summary>"The products - until then, a pieces). {0} is the product's NAME the shopkeeper wrote."</summary>
    public static readonly ResourceKey GoodUnitsText = ResourceKey.For("products.import.good.units_text");

    /// <summary>
    /// Each Lead/Text pair renders as one sentence, a bold lead and then its text, so the two keys
    /// are translated together.
    /// </summary>
    public static readonly ResourceKey GoodStockLead = ResourceKey.For("products.import.good.stock_lead");

    /// <summary>"minutes). It never overwrites counted stock - those are different files."</summary>
    public static readonly ResourceKey GoodStockText = ResourceKey.For("products.import.good.stock_text");

    // ---- The recent-journeys section -----------------------------------------
    public static readonly ResourceKey RecentHeading = ResourceKey.For("products.import.recent.heading");
    /// <summary>
    /// RecentEmpty and RecentLoading replace the recent list while it has nothing to show.
    /// </summary>
    public static readonly ResourceKey RecentEmpty = ResourceKey.For("products.import.recent.empty");
    public static readonly ResourceKey RecentLoading = ResourceKey.For("products.import.recent.loading");
    public static readonly ResourceKey RecentOrderLabel = ResourceKey.For("products.import.recent.order_label");
    public static readonly ResourceKey RecentOrderNewest = ResourceKey.For("products.import.recent.order_newest");
    public static readonly ResourceKey RecentOrderOldest = ResourceKey.For("products.import.recent.order_oldest");

    // ---- The search aliases the doors answer to ----------------------------
    public static readonly ResourceKey SearchImport = ResourceKey.For("products.import.search.import");

    /// <summary>"bring in fill add stock csv excel spreadsheet file"</summary>
    public static readonly ResourceKey SearchImportText = ResourceKey.For("products.import.search.import_text");

    /// <summary>
    /// Each Search* title has a matching *Text key of space-separated words that the door's search
    /// matches against; translators should keep it a word list, not a sentence.
    /// </summary>
    public static readonly ResourceKey SearchTemplate = ResourceKey.For("products.import.search.template");

    /// <summary>"blank empty spreadsheet download save columns example"</summary>
    public static readonly ResourceKey SearchTemplateText = ResourceKey.For("products.import.search.template_text");

    /// <summary>
    /// The recent door answers to failure words, so a failed import can be found by searching for
    /// it.
    /// </summary>
    public static readonly ResourceKey SearchRecent = ResourceKey.For("products.import.search.recent");

    /// <summary>"problem failed rejected needs fixing"</summary>
    public static readonly ResourceKey SearchRecentText = ResourceKey.For("products.import.search.recent_text");
}
