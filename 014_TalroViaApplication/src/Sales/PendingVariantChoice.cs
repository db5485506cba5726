namespace TalroVia.Application.Sales;

/// <summary>The variant group's chooser a held parent waits on: the parent's name and the
/// variants that can be sold, in the order the chooser shows them.</summary>
/// <param name="Description">The parent product's display name.</param>
/// <param name="Choices">Every sellable variant — see <see cref="VariantChoice"/>.</param>
public sealed record PendingVariantChoice(string Description, IReadOnlyList<VariantChoice> Choices);
