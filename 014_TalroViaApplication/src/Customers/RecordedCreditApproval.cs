using TalroVia.Domain.Customers;

namespace TalroVia.Application.Customers;

/// <summary>
/// A record of a manager overriding the credit ceiling at the till,
/// as read back by reporting.
/// </summary>
/// <remarks>
/// The domain value carries who authorised the approval and why; reporting also needs the
/// sale and the time, so this shape carries all three.
/// </remarks>
/// <param name="SaleUid">The sale the approval was given for.</param>
/// <param name="Approval">Who authorised it and why.</param>
/// <param name="OccurredAtUtc">When the ceiling was overridden.</param>
public readonly record struct RecordedCreditApproval(
    Guid SaleUid,
    CreditApproval Approval,
    DateTimeOffset OccurredAtUtc);
