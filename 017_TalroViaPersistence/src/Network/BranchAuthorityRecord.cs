namespace TalroVia.Persistence.Network;

/// <summary>
/// One Branch authority certificate, as the schema holds it.
/// The store hands records back as this type so a read never leaks the
/// SQLite row it came from.
/// </summary>
public sealed record BranchAuthorityRecord(
    Guid Uid,
    Guid BranchUid,
    string Subject,
    byte[] Certificate,
    byte[] Serial,
    DateTimeOffset NotBefore,
    DateTimeOffset NotAfter);
