using TalroVia.Core.Monetary;
using System;

namespace TalroVia.Application.Sales;

/// <summary>One voided sale.</summary>
public sealed record VoidRecord(
    Guid Uid,
    Guid BranchUid,
    Guid RegisterUid,
    Guid SessionUid,
    Guid SaleUid,
    string SaleNumber,
    string Reason,
    Guid UserUid,
    Guid ApproverUid,
    bool WasClosedSession,
    Money Total,
    DateTimeOffset OccurredAtUtc,
    DateOnly BusinessDay);
