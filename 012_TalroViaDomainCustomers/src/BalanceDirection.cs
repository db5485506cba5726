/*
 * Three-way balance state. Numbering starts at one, so a default zero matches no named member.
 */
namespace TalroVia.Domain.Customers;

public enum BalanceDirection
{
    Settled = 1,
    CustomerOwes = 2,
    ShopOwes = 3
}
