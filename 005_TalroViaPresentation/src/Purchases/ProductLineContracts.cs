/*
 * Splits the view surface of a purchase product line into small contracts for derived quantity,
 * notes with expiry and lot extras, lot picking, pack choice, prices and units. Most of them
 * extend INotifyPropertyChanged so that bindings can follow changes; IProductLineExtras and
 * IProductLineRun do not. IProductLineUnits builds on IProductLineDerivedQuantity, so any units
 * implementation also reports whether its quantity is derived.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Input;
using TalroVia.Core.Input;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

public interface IProductLineDerivedQuantity : INotifyPropertyChanged
{
    bool QuantityIsDerived { get; }
}

public interface IProductLineExtras
{
    string Note { get; }

    bool NoteIsPositive { get; }

    bool NoteIsWarning { get; }

    string CostNote { get; }

    bool ShowsExpiry { get; }

    /// <summary>
    /// ExpiryDate is the only writable member of this contract. ExpiryRule and ExpiryName go with
    /// it.
    /// </summary>
    DateOnly? ExpiryDate { get; set; }

    IInputRule ExpiryRule { get; }

    string ExpiryName { get; }

    string CalendarName { get; }

    bool ShowsLot { get; }

    InputField Lot { get; }

    string LotLabel { get; }
}

public interface IProductLineLotPicker : INotifyPropertyChanged
{
    bool HasLotChoices { get; }

    string LotPickerLabel { get; }

    IReadOnlyList<LotChoice> LotChoices { get; }

    LotChoice SelectedLotChoice { get; set; }
}

public interface IProductLinePack : INotifyPropertyChanged
{
    bool HasPacks { get; }

    IReadOnlyList<PackChoice> PackChoices { get; }

    PackChoice SelectedPackChoice { get; set; }

    string CostUnitText { get; }

    string PackNote { get; }

    string PackName { get; }
}

public interface IProductLinePrices : INotifyPropertyChanged
{
    /// <summary>
    /// The property is typed as this same contract, so bindings reach prices through it whether it
    /// returns this object or another.
    /// </summary>
    IProductLinePrices PricesHost { get; }

    bool PricesShown { get; }

    bool PricesEditable { get; }

    InputField PriceBox { get; }

    InputField MrpBox { get; }

    string PriceName { get; }

    string MrpName { get; }

    string PriceUnitText { get; }

    string PriceHintText { get; }

    string PriceUseText { get; }

    ICommand UseHintCommand { get; }

    string PriceNoteText { get; }

    string PriceProblemText { get; }

    string BelowCostText { get; }

    string MarkupText { get; }

    bool ShowsLotTick { get; }

    /// <summary>
    /// LotTick is the only writable property of the prices contract. ShowsLotTick, LotTickText and
    /// LotTickDetail accompany it.
    /// </summary>
    bool LotTick { get; set; }

    string LotTickText { get; }

    string LotTickDetail { get; }
}

public interface IProductLineRun
{
    bool CameWithMainProduct { get; }
}

public interface IProductLineUnits : IProductLineDerivedQuantity
{
    bool HasUnits { get; }

    string UnitsLabel { get; }

    string UnitsSummary { get; }

    IReadOnlyList<ReturnUnitChoice> UnitChoices { get; }
}
