using System;

namespace TalroVia.Application.Sales;

/// <summary>
/// Result of an Other request.
/// </summary>
public readonly record struct OtherItemOutcome(
    OtherItemVerdict Verdict, int LineIndex = -1,
    CounterCatalogVerdict ProductVerdict = CounterCatalogVerdict.Unrequested,
    Guid ProductUid = default);
