namespace TalroVia.Application.Reporting;

using TalroVia.Application.Security;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

/// <summary>A person's returns in a window — how many, how much, how the money went back, and how many had no receipt.</summary>
/// <remarks>The refund total is split by how it was paid back: in cash, by other tenders, or to the customer's account.
/// <paramref name="WithoutReceipt"/> and <paramref name="WithoutReceiptValue"/> count the returns taken without a receipt.</remarks>
[EditionFeature(Feature.AdvancedShrinkage)]
public readonly record struct StaffReturnRow(
    Guid UserUid, string Name, int Returns, Money Value,
    Money PaidBackInCash, Money PaidBackOtherwise, Money ToAccount,
    int WithoutReceipt, Money WithoutReceiptValue);

/// <summary>A person's voids in a window — how many, how much, the most common reason, and who last signed one off.</summary>
/// <remarks><paramref name="AfterDayClosed"/> counts the voids made after the day they belong to was closed.</remarks>
[EditionFeature(Feature.AdvancedShrinkage)]
public readonly record struct StaffVoidRow(
    Guid UserUid, string Name, int Voids, Money Value,
    string? MostCommonReason, string? LatestApproverName, int AfterDayClosed);

/// <summary>The most recent void a person pressed.</summary>
/// <remarks><paramref name="ApproverName"/> is null when nobody else approved the void.</remarks>
[EditionFeature(Feature.AdvancedShrinkage)]
public readonly record struct LatestVoid(string SaleNumber, string Name, DateTimeOffset At, string? ApproverName);

/// <summary>One approval asked for in a window — what was asked for, how large, who asked for it, and whether it was granted.</summary>
/// <remarks><paramref name="ApprovedByUid"/> is null when nobody granted the request.</remarks>
[EditionFeature(Feature.AdvancedShrinkage)]
public readonly record struct ApprovalEntryRow(
    DateTimeOffset At, ApprovableOperation? Operation, string Subject,
    Guid AskedByUid, string AskedBy, Guid? ApprovedByUid, string? ApprovedBy,
    Money? Amount, bool Granted);
