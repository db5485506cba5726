/*
 * Exposes QuantityIsDerived and inherits INotifyPropertyChanged, so views can observe changes to
 * it.
 */
using System.ComponentModel;

namespace TalroVia.Presentation.Purchases;

public interface IProductLineDerivedQuantity : INotifyPropertyChanged
{
    bool QuantityIsDerived { get; }
}
