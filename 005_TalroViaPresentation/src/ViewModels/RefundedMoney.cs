using System;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.ViewModels;

/// <summary>Credit handed back to a POS customer against their khata.</summary>
[EditionFeature(Feature.CounterCredit)]
public readonly record struct RefundedMoney(
    Guid CustomerUid,
    Money Amount,
    string DocumentNumber);
