namespace TalroVia.Application.Tax;

/// <summary>
/// What the first-run seeding admitted in one pass — counts only, so a host can log the
/// outcome as one line without reaching into the store.
/// </summary>
/// <param name="ComponentsAdded">Rates newly admitted on this pass.</param>
/// <param name="GroupsAdded">Sets newly admitted on this pass.</param>
/// <param name="AlreadyPresent">Rows skipped because they were already present.</param>
public readonly record struct TaxSeedResult(
    int ComponentsAdded, int GroupsAdded, int AlreadyPresent);
