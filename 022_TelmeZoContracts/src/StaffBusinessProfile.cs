/*
 * Immutable record holding a business's identity, location, phone, admin username, status,
 * classification, onboarding time and an integer revision.
 */
using System.Text.Json;

namespace TelmeZo.Contracts;

public sealed record StaffBusinessProfile(
    string Id,
    string Name,
    string BusinessType,
    string City,
    string Province,
    string PhoneE164,
    string AdminUsername,
    BusinessStatus Status,
    BusinessClassification Classification,
    string OnboardedAt,
    int Revision);
