namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// One payment line of a completed sale on the printed record — the method, the
/// amount and an optional note, each already formatted for printing.
/// <see cref="HasNote"/> tells whether the optional note is printed.
/// </summary>
public sealed record SalePaymentViewModel(
    string Method,
    string Amount,
    string Note)
{
    /// <summary>Whether a note is present.</summary>
    public bool HasNote => Note.Length > 0;
}
