/*
 * Holds one static readonly ResourceKey for each string on the invoice setup screen, built once
 * from dotted strings under setup.invoice. The groups follow the screen: the design card with its
 * preview, picker and compare view, then the printed parts and their order, the logo, the storage
 * folder, and the sample invoice. Several groups reuse a label, explanation and synonyms trio, and
 * most printed parts pair a base key with a .summary key. Field names and key strings are set
 * separately.
 */
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every string the Setup › Invoice screen shows, named once.
/// </summary>
public static class SetupInvoiceStringKeys
{
    // ── Design ──────────────────────────────────────────────────────────────
    public static readonly ResourceKey CardDesign = ResourceKey.For("setup.invoice.card.design");

    /// <summary>
    /// NextInvoice is declared in the design section, but its key has no card or design segment.
    /// </summary>
    public static readonly ResourceKey NextInvoice = ResourceKey.For("setup.invoice.next_invoice");

    public static readonly ResourceKey CardPreview = ResourceKey.For("setup.invoice.card.preview");

    // preview artefact
    public static readonly ResourceKey PreviewPaper = ResourceKey.For("setup.invoice.preview.paper");
    /// <summary>
    /// The preview keys cover the paper, tag, note, a failed case and image_name.
    /// </summary>
    public static readonly ResourceKey PreviewTag = ResourceKey.For("setup.invoice.preview.tag");
    public static readonly ResourceKey PreviewNote = ResourceKey.For("setup.invoice.preview.note");
    public static readonly ResourceKey PreviewFailed = ResourceKey.For("setup.invoice.preview.failed");
    public static readonly ResourceKey PreviewImageName = ResourceKey.For("setup.invoice.preview.image_name");

    // design picker
    public static readonly ResourceKey DesignLabel = ResourceKey.For("setup.invoice.design.label");
    /// <summary>
    /// The design picker uses the same label, explanation and synonyms trio as the logo and folder
    /// settings below.
    /// </summary>
    public static readonly ResourceKey DesignExplanation = ResourceKey.For("setup.invoice.design.explanation");
    public static readonly ResourceKey DesignSynonyms = ResourceKey.For("setup.invoice.design.synonyms");
    public static readonly ResourceKey DesignName = ResourceKey.For("setup.invoice.design.name");
    /// <summary>
    /// Each design option has a name key and a line key, for standard and compact. A third design
    /// would need both keys.
    /// </summary>
    public static readonly ResourceKey StandardName = ResourceKey.For("setup.invoice.design.standard.name");
    public static readonly ResourceKey StandardLine = ResourceKey.For("setup.invoice.design.standard.line");
    public static readonly ResourceKey CompactName = ResourceKey.For("setup.invoice.design.compact.name");
    public static readonly ResourceKey CompactLine = ResourceKey.For("setup.invoice.design.compact.line");
    public static readonly ResourceKey DesignNote = ResourceKey.For("setup.invoice.design.note");

    /// <summary>
    /// The compare link key is kept apart from the compare view's heading, back, chosen and note
    /// keys.
    /// </summary>
    public static readonly ResourceKey CompareLink = ResourceKey.For("setup.invoice.compare.link");

    public static readonly ResourceKey CompareHeading = ResourceKey.For("setup.invoice.compare.heading");
    public static readonly ResourceKey CompareBack = ResourceKey.For("setup.invoice.compare.back");
    public static readonly ResourceKey CompareChosen = ResourceKey.For("setup.invoice.compare.chosen");
    public static readonly ResourceKey CompareNote = ResourceKey.For("setup.invoice.compare.note");

    // ── Show these, and in what order ────────────────────────────────────────
    public static readonly ResourceKey PrintsHeading = ResourceKey.For("setup.invoice.prints.heading");
    /// <summary>
    /// The prints group has a heading, an order key and a note, plus a separate logo_note.
    /// </summary>
    public static readonly ResourceKey PrintsOrder = ResourceKey.For("setup.invoice.prints.order");
    public static readonly ResourceKey PrintsNote = ResourceKey.For("setup.invoice.prints.note");

    public static readonly ResourceKey PrintsLogoNote = ResourceKey.For("setup.invoice.prints.logo_note");

    // ── The invoice's parts ──────────────────────────────────────────────────
    public static readonly ResourceKey PartLogo = ResourceKey.For("setup.invoice.part.logo");
    /// <summary>
    /// The logo options hang off part.logo as extra segments: beside, small, off and none.
    /// </summary>
    public static readonly ResourceKey PartLogoBeside = ResourceKey.For("setup.invoice.part.logo.beside");
    public static readonly ResourceKey PartLogoSmall = ResourceKey.For("setup.invoice.part.logo.small");
    public static readonly ResourceKey PartLogoOff = ResourceKey.For("setup.invoice.part.logo.off");
    public static readonly ResourceKey PartLogoNone = ResourceKey.For("setup.invoice.part.logo.none");
    public static readonly ResourceKey PartShop = ResourceKey.For("setup.invoice.part.shop");
    /// <summary>
    /// Most parts pair a base key with a .summary key. The shop part also has .compact, and the
    /// words part has .on and .off instead of a summary.
    /// </summary>
    public static readonly ResourceKey PartShopSummary = ResourceKey.For("setup.invoice.part.shop.summary");
    public static readonly ResourceKey PartShopCompact = ResourceKey.For("setup.invoice.part.shop.compact");
    public static readonly ResourceKey PartDetails = ResourceKey.For("setup.invoice.part.details");
    public static readonly ResourceKey PartDetailsSummary = ResourceKey.For("setup.invoice.part.details.summary");
    public static readonly ResourceKey PartBillTo = ResourceKey.For("setup.invoice.part.bill_to");
    public static readonly ResourceKey PartBillToSummary = ResourceKey.For("setup.invoice.part.bill_to.summary");
    public static readonly ResourceKey PartItems = ResourceKey.For("setup.invoice.part.items");
    public static readonly ResourceKey PartItemsSummary = ResourceKey.For("setup.invoice.part.items.summary");
    public static readonly ResourceKey PartTotals = ResourceKey.For("setup.invoice.part.totals");
    public static readonly ResourceKey PartTotalsSummary = ResourceKey.For("setup.invoice.part.totals.summary");
    public static readonly ResourceKey PartPayment = ResourceKey.For("setup.invoice.part.payment");
    public static readonly ResourceKey PartPaymentSummary = ResourceKey.For("setup.invoice.part.payment.summary");
    public static readonly ResourceKey PartWords = ResourceKey.For("setup.invoice.part.words");

    /// <summary>
    /// PartWordsOn and PartWordsOff are the two states of the words part.
    /// </summary>
    public static readonly ResourceKey PartWordsOn = ResourceKey.For("setup.invoice.part.words.on");
    public static readonly ResourceKey PartWordsOff = ResourceKey.For("setup.invoice.part.words.off");

    public static readonly ResourceKey PartFoot = ResourceKey.For("setup.invoice.part.foot");
    public static readonly ResourceKey PartFootSummary = ResourceKey.For("setup.invoice.part.foot.summary");

    // ── Your own logo ────────────────────────────────────────────────────────
    public static readonly ResourceKey LogoLabel = ResourceKey.For("setup.invoice.logo.label");
    /// <summary>
    /// The logo setting has label, explanation and synonyms keys.
    /// </summary>
    public static readonly ResourceKey LogoExplanation = ResourceKey.For("setup.invoice.logo.explanation");
    public static readonly ResourceKey LogoSynonyms = ResourceKey.For("setup.invoice.logo.synonyms");

    // ── Where your bills are stored ──────────────────────────────────────────
    public static readonly ResourceKey CardFolder = ResourceKey.For("setup.invoice.folder.card");
    /// <summary>
    /// CardFolder's key is folder.card, which reverses the card.&lt;name&gt; order used by
    /// CardDesign and CardPreview.
    /// </summary>
    public static readonly ResourceKey FolderLabel = ResourceKey.For("setup.invoice.folder.label");
    public static readonly ResourceKey FolderExplanation = ResourceKey.For("setup.invoice.folder.explanation");
    public static readonly ResourceKey FolderSynonyms = ResourceKey.For("setup.invoice.folder.synonyms");
    public static readonly ResourceKey FolderBrowse = ResourceKey.For("setup.invoice.folder.browse");
    public static readonly ResourceKey FolderBoxName = ResourceKey.For("setup.invoice.folder.box_name");
    public static readonly ResourceKey FolderNote = ResourceKey.For("setup.invoice.folder.note");
    /// <summary>
    /// empty_note and fallback_note are separate from FolderNote, so each folder case has its own
    /// wording.
    /// </summary>
    public static readonly ResourceKey FolderEmptyNote = ResourceKey.For("setup.invoice.folder.empty_note");
    public static readonly ResourceKey FolderFallbackNote = ResourceKey.For("setup.invoice.folder.fallback_note");

    // ── Sample invoice ───────────────────────────────────────────────────────
    public static readonly ResourceKey SampleButton = ResourceKey.For("setup.invoice.sample.button");

    /// <summary>
    /// The sample invoice has opened and failed outcome keys, followed by keys for the sample's own
    /// content.
    /// </summary>
    public static readonly ResourceKey SampleOpened = ResourceKey.For("setup.invoice.sample.opened");
    public static readonly ResourceKey SampleFailed = ResourceKey.For("setup.invoice.sample.failed");
    public static readonly ResourceKey SampleBand = ResourceKey.For("setup.invoice.sample.band");
    public static readonly ResourceKey SampleCustomer = ResourceKey.For("setup.invoice.sample.customer");
    public static readonly ResourceKey SampleAddress = ResourceKey.For("setup.invoice.sample.address");
    /// <summary>
    /// The customer and address keys each have a _mobile variant alongside the plain one.
    /// </summary>
    public static readonly ResourceKey SampleCustomerMobile = ResourceKey.For("setup.invoice.sample.customer_mobile");
    public static readonly ResourceKey SampleAddressMobile = ResourceKey.For("setup.invoice.sample.address_mobile");
    public static readonly ResourceKey SamplePayment = ResourceKey.For("setup.invoice.sample.payment");
    public static readonly ResourceKey SampleCard = ResourceKey.For("setup.invoice.sample.card");
    /// <summary>
    /// NotMainComputer sits directly under setup.invoice, outside the sample group.
    /// </summary>
    public static readonly ResourceKey NotMainComputer = ResourceKey.For("setup.invoice.not_main_computer");
}
