namespace TalroVia.Presentation.ViewModels.Locations;

using TalroVia.Core.Editions;

/// <summary>
/// Display-only projection of one Location row for the Manage Locations
/// panel. Bindings pull pre-formatted strings from this type; the canonical
/// <see cref="TalroVia.Domain.Inventory.Location"/> stays inside the view
/// model and is consulted only at command-dispatch time via the
/// <see cref="Uid"/> projected here.
/// </summary>
/// <param name="Uid">The row's UID. Used by edit, archive, and restore commands to locate the source Location.</param>
/// <param name="Name">User-facing name. Bold in the manage table.</param>
/// <param name="Code">Short identifier shown next to the name. Empty when not set.</param>
/// <param name="Address">Postal address; empty when not captured.</param>
/// <param name="KindName">Localised name of the Location's kind.</param>
/// <param name="IsSellableFrom">True when this Location has from-now selling enabled.</param>
/// <param name="IsArchived">True when the Location is archived (editable, but not on new documents).</param>
/// <param name="IsKeptByTransfers">True when the Location is held only because in-flight stock transfers reference it.</param>
/// <param name="HeldText">The localised "held by N transfers" wording; empty when the row is not held.</param>
/// <param name="ShowEdit">True when the row exposes the Edit button.</param>
/// <param name="ShowArchive">True when the row exposes the Archive button.</param>
/// <param name="ShowRestore">True when the row exposes the Restore button.</param>
[EditionFeature(Feature.MultiLocation)]
public readonly record struct LocationRowViewModel(
    Guid Uid,
    string Name,
    string Code,
    string Address,
    string KindName,
    bool IsSellableFrom,
    bool IsArchived,
    bool IsKeptByTransfers,
    string HeldText,
    bool ShowEdit,
    bool ShowArchive,
    bool ShowRestore)
{
    /// <summary>True when the Location carries a postal address; gates the address label.</summary>
    public bool HasAddress => Address.Length > 0;
}
