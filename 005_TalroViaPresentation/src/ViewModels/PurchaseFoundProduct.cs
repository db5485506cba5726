namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One product matching a find in the purchase order builder.
///
/// <para><see cref="Detail"/> is what tells like-named products apart; <see cref="Uid"/> is what guarantees the
/// right one is the one added.</para>
/// </summary>
public sealed record PurchaseFoundProduct(Guid Uid, string Name, string Detail);
