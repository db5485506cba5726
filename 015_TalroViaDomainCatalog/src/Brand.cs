namespace TalroVia.Domain.Catalog;

/// <summary>
/// A product brand — the research's brand & manufacturer master: the 'Brand' free-text
/// label becomes a real referenced record. A manufacturer-owned brand and a label-only private
/// brand are both a row here (<c>v1_0_13__brand_manufacturer_master.sql</c>).
/// </summary>
/// <remarks>
/// The design's <c>v_brand</c> (the v1.1 rename of <c>v_manufacturer</c>, which carried only
/// name + website + enabled and no country column — the design's own comment,
/// <c>v1_1_00__phase_4_discrete.sql:10-16,4059-4061</c>) carries the minimum from the design,
/// adapted: <c>Uid</c> → <c>v_brand.id_brand</c>; <c>Name</c> → <c>value_brand_label</c> (English);
/// <c>NameUrdu</c> → <c>value_brand_label_secondary</c> (the <c>_secondary</c> locale convention
/// <c>v_imex_product_description</c> uses; rendered alongside the English
/// name); <c>IsArchived</c> → <c>value_brand_archived</c> (archived, not deleted, once
/// it is on a product).
/// <para><b>Deliberately deferred from the design's column inventory:</b> description and country —
/// the research's brand record lists both, but the design's table simply never gained them
/// (<c>v_manufacturer</c>: name + website only), so carrying them needs a new migration (no junction
/// half — brand is single-valued, "one brand may own several products"). Retention and
/// origin-marking (Customs-style) ride with the discrete configuration, which adds
/// the <c>holding_brand_config</c> singleton.</para></remarks>
/// <param name="Uid">The design's <c>id_brand</c>.</param>
/// <param name="Name">The design's <c>value_brand_label</c> — the English name. Required.</param>
/// <param name="NameUrdu">The design's <c>value_brand_label_secondary</c> — the Urdu name shown
/// alongside the English name (<c>v_imex_product_description</c> precedent).</param>
/// <param name="IsArchived">The design's <c>value_brand_archived</c> — archived, not deleted, once
/// the brand is on a product.</param>
public sealed record Brand(
    Guid Uid,
    string Name,
    string NameUrdu,
    bool IsArchived = false);
