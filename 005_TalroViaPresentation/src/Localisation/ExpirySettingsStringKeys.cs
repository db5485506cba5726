namespace TalroVia.Presentation.Localisation;

/// <summary>
/// The expiry settings dialog's resource keys: the two rules the batch tracker rests on, in one
/// settings sheet with the save-or-cancel rule the catalogue dialog's own honours. The surface belongs to
/// the batch tracking edition.
/// </summary>
[TalroVia.Core.Editions.EditionFeature(TalroVia.Core.Editions.Feature.BatchTracking)]
public static class ExpirySettingsStringKeys
{
    // The dialog's door, in the header strip with the page's other actions.
    public static readonly ResourceKey Open = ResourceKey.For("stock.expiry_settings.open");
    /// <summary>
    /// The dialog's heading and the sentence beneath it.
    /// </summary>
    public static readonly ResourceKey Title = ResourceKey.For("stock.expiry_settings.title");
    public static readonly ResourceKey Lead = ResourceKey.For("stock.expiry_settings.lead");

    // Rule one: products whose sale asks for an expiry date.
    public static readonly ResourceKey RequiredLabel = ResourceKey.For("stock.expiry_settings.required.label");
    /// <summary>
    /// Each rule has a label and a hint, kept as separate keys.
    /// </summary>
    public static readonly ResourceKey RequiredHint = ResourceKey.For("stock.expiry_settings.required.hint");

    // Rule two: the reasons a batch may be written off with.
    public static readonly ResourceKey ReasonsLabel = ResourceKey.For("stock.expiry_settings.reasons.label");
    public static readonly ResourceKey ReasonsHint = ResourceKey.For("stock.expiry_settings.reasons.hint");
    /// <summary>
    /// The accessible name of the field a new reason is typed into.
    /// </summary>
    public static readonly ResourceKey ReasonsEntryName = ResourceKey.For("stock.expiry_settings.reasons.entry_name");
    public static readonly ResourceKey ReasonsAdd = ResourceKey.For("stock.expiry_settings.reasons.add");
    /// <summary>
    /// Shown when no reasons are listed yet.
    /// </summary>
    public static readonly ResourceKey ReasonsNone = ResourceKey.For("stock.expiry_settings.reasons.none");
    // The two kinds of refusal the entry can meet before the settings are asked: a bar in a
    // reason, and a name already in the list to any letter case.
    public static readonly ResourceKey ReasonsBadCharacter = ResourceKey.For("stock.expiry_settings.reasons.bad_character");
    /// <summary>
    /// Used for a name already in the list, whatever its letter case.
    /// </summary>
    public static readonly ResourceKey ReasonsShipped = ResourceKey.For("stock.expiry_settings.reasons.shipped");
    // What a correction to a written-off batch may be recorded against, so the shop is not surprised later.
    public static readonly ResourceKey HistoryNote = ResourceKey.For("stock.expiry_settings.history_note");

    // The sheet's own offers: keep it, or put back what was there when it opened.
    public static readonly ResourceKey Save = ResourceKey.For("stock.expiry_settings.save");
    /// <summary>
    /// Cancel puts back what was there when the sheet opened; Close is a separate key.
    /// </summary>
    public static readonly ResourceKey Cancel = ResourceKey.For("stock.expiry_settings.cancel");
    public static readonly ResourceKey Close = ResourceKey.For("stock.expiry_settings.close");
    /// <summary>
    /// The confirmation shown once a save goes through.
    /// </summary>
    public static readonly ResourceKey Saved = ResourceKey.For("stock.expiry_settings.saved");

    // ---- The refusals ------------------------------------------------
    public static readonly ResourceKey RefusedPermission = ResourceKey.For("stock.expiry_settings.refused.permission");
    /// <summary>
    /// Used when the settings are refused because this is not the coordinator.
    /// </summary>
    public static readonly ResourceKey RefusedNotCoordinator = ResourceKey.For("stock.expiry_settings.refused.not_coordinator");
    /// <summary>
    /// The fallback for any refusal not covered by the two keys above.
    /// </summary>
    public static readonly ResourceKey RefusedOther = ResourceKey.For("stock.expiry_settings.refused.other");
}
