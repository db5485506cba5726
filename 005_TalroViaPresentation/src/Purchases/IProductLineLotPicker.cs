/*
 * Lot choices for a line with a settable SelectedLotChoice, observable through
 * INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace TalroVia.Presentation.Purchases;

public interface IProductLineLotPicker : INotifyPropertyChanged
{
    bool HasLotChoices { get; }

    string LotPickerLabel { get; }

    IReadOnlyList<LotChoice> LotChoices { get; }

    LotChoice SelectedLotChoice { get; set; }
}
