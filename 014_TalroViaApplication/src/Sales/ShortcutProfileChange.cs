namespace TalroVia.Application.Sales;

/// <summary>The overrides a role holds, with no implied order.</summary>
public readonly record struct ShortcutProfileChange(
    Guid RoleUid,
    IReadOnlyList<ShortcutOverride> Departures);
