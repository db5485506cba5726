namespace TalroVia.Presentation.Purchases;

/// <summary>The outcome of a product made at pick time: its id, or the failure.</summary>
public sealed record LibraryMadeAtPick(Guid? ProductUid, string Failure);
