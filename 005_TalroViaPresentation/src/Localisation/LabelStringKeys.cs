using TalroVia.Domain.Catalog;

namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every catalogue key the label designer's settings ask for, written down once, so a question
/// draws whichever words the session's interface language has.
/// </summary>
/// <remarks>
/// <para><see cref="RunName"/>, the recommended name a run is filled with the moment the sheet
/// opens, and the captions of the settings the catalogue register names.</para>
///
/// <para>These keys sit outside the <see cref="StringCatalog"/> partial classes deliberately: a
/// window names them, and <see cref="ShelfLabelLayout"/> captions an element with the same
/// words, so the catalogue, not a window's literal, is what both read.</para>
/// </remarks>
public static class LabelStringKeys
{
    // ── A label's own name, recommended on the sheet that prints it ──

    /// <remarks>
    /// The sheet opens filled with a name for the run, so nobody has to type one.
    /// </remarks>
    public static readonly ResourceKey RunName = ResourceKey.For("labels.run-name");

    // ── The built-in captions ───────────────────────

    // A label's wording: each is a separate thing on the sticker, drawn as the words it
    // prints rather than a field's name.

    public static readonly ResourceKey CaptionMrp = ResourceKey.For("label.caption.mrp");
    /// <summary>
    /// All caption keys share the prefix "label.caption", while the run name uses "labels".
    /// </summary>
    public static readonly ResourceKey CaptionBatch = ResourceKey.For("label.caption.batch");
    public static readonly ResourceKey CaptionExpiry = ResourceKey.For("label.caption.expiry");
    public static readonly ResourceKey CaptionManufactured = ResourceKey.For("label.caption.mfg");
    public static readonly ResourceKey CaptionSku = ResourceKey.For("label.caption.sku");

    /// <remarks>
    /// The caption above a warranty.
    /// </remarks>
    public static readonly ResourceKey CaptionWarranty = ResourceKey.For("label.caption.warranty");
    /// <summary>
    /// Phone and brand follow the product-fact captions as further sticker wording.
    /// </summary>
    public static readonly ResourceKey CaptionPhone = ResourceKey.For("label.caption.phone");
    public static readonly ResourceKey CaptionBrand = ResourceKey.For("label.caption.brand");

    /// <remarks>
    /// The three words above an offer's two prices and its window.
    /// </remarks>
    public static readonly ResourceKey CaptionWas = ResourceKey.For("label.promotion.caption.was");
    /// <summary>
    /// These three read as one line above an offer: old price, new price, end of the offer.
    /// </summary>
    public static readonly ResourceKey CaptionNow = ResourceKey.For("label.promotion.caption.now");
    public static readonly ResourceKey CaptionUntil = ResourceKey.For("label.promotion.caption.until");

    /// <remarks>
    /// What an absent promotion region draws when its absence is allowed.
    /// </remarks>
    public static readonly ResourceKey PromotionOff = ResourceKey.For("label.promotion.off");

    /// <remarks>
    /// A weighed product's four weighing words. A caption, so one edit changes
    /// every weighed item.
    /// </remarks>
    public static readonly ResourceKey WeighedNet = ResourceKey.For("label.weighed.net");
    /// <summary>
    /// The weighed keys drop word breaks, as in "perkg" and "bestbefore", and a catalogue entry
    /// must spell them the same way.
    /// </summary>
    public static readonly ResourceKey WeighedPerKg = ResourceKey.For("label.weighed.perkg");
    public static readonly ResourceKey WeighedPacked = ResourceKey.For("label.weighed.packed");
    public static readonly ResourceKey WeighedBestBefore = ResourceKey.For("label.weighed.bestbefore");

    /// <remarks>
    /// A warranty's unit, read against the number the product states.
    /// </remarks>
    public static readonly ResourceKey WarrantyDays = ResourceKey.For("label.warranty.days");
    /// <summary>
    /// The product supplies the number and these give only its unit, so a plural form has to be in
    /// the catalogue entry.
    /// </summary>
    public static readonly ResourceKey WarrantyMonths = ResourceKey.For("label.warranty.months");
    public static readonly ResourceKey WarrantyYears = ResourceKey.For("label.warranty.years");
}
