/*
 * Unit choices, label and summary text for a line; through IProductLineDerivedQuantity it also
 * carries the derived-quantity flag.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace TalroVia.Presentation.Purchases;

public interface IProductLineUnits : IProductLineDerivedQuantity, INotifyPropertyChanged
{
    bool HasUnits { get; }

    string UnitsLabel { get; }

    string UnitsSummary { get; }

    IReadOnlyList<ReturnUnitChoice> UnitChoices { get; }
}
