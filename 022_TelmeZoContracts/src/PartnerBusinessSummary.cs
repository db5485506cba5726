/*
 * Immutable value-equal record of one business; EnrolledAt is kept as a string, unparsed.
 */
namespace TelmeZo.Contracts;

public sealed record PartnerBusinessSummary(
    string BusinessId,
    string Name,
    string BusinessType,
    string City,
    string Province,
    string PhoneE164,
    BusinessStatus Status,
    BusinessClassification Classification,
    string EnrolledAt);
