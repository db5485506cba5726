/*
 * Per-line note, cost note, expiry and lot parts; the expiry and lot parts each pair a Shows flag
 * with their value and labels.
 */
using System;
using TalroVia.Core.Input;
using TalroVia.Presentation.ViewModels;

namespace TalroVia.Presentation.Purchases;

public interface IProductLineExtras
{
    string Note { get; }

    bool NoteIsPositive { get; }

    bool NoteIsWarning { get; }

    string CostNote { get; }

    bool ShowsExpiry { get; }

    /// <summary>
    /// The only settable member here; its nullable type lets it hold no date at all.
    /// </summary>
    DateOnly? ExpiryDate { get; set; }

    IInputRule ExpiryRule { get; }

    string ExpiryName { get; }

    string CalendarName { get; }

    bool ShowsLot { get; }

    InputField Lot { get; }

    string LotLabel { get; }
}
