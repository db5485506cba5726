/*
 * Icons for account kinds: cash, bank, card, wallet, other.
 */
namespace TalroVia.Presentation.Views;

public enum AccountKindIcon
{
    Cash = 0,
    Bank = 1,
    Card = 2,
    Wallet = 3,
    Other = 4,
}
