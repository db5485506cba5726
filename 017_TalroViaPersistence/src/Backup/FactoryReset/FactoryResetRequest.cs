namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// One look at the factory-reset marker: its state, the request it carries, and its version.
/// </summary>
public readonly record struct FactoryResetMarkerReading(
    FactoryResetMarkerState State,
    FactoryResetRequest? Request,
    int Version);

/// <summary>
/// The recorded content of a factory-reset request.
/// </summary>
public sealed record FactoryResetRequest(
    int Version,
    DateTimeOffset CreatedAtUtc,
    Guid ActorUid,
    string ActorName,
    bool DeleteBackups,
    string LanguageCode);
