namespace TalroVia.Persistence.Stores;

/// <summary>One stored row of a label register: the saved item's JSON and the columns kept beside it.</summary>
internal sealed record LabelRow(Guid Uid, string Body, bool IsActive, bool IsDefault, int Revision, long UpdatedAtUtc);
