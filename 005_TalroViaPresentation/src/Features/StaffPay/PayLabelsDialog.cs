/*
 * Holds the display models behind the staff pay screen. One is an immutable row of preformatted
 * pay-list texts whose Has and Is flags turn on when the matching text is not empty. The other is
 * a mutable editor line that turns null input into an empty string and raises PropertyChanged on
 * every set, so bound controls refresh.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using TalroVia.Application.Security;
using TalroVia.Application.StaffPay;
using TalroVia.Core.Editions;
using TalroVia.Core.Monetary;
using TalroVia.Domain.Payments;
using TalroVia.Presentation.Localisation;
using FluentIcons.Common;
using TalroVia.Presentation.Views;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TalroVia.Presentation.Features.StaffPay;

/// <summary>
/// One row of the pay list.
/// </summary>
[EditionFeature(Feature.StaffPay)]
public sealed record PayListRowViewModel(
    PayListRow Source,
    string Name,
    string Sub,
    string PaidUpTo,
    string PaidSub,
    string EarnedText,
    string EarnedSub,
    string ExitMissing,
    string BalanceText,
    BalanceDirection Direction,
    string LoanText,
    string HeldText,
    bool CanPay,
    string PayName,
    string OpenName)
{
    /// <summary>
    /// Reads through to the source row, so the view model adds no identity of its own.
    /// </summary>
    public Guid StaffUid => Source.StaffUid;
    /// <summary>
    /// An empty string means the line is hidden; these flags hold no state beyond the text itself.
    /// </summary>
    public bool HasPaidSub => PaidSub.Length > 0;
    public bool HasEarnedSub => EarnedSub.Length > 0;

    public bool HasExitMissing => ExitMissing.Length > 0;

    public bool HasLoan => LoanText.Length > 0;

    public bool IsHeld => HeldText.Length > 0;
}

/// <summary>One line being built in the pay editor. Label and amount as the owner typed them.</summary>
[EditionFeature(Feature.StaffPay)]
public sealed class PayLineEditorViewModel : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private string label = string.Empty;
    private string amountText = string.Empty;
    private bool isDeduction;

    public string Label
    {
        get => label;
        // A null from a cleared text box is stored as empty, so Trim in IsBlank cannot fail.
        set { label = value ?? string.Empty; Raise(nameof(Label)); }
    }

    public string AmountText
    {
        get => amountText;
        set { amountText = value ?? string.Empty; Raise(nameof(AmountText)); }
    }

    /// <summary>True for a deduction. Unticked is addition.</summary>
    public bool IsDeduction
    {
        get => isDeduction;
        set { isDeduction = value; Raise(nameof(IsDeduction)); }
    }

    /// <summary>
    /// A line holding only whitespace counts as blank, and the deduction tick is not looked at, so
    /// a ticked but empty line is still blank.
    /// </summary>
    public bool IsBlank => label.Trim().Length == 0 && amountText.Trim().Length == 0;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
