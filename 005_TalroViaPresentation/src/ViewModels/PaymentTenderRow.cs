using FluentIcons.Common;

namespace TalroVia.Presentation.ViewModels;

/// <summary>One kept tender line of the payment screen, with what may be done to it.</summary>
/// <param name="Id">The line's number, which its edit and remove buttons carry.</param>
public sealed record PaymentTenderRow(int Id, Symbol Icon, string MethodName, string AmountDisplay, bool CanEdit, bool CanRemove,
    string EditHint, string RemoveHint, string ReferenceLabel, string Reference, string Note)
{
    public bool HasReference => Reference.Length > 0;
    public bool HasNote => Note.Length > 0;
}
