/*
 * Sign of a quantity change: zero, increase, decrease.
 */
namespace TalroVia.Presentation.Views;

public enum QuantitySign
{
    Zero = 0,
    Increase = 1,
    Decrease = 2,
}
