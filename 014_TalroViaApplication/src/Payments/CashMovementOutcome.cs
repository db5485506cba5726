/*
 * Result of one recorded cash movement, with drawer balance and available amount.
 */
using System;

using TalroVia.Core.Monetary;

namespace TalroVia.Application.Payments;

public readonly record struct CashMovementOutcome(
    CashMovementVerdict Verdict, Guid MovementUid, Money DrawerAfter, Money Available);
