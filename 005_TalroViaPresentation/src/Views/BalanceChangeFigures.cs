using TalroVia.Core.Formatting;
using TalroVia.Core.Monetary;
using TalroVia.Presentation.Localisation;

namespace TalroVia.Presentation.Views;

/// <summary>
/// What a <see cref="BalanceChange"/> shows: an account's balance before and after a movement, and the signed
/// difference between them.
/// </summary>
public sealed record BalanceChangeFigures(string From, string To, string Change, BalanceChangeKind Kind, bool ToIsBelowZero)
{
    /// <summary>Whether the balance moved at all; an unchanged balance shows no difference.</summary>
    public bool HasChange => Kind != BalanceChangeKind.Unchanged;

    /// <summary>
    /// The figures for a balance going from <paramref name="from"/> to <paramref name="to"/>, written by the shop's
    /// formatter; the difference carries its sign in front.
    /// </summary>
    public static BalanceChangeFigures Between(ILocaliser localiser, IValueFormatter formatter, Money from, Money to)
    {
        var difference = to - from;
        var kind = difference.IsZero
            ? BalanceChangeKind.Unchanged
            : difference.IsNegative ? BalanceChangeKind.Decrease : BalanceChangeKind.Increase;
        var change = kind switch
        {
            BalanceChangeKind.Increase => "+" + formatter.AmountPlain(difference),
            BalanceChangeKind.Decrease => "\u2212" + formatter.AmountPlain(-difference),
            _ => string.Empty,
        };
        return new BalanceChangeFigures(formatter.AmountPlain(from), formatter.AmountPlain(to), change, kind, to.IsNegative);
    }
}
