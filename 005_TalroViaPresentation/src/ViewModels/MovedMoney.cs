using TalroVia.Core.Monetary;

namespace TalroVia.Presentation.ViewModels;

/// <summary>
/// A moved transfer: its number, its amount and the names of the accounts it left and reached.
/// </summary>
public readonly record struct MovedMoney(
    string Number,
    Money Amount,
    string From,
    string To);
