using TalroVia.Core.Auditing;

namespace TalroVia.Application.Catalog;

/// <summary>
/// One audit row of a product, its before and after values carried as <c>key=value;</c> text,
/// so a timeline reads them without a whole-object round-trip.
/// </summary>
public sealed record ProductAuditRow(DateTimeOffset At, Guid UserUid, AuditAction Action, string Before, string After);
