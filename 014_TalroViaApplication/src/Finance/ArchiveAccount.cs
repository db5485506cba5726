namespace TalroVia.Application.Finance;

/// <summary>A request to archive the account with the given UID.</summary>
public readonly record struct ArchiveAccount(Guid AccountUid);
