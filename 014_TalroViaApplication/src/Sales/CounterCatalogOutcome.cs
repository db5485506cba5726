namespace TalroVia.Application.Sales;

/// <summary>The result of a catalogue action at the counter: the verdict, the product concerned, and the
/// name of a conflicting product when there is one.</summary>
public readonly record struct CounterCatalogOutcome(
    CounterCatalogVerdict Verdict,
    Guid ProductUid = default,
    string ConflictingProductName = "");
