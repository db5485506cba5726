using FluentIcons.Common;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One way a refund can go back on the settle step: a payment method from the rail or store credit,
/// addressed by its <see cref="Index"/> in the step's list.
/// </summary>
public sealed record ReturnMethodViewModel(
    int Index,
    string Name,
    Symbol Icon,
    bool IsSelected,
    bool IsAvailable,
    bool IsOriginal,
    string PaidWithText)
{
    /// <summary>True when the row names what the original sale was paid with.</summary>
    public bool HasPaidWith => PaidWithText.Length > 0;
}
