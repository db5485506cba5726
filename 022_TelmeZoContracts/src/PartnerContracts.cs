/*
 * Immutable records for partner enrollment and partner attribution requests and responses.
 */
namespace TelmeZo.Contracts;
public sealed record PartnerAttribution(string PartnerStaffId, string EnrolledAt,
string AssignedBy, int Revision);
public sealed record PartnerEnrollmentRequest(string BusinessId);
public sealed record PartnerEnrollmentResponse(
int SchemaVersion, string BusinessId, PartnerAttribution Attribution);
/// <summary>
/// Reason is optional and is null when a caller omits it.
/// </summary>
public sealed record PartnerAttributionRequest(string PartnerStaffId,
int ExpectedAttributionRevision, string? Reason = null);
