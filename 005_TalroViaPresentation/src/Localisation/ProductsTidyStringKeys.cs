/*
 * Holds the wording keys for the product tidy-up screens as static readonly ResourceKey fields
 * built by ResourceKey.For, with no logic or shared state. Most literals sit under
 * "products.tidy.", but the class also holds one "products.chip." key, four "products.filter."
 * keys for the added-by filter and one "alertcentre." key. Unlike ProductsStringKeys, these
 * literals join words with underscores.
 */
namespace TalroVia.Presentation.Localisation;

/// <summary>
/// Every piece of wording the tidy-up screens use, in one place.
/// </summary>
public static class ProductsTidyStringKeys
{
    // Shown by a "Never stocked" chip so its badge is not the only thing explaining it.
    public static readonly ResourceKey ChipNeverStocked =
        ResourceKey.For("products.chip.never_stocked");

    public static readonly ResourceKey Note = ResourceKey.For("products.tidy.note");
    /// <summary>
    /// Move and Archive each have a Plain twin with its own literal, so the two forms can be worded
    /// differently.
    /// </summary>
    public static readonly ResourceKey MovePlain = ResourceKey.For("products.tidy.move_plain");
    public static readonly ResourceKey Move = ResourceKey.For("products.tidy.move");
    public static readonly ResourceKey ArchivePlain = ResourceKey.For("products.tidy.archive_plain");
    public static readonly ResourceKey Archive = ResourceKey.For("products.tidy.archive");
    /// <summary>
    /// BarNote and ClientNote are separate keys under "products.tidy.".
    /// </summary>
    public static readonly ResourceKey BarNote = ResourceKey.For("products.tidy.bar_note");
    public static readonly ResourceKey ClientNote = ResourceKey.For("products.tidy.client_note");
    public static readonly ResourceKey Title = ResourceKey.For("products.tidy.title");
    public static readonly ResourceKey Intro = ResourceKey.For("products.tidy.intro");
    public static readonly ResourceKey MoveCardTitle = ResourceKey.For("products.tidy.move_card_title");
    public static readonly ResourceKey MoveCardText = ResourceKey.For("products.tidy.move_card_text");
    public static readonly ResourceKey ArchiveCardTitle = ResourceKey.For("products.tidy.archive_card_title");
    public static readonly ResourceKey ArchiveCardText = ResourceKey.For("products.tidy.archive_card_text");
    /// <summary>
    /// CheckNothingDeleted and CheckAudited are two separate keys.
    /// </summary>
    public static readonly ResourceKey CheckNothingDeleted = ResourceKey.For("products.tidy.check_nothing_deleted");
    public static readonly ResourceKey CheckAudited = ResourceKey.For("products.tidy.check_audited");
    /// <summary>
    /// There are three confirm keys, one for both actions and one for each alone.
    /// </summary>
    public static readonly ResourceKey ConfirmBoth = ResourceKey.For("products.tidy.confirm_both");
    public static readonly ResourceKey ConfirmMove = ResourceKey.For("products.tidy.confirm_move");
    public static readonly ResourceKey ConfirmArchive = ResourceKey.For("products.tidy.confirm_archive");
    /// <summary>
    /// Cancel shares its field name with ProductsStringKeys.Cancel, but its literal is
    /// "products.tidy.cancel".
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("products.tidy.cancel");
    public static readonly ResourceKey DialogName = ResourceKey.For("products.tidy.dialog_name");
    /// <summary>
    /// Result has four variants: left alone, refused, not main and failed, each with its own
    /// literal.
    /// </summary>
    public static readonly ResourceKey Result = ResourceKey.For("products.tidy.result");
    public static readonly ResourceKey ResultLeftAlone = ResourceKey.For("products.tidy.result_left_alone");
    public static readonly ResourceKey ResultRefused = ResourceKey.For("products.tidy.result_refused");
    public static readonly ResourceKey ResultNotMain = ResourceKey.For("products.tidy.result_not_main");
    public static readonly ResourceKey ResultFailed = ResourceKey.For("products.tidy.result_failed");

    // The register's "added by" filter.
    public static readonly ResourceKey AddedBy = ResourceKey.For("products.filter.added_by");
    public static readonly ResourceKey AddedByUnknown = ResourceKey.For("products.filter.added_by_unknown");
    public static readonly ResourceKey AddedByRemove = ResourceKey.For("products.filter.added_by_remove");
    /// <summary>
    /// AddedByUnavailable is the last of the four "products.filter.added_by" keys. The keys after
    /// it return to "products.tidy.".
    /// </summary>
    public static readonly ResourceKey AddedByUnavailable = ResourceKey.For("products.filter.added_by_unavailable");
    public static readonly ResourceKey WhatHeader = ResourceKey.For("products.tidy.what_header");
    public static readonly ResourceKey WhatMove = ResourceKey.For("products.tidy.what_move");
    public static readonly ResourceKey WhatArchive = ResourceKey.For("products.tidy.what_archive");
    public static readonly ResourceKey ActivityHeader = ResourceKey.For("products.tidy.activity_header");
    public static readonly ResourceKey ActivityCreated = ResourceKey.For("products.tidy.activity_created");
    public static readonly ResourceKey ActivityHistory = ResourceKey.For("products.tidy.activity_history");
    public static readonly ResourceKey ActivityEdited = ResourceKey.For("products.tidy.activity_edited");
    public static readonly ResourceKey ActivityPriceList = ResourceKey.For("products.tidy.activity_price_list");
    public static readonly ResourceKey ActivityPromotion = ResourceKey.For("products.tidy.activity_promotion");
    /// <summary>
    /// ActivitySeparator is a key of its own, so the text between activity entries can differ per
    /// language.
    /// </summary>
    public static readonly ResourceKey ActivitySeparator = ResourceKey.For("products.tidy.activity_separator");
    /// <summary>
    /// FixViewNeverStocked is the only literal here outside "products.", under "alertcentre.fix.".
    /// </summary>
    public static readonly ResourceKey FixViewNeverStocked = ResourceKey.For("alertcentre.fix.view_never_stocked");
}
