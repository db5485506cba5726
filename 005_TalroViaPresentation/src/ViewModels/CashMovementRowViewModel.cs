namespace TalroVia.Presentation.ViewModels;

/// <summary>One row of the cash drawer's list of movements: when, why, and the
/// amounts in and out.</summary>
public readonly record struct CashMovementRowViewModel(
    Guid Uid,
    string When,
    string Reason,
    string In,
    string Out);
