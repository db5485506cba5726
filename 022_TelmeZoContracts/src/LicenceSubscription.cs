/*
 * Holds a licence subscription code, its paid-until text and grace days.
 */
namespace TelmeZo.Contracts;

public sealed record LicenceSubscription(
    LicenceSubscriptionCode Code,
    string PaidUntil,
    int GraceDays);
