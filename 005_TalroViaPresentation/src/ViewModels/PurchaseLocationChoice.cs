/*
 * Immutable Guid-and-name pair; as a record, it compares equal when both fields match.
 */
namespace TalroVia.Presentation.ViewModels;

public sealed record PurchaseLocationChoice(Guid Uid, string Name);
