namespace TalroVia.Application.Settings;

// The seeded rows a business-type switch offers to remove, per kind:
//  - Categories : the categories the previous type seeded.
//  - Brands     : the previous type's seeded brands the new type does not seed.
//  - Units      : the unit codes the new type no longer declares.
//  - Templates  : the weight scale pair, when switching away from a type
//                 that seeds weighed labels.
//  - Labels     : label design presets to remove.
//  - Attributes : product attributes whose seeds differ between the two types.
public sealed record SeedRemovalRequest(
    IReadOnlyList<string> Categories,
    IReadOnlyList<string> Brands,
    IReadOnlyList<string> Units,
    IReadOnlyList<Guid> ScaleTemplateUids,
    IReadOnlyList<string> LabelDesignPresetCodes,
    IReadOnlyList<string> Attributes)
{
    /// <summary>
    /// Shared empty request; every list is empty, so IsEmpty holds for it.
    /// </summary>
    public static SeedRemovalRequest None { get; } =
        new([], [], [], [], [], []);

    /// <summary>
    /// True only when no kind has anything to remove, so a caller can skip the removal step
    /// entirely.
    /// </summary>
    public bool IsEmpty =>
        Categories.Count == 0 && Brands.Count == 0 && Units.Count == 0
        && ScaleTemplateUids.Count == 0 && LabelDesignPresetCodes.Count == 0
        && Attributes.Count == 0;
}

// `Removed` tells whether the removal ran, `Refusal` why it did not, and
// `Counts` what is still standing, per kind.
public sealed record SeedRemovalResult(
    bool Removed,
    string? Refusal,
    IReadOnlyDictionary<string, int> Counts)
{
    /// <summary>
    /// A refusal carries no counts: the dictionary is empty, not null.
    /// </summary>
    public static SeedRemovalResult Refused(string reason) =>
        new(Removed: false, Refusal: reason,
            Counts: new Dictionary<string, int>());
}
