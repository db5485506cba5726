/*
 * Pack choices for a line with a settable SelectedPackChoice and texts for the cost unit, pack
 * note and pack name, all observable through INotifyPropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace TalroVia.Presentation.Purchases;

public interface IProductLinePack : INotifyPropertyChanged
{
    bool HasPacks { get; }

    IReadOnlyList<PackChoice> PackChoices { get; }

    PackChoice SelectedPackChoice { get; set; }

    string CostUnitText { get; }

    string PackNote { get; }

    string PackName { get; }
}
