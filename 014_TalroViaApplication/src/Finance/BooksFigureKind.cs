/*
 * Whether a books figure is money or a quantity, from one.
 */
namespace TalroVia.Application.Finance;

public enum BooksFigureKind
{
    Money = 1,
    Quantity = 2,
}
