/*
 * Immutable value record of a device finding on a line; OtherConflictUid is Guid.Empty unless a
 * second conflict is given.
 */
namespace TalroVia.Domain.Procurement;

public readonly record struct DeviceFinding(
    int Line, int Device, int Verdict, string Code,
    Guid ConflictUid, Guid OtherConflictUid = default);
