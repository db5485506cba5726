namespace TalroVia.Persistence.Backup.FactoryReset;

/// <summary>
/// Who asked for a completed factory reset, carried from the request to the fresh store's first
/// audit row.
/// </summary>
/// <param name="ActorUid">The operator who asked, or <see cref="Guid.Empty"/> when the request named none.</param>
/// <param name="ActorName">The operator's name as the request recorded it.</param>
/// <param name="RequestedUtc">When the reset was asked for.</param>
/// <param name="DeletedBackups">Whether the reset also removed this product's own backups.</param>
public sealed record FactoryResetOrigin(
    Guid ActorUid,
    string ActorName,
    DateTimeOffset RequestedUtc,
    bool DeletedBackups);
