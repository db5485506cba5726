using TalroVia.Core.Editions;

namespace TalroVia.Presentation.Localisation;

/// <summary>The second batch of the window's self-descriptions and bundled-sample words:
/// the hint that tells a continuous roll
/// what its gaps are for, the paper-kind option's own note where it is chosen, the sample
/// strings' "built-in sample" homes, and the search-target entries that find the window's
/// fields with its words.</summary>
[EditionFeature(Feature.BarcodeLabels)]
public static class BarcodeLabelsWrapUpStringKeys
{
    /// <summary>ONE line under the labels group (the Reports sentence rule):
    /// it decides what to type in those fields AND how a row counts — Algorithm 3 holds the
    /// order, set and quantities, wraps each label as one card and lets the MOST LABELS search decide the
    /// cut:
    ///   One label           — no rule: a wrapped label half a metre long is not runway
    ///                         leader and not tail, it is the LABEL, and the left field is its
    ///                         length. Few pages, long labels.
    ///   Gap beside a label  — a minimum leader on the metre, then the StockCards rule: prefer
    ///                         the card about twenty labels long, but keep four cards before any
    ///                         longer card. Many pages, short labels.
    ///   Tail after a label  — the tail of a label issued later is run-length quantity
    ///                         arithmetic, owned by the newest-first philosophy.</summary>
    public static readonly ResourceKey ContinuousRollHint = ResourceKey.For("barcode-labels.hint.continuous_roll");

    /// <summary>The note CARD of the paper-kind pick, beneath "Continuous roll": the roll
    /// stock's gaps must be high, not the line's own.</summary>
    public static readonly ResourceKey PaperContinuousNote = ResourceKey.For("barcode-labels.hint.paper_continuous");

    /// <summary>No nickname on the bundled small-clothing sample; the name is the
    /// catalogue's clear wording.</summary>
    public static readonly ResourceKey SampleShortName = ResourceKey.For("barcode-labels.sample.short_name");

    /// <summary>The List surface's FIRST result, ABOVE the stock view's quantity cards:
    /// every listed product under the window's own wrap options — DIFFERENT paper, SEVERAL
    /// outcomes, so the verdict the quantities lead with cannot close it.</summary>
    public static readonly ResourceKey ListPrintLabels = ResourceKey.For("barcode-labels.list.print_labels");

    /// <summary>Find the window: its screen row ("Print labels", selected by default — its
    /// own more-menu one tap away), its button, the labels list of Goods received #123, and
    /// the three data sources. Synonyms: the macro's word and Sales' for a goods receipt.</summary>
    public static readonly ResourceKey SearchPrintLabels = ResourceKey.For("barcode-labels.search.print_labels.label");
    /// <summary>
    /// Each search entry is a triple of label, text and synonyms; add all three keys together when
    /// adding an entry.
    /// </summary>
    public static readonly ResourceKey SearchPrintLabelsText = ResourceKey.For("barcode-labels.search.print_labels.text");
    public static readonly ResourceKey SearchPrintLabelsSynonyms = ResourceKey.For("barcode-labels.search.print_labels.synonyms");
    /// <summary>
    /// Each triple's key stem is shared across its three parts and ends in .label, .text or
    /// .synonyms.
    /// </summary>
    public static readonly ResourceKey SearchPrintSources = ResourceKey.For("barcode-labels.search.print_sources.label");
    public static readonly ResourceKey SearchPrintSourcesText = ResourceKey.For("barcode-labels.search.print_sources.text");
    public static readonly ResourceKey SearchPrintSourcesSynonyms = ResourceKey.For("barcode-labels.search.print_sources.synonyms");
    public static readonly ResourceKey SearchPrintA4 = ResourceKey.For("barcode-labels.search.print_a4.label");
    public static readonly ResourceKey SearchPrintA4Text = ResourceKey.For("barcode-labels.search.print_a4.text");
    public static readonly ResourceKey SearchPrintA4Synonyms = ResourceKey.For("barcode-labels.search.print_a4.synonyms");

    /// <summary>The mockup sheet's own entry: the label sized on its printer, then the
    /// EXACT artwork the A4 path would hold, set in the page it would occupy — or the run's
    /// first page, when it holds several. An action, not a destination (its
    /// "Preview" verb stays lightly suggestive, a chip pill, never navigable): it is
    /// the window's first answer to "will this get it out". So its fallbacks use the window's
    /// find vocabulary only — "find the window by the stock it prints it onto" — never the
    /// browser's settings/appearance topics: this answer has no settings, and leading with
    /// "Appearance" carried the browse vocabulary's ghost into DE/IT/PT.</summary>
    public static readonly ResourceKey SearchPrintTest = ResourceKey.For("barcode-labels.search.print_test.label");
    /// <summary>
    /// The remaining search triples follow the same label, text and synonyms pattern.
    /// </summary>
    public static readonly ResourceKey SearchPrintTestText = ResourceKey.For("barcode-labels.search.print_test.text");
    public static readonly ResourceKey SearchPrintTestSynonyms = ResourceKey.For("barcode-labels.search.print_test.synonyms");
    /// <summary>
    /// Design-list search entries: list, new and size, each as its own triple.
    /// </summary>
    public static readonly ResourceKey SearchDesignsList = ResourceKey.For("barcode-labels.search.designs_list.label");
    public static readonly ResourceKey SearchDesignsListText = ResourceKey.For("barcode-labels.search.designs_list.text");
    public static readonly ResourceKey SearchDesignsListSynonyms = ResourceKey.For("barcode-labels.search.designs_list.synonyms");
    public static readonly ResourceKey SearchDesignsNew = ResourceKey.For("barcode-labels.search.designs_new.label");
    public static readonly ResourceKey SearchDesignsNewText = ResourceKey.For("barcode-labels.search.designs_new.text");
    public static readonly ResourceKey SearchDesignsNewSynonyms = ResourceKey.For("barcode-labels.search.designs_new.synonyms");
    public static readonly ResourceKey SearchDesignsSize = ResourceKey.For("barcode-labels.search.designs_size.label");
    public static readonly ResourceKey SearchDesignsSizeText = ResourceKey.For("barcode-labels.search.designs_size.text");
    public static readonly ResourceKey SearchDesignsSizeSynonyms = ResourceKey.For("barcode-labels.search.designs_size.synonyms");

    /// <summary>The design list's categorised entry: the sizes
    /// grouped by the store's own category — find "price tag" with the sales words.</summary>
    public static readonly ResourceKey SearchDesignsCategories = ResourceKey.For("barcode-labels.search.designs_categories.label");
    /// <summary>
    /// The text and synonyms of the categories entry.
    /// </summary>
    public static readonly ResourceKey SearchDesignsCategoriesText = ResourceKey.For("barcode-labels.search.designs_categories.text");
    public static readonly ResourceKey SearchDesignsCategoriesSynonyms = ResourceKey.For("barcode-labels.search.designs_categories.synonyms");
}
