/*
 * Which way a balance runs: clear, owes you, you owe.
 */
namespace TalroVia.Presentation.Views;

public enum BalanceDirection
{
    Clear = 0,
    OwesYou = 1,
    YouOwe = 2,
}
