/*
 * Immutable record of a serial identifier with its After and Before strings, compared by value.
 */
namespace TalroVia.Domain.Procurement;

public sealed record DeviceIntaked(Guid SerialUid, string After, string Before);
