/*
 * Observable price and MRP input boxes for a line, together with their names, unit, hint, note,
 * problem and markup texts, a hint command and a lot tick.
 */
using System.ComponentModel;
using System.Windows.Input;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

public interface IProductLinePrices : INotifyPropertyChanged
{
    /// <summary>
    /// Nullable and typed as this same interface, so it may refer to another IProductLinePrices or
    /// be null.
    /// </summary>
    IProductLinePrices? PricesHost { get; }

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
    /// LotTick is the only settable member of this interface.
    /// </summary>
    bool LotTick { get; set; }

    string LotTickText { get; }

    string LotTickDetail { get; }
}
