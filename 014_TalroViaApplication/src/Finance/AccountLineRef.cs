namespace TalroVia.Application.Finance;

/// <summary>A reference to the source document behind one account line.</summary>
public readonly record struct AccountLineRef(int SourceType, Guid SourceUid);
