using TalroVia.Core.Monetary;

namespace TalroVia.Domain.Payments;

/// <summary>
/// One amount offered as a one-press option on the tender screen.
///
/// The screen used to carry the advice as a string - "a tender of 200 ends in
/// change 0" - and to parse the amount back out of it before it could act on
/// it. That round trip needed the same format string used to build the
/// sentence, so a reworded sentence, or a second caller writing its own,
/// parsed the wrong amount: a button press then tendered a different figure.
/// </summary>
public readonly record struct QuickTenderOption(
    Money Amount,
    QuickTenderKind Kind,
    decimal Step);
