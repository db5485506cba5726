using System;

using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;

namespace TalroVia.Application.Payments;

/// <summary>
/// An operator takes cash out of the drawer or puts it in, and records why.
/// </summary>
public readonly record struct NewCashMovement(
    CashDirection Direction, Money Amount, string Reason, string? Note,
    Guid? Reverses, Guid? ApprovedBy);
