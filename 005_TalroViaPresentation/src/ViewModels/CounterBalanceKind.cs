/*
 * Balance kinds are None 0, the default, then Owed 1 and Credit 2.
 */
namespace TalroVia.Presentation.ViewModels;

public enum CounterBalanceKind
{
    None = 0,

    Owed,

    Credit
}
