namespace TalroVia.Presentation.Purchases;

/// <summary>
/// One choice in the receipt window's supplier filter.
/// </summary>
public sealed record ReceiptFilterChoice(Guid? Uid, string Name);
