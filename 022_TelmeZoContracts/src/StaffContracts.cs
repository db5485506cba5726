using System.Text.Json.Serialization;
namespace TelmeZo.Contracts;
/// <summary>Replace the business profile fields administered from the StaffOS console, guarded by the expected revision.</summary>
public sealed record StaffBusinessProfileUpdate(
    [property: JsonPropertyName("expectedRevision")] int ExpectedRevision,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("businessType")] string BusinessType,
    [property: JsonPropertyName("city")] string City,
    [property: JsonPropertyName("province")] string Province,
    [property: JsonPropertyName("phoneE164")] string PhoneE164,
    [property: JsonPropertyName("adminUsername")] string AdminUsername);

/// Business profile after a profile update.
public sealed record StaffBusinessProfileMutationResult(
    [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
    [property: JsonPropertyName("business")] StaffBusinessProfile Business);

/// Read-only finance activity counts.
public sealed record StaffFinanceActivitySummary(
    [property: JsonPropertyName("transactionCount")] long TransactionCount,
    [property: JsonPropertyName("latestOccurredAt")] string? LatestOccurredAt);

/// Expense intake for StaffOS.
public sealed record StaffFinanceExpenseCreateRequest(
    [property: JsonPropertyName("businessId")] string? BusinessId,
    [property: JsonPropertyName("category")] FinanceExpenseCategory Category,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("vendor")] string? Vendor,
    [property: JsonPropertyName("amountMinor")] long AmountMinor,
    [property: JsonPropertyName("currency")] string? Currency,
    [property: JsonPropertyName("status")] FinanceExpenseStatus Status,
    [property: JsonPropertyName("paymentMethod")] string? PaymentMethod,
    [property: JsonPropertyName("paymentMethodLabel")] string? PaymentMethodLabel,
    [property: JsonPropertyName("paymentReference")] string? PaymentReference,
    [property: JsonPropertyName("occurredAt")] string? OccurredAt);
