/*
 * Whether a balance stayed the same, rose or fell.
 */
namespace TalroVia.Presentation.Views;

public enum BalanceChangeKind
{
    Unchanged = 0,
    Increase = 1,
    Decrease = 2,
}
