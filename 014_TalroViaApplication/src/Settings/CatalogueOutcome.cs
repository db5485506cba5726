namespace TalroVia.Application.Settings;

/// <summary>What the command did with a catalogue, in terms the window can phrase.</summary>
public readonly record struct CatalogueOutcome(
    IReadOnlyList<string> CategoriesAdded,
    IReadOnlyList<string> BrandsAdded,
    int AlreadyPresent,
    bool Permitted,
    bool NotCoordinator = false)
{
    /// <summary>
    /// An outcome where nothing was added and nothing was already present, with the action allowed
    /// and NotCoordinator left false.
    /// </summary>
    public static CatalogueOutcome Nothing { get; } = new([], [], 0, Permitted: true);
}
