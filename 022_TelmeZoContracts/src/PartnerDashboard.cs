/*
 * Positional record of business counts with a schema version; the From and To period bounds are
 * plain strings.
 */
namespace TelmeZo.Contracts;
public sealed record PartnerDashboard(
    int SchemaVersion,
    string From,
    string To,
    int TotalBusinessesEnrolled,
    int LeadCount,
    int ClientCount,
    int ActiveCount,
    int SuspendedCount,
    int ChurnedCount,
    int EnrolledInPeriod);
